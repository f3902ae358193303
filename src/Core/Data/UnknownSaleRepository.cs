/*
 * Finds sales whose receipt outcome is unknown (status 1 or 4) and resolves them. List selects
 * those old enough to be stale, and Lines returns their rows so the sale can be repeated.
 * CloseIssued sets status 2 and adds a fiscal_receipts row in one transaction. MarkNotIssued sets
 * status 3 and writes nothing else. Both resolutions record a note, the user and the time, and
 * each call opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace Torvetia.Data
{
    /// <summary>Продажба, за която не се знае дали е станала бележка (отворена или с неизвестен изход на устройството).</summary>
    public sealed class UnknownSale
    {
        public long Id { get; set; }
        public long SaleNo { get; set; }
        public DateTime OpenedLocal { get; set; }
        /// <summary>
        /// Money here is a whole number of cents.
        /// </summary>
        public long TotalCents { get; set; }
        public string Unp { get; set; }
    }

    public sealed class UnknownSaleRepository
    {
        /// <summary>Ред от такава продажба (за повторението ѝ в следващата).</summary>
        public sealed class LineRow
        {
            public int? ItemId { get; set; }
            public string ItemName { get; set; }
            public decimal Qty { get; set; }
            public long UnitPriceMicro { get; set; }
        }

        public Db Db { get; }

        public UnknownSaleRepository(Db db)
        {
            Db = db;
        }

        /// <summary>Отворените (1) и с неизвестен изход (4), по-стари от minAgeMinutes — тази, която тъкмо се плаща, не влиза.</summary>
        public List<UnknownSale> List(int minAgeMinutes)
        {
            // The cutoff is now minus minAgeMinutes, in the same "o" text as opened_utc, so the
            // comparison is textual. At 12:00 UTC with 5, only sales opened by 11:55 qualify; 0
            // admits every open or unknown sale.
            using (IDbConnection c = Db.Open())
                return c.Query<UnknownSale>("SELECT id AS Id, sale_no AS SaleNo, opened_utc AS OpenedLocal, total_cents AS TotalCents, unp AS Unp " +
                                            "FROM sales WHERE status IN (1, 4) AND opened_utc <= @before ORDER BY id",
                    new { before = DateTime.UtcNow.AddMinutes(-minAgeMinutes).ToString("o") }).ToList();
        }

        public List<LineRow> Lines(long saleId)
        {
            // Lines come back in insertion order, by id.
            using (IDbConnection c = Db.Open())
                return c.Query<LineRow>("SELECT item_id AS ItemId, item_name AS ItemName, qty AS Qty, unit_price_micro AS UnitPriceMicro " +
                                        "FROM sale_lines WHERE sale_id = @saleId ORDER BY id", new { saleId }).ToList();
        }

        /// <summary>Издадена: приключва с номера на бележката и записва фискалните ѝ данни.</summary>
        public void CloseIssued(long saleId, long receiptNo, DateTime? deviceTime, string model, string fiscalSerial, string fiscalMemoryNo,
            string unp, string how, int? byUserId)
        {
            // One stamp is shared by closed, resolved and receipt times so they agree exactly.
            var utc = DateTime.UtcNow.ToString("o");
            using (IDbConnection c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // A null serial or UNP keeps the stored value, and an existing closed_utc is kept,
                // so only a missing close time is filled in.
                c.Execute("UPDATE sales SET status = 2, receipt_no = @receiptNo, device_serial = COALESCE(@fiscalSerial, device_serial), " +
                          "unp = COALESCE(@unp, unp), closed_utc = COALESCE(closed_utc, @utc), resolved_note = @how, resolved_by = @byUserId, " +
                          "resolved_utc = @utc WHERE id = @saleId", new { saleId, receiptNo, fiscalSerial, unp, how, byUserId, utc }, tx);
                // This runs after the update, so it copies the merged UNP together with kind and
                // total from the sales row. fiscal_op_id is the sale's newest fiscal op, or 0 when
                // it has none. cash_cents sums payments of kind 0, which is 0 with no such
                // payments.
                c.Execute("INSERT INTO fiscal_receipts (sale_id, fiscal_op_id, utc, kind, device_model, device_serial, fiscal_memory_no, unp, receipt_no, " +
                          "device_time, total_cents, cash_cents) SELECT id, COALESCE((SELECT MAX(id) FROM fiscal_ops WHERE sale_id = @saleId), 0), @utc, kind, " +
                          "@model, @fiscalSerial, @fiscalMemoryNo, unp, @receiptNo, @time, total_cents, " +
                          "(SELECT COALESCE(SUM(amount_cents), 0) FROM sale_payments WHERE sale_id = @saleId AND kind = 0) FROM sales WHERE id = @saleId",
                    new { saleId, utc, model, fiscalSerial, fiscalMemoryNo, receiptNo, time = deviceTime?.ToString("o") }, tx);
                // The status change and the receipt row are committed together or not at all.
                tx.Commit();
            }
        }

        /// <summary>Не е издадена: бележка няма, продажбата остава в историята като неиздадена.</summary>
        public void MarkNotIssued(long saleId, string how, int? byUserId)
        {
            // receipt_no is left untouched and no fiscal_receipts row is written.
            var utc = DateTime.UtcNow.ToString("o");
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE sales SET status = 3, closed_utc = COALESCE(closed_utc, @utc), resolved_note = @how, resolved_by = @byUserId, " +
                          "resolved_utc = @utc WHERE id = @saleId", new { saleId, how, byUserId, utc });
        }
    }
}
