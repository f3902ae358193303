/*
 * Keeps the scale's PLU table in scale_plus, one row per item. SetPlu assigns a number, MarkSent
 * records the name and price last sent, and Rows joins active weighed items with that row so
 * ScalePluRow.UpToDate can tell which items still need sending. Each method opens its own
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>Артикул за везната: PLU номерът му и какво е изпратено последно.</summary>
    public sealed class ScalePluRow
    {
        public int ItemId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public long PriceCents { get; set; }
        /// <summary>
        /// Null when no PLU is assigned, including items that have no scale_plus row at all (the
        /// LEFT JOIN in Rows).
        /// </summary>
        public int? Plu { get; set; }
        /// <summary>Кога е изпратен (UTC, ISO 8601); null — никога.</summary>
        public string SentUtc { get; set; }
        /// <summary>
        /// Renaming or repricing an item after sending makes UpToDate false, because UpToDate
        /// compares these sent values with the current Name and PriceCents.
        /// </summary>
        public string SentName { get; set; }
        public long? SentPriceCents { get; set; }
        /// <summary>Във везната са същите име и цена.</summary>
        public bool UpToDate => SentUtc != null && SentName == Name && SentPriceCents == PriceCents;
    }

    /// <summary>PLU таблицата на везната: артикулите, които се теглят, с номерата им.</summary>
    public sealed class ScalePluRepository
    {
        public Db Db { get; }

        public ScalePluRepository(Db db)
        {
            Db = db;
        }

        /// <summary>Активните артикули на тегло; pendingOnly — без изпратените и непроменени; търсене по код и име.</summary>
        public List<ScalePluRow> Rows(bool pendingOnly, string filter)
        {
            // The filter is trimmed and upper-cased with the invariant culture; an empty filter
            // matches every row.
            var t = (filter ?? "").Trim().ToUpperInvariant();
            // Registers uc on this connection so that both sides of instr use .NET invariant
            // upper-casing, which also folds Cyrillic letters. The cast requires Db.Open to return
            // a SqliteConnection.
            using (var c = Db.Open())
            {
                ((SqliteConnection)c).CreateFunction("uc", (string s) => s?.ToUpperInvariant());
                // price_micro is converted by Micro.ToCents so it compares with SentPriceCents in
                // cents. pendingOnly is applied after the query, in memory.
                return c.Query<(int Id, string Code, string Name, string Unit, long Price, int? Plu, string Sent, string SentName, long? SentPrice)>(
                        "SELECT i.id, i.code, i.name, i.unit, i.price_micro, s.plu, s.sent_utc, s.sent_name, s.sent_price_cents FROM items i " +
                        "LEFT JOIN scale_plus s ON s.item_id = i.id WHERE i.is_active = 1 AND i.weigh_on_scale = 1 " +
                        "AND (@t = '' OR instr(uc(i.code), @t) > 0 OR instr(uc(i.name), @t) > 0) ORDER BY i.code", new { t })
                    .Select(r => new ScalePluRow
                    {
                        ItemId = r.Id, Code = r.Code, Name = r.Name, Unit = r.Unit, PriceCents = Micro.ToCents(r.Price), Plu = r.Plu,
                        SentUtc = r.Sent, SentName = r.SentName, SentPriceCents = r.SentPrice,
                    })
                    .Where(r => !pendingOnly || !r.UpToDate).ToList();
            }
        }

        public List<int> UsedPlus()
        {
            // Returns only assigned numbers; rows that lost their PLU hold NULL and are skipped.
            using (var c = Db.Open()) return c.Query<int>("SELECT plu FROM scale_plus WHERE plu IS NOT NULL").ToList();
        }

        /// <summary>Дава PLU на артикула; друг артикул със същия номер го губи.</summary>
        public void SetPlu(int itemId, int plu)
        {
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Clearing the number from any other item first, in the same transaction, leaves
                // each PLU on at most one item. The other item keeps its sent_* values.
                c.Execute("UPDATE scale_plus SET plu = NULL WHERE plu = @plu AND item_id <> @itemId", new { itemId, plu }, tx);
                // On an existing row only plu changes, so sent_utc, sent_name and sent_price_cents
                // survive a renumbering.
                c.Execute("INSERT INTO scale_plus (item_id, plu) VALUES (@itemId, @plu) ON CONFLICT (item_id) DO UPDATE SET plu = @plu", new { itemId, plu }, tx);
                tx.Commit();
            }
        }

        /// <summary>Името и цената на артикула са записани във везната.</summary>
        public void MarkSent(int itemId, string name, long priceCents)
        {
            // The upsert touches only the sent_* columns, so an assigned PLU is kept; a newly
            // created row gets no PLU.
            using (var c = Db.Open())
                c.Execute("INSERT INTO scale_plus (item_id, sent_utc, sent_name, sent_price_cents) VALUES (@itemId, @utc, @name, @priceCents) " +
                          "ON CONFLICT (item_id) DO UPDATE SET sent_utc = @utc, sent_name = @name, sent_price_cents = @priceCents",
                    new { itemId, utc = DateTime.UtcNow.ToString("o"), name, priceCents });
        }
    }
}
