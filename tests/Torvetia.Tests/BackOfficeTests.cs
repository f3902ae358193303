/*
 * Tests the back office's stock, invoicing, supplier payment, credit and scale PLU flows on a
 * freshly migrated database. Helpers create items, closed sales with a single cash or credit
 * payment, and saved deliveries. Each test then drives the repositories over that one Db. Sales
 * lower stock and deliveries raise it, so the quantities asserted later combine both. Two tests
 * depend on InvoiceRepository's static setting keys: one changes them and restores the defaults in
 * finally, because the statics are shared by every test in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Data;
using Xunit;

namespace Torvetia.Tests;

public class BackOfficeTests
{
    /// <summary>
    /// Acting user with the admin role, passed to the supplier payment Edit and Annul calls.
    /// </summary>
    private static readonly User Admin = new User { Id = 1, Role = UserRole.Admin };

    private static Db NewDb()
    {
        var db = new Db();
        new MigrationRunner(db).Run();
        return db;
    }

    /// <summary>
    /// Saves an item and returns its id. The price is given in cents and stored as cents times
    /// 10000 in PriceMicro, so 1000 cents becomes 10,000,000.
    /// </summary>
    private static int Item(AdminRepository admin, string code, long priceCents = 1000, bool scale = false)
        => admin.SaveItem(new Item { Code = code, Name = "Артикул " + code, VatGroupId = 2, PriceMicro = priceCents * 10000, Unit = "бр.", WeighOnScale = scale }, 1);

    // Приключена продажба от днес; credit — платена на кредит.
    private static long Sale(Db db, int? partnerId, int itemId, decimal qty, long cents, bool credit = false)
    {
        // Status 2 marks the sale closed. The one payment equals the total, so a credit sale
        // leaves its whole amount as debt. The id returned by Insert is passed back to the caller.
        var s = new Sale { SaleNo = 1, Status = 2, OperatorUserId = 1, PartnerId = partnerId, OpenedUtc = DateTime.UtcNow, ClosedUtc = DateTime.UtcNow, TotalCents = cents };
        s.Lines.Add(new SaleLine { ItemId = itemId, ItemName = "x", VatLetter = "Б", VatRatePercent = 20, Qty = qty, TotalCents = cents });
        s.Payments.Add(new SalePayment { Kind = credit ? (int)PaymentKind.Credit : (int)PaymentKind.Cash, AmountCents = cents });
        return new SaleRepository(db).Insert(s);
    }

    private static StockDoc Delivery(StockRepository stock, int? partnerId, int itemId, decimal qty, long cost, DateTime? atUtc = null, bool correct = false)
    {
        // A null atUtc leaves the operation time to SaveDelivery, and correct sets CorrectSold.
        // The returned doc is read later for its DocNo, which the save fills in.
        var doc = new StockDoc { PartnerId = partnerId, OperationUtc = atUtc, Lines = { new StockDocLine { ItemId = itemId, Qty = qty, UnitCostCents = cost } } };
        stock.SaveDelivery(doc, 1, "Стоки", true, new StockSaveOptions { CorrectSold = correct });
        return doc;
    }

    [Fact]
    public void ItemKeepsItsBarcodes_AndImportAddsRenamesAndUpdates()
    {
        using var root = new TempRoot();
        var admin = new AdminRepository(NewDb());
        int a = Item(admin, "100"), b = Item(admin, "101");
        // AddBarcode refuses a barcode that already belongs to another item. The item's own
        // barcodes are listed in the order they were added.
        admin.AddBarcode(a, "3800000000017", 0, 1);
        admin.AddBarcode(a, "3800000000024", 0, 1);
        Assert.Throws<InvalidOperationException>(() => admin.AddBarcode(b, "3800000000017", 0, 1));
        Assert.Equal(new[] { "3800000000017", "3800000000024" }, admin.Barcodes(a).Select(x => x.Barcode));
        // With codes 100 and 101 taken, the suggested next code is 102.
        Assert.Equal("102", admin.SuggestItemCode(0).Code);

        // The catalogue server knows 100 as K1; it now sends it as 200, together with a new item and 101 as it is.
        using (var c = admin.Db.Open()) c.Execute("UPDATE items SET source_key = 'K1' WHERE id = @a", new { a });
        var rows = new List<AdminRepository.ImportRow>
        {
            new() { Code = "200", Name = "Преименуван", SourceKey = "K1", PriceMicro = 2000000, VatLetter = "Б" },
            new() { Code = "300", Name = "Нов", Group = "Напитки", VatLetter = "Г", Unit = "kg", PriceMicro = 3000000, Barcodes = { "555" } },
            new() { Code = "101", Name = "Артикул 101", PriceMicro = 10000000 },
        };
        // MarkLoaderRows runs before planning. PlanRenames then finds one existing code to change,
        // 100, through its source key K1.
        admin.MarkLoaderRows(rows);
        Assert.Equal("100", Assert.Single(AdminRepository.PlanRenames(rows, admin.AllItemCodes())).Value);
        Assert.Equal(new KeyValuePair<int, int>(1, 2), admin.ImportItems(rows, 1));

        // After the import the renamed item keeps both barcodes. The new item stores unit kg as кг
        // and gets its group by name and its VAT letter Г. Item 101 is sent unchanged and keeps
        // 1000 cents, leaving three items in all.
        var renamed = admin.GetItem(a);
        Assert.Equal("200", renamed.Code);
        Assert.Equal(2, admin.Barcodes(a).Count);
        var added = admin.Items("300").Single();
        Assert.Equal("кг", added.Unit);
        Assert.Equal("Напитки", admin.Groups(1).Single(g => g.Id == admin.GetItem(added.Id).GroupId).Name);
        Assert.Equal("Г", admin.GetItem(added.Id).VatLetter);
        Assert.Equal(1000, admin.GetItem(b).Price);
        Assert.Equal(3, admin.Items("").Count);
    }

    [Fact]
    public void DeliveryFromTheServerIsSavedOnce_RepricedAndAnnulled()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var admin = new AdminRepository(db);
        var stock = new StockRepository(db);
        int item = Item(admin, "7");
        var supplier = new Partner { Name = "Доставчик", Eik = "123456789" };
        admin.SavePartner(supplier, 1);
        // Two units are sold before any delivery, so stock starts at -2.
        Sale(db, null, item, 2, 2000);
        var csv = Path.Combine(root.Dir, "loader-stock.csv");
        // A header and one line: key D1, today's date, an empty supplier name but the supplier's
        // EIK, document СР 15, item code 7, and 10 units at a cost of 1,50 written with a comma
        // decimal.
        File.WriteAllLines(csv, new[] { "key;date;supplier;eik;doc;code;qty;cost", $"D1;{DateTime.Today:yyyy-MM-dd};;123456789;СР 15;7;10;1,50" });

        var import = new StockImport(db);
        // Read builds a plan from the file. Remember records it, so reading the same file again
        // finds nothing to do.
        var plan = import.Read(csv);
        Assert.True(plan.HasSure);
        Assert.Empty(plan.Unknown);
        import.Remember(plan);
        import.Apply(plan, 1, "Стоки", true, new StockSaveOptions(), false, true);
        Assert.True(import.Read(csv).Nothing);

        // The delivery is matched to the supplier by EIK: 10 × 150 cents gives 1500, stock goes
        // from -2 + 10 to 8, and the item's cost becomes 150.
        var doc = Assert.Single(stock.DeliveriesOf(supplier.Id, true));
        Assert.Equal(("СР 15", 1500L), (doc.ExtDocText, doc.TotalCents));
        Assert.Equal(8m, stock.StockOf(item));
        Assert.Equal(150, admin.GetItem(item).CostCents);

        var line = stock.Doc(StockRepository.Delivery, doc.DocNo).Lines.Single();
        // Repricing the line to 120 cents gives 10 × 120 = 1200 and also updates the item's cost.
        stock.RepriceDelivery(doc.DocNo, new Dictionary<long, long> { [line.Id] = 120 }, "№ 42", 1, "20");
        Assert.Equal(1200, stock.Doc(StockRepository.Delivery, doc.DocNo).TotalCents);
        Assert.Equal(120, admin.GetItem(item).CostCents);
        long invoice = stock.SaveInvoice(null, supplier.Id, "42", DateTime.Today, 1200, new[] { doc.DocNo }, 1);
        Assert.Equal(doc.DocNo, Assert.Single(stock.Invoice(invoice).DeliveryDocNos));

        // Annulling the delivery also annuls the invoice linked to it and takes the 10 units back
        // out, leaving -2. A second annul throws.
        stock.AnnulDelivery(doc.DocNo, "грешка", 1, "Стоки", new StockSaveOptions(), true);
        Assert.True(stock.Doc(StockRepository.Delivery, doc.DocNo).IsAnnulled);
        Assert.True(stock.Invoice(invoice).IsAnnulled);
        Assert.Equal(-2m, stock.StockOf(item));
        Assert.Throws<InvalidOperationException>(() => stock.AnnulDelivery(doc.DocNo, "", 1, "Стоки", new StockSaveOptions(), false));
    }

    [Fact]
    public void BackdatedCountHoldsForLaterSales_AndAnEarlierDeliveryIsCorrectedInIt()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var admin = new AdminRepository(db);
        var stock = new StockRepository(db);
        int item = Item(admin, "5");
        // Today's sale of 2 units happens after the count, so it still lowers stock.
        Sale(db, null, item, 2, 2000);

        // The count of 10 is dated yesterday. Stock before it is 0 because the only sale is today,
        // and after it today's sale of 2 leaves 8.
        var count = new StockDoc { OperationUtc = DateTime.Today.AddDays(-1).ToUniversalTime(), Lines = { new StockDocLine { ItemId = item, CountedQty = 10 } } };
        var no = stock.SaveRevision(count, 1, new StockSaveOptions { CorrectSold = true });
        var saved = stock.Doc(StockRepository.Revision, no);
        Assert.True(saved.IsBackdated);
        var l = saved.Lines.Single();
        Assert.Equal((0m, 10m, 10m), (l.StockBefore.Value, l.CountedQty.Value, l.SignedQty));
        Assert.Equal(8m, stock.StockOf(item));

        // A delivery entered two days back lands before the count, which keeps what was counted.
        Delivery(stock, null, item, 5, 100, DateTime.Today.AddDays(-2).ToUniversalTime(), correct: true);
        // RevisionsAfter finds the count as the one revision later than the delivery. The count
        // absorbs the 5 delivered units through a correction line of -5, so stock stays at 8.
        Assert.Equal(no, Assert.Single(stock.RevisionsAfter(new[] { item }, DateTime.Today.AddDays(-2).ToUniversalTime())).DocNo);
        Assert.Equal(8m, stock.StockOf(item));
        Assert.Equal(-5m, stock.Doc(StockRepository.Revision, no).Lines.Single(x => x.IsCorrection).SignedQty);

        // Annulling the count removes its +10 and its -5 correction, so 5 delivered minus 2 sold
        // gives 3.
        stock.AnnulRevision(no, "", 1, "Стоки", new StockSaveOptions());
        Assert.Equal(3m, stock.StockOf(item));
    }

    [Fact]
    public void InvoiceNumbersAndIssuerAreReadUnderTheKeysTheProgramHandsIt()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var settings = new SettingsRepository(db);
        (InvoiceRepository.Scope, InvoiceRepository.StartKey, InvoiceRepository.EndKey, InvoiceRepository.CompanyNameKey) = ("Admin", "From", "To", "Firm");
        try
        {
            settings.Set("Admin", "From", "500");
            settings.Set("Admin", "To", "509");
            settings.Set("Admin", "Firm", "Магазин ООД");
            var invoices = new InvoiceRepository(db);
            // Range 500..509 gives 500 as the next number, zero-padded to ten digits, and 10
            // numbers left, counting both ends.
            Assert.Equal(("0000000500", (long?)10), (invoices.NextNo(), invoices.NosLeft()));
            Assert.Equal("Магазин ООД", InvoiceRepository.IssuerFrom(settings).Name);
        }
        finally
        {
            (InvoiceRepository.Scope, InvoiceRepository.StartKey, InvoiceRepository.EndKey, InvoiceRepository.CompanyNameKey) = ("Invoices", "InvoiceStart", "InvoiceEnd", "CompanyName");
        }
    }

    [Fact]
    public void InvoiceIsIssuedInTheNumberRange_AndAnnulledOnce()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var admin = new AdminRepository(db);
        var settings = new SettingsRepository(db);
        // A range of 100..101 allows exactly two invoices.
        settings.Set(InvoiceRepository.Scope, InvoiceRepository.StartKey, "100");
        settings.Set(InvoiceRepository.Scope, InvoiceRepository.EndKey, "101");
        var client = new Partner { Name = "Клиент", Eik = "987654321" };
        admin.SavePartner(client, 1);
        var invoices = new InvoiceRepository(db);

        // A 1200-cent sale at 20 percent splits into 1000 net and 200 VAT. The recipient EIK comes
        // from the sale's partner, and the cash-paid sale makes the invoice Paid.
        var inv = invoices.Issue(Sale(db, client.Id, Item(admin, "1"), 1, 1200), 0, "Стоки", 1);
        Assert.Equal(("0000000100", 1000L, 200L, "987654321"), (inv.DocNo, inv.NetCents, inv.VatCents, inv.RecipientEik));
        Assert.True(inv.Paid);
        Assert.Equal("0000000101", invoices.NextNo());
        Assert.Equal(1, invoices.NosLeft());
        // The second invoice uses the last number. After that, the exhausted range and a sale
        // without a partner both make Issue throw.
        invoices.Issue(Sale(db, client.Id, 1, 1, 600), 2, null, 1);
        Assert.Equal(0, invoices.NosLeft());
        Assert.Throws<InvalidOperationException>(() => invoices.Issue(Sale(db, client.Id, 1, 1, 600), 2, null, 1));
        Assert.Throws<InvalidOperationException>(() => invoices.Issue(Sale(db, null, 1, 1, 600), 2, null, 1));

        // An annulled invoice is still listed, with its reason, among today's invoices for Клиент.
        // Annulling it again throws.
        invoices.Annul(inv.Id, "грешен клиент", 1);
        var listed = invoices.List(DateTime.Today, DateTime.Today, "Клиент");
        Assert.Equal(2, listed.Count);
        Assert.Equal("грешен клиент", listed.Single(x => x.Annulled).AnnulReason);
        Assert.Throws<InvalidOperationException>(() => invoices.Annul(inv.Id, "", 1));
    }

    [Fact]
    public void InvoiceOfAnOpenSaleCarriesItForTheReceipt_AndIsPaidOnceTheReceiptClosesIt()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var admin = new AdminRepository(db);
        var client = new Partner { Name = "Клиент", Eik = "987654321" };
        admin.SavePartner(client, 1);
        // The sale screen inserts its sale open (status 1) with the partner, then issues the invoice for it.
        var sales = new SaleRepository(db);
        var sale = new Sale { SaleNo = 7, Status = 1, OperatorUserId = 1, PartnerId = client.Id, OpenedUtc = DateTime.UtcNow, TotalCents = 1200 };
        sale.Lines.Add(new SaleLine { ItemId = Item(admin, "1"), ItemName = "Хляб", VatLetter = "Б", VatRatePercent = 20, UnitPriceMicro = 6_000_000, Qty = 2, TotalCents = 1200 });
        long saleId = sales.Insert(sale);
        // Issuing on an open sale (status 1) copies the partner, total and lines into the
        // invoice's sale entry for the receipt and leaves the invoice unpaid.
        var inv = new InvoiceRepository(db).Issue(saleId, 0, null, 1);
        var m = inv.Sales.Single(s => s.SaleId == saleId);
        Assert.Equal((inv.DocNo, "Клиент", "987654321", 1200L, "Хляб", 2m), (m.InvoiceNo, m.PartnerName, m.PartnerEik, m.TotalCents, m.Lines.Single().ItemName, m.Lines.Single().Qty));
        Assert.False(inv.Paid);
        // What the receipt (FiscalizeInvoiced) records once the device has printed it.
        sales.AddPayment(saleId, PaymentKind.Cash, m.TotalCents);
        // Closing the sale with status 2 and receipt number 31 makes the invoice read as paid,
        // with 31 in ReceiptsSummary.
        sales.UpdateStatus(saleId, 2, 31, "DT000001");
        var paid = new InvoiceRepository(db).Get(inv.Id);
        Assert.Equal((true, "31"), (paid.Paid, paid.ReceiptsSummary));
        using (var c = db.Open())
            Assert.Equal(1200L, c.ExecuteScalar<long>("SELECT amount_cents FROM sale_payments WHERE sale_id = @saleId AND kind = 0", new { saleId }));
    }

    [Fact]
    public void SupplierPaymentCoversDeliveries_AndItsFreeRestIsLinkedLater()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var admin = new AdminRepository(db);
        var stock = new StockRepository(db);
        var supplier = new Partner { Name = "Доставчик" };
        admin.SavePartner(supplier, 1);
        int item = Item(admin, "9");
        // Two deliveries are due 3 × 1000 = 3000 and 5 × 1000 = 5000.
        var d1 = Delivery(stock, supplier.Id, item, 3, 1000);
        var d2 = Delivery(stock, supplier.Id, item, 5, 1000);
        var payments = new SupplierPaymentRepository(db);

        // Paying 10000 in cash covers the 8000 of both deliveries and leaves 2000 free. The cash
        // book falls to -10000 as the money leaves the drawer.
        var r = payments.Pay(new SupplierPayRequest { PartnerId = supplier.Id, Method = (int)PayMethod.Cash, AmountCents = 10000, DeliveryDocNos = { d1.DocNo, d2.DocNo }, UserId = 1 });
        Assert.Equal((8000L, 2000L), (r.AllocatedCents, r.FreeCents));
        Assert.Equal(-10000, new CashBookRepository(db).BalanceCents());
        Assert.Empty(stock.DeliveriesOf(supplier.Id, true));
        var free = Assert.Single(payments.Unallocated(supplier.Id, true));
        Assert.Equal(2000, free.FreeCents);

        // Link spends the free money on the new 1500 delivery and returns 1500. SplitFor then
        // reports nothing in stays and one shared entry with 500 still free.
        var d3 = Delivery(stock, supplier.Id, item, 1, 1500);
        Assert.Equal(1500, payments.Link(new[] { free.Id }, new[] { d3.DocNo }, 1));
        payments.SplitFor(d3.DocNo, out var stays, out var shared);
        Assert.Empty(stays);
        Assert.Equal(500, Assert.Single(shared).FreeCents);

        // Cutting the payment to 90.00 drops the newest share; the drawer gets the 10.00 back.
        long edited = payments.Edit(r.Id, (int)PayMethod.Cash, 9000, null, null, null, null, Admin);
        Assert.Equal(-9000, new CashBookRepository(db).BalanceCents());
        Assert.Equal(500, stock.Doc(0, d3.DocNo).DueCents);
        Assert.Equal(r.Id, Assert.Single(payments.ForDeliveries(new[] { d1.DocNo })).ReplacesId);
        // Annulling the replacement returns all 9000 to the drawer, bringing the balance to 0, and
        // d1 is due its full 3000 again.
        payments.Annul(edited, "върнати", Admin);
        Assert.Equal(0, new CashBookRepository(db).BalanceCents());
        Assert.Equal(3000, stock.Doc(0, d1.DocNo).DueCents);
    }

    [Fact]
    public void CreditDebtsArePlannedOldestFirst_AndRepaid()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var admin = new AdminRepository(db);
        var client = new Partner { Name = "Клиент" };
        admin.SavePartner(client, 1);
        int item = Item(admin, "1");
        // Two credit sales of 3000 and 5000 form the debt. The 700 cash sale adds none, so
        // Partners reports 8000 over 2 sales.
        long first = Sale(db, client.Id, item, 1, 3000, credit: true), second = Sale(db, client.Id, item, 1, 5000, credit: true);
        Sale(db, client.Id, item, 1, 700);
        var credit = new CreditRepository(db);

        var who = Assert.Single(credit.Partners());
        Assert.Equal((8000L, 2L), (who.DueCents, who.Sales));
        // Plan spends 6000 oldest first even though the list names second first: 3000 clears first
        // and 3000 goes to second, so 2000 stays due after it.
        var plan = credit.Plan(client.Id, 6000, new List<long> { second, first });
        Assert.Equal(new[] { (first, 3000L), (second, 3000L) }, plan.Parts.Select(p => (p.Debt.SaleId, p.Cents)));
        Assert.Equal(2000, plan.BalanceAfter);
        // Planning 4000 against only the 3000 debt of first throws.
        Assert.Throws<InvalidOperationException>(() => credit.Plan(client.Id, 4000, new List<long> { first }));

        // Repay records the plan: second keeps 2000 due and the 6000 received raises the cash book
        // to 6000.
        credit.Repay(client.Id, plan, 1, "погасяване", null);
        var left = Assert.Single(credit.Debts(client.Id, true));
        Assert.Equal((second, 2000L), (left.SaleId, left.DueCents));
        Assert.Equal(6000, new CashBookRepository(db).BalanceCents());
    }

    [Fact]
    public void PluRowsAreMarkedSent_UntilNameOrPriceChange()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var admin = new AdminRepository(db);
        // Only the item weighed on the scale appears in the PLU rows; item 22 does not.
        int item = Item(admin, "21", 450, scale: true);
        Item(admin, "22");
        var plus = new ScalePluRepository(db);

        var row = Assert.Single(plus.Rows(true, ""));
        Assert.Equal((450L, (int?)null), (row.PriceCents, row.Plu));
        // Once a PLU number is set and the row is marked sent with its current name and price, the
        // row leaves the pending list (Rows(true, ...)) and reads as up to date.
        plus.SetPlu(item, 5);
        plus.MarkSent(item, row.Name, row.PriceCents);
        Assert.Empty(plus.Rows(true, ""));
        Assert.True(Assert.Single(plus.Rows(false, "21")).UpToDate);
        Assert.Equal(new[] { 5 }, plus.UsedPlus());

        var it = admin.GetItem(item);
        // A new price of 4990000 micro (499 cents) makes the row pending again, and it keeps PLU
        // 5.
        it.PriceMicro = 4990000;
        admin.SaveItem(it, 1);
        Assert.Equal(5, Assert.Single(plus.Rows(true, "")).Plu);
    }
}
