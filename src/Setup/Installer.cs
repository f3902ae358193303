/*
 * Installs, updates and removes the program for the current user only, writing under HKCU so no
 * elevation is needed. Install unpacks the zip embedded in this executable into the chosen folder.
 * It then copies this setup executable beside the program so that the Programs and Features entry
 * can call it back with /uninstall, creates any requested shortcuts and writes two registry keys.
 * InstalledDir reads one of those keys back on a later run to find the folder to update.
 * Uninstall, when started from inside the install folder, relaunches a temp copy of itself and
 * returns true, and that copy then removes shortcuts, files and both keys. Every step message goes
 * both to the optional callback and to a log file in %TEMP%.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Torvetia.Core.Services;
using Torvetia.Services;

namespace Torvetia.Setup;

/// <summary>
/// Инсталиране / обновяване / деинсталиране — БЕЗ администратор, за текущия потребител (HKCU).
/// Данните на програмата са извън папката за инсталиране — update/uninstall ги НЕ пипат.
/// </summary>
public static class Installer
{
    public const string AppName = "Сметалото";
    public const string Publisher = "ДЕМО СОФТУЕР ЕАД";

    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Torvetia";
    private const string AppKey       = @"Software\Torvetia";
    private const string ExeName      = "Torvetia.exe";
    private const string SetupName    = "Torvetia.Setup.exe";

    /// <summary>
    /// Fixed default folder, which the window compares with InstalledDir to decide whether to offer
    /// the existing folder as a separate choice.
    /// </summary>
    public static string DefaultDir => @"C:\Torvetia";

    /// <summary>Лог до деинсталирането — в %TEMP%, не в папката, която се трие.</summary>
    public static string LogPath =>
        Path.Combine(Path.GetTempPath(), "Torvetia-setup.log");

    /// <summary>
    /// Reads the version text embedded next to the payload, returning null when that resource is
    /// absent. Install stores the value in both registry keys and writes an empty string when it is
    /// null.
    /// </summary>
    public static string? PayloadVersion
    {
        get
        {
            using var s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("payload.version");
            if (s is null) return null;
            using var r = new StreamReader(s);
            return r.ReadToEnd().Trim();
        }
    }

    /// <summary>
    /// Checks only the list of resource names, so none of the payload data is read.
    /// </summary>
    public static bool HasPayload => System.Reflection.Assembly.GetExecutingAssembly()
        .GetManifestResourceNames().Contains("payload.zip");

    /// <summary>
    /// Length in bytes of the embedded zip, or 0 when it is missing. The window divides it by 1024
    /// twice to show whole megabytes.
    /// </summary>
    public static long PayloadSize
    {
        get
        {
            using var s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("payload.zip");
            return s?.Length ?? 0;
        }
    }

    /// <summary>Къде е инсталирано за този потребител по регистрация (при update).</summary>
    public static string? InstalledDir
    {
        get
        {
            // Returns null when the key or value is missing or empty, or when the recorded folder
            // no longer exists, so a deleted install folder counts as not installed.
            using var k = Registry.CurrentUser.OpenSubKey(AppKey);
            var d = k?.GetValue("InstallDir") as string;
            return !string.IsNullOrEmpty(d) && Directory.Exists(d) ? d : null;
        }
    }

    /// <summary>
    /// Appends one timestamped line using UTF-8 with a BOM. Any I/O failure is swallowed, so
    /// logging can never interrupt install or uninstall.
    /// </summary>
    public static void Log(string line)
    {
        try
        {
            File.AppendAllText(LogPath,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}", new UTF8Encoding(true));
        }
        catch { }
    }

    /// <summary>Дали върви Сметалото от тази папка (dir = null — от която и да е).
    /// Процес, чийто път не може да се прочете, се смята за отворен.</summary>
    public static bool IsAppRunning(string? dir)
    {
        // Matches first by process name and then by the main module's path prefix. Reading
        // MainModule can throw when access is denied, and that case counts as running, so the
        // caller refuses instead of overwriting files that may be in use.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("Torvetia"))
        {
            try
            {
                string file = p.MainModule.FileName;
                if (dir is null || file.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { return true; }
        }
        return false;
    }

    // -------- инсталиране / обновяване ------------------------------

    public static void Install(string dir, bool desktopShortcut, bool startMenu, Action<string>? progress)
    {
        void Say(string s) { Log(s); progress?.Invoke(s); }

        // Fails before touching the target folder when this executable carries no embedded zip.
        if (!HasPayload)
            throw new InvalidOperationException(
                "Този инсталатор няма вграден пакет — билдни го през tools\\pack.ps1.");
        // Normalised once so the prefix checks and registry values below use one form, e.g. "
        // C:\Torvetia\ " becomes "C:\Torvetia".
        dir = Path.GetFullPath(dir.Trim().TrimEnd('\\'));
        // Runs after normalisation so the prefix match compares the same form of path that process
        // file names use.
        if (IsAppRunning(dir))
            throw new InvalidOperationException("Сметалото е отворено. Затвори програмата и опитай пак.");

        Say($"Папка: {dir}");
        Directory.CreateDirectory(dir);

        // Файловете са вътре в .exe-то (embedded resource).
        Say("Разархивирам пакета…");
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("payload.zip")!)
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            foreach (var e in zip.Entries)
            {
                // Entries with an empty Name are directory entries. Their folders are created as
                // needed from the file paths below.
                if (string.IsNullOrEmpty(e.Name)) continue;
                // Zip paths use forward slashes, and GetFullPath resolves any '..' segments so the
                // check below sees the real destination; for example '../x.dll' resolves outside
                // dir and is skipped.
                var target = Path.GetFullPath(Path.Combine(dir, e.FullName.Replace('/', '\\')));
                if (!target.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue; // zip slip
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwriting is what lets an update happen in place: program files are replaced,
                // while files absent from the zip are left where they are.
                e.ExtractToFile(target, overwrite: true);
            }

        // Checked after extraction because the shortcuts, DisplayIcon and Launch all point at this
        // file.
        if (!File.Exists(Path.Combine(dir, ExeName)))
            throw new InvalidOperationException("Пакетът не съдържа Torvetia.exe.");

        // Деинсталаторът трябва да е в папката: uninstall ключът сочи там.
        string currentExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
        string setupExe = Path.Combine(dir, SetupName);
        // When setup is already running as the installed copy, copying it onto itself would fail,
        // so the copy is skipped.
        if (!string.Equals(currentExe, setupExe, StringComparison.OrdinalIgnoreCase))
            File.Copy(currentExe, setupExe, overwrite: true);
        string exe = Path.Combine(dir, ExeName);

        if (desktopShortcut)
        {
            Say("Пряк път на десктопа…");
            CreateShortcut(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                             "Сметалото.lnk"),
                exe, dir, "Сметалото — касова система");
        }
        if (startMenu)
        {
            Say("Старт меню…");
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
            Directory.CreateDirectory(folder);
            CreateShortcut(Path.Combine(folder, "Сметалото.lnk"), exe, dir, "Сметалото — касова система");
            CreateShortcut(Path.Combine(folder, "Деинсталиране на Сметалото.lnk"),
                           setupExe, dir, "Деинсталиране на Сметалото", "/uninstall");
            // The rollback shortcut is created only when the package contains the updater.
            string updater = Path.Combine(dir, "Torvetia.Update.exe");
            if (File.Exists(updater))
                CreateShortcut(Path.Combine(folder, "Сметалото — предишна версия.lnk"),
                               updater, dir, "Връщане на предишната версия на Сметалото", "--rollback-ui");
        }

        // Правата върху папката с данните; самите данни не се пипат при update/uninstall.
        string dataRoot = AppPaths.DataRoot;
        // The result of TryGrantUsers only changes the message shown, and a failure does not stop
        // the install.
        Say(DataAccess.TryGrantUsers(dataRoot, true)
            ? $"Данни: {dataRoot} — всички потребители пишат."
            : $"Данни: {dataRoot} — правата ще се проверят при старта на касата.");

        Say("Регистрирам в „Програми и функции“…");
        // Size is summed after extraction and after the setup copy, in KB; for example 52,428,800
        // bytes gives 51200. It is clamped to int range because EstimatedSize is stored as a
        // DWORD.
        long sizeKb = new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
        using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
        {
            k.SetValue("DisplayName", AppName);
            k.SetValue("DisplayVersion", PayloadVersion ?? "");
            k.SetValue("Publisher", Publisher);
            k.SetValue("InstallLocation", dir);
            k.SetValue("DisplayIcon", exe);
            k.SetValue("UninstallString", $"\"{setupExe}\" /uninstall");
            k.SetValue("QuietUninstallString", $"\"{setupExe}\" /uninstall /silent");
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
            // NoModify and NoRepair hide those buttons in Programs and Features, leaving
            // /uninstall as the only entry point offered.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        // InstalledDir reads this key on the next run. It is written last, so it exists only once
        // files, shortcuts and the uninstall entry have succeeded.
        using (var k = Registry.CurrentUser.CreateSubKey(AppKey)!)
        {
            k.SetValue("InstallDir", dir);
            k.SetValue("Version", PayloadVersion ?? "");
        }
        Say($"Готово: Сметалото {PayloadVersion} в {dir}");
    }

    /// <summary>
    /// Does nothing when the exe is missing. UseShellExecute starts the program as a separate
    /// process that is independent of setup.
    /// </summary>
    public static void Launch(string dir)
    {
        string exe = Path.Combine(dir, ExeName);
        if (File.Exists(exe))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe, WorkingDirectory = dir, UseShellExecute = true,
            });
    }

    // -------- деинсталиране -----------------------------------------

    /// <returns>true, ако деинсталирането продължава от временно копие.</returns>
    public static bool Uninstall(string? fromDir, Action<string>? progress)
    {
        void Say(string s) { Log(s); progress?.Invoke(s); }

        string currentExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // Folder priority is the explicit /from value, then the registered folder, then the folder
        // of the running exe.
        string dir = fromDir ?? InstalledDir ?? Path.GetDirectoryName(currentExe)!;
        // Unlike Install there is no Trim here; only trailing backslashes are removed before the
        // prefix comparison below.
        dir = Path.GetFullPath(dir.TrimEnd('\\'));
        // The exe folder is used only when it holds the program itself.
        if (fromDir is null && InstalledDir is null && !File.Exists(Path.Combine(dir, ExeName)))
            throw new InvalidOperationException("Сметалото не е инсталирано в тази папка.");

        // Процесът не може да трие папката, от която върви — продължава от временно копие.
        if (currentExe.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
        {
            // A new GUID per run gives each relaunch its own file name in %TEMP%.
            string copy = Path.Combine(Path.GetTempPath(), "Torvetia-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(currentExe, copy, overwrite: true);
            // The resolved folder is passed explicitly so the temp copy does not fall back to its
            // own directory. /silent is added when this run has no progress callback.
            string args = $"/uninstall /from=\"{dir}\"" + (progress is null ? " /silent" : "");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = copy, Arguments = args, UseShellExecute = true,
            });
            Say("Деинсталирането продължава от временно копие.");
            // Returns before anything is deleted, because the relaunched copy performs the actual
            // removal.
            return true;
        }

        // Checked only in the run that actually deletes files.
        if (IsAppRunning(dir))
            throw new InvalidOperationException("Сметалото е отворено. Затвори програмата и опитай пак.");

        Say("Махам преките пътища…");
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Сметалото.lnk"));
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
        // Deletes the whole Start menu folder that Install created, including the uninstall and
        // rollback shortcuts. Failures are ignored.
        if (Directory.Exists(menu)) try { Directory.Delete(menu, true); } catch { }

        Say($"Махам файловете в {dir} …");
        if (Directory.Exists(dir))
        {
            // Files are deleted one by one with their attributes cleared first, which gives the
            // recursive folder delete less to fail on. Every failure is ignored, so leftovers may
            // remain.
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) TryDelete(f);
            try { Directory.Delete(dir, true); } catch { }
        }

        // Данните са извън тази папка — не се пипат.
        Say("Махам регистрацията…");
        // Passing false for throwOnMissingSubKey makes a repeated uninstall harmless here.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(AppKey, false); } catch { }
        Say($"Готово. Данните в {AppPaths.DataRoot} (база, архиви) са запазени.");
        return false;
    }

    private static void TryDelete(string path)
    {
        // Resetting attributes to Normal lets read-only files be deleted.
        try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
        catch { }
    }

    private static void CreateShortcut(string lnkPath, string target, string workDir, string description, string? args = null)
    {
        // Creates the shortcut through the WScript.Shell COM object using late binding, and the
        // .lnk is written only when Save runs.
        dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic lnk = sh.CreateShortcut(lnkPath);
        lnk.TargetPath = target;
        lnk.WorkingDirectory = workDir;
        // The ",0" suffix selects the first icon inside the target executable.
        lnk.IconLocation = target + ",0";
        lnk.Description = description;
        if (!string.IsNullOrEmpty(args)) lnk.Arguments = args;
        lnk.Save();
    }
}
