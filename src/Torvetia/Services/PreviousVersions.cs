/*
 * Finds earlier copies of the program kept under a data folder, reads each copy's key=value info
 * file, and lists them newest first. The receipt query runs read-only against the current database
 * to show what was recorded after a chosen copy's creation time, and SaveReceiptsList writes those
 * rows to a text file. Start launches a temporary copy of a file from the install folder, passing
 * it the install folder, this process id, the chosen version and the database path. BeginStartup
 * and StartupOk bracket each launch with a marker file whose counter grows only when a start never
 * reaches StartupOk. The listing, schema, receipt, marker and shortcut methods catch their own
 * exceptions and return a fallback instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using Torvetia.Core.Services;
using Torvetia.Data;
using SM = App.Resources.StringTable;
using FO = App.Resources.StringTable;

namespace Torvetia.Services
{
    /// <summary>
    /// Пребарува по старите верзии на СМЕТАЛОТО на овој апарат и излистува колку фискални
    /// сметки се внесени ПОСЛЕ времето кога е направена старата верзија.
    ///
    /// Старите верзии не се „префрлаат"; ова е само читање. Базата се чита во режим ReadOnly.
    /// </summary>
    public static class PreviousVersions
    {
        /// <summary>
        /// Folder scanned by List; each subfolder is one candidate earlier copy.
        /// </summary>
        public static string Root => Path.Combine(AppPaths.DataRoot, FO.kj());

        /// <summary>Основни податоци за една стара верзија, само од датотеките (бр. на
        /// сметки не се бројат овде — тоа е SQL повик и се прави одделно).</summary>
        public sealed class Info
        {
            public string Folder;
            public string Version;
            /// <summary>
            /// Path resolved by DbCopyIn; it may name a file that no longer exists, which HasDb
            /// then reports as false.
            /// </summary>
            public string DbCopy;
            /// <summary>
            /// Read from the info file as UTC; stays DateTime.MinValue when the value is missing or
            /// unparsable.
            /// </summary>
            public DateTime CreatedUtc;
            public bool HasDb => !string.IsNullOrEmpty(DbCopy) && File.Exists(DbCopy);
        }

        /// <summary>Листа: најнова стара верзија прва. Прескокнува неваљани папки
        /// без да фрли.</summary>
        public static List<Info> List()
        {
            var res = new List<Info>();
            // Any exception ends the scan early, but entries already added are still sorted and
            // returned.
            try
            {
                if (!Directory.Exists(Root)) return res;
                foreach (var dir in Directory.GetDirectories(Root))
                {
                    var infoFile = Path.Combine(dir, FO.kK());
                    // A folder counts only if its name lacks a fixed marker string, it holds the
                    // info file, and a specific file exists below it; any other folder is skipped
                    // silently.
                    if (Path.GetFileName(dir).Contains(FO.kk())) continue;
                    if (!File.Exists(infoFile)) continue;
                    if (!File.Exists(Path.Combine(dir, FO.kL(), SM.kl()))) continue;

                    // Each line splits at the first '=' only, so "Key = a=b" gives key "Key" and
                    // value "a=b". Lines with no '=' drop out, and for a repeated key the first
                    // line wins, which keeps ToDictionary from throwing on duplicates.
                    var kv = File.ReadAllLines(infoFile, Encoding.UTF8)
                                 .Select(l => l.Split(new[] { '=' }, 2))
                                 .Where(p => p.Length == 2)
                                 .GroupBy(p => p[0].Trim())
                                 .ToDictionary(g => g.Key, g => g.First()[1].Trim());

                    // When the key is missing, a fallback string is parsed instead; whenever
                    // parsing fails, created stays DateTime.MinValue and that entry sorts last.
                    // The styles keep the stamp in UTC rather than shifting it to local time.
                    DateTime.TryParse(kv.ContainsKey(SM.kM()) ? kv[SM.kM()] : SM.CachedString19(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created);

                    // Version falls back to the folder name when the info file has no version key.
                    res.Add(new Info
                    {
                        Folder = dir,
                        Version = kv.ContainsKey(SM.km()) ? kv[SM.km()] : Path.GetFileName(dir),
                        CreatedUtc = created,
                        DbCopy = DbCopyIn(dir, kv.ContainsKey(SM.kN()) ? kv[SM.kN()] : null),
                    });
                }
            }
            catch (Exception) { }

            return res.OrderByDescending(x => x.CreatedUtc).ToList();
        }

        /// <summary>
        /// Keeps the recorded path when it is empty or still exists; otherwise it looks for a file
        /// of the same name in a fixed subfolder of this copy's folder, e.g. a missing D:\old\x.db
        /// becomes &lt;folder&gt;\&lt;sub&gt;\x.db. If that is missing too, the recorded path comes
        /// back unchanged and HasDb reports false.
        /// </summary>
        public static string DbCopyIn(string folder, string recorded)
        {
            if (string.IsNullOrEmpty(recorded) || File.Exists(recorded)) return recorded;
            var neighbour = Path.Combine(folder, FO.kn(), Path.GetFileName(recorded));
            return File.Exists(neighbour) ? neighbour : recorded;
        }

        /// <summary>Најновата валидна стара верзија, или null (нема). Прескокнува
        /// неваљани папки како List()-от.</summary>
        public static Info Latest()
            => List().FirstOrDefault(x => !string.Equals(x.Version, SM.jP(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Верзијата на шемата на дадена база, или null при грешка.</summary>
        public static int? SchemaOf(string dbPath)
        {
            try
            {
                if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath)) return null;
                using (var con = new SqliteConnection(ReadOnly(dbPath)))
                {
                    con.Open();
                    // Runs one scalar query read-only and returns its result as an int; a missing
                    // file, an open failure or a query failure all give null.
                    return con.ExecuteScalar<int>(SM.kO());
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Row type that Dapper fills by matching the receipt query's column names to these
        /// property names; Utc keeps the raw stored text.
        /// </summary>
        public sealed class ReceiptAfter
        {
            public long? ReceiptNo { get; set; }
            public string Utc { get; set; }
            public long TotalCents { get; set; }
            public int Kind { get; set; }
            public string Operator { get; set; }
            public string Unp { get; set; }
            /// <summary>
            /// Utc is read as UTC and converted to local time for display; an unparsable string
            /// gives null, and SaveReceiptsList then prints the raw text.
            /// </summary>
            public DateTime? When =>
                DateTime.TryParse(Utc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var u)
                    ? u.ToLocalTime() : (DateTime?)null;
        }

        public static List<ReceiptAfter> ReceiptsAfter(DateTime sinceUtc)
        {
            try
            {
                // Reads the current database, not the old copy's. Returns null on any failure,
                // which callers must tell apart from an empty list.
                using (var con = new SqliteConnection(ReadOnly(Db.DefaultPath())))
                {
                    con.Open();
                    return con.Query<ReceiptAfter>(SM.ko(),
                        new { since = sinceUtc.ToString(SM.kP(), CultureInfo.InvariantCulture) }).ToList();
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Read-only mode keeps these queries from changing the file. With pooling off, disposing
        /// the connection closes the file instead of leaving a pooled handle open.
        /// </summary>
        private static string ReadOnly(string path) => new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString();

        public static string DiscardedRoot => Path.Combine(AppPaths.DataRoot, FO.StringAt501());

        /// <summary>
        /// Writes a header with the version and its local creation time, then a fixed line, then
        /// one line per receipt. Each receipt line holds a Kind label (1 versus anything else), the
        /// number or a fallback, the local time or raw Utc text, the amount, the operator and Unp,
        /// all joined by one separator. The amount is cents over 100, e.g. 12345 gives 123.45
        /// before invariant formatting. prev and rows must not be null.
        /// </summary>
        public static string SaveReceiptsList(Info prev, List<ReceiptAfter> rows)
        {
            Directory.CreateDirectory(AppPaths.DocumentsDir);
            var file = Path.Combine(AppPaths.DocumentsDir, FO.kp() + DateTime.Now.ToString(FO.StringAt606()) + FO.kQ());
            var sb = new StringBuilder();
            sb.AppendLine(FO.kq() + prev.Version + FO.kR() + prev.CreatedUtc.ToLocalTime().ToString(SM.CachedString7()) + FO.CachedString23());
            sb.AppendLine(FO.kr());
            foreach (var r in rows)
                sb.AppendLine((r.Kind == 1 ? SM.kS() : SM.CachedString299()) + SM.jz() +
                              (r.ReceiptNo.HasValue ? r.ReceiptNo.ToString() : SM.CachedString19()) + SM.jz() +
                              (r.When?.ToString(SM.CachedString271()) ?? r.Utc) + SM.jz() +
                              ((decimal)r.TotalCents / 100m).ToString(SM.CachedString150(), CultureInfo.InvariantCulture) + SM.jz() +
                              r.Operator + SM.jz() + r.Unp);
            // Written as UTF-8 with a byte order mark.
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
            return file;
        }

        public static void Start(Info prev, bool withDb)
        {
            var curDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            var cur = Path.Combine(curDir, FO.ks());
            // Throws before anything is copied or started when that file is missing from the
            // install folder.
            if (!File.Exists(cur)) throw new InvalidOperationException(FO.kT());

            // A fresh GUID-named folder under the temp path keeps each launch separate; the copy
            // runs, not the file in the install folder.
            var tempDir = Path.Combine(Path.GetTempPath(), FO.kt() + Guid.NewGuid().ToString(FO.Ik()));
            Directory.CreateDirectory(tempDir);
            var copied = Path.Combine(tempDir, FO.ks());
            File.Copy(cur, copied, true);

            var actualExe = Path.Combine(curDir, FO.kl());
            // Carries the install folder, the path to another file in it, this process id,
            // prev.Version and the current database path. One extra piece is added only when
            // withDb is true.
            var args = SM.kU() + curDir + FO.ku() + actualExe + FO.kV() + Process.GetCurrentProcess().Id + FO.kv() + prev.Version + FO.kW() + Db.DefaultPath() + FO.StringAt506() + (withDb ? FO.kw() : SM.CachedString19());

            // Returns as soon as the process is launched, without waiting for it or checking its
            // result.
            Process.Start(new ProcessStartInfo
            {
                FileName = copied,
                Arguments = args,
                UseShellExecute = true,
                WorkingDirectory = tempDir,
            });
        }

        private static string MarkerPath => Path.Combine(AppPaths.DataRoot, FO.kX());

        public static int BeginStartup()
        {
            // The count is taken only when the marker splits into exactly two parts and the first
            // part matches a fixed string; otherwise counting starts at zero. It is then
            // incremented and written back, so a stored 2 yields 3 and a first start yields 1. Any
            // IO error returns 0.
            try
            {
                var crashes = 0;
                if (File.Exists(MarkerPath))
                {
                    var parts = File.ReadAllText(MarkerPath).Split('|');
                    if (parts.Length == 2 && parts[0] == SM.jP()) int.TryParse(parts[1], out crashes);
                }
                crashes++;
                Directory.CreateDirectory(AppPaths.DataRoot);
                File.WriteAllText(MarkerPath, SM.kx() + crashes);
                return crashes;
            }
            catch (Exception) { return 0; }
        }

        public static void StartupOk()
        {
            try { if (File.Exists(MarkerPath)) File.Delete(MarkerPath); } catch (Exception) { }
        }

        public static void EnsureStartMenuShortcut()
        {
            // Creates a shortcut only when the programs folder exists, the shortcut is not there
            // yet, and the target file exists in the install folder. That target has the same file
            // name that Start copies. The shell object is created late-bound by ProgID, so an
            // unknown ProgID just returns, and any other failure is ignored.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), SM.CachedString21());
                if (!Directory.Exists(dir)) return;
                var lnk = Path.Combine(dir, SM.kY());
                if (File.Exists(lnk)) return;
                var dirname = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                var copied = Path.Combine(dirname, FO.ks());
                if (!File.Exists(copied)) return;
                var shellType = Type.GetTypeFromProgID(FO.Iq());
                if (shellType == null) return;
                object shell = Activator.CreateInstance(shellType);
                object shortcut = shellType.InvokeMember(FO.IR(), System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                var shortcutType = shortcut.GetType();
                shortcutType.InvokeMember(FO.Ir(), System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { copied });
                shortcutType.InvokeMember(FO.IS(), System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { SM.ky() });
                shortcutType.InvokeMember(FO.Is(), System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { dirname });
                shortcutType.InvokeMember(FO.kZ(), System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { Path.Combine(dirname, FO.kl()) + SM.kz() });
                shortcutType.InvokeMember(FO.IT(), System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { SM.LA() });
                shortcutType.InvokeMember(FO.IU(), System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
            }
            catch (Exception) { }
        }
    }
}
