/*
 * Tracks manual-receipt sessions, used while sales go without the fiscal device, and the receipts
 * written during them. Start opens a session only when none is open, Active returns the newest
 * open session, and End closes every open one. Add records each receipt. PendingWhere selects the
 * non-zero receipts not yet fiscalized; Pending, PendingCount and PendingCashCents read through
 * it, and MarkFiscalized takes a receipt out of that set. Timestamps are UTC round-trip text from
 * Now.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Кочанът: сесии на ръчни бележки, докато устройството го няма, и бележките, чакащи фискализиране.</summary>
    public sealed class KochanRepository
    {
        // Чакащи са ненулевите бележки, още неминали през устройството.
        private const string PendingWhere = "k.is_zero = 0 AND k.fiscalized_utc IS NULL";

        public Db Db { get; }

        public KochanRepository(Db db)
        {
            Db = db;
        }

        /// <summary>
        /// A fresh value on each call. The "o" text sorts in time order, which the ORDER BY in
        /// Pending relies on.
        /// </summary>
        private static string Now => DateTime.UtcNow.ToString("o");

        /// <summary>Текущата сесия; null — продава се през устройството.</summary>
        public KochanSession Active()
        {
            // Returns null when every session has ended.
            using (IDbConnection c = Db.Open())
                return c.Query<KochanSession>("SELECT id AS Id, started_utc AS StartedLocal FROM kochan_sessions WHERE ended_utc IS NULL " +
                                              "ORDER BY id DESC LIMIT 1").FirstOrDefault();
        }

        public void Start(string reason, int managerUserId)
        {
            // INSERT with SELECT and WHERE NOT EXISTS inserts nothing when a session is already
            // open. No error is raised, and the given reason and manager are dropped.
            using (IDbConnection c = Db.Open())
                c.Execute("INSERT INTO kochan_sessions (started_utc, reason, manager_user_id) SELECT @utc, @reason, @managerUserId " +
                          "WHERE NOT EXISTS (SELECT 1 FROM kochan_sessions WHERE ended_utc IS NULL)", new { utc = Now, reason, managerUserId });
        }

        public void End(int? userId, string note)
        {
            // Closes every open session at once; with none open, nothing changes.
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE kochan_sessions SET ended_utc = @utc, ended_by = @userId, end_note = @note WHERE ended_utc IS NULL",
                    new { utc = Now, userId, note });
        }

        /// <summary>Бележка по кочана; нулева не чака фискализиране.</summary>
        public void Add(long sessionId, long saleId, string receiptNo, int userId, long totalCents, bool isZero, int? sellerId)
        {
            // fiscalized_utc stays null, so a non-zero receipt starts out pending and a zero one
            // never is.
            using (IDbConnection c = Db.Open())
                c.Execute("INSERT INTO kochan_receipts (session_id, sale_id, receipt_no, user_id, seller_id, total_cents, is_zero, utc) " +
                          "VALUES (@sessionId, @saleId, @receiptNo, @userId, @sellerId, @totalCents, @isZero, @utc)",
                    new { sessionId, saleId, receiptNo, userId, sellerId, totalCents, isZero, utc = Now });
        }

        /// <summary>Колко нулеви продажби има в сесията.</summary>
        public int FreeCount(long sessionId)
        {
            // Counts the session's zero receipts whether or not they were fiscalized.
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<int>("SELECT COUNT(*) FROM kochan_receipts WHERE session_id = @sessionId AND is_zero = 1", new { sessionId });
        }

        public int PendingCount()
        {
            // Counts pending receipts across all sessions, not just the open one.
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<int>("SELECT COUNT(*) FROM kochan_receipts k WHERE " + PendingWhere);
        }

        /// <summary>Парите в брой по чакащите бележки: в касата са, във фискалното устройство още не.</summary>
        public long PendingCashCents()
        {
            // Sums only payments of kind 0 on the pending receipts of every session, and gives 0
            // when there are none.
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>("SELECT COALESCE(SUM(p.amount_cents), 0) FROM kochan_receipts k JOIN sale_payments p ON p.sale_id = k.sale_id " +
                                             "WHERE p.kind = 0 AND " + PendingWhere);
        }

        /// <summary>
        /// Loads the whole pending list with its lines and payments just to check whether any
        /// receipt is dated before today.
        /// </summary>
        public bool HasPendingBeforeToday() => Pending().Any(p => p.Local.Date < DateTime.Today);

        /// <summary>Чакащите бележки с редовете и плащанията им, по реда на издаване.</summary>
        public List<PendingManualReceipt> Pending()
        {
            using (IDbConnection c = Db.Open())
            {
                // Ordered by utc and then by id, so receipts with the same timestamp keep their
                // insertion order.
                var list = c.Query<PendingManualReceipt>("SELECT k.id AS Id, k.sale_id AS SaleId, k.receipt_no AS ReceiptNo, k.utc AS Local, " +
                                                         "u.display_name AS Operator, k.total_cents AS TotalCents FROM kochan_receipts k " +
                                                         "LEFT JOIN users u ON u.id = k.user_id WHERE " + PendingWhere + " ORDER BY k.utc, k.id").ToList();
                // Two queries per receipt on the same connection; passing p as the parameter
                // object binds @SaleId to its SaleId.
                foreach (var p in list)
                {
                    // fiscal_name is used when present, and item_name otherwise.
                    p.Lines.AddRange(c.Query<PendingManualReceipt.Line>("SELECT COALESCE(fiscal_name, item_name) AS Name, vat_letter AS VatLetter, " +
                        "unit_price_micro AS UnitPriceMicro, qty AS Qty, discount_cents AS DiscountCents FROM sale_lines WHERE sale_id = @SaleId ORDER BY id", p));
                    p.Payments.AddRange(c.Query<PendingManualReceipt.Payment>("SELECT kind AS Method, amount_cents AS AmountCents FROM sale_payments " +
                        "WHERE sale_id = @SaleId ORDER BY id", p));
                }
                return list;
            }
        }

        /// <summary>Бележката е издадена от устройството с тази фискална операция.</summary>
        public void MarkFiscalized(long id, long receiptNo, long fiscalOpId)
        {
            // Setting fiscalized_utc takes the receipt out of the pending set; this update does
            // not check that the receipt was pending.
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE kochan_receipts SET fiscalized_utc = @utc, fiscal_receipt_no = @receiptNo, fiscal_op_id = @fiscalOpId WHERE id = @id",
                    new { id, receiptNo, fiscalOpId, utc = Now });
        }
    }
}
