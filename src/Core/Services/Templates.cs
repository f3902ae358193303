/*
 * Loads HTML templates and fills {{field}} placeholders. Load returns the copy in the data folder
 * when it exists and falls back to the program's copy. Render first expands a single repeated row
 * block, then fills the document-level fields. Tpl holds the placeholder names and DocTemplates
 * holds the template file names.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Torvetia.Core.Services
{
    /// <summary>Къде е шаблонът: отчетите (reports) или документите (documents).</summary>
    public enum TemplateKind
    {
        Report,
        /// <summary>
        /// Load checks only for Report; any other value reads from the documents folders.
        /// </summary>
        Document,
    }

    /// <summary>Имената на файловете на шаблоните за складски документи.</summary>
    public static class DocTemplates
    {
        public const string Receipt = "receipt.html";
        public const string Inventory = "inventory.html";
    }

    /// <summary>Полетата на шаблоните за документи: в шаблона се пишат като {{Име}}.</summary>
    public static class Tpl
    {
        public const string DateFormat = "dd.MM.yyyy HH:mm";
        /// <summary>Редовете на документа: {{#rows}}…{{/rows}} се повтаря за всеки ред.</summary>
        public const string DocRowsMarker = "rows";

        public const string DocNo = "DocNo";
        /// <summary>
        /// The constant name differs from its text: templates use {{Date}}.
        /// </summary>
        public const string Local = "Date";
        public const string Firm = "Firm";
        public const string User = "User";
        public const string Note = "Note";
        public const string Partner = "Partner";
        public const string ExtDoc = "ExtDoc";
        public const string Cur = "Cur";
        public const string Now = "Now";
        public const string Total = "Total";
        /// <summary>
        /// Templates write {{Paid}}, {{Due}} and {{Signed}} for these three constants.
        /// </summary>
        public const string PaidAmt = "Paid";
        public const string DueAmt = "Due";
        public const string SignedAmt = "Signed";
        public const string LinesCount = "LinesCount";
        public const string WithDiff = "WithDiff";

        /// <summary>
        /// Row fields, filled inside the rows block with each row's own values.
        /// </summary>
        public const string RowN = "N";
        public const string Code = "Code";
        public const string Name = "Name";
        public const string Qty = "Qty";
        public const string Unit = "Unit";
        public const string Price = "Price";
        public const string Sum = "Sum";
        public const string LineNote = "LineNote";
        public const string Before = "Before";
        public const string Counted = "Counted";
        public const string Diff = "Diff";
    }

    /// <summary>HTML шаблоните: първо копието в папката с данни (клиентът може да го промени), после това на програмата.</summary>
    public static class TemplateResolver
    {
        public static string Load(TemplateKind kind, string name)
        {
            var own = Path.Combine(kind == TemplateKind.Report ? AppPaths.ReportsDir : AppPaths.DocumentsDir, name);
            if (File.Exists(own)) return File.ReadAllText(own, Encoding.UTF8);
            var shipped = Path.Combine(kind == TemplateKind.Report ? AppPaths.TemplatesReportsDir : AppPaths.TemplatesDocumentsDir, name);
            if (File.Exists(shipped)) return File.ReadAllText(shipped, Encoding.UTF8);
            // When neither copy exists, the error reports the data-folder path.
            throw new FileNotFoundException("Няма шаблон " + name, own);
        }

        /// <summary>Попълва {{поле}} със стойностите (HTML-екранирани); частта {{#маркер}}…{{/маркер}} се повтаря
        /// за всеки от <paramref name="rows"/> с неговите полета.</summary>
        public static string Render(string template, IDictionary<string, string> data, string rowsMarker, IEnumerable<IDictionary<string, string>> rows)
        {
            var html = template ?? "";
            string open = "{{#" + rowsMarker + "}}", close = "{{/" + rowsMarker + "}}";
            // Only the first opening marker and the first closing marker after it count. When
            // either is missing, nothing repeats and the markers stay in the text.
            int a = html.IndexOf(open), b = a < 0 ? -1 : html.IndexOf(close, a);
            if (b >= 0)
            {
                var row = html.Substring(a + open.Length, b - a - open.Length);
                var sb = new StringBuilder();
                // Null rows remove the block entirely.
                foreach (var r in rows ?? new List<IDictionary<string, string>>()) sb.Append(Fill(row, r));
                html = html.Substring(0, a) + sb + html.Substring(b + close.Length);
            }
            // Document fields are filled after the rows, so a row placeholder that a row left
            // unfilled can still take the document value of the same name.
            return Fill(html, data);
        }

        private static string Fill(string text, IDictionary<string, string> values)
        {
            if (values == null) return text;
            var sb = new StringBuilder(text);
            // Replaces every occurrence of the placeholder. Placeholders with no matching key stay
            // as they are, and null values become empty.
            foreach (var kv in values) sb.Replace("{{" + kv.Key + "}}", WebUtility.HtmlEncode(kv.Value ?? ""));
            return sb.ToString();
        }
    }
}
