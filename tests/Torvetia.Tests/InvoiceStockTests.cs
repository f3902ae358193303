/*
 * Builds an issued invoice from a migrated database and checks its two outputs. The first is the
 * PDF table and rendering; the second is the text slip printed on a Datecs device as a service
 * document. Issued puts the company details in settings, saves a client, inserts a two-line sale
 * and issues it, so both tests work from the same numbers. Those are bread at 12,00 plus two milks
 * at 3,00, 18,00 in all, with an optional discount on the milk line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Torvetia.Core.Models;
using Torvetia.Core.Pdf;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Fiscal.Datecs;
using Torvetia.Stubs.FiscalPrinter;
using Xunit;

namespace Torvetia.Tests;

/// <summary>The issued invoice as PDF and as the fiscal device's service slip.</summary>
public class InvoiceStockTests
{
    /// <summary>
    /// Makes the code-page encodings available to the device code used in the slip test.
    /// </summary>
    static InvoiceStockTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    // Фактура по продажба от два реда на клиент; фирмата е в настройките.
    private static IssuedInvoice Issued(int payMethod, long milkDiscount = 0)
    {
        var db = new Db();
        new MigrationRunner(db).Run();
        var settings = new SettingsRepository(db);
        // The invoice repository's own settings scope supplies the supplier name and EIK that the
        // PDF's supplier line shows.
        settings.Set(InvoiceRepository.Scope, "CompanyName", "Магазин ООД");
        settings.Set(InvoiceRepository.Scope, "CompanyEik", "123456789");
        var client = new Partner { Name = "Клиент ЕООД", Eik = "987654321" };
        // SavePartner gives the client the Id that the sale's PartnerId uses.
        new AdminRepository(db).SavePartner(client, 1);
        // The sale total is 1200 + 600 less the milk discount, which matches the two line totals.
        var sale = new Sale { SaleNo = 1, Status = 2, OperatorUserId = 1, PartnerId = client.Id, OpenedUtc = DateTime.UtcNow, ClosedUtc = DateTime.UtcNow, TotalCents = 1800 - milkDiscount, DiscountCents = milkDiscount };
        sale.Lines.Add(new SaleLine { ItemName = "Хляб бял", VatLetter = "Б", VatRatePercent = 20, UnitPriceMicro = 12_000_000, Qty = 1, TotalCents = 1200 });
        sale.Lines.Add(new SaleLine { ItemName = "Мляко прясно 3,6% в стъклена бутилка от 1 литър", VatLetter = "Б", VatRatePercent = 20, UnitPriceMicro = 3_000_000, Qty = 2, TotalCents = 600 - milkDiscount, DiscountCents = milkDiscount });
        var invoices = new InvoiceRepository(db);
        // Insert returns the stored sale, and Issue invoices it with the payment method and a
        // note. Get then reloads the invoice by its new Id.
        return invoices.Get(invoices.Issue(new SaleRepository(db).Insert(sale), payMethod, "Стоки по бон", 1).Id);
    }

    [Fact]
    public void InvoicePdfIsAValidDocumentWithTheLinesAndTotals()
    {
        using var root = new TempRoot();
        var inv = Issued(2);
        var t = InvoicePdf.Table(inv, true, new DateTime(2024, 5, 1, 10, 0, 0));
        // The first issued invoice number is padded to ten digits.
        Assert.Equal("ФАКТУРА № 0000000001", t.Title);
        Assert.Contains(t.SubLines, s => s.StartsWith("Доставчик: Магазин ООД, ЕИК 123456789"));
        Assert.Contains(t.SubLines, s => s == "Получател: Клиент ЕООД, ЕИК 987654321");
        // Column 1 holds the names and column 5 the amounts. The two items are followed by the tax
        // base and VAT rows: 18,00 gross at 20% splits into 15,00 base and 3,00 VAT.
        Assert.Equal(new[] { "Хляб бял", "Мляко прясно 3,6% в стъклена бутилка от 1 литър", "Данъчна основа", "ДДС" }, t.Rows.Select(r => r[1]));
        Assert.Equal(new[] { "12,00", "6,00", "15,00", "3,00" }, t.Rows.Select(r => r[5]));
        Assert.Equal("18,00", t.Totals[5]);
        Assert.Contains("Съставил", t.Footer);
        // The second argument decides whether the footer carries the "Съставил" line.
        Assert.DoesNotContain("Съставил", InvoicePdf.Table(inv, false, DateTime.Now).Footer);

        var pdf = InvoicePdf.Render(inv, true, DateTime.Now);
        // The bytes must begin with the PDF header and open in PdfSharp as one page titled with
        // the invoice number.
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
        var read = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.Equal((1, "ФАКТУРА № 0000000001"), (read.PageCount, read.Info.Title));
    }

    [Fact]
    public void InvoiceSlipIsPrintedAsAServiceDocumentWithinTheDeviceWidth()
    {
        using var root = new TempRoot();
        // Payment method 0 and a 100-cent discount on the milk make the total 17,00.
        var inv = Issued(0, 100);
        var printer = new FiscalPrinterStandIn(FiscalPrinterStandIn.Dialect.Datecs);
        using var dev = new DatecsFiscalDevice(printer, "1", 1, 1251, 1, null, DatecsVariant.FiscalPrinter);
        // The width is two less than the smaller of the device's free-text limit and its column
        // count, and every slip line must fit it.
        int width = Math.Min(dev.Capabilities.FreeTextMax, dev.Capabilities.Columns) - 2;
        var lines = InvoiceSlip.Text(inv, width, true);
        Assert.All(lines, l => Assert.True(l.Length <= width, l));
        Assert.Equal(new[] { "ФАКТУРА № 0000000001", "ОРИГИНАЛ" }, lines.Take(2));
        // The third argument chooses the second line: true gives the original mark, false the copy
        // mark.
        Assert.Equal("КОПИЕ", InvoiceSlip.Text(inv, width, false)[1]);

        dev.PrintServiceSlip(lines, null);
        var doc = dev.ReadKlenLastDocument();
        Assert.Equal(KlenDocument.Service, doc.DocType);
        // The journal's raw text begins with the slip lines, one per line.
        Assert.Equal(lines, doc.RawText.Split('\n').Take(lines.Count));
        int milk = lines.FindIndex(l => l.StartsWith("Мляко"));
        // The long milk name is wrapped onto two lines, and rejoining them with a space gives it
        // back.
        Assert.Equal("Мляко прясно 3,6% в стъклена бутилка от 1 литър", lines[milk] + " " + lines[milk + 1]);
        // The quantity line shows 2 x 3,00 with the line amount 6,00 at the right.
        Assert.Matches("^2 x 3,00 +6,00$", lines.Single(l => l.StartsWith("2 x")));
        // the discounted line shows its amount before the discount, so the lines add up to the total
        Assert.Matches("^отстъпка +-1,00$", lines[milk + 3]);
        // 12,00 + 6,00 - 1,00 = 17,00.
        Assert.Matches("^ОБЩО +17,00$", lines.Single(l => l.StartsWith("ОБЩО")));
    }
}
