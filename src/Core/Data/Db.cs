using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>Файлът на базата (SQLite). Всяко Open() дава нова отворена връзка за Dapper.</summary>
    public sealed class Db
    {
        public string DbPath { get; }

        // SQLite itself (e_sqlite3): on Windows the copy for this process's architecture, from the program's
        // runtimes\win-<arch>\native folder, is loaded first, so that the provider finds it by name.
        static Db()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                LoadLibrary(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes",
                    "win-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), "native", "e_sqlite3.dll"));
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        public Db() : this(DefaultPath()) { }

        public Db(string path)
        {
            DbPath = path;
        }

        public static string DefaultPath() => AppPaths.DefaultDbPath();

        // database.txt: изричен път до базата, ако не е в папката с данни.
        public static string PathConfigFile => AppPaths.DbConfigFile;

        // null = връщане към пътя по подразбиране.
        public static void SetDefaultPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                if (File.Exists(PathConfigFile)) File.Delete(PathConfigFile);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(PathConfigFile));
            File.WriteAllText(PathConfigFile, path);
        }

        public static string Engine
        {
            get
            {
                try
                {
                    using (var c = new SqliteConnection("Data Source=:memory:"))
                    {
                        c.Open();
                        return "SQLite " + c.ServerVersion;
                    }
                }
                catch (Exception) { return "SQLite"; }
            }
        }

        public IDbConnection Open()
        {
            var dir = Path.GetDirectoryName(DbPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath }.ToString());
            c.Open();
            return c;
        }

        // Затваря задържаните от пула файлове (преди смяна или копиране на файла).
        public static void ClearPools() => SqliteConnection.ClearAllPools();
    }
}
