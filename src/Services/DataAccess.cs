using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Torvetia.Services
{
    // Права върху папката с данни в ProgramData.
    //
    // Сетъпът създава папките като Администратор; стандартният потребител
    // може да няма право на запис там. Затова се проверява дали BUILTIN\Users
    // има Modify и при нужда правото се дава (вкл. чрез отделен процес с
    // повишени права, аргумент --fix-data-access).
    public static class DataAccess
    {
        public const string FixArg = "--fix-data-access";

        // Команда за ръчна поправка; `*S-1-5-32-545` вместо локализираното име
        // на групата Users.
        public static string ManualCommand(string dir)
        {
            // (OI)(CI) makes new files and subfolders inherit the grant, and /T applies it to
            // existing children too.
            return "icacls \"" + dir.TrimEnd('\\') + "\" /grant *S-1-5-32-545:(OI)(CI)M /T";
        }

        private static readonly SecurityIdentifier Users =
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        // Правата, които се дават на Users.
        private const FileSystemRights Modify =
            FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
            FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
            FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes |
            FileSystemRights.WriteAttributes | FileSystemRights.Delete |
            FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;

        public static bool UsersCanModify(string dir)
        {
            try
            {
                // Броят се и наследените ACE-и.
                var acl = new DirectoryInfo(dir).GetAccessControl(AccessControlSections.Access);
                // Any failure reading the ACL counts as no access.
                var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>();
                var allow = (FileSystemRights)0;
                var deny = (FileSystemRights)0;
                foreach (var r in rules)
                {
                    // Rules are compared by SID, so the localized group name does not matter.
                    if (!Users.Equals(r.IdentityReference)) continue;
                    var propagated = (r.InheritanceFlags & InheritanceFlags.ContainerInherit) != 0 &&
                                    (r.InheritanceFlags & InheritanceFlags.ObjectInherit) != 0;
                    // Deny rules count whatever their inheritance flags are.
                    if (r.AccessControlType == AccessControlType.Deny) { deny |= r.FileSystemRights; continue; }
                    // само Allow, което важи за самата папка и се предава на децата
                    if (!propagated || (r.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                    allow |= r.FileSystemRights;
                }
                // Явен Deny за запис отменя Allow.
                return (allow & FileSystemRights.Modify) == FileSystemRights.Modify && (deny & FileSystemRights.Write) == 0;
            }
            catch (Exception) { return false; }
        }

        // Дава на Users Modify върху папката ((OI)(CI)) и явно право върху
        // файловете, в които не може да се пише.
        public static bool TryGrantUsers(string dir, bool deep = true)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return false;
                Directory.CreateDirectory(dir);
                // With deep false, an already correct folder returns at once; otherwise the files
                // are still walked.
                if (UsersCanModify(dir) && !deep) return true;

                if (!UsersCanModify(dir))
                {
                    var di = new DirectoryInfo(dir);
                    var acl = di.GetAccessControl(AccessControlSections.Access);
                    // The rights set holds every bit of FileSystemRights.Modify plus Synchronize,
                    // so this rule satisfies UsersCanModify unless a write Deny exists.
                    acl.AddAccessRule(new FileSystemAccessRule(
                        Users, Modify,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    di.SetAccessControl(acl);
                }

                // Each file is checked because a file whose ACL does not take the folder rule can
                // still refuse writes.
                foreach (var p in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories))
                {
                    // A failure on one file does not stop the walk. Folders are skipped because
                    // they receive the rule through inheritance.
                    try
                    {
                        if (Directory.Exists(p)) continue;
                        if (UsersCanWriteFile(p)) continue;
                        var fi = new FileInfo(p);
                        var facl = fi.GetAccessControl(AccessControlSections.Access);
                        // Files get no inheritance flags. The read-only attribute is cleared as
                        // well, since it blocks writes whatever the ACL says.
                        facl.AddAccessRule(new FileSystemAccessRule(Users, Modify, AccessControlType.Allow));
                        fi.SetAccessControl(facl);
                        if ((fi.Attributes & FileAttributes.ReadOnly) != 0)
                            fi.Attributes &= ~FileAttributes.ReadOnly;
                    }
                    catch (Exception) { }
                }

                // Only the folder is judged here, not the individual files.
                return UsersCanModify(dir);
            }
            catch (Exception) { return false; }
        }

        // Дали Users може да пише във файла: без read-only, с Modify и без Deny за запис.
        private static bool UsersCanWriteFile(string path)
        {
            var fi = new FileInfo(path);
            if ((fi.Attributes & FileAttributes.ReadOnly) != 0) return false;
            var rules = fi.GetAccessControl(AccessControlSections.Access).GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>();
            var allow = (FileSystemRights)0;
            var deny = (FileSystemRights)0;
            foreach (var r in rules)
            {
                if (!Users.Equals(r.IdentityReference)) continue;
                if (r.AccessControlType == AccessControlType.Deny) deny |= r.FileSystemRights;
                else allow |= r.FileSystemRights;
            }
            return (allow & FileSystemRights.Modify) == FileSystemRights.Modify && (deny & FileSystemRights.Write) == 0;
        }

        // Отваря файла за четене и запис; зает файл (IOException) се брои за записваем.
        public static bool CanWriteFile(string path)
        {
            if (!File.Exists(path)) return true; // няма файл — няма какво да се проверява
            try
            {
                // FileMode.Open never creates the file. The broad sharing lets the probe open
                // files that other processes already hold.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Write | FileShare.Delete)) { }
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return true; } // заключен от друг процес — не е проблем с правата
        }

        // Проверява .db и придружаващите го -wal, -shm и -journal файлове,
        // както и дали в папката може да се създаде нов файл.
        public static bool CanWriteDb(string dbPath)
        {
            // A missing sibling file counts as writable.
            foreach (var f in new[] { dbPath, dbPath + "-wal", dbPath + "-shm", dbPath + "-journal" })
                if (!CanWriteFile(f)) return false;
            try
            {
                var dir = Path.GetDirectoryName(dbPath);
                // A missing folder counts as writable.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return true;
                // A random name avoids colliding with an existing file or a parallel probe.
                var tmp = Path.Combine(dir, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(tmp, "");
                File.Delete(tmp);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return true; }
        }

        // Пуска exe с повишени права (runas; показва се UAC) и аргумента за поправка.
        public static bool RunElevatedFix(string exe, string[] dirs)
        {
            try
            {
                // Empty and duplicate folders are dropped. Trailing backslashes are trimmed
                // because a backslash before the closing quote would escape it on the command
                // line.
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = FixArg + " " + string.Join(" ",
                        dirs.Where(d => !string.IsNullOrEmpty(d))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Select(d => "\"" + d.TrimEnd('\\') + "\"")),
                    UseShellExecute = true,
                    Verb = "runas"
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return false;
                    // The wait lasts at most 120000 ms (two minutes); a process still running
                    // after that counts as a failed fix.
                    p.WaitForExit(120000);
                    return p.HasExited && p.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; } // отказан UAC
            catch (Exception) { return false; }
        }

        // Режимът на поправка: папките след --fix-data-access.
        public static int RunFixMode(string[] args)
        {
            // Only arguments after the first --fix-data-access are folders. No folders gives exit
            // code 1, and &= still attempts every folder after one fails.
            var dirs = args.SkipWhile(a => a != FixArg).Skip(1)
                .Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            bool ok = dirs.Count > 0;
            foreach (var d in dirs) ok &= TryGrantUsers(d);
            return ok ? 0 : 1;
        }

        public static bool IsAdmin()
        {
            try
            {
                // A failed token query counts as not admin.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                    .IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception) { return false; }
        }
    }
}
