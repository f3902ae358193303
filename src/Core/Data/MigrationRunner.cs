using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Dapper;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>
    /// Създава и обновява схемата от вградените файлове Data/Migrations/NNN_name.sql: всеки се
    /// прилага веднъж, по реда на NNN, и се записва в schema_version. Версията на схемата е най-
    /// голямото приложено NNN (пази се и в PRAGMA user_version). Ред "-- min-schema: N" във файл
    /// казва, че програма със схема под N вече не може да работи с базата; без него остава
    /// границата на предишния файл.
    /// </summary>
    public sealed class MigrationRunner
    {
        private const string Prefix = "Torvetia.Migrations.";
        private static readonly Regex MinSchemaLine = new Regex(@"^--\s*min-schema:\s*(\d+)", RegexOptions.Multiline);

        private readonly Db _db;

        public MigrationRunner(Db db)
        {
            _db = db;
        }

        private sealed class Migration
        {
            public int Version;
            public string Name;
            public string Sql;
        }

        private sealed class Applied
        {
            public int Version { get; set; }
            public int MinSchema { get; set; }
            public string AppVersion { get; set; }
        }

        private static List<Migration> Embedded()
        {
            var asm = typeof(MigrationRunner).Assembly;
            var list = new List<Migration>();
            foreach (var res in asm.GetManifestResourceNames().Where(n => n.StartsWith(Prefix) && n.EndsWith(".sql")))
            {
                var name = res.Substring(Prefix.Length, res.Length - Prefix.Length - 4);
                using (var reader = new StreamReader(asm.GetManifestResourceStream(res)))
                    list.Add(new Migration { Version = int.Parse(name.Substring(0, 3)), Name = name, Sql = reader.ReadToEnd() });
            }
            return list.OrderBy(m => m.Version).ToList();
        }

        // Схемата, която тази програма познава.
        public static int AppSchema => Embedded().Select(m => m.Version).DefaultIfEmpty(0).Max();

        /// <summary>
        /// По-нова база хвърля DbNewerException, освен при adopt: тогава програмата работи с нея,
        /// без да пипа това, което не познава.
        /// </summary>
        public void Run(bool adopt = false)
        {
            var migrations = Embedded();
            int appSchema = AppSchema;
            using (IDbConnection c = _db.Open())
            {
                c.Execute("CREATE TABLE IF NOT EXISTS schema_version (version INTEGER PRIMARY KEY, name TEXT NOT NULL, " +
                          "min_schema INTEGER NOT NULL, app_version TEXT, applied_utc TEXT NOT NULL)");
                var top = c.QueryFirstOrDefault<Applied>(
                    "SELECT version AS Version, min_schema AS MinSchema, app_version AS AppVersion FROM schema_version ORDER BY version DESC LIMIT 1");
                if (top != null && top.Version > appSchema)
                {
                    if (!adopt) throw new DbNewerException(top.Version, appSchema, top.MinSchema, top.AppVersion);
                    Log("Приета по-нова схема " + top.Version + " (програмата познава " + appSchema + ")");
                }

                var done = new HashSet<int>(c.Query<int>("SELECT version FROM schema_version"));
                int minSchema = top?.MinSchema ?? 0;
                var appVersion = (Assembly.GetEntryAssembly() ?? typeof(MigrationRunner).Assembly).GetName().Version?.ToString();
                foreach (var m in migrations.Where(m => !done.Contains(m.Version)))
                {
                    var min = MinSchemaLine.Match(m.Sql);
                    if (min.Success) minSchema = int.Parse(min.Groups[1].Value);
                    using (var tx = c.BeginTransaction())
                    {
                        c.Execute(m.Sql, transaction: tx);
                        c.Execute("INSERT INTO schema_version (version, name, min_schema, app_version, applied_utc) VALUES (@v, @n, @min, @app, @utc)",
                            new { v = m.Version, n = m.Name, min = minSchema, app = appVersion, utc = DateTime.UtcNow.ToString("o") }, tx);
                        tx.Commit();
                    }
                    Log("Приложен " + m.Name);
                }
                c.Execute("PRAGMA user_version = " + c.ExecuteScalar<int>("SELECT MAX(version) FROM schema_version"));
            }
        }

        // Дневник на промените по схемата (log\migrations.log); грешка при писане се пропуска.
        public static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogDir);
                File.AppendAllText(Path.Combine(AppPaths.LogDir, "migrations.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
