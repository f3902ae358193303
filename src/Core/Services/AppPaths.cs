using System;
using System.IO;
using System.Linq;

namespace Torvetia.Core.Services
{
    public static class AppPaths
    {
        // Една обща папка за всички продукти на фирмата: ProgramData\<Фирма>\<Продукт>\.
        // Старият формат беше ProgramData\<Продукт>\ — докато там има неперенесени
        // данни, се ползва тя (виж ResolveDataRoot).
        public const string CompanyFolderName = "Zalvavia";
        public const string AppFolderName = "Torvetia"; // име на ПРОДУКТА, не на файла на БД
        public const string DbFileName = "torvetia.db";
        public const string DbConfigFileName = "database.txt";
        public const string MovedMarkerName = "ПРЕМЕСТЕНО-ЧЕТИ-МЕ.txt";

        private static volatile string _root; // null = все още не е решено (лениво)

        public static string DataDirOverride
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("TORVETIA_DATA_DIR");
                return (!string.IsNullOrEmpty(env) && Path.IsPathRooted(env)) ? env : null;
            }
        }

        public static string ProgramDataDir
        {
            get
            {
                // TORVETIA_PROGRAMDATA (абсолютен път) подменя ProgramData.
                var env = Environment.GetEnvironmentVariable("TORVETIA_PROGRAMDATA");
                if (!string.IsNullOrEmpty(env) && Path.IsPathRooted(env)) return env;
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
        }

        public static string NewDataRoot => Path.Combine(ProgramDataDir, CompanyFolderName, AppFolderName);
        public static string LegacyDataRoot => Path.Combine(ProgramDataDir, AppFolderName);

        // Коренът на данните за ТОВА стартиране. Решава се при първо четене и
        // резултатът се ФИКСИРА за целия живот на процеса.
        public static string DataRoot
        {
            get
            {
                return _root ?? (_root = ResolveDataRoot());
            }
        }

        // Нулира фиксирания корен — следващото четене го решава наново.
        public static void ResetDataRoot() { _root = null; }

        /// <summary>
        /// The order is fixed: the environment override wins outright, then the new layout, and the
        /// legacy folder only while LegacyIsActive holds. For example, if the legacy folder holds
        /// only a log file and the new one is empty, legacy stays the root.
        /// </summary>
        public static string ResolveDataRoot()
        {
            var ov = DataDirOverride;
            if (ov != null) return ov;
            if (!LegacyIsActive(LegacyDataRoot, NewDataRoot)) return NewDataRoot;
            // Старата папка е жива, а новата е без клиентски данни.
            return LegacyDataRoot;
        }

        // Старата папка е активна, ако новата няма клиентски данни, старата
        // съществува, няма маркер за пренасяне и съдържа поне един файл.
        public static bool LegacyIsActive(string legacy, string target)
        {
            // Client data in the new folder always wins, even if the legacy folder still holds
            // files.
            if (HasClientData(target)) return false;
            if (!Directory.Exists(legacy)) return false;
            if (File.Exists(Path.Combine(legacy, MovedMarkerName))) return false;
            return HasAnyFile(legacy);
        }

        /// <summary>
        /// Any one of these files is enough to mark a folder as holding client data.
        /// </summary>
        public static readonly string[] ClientDataFiles = { "torvetia.db", "database.txt", "license.lic", "license.local", "install.id" };

        public static bool HasClientData(string dir)
        {
            return ClientDataFiles.Any(f => File.Exists(Path.Combine(dir, f)));
        }

        // Има ли под dir поне един файл. При грешка при четене — true.
        public static bool HasAnyFile(string dir)
        {
            // Any enumeration error counts as having files, so an unreadable legacy folder is kept
            // rather than abandoned.
            try { return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any(); }
            catch (Exception) { return true; }
        }

        // Препис на ЗАПИСАНИ пътища (напр. database.txt) от старата папка
        // към текущия корен на данните.
        public static string MapLegacy(string path)
        {
            // With an override, stored paths are left untouched.
            if (string.IsNullOrEmpty(path) || DataDirOverride != null) return path;
            // The trailing backslash stops a sibling folder whose name only starts with the legacy
            // name from matching. For example, with root ProgramData\Zalvavia\Torvetia,
            // ProgramData\Torvetia\db\x.db becomes ProgramData\Zalvavia\Torvetia\db\x.db.
            var oldPref = LegacyDataRoot.TrimEnd('\\') + "\\";
            var target = DataRoot;
            if (string.Equals(target.TrimEnd('\\') + "\\", oldPref, StringComparison.OrdinalIgnoreCase)) return path; // legacy остана root
            if (!path.StartsWith(oldPref, StringComparison.OrdinalIgnoreCase)) return path;
            return Path.Combine(target, path.Substring(oldPref.Length));
        }

        // Файл с изричен път до БД.
        public static string DbConfigFile
        {
            get { return Path.Combine(DataRoot, DbConfigFileName); }
        }

        public static string DefaultDbPath()
        {
            var ov = DataDirOverride;
            if (ov != null) return Path.Combine(ov, DbFileName);

            return ReadDbConfig(DataRoot) ?? Path.Combine(DataRoot, DbFileName);
        }

        public static string ReadDbConfig(string root)
        {
            try
            {
                var f = Path.Combine(root, DbConfigFileName);
                if (!File.Exists(f)) return null;
                var p = File.ReadAllText(f).Trim();
                // An empty, relative or unreadable entry counts as absent, so DefaultDbPath falls
                // back to the database in the data root.
                return (p.Length > 0 && Path.IsPathRooted(p)) ? MapLegacy(p) : null;
            }
            catch (Exception) { return null; }
        }

        public static string ReportsDir { get { return Path.Combine(DataRoot, "reports"); } }
        public static string DocumentsDir { get { return Path.Combine(DataRoot, "documents"); } }
        public static string LogDir { get { return Path.Combine(DataRoot, "log"); } }

        public static string AppDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory ?? Directory.GetCurrentDirectory(); }
        }

        public static string TemplatesReportsDir
        {
            get { return Path.Combine(AppDir, "templates", "reports"); }
        }

        public static string TemplatesDocumentsDir
        {
            get { return Path.Combine(AppDir, "templates", "documents"); }
        }

        public static void EnsureDataFolders()
        {
            // The folders are created before seeding because File.Copy does not create the
            // destination folder.
            Directory.CreateDirectory(ReportsDir);
            Directory.CreateDirectory(DocumentsDir);
            Directory.CreateDirectory(LogDir);

            SeedMissing(TemplatesReportsDir, ReportsDir);
            SeedMissing(TemplatesDocumentsDir, DocumentsDir);
        }

        private static void SeedMissing(string fromDir, string toDir)
        {
            if (!Directory.Exists(fromDir)) return;
            foreach (var file in Directory.GetFiles(fromDir))
            {
                var dest = Path.Combine(toDir, Path.GetFileName(file));
                // никога не презаписваме клиентска версия
                if (!File.Exists(dest))
                {
                    // A failed copy of one template is ignored so that the rest are still seeded.
                    try { File.Copy(file, dest); } catch { }
                }
            }
        }
    }
}
