/*
 * Wraps a raw DataTable of report results, derives display metadata for each column from its data
 * type and header text, and renders the same visible columns as CSV, XLSX, PDF, a WPF FlowDocument
 * or narrow receipt lines. The constructor renames the table's columns to positional keys c0, c1
 * and so on, and every later cell lookup uses those keys, while the original names survive only as
 * headers. Each exporter takes the rows to output as a parameter, builds its cells from the
 * visible columns, and adds a totals row when HasTotals holds. Columns whose header begins with
 * "@" stay in the table but are left out of every export.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Torvetia.Core.Office;
using Torvetia.Core.Pdf;

namespace Torvetia.Reports
{
    /// <summary>
    /// Вид отчёта: шапка, число и итоги — выбираются по СОДЕРЖИМОМУ таблицы, а не по имени.
    /// </summary>
    public sealed class ReportResult
    {
        /// <summary>
        /// A numeric column whose header exactly equals one of these never gets a total; the
        /// comparison is a whole-header match, not a substring match.
        /// </summary>
        private static readonly string[] NoTotals = { "#", "Код", "Кол-во", "Всего в дне", "Выручка, £" };
        /// <summary>
        /// If a header contains any of these substrings, a fractional column is treated as money
        /// and shown with two decimals instead of three.
        /// </summary>
        private static readonly string[] Currencies = { "£", "€", "zł", "Kč", "Sk", "Ft", "HUF" };

        public string Title { get; set; }
        public string PeriodText { get; set; }
        public string FilterText { get; set; }
        public DataTable Table { get; private set; }
        public List<ReportColumn> Columns { get; private set; }
        public DateTime MadeAt { get; private set; }

        /// <summary>
        /// Columns gets one entry per table column, in the same order, so entry i describes table
        /// column i.
        /// </summary>
        public ReportResult(DataTable raw, string title)
        {
            Title = title;
            MadeAt = DateTime.Now;
            Columns = new List<ReportColumn>();
            Table = raw;
            for (int i = 0; i < raw.Columns.Count; i++)
            {
                var source = raw.Columns[i];
                string header = source.ColumnName;
                // Only these five CLR types count as numeric; any other type, such as string or
                // DateTime, is rendered as text and gets a null Format.
                bool numeric = source.DataType == typeof(double) || source.DataType == typeof(long)
                    || source.DataType == typeof(int) || source.DataType == typeof(decimal)
                    || source.DataType == typeof(float);
                bool currency = Currencies.Any(header.Contains);
                Columns.Add(new ReportColumn
                {
                    Key = "c" + i.ToString(CultureInfo.InvariantCulture),
                    Header = header,
                    Numeric = numeric,
                    Hidden = header.StartsWith("@", StringComparison.Ordinal),
                    Summable = numeric && !NoTotals.Contains(header) && !header.StartsWith("@", StringComparison.Ordinal),
                    Format = !numeric ? null
                        : (source.DataType == typeof(double) || source.DataType == typeof(decimal) || source.DataType == typeof(float))
                            ? (currency ? "N2" : "N3") : "N0"
                });
                // The rename runs after the header has been captured, and it changes the caller's
                // DataTable itself because Table holds the same reference; from here on, Key is
                // the only name that indexes a row's cells.
                source.ColumnName = "c" + i.ToString(CultureInfo.InvariantCulture);   // имя без запятых и кавычек
            }
        }

        public IEnumerable<ReportColumn> Visible { get { return Columns.Where(c => !c.Hidden); } }

        public string Text(DataRow r, ReportColumn c)
        {
            // A null or DBNull cell yields an empty string; numeric values are converted to double
            // and formatted with the invariant culture, so 1234.5 in an N2 column prints as
            // "1,234.50".
            object v = r[c.Key];
            if (v == null || v is DBNull) return "";
            if (c.Numeric && c.Format != null)
                return Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString(c.Format, CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Итог считаем тем же способом, что и колонку.
        /// </summary>
        public string Total(ReportColumn c)
        {
            return Total(c, Table.Rows.Cast<DataRow>());
        }

        private string Total(ReportColumn c, IEnumerable<DataRow> rows)
        {
            // A non-summable column returns an empty string, which TotalsRow replaces with the
            // label when it is the first cell.
            if (!c.Summable) return "";
            double s = 0;
            foreach (DataRow r in rows)
                if (!(r[c.Key] is DBNull)) s += Convert.ToDouble(r[c.Key], CultureInfo.InvariantCulture);
            // Total(c) sums every row of Table; the exporters pass the rows they actually show,
            // so a filtered or truncated export totals only those rows.
            return s.ToString(c.Format ?? "N3", CultureInfo.InvariantCulture);
        }

        /// <summary>Итоговую строку есть смысл выводить, только когда посчиталась хотя бы одна колонка.</summary>
        public bool HasTotals
        {
            // Totals are shown only when at least one column is summable and no column is headed
            // exactly "Товар"; the second check turns totals off even if summable columns exist.
            get { return Columns.Any(c => c.Summable) && !Columns.Any(c => c.Header == "Товар"); }
        }

        /// <summary>
        /// Значения итоговой строки — в том же порядке, что и колонки; пустой верхний угол
        /// заменяется на «Итого».
        /// </summary>
        public string[] TotalsRow()
        {
            return TotalsRow(Table.Rows.Cast<DataRow>());
        }

        private string[] TotalsRow(IEnumerable<DataRow> rows)
        {
            // There is one entry per visible column, in Visible order, so the totals line up with
            // the headers and data cells.
            var totals = Visible.ToList().Select(c => Total(c, rows)).ToArray();
            // For example, if the first visible column is text, its empty total becomes the
            // AppTotal label; if the first column is summable, its number stays and no label is
            // added.
            if (totals.Length > 0 && string.IsNullOrEmpty(totals[0])) totals[0] = Strings.AppTotal;
            return totals;
        }

        /// <summary>То, что увидел пользователь: столько и уходит в выгрузку.</summary>
        public string Csv(IEnumerable<DataRow> rows)
        {
            var cols = Visible.ToList();
            var sb = new StringBuilder();
            // The first line holds the headers and each following line holds one row, with fields
            // separated by ';'.
            sb.AppendLine(string.Join(";", cols.Select(c => Csv(c.Header))));
            foreach (var r in rows)
                sb.AppendLine(string.Join(";", cols.Select(c => Csv(Text(r, c)))));
            return sb.ToString();
        }

        private static string Csv(string v)
        {
            if (v == null) return "";
            // A field is quoted only if it contains ';', a quote, CR or LF, and inner quotes are
            // doubled, so a"b;c becomes "a""b;c".
            return v.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0 ? v
                : "\"" + v.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Excel и PDF строятся из тех же колонок, что и экран.
        /// </summary>
        public byte[] Xlsx(IEnumerable<DataRow> rows)
        {
            var cols = Visible.ToList();
            var sheet = new XlsxSheet
            {
                Name = Title,
                Title = Title,
                Headers = cols.Select(c => c.Header).ToArray(),
                NumberFormats = cols.Select(c => c.Numeric ? (c.Format ?? "N3") : null).ToArray()
            };
            sheet.SubLines.Add(Strings.ReportResultString1 + PeriodText);
            if (!string.IsNullOrEmpty(FilterText)) sheet.SubLines.Add(Strings.ReportResultString9 + FilterText);
            sheet.SubLines.Add(Strings.ReportResultString5 + MadeAt.ToString("g", CultureInfo.InvariantCulture));
            // The spreadsheet receives the raw cell values rather than the Text strings, so
            // numbers stay numeric and the NumberFormats apply to them; DBNull becomes null.
            foreach (var r in rows) sheet.Rows.Add(cols.Select(c => r[c.Key] is DBNull ? null : r[c.Key]).ToArray());
            if (HasTotals)
            {
                // The XLSX totals are computed here rather than through Total: each summable
                // column is summed as double, with DBNull counted as 0, rounded to 6 decimals and
                // kept as a number so it can take the column's format.
                var totals = cols.Select(c => c.Summable ? (object)Math.Round(rows
                    .Sum(row => row[c.Key] is DBNull ? 0 : Convert.ToDouble(row[c.Key], CultureInfo.InvariantCulture)), 6) : null).ToArray();
                // The label goes into the first cell only if that column produced no number.
                if (totals.Length > 0 && totals[0] == null) totals[0] = Strings.AppTotal;
                sheet.Totals = totals;
            }
            return XlsxWriter.Write(sheet);
        }

        public byte[] Pdf(IEnumerable<DataRow> rows, string footer)
        {
            var cols = Visible.ToList();
            var table = new PdfTable
            {
                Title = Title,
                Headers = cols.Select(c => c.Header).ToArray(),
                Numeric = cols.Select(c => c.Numeric).ToArray(),
                Footer = footer
            };
            table.SubLines.Add(Strings.ReportResultString1 + PeriodText);
            if (!string.IsNullOrEmpty(FilterText)) table.SubLines.Add(Strings.ReportResultString9 + FilterText);
            table.SubLines.Add(Strings.ReportResultString5 + MadeAt.ToString("g", CultureInfo.InvariantCulture));
            // The PDF gets the same formatted strings that Text produces, so numbers look the same
            // as in the CSV.
            foreach (var r in rows) table.Rows.Add(cols.Select(c => Text(r, c)).ToArray());
            if (HasTotals) table.Totals = TotalsRow(rows);
            return PdfTableReport.Render(table);
        }

        /// <summary>
        /// Flow-документ для диалога печати.
        /// </summary>
        public FlowDocument Flow(IEnumerable<DataRow> rows, bool landscape)
        {
            var cols = Visible.ToList();
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                PagePadding = new Thickness(40),
                PageWidth = landscape ? 1122 : 794,
                PageHeight = landscape ? 794 : 1122,
                ColumnWidth = double.PositiveInfinity
            };
            doc.Blocks.Add(new Paragraph(new Run(Title)) { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            string meta = Strings.ReportResultString1 + PeriodText + (string.IsNullOrEmpty(FilterText) ? ""
                : Strings.ReportResultString10 + FilterText) + Strings.ReportResultString11 + MadeAt.ToString("g", CultureInfo.InvariantCulture);
            doc.Blocks.Add(new Paragraph(new Run(meta)) { FontSize = 10, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 10) });

            var table = new Table { CellSpacing = 0 };
            foreach (var c in cols) table.Columns.Add(new TableColumn());
            var body = new TableRowGroup();
            table.RowGroups.Add(body);
            // The header row is bold on a gray background, one row follows per data row, and a
            // bold totals row without fill comes last.
            body.Rows.Add(TableRowOf(cols.Select(c => c.Header), cols, true, Brushes.Gainsboro));
            foreach (var r in rows) body.Rows.Add(TableRowOf(cols.Select(c => Text(r, c)), cols, false, null));
            if (HasTotals) body.Rows.Add(TableRowOf(TotalsRow(rows), cols, true, null));
            doc.Blocks.Add(table);
            return doc;
        }

        /// <summary>
        /// Values are matched to cols by position, so the caller must supply no more values than
        /// there are columns.
        /// </summary>
        private static TableRow TableRowOf(IEnumerable<string> values, List<ReportColumn> cols, bool bold, Brush fill)
        {
            var row = new TableRow();
            if (fill != null) row.Background = fill;
            int i = 0;
            foreach (var v in values)
            {
                var p = new Paragraph(new Run(v ?? "")) { Margin = new Thickness(3, 1, 3, 1) };
                if (bold) p.FontWeight = FontWeights.Bold;
                // Numeric columns are right-aligned in every row, including the header and totals
                // rows.
                p.TextAlignment = cols[i].Numeric ? TextAlignment.Right : TextAlignment.Left;
                row.Cells.Add(new TableCell(p) { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 0.5) });
                i++;
            }
            return row;
        }

        /// <summary>Строки чека: узкий принтер — колонки заменяются «имя: значение».</summary>
        public List<string> ReceiptLines(IEnumerable<DataRow> rows, int width, int maxRows)
        {
            // Any width below 16 falls back to 32 characters.
            if (width < 16) width = 32;
            var cols = Visible.ToList();
            var main = cols.Where(c => !c.Numeric).ToList();
            var numeric = cols.Where(c => c.Numeric).ToList();
            var lines = new List<string>();
            foreach (var part in Wrap(Title, width)) lines.Add(part);
            foreach (var part in Wrap(PeriodText, width)) lines.Add(part);
            if (!string.IsNullOrEmpty(FilterText)) foreach (var part in Wrap(FilterText, width)) lines.Add(part);
            lines.Add(new string('-', width));
            int n = 0;
            var shown = new List<DataRow>();
            foreach (var r in rows)
            {
                // With maxRows 3 and 5 rows, rows 1 to 3 are printed, then on the 4th row the
                // marker line is added and the loop stops; the marker appears only when more rows
                // exist than are printed.
                if (n++ >= maxRows) { lines.Add(Strings.ReportResultString12); break; }
                shown.Add(r);
                // The non-numeric cells are joined with spaces into one heading line, with empty
                // values dropped, and the line is clipped to the width.
                string head = string.Join(" ", main.Select(c => Text(r, c)).Where(v => v.Length > 0));
                if (head.Length > 0) lines.Add(Clip(head, width));
                // Each numeric column gets its own line, with the prefixed header on the left and
                // the value on the right.
                foreach (var c in numeric) lines.Add(Line(Strings.ReportResultString13 + c.Header, Text(r, c), width));
            }
            if (HasTotals)
            {
                lines.Add(new string('=', width));
                // The totals are summed over shown only, so they match the rows actually printed.
                foreach (var c in cols.Where(c => c.Summable))
                    lines.Add(Line(Strings.ReportResultString14 + c.Header, Total(c, shown), width));
            }
            lines.Add(MadeAt.ToString("g", CultureInfo.InvariantCulture));
            return lines;
        }

        private static string Line(string left, string right, int width)
        {
            right = right ?? "";
            // With width 32 and a right value of 8 characters, space is 23, so the left text is
            // clipped to 23 and padding fills the line to exactly 32.
            int space = width - right.Length - 1;
            // If the value alone takes up 31 or more characters, the label is dropped and only the
            // clipped value is returned.
            if (space < 1) return Clip(right, width);           // длинное значение — без выравнивания
            left = Clip(left, space);
            return left + new string(' ', width - left.Length - right.Length) + right;
        }

        private static string Clip(string s, int width)
        {
            // A 40-character string at width 32 keeps its first 31 characters and gets the
            // ReportResultString15 suffix appended.
            return s.Length > width ? s.Substring(0, Math.Max(0, width - 1)) + Strings.ReportResultString15 : s;
        }

        private static IEnumerable<string> Wrap(string text, int width)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            var sb = new StringBuilder();
            foreach (string word in text.Split(' '))
            {
                // With width 10, "aa bbbb cccc" gives "aa bbbb" and then "cccc", because 7+1+4
                // exceeds 10; a single word longer than the width is clipped rather than split.
                if (sb.Length > 0 && sb.Length + 1 + word.Length > width) { yield return Clip(sb.ToString(), width); sb.Clear(); }
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(word);
            }
            if (sb.Length > 0) yield return Clip(sb.ToString(), width);
        }
    }
}
