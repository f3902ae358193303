/*
 * Tracks codes that a sale could not resolve. Pending codes sit in unknown_codes, one row per
 * trimmed code with a counter. Ignored codes sit in ignored_codes. Record upserts a pending row,
 * and Ignore moves a code from pending to ignored. Attach and MarkNewItem both go through Link,
 * which writes the code to the item and drops the pending row in one transaction. Each method
 * opens its own connection from Db, and every timestamp comes from Now.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Непознатите кодове от продажбата: чакащи, пренебрегнати, свързани с артикул.</summary>
    public sealed class UnknownCodeRepository
    {
        public Db Db { get; }

        public UnknownCodeRepository(Db db)
        {
            Db = db;
        }

        /// <summary>
        /// UTC in round-trip "o" form gives fixed-width text, so comparing the strings orders them
        /// by time; the ORDER BY on last_utc in Pending relies on this.
        /// </summary>
        private static string Now => DateTime.UtcNow.ToString("o");

        /// <summary>Записва кода за по-късно; повторен код само се преброява.</summary>
        public void Record(string code, bool parametric, int userId, string context)
        {
            // The upsert needs a unique index on code. Trimming merges variants such as " 123" and
            // "123 " into one row. Recording the same code three times gives count 3, with the
            // user, context and time of the last call; parametric keeps its first value.
            using (IDbConnection c = Db.Open())
                c.Execute("INSERT INTO unknown_codes (code, parametric, count, user_id, context, last_utc) VALUES (@code, @parametric, 1, @userId, @context, @utc) " +
                          "ON CONFLICT (code) DO UPDATE SET count = count + 1, user_id = @userId, context = @context, last_utc = @utc",
                    new { code = code.Trim(), parametric, userId, context, utc = Now });
        }

        /// <summary>
        /// Newest sighting comes first. The LEFT JOIN keeps codes whose user row is gone, and their
        /// UserName is then null.
        /// </summary>
        public IReadOnlyList<UnknownCode> Pending()
        {
            using (IDbConnection c = Db.Open())
                return c.Query<UnknownCode>("SELECT k.code AS Code, k.parametric AS Parametric, k.count AS Count, k.last_utc AS LastLocal, " +
                                            "u.display_name AS UserName, k.context AS Context FROM unknown_codes k LEFT JOIN users u ON u.id = k.user_id " +
                                            "ORDER BY k.last_utc DESC").ToList();
        }

        /// <summary>
        /// Returns the number of distinct pending codes, not the sum of their counts.
        /// </summary>
        public int PendingCount()
        {
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<int>("SELECT COUNT(*) FROM unknown_codes");
        }

        public IReadOnlyList<IgnoredCode> Ignored()
        {
            using (IDbConnection c = Db.Open())
                return c.Query<IgnoredCode>("SELECT g.code AS Code, g.utc AS Local, u.display_name AS UserName, g.note AS Note " +
                                            "FROM ignored_codes g LEFT JOIN users u ON u.id = g.user_id ORDER BY g.code").ToList();
        }

        /// <summary>Продажбата спира да пита за кода; от чакащите той излиза.</summary>
        public void Ignore(string code, int userId, string note = null)
        {
            // INSERT OR REPLACE overwrites an earlier ignore of the same code with the new user,
            // note and time. The DELETE runs in the same call, so the code stops showing in
            // Pending.
            using (IDbConnection c = Db.Open())
                c.Execute("INSERT OR REPLACE INTO ignored_codes (code, user_id, note, utc) VALUES (@code, @userId, @note, @utc); " +
                          "DELETE FROM unknown_codes WHERE code = @code", new { code = code.Trim(), userId, note, utc = Now });
        }

        /// <summary>
        /// Only the ignore entry is removed; the code reappears in Pending only when Record sees it
        /// again.
        /// </summary>
        public void Unignore(string code, int userId)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("DELETE FROM ignored_codes WHERE code = @code", new { code = code.Trim() });
        }

        /// <summary>
        /// The next Record of this code starts a fresh row with count 1.
        /// </summary>
        public void Delete(string code, int userId)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("DELETE FROM unknown_codes WHERE code = @code", new { code = code.Trim() });
        }

        /// <summary>Кодът става баркод на артикула; кодът от етикет на везна става кодът му.</summary>
        public void Attach(string code, bool parametric, int itemId, int userId) => Link(code, parametric, itemId, parametric);

        /// <summary>Артикулът е създаден за кода (кодът от везна вече е неговият код); иначе кодът става баркод, ако не е кодът му.</summary>
        public void MarkNewItem(string code, bool parametric, int itemId, int userId) => Link(code, parametric, itemId, false);

        /// <summary>
        /// When setItemCode is true, the code replaces items.code. Otherwise a non-parametric code
        /// is added as a barcode, unless it already is the item's code or one of its barcodes. A
        /// parametric code with setItemCode false touches no item table. Attach passes parametric
        /// as setItemCode, and MarkNewItem passes false. So Attach("2012345", true, 7) sets item
        /// 7's code, and MarkNewItem("4801", false, 7) adds barcode "4801" once.
        /// </summary>
        private void Link(string code, bool parametric, int itemId, bool setItemCode)
        {
            // Trimmed once here so all three statements match the key that Record stored.
            var args = new { code = code.Trim(), itemId };
            using (IDbConnection c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                if (setItemCode)
                    c.Execute("UPDATE items SET code = @code WHERE id = @itemId", args, tx);
                else if (!parametric)
                    c.Execute("INSERT INTO item_barcodes (item_id, barcode) SELECT @itemId, @code WHERE NOT EXISTS (SELECT 1 FROM items " +
                              "WHERE id = @itemId AND code = @code) AND NOT EXISTS (SELECT 1 FROM item_barcodes WHERE item_id = @itemId AND barcode = @code)",
                        args, tx);
                c.Execute("DELETE FROM unknown_codes WHERE code = @code", args, tx);
                // Without this commit, disposing the transaction rolls back both the item change
                // and the removal from pending.
                tx.Commit();
            }
        }
    }
}
