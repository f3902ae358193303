/*
 * Builds a one-sheet .xlsx in memory with the Open XML SDK. Write lays out the rows in order:
 * title, sub-lines, a blank row, the header, data rows and an optional totals row. Row turns each
 * value into a numeric or inline-text cell. Styles defines eight cell formats in a fixed order,
 * regular then bold, so Row's style index is a font offset plus the column format's position in
 * Formats. Column and SheetName give the cell letters and a sheet name Excel accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Torvetia.Core.Office
{
    /// <summary>Един лист: заглавие, подредове, шапка, редове и итогов ред.</summary>
    public sealed class XlsxSheet
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string[] Headers { get; set; } = new string[0];
        /// <summary>По колона: "N0", "N2", "N3" или null (текст/общ формат).</summary>
        public string[] NumberFormats { get; set; } = new string[0];
        public List<string> SubLines { get; } = new List<string>();
        public List<object[]> Rows { get; } = new List<object[]>();
        /// <summary>
        /// null writes no totals row; otherwise it is written bold with the columns' number
        /// formats.
        /// </summary>
        public object[] Totals { get; set; }
    }

    /// <summary>Записва лист като .xlsx; числата остават числа с формата на колоната.</summary>
    public static class XlsxWriter
    {
        // стиловете: шрифт (0 обикновен, 1 удебелен) × формат (общ, N0, N2, N3)
        private static readonly string[] Formats = { null, "N0", "N2", "N3" };

        public static byte[] Write(XlsxSheet sheet)
        {
            using (var ms = new MemoryStream())
            {
                // The document must be disposed before ms.ToArray so the package is written to the
                // stream, which is why the return sits outside this using.
                using (var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
                {
                    var wb = doc.AddWorkbookPart();
                    wb.Workbook = new Workbook();
                    wb.AddNewPart<WorkbookStylesPart>().Stylesheet = Styles();
                    var ws = wb.AddNewPart<WorksheetPart>();
                    var data = new SheetData();
                    uint r = 0;
                    Row(data, ++r, new object[] { sheet.Title }, null, true);
                    foreach (var s in sheet.SubLines) Row(data, ++r, new object[] { s }, null, false);
                    // Leaves one empty row before the header: with two sub-lines, the title is row
                    // 1, the sub-lines rows 2–3, row 4 is empty and the header is row 5.
                    r++;
                    Row(data, ++r, sheet.Headers, null, true);
                    foreach (var row in sheet.Rows) Row(data, ++r, row, sheet.NumberFormats, false);
                    if (sheet.Totals != null) Row(data, ++r, sheet.Totals, sheet.NumberFormats, true);
                    ws.Worksheet = new Worksheet(data);
                    // The only sheet, linked to the worksheet part by its relationship id.
                    wb.Workbook.AppendChild(new Sheets(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = SheetName(sheet.Name) }));
                }
                return ms.ToArray();
            }
        }

        private static void Row(SheetData data, uint r, object[] values, string[] formats, bool bold)
        {
            var row = new Row { RowIndex = r };
            for (int i = 0; i < values.Length; i++)
            {
                var v = values[i];
                // A null or DBNull value writes no cell, but later values keep their own column
                // because the reference comes from i.
                if (v == null || v is DBNull) continue;
                var cell = new Cell { CellReference = Column(i) + r };
                // The position of the column's format in Formats; a null or unknown format gives 0
                // or -1, which Max turns into 0 (general), and "N2" gives 2.
                int fmt = formats != null && i < formats.Length ? Math.Max(0, Array.IndexOf(Formats, formats[i])) : 0;
                // Numbers are stored as invariant round-trip doubles, so Excel keeps them as
                // numbers and applies the column format.
                if (v is int || v is long || v is short || v is double || v is float || v is decimal)
                    cell.CellValue = new CellValue(Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
                else
                {
                    // Text cells always use the general format, whatever the column's format is.
                    fmt = 0;
                    // Dates are written as text in the form dd.MM.yyyy HH:mm, not as Excel date
                    // values.
                    var text = v is DateTime d ? d.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    cell.DataType = CellValues.InlineString;
                    cell.InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
                }
                // Styles appends four regular formats and then four bold ones, so bold adds 4: a
                // bold N2 cell gets index 6.
                cell.StyleIndex = (uint)((bold ? 4 : 0) + fmt);
                row.Append(cell);
            }
            data.Append(row);
        }

        private static Stylesheet Styles()
        {
            var xfs = new CellFormats();
            // Ids 3 and 4 are built-in Excel formats; 164 is the custom format defined below.
            uint[] numFmt = { 0, 3, 4, 164 };   // общ, #,##0, #,##0.00, #,##0.000
            // The loop order must match Formats and the +4 bold offset in Row.
            for (uint font = 0; font < 2; font++)
                foreach (var n in numFmt)
                    xfs.Append(new CellFormat { FontId = font, FillId = 0, BorderId = 0, NumberFormatId = n, ApplyFont = font > 0, ApplyNumberFormat = n > 0 });
            return new Stylesheet(
                new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "#,##0.000" }),
                new Fonts(new Font(new FontSize { Val = 11 }), new Font(new Bold(), new FontSize { Val = 11 })),
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
                new Borders(new Border()),
                xfs);
        }

        private static string Column(int i)
        {
            var s = "";
            // Bijective base 26: 0 gives A, 25 gives Z, and 26 becomes 27, then "A" with i = 1,
            // then "AA".
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        /// <summary>Excel приема до 31 знака и без []:*?/\ в името на листа.</summary>
        private static string SheetName(string name)
        {
            // Drops the characters Excel forbids, then trims spaces and apostrophes from both
            // ends.
            var s = new string((name ?? "").Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim().Trim('\'');
            if (s.Length > 31) s = s.Substring(0, 31);
            // An empty or fully stripped name falls back to Sheet1.
            return s.Length == 0 ? "Sheet1" : s;
        }
    }
}
