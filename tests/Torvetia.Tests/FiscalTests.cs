/*
 * Runs the same fiscal scenarios against every driver kind that Device builds. Each driver sits
 * over a FiscalPrinterStandIn speaking the matching dialect, and DemoFiscalDevice is also tested,
 * with no printer object. Each test reads ReadTotals first and asserts only differences from it,
 * so every driver is held to the same cash, VAT-group and report-count changes whatever state it
 * starts in. The receipt test also checks what the printer recorded and what the journal (KLEN)
 * returns, then stornoes the sale. The other tests cover service cash, X and Z reports and refused
 * commands.
 */
using System;
using System.Linq;
using System.Text;
using Torvetia.Core.Models;
using Torvetia.Fiscal;
using Torvetia.Fiscal.Daisy;
using Torvetia.Fiscal.Datecs;
using Torvetia.Fiscal.Tremol;
using Torvetia.Stubs.FiscalPrinter;
using Xunit;

namespace Torvetia.Tests;

/// <summary>Each driver, built as FiscalFactory builds it, on the fiscal printer stand-in; and the demo device.</summary>
public class FiscalTests
{
    private const string Unp = "DT000001-0001-0000001";

    /// <summary>
    /// Registers the code-page encodings with .NET, so that encodings outside the default set are
    /// available to the code under test.
    /// </summary>
    static FiscalTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static IFiscalDevice Device(string kind, out FiscalPrinterStandIn printer)
    {
        // XFP and ZFP get their own dialects. Every other kind falls through to the Datecs
        // dialect, though DEMO gets no printer at all.
        var dialect = kind == "XFP" ? FiscalPrinterStandIn.Dialect.DatecsX
            : kind == "ZFP" ? FiscalPrinterStandIn.Dialect.Tremol : FiscalPrinterStandIn.Dialect.Datecs;
        // printer stays null for DEMO, which is what the receipt test checks before reading
        // printed lines.
        printer = kind == "DEMO" ? null : new FiscalPrinterStandIn(dialect);
        switch (kind)
        {
            case "DEMO": return new DemoFiscalDevice();
            case "DP": return new DatecsFiscalDevice(printer, "1", 1, 1251, 1, null, DatecsVariant.CashRegister);
            case "FP": return new DatecsFiscalDevice(printer, "1", 1, 1251, 1, null, DatecsVariant.FiscalPrinter);
            case "XFP": return new DatecsXFiscalDevice(printer, "0000", 1, 1, null);
            case "ZFP": return new TremolZfpFiscalDevice(printer, "0", 1, null, "0000");
            // Any other kind, here "Daisy", becomes a DaisyFiscalDevice.
            default: return new DaisyFiscalDevice(printer, "1", 1, null, '2', 'C');
        }
    }

    [Theory]
    [InlineData("DP"), InlineData("FP"), InlineData("XFP"), InlineData("ZFP"), InlineData("Daisy"), InlineData("DEMO")]
    public void Receipt_reaches_the_device_is_read_back_from_the_journal_and_is_stornoed(string kind)
    {
        using var dev = Device(kind, out var printer);
        // Totals are read first, so the closing assertions measure only this receipt and its
        // storno.
        var before = dev.ReadTotals();

        dev.OpenReceipt(FiscalReceiptType.Sale, null, Unp);
        // Unit prices are in millionths: 1_200_000 is 1.20. The last argument on the milk line
        // shows up on the printer as a 0.50 discount.
        dev.AddSaleLine("ХЛЯБ", 'Б', 1_200_000, 2m);
        dev.AddSaleLine("МЛЯКО", 'Г', 2_500_000, 1m, 50);
        // 2 x 1.20 + 2.50 - 0.50 = 4.40, which is 440 cents.
        Assert.Equal(440, dev.ReadSubtotal().TotalCents);
        // 500 is paid against 440. Later the drawer rises by 440 minus the 120 refund, so the 60
        // over is not counted as drawer cash.
        dev.Payment(PaymentKind.Cash, 500);
        var sale = dev.CloseReceipt();
        if (printer != null)
        {
            // Each sold line gives name, VAT letter, unit price, quantity to three places and any
            // discount.
            Assert.Equal(new[] { "ХЛЯБ Б 1.20 x 2.000", "МЛЯКО Г 2.50 x 1.000 -0.50" }, printer.Sold);
            Assert.Equal(new[] { "cash 5.00" }, printer.Paid);
        }

        var doc = dev.ReadKlenLastDocument();
        // The journal copy must carry the receipt number, the receipt document type, the UNP and
        // the device's own fiscal memory number.
        Assert.Equal((sale.ReceiptNo, KlenDocument.Receipt, Unp, dev.GetInfo().FiscalMemoryNumber), (doc.ReceiptNo, doc.DocType, doc.Unp, doc.FiscalMemoryNo));
        // Journal lines keep the unit price in cents before discount: 250 for the milk, not 200.
        Assert.Equal(new[] { ("ХЛЯБ", 'Б', 2m, 120L), ("МЛЯКО", 'Г', 1m, 250L) }, doc.Lines.Select(l => (l.Name, l.VatLetter, l.Qty, l.UnitPriceCents)));

        // The storno points at the original through its number, time, fiscal memory and UNP taken
        // from the journal, and carries a new UNP of its own.
        dev.OpenStornoReceipt(FiscalReceiptType.Sale, null, new StornoDocument
        {
            Type = StornoType.Refund, OrigDocNo = sale.ReceiptNo, OrigDateTime = doc.Time,
            OrigFiscalMemoryNo = doc.FiscalMemoryNo, OrigUnp = Unp, NewUnp = "DT000001-0001-0000002",
        });
        dev.AddSaleLine("ХЛЯБ", 'Б', 1_200_000, 1m);
        dev.Payment(PaymentKind.Cash, 120);
        var storno = dev.CloseReceipt();
        Assert.Equal(KlenDocument.Storno, dev.ReadKlenDocument(storno.ReceiptNo).DocType);

        var after = dev.ReadTotals();
        // The 440 sale minus the 120 refund leaves 320 more in the drawer.
        Assert.Equal(before.CashInDrawerCents + 320, after.CashInDrawerCents);
        // Index 1 is group Б: 240 sold minus 120 refunded gives 120.
        Assert.Equal(before.VatGroupTotalsCents[1] + 120, after.VatGroupTotalsCents[1]);
        // Index 3 is group Г: 250 less the 50 discount gives 200.
        Assert.Equal(before.VatGroupTotalsCents[3] + 200, after.VatGroupTotalsCents[3]);
    }

    [Theory]
    [InlineData("DP"), InlineData("XFP"), InlineData("ZFP"), InlineData("Daisy"), InlineData("DEMO")]
    public void Cash_in_and_out_and_the_X_and_Z_reports_move_the_device_totals(string kind)
    {
        using var dev = Device(kind, out _);
        var before = dev.ReadTotals();
        // 1000 in and 300 out leave 700 more in the drawer. The card payment below adds nothing to
        // the drawer but adds 240 to group Б.
        dev.ServiceCashIn(1000);
        dev.ServiceCashOut(300);
        // Cash movements are journalled as service documents.
        Assert.Equal(KlenDocument.Service, dev.ReadKlenLastDocument().DocType);
        dev.OpenReceipt(FiscalReceiptType.Sale, null, Unp);
        dev.AddSaleLine("ХЛЯБ", 'Б', 1_200_000, 2m);
        dev.Payment(PaymentKind.Card, 240);
        dev.CloseReceipt();

        dev.PrintXReport();
        var x = dev.ReadTotals();
        // An X report leaves the Z count and the VAT totals as they were.
        Assert.Equal((before.CashInDrawerCents + 700, before.ZReportCount, before.VatGroupTotalsCents[1] + 240),
            (x.CashInDrawerCents, x.ZReportCount, x.VatGroupTotalsCents[1]));

        dev.PrintZReport();
        var z = dev.ReadTotals();
        // A Z report adds one to the count, zeroes every VAT group total and is journalled as a
        // report.
        Assert.Equal(before.ZReportCount + 1, z.ZReportCount);
        Assert.All(z.VatGroupTotalsCents, c => Assert.Equal(0, c));
        Assert.Equal(KlenDocument.Report, dev.ReadKlenLastDocument().DocType);
    }

    [Theory]
    [InlineData("DP"), InlineData("XFP"), InlineData("ZFP"), InlineData("DEMO")]
    public void A_command_the_device_refuses_raises_FiscalProtocolException(string kind)
    {
        // Each listed kind, the demo device included, must turn a refused command into
        // FiscalProtocolException.
        using var dev = Device(kind, out _);
        // no receipt is open
        Assert.Throws<FiscalProtocolException>(() => dev.AddSaleLine("ХЛЯБ", 'Б', 1_200_000, 1m));
        // more cash out than the drawer holds
        Assert.Throws<FiscalProtocolException>(() => dev.ServiceCashOut(dev.ReadTotals().CashInDrawerCents + 100));
    }
}
