/*
 * Lays out an issued invoice as text lines no wider than a given width for a fiscal device's
 * service receipt, and draws any such lines as an A4 PDF. Text writes the header with an original
 * or copy mark, then the issuer and recipient, each sale line with its gross amount and discount,
 * and finally net, VAT and total. Add goes through Wrap, while Pair right-aligns amounts. PdfLines
 * starts a new page whenever the next line would pass the bottom margin.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Core.Pdf
{
    /// <summary>Фактурата като служебен бон на фискалното устройство и като PDF от редове.</summary>
    public static class InvoiceSlip
    {
        /// <summary>Фактурата като редове на служебен бон, всеки до <paramref name="width"/> знака; auto — първото
        /// (автоматично) отпечатване е оригиналът, повторното — копие.</summary>
        public static List<string> Text(IssuedInvoice inv, int width, bool auto)
        {
            var lines = new List<string>();
            void Add(string text) { lines.AddRange(Wrap(text, width)); }
            // Надпис и сума на един ред, сумата вдясно; ако не се събират — на два (устройството реже водещите интервали).
            void Pair(string label, string value)
            {
                // Needs at least one space between label and value: at width 32, "ДДС" and a
                // five-character value take 9 characters, so the value is padded left to 29
                // characters.
                if (label.Length + 1 + value.Length <= width) lines.Add(label + value.PadLeft(width - label.Length));
                else { Add(label); Add(value); }
            }
            // At least one dash, so a zero or negative width still gives a rule line.
            string rule = new string('-', System.Math.Max(1, width));
            var firm = inv.Issuer ?? new InvoiceIssuer();
            Add("ФАКТУРА № " + inv.DocNo);
            Add(auto ? "ОРИГИНАЛ" : "КОПИЕ");
            Add("Дата: " + inv.DocDate.ToString("dd.MM.yyyy") + (string.IsNullOrEmpty(firm.Place) ? "" : ", " + firm.Place));
            if (inv.Annulled) Add("АНУЛИРАНА: " + inv.AnnulReason);
            lines.Add(rule);
            Add("Доставчик: " + firm.Name);
            Add("ЕИК: " + firm.Eik);
            if (firm.VatRegistered) Add("ДДС №: " + firm.VatNo);
            if (!string.IsNullOrEmpty(firm.Address)) Add("Адрес: " + string.Join(", ", new[] { firm.City, firm.Address }.Where(x => !string.IsNullOrEmpty(x))));
            if (!string.IsNullOrEmpty(firm.Mol)) Add("МОЛ: " + firm.Mol);
            Add("Получател: " + inv.RecipientName);
            Add("ЕИК: " + inv.RecipientEik);
            lines.Add(rule);
            foreach (var l in inv.Sales.SelectMany(s => s.Lines))
            {
                Add(l.ItemName);
                // Shows the amount before the discount: a line with TotalCents 900 and
                // DiscountCents 100 shows 1000 cents here and -100 cents on the discount line.
                Pair(Fmt.Qty(l.Qty) + " x " + Fmt.PricePlain(l.UnitPriceMicro), Fmt.MoneyPlain(l.TotalCents + l.DiscountCents));
                if (l.DiscountCents != 0) Pair("отстъпка", Fmt.MoneyPlain(-l.DiscountCents));
            }
            lines.Add(rule);
            Pair("Данъчна основа", Fmt.MoneyPlain(inv.NetCents));
            Pair("ДДС", Fmt.MoneyPlain(inv.VatCents));
            Pair("ОБЩО", Fmt.MoneyPlain(inv.TotalCents));
            Add("Плащане: " + inv.PayMethodText);
            if (!string.IsNullOrWhiteSpace(inv.Description)) Add("Основание: " + inv.Description.Trim());
            return lines;
        }

        /// <summary>Редът, пренесен по думи на редове до <paramref name="columns"/> знака; дълга дума се реже. Празен ред остава празен.</summary>
        public static List<string> Wrap(string line, int columns)
        {
            var result = new List<string>();
            // null becomes empty; trailing spaces are dropped so they never cause an extra line.
            var text = (line ?? "").TrimEnd();
            columns = System.Math.Max(1, columns);
            // do-while makes empty input still yield one empty line.
            do
            {
                // Cuts at the last space at or before index columns: "alpha beta gamma" at 10
                // finds the space at 10, giving "alpha beta" and then "gamma". With no space after
                // index 0, the word is cut hard at columns.
                int cut = text.Length <= columns ? text.Length : text.LastIndexOf(' ', columns) is int sp && sp > 0 ? sp : columns;
                result.Add(text.Substring(0, cut));
                // Drops the space at the break, so the next line starts with a word.
                text = text.Substring(cut).TrimStart();
            } while (text.Length > 0);
            return result;
        }

        /// <summary>Редовете като PDF със равноширок шрифт (A4), за запис на документ от журнала.</summary>
        public static byte[] PdfLines(List<string> lines, string title)
        {
            PdfFonts.Use();
            const double margin = 40, lineH = 12;
            var font = new XFont(PdfFonts.Mono, 9);
            var doc = new PdfDocument();
            doc.Info.Title = title ?? "";
            XGraphics g = null;
            // y starts at MaxValue so the first line forces the first page; bottom is set for each
            // page.
            double y = double.MaxValue, bottom = 0;
            foreach (var l in lines)
            {
                if (y + lineH > bottom)
                {
                    // The previous page's graphics are disposed before the next page is drawn.
                    g?.Dispose();
                    var page = doc.AddPage();
                    g = XGraphics.FromPdfPage(page);
                    y = margin;
                    bottom = page.Height.Point - margin;
                }
                // The point is the text baseline, so +9 places the 9-point text inside its
                // 12-point line.
                g.DrawString(l ?? "", font, XBrushes.Black, new XPoint(margin, y + 9));
                y += lineH;
            }
            g?.Dispose();
            // An empty list still gives a one-page document that can be saved.
            if (doc.PageCount == 0) doc.AddPage();
            using (var ms = new MemoryStream())
            {
                // false keeps the stream open for ToArray.
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }
    }
}
