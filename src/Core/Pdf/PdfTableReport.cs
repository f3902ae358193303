/*
 * Lays out a PdfTable as a paged PDF in memory and returns its bytes. Column widths are measured
 * from the header, rows and totals, capped per column, then scaled down to fit the page. Landscape
 * is chosen when the natural widths exceed the portrait content width. The local NewPage and Row
 * share the graphics object, the y cursor and the page counter, so Row can break pages itself and
 * repeat the header. Cell truncates text with an ellipsis and right-aligns numeric cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Torvetia.Core.Pdf
{
    /// <summary>Таблица за PDF: заглавие, подредове, шапка, редове (вече форматиран текст), итог и долен ред.</summary>
    public sealed class PdfTable
    {
        public string Title { get; set; }
        public string[] Headers { get; set; } = new string[0];
        public bool[] Numeric { get; set; } = new bool[0];
        public List<string> SubLines { get; } = new List<string>();
        public List<string[]> Rows { get; } = new List<string[]>();
        public string[] Totals { get; set; }
        public string Footer { get; set; }
    }

    /// <summary>Отчет-таблица като PDF (A4; хоризонтално, когато колоните не се събират); шапката се повтаря на всяка страница.</summary>
    public static class PdfTableReport
    {
        private const double Margin = 36, RowH = 14, Pad = 3, MaxCol = 220;

        public static byte[] Render(PdfTable t)
        {
            // The resolver must be in place before the first XFont, because "Sans" resolves only
            // through PdfFonts.
            PdfFonts.Use();
            var font = new XFont(PdfFonts.Sans, 8.5);
            var bold = new XFont(PdfFonts.Sans, 8.5, XFontStyleEx.Bold);
            int n = t.Headers.Length;
            var widths = new double[n];
            using (var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards))
                for (int i = 0; i < n; i++)
                {
                    // Each column takes the widest of its bold header and its regular-font cells;
                    // rows shorter than the header skip the column, and cells beyond the header
                    // count are never measured.
                    double w = measure.MeasureString(t.Headers[i] ?? "", bold).Width;
                    foreach (var r in t.Rows.Concat(t.Totals != null ? new[] { t.Totals } : new string[0][]))
                        if (i < r.Length) w = Math.Max(w, measure.MeasureString(r[i] ?? "", font).Width);
                    // Padding is added before the cap: widest text 300 pt gives min(220, 306) =
                    // 220, and Cell later truncates the longer texts.
                    widths[i] = Math.Min(MaxCol, w + 2 * Pad);
                }
            double sum = widths.Sum();
            // Portrait room is 595 − 72 = 523 pt; landscape room is 842 − 72 = 770 pt.
            bool landscape = sum > PageSize(false).Width - 2 * Margin;
            var size = PageSize(landscape);
            double room = size.Width - 2 * Margin;
            // Proportional shrink: a sum of 1000 on landscape multiplies every width by 0.77, so
            // the total becomes exactly the room.
            if (sum > room) for (int i = 0; i < n; i++) widths[i] *= room / sum;

            var doc = new PdfDocument();
            doc.Info.Title = t.Title ?? "";
            XGraphics g = null;
            double y = 0;
            int page = 0;
            // The previous page's graphics are disposed before the next page is added. The footer
            // and page number are drawn first, at the bottom, and y resets to the top margin.
            void NewPage(bool withHead)
            {
                g?.Dispose();
                var p = doc.AddPage();
                p.Width = XUnit.FromPoint(size.Width);
                p.Height = XUnit.FromPoint(size.Height);
                g = XGraphics.FromPdfPage(p);
                page++;
                g.DrawString(t.Footer ?? "", font, XBrushes.Gray, new XPoint(Margin, size.Height - Margin / 2));
                // The page number is right-aligned in a 60 pt box that ends at the right margin.
                Cell(g, "стр. " + page, font, XBrushes.Gray, size.Width - Margin - 60, size.Height - Margin / 2 - 9, 60, true);
                y = Margin;
                if (withHead) Row(t.Headers, bold, true);
            }
            void Row(string[] cells, XFont f, bool head)
            {
                // A header row passes false, so it never draws a second header; a data row that
                // spills onto a new page gets the header repeated above it.
                if (y + RowH > size.Height - Margin) NewPage(!head);
                // The grey band spans the full (possibly scaled) table width.
                if (head) g.DrawRectangle(XBrushes.Gainsboro, Margin, y, widths.Sum(), RowH);
                double x = Margin;
                for (int i = 0; i < n; i++)
                {
                    // Missing cells print empty. Right alignment applies only to non-header cells
                    // whose Numeric flag is set; a Numeric array shorter than Headers leaves the
                    // remaining columns left-aligned.
                    Cell(g, i < cells.Length ? cells[i] : "", f, XBrushes.Black, x + Pad, y + 2, widths[i] - 2 * Pad, !head && i < t.Numeric.Length && t.Numeric[i]);
                    x += widths[i];
                }
                y += RowH;
                g.DrawLine(XPens.LightGray, Margin, y, Margin + widths.Sum(), y);
            }

            // The first page starts without a header so the title and sub-lines sit above it; the
            // header comes at the first Row call below.
            NewPage(false);
            g.DrawString(t.Title ?? "", new XFont(PdfFonts.Sans, 14, XFontStyleEx.Bold), XBrushes.Black, new XPoint(Margin, y + 14));
            y += 22;
            foreach (var s in t.SubLines)
            {
                g.DrawString(s ?? "", font, XBrushes.DimGray, new XPoint(Margin, y + 9));
                y += 12;
            }
            y += 6;
            Row(t.Headers, bold, true);
            foreach (var r in t.Rows) Row(r, font, false);
            if (t.Totals != null) Row(t.Totals, bold, false);
            // The last page's graphics are disposed here because NewPage only disposes the
            // previous ones.
            g.Dispose();

            using (var ms = new MemoryStream())
            {
                // Passing false keeps the stream open, so ToArray can still read it.
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A4 size in points.
        /// </summary>
        private static XSize PageSize(bool landscape) => landscape ? new XSize(842, 595) : new XSize(595, 842);

        /// <summary>Текст в клетка с ширина <paramref name="w"/>: отрязан с „…“, ако не се събира; числата вдясно.</summary>
        internal static void Cell(XGraphics g, string text, XFont f, XBrush brush, double x, double top, double w, bool right)
        {
            text = text ?? "";
            double tw = g.MeasureString(text, f).Width;
            // Characters are removed one at a time until text plus "…" fits; a single remaining
            // character is kept even if it is still wider than w.
            if (tw > w)
            {
                while (text.Length > 1 && g.MeasureString(text + "…", f).Width > w) text = text.Substring(0, text.Length - 1);
                text += "…";
                tw = g.MeasureString(text, f).Width;
            }
            // The baseline sits one font size below top. Right alignment places the text at x + w
            // − tw.
            g.DrawString(text, f, brush, new XPoint(right ? x + w - tw : x, top + f.Size), XStringFormats.Default);
        }
    }
}
