/*
 * Rebuilds a journal document from the lines the device printed for it. Parse reads the lines once
 * and keeps the quantity and unit price from a "qty x price" line until the next sale line uses
 * them. From the lines that are neither, it takes the УНП, the fiscal memory number and the first
 * date-time. VatLetter turns a Latin group letter into its Cyrillic one, so every parsed sale line
 * carries a letter from А..З.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Torvetia.Fiscal
{
    /// <summary>A document read back from the device's electronic journal (КЛЕН).</summary>
    public sealed class KlenDocument
    {
        public const int Receipt = 1, Storno = 2, Service = 3, Report = 4;

        public long ReceiptNo { get; set; }
        /// <summary>1 fiscal receipt, 2 storno, 3 service document, 4 report.</summary>
        public int DocType { get; set; }
        public DateTime Time { get; set; }
        public string FiscalMemoryNo { get; set; }
        public string Unp { get; set; }
        public List<KlenSaleLine> Lines { get; set; } = new List<KlenSaleLine>();
        public string RawText { get; set; }

        /// <summary>
        /// Matches a line like "2.000 x 1.20": the sign may be x, X or *, and the price needs a
        /// decimal point, so "2 x 3" does not match.
        /// </summary>
        private static readonly Regex QtyLine = new Regex(@"^\s*(\d+(?:\.\d+)?)\s*[xX*]\s*(\d+\.\d+)\s*$");
        /// <summary>
        /// The name is lazy, so "ХЛЯБ  2.40 Б" splits into name ХЛЯБ, amount 2.40 and letter Б. The
        /// amount has exactly two decimals and may be negative.
        /// </summary>
        private static readonly Regex SaleLine = new Regex(@"^(\S.*?)\s+(-?\d+\.\d\d)\s*([А-ЗA-H])\s*$");
        private static readonly Regex UnpRe = new Regex(@"УНП\W*([0-9A-Z]{8}-[0-9A-Z]{4}-\d{7})");
        private static readonly Regex FmRe = new Regex(@"ФП\W{0,3}(\d{8})");
        /// <summary>
        /// Day, month and year are separated by dots or dashes, followed by hour:minute with
        /// optional seconds.
        /// </summary>
        private static readonly Regex TimeRe = new Regex(@"(\d\d)[.-](\d\d)[.-](\d{4}|\d\d)\s+(\d\d):(\d\d)(?::(\d\d))?");

        /// <summary>
        /// Reads a document from the lines the device printed: the sale lines ("2.000 x 1.20"
        /// above "ХЛЯБ  2.40 Б"), the УНП, the fiscal memory number and the time.
        /// </summary>
        public static KlenDocument Parse(long number, int docType, IEnumerable<string> printed)
        {
            var doc = new KlenDocument { ReceiptNo = number, DocType = docType };
            var text = new List<string>();
            // A quantity line waits here for the next sale line; both values are cleared after
            // each sale line, so one quantity line feeds only one sale.
            decimal? qty = null, price = null;
            foreach (var line in printed)
            {
                text.Add(line);
                Match m;
                // The quantity pattern is tried first, then the sale pattern. Only a line matching
                // neither is searched for the УНП, the fiscal memory number and the time.
                if ((m = QtyLine.Match(line)).Success)
                {
                    qty = Dec(m.Groups[1].Value);
                    price = Dec(m.Groups[2].Value);
                }
                else if ((m = SaleLine.Match(line)).Success)
                {
                    decimal amount = Dec(m.Groups[2].Value);
                    // A sale line with no quantity line before it counts as quantity 1 at its own
                    // amount: "КАФЕ 1.50 Б" gives Qty 1 and UnitPriceCents 150.
                    doc.Lines.Add(new KlenSaleLine
                    {
                        Name = m.Groups[1].Value.Trim(),
                        VatLetter = VatLetter(m.Groups[3].Value[0]),
                        Qty = qty ?? 1m,
                        UnitPriceCents = (long)Math.Round((price ?? amount) * 100m),
                    });
                    qty = price = null;
                }
                else
                {
                    if ((m = UnpRe.Match(line)).Success) doc.Unp = m.Groups[1].Value;
                    if ((m = FmRe.Match(line)).Success) doc.FiscalMemoryNo = m.Groups[1].Value;
                    // Only the first date-time found is kept. A day or month out of range throws
                    // from the DateTime constructor.
                    if (doc.Time == default(DateTime) && (m = TimeRe.Match(line)).Success)
                    {
                        int y = int.Parse(m.Groups[3].Value);
                        // A two-digit year y becomes 2000 + y; a four-digit year is used as it is.
                        doc.Time = new DateTime(y < 100 ? 2000 + y : y, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value),
                            int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0);
                    }
                }
            }
            // Holds every line, including those already parsed, joined with "\n".
            doc.RawText = string.Join("\n", text);
            return doc;
        }

        /// <summary>
        /// Invariant culture, so the dot is the decimal separator whatever the system settings are.
        /// </summary>
        private static decimal Dec(string s) => decimal.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>A Latin group letter (A..H) as its Cyrillic one (А..З).</summary>
        internal static char VatLetter(char c)
        {
            // Any other character, including a Cyrillic letter, comes back unchanged.
            int i = "ABCDEFGH".IndexOf(c);
            return i < 0 ? c : "АБВГДЕЖЗ"[i];
        }
    }

    public sealed class KlenSaleLine
    {
        public string Name { get; set; }
        public char VatLetter { get; set; }
        public decimal Qty { get; set; }
        public long UnitPriceCents { get; set; }
    }
}
