/*
 * Issues and reads invoices. Numbers come from Next, which takes one above the highest numeric
 * doc_no but never goes below the configured start, and an optional end setting closes the batch.
 * Issue reads the sale, its partner and its lines, then inserts the invoice and its invoice_sales
 * link, all in one transaction, and rereads the result through Get. Load is the shared reader
 * behind Get and List. It adds issuer details from settings, works out the paid state from the
 * linked sales and bank payments, and optionally adds each sale's lines. Annulling, description
 * edits, bank payments and print logs are single statements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>Издадените фактури: номериране в партидата от настройките, продажбите по тях, анулиране и плащане по банка.</summary>
    public sealed class InvoiceRepository
    {
        // Настройките на фирмата и партидата номера: разделът и ключовете, под които ги пише администрацията;
        // програмата ги подава при старта.
        public static string Scope = "Invoices";
        public static string StartKey = "InvoiceStart", EndKey = "InvoiceEnd";
        /// <summary>
        /// IssuerFrom reads all of these as strings except VatRegisteredKey. Being mutable static
        /// fields, they affect every instance and every later read.
        /// </summary>
        public static string CompanyNameKey = "CompanyName", CompanyEikKey = "CompanyEik", VatNumberKey = "VatNumber", VatRegisteredKey = "VatRegistered",
            MolKey = "Mol", CityKey = "City", AddressKey = "Address", IbanKey = "Iban", BankKey = "Bank", PlaceKey = "Place";

        /// <summary>
        /// Row shape for Dapper. DocDate is text that Load parses. UserName comes from the users
        /// join and is null when that user row is missing.
        /// </summary>
        private sealed class Record
        {
            public long Id { get; set; }
            public string DocNo { get; set; }
            public string DocDate { get; set; }
            public int? PartnerId { get; set; }
            public string RecipientName { get; set; }
            public string RecipientEik { get; set; }
            public long NetCents { get; set; }
            public long VatCents { get; set; }
            public long TotalCents { get; set; }
            public int PayMethod { get; set; }
            public string Description { get; set; }
            public string UserName { get; set; }
            public bool Annulled { get; set; }
            public string AnnulReason { get; set; }
        }

        public Db Db { get; }

        public InvoiceRepository(Db db)
        {
            Db = db;
        }

        public static InvoiceIssuer IssuerFrom(ISettingsRepository s)
        {
            // A missing string setting becomes "", and VAT registration defaults to false.
            Func<string, string> get = k => s.Get(Scope, k, "");
            return new InvoiceIssuer
            {
                Name = get(CompanyNameKey), Eik = get(CompanyEikKey), VatNo = get(VatNumberKey), VatRegistered = s.GetBool(Scope, VatRegisteredKey, false),
                Mol = get(MolKey), City = get(CityKey), Address = get(AddressKey), Iban = get(IbanKey), Bank = get(BankKey), Place = get(PlaceKey),
            };
        }

        /// <summary>
        /// Reads through a new SettingsRepository on the same Db on each call. NumberStyles.None
        /// accepts digits only, so "-5", " 12" or an empty value all give the fallback.
        /// </summary>
        private long Setting(string key, long fallback)
            => long.TryParse(new SettingsRepository(Db).Get(Scope, key, ""), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        /// <summary>
        /// CAST reads "0000000042" as 42. With no invoices, MAX is NULL, COALESCE gives 0 and the
        /// candidate is 1. For example, start 1000 with max 42 gives 1000, while start 1000 with
        /// max 1500 gives 1501. Nothing is reserved; the number is worked out again on each call.
        /// </summary>
        private long Next(IDbConnection c, IDbTransaction tx)
            => Math.Max(Setting(StartKey, 1), c.ExecuteScalar<long>("SELECT COALESCE(MAX(CAST(doc_no AS INTEGER)), 0) + 1 FROM invoices", transaction: tx));

        /// <summary>Номерът на следващата фактура (десет цифри).</summary>
        public string NextNo()
        {
            // D10 pads to ten digits, so 42 becomes "0000000042". Issue works out its own number
            // again, so this value is only a preview.
            using (var c = Db.Open()) return Next(c, null).ToString("D10", CultureInfo.InvariantCulture);
        }

        /// <summary>Колко номера остават до края на партидата; null — без край.</summary>
        public long? NosLeft()
        {
            // An end of 0, a missing end or a non-digit end returns null, meaning the batch has no
            // limit.
            long end = Setting(EndKey, 0);
            if (end <= 0) return null;
            // With end 1000 and next 998, 3 numbers are left (998, 999 and 1000). Once next passes
            // end, Max clamps the result to 0.
            using (var c = Db.Open()) return Math.Max(0, end - Next(c, null) + 1);
        }

        /// <summary>Фактура по продажбата към контрагента ѝ; нето и ДДС от редовете. Номерът е следващият в партидата.</summary>
        public IssuedInvoice Issue(long saleId, int payMethod, string description, int userId)
        {
            long id;
            // Every read and both inserts share tx. If anything throws before Commit, disposing
            // the uncommitted transaction rolls the whole invoice back.
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // A nullable tuple makes a missing sale come back as null, so it throws instead of
                // yielding a default tuple.
                var sale = c.QueryFirstOrDefault<(int? PartnerId, long Total)?>("SELECT partner_id, total_cents FROM sales WHERE id = @saleId", new { saleId }, tx)
                           ?? throw new InvalidOperationException("Няма такава продажба.");
                // A sale whose partner_id is null matches no partner row, so it also throws here.
                var partner = c.QueryFirstOrDefault<Partner>("SELECT id AS Id, name AS Name, eik AS Eik FROM partners WHERE id = @PartnerId", new { sale.PartnerId }, tx)
                              ?? throw new InvalidOperationException("Фактурата иска контрагент на продажбата.");
                // Net is summed line by line, each line using its own rate. VAT is then the sale
                // total minus net, so rounding leftovers land in VAT and net plus VAT always
                // equals the sale total.
                long net = c.Query<(long Total, double Rate)>("SELECT total_cents, vat_rate_percent FROM sale_lines WHERE sale_id = @saleId", new { saleId }, tx)
                    .Sum(l => PriceMath.NetCents(l.Total, (decimal)l.Rate));
                long no = Next(c, tx), end = Setting(EndKey, 0);
                // With end 1000 and next 1001, this throws before anything is inserted.
                if (end > 0 && no > end) throw new InvalidOperationException("Номерата за фактури са изчерпани.");
                // The partner's name and EIK are copied at issue time. doc_date is local time in
                // "s" form, which List compares as text.
                id = c.ExecuteScalar<long>(
                    "INSERT INTO invoices (doc_no, doc_date, partner_id, recipient_name, recipient_eik, net_cents, vat_cents, total_cents, pay_method, description, user_id) " +
                    "VALUES (@docNo, @date, @Id, @Name, @Eik, @net, @vat, @total, @payMethod, @description, @userId); SELECT last_insert_rowid();",
                    new
                    {
                        docNo = no.ToString("D10", CultureInfo.InvariantCulture), date = DateTime.Now.ToString("s", CultureInfo.InvariantCulture), partner.Id,
                        partner.Name, partner.Eik, net, vat = sale.Total - net, total = sale.Total, payMethod, description, userId,
                    }, tx);
                // Load finds an invoice's sales only through this link row.
                c.Execute("INSERT INTO invoice_sales (invoice_id, sale_id) VALUES (@id, @saleId)", new { id, saleId }, tx);
                tx.Commit();
            }
            // Get runs on a new connection after the commit and includes the sale lines.
            return Get(id);
        }

        /// <summary>
        /// where is appended after the FROM clause and join and may carry its own ORDER BY; args
        /// supply its parameters. The uc function is registered so that where clauses can use it.
        /// </summary>
        private List<IssuedInvoice> Load(string where, object args, bool withSales)
        {
            using (var c = Db.Open())
            {
                ((SqliteConnection)c).CreateFunction("uc", (string s) => s?.ToUpperInvariant());
                // The LEFT JOIN keeps invoices whose user row is missing.
                var rows = c.Query<Record>(
                    "SELECT f.id AS Id, f.doc_no AS DocNo, f.doc_date AS DocDate, f.partner_id AS PartnerId, f.recipient_name AS RecipientName, " +
                    "f.recipient_eik AS RecipientEik, f.net_cents AS NetCents, f.vat_cents AS VatCents, f.total_cents AS TotalCents, f.pay_method AS PayMethod, " +
                    "f.description AS Description, u.display_name AS UserName, f.annulled AS Annulled, f.annul_reason AS AnnulReason " +
                    "FROM invoices f LEFT JOIN users u ON u.id = f.user_id " + where, args).ToList();
                // A single query covers all loaded invoices, with Dapper expanding IN @ids into
                // the list. Bank is true when a bank_payments row exists for the sale. The lookup
                // gives an empty sequence for an invoice without linked sales.
                var sales = c.Query<(long Invoice, long Sale, int Status, long? Receipt, long Total, bool Bank)>(
                        "SELECT x.invoice_id, s.id, s.status, s.receipt_no, s.total_cents, b.sale_id IS NOT NULL FROM invoice_sales x JOIN sales s ON s.id = x.sale_id " +
                        "LEFT JOIN bank_payments b ON b.sale_id = s.id WHERE x.invoice_id IN @ids ORDER BY s.id", new { ids = rows.Select(r => r.Id).ToList() })
                    .ToLookup(s => s.Invoice);
                // The issuer is read once per Load and shared by every returned invoice, so it
                // shows the current settings, not those in force at issue time.
                var issuer = IssuerFrom(new SettingsRepository(Db));
                return rows.Select(r =>
                {
                    var own = sales[r.Id].ToList();
                    // Parsed with the invariant culture from the "s" text written by Issue.
                    var date = DateTime.Parse(r.DocDate, CultureInfo.InvariantCulture);
                    // Paid needs at least one linked sale, and every one of them must be closed or
                    // have a bank payment. ReceiptsSummary joins the receipt numbers that exist,
                    // e.g. "15, 17". Sale lines are read only when withSales is set, with one
                    // extra query per sale on this same connection.
                    return new IssuedInvoice
                    {
                        Id = r.Id, DocNo = r.DocNo, DocDate = date, PartnerId = r.PartnerId, RecipientName = r.RecipientName, RecipientEik = r.RecipientEik,
                        NetCents = r.NetCents, VatCents = r.VatCents, TotalCents = r.TotalCents, PayMethod = r.PayMethod, Description = r.Description,
                        UserName = r.UserName, Annulled = r.Annulled, AnnulReason = r.AnnulReason, Issuer = issuer,
                        Paid = own.Count > 0 && own.All(s => s.Status == SaleStatus.Closed || s.Bank),
                        ReceiptsSummary = string.Join(", ", own.Where(s => s.Receipt.HasValue).Select(s => s.Receipt.Value)),
                        Sales = !withSales ? new List<InvoicedSaleForReceipt>() : own.Select(s => new InvoicedSaleForReceipt
                        {
                            SaleId = s.Sale, InvoiceNo = r.DocNo, InvoiceDate = date, PartnerName = r.RecipientName, PartnerEik = r.RecipientEik, TotalCents = s.Total,
                            Lines = c.Query<SaleLine>("SELECT item_id AS ItemId, item_code AS ItemCode, item_name AS ItemName, fiscal_name AS FiscalName, " +
                                                      "vat_letter AS VatLetter, vat_rate_percent AS VatRatePercent, unit_price_micro AS UnitPriceMicro, qty AS Qty, " +
                                                      "total_cents AS TotalCents, discount_cents AS DiscountCents FROM sale_lines WHERE sale_id = @Sale ORDER BY id", new { s.Sale }).ToList(),
                        }).ToList(),
                    };
                }).ToList();
            }
        }

        /// <summary>Фактурите между двете дати (включително); търсене по №, получател и ЕИК.</summary>
        public List<IssuedInvoice> List(DateTime from, DateTime to, string search)
        {
            var s = (search ?? "").Trim();
            // The date filter compares "s" text. to is moved to the start of the next day, so the
            // whole last day counts. An empty search matches everything. doc_no LIKE '%' || s
            // matches numbers ending in s, so "42" finds "0000000042". The name is compared
            // upper-cased through uc, and the EIK must match exactly.
            return Load("WHERE f.doc_date >= @from AND f.doc_date < @to AND (@s = '' OR f.doc_no LIKE '%' || @s OR instr(uc(f.recipient_name), @S) > 0 " +
                        "OR f.recipient_eik = @s) ORDER BY f.doc_no DESC",
                new { from = from.Date.ToString("s", CultureInfo.InvariantCulture), to = to.Date.AddDays(1).ToString("s", CultureInfo.InvariantCulture), s, S = s.ToUpperInvariant() },
                false);
        }

        /// <summary>
        /// Returns null when no invoice has this id, and includes each sale's lines.
        /// </summary>
        public IssuedInvoice Get(long id) => Load("WHERE f.id = @id", new { id }, true).FirstOrDefault();

        public void SetDescription(long id, string text, int userId)
        {
            // Annulled invoices keep their text, and an unknown id changes nothing without any
            // error.
            using (var c = Db.Open())
                c.Execute("UPDATE invoices SET description = @text WHERE id = @id AND annulled = 0", new { id, text });
        }

        public void Annul(long id, string reason, int userId)
        {
            // Only a non-annulled invoice is updated, so a second annul of the same invoice
            // throws.
            using (var c = Db.Open())
                if (c.Execute("UPDATE invoices SET annulled = 1, annul_reason = @reason WHERE id = @id AND annulled = 0", new { id, reason }) == 0)
                    throw new InvalidOperationException("Фактурата липсва или вече е анулирана.");
        }

        /// <summary>Отбелязва продажбата като платена по банков път на датата.</summary>
        public void PayByBank(long saleId, DateTime date, string note, int userId)
        {
            // The date is stored as yyyy-MM-dd, with the time dropped. Any row for the sale in
            // bank_payments makes Load treat that sale as paid.
            using (var c = Db.Open())
                c.Execute("INSERT OR REPLACE INTO bank_payments (sale_id, paid_date, note, user_id) VALUES (@saleId, @date, @note, @userId)",
                    new { saleId, date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), note, userId });
        }

        /// <summary>Отпечатване на фактурата като служебен бон на устройството (docNo — номерът му в журнала, ако е известен).</summary>
        public void LogDevicePrint(long id, int userId, string mode, long? docNo)
        {
            // utc is round-trip UTC text, and docNo stays null when the journal number is unknown.
            using (var c = Db.Open())
                c.Execute("INSERT INTO invoice_prints (invoice_id, utc, user_id, mode, doc_no) VALUES (@id, @utc, @userId, @mode, @docNo)",
                    new { id, utc = DateTime.UtcNow.ToString("o"), userId, mode, docNo });
        }

        /// <summary>Номерът в журнала на последния отпечатан бон на фактурата; null — няма.</summary>
        public long? KlenDocNo(long id)
        {
            // Takes the newest print by id that has a doc number; prints without one are skipped.
            using (var c = Db.Open())
                return c.ExecuteScalar<long?>("SELECT doc_no FROM invoice_prints WHERE invoice_id = @id AND doc_no IS NOT NULL ORDER BY id DESC LIMIT 1", new { id });
        }
    }
}
