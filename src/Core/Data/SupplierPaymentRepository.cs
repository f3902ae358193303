/*
 * Records payments to suppliers and spreads their amounts over delivery documents (stock_docs of
 * kind 0), oldest delivery first, up to what is still unpaid on each delivery. Rows are never
 * rewritten in place. An edit inserts a new row with replaces_id, marks the old row replaced and
 * moves its allocations over. An annulment inserts a negative row with reversal_of_id and drops
 * the allocations. Only rows matching Current count as live. Cash payments also write a signed
 * cash_book row, negative when money leaves the drawer. Each write runs in one transaction on its
 * own connection, so the cash row, payment row and allocations are committed together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>
    /// Плащанията към доставчици и разпределението им по доставки. Промяна прави нов вариант на плащането, анулиране —
    /// обратен ред; в брой се отразява и в касовата книга.
    /// </summary>
    public sealed class SupplierPaymentRepository
    {
        /// <summary>
        /// Result of Pay: the new payment id, the part placed on deliveries and the remainder left
        /// free for a later Link.
        /// </summary>
        public sealed class PayResult
        {
            public long Id { get; set; }
            public long AllocatedCents { get; set; }
            public long FreeCents { get; set; }
        }

        /// <summary>
        /// Flat row shape for Dapper. Load turns it into PartnerPayment, parsing dates and adding
        /// allocations.
        /// </summary>
        private sealed class Record
        {
            public long Id { get; set; }
            public int? PartnerId { get; set; }
            public string PartnerName { get; set; }
            public string Utc { get; set; }
            public int Method { get; set; }
            public long PaidCents { get; set; }
            public string ReceiptNo { get; set; }
            public string ReceiptDate { get; set; }
            public string Note { get; set; }
            public int UserId { get; set; }
            public string UserName { get; set; }
            public bool Replaced { get; set; }
            public long? ReplacesId { get; set; }
            public long? ReversalOfId { get; set; }
            public long? CashBookId { get; set; }
        }

        /// <summary>
        /// Replacement and reversal rows both end up with replaced = 1 (Insert sets it for
        /// reversals), so this keeps only the latest version of live payments.
        /// </summary>
        private const string Current = "pp.replaced = 0 AND pp.reversal_of_id IS NULL";

        public Db Db { get; }

        public SupplierPaymentRepository(Db db)
        {
            Db = db;
        }

        /// <summary>Само последният вариант се променя: от администратор или от този, който го е въвел.</summary>
        public static bool CanEdit(PartnerPayment p, User user)
            => !p.Replaced && p.ReversalOfId == null && (user.Role >= UserRole.Supervisor || p.UserId == user.Id);

        /// <summary>С колко повече пари излизат от касата с новия начин и сума (отрицателно — връщат се).</summary>
        public static long DrawerDelta(PartnerPayment p, int method, long amountCents)
            => (method == (int)PayMethod.Cash ? amountCents : 0) - (p.Method == (int)PayMethod.Cash ? p.PaidCents : 0);

        /// <summary>
        /// Runs two queries: the payment rows, then every allocation of those ids grouped by
        /// payment. The grouping is ordered by delivery date, so the Allocations text lists older
        /// deliveries first. A receipt_date stored in any format other than yyyy-MM-dd makes
        /// ParseExact throw.
        /// </summary>
        private List<PartnerPayment> Load(IDbConnection c, IDbTransaction tx, string where, object args)
        {
            var rows = c.Query<Record>(
                "SELECT pp.id AS Id, pp.partner_id AS PartnerId, p.name AS PartnerName, pp.utc AS Utc, pp.method AS Method, pp.paid_cents AS PaidCents, " +
                "pp.receipt_no AS ReceiptNo, pp.receipt_date AS ReceiptDate, pp.note AS Note, pp.user_id AS UserId, u.display_name AS UserName, " +
                "pp.replaced AS Replaced, pp.replaces_id AS ReplacesId, pp.reversal_of_id AS ReversalOfId, pp.cash_book_id AS CashBookId " +
                "FROM partner_payments pp LEFT JOIN partners p ON p.id = pp.partner_id LEFT JOIN users u ON u.id = pp.user_id " + where, args, tx).ToList();
            var alloc = c.Query<(long Payment, string DocNo, long Cents)>(
                    "SELECT a.payment_id, d.doc_no, a.cents FROM payment_allocations a JOIN stock_docs d ON d.id = a.doc_id " +
                    "WHERE a.payment_id IN @ids ORDER BY d.utc, d.id", new { ids = rows.Select(r => r.Id).ToList() }, tx)
                .ToLookup(a => a.Payment);
            return rows.Select(r => new PartnerPayment
            {
                Id = r.Id, PartnerId = r.PartnerId, PartnerName = r.PartnerName, Utc = StockRepository.Utc(r.Utc), Method = r.Method, PaidCents = r.PaidCents,
                ReceiptNo = r.ReceiptNo, Note = r.Note, UserId = r.UserId, UserName = r.UserName, Replaced = r.Replaced, ReplacesId = r.ReplacesId,
                ReversalOfId = r.ReversalOfId,
                ReceiptDate = r.ReceiptDate == null ? (DateTime?)null : DateTime.ParseExact(r.ReceiptDate, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                AllocatedCents = alloc[r.Id].Sum(a => a.Cents),
                Allocations = string.Join("; ", alloc[r.Id].Select(a => "№ " + a.DocNo + ": " + Fmt.MoneyPlain(a.Cents))),
            }).ToList();
        }

        private List<PartnerPayment> Load(string where, object args)
        {
            using (var c = Db.Open()) return Load(c, null, where, args);
        }

        /// <summary>
        /// Throws instead of returning null when no row has this id.
        /// </summary>
        private PartnerPayment Get(IDbConnection c, IDbTransaction tx, long id)
            => Load(c, tx, "WHERE pp.id = @id", new { id }).FirstOrDefault() ?? throw new InvalidOperationException("Няма плащане № " + id + ".");

        /// <summary>
        /// A positive amount is written as kind 2 and zero or negative as kind 3, always with
        /// device 1. The new cash_book id is read back with SQLite's last_insert_rowid in the same
        /// command.
        /// </summary>
        private static long Book(IDbConnection c, IDbTransaction tx, int userId, long signedCents, string note)
            => c.ExecuteScalar<long>("INSERT INTO cash_book (utc, device_id, operator_user_id, kind, amount_cents, note) " +
                                     "VALUES (@utc, 1, @userId, @kind, @signedCents, @note); SELECT last_insert_rowid();",
                new { utc = DateTime.UtcNow.ToString("o"), userId, kind = signedCents > 0 ? 2 : 3, signedCents, note }, tx);

        /// <summary>Разпределя до free по доставките (първо по-старите) според неплатеното по тях; връща разпределеното.</summary>
        private static long Allocate(IDbConnection c, IDbTransaction tx, long paymentId, long free, IEnumerable<string> docNos)
        {
            // Each delivery's total is the sum over its moves of qty × unit cost, rounded away
            // from zero per move; for example 2.5 × 33 = 82.5 becomes 83. Annulled or unknown
            // documents drop out, and the rows arrive grouped in date order.
            var nos = docNos.ToList();
            var docs = c.Query<(long Id, double Qty, long Cost)>(
                    "SELECT d.id, m.qty, m.unit_cost_cents FROM stock_docs d JOIN stock_moves m ON m.doc_id = d.id " +
                    "WHERE d.kind = 0 AND d.annulled = 0 AND d.doc_no IN @nos ORDER BY d.utc, d.id", new { nos }, tx)
                .GroupBy(r => r.Id).Select(g => new { Id = g.Key, Total = g.Sum(r => (long)Math.Round((decimal)r.Qty * r.Cost, MidpointRounding.AwayFromZero)) }).ToList();
            long done = 0;
            foreach (var d in docs)
            {
                // What is still due subtracts allocations from all payments, not only this one.
                long due = d.Total - c.ExecuteScalar<long>("SELECT COALESCE(SUM(cents), 0) FROM payment_allocations WHERE doc_id = @Id", d, tx);
                // For example, with free 1000 and dues of 600 (older) and 700, this gives 600 and
                // then 400. Overpaid deliveries with a negative due get nothing.
                long part = Math.Min(Math.Max(0, due), free - done);
                if (part <= 0) continue;
                // The upsert adds to an existing allocation of the same payment to the same
                // document instead of failing on the pair.
                c.Execute("INSERT INTO payment_allocations (payment_id, doc_id, cents) VALUES (@paymentId, @Id, @part) " +
                          "ON CONFLICT (payment_id, doc_id) DO UPDATE SET cents = cents + @part", new { paymentId, d.Id, part }, tx);
                done += part;
            }
            return done;
        }

        /// <summary>
        /// A blank receipt number is stored as null. A row with reversalOfId is written already
        /// replaced, so it never counts as current.
        /// </summary>
        private static long Insert(IDbConnection c, IDbTransaction tx, int? partnerId, string utc, int method, long paid, string receiptNo, DateTime? receiptDate,
            string note, int userId, long? replacesId, long? reversalOfId, long? cashBookId)
            => c.ExecuteScalar<long>(
                "INSERT INTO partner_payments (partner_id, utc, method, paid_cents, receipt_no, receipt_date, note, user_id, replaces_id, replaced, reversal_of_id, " +
                "cash_book_id) VALUES (@partnerId, @utc, @method, @paid, @receiptNo, @date, @note, @userId, @replacesId, @replaced, @reversalOfId, @cashBookId); " +
                "SELECT last_insert_rowid();",
                new
                {
                    partnerId, utc, method, paid, receiptNo = string.IsNullOrWhiteSpace(receiptNo) ? null : receiptNo.Trim(),
                    date = receiptDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), note, userId, replacesId, replaced = reversalOfId != null,
                    reversalOfId, cashBookId,
                }, tx);

        /// <summary>Ново плащане, разпределено по доставките; в брой — и ред „изнасяне“ в касовата книга.</summary>
        public PayResult Pay(SupplierPayRequest r)
        {
            // Zero or negative amounts are refused before anything is written.
            if (r.AmountCents <= 0) throw new ArgumentException("Сумата трябва да е положителна.");
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Cash leaves the drawer, so the cash row is negative. Its note falls back to the
                // payment note.
                long? book = r.Method == (int)PayMethod.Cash ? Book(c, tx, r.UserId, -r.AmountCents, r.CashBookNote ?? r.Note) : (long?)null;
                long id = Insert(c, tx, r.PartnerId, DateTime.UtcNow.ToString("o"), r.Method, r.AmountCents, r.ReceiptNo, r.ReceiptDate, r.Note, r.UserId,
                    null, null, book);
                // A null delivery list allocates nothing, leaving the whole amount free.
                long allocated = Allocate(c, tx, id, r.AmountCents, r.DeliveryDocNos ?? new List<string>());
                tx.Commit();
                return new PayResult { Id = id, AllocatedCents = allocated, FreeCents = r.AmountCents - allocated };
            }
        }

        /// <summary>Разпределя свободното от плащанията по доставките; връща разпределеното.</summary>
        public long Link(IEnumerable<long> paymentIds, IEnumerable<string> docNos, int userId)
        {
            var nos = docNos.ToList();
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                long done = 0;
                // Ids that are not current are silently skipped. Each payment offers only its own
                // free amount, and all of them draw on the same shared dues.
                foreach (var p in Load(c, tx, "WHERE " + Current + " AND pp.id IN @ids", new { ids = paymentIds.ToList() }))
                    if (p.FreeCents > 0) done += Allocate(c, tx, p.Id, p.FreeCents, nos);
                tx.Commit();
                return done;
            }
        }

        /// <summary>Нов вариант на плащането; разпределеното минава към него (намалено отзад напред, ако сумата не стига).</summary>
        public long Edit(long id, int method, long amountCents, string receiptNo, DateTime? receiptDate, string note, string cashBookNote, User user)
        {
            if (amountCents <= 0) throw new ArgumentException("Сумата трябва да е положителна.");
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                var p = Get(c, tx, id);
                if (!CanEdit(p, user)) throw new InvalidOperationException("Плащане № " + id + " не може да се променя.");
                // For example, cash 100 changed to card gives −100, and the correction row books
                // +100 back into the drawer. Cash 100 changed to cash 150 gives 50 and books −50.
                long delta = DrawerDelta(p, method, amountCents);
                // With no change in cash the new version keeps pointing at the old cash row, so
                // ForCashBookRow still finds it.
                long? book = c.ExecuteScalar<long?>("SELECT cash_book_id FROM partner_payments WHERE id = @id", new { id }, tx);
                if (delta != 0) book = Book(c, tx, user.Id, -delta, cashBookNote ?? "Корекция на плащане № " + id);
                // The new version keeps the original payment time and records replaces_id.
                long newId = Insert(c, tx, p.PartnerId, StockRepository.Iso(p.Utc), method, amountCents, receiptNo, receiptDate, note, user.Id, id, null, book);
                c.Execute("UPDATE partner_payments SET replaced = 1 WHERE id = @id", new { id }, tx);
                // Allocations are moved before trimming, so the trim below works only on the new
                // row.
                c.Execute("UPDATE payment_allocations SET payment_id = @newId WHERE payment_id = @id", new { newId, id }, tx);
                // For example, with 600 on an older delivery, 400 on a newer one and a new amount
                // of 500, over is 500. The newer 400 row is deleted and the older one is cut to
                // 500.
                long over = p.AllocatedCents - amountCents;
                foreach (var a in c.Query<(long Doc, long Cents)>("SELECT a.doc_id, a.cents FROM payment_allocations a JOIN stock_docs d ON d.id = a.doc_id " +
                                                                  "WHERE a.payment_id = @newId ORDER BY d.utc DESC, d.id DESC", new { newId }, tx).ToList())
                {
                    if (over <= 0) break;
                    long cut = Math.Min(over, a.Cents);
                    c.Execute(cut == a.Cents ? "DELETE FROM payment_allocations WHERE payment_id = @newId AND doc_id = @Doc"
                        : "UPDATE payment_allocations SET cents = cents - @cut WHERE payment_id = @newId AND doc_id = @Doc", new { newId, a.Doc, cut }, tx);
                    over -= cut;
                }
                tx.Commit();
                return newId;
            }
        }

        /// <summary>Анулира плащането с обратен ред; разпределеното отпада, в брой — парите се връщат в касовата книга.</summary>
        public void Annul(long id, string reason, User user)
        {
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Reversal rows already carry replaced = 1, so they are refused by the same test.
                var p = Get(c, tx, id);
                if (p.Replaced || p.ReversalOfId != null) throw new InvalidOperationException("Плащане № " + id + " вече е заменено или анулирано.");
                // Money comes back into the drawer, so the cash row is positive (kind 2).
                long? book = p.Method == (int)PayMethod.Cash ? Book(c, tx, user.Id, p.PaidCents, reason) : (long?)null;
                // The reversal row has the negated amount and the same method, and is stamped now
                // rather than at the original time.
                Insert(c, tx, p.PartnerId, DateTime.UtcNow.ToString("o"), p.Method, -p.PaidCents, null, null, reason, user.Id, null, id, book);
                c.Execute("UPDATE partner_payments SET replaced = 1 WHERE id = @id", new { id }, tx);
                // Removing the allocations raises what is due on those deliveries again for other
                // payments.
                c.Execute("DELETE FROM payment_allocations WHERE payment_id = @id", new { id }, tx);
                tx.Commit();
            }
        }

        /// <summary>Плащанията, разпределени по доставките.</summary>
        public IReadOnlyList<PartnerPayment> ForDeliveries(IEnumerable<string> docNos)
            => Load("WHERE " + Current + " AND pp.id IN (SELECT a.payment_id FROM payment_allocations a JOIN stock_docs d ON d.id = a.doc_id " +
                    "WHERE d.doc_no IN @nos AND d.kind = 0) ORDER BY pp.utc, pp.id", new { nos = docNos.ToList() });

        /// <summary>Колко от всяко плащане (по id) е разпределено по доставката.</summary>
        public Dictionary<long, long> AllocatedTo(string docNo)
        {
            // The (payment_id, doc_id) pair is unique per the upsert in Allocate. A doc_no shared
            // by several kind 0 documents could give duplicate keys and make ToDictionary throw.
            using (var c = Db.Open())
                return c.Query<(long Payment, long Cents)>("SELECT a.payment_id, a.cents FROM payment_allocations a JOIN stock_docs d ON d.id = a.doc_id " +
                                                           "WHERE d.doc_no = @docNo AND d.kind = 0", new { docNo })
                    .ToDictionary(a => a.Payment, a => a.Cents);
        }

        /// <summary>Плащанията по доставката: само за нея (stays) и споделени с други доставки (returned).</summary>
        public void SplitFor(string docNo, out List<PartnerPayment> stays, out List<PartnerPayment> returned)
        {
            // Reads the payments and their sharing in two separate connections, without a common
            // transaction.
            var all = ForDeliveries(new[] { docNo });
            var shared = new HashSet<long>(ShareIds(docNo));
            stays = all.Where(p => !shared.Contains(p.Id)).ToList();
            returned = all.Where(p => shared.Contains(p.Id)).ToList();
        }

        /// <summary>
        /// Any payment with an allocation to some other document, of any kind, counts as shared.
        /// </summary>
        private List<long> ShareIds(string docNo)
        {
            using (var c = Db.Open())
                return c.Query<long>("SELECT DISTINCT a.payment_id FROM payment_allocations a JOIN stock_docs d ON d.id = a.doc_id " +
                                     "WHERE NOT (d.doc_no = @docNo AND d.kind = 0)", new { docNo }).ToList();
        }

        /// <summary>Плащанията със свободна сума: на доставчика, а с withoutPartner — и тези без доставчик.</summary>
        public List<PartnerPayment> Unallocated(int? partnerId, bool withoutPartner)
            => Load("WHERE " + Current + " AND (pp.partner_id = @partnerId OR (@withoutPartner AND pp.partner_id IS NULL)) ORDER BY pp.utc, pp.id",
                    new { partnerId, withoutPartner })
                .Where(p => p.FreeCents > 0).ToList();

        /// <summary>Плащането, записано по реда от касовата книга; null — няма.</summary>
        public PartnerPayment ForCashBookRow(long cashBookId)
            => Load("WHERE " + Current + " AND pp.cash_book_id = @cashBookId", new { cashBookId }).FirstOrDefault();

        /// <summary>Плащане в брой от вече проведен разход в касовата книга (без нов ред в нея); връща id.</summary>
        public long FromCashBookRow(long cashBookId, int? partnerId, int userId)
        {
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // The nullable tuple lets a missing row reach the exception instead of yielding
                // default values.
                var row = c.QueryFirstOrDefault<(string Utc, long Amount, string Note)?>("SELECT utc, amount_cents, note FROM cash_book WHERE id = @cashBookId",
                    new { cashBookId }, tx) ?? throw new InvalidOperationException("Няма такъв ред в касовата книга.");
                // Expense rows are stored negative, as Book writes them, so negating gives a
                // positive payment. The payment takes the cash row's time and note and is left
                // unallocated until Link.
                long id = Insert(c, tx, partnerId, row.Utc, (int)PayMethod.Cash, -row.Amount, null, null, row.Note, userId, null, null, cashBookId);
                tx.Commit();
                return id;
            }
        }
    }
}
