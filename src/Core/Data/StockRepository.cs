/*
 * Keeps stock as documents in stock_docs, with their quantity moves in stock_moves. Deliveries
 * (kind 0) store the delivered quantities as moves; revisions (kind 2) store counted quantities
 * and record the difference as a move. StockOf computes stock at a given moment from those moves
 * and from closed sales, and SaveRevision reads it inside its transaction to get the difference.
 * Saving a back-dated document or annulling one calls Correct, which puts an opposite correction
 * into the first later revision of each changed item. Supplier invoices link to deliveries through
 * stock_docs.invoice_id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>
    /// Складът: доставки и ревизии като документи с движения. Наличността към момент е сборът от движенията на
    /// неанулираните документи до него минус продаденото в приключените продажби.
    /// </summary>
    public sealed class StockRepository
    {
        /// <summary>
        /// Kind codes for stock_docs; several queries below use the literals 0 and 2 for these same
        /// values.
        /// </summary>
        public const int Delivery = 0;
        public const int Revision = 2;

        /// <summary>По-късна ревизия на артикул от документ.</summary>
        public sealed class LaterRevision
        {
            public string ItemName { get; set; }
            public string DocNo { get; set; }
            public DateTime Utc { get; set; }
        }

        /// <summary>
        /// Row shape for SelectDocs, mapped by its column aliases. The Utc strings are parsed in
        /// Load, and Paid is the sum of the payment allocations.
        /// </summary>
        private sealed class DocRecord
        {
            public long Id { get; set; }
            public int Kind { get; set; }
            public string DocNo { get; set; }
            public string Utc { get; set; }
            public string EnteredUtc { get; set; }
            public int? PartnerId { get; set; }
            public string PartnerName { get; set; }
            public string ExtDoc { get; set; }
            public long? InvoiceId { get; set; }
            public string InvoiceNo { get; set; }
            public string Note { get; set; }
            public string UserName { get; set; }
            public bool Annulled { get; set; }
            public long Paid { get; set; }
        }

        /// <summary>
        /// Row shape for the move query in Load; quantities come back as double and are converted
        /// to decimal.
        /// </summary>
        private sealed class LineRecord
        {
            public long Id { get; set; }
            public long DocId { get; set; }
            public int ItemId { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public string Unit { get; set; }
            public double Qty { get; set; }
            public long UnitCostCents { get; set; }
            public double? CountedQty { get; set; }
            public double? StockBefore { get; set; }
            public bool IsCorrection { get; set; }
            public string Note { get; set; }
        }

        /// <summary>
        /// The LEFT JOINs keep documents that have no partner, invoice or user. The trailing space
        /// lets a WHERE clause be appended directly.
        /// </summary>
        private const string SelectDocs =
            "SELECT d.id AS Id, d.kind AS Kind, d.doc_no AS DocNo, d.utc AS Utc, d.entered_utc AS EnteredUtc, d.partner_id AS PartnerId, " +
            "p.name AS PartnerName, d.ext_doc AS ExtDoc, d.invoice_id AS InvoiceId, si.doc_no AS InvoiceNo, d.note AS Note, " +
            "u.display_name AS UserName, d.annulled AS Annulled, " +
            "(SELECT COALESCE(SUM(a.cents), 0) FROM payment_allocations a WHERE a.doc_id = d.id) AS Paid " +
            "FROM stock_docs d LEFT JOIN partners p ON p.id = d.partner_id LEFT JOIN supplier_invoices si ON si.id = d.invoice_id " +
            "LEFT JOIN users u ON u.id = d.user_id ";

        public Db Db { get; }

        public Db Database => Db;

        public StockRepository(Db db)
        {
            Db = db;
        }

        /// <summary>
        /// A Local value is converted to UTC; Unspecified and Utc values are only labeled UTC,
        /// without shifting. Formatted with "o", every UTC value has the same fixed-width layout
        /// ending in Z, so SQL string comparison of these columns orders them by time.
        /// </summary>
        internal static string Iso(DateTime t)
            => (t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToString("o");

        /// <summary>
        /// RoundtripKind keeps the Z marker, so stored values come back as UTC.
        /// </summary>
        internal static DateTime Utc(string iso) => DateTime.Parse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

        // --- Наличност ---

        public decimal StockOf(int itemId) => StockOf(new[] { itemId }).TryGetValue(itemId, out var s) ? s : 0;

        /// <summary>Наличността на артикулите към момента (UTC); null — сега.</summary>
        public IDictionary<int, decimal> StockOf(IEnumerable<int> itemIds, DateTime? atUtc = null)
        {
            // Opens its own connection with no transaction; SaveRevision calls the private
            // overload instead so the read happens inside its transaction.
            using (var c = Db.Open()) return StockOf(c, null, itemIds, atUtc);
        }

        private static IDictionary<int, decimal> StockOf(IDbConnection c, IDbTransaction tx, IEnumerable<int> itemIds, DateTime? atUtc)
        {
            var ids = itemIds.Distinct().ToList();
            // With no moment given, "9999" is the upper bound: it sorts after every stored ISO
            // timestamp whose year is below 9999, so all documents and sales count.
            var at = atUtc.HasValue ? Iso(atUtc.Value) : "9999";
            // Stock is the sum of move quantities from non-annulled documents at or before the
            // moment, minus the line quantities of status-2 sales closed by then. SQL AND binds
            // tighter than OR, so a sale counts when its kind is 0, or when its kind is 1 with
            // storno_stock 0 and stock_committed_utc set. For example, a delivery of +10, a
            // revision of −2 and a sale of 3 give 5. Items with no rows are absent from the
            // result, and callers read them as 0.
            return c.Query<(int Id, double Qty)>(
                    "SELECT item_id, SUM(q) FROM (" +
                    "SELECT m.item_id, m.qty AS q FROM stock_moves m JOIN stock_docs d ON d.id = m.doc_id WHERE d.annulled = 0 AND d.utc <= @at AND m.item_id IN @ids " +
                    "UNION ALL SELECT l.item_id, -l.qty FROM sale_lines l JOIN sales s ON s.id = l.sale_id " +
                    "WHERE (s.kind = 0 OR s.kind = 1 AND s.storno_stock = 0 AND s.stock_committed_utc IS NOT NULL) " +
                    "AND s.status = 2 AND s.closed_utc <= @at AND l.item_id IN @ids) GROUP BY item_id", new { at, ids }, tx)
                .ToDictionary(r => r.Id, r => (decimal)r.Qty);
        }

        // --- Документи ---

        private List<StockDoc> Load(string where, object args, bool withLines)
        {
            // Registers uc for the search in Docs, then loads the documents and, in a second
            // query, all their moves. ToLookup groups the moves by document, and a document
            // without moves gets an empty list.
            using (var c = Db.Open())
            {
                ((SqliteConnection)c).CreateFunction("uc", (string s) => s?.ToUpperInvariant());
                var docs = c.Query<DocRecord>(SelectDocs + where, args).ToList();
                var lines = c.Query<LineRecord>(
                        "SELECT m.id AS Id, m.doc_id AS DocId, m.item_id AS ItemId, i.code AS Code, i.name AS Name, i.unit AS Unit, m.qty AS Qty, " +
                        "m.unit_cost_cents AS UnitCostCents, m.counted_qty AS CountedQty, m.stock_before AS StockBefore, m.is_correction AS IsCorrection, " +
                        "m.note AS Note FROM stock_moves m LEFT JOIN items i ON i.id = m.item_id WHERE m.doc_id IN @ids ORDER BY m.id",
                        new { ids = docs.Select(d => d.Id).ToList() })
                    .Select(l => new KeyValuePair<long, StockDocLine>(l.DocId, new StockDocLine
                    {
                        Id = l.Id, ItemId = l.ItemId, Code = l.Code, Name = l.Name, Unit = l.Unit, Qty = (decimal)l.Qty, UnitCostCents = l.UnitCostCents,
                        CountedQty = (decimal?)l.CountedQty, StockBefore = (decimal?)l.StockBefore, IsCorrection = l.IsCorrection, Note = l.Note,
                    }))
                    .ToLookup(p => p.Key, p => p.Value);
                // Totals are always computed from all moves, corrections included, even when
                // withLines is false; only LineCount leaves correction moves out.
                return docs.Select(d =>
                {
                    var own = lines[d.Id].ToList();
                    return new StockDoc
                    {
                        Id = d.Id, Kind = d.Kind, DocNo = d.DocNo, Utc = Utc(d.Utc), EnteredUtc = d.EnteredUtc == null ? (DateTime?)null : Utc(d.EnteredUtc),
                        PartnerId = d.PartnerId, PartnerName = d.PartnerName, ExtDocText = d.ExtDoc, DocumentId = d.InvoiceId, InvoiceText = d.InvoiceNo,
                        Note = d.Note, UserName = d.UserName, IsAnnulled = d.Annulled, PaidCents = d.Paid,
                        LineCount = own.Count(l => !l.IsCorrection), TotalQty = own.Sum(l => l.Qty), TotalCents = own.Sum(l => l.TotalCents),
                        SignedCents = own.Sum(l => l.TotalCents), Lines = withLines ? own : new List<StockDocLine>(),
                    };
                }).ToList();
            }
        }

        /// <summary>Документите от вида между двата местни момента; търсене по №, доставчик, документ и бележка.</summary>
        public List<StockDoc> Docs(int kind, DateTime fromLocal, DateTime toLocal, string search)
        {
            // The trimmed search matches doc_no exactly, and matches partner name, supplier
            // document and note as upper-cased substrings; an empty search matches everything.
            // fromLocal and toLocal pass through Iso, so only values of Local kind are shifted to
            // UTC.
            var s = (search ?? "").Trim();
            return Load("WHERE d.kind = @kind AND d.utc >= @from AND d.utc <= @to AND (@s = '' OR d.doc_no = @s OR instr(uc(p.name), @S) > 0 " +
                        "OR instr(uc(d.ext_doc), @S) > 0 OR instr(uc(d.note), @S) > 0) ORDER BY d.utc DESC, d.id DESC",
                new { kind, from = Iso(fromLocal), to = Iso(toLocal), s, S = s.ToUpperInvariant() }, false);
        }

        /// <summary>
        /// Loads with lines; returns null when the number doesn't exist for that kind.
        /// </summary>
        public StockDoc Doc(int kind, string docNo)
            => Load("WHERE d.kind = @kind AND d.doc_no = @docNo", new { kind, docNo }, true).FirstOrDefault();

        /// <summary>Неанулираните доставки на доставчика (null — на всички), от по-старите към по-новите.</summary>
        public List<StockDoc> DeliveriesOf(int? partnerId, bool unpaidOnly)
            => Load("WHERE d.kind = 0 AND d.annulled = 0 AND (@partnerId IS NULL OR d.partner_id = @partnerId) ORDER BY d.utc, d.id",
                    new { partnerId }, false)
                .Where(d => !unpaidOnly || d.DueCents > 0).ToList();

        /// <summary>Неанулираните ревизии след момента, в които са артикулите.</summary>
        public List<LaterRevision> RevisionsAfter(IEnumerable<int> itemIds, DateTime utc)
        {
            // Lists only strictly later revisions, and only their counted moves. Correction moves
            // are excluded, so a revision that only received a correction for an item is not
            // listed. Returns one row per matching move, ordered by time.
            using (var c = Db.Open())
                return c.Query<(string Name, string DocNo, string Utc)>(
                        "SELECT i.name, d.doc_no, d.utc FROM stock_moves m JOIN stock_docs d ON d.id = m.doc_id JOIN items i ON i.id = m.item_id " +
                        "WHERE d.kind = 2 AND d.annulled = 0 AND m.is_correction = 0 AND d.utc > @utc AND m.item_id IN @ids ORDER BY d.utc, i.name",
                        new { utc = Iso(utc), ids = itemIds.Distinct().ToList() })
                    .Select(r => new LaterRevision { ItemName = r.Name, DocNo = r.DocNo, Utc = Utc(r.Utc) }).ToList();
        }

        // --- Запис ---

        private static long Insert(IDbConnection c, IDbTransaction tx, int kind, StockDoc doc, int userId)
        {
            // The number is the highest numeric doc_no of the same kind plus one, so deliveries
            // and revisions are numbered separately (deliveries 1, 2, 3 alongside revisions 1, 2).
            // It runs in the caller's transaction together with the insert. entered_utc records
            // the real entry time only for back-dated documents; otherwise it is NULL and utc is
            // the current time. DocNo, Id and Utc are written back into doc.
            var now = DateTime.UtcNow;
            var utc = doc.OperationUtc ?? now;
            doc.DocNo = c.ExecuteScalar<long>("SELECT COALESCE(MAX(CAST(doc_no AS INTEGER)), 0) + 1 FROM stock_docs WHERE kind = @kind", new { kind }, tx)
                .ToString(CultureInfo.InvariantCulture);
            doc.Id = c.ExecuteScalar<long>(
                "INSERT INTO stock_docs (kind, doc_no, utc, entered_utc, partner_id, ext_doc, note, user_id) " +
                "VALUES (@kind, @DocNo, @utc, @entered, @PartnerId, @ExtDocText, @Note, @userId); SELECT last_insert_rowid();",
                new { kind, doc.DocNo, utc = Iso(utc), entered = doc.OperationUtc.HasValue ? Iso(now) : null, doc.PartnerId, doc.ExtDocText, doc.Note, userId }, tx);
            doc.Utc = utc;
            return doc.Id;
        }

        /// <summary>
        /// Decimal quantities are stored as double; IsCorrection marks the moves added by Correct.
        /// </summary>
        private static void InsertMove(IDbConnection c, IDbTransaction tx, long docId, StockDocLine l)
            => c.Execute("INSERT INTO stock_moves (doc_id, item_id, qty, unit_cost_cents, counted_qty, stock_before, is_correction, note) " +
                         "VALUES (@docId, @ItemId, @qty, @UnitCostCents, @counted, @before, @IsCorrection, @Note)",
                new { docId, l.ItemId, qty = (double)l.Qty, l.UnitCostCents, counted = (double?)l.CountedQty, before = (double?)l.StockBefore, l.IsCorrection, l.Note }, tx);

        /// <summary>
        /// Документ, който сменя наличността преди по-късна ревизия, се поправя в нея: първата следваща ревизия на
        /// всеки артикул получава поправка с обратен знак, за да остане преброеното. Връща номерата на поправените.
        /// </summary>
        private static List<string> Correct(IDbConnection c, IDbTransaction tx, long docId, DateTime utc, IEnumerable<StockDocLine> changes, string note)
        {
            var fixedDocs = new List<string>();
            // For each item, the changed quantities are summed. The first non-annulled revision
            // strictly after utc that counted the item (through a non-correction move) receives a
            // move of the opposite sign, at that revision's unit cost. For example, take a
            // delivery of 5 back-dated before a revision that counted 20: the revision's
            // difference was computed without those 5, so a −5 correction keeps stock at 20 after
            // it. A zero net change or no later revision adds nothing. Later revisions are
            // untouched.
            foreach (var g in changes.GroupBy(l => l.ItemId))
            {
                var rev = c.QueryFirstOrDefault<(long Id, string DocNo, long Cost)?>(
                    "SELECT d.id, d.doc_no, m.unit_cost_cents FROM stock_moves m JOIN stock_docs d ON d.id = m.doc_id WHERE d.kind = 2 AND d.annulled = 0 " +
                    "AND d.id <> @docId AND m.is_correction = 0 AND m.item_id = @item AND d.utc > @utc ORDER BY d.utc, d.id LIMIT 1",
                    new { docId, item = g.Key, utc = Iso(utc) }, tx);
                var qty = g.Sum(l => l.Qty);
                if (rev == null || qty == 0) continue;
                InsertMove(c, tx, rev.Value.Id, new StockDocLine { ItemId = g.Key, Qty = -qty, UnitCostCents = rev.Value.Cost, IsCorrection = true, Note = note });
                // Each revision number is returned once, in the order it was first corrected.
                if (!fixedDocs.Contains(rev.Value.DocNo)) fixedDocs.Add(rev.Value.DocNo);
            }
            return fixedDocs;
        }

        private static string Fixed(List<string> docs) => docs.Count == 0 ? "" : "; поправени ревизии № " + string.Join(", ", docs);

        /// <summary>Записва доставка (редове: артикул, количество, цена); при updatePurchase цената става доставната цена на артикула.</summary>
        public string SaveDelivery(StockDoc doc, int userId, string stockGoods, bool updatePurchase, StockSaveOptions options)
        {
            if (doc.Lines.Count == 0) throw new InvalidOperationException("Доставката няма редове.");
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // The document, its moves, the cost updates and the corrections share one
                // transaction, so a failure leaves none of them.
                long id = Insert(c, tx, Delivery, doc, userId);
                foreach (var l in doc.Lines)
                {
                    InsertMove(c, tx, id, l);
                    // When several lines have the same item, the last line's cost ends up on the
                    // item.
                    if (updatePurchase) c.Execute("UPDATE items SET cost_cents = @UnitCostCents WHERE id = @ItemId", l, tx);
                }
                // Corrections run only for back-dated deliveries with CorrectSold on, using the
                // doc.Utc that Insert set.
                var fixedDocs = doc.OperationUtc.HasValue && options.CorrectSold
                    ? Correct(c, tx, id, doc.Utc, doc.Lines, "Доставка № " + doc.DocNo) : new List<string>();
                tx.Commit();
                // SaveNote is set only after a successful Commit.
                doc.SaveNote = doc.Lines.Count + " реда" + Fixed(fixedDocs);
            }
            return doc.DocNo;
        }

        /// <summary>Записва ревизия: всеки ред носи преброеното; разликата спрямо наличността към момента ѝ е движението.</summary>
        public string SaveRevision(StockDoc doc, int userId, StockSaveOptions options)
        {
            if (doc.Lines.Count == 0) throw new InvalidOperationException("Ревизията няма редове.");
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Stock is read at the revision's moment inside the transaction, before the
                // revision row exists, so the new document's own moves can't enter it. Documents
                // at exactly that moment do count (utc <= at).
                var at = doc.OperationUtc ?? DateTime.UtcNow;
                var stocks = StockOf(c, tx, doc.Lines.Select(l => l.ItemId), at);
                var costs = c.Query<(int Id, long Cost)>("SELECT id, cost_cents FROM items WHERE id IN @ids",
                    new { ids = doc.Lines.Select(l => l.ItemId).ToList() }, tx).ToDictionary(r => r.Id, r => r.Cost);
                long id = Insert(c, tx, Revision, doc, userId);
                foreach (var l in doc.Lines)
                {
                    l.StockBefore = stocks.TryGetValue(l.ItemId, out var s) ? s : 0;
                    // The move is the counted quantity minus the stock before: stock 12 and
                    // counted 10 give −2. A line with no counted quantity is taken as 0, which
                    // writes off the whole stock. Line objects are changed in place.
                    l.Qty = (l.CountedQty ?? 0) - l.StockBefore.Value;
                    // The cost comes from the item's current cost_cents, or 0 when the item isn't
                    // found.
                    l.UnitCostCents = costs.TryGetValue(l.ItemId, out var cost) ? cost : 0;
                    InsertMove(c, tx, id, l);
                }
                var fixedDocs = doc.OperationUtc.HasValue && options.CorrectSold
                    ? Correct(c, tx, id, doc.Utc, doc.Lines, "Ревизия № " + doc.DocNo) : new List<string>();
                tx.Commit();
                // Only lines with a non-zero difference are counted in the note.
                doc.SaveNote = doc.Lines.Count(l => l.Qty != 0) + " с разлика" + Fixed(fixedDocs);
            }
            return doc.DocNo;
        }

        private StockDoc Live(int kind, string docNo)
        {
            // Loads with lines; a missing or already annulled document throws before any write.
            var doc = Doc(kind, docNo) ?? throw new InvalidOperationException("Няма документ № " + docNo + ".");
            if (doc.IsAnnulled) throw new InvalidOperationException("Документ № " + docNo + " вече е анулиран.");
            return doc;
        }

        /// <summary>
        /// Appends the trimmed reason to the note; a null reason appends only the label.
        /// </summary>
        private static void MarkAnnulled(IDbConnection c, IDbTransaction tx, long id, string reason)
            => c.Execute("UPDATE stock_docs SET annulled = 1, note = TRIM(COALESCE(note, '') || ' Анулиран: ' || @reason) WHERE id = @id",
                new { id, reason = (reason ?? "").Trim() }, tx);

        /// <summary>
        /// Анулира доставка: движенията ѝ отпадат, плащанията по нея остават свободни; при invoiced и фактурата ѝ се анулира.
        /// </summary>
        public string AnnulDelivery(string docNo, string reason, int userId, string stockGoods, StockSaveOptions options, bool invoiced)
        {
            var doc = Live(Delivery, docNo);
            string result = "Доставка № " + docNo + " е анулирана";
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Setting annulled removes the delivery's moves from StockOf at once, because
                // StockOf counts only non-annulled documents.
                MarkAnnulled(c, tx, doc.Id, reason);
                c.Execute("DELETE FROM payment_allocations WHERE doc_id = @Id", doc, tx);
                // The invoice is annulled only when invoiced is set and the delivery has one; this
                // delivery is unlinked from it first.
                if (invoiced && doc.DocumentId.HasValue)
                {
                    c.Execute("UPDATE stock_docs SET invoice_id = NULL WHERE id = @Id", doc, tx);
                    c.Execute("UPDATE supplier_invoices SET annulled = 1, annul_reason = @reason WHERE id = @DocumentId",
                        new { doc.DocumentId, reason }, tx);
                    result += ", с нея и фактура № " + doc.InvoiceText;
                }
                // Corrections negate the delivery's non-correction lines and go into revisions
                // after its time, whether or not it was back-dated. For example, annulling a
                // delivery of 5 that comes before a revision adds +5 there.
                if (options.CorrectSold)
                    result += Fixed(Correct(c, tx, doc.Id, doc.Utc, doc.Lines.Where(l => !l.IsCorrection).Select(l => new StockDocLine { ItemId = l.ItemId, Qty = -l.Qty }),
                        "Анулирана доставка № " + docNo));
                tx.Commit();
            }
            return result + ".";
        }

        public string AnnulRevision(string docNo, string reason, int userId, string stockGoods, StockSaveOptions options)
        {
            var doc = Live(Revision, docNo);
            string result = "Ревизия № " + docNo + " е анулирана";
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Marking the revision annulled first, together with the d.id <> @docId test,
                // keeps Correct from choosing this revision as its target.
                MarkAnnulled(c, tx, doc.Id, reason);
                // All lines are negated, including corrections this revision had received, so both
                // its counted differences and the corrections it absorbed move to the next
                // revision of each item.
                if (options.CorrectSold)
                    result += Fixed(Correct(c, tx, doc.Id, doc.Utc, doc.Lines.Select(l => new StockDocLine { ItemId = l.ItemId, Qty = -l.Qty }),
                        "Анулирана ревизия № " + docNo));
                tx.Commit();
            }
            return result + ".";
        }

        /// <summary>Сменя доставчика на доставка (null — без доставчик).</summary>
        public string ChangePartner(string docNo, int? partnerId, int userId)
        {
            var doc = Live(Delivery, docNo);
            using (var c = Db.Open())
            {
                // A delivery with payment allocations can't change supplier.
                if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM payment_allocations WHERE doc_id = @Id", doc) > 0)
                    throw new InvalidOperationException("Доставка № " + docNo + " има плащания — първо ги отделете.");
                c.Execute("UPDATE stock_docs SET partner_id = @partnerId WHERE id = @Id", new { doc.Id, partnerId });
                // The linked invoice follows the new supplier only when one is given; with no
                // invoice, id = NULL matches no row.
                c.Execute("UPDATE supplier_invoices SET partner_id = @partnerId WHERE id = @DocumentId AND @partnerId IS NOT NULL", new { doc.DocumentId, partnerId });
                var name = partnerId == null ? null : c.ExecuteScalar<string>("SELECT name FROM partners WHERE id = @partnerId", new { partnerId });
                return "Доставка № " + docNo + ": доставчик " + (name ?? "няма") + ".";
            }
        }

        /// <summary>
        /// Нови доставни цени по редове (id на движение → стотинки) и за артикулите; отбелязва, колко от тях са с цена под
        /// доставната плюс печалбата.
        /// </summary>
        public string RepriceDelivery(string docNo, IDictionary<long, long> costs, string invoiceText, int userId, string profitPct)
        {
            var doc = Live(Delivery, docNo);
            // A missing or unparseable percentage leaves profit at 0, so the check compares
            // against cost alone.
            decimal.TryParse((profitPct ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var profit);
            int below = 0;
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Lines are matched by move id; ids in costs that are not moves of this delivery
                // are ignored.
                foreach (var l in doc.Lines.Where(l => costs.ContainsKey(l.Id)))
                {
                    long cost = costs[l.Id];
                    c.Execute("UPDATE stock_moves SET unit_cost_cents = @cost WHERE id = @Id", new { cost, l.Id }, tx);
                    c.Execute("UPDATE items SET cost_cents = @cost WHERE id = @ItemId", new { cost, l.ItemId }, tx);
                    long price = c.ExecuteScalar<long>("SELECT price_micro FROM items WHERE id = @ItemId", l, tx);
                    // The sale price is compared with cost plus profit, converted by
                    // Micro.FromEuro. For example, 200 cents with 25 % gives 2.50, and any lower
                    // price counts as below.
                    if (price < Torvetia.Core.Services.Micro.FromEuro(cost / 100m * (1 + profit / 100m))) below++;
                }
                // The invoice text is appended to the note, keeping earlier notes.
                c.Execute("UPDATE stock_docs SET note = TRIM(COALESCE(note, '') || ' Цени по фактура ' || @invoiceText) WHERE id = @Id",
                    new { doc.Id, invoiceText }, tx);
                tx.Commit();
            }
            return costs.Count + " реда с нова цена" + (below > 0 ? "; под печалба " + profit + " %: " + below : "");
        }

        // --- Фактури на доставчици ---

        public SupplierInvoice Invoice(long id)
        {
            using (var c = Db.Open())
            {
                // Returns null for an unknown id. doc_date is stored as yyyy-MM-dd, and only
                // non-annulled linked deliveries are listed, oldest first.
                var r = c.QueryFirstOrDefault<(long Id, int PartnerId, string Partner, string DocNo, string Date, long Declared, bool Annulled)?>(
                    "SELECT si.id, si.partner_id, p.name, si.doc_no, si.doc_date, si.declared_cents, si.annulled FROM supplier_invoices si " +
                    "LEFT JOIN partners p ON p.id = si.partner_id WHERE si.id = @id", new { id });
                if (r == null) return null;
                var v = r.Value;
                return new SupplierInvoice
                {
                    Id = v.Id, PartnerId = v.PartnerId, PartnerName = v.Partner, DocNo = v.DocNo, DeclaredCents = v.Declared, IsAnnulled = v.Annulled,
                    DocDate = DateTime.ParseExact(v.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    DeliveryDocNos = c.Query<string>("SELECT doc_no FROM stock_docs WHERE invoice_id = @id AND annulled = 0 ORDER BY utc, id", new { id }).ToList(),
                };
            }
        }

        /// <summary>Записва фактурата на доставчик върху доставките; връща id. Доставки, махнати от нея, остават без фактура.</summary>
        public long SaveInvoice(long? id, int partnerId, string docNo, DateTime date, long declaredCents, IEnumerable<string> deliveryDocNos, int userId)
        {
            var nos = deliveryDocNos.ToList();
            if (string.IsNullOrWhiteSpace(docNo)) throw new ArgumentException("Липсва номер на фактурата.");
            // docNo is trimmed, and the date is stored as yyyy-MM-dd, the format Invoice parses.
            var args = new { id, partnerId, docNo = docNo.Trim(), date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), declaredCents, userId, nos };
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // After an insert, id holds the new row id, so the linking statements below use
                // it.
                if (id == null)
                    id = c.ExecuteScalar<long>("INSERT INTO supplier_invoices (partner_id, doc_no, doc_date, declared_cents, user_id) " +
                                               "VALUES (@partnerId, @docNo, @date, @declaredCents, @userId); SELECT last_insert_rowid();", args, tx);
                else
                    c.Execute("UPDATE supplier_invoices SET partner_id = @partnerId, doc_no = @docNo, doc_date = @date, declared_cents = @declaredCents WHERE id = @id",
                        args, tx);
                // Unlinking runs before linking. Deliveries dropped from the list lose the
                // invoice, then the listed non-annulled deliveries get it, which removes them from
                // any other invoice they were on.
                c.Execute("UPDATE stock_docs SET invoice_id = NULL WHERE invoice_id = @id AND doc_no NOT IN @nos AND kind = 0", new { id, nos }, tx);
                c.Execute("UPDATE stock_docs SET invoice_id = @id WHERE kind = 0 AND annulled = 0 AND doc_no IN @nos", new { id, nos }, tx);
                tx.Commit();
            }
            return id.Value;
        }

        /// <summary>Анулира фактурата на доставчик; доставките ѝ остават без фактура, плащанията не се пипат.</summary>
        public string AnnulSupplierInvoice(long id, string reason, int userId)
        {
            // The invoice and its delivery numbers are read before the transaction, so the message
            // lists the deliveries that were linked.
            var inv = Invoice(id) ?? throw new InvalidOperationException("Няма такава фактура.");
            if (inv.IsAnnulled) throw new InvalidOperationException("Фактура № " + inv.DocNo + " вече е анулирана.");
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                c.Execute("UPDATE supplier_invoices SET annulled = 1, annul_reason = @reason WHERE id = @id", new { id, reason }, tx);
                // All deliveries are unlinked, annulled ones too; allocations are left as they
                // are.
                c.Execute("UPDATE stock_docs SET invoice_id = NULL WHERE invoice_id = @id", new { id }, tx);
                tx.Commit();
            }
            return "Фактура № " + inv.DocNo + " е анулирана; доставки без фактура: " + string.Join(", ", inv.DeliveryDocNos) + ".";
        }
    }
}
