/*
 * Writes every user table of the database as a CSV file into a new timestamped subfolder of dir,
 * with a header of column names followed by one line per row. The progress callback receives each
 * table name before that table is written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;

namespace Torvetia.Data
{
    /// <summary>Износ на всички таблици на базата като CSV (UTF-8) в нова папка.</summary>
    public static class DataExport
    {
        public static string Export(Db db, string dir, Action<string> progress)
        {
            // The folder name is accurate to the second, so a second export in the same second
            // reuses the folder and overwrites its files.
            var outDir = Path.Combine(dir, "torvetia-export-" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(outDir);
            using (IDbConnection c = db.Open())
            {
                foreach (var table in c.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name").ToList())
                {
                    progress?.Invoke(table);
                    using (var reader = c.ExecuteReader("SELECT * FROM \"" + table + "\""))
                    using (var w = new StreamWriter(Path.Combine(outDir, table + ".csv"), false, new UTF8Encoding(true)))
                    {
                        w.WriteLine(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => Csv(reader.GetName(i)))));
                        // One buffer is reused for every row of the table.
                        var values = new object[reader.FieldCount];
                        while (reader.Read())
                        {
                            reader.GetValues(values);
                            w.WriteLine(string.Join(",", values.Select(Cell)));
                        }
                    }
                }
            }
            return outDir;
        }

        private static string Cell(object v)
        {
            if (v == null || v is DBNull) return "";
            // Base64 contains no commas or quotes, so blobs need no quoting.
            if (v is byte[] bytes) return Convert.ToBase64String(bytes);
            // Invariant culture keeps 12.5 as "12.5" instead of "12,5", which would break the
            // comma separation.
            return Csv(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Only fields containing a comma, quote, CR or LF are quoted, and inner quotes are
        /// doubled, so a"b becomes "a""b".
        /// </summary>
        private static string Csv(string s)
            => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
