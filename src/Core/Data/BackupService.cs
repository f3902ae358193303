/*
 * Makes zip backups of the SQLite database file, trims old ones, restores a chosen backup and
 * clears the data back to a newly migrated state. Run takes the static Gate, calls Archive (an
 * online SQLite backup into a temporary .db that is then zipped), prunes BackupDir by Keep, and
 * optionally copies the zip to CopyDir and prunes that by CopyKeep. It then records LastUtc and
 * LastStatus in settings. Restoring takes two steps: RequestRestore writes a marker file in
 * BackupDir, and the static ApplyPendingRestore later consumes it, archives the current file and
 * extracts the chosen one. ResetToEmpty builds a fresh database through MigrationRunner, attaches
 * it, and refills the cleared tables from it in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>
    /// Outcome of Run: Ok is false both when backups are disabled and when an exception occurs,
    /// with Message carrying the reason, and ArchivePath is set only on success.
    /// </summary>
    public sealed class BackupResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string ArchivePath { get; set; }
    }

    /// <summary>
    /// Резервни копия на базата: zip с моментна снимка на файла в папката backup (и по желание копие
    /// в друга папка). Връщането от копие само се заявява и става при следващото стартиране, преди
    /// базата да се отвори.
    /// </summary>
    public sealed class BackupService
    {
        // Разделът и ключовете, под които администрацията пише настройките; програмата ги подава при старта.
        public static string Scope = "Backup";
        /// <summary>
        /// LastUtc and LastStatus are stored under the same Scope but with fixed key names rather
        /// than through these fields.
        /// </summary>
        public static string EnabledKey = "Enabled", KeepKey = "Keep", IdleKey = "IdleMinutes", CopyDirKey = "CopyDir", CopyKeepKey = "CopyKeep";
        /// <summary>
        /// Marker file in BackupDir whose first line is the archive path and whose second line is
        /// the note.
        /// </summary>
        private const string PendingFile = "restore.pending";
        /// <summary>
        /// Static, so every instance shares it for the archive, prune and copy steps of Run;
        /// ApplyPendingRestore and ResetToEmpty do not take it.
        /// </summary>
        private static readonly object Gate = new object();

        private readonly Db _db;
        private readonly ISettingsRepository _settings;

        public BackupService(Db db, ISettingsRepository settings)
        {
            _db = db;
            _settings = settings;
        }

        public static string BackupDir => Path.Combine(AppPaths.DataRoot, "backup");

        public bool Enabled => _settings.GetBool(Scope, EnabledKey, true);
        public int Keep => Number(KeepKey, 30);
        public int IdleMinutes => Number(IdleKey, 10);
        public string CopyDir => _settings.Get(Scope, CopyDirKey, "");
        public int CopyKeep => Number(CopyKeepKey, 10);
        public string LastUtc => _settings.Get(Scope, "LastUtc", "");
        public string LastStatus => _settings.Get(Scope, "LastStatus", "");

        /// <summary>
        /// A missing, non-numeric, zero or negative setting falls back to the default, so a Keep of
        /// "0" or "abc" gives 30.
        /// </summary>
        private int Number(string key, int defaultValue)
            => int.TryParse(_settings.Get(Scope, key, null), out var n) && n > 0 ? n : defaultValue;

        /// <summary>reason: кой или защо; label: надпис от потребителя (влиза в името на файла вместо reason).</summary>
        public BackupResult Run(string reason, string label = null)
        {
            // Returns early without touching LastUtc or LastStatus.
            if (!Enabled) return new BackupResult { Message = "Резервните копия са изключени." };
            BackupResult result;
            lock (Gate)
            {
                try
                {
                    // A user label takes precedence over reason in the file name.
                    var archive = Archive(_db.DbPath, BackupDir, label ?? reason);
                    // Pruning runs after the new zip exists, so the new zip counts among the Keep
                    // files that remain.
                    Prune(BackupDir, Keep);
                    if (!string.IsNullOrWhiteSpace(CopyDir))
                    {
                        Directory.CreateDirectory(CopyDir);
                        // Overwrites a file of the same name already in CopyDir.
                        File.Copy(archive, Path.Combine(CopyDir, Path.GetFileName(archive)), true);
                        Prune(CopyDir, CopyKeep);
                    }
                    result = new BackupResult { Ok = true, Message = Path.GetFileName(archive), ArchivePath = archive };
                }
                catch (Exception ex)
                {
                    // If the copy to CopyDir fails, the result is an error even though the zip in
                    // BackupDir was written, and ArchivePath stays null.
                    result = new BackupResult { Message = ex.Message };
                }
            }
            // Runs outside the lock, and settings errors are swallowed so that they never change
            // the returned result.
            try
            {
                _settings.Set(Scope, "LastUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                _settings.Set(Scope, "LastStatus", (result.Ok ? "OK " : "Грешка: ") + result.Message);
            }
            catch (Exception) { }
            return result;
        }

        // Моментна снимка на базата (SQLite backup), опакована в zip в dir.
        private static string Archive(string dbPath, string dir, string label)
        {
            if (!File.Exists(dbPath)) throw new FileNotFoundException("Няма файл на базата.", dbPath);
            Directory.CreateDirectory(dir);
            // The name is the local time to the second, followed by the cleaned label.
            var name = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
            // Characters invalid in file names become '_' before trimming, so the label "a/b"
            // gives "a_b".
            var clean = new string((label ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            // An empty or whitespace label leaves only the timestamp, and longer labels are cut to
            // 60 characters.
            if (clean.Length > 0) name += "_" + (clean.Length > 60 ? clean.Substring(0, 60) : clean);
            var archive = Path.Combine(dir, name + ".zip");
            // Collisions get a numeric suffix that starts at 2, so a second backup in the same
            // second with the same label becomes name_2.zip, then name_3.zip.
            for (int i = 2; File.Exists(archive); i++) archive = Path.Combine(dir, name + "_" + i + ".zip");
            // The temporary snapshot sits next to the archive and is deleted in the finally block
            // whether zipping succeeds or fails.
            var snapshot = archive + ".db";
            try
            {
                // The source is opened read-only and pooling is off on both connections, so
                // disposing them releases the files before the snapshot is zipped and deleted.
                using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = snapshot, Pooling = false }.ToString()))
                {
                    source.Open();
                    target.Open();
                    source.BackupDatabase(target);
                }
                using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                    zip.CreateEntryFromFile(snapshot, AppPaths.DbFileName);
            }
            finally
            {
                File.Delete(snapshot);
            }
            return archive;
        }

        private static void Prune(string dir, int keep)
        {
            // List returns the newest files first, so Skip(keep) leaves the newest keep zips; with
            // 32 zips and Keep 30, the two oldest are deleted. Deletion errors are ignored, and
            // every *.zip in the folder counts, including ones made elsewhere.
            foreach (var old in List(dir).Skip(keep))
                try { old.Delete(); } catch (Exception) { }
        }

        /// <summary>
        /// A missing folder yields an empty list instead of an exception.
        /// </summary>
        private static List<FileInfo> List(string dir)
            => Directory.Exists(dir)
                ? new DirectoryInfo(dir).GetFiles("*.zip").OrderByDescending(f => f.LastWriteTimeUtc).ToList()
                : new List<FileInfo>();

        // Най-новото копие е първо.
        public List<FileInfo> ListBackups() => List(BackupDir);

        public void RequestRestore(string archivePath, string note)
        {
            if (!File.Exists(archivePath)) throw new FileNotFoundException("Няма такова копие.", archivePath);
            Directory.CreateDirectory(BackupDir);
            // Each request overwrites the previous one, so only the latest request is carried out.
            File.WriteAllLines(Path.Combine(BackupDir, PendingFile), new[] { archivePath, note ?? "" });
        }

        /// <summary>
        /// Изпълнява заявеното връщане от копие върху dbPath (преди базата да се отвори). Текущата
        /// база първо става копие. Връща името на върнатото копие или null, ако няма заявка.
        /// </summary>
        public static string ApplyPendingRestore(string dbPath)
        {
            var pending = Path.Combine(BackupDir, PendingFile);
            if (!File.Exists(pending)) return null;
            var lines = File.ReadAllLines(pending);
            // The marker is deleted before the archive is checked, so a request whose archive is
            // gone is dropped once and returns null, just as if there were no request.
            File.Delete(pending);
            var archivePath = lines.FirstOrDefault();
            if (string.IsNullOrEmpty(archivePath) || !File.Exists(archivePath)) return null;
            Db.ClearPools();
            // The current file is zipped into BackupDir before it is overwritten, without pruning;
            // if this throws, the restore stops and the marker is already gone.
            if (File.Exists(dbPath)) Archive(dbPath, BackupDir, "преди връщане");
            using (var zip = ZipFile.OpenRead(archivePath))
                zip.Entries.First(e => e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)).ExtractToFile(dbPath, true);
            // Leftover WAL, shared-memory and rollback-journal files of the old database are
            // removed so that SQLite does not apply them to the restored file.
            foreach (var side in new[] { dbPath + "-wal", dbPath + "-shm", dbPath + "-journal" })
                if (File.Exists(side)) File.Delete(side);
            // The note from the second marker line is appended in parentheses only when it is
            // non-empty.
            MigrationRunner.Log("Върнато копие " + Path.GetFileName(archivePath) + (lines.Length > 1 && lines[1].Length > 0 ? " (" + lines[1] + ")" : ""));
            return Path.GetFileName(archivePath);
        }

        /// <summary>Изчиства данните (всичко без потребителите и настройките) и оставя редовете, които миграциите
        /// слагат в нова база (ДДС групи, справки); копие се прави преди това.</summary>
        public string ResetToEmpty(string who)
        {
            // These tables are left untouched; all other tables are emptied.
            var keep = new[] { "settings", "users", "schema_version" };
            int count = 0;
            // Нова база от миграциите: от нея изчистените таблици взимат отново началните си редове.
            var fresh = Path.Combine(Path.GetTempPath(), "torvetia-reset-" + Guid.NewGuid().ToString("N") + ".db");
            new MigrationRunner(new Db(fresh)).Run();
            using (IDbConnection c = _db.Open())
            {
                c.Execute("ATTACH DATABASE @fresh AS fresh", new { fresh });
                // Tables that the migrations create in the fresh file; only these get rows copied
                // back.
                var seeded = c.Query<string>("SELECT name FROM fresh.sqlite_master WHERE type = 'table'").ToList();
                using (var tx = c.BeginTransaction())
                {
                    foreach (var table in c.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'", transaction: tx))
                    {
                        if (keep.Contains(table)) continue;
                        c.Execute("DELETE FROM \"" + table + "\"", transaction: tx);
                        // SELECT * copies by column position, so it relies on the live table and
                        // the fresh table having the same columns in the same order, as migrations
                        // on both produce.
                        if (seeded.Contains(table)) c.Execute("INSERT INTO \"" + table + "\" SELECT * FROM fresh.\"" + table + "\"", transaction: tx);
                        // The count includes every cleared table, whether or not rows were copied
                        // back into it.
                        count++;
                    }
                    // The deletes and re-inserts across all tables commit together or not at all.
                    tx.Commit();
                }
                c.Execute("DETACH DATABASE fresh");
            }
            // Pools are cleared after the detach and before the temporary file is deleted.
            Db.ClearPools();
            File.Delete(fresh);
            MigrationRunner.Log("Базата е изчистена (" + who + ")");
            return "Изчистени таблици: " + count + ".";
        }
    }
}
