/*
 * Exercises the printing and export helpers. These are PrintDocuments task matching and layout,
 * ESC/POS rendering of labels, HTML document templates, report export to CSV, XLSX and PDF, and
 * EmailService against a local SMTP server. Order supplies the two-line sale for the matching and
 * layout test, and Below supplies the group tree that Match uses to expand a group into its
 * subgroups. The template and mail tests work inside a TempRoot; the others need no files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Printing;
using Torvetia.Data;
using Torvetia.Devices;
using Torvetia.Reports;
using Torvetia.Services;
using Torvetia.Stubs;
using Xunit;

namespace Torvetia.Tests;

public class PrintingTests
{
    private static Db NewDb()
    {
        var db = new Db();
        new MigrationRunner(db).Run();
        return db;
    }

    /// <summary>
    /// Compares the needle at each offset and returns the first index where it occurs, or -1 if it
    /// never does.
    /// </summary>
    private static int Find(byte[] hay, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= hay.Length; i++)
            if (hay.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return -1;
    }

    // Drinks (5) has a subgroup, Beer (7); Salads (9) is apart.
    private static IEnumerable<int> Below(int g) => g == 5 ? new[] { 5, 7 } : new[] { g };

    /// <summary>
    /// Beer is 2 x 3.00 = 600 cents and salad 850, for 1450 in all. The beer carries a barcode for
    /// the label check and the salad a note for the kitchen documents.
    /// </summary>
    private static PrintSale Order() => new PrintSale
    {
        SaleNo = 12, Time = new DateTime(2024, 5, 1, 12, 30, 0), Operator = "Ива", Place = "Маса 4",
        Lines =
        {
            new PrintSaleLine { ItemId = 1, GroupId = 7, Name = "Бира", Qty = 2, UnitPriceMicro = 3_000_000, TotalCents = 600, Barcode = "3800000000010" },
            new PrintSaleLine { ItemId = 2, GroupId = 9, Name = "Шопска салата", Qty = 1, UnitPriceMicro = 8_500_000, TotalCents = 850, Note = "без лук" },
        },
    };

    [Fact]
    public void TaskRows_ExcludeAndItems_AndTheDocumentKinds()
    {
        var order = Order();
        // With no task rows, every line matches.
        var all = PrintDocuments.Match(order, new List<PrintTaskRow>(), Below);
        Assert.Equal(2, all.Count);
        // Excluding group 5 also drops the beer, since Below lists group 7 under 5.
        Assert.Equal("Шопска салата", Assert.Single(PrintDocuments.Match(order, new List<PrintTaskRow> { new() { Id = 5, Exclude = true } }, Below)).Name);
        // A row with IsItem selects by item id instead of group id.
        Assert.Equal("Бира", Assert.Single(PrintDocuments.Match(order, new List<PrintTaskRow> { new() { IsItem = true, Id = 1 } }, Below)).Name);
        // Group 9 is included but item 2 in it is excluded. The exclusion wins, so nothing
        // matches.
        Assert.Empty(PrintDocuments.Match(order, new List<PrintTaskRow> { new() { Id = 9 }, new() { IsItem = true, Id = 2, Exclude = true } }, Below));

        // At 32 columns the quantity line is indented two spaces, with the amount right-aligned to
        // the last column. The total is 600 + 850 = 1450.
        var receipt = PrintDocuments.Build(new PrintTaskDef { Name = "Сметка" }, order, all, 32).Select(l => l.Text).ToList();
        Assert.Contains("  2 x 3,00                  6,00", receipt);
        Assert.Contains(receipt, t => t.StartsWith("ОБЩО") && t.EndsWith(Fmt.Money(1450)));
        // Build returns null when there are no lines to print.
        Assert.Null(PrintDocuments.Build(new PrintTaskDef(), order, new List<PrintSaleLine>(), 32));

        // The cancellation lists only the salad. Its first line is the cancel header, and the note
        // appears indented after "!".
        var cancel = PrintDocuments.Cancel(new PrintTaskDef { Name = "Кухня", Document = (int)PrintDocumentKind.KitchenDish }, order, all.Skip(1).ToList(), 32, "грешка");
        Assert.Equal("ОТМЕНЕНО", cancel[0].Text);
        Assert.Contains(cancel, l => l.Text == "   ! без лук");

        var labels = PrintDocuments.Build(new PrintTaskDef { Document = (int)PrintDocumentKind.Label }, order, all, 32);
        // A label is cut after each of the two lines.
        Assert.Equal(2, labels.Count(l => l.CutAfter));
        var bytes = EscPosRender.Render(labels.Select(l => new EscPosLine { Text = l.Text, Barcode = l.Barcode, CutAfter = l.CutAfter }).ToList(), null, null, false);
        // the EAN-13 goes out as GS k 67 with its 12 digits; the printer adds the check digit
        Assert.True(Find(bytes, new byte[] { 0x1D, 0x6B, 67, 12 }.Concat(Encoding.ASCII.GetBytes("380000000001")).ToArray()) > 0);
    }

    [Fact]
    public void ShippedDocumentTemplateIsSeededAndFilled_AndTheClientsCopyWins()
    {
        using var root = new TempRoot();
        AppPaths.EnsureDataFolders();
        // The partner value holds quotes and an ampersand, so HTML escaping can be checked.
        var data = new Dictionary<string, string> { [Tpl.DocNo] = "42", [Tpl.Partner] = "Ет \"Слънце\" & син", [Tpl.Total] = "12.00" };
        var rows = new List<IDictionary<string, string>>
        {
            new Dictionary<string, string> { [Tpl.RowN] = "1", [Tpl.Name] = "Хляб" },
            new Dictionary<string, string> { [Tpl.RowN] = "2", [Tpl.Name] = "Мляко" },
        };
        // Render fills the placeholders from data and repeats the rows section once for each row
        // dictionary, in order.
        var html = TemplateResolver.Render(TemplateResolver.Load(TemplateKind.Document, DocTemplates.Receipt), data, Tpl.DocRowsMarker, rows);
        Assert.Contains("Документ № 42", html);
        Assert.Contains("Ет &quot;Слънце&quot; &amp; син", html);
        Assert.True(html.IndexOf("<td>Хляб</td>") < html.IndexOf("<td>Мляко</td>"));
        Assert.DoesNotContain("{{#rows}}", html);

        // A file of the same name in DocumentsDir is loaded in place of the shipped template.
        File.WriteAllText(Path.Combine(AppPaths.DocumentsDir, DocTemplates.Receipt), "<p>{{DocNo}}</p><ul>{{#rows}}<li>{{Name}}</li>{{/rows}}</ul>");
        Assert.Equal("<p>42</p><ul><li>Хляб</li><li>Мляко</li></ul>",
            TemplateResolver.Render(TemplateResolver.Load(TemplateKind.Document, DocTemplates.Receipt), data, Tpl.DocRowsMarker, rows));
    }

    [Fact]
    public void ReportExportsToCsvXlsxAndPdf()
    {
        var t = new DataTable();
        t.Columns.Add("Артикул", typeof(string));
        t.Columns.Add("Кол-во", typeof(double));
        t.Columns.Add("Сума, €", typeof(double));
        t.Rows.Add("Хляб; бял", 2.0, 3.4);
        t.Rows.Add("Мляко", 1.5, 2.25);
        var r = new ReportResult(t, "Продажби по артикул") { PeriodText = "01.05.2024" };
        var rows = t.Rows.Cast<DataRow>().ToList();

        // Cells are separated by ';', and a value containing ';' is quoted. 2.0 is written as
        // 2.000 in the quantity column and 3.4 as 3.40 in the sum column, and lines end with
        // Environment.NewLine.
        Assert.Equal("Артикул;Кол-во;Сума, €\r\n\"Хляб; бял\";2.000;3.40\r\nМляко;1.500;2.25\r\n".Replace("\r\n", Environment.NewLine), r.Csv(rows));

        // The XLSX is a zip archive. Its sheet must hold the title, headers and values, and a
        // totals row where 3.40 + 2.25 = 5.65.
        using (var zip = new ZipArchive(new MemoryStream(r.Xlsx(rows))))
        {
            Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
            var sheet = new StreamReader(zip.Entries.Single(e => e.FullName.StartsWith("xl/worksheets/")).Open()).ReadToEnd();
            foreach (var cell in new[] { "Продажби по артикул", "Сума, €", "Хляб; бял", ">2.25<", ">5.65<", "Общо" })
                Assert.Contains(cell, sheet);
        }

        // Pdf takes the rows and a caption, and this table fits on one page.
        var pdf = r.Pdf(rows, "Каса 1");
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
        Assert.Equal(1, PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import).PageCount);

        // A receipt cut off after the first row totals the row it shows.
        Assert.EndsWith(" 3.40", r.ReceiptLines(rows, 32, 1).Single(l => l.StartsWith("Общо Сума")));
    }

    [Fact]
    public void EmailIsDeliveredWithItsAttachmentToTheConfiguredServer()
    {
        using var root = new TempRoot();
        using var smtp = new SmtpStandIn();
        // Settings over a fresh database leave mail unconfigured.
        var settings = new SettingsRepository(NewDb());
        var mail = new EmailService(settings);
        Assert.False(mail.IsConfigured);
        // Sending before a server is configured throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => mail.SendAs("Магазин", "a@b.bg", "x", "y"));
        // Points mail at the local SMTP server's host and port with SSL off and a sender address.
        settings.Set(MailConfig.Section, MailConfig.HostKey, "127.0.0.1");
        settings.Set(MailConfig.Section, MailConfig.PortKey, smtp.Port.ToString());
        settings.Set(MailConfig.Section, MailConfig.SslKey, "0");
        settings.Set(MailConfig.Section, MailConfig.FromKey, "shop@example.bg");
        var file = Path.Combine(root.Dir, "faktura-7.pdf");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3, 250 });

        // A recipient list made only of separators and spaces also throws.
        Assert.Throws<InvalidOperationException>(() => mail.SendAs("Магазин", " ; ", "x", "y"));
        // Recipients are split on ';' and trimmed. The file goes as an attachment, and the last
        // argument is an extra address that appears in the message.
        mail.SendAs("Магазин", "a@b.bg; c@d.bg", "Фактура 7", "Здравейте", file, "office@example.bg");

        var m = Assert.Single(smtp.Messages);
        Assert.Equal("shop@example.bg", m.From);
        Assert.Equal(new[] { "a@b.bg", "c@d.bg" }, m.To);
        // The attachment's file name and base64 content must both appear in the message data.
        Assert.Contains("faktura-7.pdf", m.Data);
        Assert.Contains(Convert.ToBase64String(new byte[] { 1, 2, 3, 250 }), m.Data);
        Assert.Contains("office@example.bg", m.Data);
    }
}
