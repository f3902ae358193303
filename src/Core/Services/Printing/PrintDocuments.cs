/*
 * Builds printable documents as lists of PrintLine from a sale. Match filters the sale's lines by
 * a task's include and exclude rows, and its result is then passed to Build, which picks the
 * layout from task.Document, or to Cancel, which always uses the kitchen layout with a
 * cancellation header. Receipt and Kitchen both start from Head; Pair right-aligns amounts within
 * the column width. An empty or null line list gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Pdf;

namespace Torvetia.Core.Services.Printing
{
    /// <summary>Строи печатните документи на заданията от редовете на продажбата.</summary>
    public static class PrintDocuments
    {
        /// <summary>Редовете на продажбата, които минават условието на заданието. Без условие — всички;
        /// с условия за включване — редовете, които отговарят на някое от тях; изключващите махат своите.
        /// <paramref name="groupAndBelow"/> дава група и всичките ѝ подгрупи.</summary>
        public static List<PrintSaleLine> Match(PrintSale sale, IList<PrintTaskRow> rows, Func<int, IEnumerable<int>> groupAndBelow)
        {
            // A null row list counts as no conditions, so every line passes.
            rows = rows ?? new List<PrintTaskRow>();
            // Caches each group's id set for this call, so groupAndBelow runs at most once per
            // group id.
            var below = new Dictionary<int, HashSet<int>>();
            bool Hits(PrintTaskRow r, PrintSaleLine l)
            {
                // A line with no ItemId never matches an item row, because a null int? never
                // equals an int.
                if (r.IsItem) return l.ItemId == r.Id;
                if (l.GroupId is null) return false;
                // When groupAndBelow returns null, the set holds only the group itself.
                if (!below.TryGetValue(r.Id, out var set)) below[r.Id] = set = new HashSet<int>(groupAndBelow(r.Id) ?? new[] { r.Id });
                return set.Contains(l.GroupId.Value);
            }
            var include = rows.Where(r => !r.Exclude).ToList();
            var exclude = rows.Where(r => r.Exclude).ToList();
            // Example: include group 2 and exclude item 7. Item 7 in a subgroup of 2 passes the
            // include rows but is dropped by the exclude row. Item 9 in group 3 fails the include
            // rows.
            return sale.Lines
                .Where(l => (include.Count == 0 || include.Any(r => Hits(r, l))) && !exclude.Any(r => Hits(r, l)))
                .ToList();
        }

        /// <summary>Документът на заданието за <paramref name="lines"/>; null, когато няма какво да се печата.</summary>
        public static List<PrintLine> Build(PrintTaskDef task, PrintSale sale, List<PrintSaleLine> lines, int columns)
        {
            if (lines == null || lines.Count == 0) return null;
            // The width is at least 16, so separators and Pair have room. Labels ignore the width.
            columns = Math.Max(16, columns);
            switch (task.Document)
            {
                case (int)PrintDocumentKind.KitchenDish: return Kitchen(task, sale, lines, columns, null);
                case (int)PrintDocumentKind.Label: return Labels(lines);
                // Any other Document value, including Receipt, gives the receipt layout.
                default: return Receipt(task, sale, lines, columns);
            }
        }

        /// <summary>Кухненският документ за отменени редове, с причината отгоре.</summary>
        public static List<PrintLine> Cancel(PrintTaskDef task, PrintSale sale, List<PrintSaleLine> lines, int columns, string reason)
        {
            if (lines == null || lines.Count == 0) return null;
            // Because of `?? ""` the reason is never null, so Kitchen always prints the
            // cancellation header. Build passes null to leave it out.
            return Kitchen(task, sale, lines, Math.Max(16, columns), reason ?? "");
        }

        private static List<PrintLine> Receipt(PrintTaskDef task, PrintSale sale, List<PrintSaleLine> lines, int w)
        {
            var doc = Head(task, sale);
            if (!string.IsNullOrEmpty(sale.Partner)) doc.Add(PrintLine.T("Клиент: " + sale.Partner));
            doc.Add(PrintLine.T(new string('-', w)));
            foreach (var l in lines)
            {
                // Long names are wrapped to the width, and each piece becomes its own line.
                doc.AddRange(InvoiceSlip.Wrap(l.Name, w).Select(PrintLine.T));
                // Quantity times unit price goes on the left and the line total on the right, on
                // one line.
                doc.Add(PrintLine.T(Pair("  " + Fmt.Qty(l.Qty) + " x " + Fmt.PricePlain(l.UnitPriceMicro), Fmt.MoneyPlain(l.TotalCents), w)));
                if (!string.IsNullOrWhiteSpace(l.Note)) doc.Add(PrintLine.T("  " + l.Note.Trim()));
            }
            doc.Add(PrintLine.T(new string('-', w)));
            // The total sums only the lines passed in, not the whole sale.
            doc.Add(new PrintLine { Text = Pair("ОБЩО", Fmt.Money(lines.Sum(l => l.TotalCents)), w), Bold = true });
            if (!string.IsNullOrWhiteSpace(sale.Note)) doc.Add(PrintLine.T(sale.Note.Trim()));
            return doc;
        }

        private static List<PrintLine> Kitchen(PrintTaskDef task, PrintSale sale, List<PrintSaleLine> lines, int w, string cancelReason)
        {
            var doc = new List<PrintLine>();
            if (cancelReason != null)
            {
                // Added before Head, so the header is at the very top.
                doc.Add(new PrintLine { Text = "ОТМЕНЕНО", Bold = true, Center = true, Big = true });
                if (cancelReason.Length > 0) doc.Add(new PrintLine { Text = "Причина: " + cancelReason, Center = true });
            }
            doc.AddRange(Head(task, sale));
            doc.Add(PrintLine.T(new string('-', w)));
            foreach (var l in lines)
            {
                // Kitchen lines show only quantity and name, big and bold, with no prices.
                doc.Add(new PrintLine { Text = Fmt.Qty(l.Qty) + " x " + l.Name, Bold = true, Big = true });
                if (!string.IsNullOrWhiteSpace(l.Note)) doc.Add(PrintLine.T("   ! " + l.Note.Trim()));
            }
            doc.Add(PrintLine.T(new string('-', w)));
            if (!string.IsNullOrWhiteSpace(sale.Note)) doc.Add(new PrintLine { Text = sale.Note.Trim(), Bold = true });
            return doc;
        }

        private static List<PrintLine> Labels(List<PrintSaleLine> lines)
        {
            var doc = new List<PrintLine>();
            foreach (var l in lines)
            {
                doc.Add(new PrintLine { Text = l.Name, Bold = true, Center = true });
                doc.Add(new PrintLine { Text = Fmt.Price(l.UnitPriceMicro), Big = true, Center = true });
                if (!string.IsNullOrEmpty(l.Barcode)) doc.Add(new PrintLine { Text = l.Barcode, Barcode = true, Center = true });
                // Marks the last line of each label for a cut: the barcode, or the price when
                // there is no barcode. Each sale line therefore gets its own label.
                doc[doc.Count - 1].CutAfter = true;
            }
            return doc;
        }

        private static List<PrintLine> Head(PrintTaskDef task, PrintSale sale)
        {
            var doc = new List<PrintLine> { new PrintLine { Text = task.Name, Bold = true, Center = true } };
            if (!string.IsNullOrEmpty(sale.Place)) doc.Add(new PrintLine { Text = sale.Place, Bold = true, Center = true, Big = true });
            // The number line appears only when SaleNo > 0, and the receipt number is added only
            // when it has a value.
            if (sale.SaleNo > 0) doc.Add(PrintLine.T("Продажба № " + sale.SaleNo + (sale.ReceiptNo is long r ? ", бон № " + r : "")));
            doc.Add(PrintLine.T(sale.Time.ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrEmpty(sale.Operator) ? "" : "  " + sale.Operator)));
            return doc;
        }

        private static string Pair(string left, string right, int w)
        {
            // Keeps at least one space between the two parts. Example: w=32, right "12.50" gives
            // room=26, and a 10-char left gets 17 spaces.
            int room = w - right.Length - 1;
            // When the width is too narrow for any of left, only right is returned.
            if (room < 1) return right;
            if (left.Length > room) left = left.Substring(0, room);
            return left + new string(' ', w - left.Length - right.Length) + right;
        }
    }
}
