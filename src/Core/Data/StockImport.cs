/*
 * Imports deliveries from a semicolon-separated CSV file. Read groups the rows by key into
 * Delivery objects, resolves suppliers and item codes against the database, and marks each
 * delivery as already seen or as resembling a posted one, collecting everything in a Plan.
 * Describe and DescribeLookalikes turn that Plan into text, Remember records every key in
 * stock_import_keys, and Apply posts deliveries through StockRepository.SaveDelivery and records
 * each key with its document. Keys recorded by either call come back as Already on the next Read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>
    /// Доставките от сървъра за каталога (LoaderSource.DownloadStock): CSV с разделител „;“ и заглавен ред с колони
    /// key (ключ на доставката), date (гггг-ММ-дд), supplier, eik, doc (документ на доставчика), code, qty, cost (цена за единица).
    /// Всеки ред е ред от доставка; редовете с един ключ са една доставка.
    /// </summary>
    public sealed class StockImport
    {
        public sealed class Delivery
        {
            public string Key { get; set; }
            public DateTime Date { get; set; }
            public int? PartnerId { get; set; }
            public string PartnerName { get; set; }
            public string ExtDoc { get; set; }
            public List<StockDocLine> Lines { get; } = new List<StockDocLine>();
            /// <summary>
            /// Sums only the lines that were matched to items; rows with unknown codes are not in
            /// Lines, so they don't count.
            /// </summary>
            public long TotalCents => Lines.Sum(l => l.TotalCents);
            /// <summary>Вече видяна или въведена.</summary>
            public bool Already { get; set; }
            /// <summary>№ на въведена доставка, на която прилича (същият доставчик, ден и сума).</summary>
            public string LooksLike { get; set; }
        }

        public sealed class Batch
        {
            public List<Delivery> Deliveries { get; } = new List<Delivery>();
        }

        public sealed class Plan
        {
            public Batch Data { get; } = new Batch();
            /// <summary>Непознати артикули и доставчици: докато ги има, нищо не се въвежда.</summary>
            public List<string> Unknown { get; } = new List<string>();
            /// <summary>
            /// Lookalikes, HasSure and Nothing all ignore already seen deliveries. Nothing is also
            /// true for a plan with no deliveries, such as one read from an empty file.
            /// </summary>
            public List<Delivery> Lookalikes => Data.Deliveries.Where(d => !d.Already && d.LooksLike != null).ToList();
            public bool HasSure => Data.Deliveries.Any(d => !d.Already && d.LooksLike == null);
            public bool Nothing => Data.Deliveries.All(d => d.Already);
        }

        private readonly Db db;

        public StockImport(Db db)
        {
            this.db = db;
        }

        /// <summary>
        /// Splits on ';' outside double quotes; inside quotes, a doubled quote is one literal
        /// quote. Each field is trimmed. For example, a;"b;c";"x ""y""" gives [a, b;c, x "y"], and
        /// an empty line gives one empty field.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else sb.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ';') { result.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(ch);
            }
            result.Add(sb.ToString().Trim());
            return result;
        }

        /// <summary>
        /// A comma is read as the decimal point, so 1,5 and 1.5 both give 1.5. Anything unparseable
        /// throws and stops the whole Read.
        /// </summary>
        private static decimal Number(string s)
            => decimal.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : throw new FormatException("Невалидно число: " + s);

        /// <summary>Чете файла и го сверява с базата.</summary>
        public Plan Read(string path)
        {
            var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Trim().Length > 0).ToList();
            var plan = new Plan();
            if (lines.Count == 0) return plan;
            // Header names are lower-cased, so column order and case don't matter. cell returns ""
            // when a column is absent or a row is shorter than the header.
            var head = SplitCsv(lines[0]).Select(h => h.ToLowerInvariant()).ToList();
            Func<List<string>, string, string> cell = (row, name) => head.IndexOf(name) is int k && k >= 0 && k < row.Count ? row[k] : "";
            foreach (var n in new[] { "key", "date", "code", "qty", "cost" })
                if (!head.Contains(n)) throw new InvalidOperationException("Във файла липсва колона " + n + ".");

            var repo = new StockRepository(db);
            var posted = repo.DeliveriesOf(null, false);
            using (var c = db.Open())
            {
                // Codes are matched case-insensitively; if two items share a code when case is
                // ignored, the first one returned wins.
                var items = c.Query<(int Id, string Code, string Name, string Unit)>("SELECT id, code, name, unit FROM items")
                    .GroupBy(i => i.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                var partners = c.Query<Partner>("SELECT id AS Id, name AS Name, eik AS Eik FROM partners").ToList();
                var seen = new HashSet<string>(c.Query<string>("SELECT key FROM stock_import_keys"));
                // Rows are grouped by key, and a delivery's date, supplier, EIK and doc come from
                // its first row only.
                foreach (var g in lines.Skip(1).Select(SplitCsv).GroupBy(r => cell(r, "key")))
                {
                    var first = g.First();
                    string supplier = cell(first, "supplier"), eik = cell(first, "eik");
                    // Only the first ten characters are parsed as yyyy-MM-dd, so a time after the
                    // day is ignored.
                    var d = new Delivery
                    {
                        Key = g.Key, ExtDoc = cell(first, "doc"), Already = seen.Contains(g.Key),
                        Date = DateTime.ParseExact(cell(first, "date").Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    };
                    // The EIK is tried first, and the name only if no EIK matches. A blank
                    // supplier and EIK leave the delivery without a partner and add nothing to
                    // Unknown.
                    var partner = partners.FirstOrDefault(p => eik.Length > 0 && p.Eik == eik)
                                  ?? partners.FirstOrDefault(p => supplier.Length > 0 && string.Equals(p.Name, supplier, StringComparison.OrdinalIgnoreCase));
                    if (partner != null) { d.PartnerId = partner.Id; d.PartnerName = partner.Name; }
                    else if (supplier.Length > 0 || eik.Length > 0) plan.Unknown.Add("доставчик " + supplier + (eik.Length > 0 ? " (ЕИК " + eik + ")" : ""));
                    foreach (var r in g)
                    {
                        var code = cell(r, "code");
                        // An unknown code adds an entry to Unknown and skips the row, so the
                        // delivery is kept with its other lines.
                        if (!items.TryGetValue(code, out var item)) { plan.Unknown.Add("артикул с код " + code + " (доставка " + g.Key + ")"); continue; }
                        // The cost column is a per-unit price in whole currency, converted to
                        // cents and rounded half away from zero: 1.235 becomes 124.
                        d.Lines.Add(new StockDocLine
                        {
                            ItemId = item.Id, Code = item.Code, Name = item.Name, Unit = item.Unit, Qty = Number(cell(r, "qty")),
                            UnitCostCents = (long)Math.Round(Number(cell(r, "cost")) * 100, MidpointRounding.AwayFromZero),
                        });
                    }
                    // A lookalike needs the same partner (no partner matches no partner), the same
                    // day and the same total. The first matching posted delivery, in date order,
                    // gives its number.
                    if (!d.Already)
                        d.LooksLike = posted.FirstOrDefault(p => p.PartnerId == d.PartnerId && p.Local.Date == d.Date && p.TotalCents == d.TotalCents)?.DocNo;
                    plan.Data.Deliveries.Add(d);
                }
            }
            return plan;
        }

        public static string Describe(Plan plan)
        {
            var all = plan.Data.Deliveries;
            // The seen, new and lookalike counts together make up all deliveries; the lookalike
            // part is printed only when it is non-zero.
            var text = "Доставки във файла: " + all.Count + ", вече видени: " + all.Count(d => d.Already) + ", нови: " + all.Count(d => !d.Already && d.LooksLike == null)
                       + (plan.Lookalikes.Count > 0 ? ", като въведени: " + plan.Lookalikes.Count : "") + ".";
            // Unknown can repeat an entry once per row, so Distinct is applied for display.
            if (plan.Unknown.Count > 0) text += "\nНепознати — нищо не се въвежда, докато ги няма в базата:\n" + string.Join("\n", plan.Unknown.Distinct());
            else if (plan.Nothing) text += "\nНяма нищо ново.";
            return text;
        }

        public static string DescribeLookalikes(Plan plan)
            => "Тези доставки приличат на вече въведени:\n"
               + string.Join("\n", plan.Lookalikes.Select(d => d.Key + " от " + d.Date.ToString("dd.MM.yyyy") + ", " + (d.PartnerName ?? "без доставчик") + ", "
                                                              + Fmt.Money(d.TotalCents) + " — като № " + d.LooksLike))
               + "\nДа — същите са и не се въвеждат; Не — въвеждат се като нови; Отказ — пропускат се.";

        /// <summary>Запомня доставките от файла, за да не се предлагат пак.</summary>
        public void Remember(Plan plan)
        {
            // Dapper runs the insert once per delivery. OR IGNORE keeps existing keys together
            // with their doc_id, and new keys get no doc_id.
            using (var c = db.Open())
                c.Execute("INSERT OR IGNORE INTO stock_import_keys (key) VALUES (@Key)", plan.Data.Deliveries);
        }

        /// <summary>
        /// Въвежда новите доставки (deliveries) и тези, които приличат на въведени: mergeLookalikes — приемат се за същите, иначе се
        /// въвеждат. Връща какво е направено.
        /// </summary>
        public string Apply(Plan plan, int userId, string stockGoods, bool updatePurchase, StockSaveOptions options, bool mergeLookalikes, bool deliveries)
        {
            var repo = new StockRepository(db);
            var posted = repo.DeliveriesOf(null, false).ToDictionary(d => d.DocNo, d => d.Id);
            int made = 0, merged = 0;
            using (var c = db.Open())
                foreach (var d in plan.Data.Deliveries.Where(d => !d.Already))
                {
                    long docId;
                    // A delivery has three possible outcomes. A lookalike with mergeLookalikes set
                    // is linked to the existing document. A lookalike without it, or a sure
                    // delivery when deliveries is true, is posted as new. A sure delivery with
                    // deliveries false is skipped, and its key is not recorded, so it is offered
                    // again.
                    if (d.LooksLike != null && mergeLookalikes) { docId = posted[d.LooksLike]; merged++; }
                    else if (d.LooksLike != null || deliveries)
                    {
                        // A delivery dated before today is back-dated to local midnight of its
                        // day; ParseExact gives an unspecified kind, which ToUniversalTime treats
                        // as local. Today or later gets null, so SaveDelivery uses the current
                        // time.
                        var doc = new StockDoc
                        {
                            PartnerId = d.PartnerId, ExtDocText = d.ExtDoc, Note = "От сървъра: " + d.Key, Lines = d.Lines,
                            OperationUtc = d.Date < DateTime.Today ? d.Date.ToUniversalTime() : (DateTime?)null,
                        };
                        // SaveDelivery commits on its own connection, so each delivery is stored
                        // separately. An exception ends the loop with the earlier deliveries
                        // already saved and recorded.
                        repo.SaveDelivery(doc, userId, stockGoods, updatePurchase, options);
                        docId = doc.Id;
                        made++;
                    }
                    else continue;
                    // OR REPLACE overwrites a key that Remember left without a doc_id.
                    c.Execute("INSERT OR REPLACE INTO stock_import_keys (key, doc_id) VALUES (@Key, @docId)", new { d.Key, docId });
                }
            return "Въведени доставки: " + made + (merged > 0 ? "; приети за вече въведени: " + merged : "") + ".";
        }
    }
}
