/*
 * Reads sold receipts (sales of kind 0, status 2) with how much has already been reversed on them,
 * and records storno sales against them. Every receipt query appends its own where-fragment to one
 * shared SELECT. Only status 2 stornos count toward reversed amounts, while stornos in status 3 or
 * 4 count as attempts and supply the latest attempt note. The per-line query gives what remains
 * reversible on each line. A new storno is inserted through SaleRepository and is then either
 * marked failed with a note or has its stock commit stamped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Сторната: продадените бележки и какво е върнато по тях; самото сторно е продажба от вид 1.</summary>
    public sealed class StornoRepository : IStornoRepository
    {
        // Фискалните данни идват от последния запис за бележката; сторната и опитите — от продажбите от вид 1 по нея.
        private const string Select =
            "SELECT s.id AS SaleId, s.receipt_no AS ReceiptNo, f.global_doc_no AS GlobalDocNo, f.device_time AS DeviceTime, " +
            "f.fiscal_memory_no AS FiscalMemoryNo, COALESCE(s.unp, f.unp) AS Unp, s.closed_utc AS ClosedUtc, s.total_cents AS TotalCents, " +
            "(SELECT COALESCE(SUM(x.total_cents), 0) FROM sales x WHERE x.kind = 1 AND x.status = 2 AND x.storno_of_sale_id = s.id) AS StornoedCents, " +
            "s.operator_user_id AS OperatorUserId, u.display_name AS OperatorName, " +
            "(SELECT COUNT(*) FROM sales x WHERE x.kind = 1 AND x.status IN (3, 4) AND x.storno_of_sale_id = s.id) AS Attempts, " +
            "(SELECT x.note FROM sales x WHERE x.kind = 1 AND x.status IN (3, 4) AND x.storno_of_sale_id = s.id ORDER BY x.id DESC LIMIT 1) AS LastAttemptNote " +
            "FROM sales s LEFT JOIN users u ON u.id = s.operator_user_id " +
            "LEFT JOIN fiscal_receipts f ON f.id = (SELECT MAX(id) FROM fiscal_receipts WHERE sale_id = s.id) " +
            "WHERE s.kind = 0 AND s.status = 2 ";

        public Db Db { get; }

        public StornoRepository(Db db)
        {
            Db = db;
        }

        /// <summary>
        /// The shared SELECT already ends in a WHERE clause, so every where-fragment passed here
        /// must begin with "AND". Each call opens its own connection.
        /// </summary>
        private List<StornoReceipt> Query(string where, object args)
        {
            using (IDbConnection c = Db.Open())
                return c.Query<StornoReceipt>(Select + where, args).ToList();
        }

        public IReadOnlyList<StornoReceipt> Receipts(DateTime since, int? userId, string filter, int limit)
        {
            // A null filter becomes empty. The @q = '' test in the SQL then switches off all text
            // matching.
            var q = (filter ?? "").Trim();
            // A non-empty q matches an exact receipt or sale number compared as text, part of the
            // UNP, or any line with that exact item code or with q inside its name. since is
            // compared as ISO "o" text, and a null userId keeps every operator.
            return Query("AND s.closed_utc >= @since AND (@userId IS NULL OR s.operator_user_id = @userId) AND (@q = '' OR CAST(s.receipt_no AS TEXT) = @q " +
                         "OR CAST(s.sale_no AS TEXT) = @q OR COALESCE(s.unp, f.unp) LIKE '%' || @q || '%' OR EXISTS (SELECT 1 FROM sale_lines l " +
                         "WHERE l.sale_id = s.id AND (l.item_code = @q OR l.item_name LIKE '%' || @q || '%'))) ORDER BY s.closed_utc DESC LIMIT @limit",
                new { since = since.ToUniversalTime().ToString("o"), userId, q, limit });
        }

        /// <summary>
        /// Only the latest fiscal record of each sale takes part, because f is joined to MAX(id).
        /// With a day, the first 10 characters of device_time must equal yyyy-MM-dd. Several
        /// matches yield the highest sale id, and none yields null.
        /// </summary>
        public StornoReceipt FindByFiscal(string fiscalMemoryNo, long receiptNo, DateTime? day)
            => Query("AND f.fiscal_memory_no = @fiscalMemoryNo AND f.receipt_no = @receiptNo AND (@day IS NULL OR substr(f.device_time, 1, 10) = @day) " +
                     "ORDER BY s.id DESC", new { fiscalMemoryNo = (fiscalMemoryNo ?? "").Trim(), receiptNo, day = day?.ToString("yyyy-MM-dd") })
                .FirstOrDefault();

        /// <summary>
        /// Each original line is joined to the lines that reverse it in status 2 stornos only.
        /// Their sums are negated, so storno lines carrying negative amounts report positive
        /// reversed quantities. A line that was never reversed gets 0, and a missing item gets
        /// ItemType 0.
        /// </summary>
        public IReadOnlyList<StornoLine> Lines(long saleId)
        {
            using (IDbConnection c = Db.Open())
                return c.Query<StornoLine>(
                    "SELECT l.id AS LineId, l.item_id AS ItemId, l.item_code AS ItemCode, l.item_name AS ItemName, l.fiscal_name AS FiscalName, " +
                    "l.vat_letter AS VatLetter, l.vat_rate_percent AS VatRatePercent, l.unit_price_micro AS UnitPriceMicro, l.qty AS Qty, " +
                    "l.total_cents AS TotalCents, COALESCE(i.item_type, 0) AS ItemType, l.price_rule_id AS PriceRuleId, l.price_rule_name AS PriceRuleName, " +
                    "COALESCE(-SUM(r.qty), 0.0) AS StornoedQty, COALESCE(-SUM(r.total_cents), 0) AS StornoedCents " +
                    "FROM sale_lines l LEFT JOIN items i ON i.id = l.item_id " +
                    "LEFT JOIN sale_lines r ON r.storno_of_line_id = l.id AND r.sale_id IN (SELECT id FROM sales WHERE kind = 1 AND status = 2) " +
                    "WHERE l.sale_id = @saleId GROUP BY l.id ORDER BY l.id", new { saleId }).ToList();
        }

        public long Insert(Sale storno) => new SaleRepository(Db).Insert(storno);

        /// <summary>
        /// Keeps an existing closed_utc and fills it with now only when it is empty.
        /// </summary>
        public void MarkFailed(long stornoId, string message)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE sales SET status = 3, note = @message, closed_utc = COALESCE(closed_utc, @utc) WHERE id = @stornoId",
                    new { stornoId, message, utc = DateTime.UtcNow.ToString("o") });
        }

        /// <summary>
        /// The IS NULL guard makes this a one-time stamp, so calling it again leaves the first time
        /// unchanged.
        /// </summary>
        public void CommitStock(long stornoId)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE sales SET stock_committed_utc = @utc WHERE id = @stornoId AND stock_committed_utc IS NULL",
                    new { stornoId, utc = DateTime.UtcNow.ToString("o") });
        }

        /// <summary>
        /// Counts status 2 stornos that are not linked to any sale here and are matched only by the
        /// original fiscal memory number (trimmed, null as empty) and receipt number.
        /// </summary>
        public int ExternalStornoCount(string fiscalMemoryNo, long receiptNo)
        {
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<int>("SELECT COUNT(*) FROM sales WHERE kind = 1 AND status = 2 AND storno_of_sale_id IS NULL " +
                                            "AND orig_fiscal_memory_no = @fiscalMemoryNo AND orig_receipt_no = @receiptNo",
                    new { fiscalMemoryNo = (fiscalMemoryNo ?? "").Trim(), receiptNo });
        }
    }
}
