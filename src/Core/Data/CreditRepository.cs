/*
 * Derives credit debts from completed sales that have a credit payment, then plans and records
 * their repayment. Rows is the single query; Partners, Debts and Outstanding filter and group its
 * result. Plan spreads an amount over chosen open debts, oldest first, and Repay writes one
 * credit_repayments row per planned part plus one cash_book entry in a transaction. RepaySale
 * chains PartnerOf, Plan and Repay for a single sale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace Torvetia.Data
{
    /// <summary>Клиент с неплатени продажби на кредит.</summary>
    public sealed class CreditPartner
    {
        public int PartnerId { get; set; }
        public string Name { get; set; }
        public long DueCents { get; set; }
        /// <summary>Броят на продажбите с дълг.</summary>
        public long Sales { get; set; }
        /// <summary>Най-старата от тях (UTC, ISO 8601).</summary>
        public string OldestUtc { get; set; }
    }

    /// <summary>Продажба на кредит: колко е на кредит, колко е върнато и колко остава.</summary>
    public sealed class CreditDebt
    {
        public long SaleId { get; set; }
        public long SaleNo { get; set; }
        public long? ReceiptNo { get; set; }
        public DateTime Local { get; set; }
        public long CreditCents { get; set; }
        public long PaidCents { get; set; }
        /// <summary>
        /// Credit 5000 with 1200 already paid leaves a DueCents of 3800.
        /// </summary>
        public long DueCents => CreditCents - PaidCents;
        /// <summary>
        /// The receipt number is preferred, and the sale number is used only when there is no
        /// receipt.
        /// </summary>
        public string ReceiptText => ReceiptNo.HasValue ? "бон " + ReceiptNo.Value : "продажба " + SaleNo;
    }

    /// <summary>Как една сума погасява избраните дългове (първо по-старите).</summary>
    public sealed class CreditRepayPlan
    {
        public sealed class Part
        {
            public CreditDebt Debt { get; set; }
            /// <summary>
            /// The part of the repayment applied to this one debt.
            /// </summary>
            public long Cents { get; set; }
        }

        public List<Part> Parts { get; } = new List<Part>();
        /// <summary>
        /// Plan rejects amounts above the chosen debt, so the parts add up to this amount.
        /// </summary>
        public long AmountCents { get; set; }
        /// <summary>Дългът на клиента след погасяването.</summary>
        public long BalanceAfter { get; set; }
    }

    /// <summary>Продажбите на кредит (плащане PaymentKind.Credit) и погасяванията им.</summary>
    public sealed class CreditRepository
    {
        /// <summary>
        /// The payment kind matched in sale_payments; it is passed into the query as a parameter.
        /// </summary>
        private const int CreditKind = 6;

        public Db Db { get; }

        public CreditRepository(Db db)
        {
            Db = db;
        }

        private sealed class Row
        {
            public long SaleId { get; set; }
            public long SaleNo { get; set; }
            public long? ReceiptNo { get; set; }
            public string Utc { get; set; }
            public int PartnerId { get; set; }
            public string Name { get; set; }
            public long CreditCents { get; set; }
            public long PaidCents { get; set; }
        }

        /// <summary>
        /// Returns only sales with status 2 that have a partner and at least one credit payment,
        /// ordered by close time (open time when not closed) and then by id, the order that "oldest
        /// first" relies on elsewhere. A null partnerId returns every partner. CreditCents sums the
        /// credit payments, and PaidCents sums the repayments, or 0 when there are none.
        /// </summary>
        private List<Row> Rows(int? partnerId)
        {
            using (var c = Db.Open())
                return c.Query<Row>(
                    "SELECT s.id AS SaleId, s.sale_no AS SaleNo, s.receipt_no AS ReceiptNo, COALESCE(s.closed_utc, s.opened_utc) AS Utc, s.partner_id AS PartnerId, " +
                    "p.name AS Name, (SELECT SUM(amount_cents) FROM sale_payments WHERE sale_id = s.id AND kind = @CreditKind) AS CreditCents, " +
                    "(SELECT COALESCE(SUM(amount_cents), 0) FROM credit_repayments WHERE sale_id = s.id) AS PaidCents " +
                    "FROM sales s JOIN partners p ON p.id = s.partner_id WHERE s.status = 2 AND (@partnerId IS NULL OR s.partner_id = @partnerId) " +
                    "AND EXISTS (SELECT 1 FROM sale_payments WHERE sale_id = s.id AND kind = @CreditKind) ORDER BY Utc, s.id",
                    new { partnerId, CreditKind }).ToList();
        }

        /// <summary>
        /// The stored UTC text is parsed by StockRepository.Utc and converted to local time.
        /// </summary>
        private static CreditDebt Debt(Row r) => new CreditDebt
        {
            SaleId = r.SaleId, SaleNo = r.SaleNo, ReceiptNo = r.ReceiptNo, Local = StockRepository.Utc(r.Utc).ToLocalTime(),
            CreditCents = r.CreditCents, PaidCents = r.PaidCents,
        };

        /// <summary>Клиентите с дълг, най-големият отгоре.</summary>
        public List<CreditPartner> Partners()
            => Rows(null).Where(r => r.CreditCents > r.PaidCents).GroupBy(r => r.PartnerId)
                .Select(g => new CreditPartner
                {
                    PartnerId = g.Key, Name = g.First().Name, DueCents = g.Sum(r => r.CreditCents - r.PaidCents), Sales = g.Count(), OldestUtc = g.First().Utc,
                })
                .OrderByDescending(p => p.DueCents).ToList();

        /// <summary>Дълговете на клиента от по-старите към по-новите; openOnly — само неизплатените.</summary>
        public List<CreditDebt> Debts(int partnerId, bool openOnly)
            => Rows(partnerId).Select(Debt).Where(d => !openOnly || d.DueCents > 0).ToList();

        /// <summary>Разпределя сумата по избраните дългове, първо по-старите. Сума над дълга им се отказва.</summary>
        public CreditRepayPlan Plan(int partnerId, long amountCents, IList<long> saleIds)
        {
            var open = Debts(partnerId, true);
            var chosen = open.Where(d => saleIds.Contains(d.SaleId)).ToList();
            long due = chosen.Sum(d => d.DueCents);
            if (amountCents > due) throw new InvalidOperationException("Сумата е повече от дълга по избраните продажби (" + Torvetia.Core.Services.Fmt.Money(due) + ").");
            var plan = new CreditRepayPlan { AmountCents = amountCents, BalanceAfter = open.Sum(d => d.DueCents) - amountCents };
            long left = amountCents;
            foreach (var d in chosen)
            {
                // The loop stops once the amount is used up, so later chosen debts get no part.
                if (left <= 0) break;
                long part = Math.Min(left, d.DueCents);
                plan.Parts.Add(new CreditRepayPlan.Part { Debt = d, Cents = part });
                left -= part;
            }
            return plan;
        }

        // Клиентът на продажбата; null — без клиент.
        private (int Id, string Name)? PartnerOf(long saleId)
        {
            using (var c = Db.Open())
                return c.QueryFirstOrDefault<(int Id, string Name)?>("SELECT p.id, p.name FROM sales s JOIN partners p ON p.id = s.partner_id WHERE s.id = @saleId", new { saleId });
        }

        /// <summary>Колко остава да се плати по продажбата на кредит; 0 — нищо.</summary>
        public long Outstanding(long saleId)
            => PartnerOf(saleId) is { } p ? Debts(p.Id, true).Where(d => d.SaleId == saleId).Sum(d => d.DueCents) : 0;

        /// <summary>Погасяване по една продажба (сторно на продажба на кредит): дългът ѝ и внасянето в касовата книга.</summary>
        public void RepaySale(long saleId, long cents, int userId, string note)
        {
            var p = PartnerOf(saleId) ?? throw new InvalidOperationException("Продажбата няма клиент.");
            Repay(p.Id, Plan(p.Id, cents, new[] { saleId }), userId, note, null);
        }

        public string PartnerName(long saleId) => PartnerOf(saleId)?.Name;

        /// <summary>Записва погасяването по продажбите и прихода в касовата книга (внасяне).</summary>
        public void Repay(int partnerId, CreditRepayPlan plan, int userId, string note, long? fiscalOpId)
        {
            var utc = DateTime.UtcNow.ToString("o");
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                foreach (var p in plan.Parts)
                    c.Execute("INSERT INTO credit_repayments (sale_id, partner_id, utc, amount_cents, user_id, note) VALUES (@SaleId, @partnerId, @utc, @Cents, @userId, @note)",
                        new { p.Debt.SaleId, partnerId, utc, p.Cents, userId, note }, tx);
                c.Execute("INSERT INTO cash_book (utc, device_id, operator_user_id, kind, amount_cents, fiscal_op_id, note) VALUES (@utc, 1, @userId, 2, @AmountCents, @fiscalOpId, @note)",
                    new { utc, userId, plan.AmountCents, fiscalOpId, note }, tx);
                tx.Commit();
            }
        }
    }
}
