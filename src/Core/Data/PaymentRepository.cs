/*
 * Reads and records card payments made through the terminal, using the sale_payments table and the
 * card_reversals table for reversals. Unresolved lists payments still in the pending state, and
 * Resolve stores the terminal's answer on one of them. RrnExists checks whether a reference number
 * is already stored, and InsertReversal logs a reversal attempt. Each method opens its own
 * connection, so a Resolve and a later InsertReversal are separate writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Плащанията с карта през терминала: изходът им и отмените.</summary>
    public sealed class PaymentRepository
    {
        public Db Db { get; }

        public PaymentRepository(Db db)
        {
            Db = db;
        }

        /// <summary>Плащанията, чийто изход още не е записан (State 0).</summary>
        public List<OpenCardPayment> Unresolved()
        {
            // Joins each payment to its sale to get the sale number, and orders by id so the
            // oldest pending payments come first.
            using (IDbConnection c = Db.Open())
                return c.Query<OpenCardPayment>("SELECT p.id AS Id, s.sale_no AS SaleNo, p.amount_cents AS AmountCents FROM sale_payments p " +
                                                "JOIN sales s ON s.id = p.sale_id WHERE p.state = @pending ORDER BY p.id",
                    new { pending = (int)PaymentState.Pending }).ToList();
        }

        public void Resolve(long paymentId, CardResult r)
        {
            // The state column takes the numeric value of r.Outcome, and the resolve time is
            // stored as round-trip ISO text in UTC.
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE sale_payments SET state = @state, rrn = @Rrn, auth_code = @AuthCode, masked_pan = @MaskedPan, " +
                          "result_text = @ResultText, resolved_utc = @utc WHERE id = @paymentId",
                    new { paymentId, state = (int)r.Outcome, r.Rrn, r.AuthCode, r.MaskedPan, r.ResultText, utc = DateTime.UtcNow.ToString("o") });
        }

        public bool RrnExists(string rrn)
        {
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>("SELECT COUNT(*) FROM sale_payments WHERE rrn = @rrn", new { rrn }) > 0;
        }

        /// <summary>Отмяната на плащане на терминала, с каквото и да е отговорил той.</summary>
        public void InsertReversal(long paymentId, CardResult r, int userId)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("INSERT INTO card_reversals (payment_id, utc, user_id, state, amount_cents, rrn, auth_code, result_text) " +
                          "VALUES (@paymentId, @utc, @userId, @state, @AmountCents, @Rrn, @AuthCode, @ResultText)",
                    new { paymentId, utc = DateTime.UtcNow.ToString("o"), userId, state = (int)r.Outcome, r.AmountCents, r.Rrn, r.AuthCode, r.ResultText });
        }
    }
}
