using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Torvetia.Core.Pdf
{
    /// <summary>Фактурата като служебен бон на фискалното устройство и като PDF от редове.</summary>
    public static class InvoiceSlip
    {
        /// <summary>Редът, пренесен по думи на редове до <paramref name="columns"/> знака; дълга дума се реже. Празен ред остава празен.</summary>
        public static List<string> Wrap(string line, int columns)
        {
            var result = new List<string>();
            var text = (line ?? "").TrimEnd();
            columns = System.Math.Max(1, columns);
            do
            {
                int cut = text.Length <= columns ? text.Length : text.LastIndexOf(' ', columns) is int sp && sp > 0 ? sp : columns;
                result.Add(text.Substring(0, cut));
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
            double y = double.MaxValue, bottom = 0;
            foreach (var l in lines)
            {
                if (y + lineH > bottom)
                {
                    g?.Dispose();
                    var page = doc.AddPage();
                    g = XGraphics.FromPdfPage(page);
                    y = margin;
                    bottom = page.Height.Point - margin;
                }
                g.DrawString(l ?? "", font, XBrushes.Black, new XPoint(margin, y + 9));
                y += lineH;
            }
            g?.Dispose();
            if (doc.PageCount == 0) doc.AddPage();
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }
    }
}
