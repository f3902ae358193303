/*
 * Prints a list of PrintLine items through PrintDocument on the named printer, or the default
 * printer when the name is empty, without a print dialog. The PrintPage handler draws lines top to
 * bottom from an index kept between calls, so each new page continues where the last one stopped.
 * A page ends when the next item would not fit or when a CutAfter line has been drawn. QR lines go
 * to DrawQrCode. Barcode lines get a linear barcode above their text when GetBarcodeHeight finds
 * the text encodable and the page wide enough.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using App.Resources;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Printing;

namespace App.Printing
{
    /// <summary>Печать кассового чека через System.Drawing.Printing.PrintDocument.</summary>
    internal static class LabelPrinter
    {
        /// <summary>
        /// Both are in the page units of the print Graphics; GetBarcodeHeight returns their sum,
        /// 43, while DrawBarcode fills only BC_H, which leaves BC_V blank between the bars and the
        /// text.
        /// </summary>
        private const float BC_H = 40f;   // высота линейного штрихкода
        private const float BC_V = 3f;    // зазор под штрихкодом
        public static void PrintLines(string printerName, IList<PrintLine> lines, int cpl)
        {
            var doc = new PrintDocument();
            doc.DocumentName = StringTable.CachedString21();
            if (!string.IsNullOrEmpty(printerName))
                doc.PrinterSettings.PrinterName = printerName;
            doc.PrintController = new StandardPrintController();
            // безмолвный контроллер: диалога печати не показываем
            if (!doc.PrinterSettings.IsValid)
                throw new InvalidOperationException(StringTable.PrinterNotFoundPrefix() + printerName + StringTable.PrinterNotFoundSuffix());
            // The handler captures this and never resets it per page; it sets HasMorePages to
            // false once the index reaches lines.Count, which ends the document.
            int index = 0;

            doc.PrintPage += (s, e) =>
            {
                // Falls back to the full page when the margins leave zero width.
                var bounds = e.MarginBounds.Width > 0 ? e.MarginBounds : e.PageBounds;
                float width = bounds.Width;
                // The font size follows characters per line, clamped to 6..12, and a cpl below 16
                // counts as 16. Example: width 280 with cpl 32 gives 280/32/0.55*0.72 ≈ 11.45, and
                // cpl 48 gives ≈ 7.64.
                float px = Math.Max(6f, Math.Min(12f, width / Math.Max(16, cpl) / 0.55f * 0.72f));
                using (var normal = new Font(StringTable.CachedString353(), px))
                using (var bold = new Font(StringTable.CachedString353(), px, FontStyle.Bold))
                using (var big = new Font(StringTable.CachedString353(), px * 1.6f, FontStyle.Bold))
                {
                    float y = bounds.Top;
                    while (index < lines.Count)
                    {
                        var l = lines[index];
                        var font = l.Big ? big : (l.Bold ? bold : normal);
                        // A QR line with null or empty text falls through and prints as ordinary
                        // text.
                        if (l.Qr && !string.IsNullOrEmpty(l.Text))
                        {
                            float size = Math.Min(150f, width * 0.6f);
                            // The y > bounds.Top test lets an item taller than the page still
                            // print on a fresh page instead of requesting new pages forever.
                            if (y + size > bounds.Bottom && y > bounds.Top) { e.HasMorePages = true; return; }
                            DrawQrCode(e.Graphics, l.Text, bounds.Left + (width - size) / 2f, y, size);
                            y += size + 3f;
                            index++;
                            // CutAfter starts a new page only when lines remain, so the last line
                            // adds no blank page.
                            if (l.CutAfter && index < lines.Count) { e.HasMorePages = true; return; }
                            continue;
                        }
                        string text = l.Text ?? StringTable.CachedString19();
                        var sz = e.Graphics.MeasureString(text, font);
                        // A zero height means no barcode is drawn and only the text prints.
                        float barH = l.Barcode ? GetBarcodeHeight(l.Text, width) : 0f;
                        if (y + barH + sz.Height > bounds.Bottom && y > bounds.Top)
                        {
                            e.HasMorePages = true;
                            return;
                        }
                        if (barH > 0)
                        {
                            DrawBarcode(e.Graphics, l.Text, bounds.Left, y, width);
                            y += barH;
                        }
                        // Text wider than the page is clamped so it never starts left of the
                        // margin.
                        float x = l.Center ? bounds.Left + Math.Max(0, (width - sz.Width) / 2f) : bounds.Left;
                        e.Graphics.DrawString(text, font, Brushes.Black, x, y);
                        y += sz.Height;
                        index++;
                        if (l.CutAfter && index < lines.Count)
                        {
                            e.HasMorePages = true;
                            return;
                        }
                    }
                    e.HasMorePages = false;
                }
            };
            doc.Print();
        }

        /// <summary>Матричный QR-код; модули рисуются закрашенными прямоугольниками.</summary>
        internal static void DrawQrCode(Graphics g, string text, float x, float y, float size)
        {
            // Only m.Length is used as the dimension, so the matrix is taken as square.
            bool[][] m = QrSvg.Matrix(text);
            int n = m.Length;
            // The four extra modules leave a two-module quiet zone on each side; size 150 with n
            // 21 gives mod 6 and an offset of 12.
            float mod = size / (n + 4);
            float ox = x + 2 * mod, oy = y + 2 * mod;
            for (int r = 0; r < n; r++)
            {
                int c = 0;
                while (c < n)
                {
                    if (!m[r][c]) { c++; continue; }
                    // Each horizontal run of dark modules is filled as one rectangle, and the
                    // extra 0.05 height makes neighbouring rows overlap slightly.
                    int start = c;
                    while (c < n && m[r][c]) c++;
                    g.FillRectangle(Brushes.Black, ox + start * mod, oy + r * mod, (c - start) * mod, mod + 0.05f);
                }
            }
        }

        /// <summary>Высота линейного штрихкода с зазором или 0, если код не кодируется
        /// или не помещается по ширине.</summary>
        internal static float GetBarcodeHeight(string text, float width)
        {
            Barcode1D.Kind kind;
            bool[] bars = Barcode1D.Encode(text, out kind);
            // The width is divided over bars.Length + 20 modules. With 95 bars, width 280 gives
            // about 2.43 per module and passes, while width 50 gives about 0.43 and returns 0.
            if (bars == null || width / (bars.Length + 20f) < 0.45f) return 0f;
            return BC_H + BC_V;
        }

        /// <summary>
        /// Draws the bars at up to 1.3 units per module, centred in width, and does not check the
        /// 0.45 minimum itself; PrintLines calls it only after GetBarcodeHeight returned nonzero.
        /// Example: 95 bars in width 280 use 1.3 per module, span 123.5, and start 78.25 from x.
        /// </summary>
        internal static void DrawBarcode(Graphics g, string text, float x, float y, float width)
        {
            Barcode1D.Kind kind;
            bool[] bars = Barcode1D.Encode(text, out kind);
            if (bars == null) return;
            float modWd = Math.Min(1.3f, width / (bars.Length + 20f));
            float x0 = x + (width - bars.Length * modWd) / 2f;
            for (int i = 0; i < bars.Length; i++)
            {
                if (!bars[i]) continue;
                int start = i;
                while (i < bars.Length && bars[i]) i++;
                g.FillRectangle(Brushes.Black, x0 + start * modWd, y, (i - start) * modWd, BC_H);
            }
        }
    }
}
