/*
 * Stores sales in SQLite through Dapper. Insert writes a sale with its lines and payments in one
 * transaction, and later calls change that row as the fiscal device reports back. UpdateStatus,
 * SetUnp and AddPayment address the sale by the id that Insert returned, and SaveFiscalReceipt
 * records device data keyed by sale id. Every method opens its own connection from Db, so calls
 * share no connection or transaction. Timestamps are written as ISO 8601 round-trip strings by
 * Iso.
 */
using System;
using System.Data;
using Dapper;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Fiscal;

namespace Torvetia.Data
{
    /// <summary>Продажбите: записват се преди фискалното устройство, после им се сменя състоянието.</summary>
    public sealed class SaleRepository : ISaleRepository
    {
        public Db Db { get; }

        public SaleRepository(Db db)
        {
            Db = db;
        }

        /// <summary>
        /// Null stays null, so optional times become SQL NULL. Otherwise the round-trip "o" format
        /// keeps the Kind marker; for example, a UTC value ends in Z.
        /// </summary>
        private static string Iso(DateTime? t) => t?.ToString("o");

        /// <summary>
        /// The next number is the current maximum plus one, or 1 on an empty table: a maximum of 41
        /// gives 42. It reads on its own connection, outside Insert's transaction.
        /// </summary>
        public long NextSaleNo()
        {
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>("SELECT COALESCE(MAX(sale_no), 0) + 1 FROM sales");
        }

        public long Insert(Sale s)
        {
            using (IDbConnection c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // The sale row, its lines and its payments share one transaction. If any insert
                // throws, the transaction is disposed without Commit and none of them stay.
                // last_insert_rowid() runs on the same connection, so it returns this sale's id.
                long id = c.ExecuteScalar<long>(
                    "INSERT INTO sales (sale_no, kind, status, operator_user_id, authorized_by_user_id, partner_id, currency_id, opened_utc, closed_utc, " +
                    "total_cents, discount_cents, note, storno_of_sale_id, storno_type, storno_reason, storno_stock, orig_receipt_no, orig_doc_no, " +
                    "orig_device_time, orig_fiscal_memory_no, orig_unp) VALUES (@SaleNo, @Kind, @Status, @OperatorUserId, @AuthorizedByUserId, " +
                    "@PartnerId, @CurrencyId, @opened, @closed, @TotalCents, @DiscountCents, @Note, @StornoOfSaleId, @StornoType, @StornoReason, " +
                    "@StornoStock, @OrigReceiptNo, @OrigDocNo, @origTime, @OrigFiscalMemoryNo, @OrigUnp); SELECT last_insert_rowid();",
                    new
                    {
                        s.SaleNo, s.Kind, s.Status, s.OperatorUserId, s.AuthorizedByUserId, s.PartnerId, s.CurrencyId,
                        opened = Iso(s.OpenedUtc), closed = Iso(s.ClosedUtc), s.TotalCents, s.DiscountCents, s.Note,
                        s.StornoOfSaleId, s.StornoType, s.StornoReason, s.StornoStock, s.OrigReceiptNo, s.OrigDocNo,
                        origTime = Iso(s.OrigDeviceTime), s.OrigFiscalMemoryNo, s.OrigUnp,
                    }, tx);
                // Each line is linked by the id just generated, so lines can be written only after
                // the sale row exists.
                foreach (var l in s.Lines)
                    c.Execute("INSERT INTO sale_lines (sale_id, item_id, item_code, item_name, fiscal_name, vat_letter, vat_rate_percent, unit_price_micro, " +
                              "qty, total_cents, discount_cents, price_rule_id, price_rule_name, storno_of_line_id) VALUES (@id, @ItemId, @ItemCode, " +
                              "@ItemName, @FiscalName, @VatLetter, @VatRatePercent, @UnitPriceMicro, @Qty, @TotalCents, @DiscountCents, @PriceRuleId, " +
                              "@PriceRuleName, @StornoOfLineId)",
                        new
                        {
                            id, l.ItemId, l.ItemCode, l.ItemName, l.FiscalName, l.VatLetter, l.VatRatePercent, l.UnitPriceMicro, l.Qty,
                            l.TotalCents, l.DiscountCents, l.PriceRuleId, l.PriceRuleName, l.StornoOfLineId,
                        }, tx);
                // Each payment's new row id is written back into p.Id, so the caller's Sale object
                // holds the stored payment ids after the call.
                foreach (var p in s.Payments)
                    p.Id = c.ExecuteScalar<long>("INSERT INTO sale_payments (sale_id, kind, amount_cents, state, terminal) " +
                                                 "VALUES (@id, @Kind, @AmountCents, @State, @Terminal); SELECT last_insert_rowid();",
                        new { id, p.Kind, p.AmountCents, p.State, p.Terminal }, tx);
                // Neither the lines nor the sale object get their ids here; the sale id reaches
                // the caller only as the return value, after Commit.
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// COALESCE keeps the stored receipt number and device serial when null is passed, and
        /// closed_utc is set only the first time. For example, status 2 with receipt 17, followed
        /// by status 3 with null, keeps receipt 17 and the first closing time.
        /// </summary>
        public void UpdateStatus(long saleId, int status, long? receiptNo, string deviceSerial)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE sales SET status = @status, receipt_no = COALESCE(@receiptNo, receipt_no), " +
                          "device_serial = COALESCE(@deviceSerial, device_serial), closed_utc = COALESCE(closed_utc, @utc) WHERE id = @saleId",
                    new { saleId, status, receiptNo, deviceSerial, utc = Iso(DateTime.UtcNow) });
        }

        /// <summary>Плащане към вече записана продажба (бонът към фактура се пробива след издаването ѝ).</summary>
        public void AddPayment(long saleId, PaymentKind kind, long cents)
        {
            // Only sale_id, kind (as its int value) and amount are written; state and terminal are
            // left to the table.
            using (IDbConnection c = Db.Open())
                c.Execute("INSERT INTO sale_payments (sale_id, kind, amount_cents) VALUES (@saleId, @kind, @cents)", new { saleId, kind = (int)kind, cents });
        }

        public void SetUnp(long saleId, string unp)
        {
            // Overwrites any earlier UNP of the sale, including with null.
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE sales SET unp = @unp WHERE id = @saleId", new { saleId, unp });
        }

        public void SaveFiscalReceipt(FiscalReceipt r)
        {
            // Writes one row per call, without a transaction and without checking for an earlier
            // receipt of the same sale. Both times pass through Iso.
            using (IDbConnection c = Db.Open())
                c.Execute("INSERT INTO fiscal_receipts (sale_id, fiscal_op_id, utc, kind, device_model, device_serial, fiscal_memory_no, unp, receipt_no, " +
                          "global_doc_no, device_time, operator_no, till_no, total_cents, cash_cents, card_cents, voucher_cents, raw_open, raw_close) " +
                          "VALUES (@SaleId, @FiscalOpId, @utc, @Kind, @DeviceModel, @DeviceSerial, @FiscalMemoryNo, @Unp, @ReceiptNo, @GlobalDocNo, " +
                          "@deviceTime, @OperatorNo, @TillNo, @TotalCents, @CashCents, @CardCents, @VoucherCents, @RawOpen, @RawClose)",
                    new
                    {
                        r.SaleId, r.FiscalOpId, utc = Iso(r.Utc), r.Kind, r.DeviceModel, r.DeviceSerial, r.FiscalMemoryNo, r.Unp, r.ReceiptNo,
                        r.GlobalDocNo, deviceTime = Iso(r.DeviceTime), r.OperatorNo, r.TillNo, r.TotalCents, r.CashCents, r.CardCents,
                        r.VoucherCents, r.RawOpen, r.RawClose,
                    });
        }
    }
}
