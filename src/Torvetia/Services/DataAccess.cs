using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;

namespace Torvetia.Services
{
    /// <summary>
    /// Право на достъп до папката за данни: ако приложено ъпдейтва в Program Files и останат файлове
    /// без права за запис за непривилегированите, следващите стартове губят касовия апарат и базата.
    /// </summary>
    public static class DataAccess
    {
        /// <summary>Аргумент за самовдигане (само за тази папка).</summary>
        public const string FixArg = "--fix-data-access";

        private static readonly SecurityIdentifier BuiltinUsers =
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        private const FileSystemRights FullMod = FileSystemRights.ReadData | FileSystemRights.WriteData
            | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes
            | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;

        /// <summary>Команда за удостоверяване (grant за modify + наследяване към деца).</summary>
        public static string ManualCommand(string dir)
        {
            return "icacls \"" + dir.TrimEnd('\\') + "\" /grant Users:(OI)(CI)M /T";
        }

        /// <summary>
        /// Дали непривилегированият потребител може да записва в папката: Users трябва да има
        /// наследимо разрешение Modify и да няма Deny за запис.
        /// </summary>
        public static bool UsersCanModify(string dir)
        {
            try
            {
                var rules = new DirectoryInfo(dir).GetAccessControl(AccessControlSections.Access)
                    .GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>();
                FileSystemRights allow = 0, deny = 0;
                foreach (FileSystemAccessRule rule in rules)
                {
                    if (!BuiltinUsers.Equals(rule.IdentityReference)) continue;
                    // Only a rule that inherits to both subfolders and files, and also applies to
                    // the folder itself, counts as an allow.
                    bool covers = (rule.InheritanceFlags & InheritanceFlags.ContainerInherit) != 0
                        && (rule.InheritanceFlags & InheritanceFlags.ObjectInherit) != 0;
                    // Any Deny for Users counts, whatever its inheritance flags, so a write deny
                    // anywhere makes the check fail.
                    if (rule.AccessControlType == AccessControlType.Deny)
                        deny |= rule.FileSystemRights;
                    else if (covers && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0)
                        allow |= rule.FileSystemRights;
                }
                return (allow & FileSystemRights.Modify) == FileSystemRights.Modify
                    && (deny & FileSystemRights.Write) == 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Дава пълни права на Users върху папката (с наследяване към децата), после на всеки
        /// файл в нея, в който не може да се пише, и снема read-only атрибута му.
        /// </summary>
        public static bool TryGrantUsers(string dir, bool deep = true)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return false;
                Directory.CreateDirectory(dir);
                // In shallow mode a folder that already has the rights is left alone. Deep mode
                // still walks every file, because individual files can lack the inherited rights.
                if (UsersCanModify(dir) && !deep) return true;
                if (!UsersCanModify(dir))
                {
                    var di = new DirectoryInfo(dir);
                    DirectorySecurity dsec = di.GetAccessControl(AccessControlSections.Access);
                    dsec.AddAccessRule(new FileSystemAccessRule(BuiltinUsers, FullMod,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                        AccessControlType.Allow));
                    di.SetAccessControl(dsec);
                }
                // Any error on a single file is swallowed, so one stubborn file does not stop the
                // rest. The result depends only on the folder check.
                foreach (var child in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Folders get their rights through inheritance from the rule added above.
                        if (Directory.Exists(child)) continue;       // само листа, папките се подхващат през наследяването
                        // Files that Users can already write to are not touched.
                        if (UsersCanWriteFile(child)) continue;
                        var fi = new FileInfo(child);
                        FileSecurity fsec = fi.GetAccessControl(AccessControlSections.Access);
                        fsec.AddAccessRule(new FileSystemAccessRule(BuiltinUsers, FullMod, AccessControlType.Allow));
                        fi.SetAccessControl(fsec);
                        if ((fi.Attributes & FileAttributes.ReadOnly) != 0)
                            fi.Attributes &= ~FileAttributes.ReadOnly;
                    }
                    catch (Exception) { /* не успява за отделен файл — не чупи общото пожелание */ }
                }
                return UsersCanModify(dir);
            }
            catch (Exception) { return false; }
        }

        private static bool UsersCanWriteFile(string path)
        {
            var fi = new FileInfo(path);
            if ((fi.Attributes & FileAttributes.ReadOnly) != 0) return false;
            var rules = fi.GetAccessControl(AccessControlSections.Access)
                .GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>();
            FileSystemRights allow = 0, deny = 0;
            foreach (FileSystemAccessRule rule in rules)
            {
                if (!BuiltinUsers.Equals(rule.IdentityReference)) continue;
                if (rule.AccessControlType == AccessControlType.Deny) deny |= rule.FileSystemRights;
                else allow |= rule.FileSystemRights;
            }
            return (allow & FileSystemRights.Modify) == FileSystemRights.Modify
                && (deny & FileSystemRights.Write) == 0;
        }

        /// <summary>
        /// Пробва да отвори файла за запис от този процес. Няма достъп → false;
        /// каквато и да е друга грешка (заключен и т.н.) или липсващ файл → true.
        /// </summary>
        public static bool CanWriteFile(string path)
        {
            // A file that does not exist cannot be blocked, and SQLite creates its side files as
            // it needs them.
            if (!File.Exists(path)) return true;
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Write | FileShare.Delete)) { }
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return true; }
        }

        /// <summary>
        /// Дали този процес може да записва в базата и придружаващите ѝ файлове (-wal, -shm,
        /// -journal) и да създава нови файлове в папката ѝ.
        /// </summary>
        public static bool CanWriteDb(string dbPath)
        {
            foreach (string file in new[] { dbPath, dbPath + "-wal", dbPath + "-shm", dbPath + "-journal" })
                if (!CanWriteFile(file)) return false;
            try
            {
                string dir = System.IO.Path.GetDirectoryName(dbPath);
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return true;
                // A unique name keeps this probe from colliding with an existing file or with
                // another process probing at the same time.
                string marker = System.IO.Path.Combine(dir, "write-" + Guid.NewGuid().ToString("N"));
                System.IO.File.WriteAllText(marker, "");
                System.IO.File.Delete(marker);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return true; }
        }

        /// <summary>
        /// Вика --fix-data-access с UAC повишение (runas) и чака до края.
        /// false = отказ, грешка или неуспешен изход; true = успешен изход.
        /// </summary>
        public static bool RunElevatedFix(string exe, string[] dirs)
        {
            try
            {
                using (var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = FixArg + " " + string.Join(" ",
                        dirs.Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase)
                            .Select(d => "\"" + d.TrimEnd('\\') + "\"")),
                    UseShellExecute = true,
                    Verb = "runas",                 // единственото UAC диалогче, за целия пакет
                }))
                {
                    if (proc == null) return false;
                    // A run that lasts longer than two minutes counts as a failure, even though
                    // the process keeps running.
                    proc.WaitForExit(120000);       // чакаме до 2 минути
                    return proc.HasExited && proc.ExitCode == 0;
                }
            }
            catch (Win32Exception) { return false; }   // отказал UAC диалог
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Изпълнява FixArg: дава права на подадените папки. Ако няма папки или някоя
        /// не успее, връща 1; иначе 0.
        /// </summary>
        public static int RunFixMode(string[] args)
        {
            // Only arguments after the flag are taken as folders. No folders gives exit code 1.
            var dirs = args.SkipWhile(a => a != FixArg).Skip(1).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            bool ok = dirs.Count > 0;
            // &= still runs every folder after one has failed.
            foreach (string d in dirs) ok &= TryGrantUsers(d, true);
            return ok ? 0 : 1;
        }

        public static bool IsAdmin()
        {
            try
            {
                var wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception) { return false; }
        }
    }
}
