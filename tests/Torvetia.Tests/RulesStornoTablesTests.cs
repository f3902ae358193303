/*
 * Exercises price rules, returns (storno), unknown scanned codes and restaurant table orders, each
 * test on its own freshly migrated database. The fiscal helpers record a sale in the database and
 * print the same receipt on a device that writes to a printer from the test stubs. The storno can
 * then find its original by fiscal memory number, receipt number and device time. The storno tests
 * drive StornoService from start to end: validation, the printed return, the cash book, credit
 * debt and stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;
using Xunit;

namespace Torvetia.Tests;

public class RulesStornoTablesTests
{
    /// <summary>
    /// Returns a Db with the migrated schema. Repositories that must see each other's rows need to
    /// share one instance, as the storno tests do.
    /// </summary>
    private static Db NewDb()
    {
        var db = new Db();
        new MigrationRunner(db).Run();
        return db;
    }

    /// <summary>
    /// Builds a rule-engine input line at 20 % VAT. GrossCents is the line total with VAT, so
    /// Line(2, 20, 3m, 1200) is 3 units for 12,00.
    /// </summary>
    private static PriceRuleLine Line(int itemId, int groupId, decimal qty, long grossCents)
        => new PriceRuleLine { ItemId = itemId, GroupId = groupId, Qty = qty, GrossCents = grossCents, VatRatePercent = 20m };

    [Fact]
    public void PriceRulesGiveDiscountsByPriorityWhenTheirConditionsHold()
    {
        using var root = new TempRoot();
        var repo = new PriceRuleRepository(NewDb());
        // 10 % на група 10; цена 2,50 без ДДС (3,00 с ДДС) на артикул 2; 50 % само за клиент 5; неактивен.
        repo.Save(new PriceRule { Name = "Група", Priority = 1, ActionKind = 0, ActionValue = 1000,
            Terms = { new PriceRuleTerm { Kind = PriceRuleTermKind.ItemGroup, TargetId = 10 } } }, 1);
        // ActionKind 1 sets a unit price without VAT. 250 becomes 3,00 with 20 % VAT, so 3 units
        // grossing 1200 drop to 900, a discount of 300.
        repo.Save(new PriceRule { Name = "Цена", Priority = 2, ActionKind = 1, ActionValue = 250,
            Terms = { new PriceRuleTerm { Kind = PriceRuleTermKind.Item, TargetId = 2 } } }, 1);
        repo.Save(new PriceRule { Name = "Клиент", Priority = 3, ActionKind = 0, ActionValue = 5000,
            Terms = { new PriceRuleTerm { Kind = PriceRuleTermKind.Partner, TargetId = 5 } } }, 1);
        // Inactive, so GetActive leaves it out.
        repo.Save(new PriceRule { Name = "Спрян", IsActive = false, ActionKind = 4, ActionText = "не" }, 1);
        // Active rules come back highest Priority first: Клиент (3), Цена (2), Група (1).
        var rules = repo.GetActive();
        Assert.Equal(new[] { "Клиент", "Цена", "Група" }, rules.Select(r => r.Name));

        var lines = new List<PriceRuleLine> { Line(1, 10, 2m, 1000), Line(2, 20, 3m, 1200) };
        var res = PriceRuleEngine.Apply(rules, lines, new PriceRuleContext { NowLocal = new DateTime(2026, 3, 4, 12, 0, 0), UserId = 1 });
        Assert.Equal((100L, "Група"), (lines[0].DiscountCents, lines[0].PriceRuleName));
        Assert.Equal((300L, "Цена"), (lines[1].DiscountCents, lines[1].PriceRuleName));
        Assert.Equal(400, res.DiscountCents);
        Assert.Equal(new[] { "Цена", "Група" }, res.AppliedRuleNames);
        // The trace also holds rules that did not apply, with a status saying why.
        Assert.StartsWith("не е изпълнено", res.Trace.Single(t => t.Rule.Name == "Клиент").Status);

        // С клиент 5 първото правило взема и двата реда; без Combine другите не ги пипат.
        res = PriceRuleEngine.Apply(rules, lines, new PriceRuleContext { NowLocal = new DateTime(2026, 3, 4, 12, 0, 0), UserId = 1, PartnerId = 5 });
        Assert.Equal(new[] { 500L, 600L }, lines.Select(l => l.DiscountCents));
        Assert.Equal(new[] { "Клиент" }, res.AppliedRuleNames);
    }

    /// <summary>Бележка 17 (или дадената) на ФП 02000001: 3 хляба (330 с отстъпка 30) и мляко (360); с клиент — на кредит.</summary>
    private static long FiscalizedSale(SaleRepository sales, long receiptNo = 17, DateTime? deviceTime = null, int? partnerId = null)
    {
        // 690 is bread at 3 × 1,20 − 0,30 = 3,30 plus milk at 3,60. With a partner, the whole sum
        // is paid on credit.
        var sale = new Sale { SaleNo = 1, Status = 1, OperatorUserId = 1, OpenedUtc = DateTime.UtcNow, TotalCents = 690, CurrencyId = 1, PartnerId = partnerId };
        if (partnerId != null) sale.Payments.Add(new SalePayment { Kind = (int)PaymentKind.Credit, AmountCents = 690 });
        sale.Lines.Add(new SaleLine { ItemId = 1, ItemName = "Хляб", VatLetter = "Б", UnitPriceMicro = 1_200_000, Qty = 3, TotalCents = 330, DiscountCents = 30 });
        sale.Lines.Add(new SaleLine { ItemName = "Мляко", VatLetter = "Б", UnitPriceMicro = 3_600_000, Qty = 1, TotalCents = 360 });
        // Status 2 is the closed state. The receipt number must equal the device's so that
        // FindByFiscal matches.
        long saleId = sales.Insert(sale);
        sales.UpdateStatus(saleId, 2, receiptNo, "DT1");
        // Fiscal memory number, receipt number and device time are the three keys FindByFiscal
        // looks up by.
        sales.SaveFiscalReceipt(new FiscalReceipt { SaleId = saleId, FiscalOpId = 1, Utc = DateTime.UtcNow, FiscalMemoryNo = "02000001",
            ReceiptNo = receiptNo, DeviceTime = deviceTime ?? new DateTime(2026, 3, 4, 10, 30, 0), TotalCents = 690 });
        return saleId;
    }

    /// <summary>Същата бележка, напечатана на фискалното устройство (стенд) — сторно се прави само по негов документ.</summary>
    private static (IFiscalDevice Device, Torvetia.Stubs.FiscalPrinter.FiscalPrinterStandIn Printer, FiscalReceiptResult Sold) SaleOnTheDevice()
    {
        // Registers the code-pages provider so the device can encode with a non-Unicode code page,
        // which .NET Core lacks by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var printer = new Torvetia.Stubs.FiscalPrinter.FiscalPrinterStandIn(Torvetia.Stubs.FiscalPrinter.FiscalPrinterStandIn.Dialect.Datecs);
        var device = new Torvetia.Fiscal.Datecs.DatecsFiscalDevice(printer, "1", 1, 1251, 1, null, Torvetia.Fiscal.Datecs.DatecsVariant.FiscalPrinter);
        // Prints the same two lines and cash payment as FiscalizedSale, so the device receipt and
        // the database sale agree. CloseReceipt supplies the receipt number and device time that
        // are used to record the sale.
        device.OpenReceipt(FiscalReceiptType.Sale, null, "DT000001-AB12-0000001");
        device.AddSaleLine("Хляб", 'Б', 1_200_000, 3m, 30);
        device.AddSaleLine("Мляко", 'Б', 3_600_000, 1m);
        device.Payment(PaymentKind.Cash, 690);
        return (device, printer, device.CloseReceipt());
    }

    [Fact]
    public void StornoServiceRefusesAnOverReturnAndPrintsTheReturnOnTheDevice()
    {
        using var root = new TempRoot();
        var db = NewDb();
        // The sale is stored with the device's own receipt number and time, so the return refers
        // to a document the device issued.
        var (device, printer, sold) = SaleOnTheDevice();
        var sales = new SaleRepository(db);
        long saleId = FiscalizedSale(sales, sold.ReceiptNo, sold.DeviceTime);
        var stornos = new StornoRepository(db);
        var cash = new CashBookRepository(db);
        // The service gets the device through a factory delegate and shares one Db with the
        // repositories, so its writes are visible to the asserts.
        var svc = new Torvetia.Services.StornoService(() => device, stornos, sales, new FiscalOpRepository(db), cash, new SettingsRepository(db));

        var original = stornos.FindByFiscal("02000001", sold.ReceiptNo, sold.DeviceTime);
        var bread = stornos.Lines(saleId)[0];
        var req = new StornoRequest { Type = StornoType.Refund, Original = original, OrigReceiptNo = sold.ReceiptNo,
            OrigDeviceTime = sold.DeviceTime, OrigFiscalMemoryNo = "02000001" };
        // Asks for 4 loaves when only 3 were sold, so Validate must refuse.
        req.Lines.Add(new StornoRequestLine { OrigLineId = bread.LineId, ItemId = 1, ItemName = "Хляб", VatLetter = "Б", VatRatePercent = 20,
            UnitPriceMicro = 1_200_000, Qty = 4, TotalCents = bread.RefundCents(4) });
        Assert.Contains("available for return", svc.Validate(req));
        req.Lines[0].Qty = 2;
        req.Lines[0].TotalCents = bread.RefundCents(2);
        // 2 loaves refund 220: RefundCents spreads the 330 paid over 3 units, 110 each. The cash
        // book is still empty, so the refund cannot be paid out.
        Assert.Contains("Not enough money", svc.Validate(req));

        // Kind 2 puts 1000 into the cash book. That covers the 220 refund and leaves 780.
        cash.Add(new CashBookEntry { Utc = DateTime.UtcNow, DeviceId = 1, OperatorUserId = 1, Kind = 2, AmountCents = 1000 });
        var res = svc.Execute(req, new User { Id = 1, UnpCode = "AB12", DisplayName = "Иван" });
        Assert.True(res.Ok, res.Message);
        Assert.Equal(220, res.RefundCents);
        // The printed return keeps the unit price and carries the proportional discount: 30 × 2 /
        // 3 = 20.
        Assert.Equal("Хляб Б 1.20 x 2.000 -0.20", printer.Sold.Last());
        Assert.Equal((780L, 1m), (cash.BalanceCents(), stornos.Lines(saleId)[0].RemainingQty));
        // 3 sold, 2 back to stock
        Assert.Equal(-1m, new StockRepository(db).StockOf(1));
    }

    [Fact]
    public void StornoOfACreditSaleRepaysTheDebtInsteadOfPayingCashOut()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var (device, printer, sold) = SaleOnTheDevice();
        var client = new Partner { Name = "Клиент" };
        // SavePartner gives the partner the Id that FiscalizedSale stores on the sale. That Id
        // makes FiscalizedSale pay the 690 on credit.
        new AdminRepository(db).SavePartner(client, 1);
        var sales = new SaleRepository(db);
        long saleId = FiscalizedSale(sales, sold.ReceiptNo, sold.DeviceTime, client.Id);
        var stornos = new StornoRepository(db);
        var cash = new CashBookRepository(db);
        // As MainWindow and the admin window's storno hook fill it.
        var credits = new CreditRepository(db);
        // With these three delegates set, a return on a credit sale is taken off the outstanding
        // debt: 690 − 220 = 470.
        var svc = new Torvetia.Services.StornoService(() => device, stornos, sales, new FiscalOpRepository(db), cash, new SettingsRepository(db))
            { CreditOutstanding = credits.Outstanding, CreditFormalRepay = credits.RepaySale, PartnerNameOfSale = credits.PartnerName };

        var bread = stornos.Lines(saleId)[0];
        var req = new StornoRequest { Type = StornoType.Refund, Original = stornos.FindByFiscal("02000001", sold.ReceiptNo, sold.DeviceTime),
            OrigReceiptNo = sold.ReceiptNo, OrigDeviceTime = sold.DeviceTime, OrigFiscalMemoryNo = "02000001" };
        req.Lines.Add(new StornoRequestLine { OrigLineId = bread.LineId, ItemId = 1, ItemName = "Хляб", VatLetter = "Б", VatRatePercent = 20,
            UnitPriceMicro = 1_200_000, Qty = 2, TotalCents = bread.RefundCents(2) });
        var res = svc.Execute(req, new User { Id = 1, UnpCode = "AB12", DisplayName = "Иван" });
        Assert.True(res.Ok, res.Message);
        // The 2,20 returned come off the debt: nothing leaves the empty cash box.
        Assert.Equal((0L, 0L, 470L), (res.RefundCents, cash.BalanceCents(), credits.Outstanding(saleId)));
    }

    [Fact]
    public void StornoRecordsWhatIsReturnedOfASaleAndItsFailedAttempts()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var sales = new SaleRepository(db);
        // Recorded only in the database, with no device receipt, to test the repository alone.
        long saleId = FiscalizedSale(sales);

        var repo = new StornoRepository(db);
        // Exactly one receipt since yesterday matches the given filters, which include the item
        // name Хляб.
        var receipt = Assert.Single(repo.Receipts(DateTime.Today.AddDays(-1), 1, "Хляб", 10));
        // Here only the day is compared: midnight of 4 March finds the 10:30 receipt, and the next
        // day finds nothing.
        Assert.Equal(saleId, repo.FindByFiscal("02000001", 17, new DateTime(2026, 3, 4)).SaleId);
        Assert.Null(repo.FindByFiscal("02000001", 17, new DateTime(2026, 3, 5)));
        var bread = repo.Lines(saleId)[0];
        // 330 paid for 3 loaves gives 110 per loaf.
        Assert.Equal(110, bread.RefundCents(1));

        // Сторно на 2 хляба: приключено, остава 1 и той връща точно остатъка.
        var storno = new Sale { SaleNo = 2, Kind = 1, Status = 1, OperatorUserId = 1, OpenedUtc = DateTime.UtcNow, TotalCents = -220,
            StornoOfSaleId = saleId, StornoType = (int)StornoType.Refund, StornoStock = (int)StornoStock.BackToStock };
        // Quantity and total are negative on a storno line. StornoOfLineId ties it to the bread
        // line, whose returned quantity is counted from it.
        storno.Lines.Add(new SaleLine { ItemName = "Хляб", UnitPriceMicro = 1_200_000, Qty = -2, TotalCents = -220, StornoOfLineId = bread.LineId });
        long stornoId = repo.Insert(storno);
        sales.UpdateStatus(stornoId, 2, 18, "DT1");
        // CommitStock sets stock_committed_utc, which is checked at the end. The last loaf then
        // still refunds 110, so the returns together give back exactly 330.
        repo.CommitStock(stornoId);
        bread = repo.Lines(saleId)[0];
        Assert.Equal((2m, 1m, 110L), (bread.StornoedQty, bread.RemainingQty, bread.RefundCents(1)));
        receipt = repo.Receipts(DateTime.Today.AddDays(-1), null, null, 10).Single();
        // StornoedCents is negative like the storno total. The receipt is not fully returned and
        // has no attempts yet.
        Assert.Equal((-220L, false, false), (receipt.StornoedCents, receipt.FullyStornoed, receipt.HasAttempts));

        // Неуспешен опит: не връща нищо, но бележката го помни.
        long failed = repo.Insert(new Sale { SaleNo = 3, Kind = 1, Status = 1, OperatorUserId = 1, OpenedUtc = DateTime.UtcNow, StornoOfSaleId = saleId });
        // MarkFailed stores the reason on the lineless storno sale. The receipt keeps
        // StornoedCents at −220, while AttemptsWarning carries the reason.
        repo.MarkFailed(failed, "хартията свърши");
        receipt = repo.Receipts(DateTime.Today.AddDays(-1), null, null, 10).Single();
        Assert.Equal(-220, receipt.StornoedCents);
        Assert.Contains("хартията свърши", receipt.AttemptsWarning);
        // The storno recorded here through StornoRepository does not count toward
        // ExternalStornoCount.
        Assert.Equal(0, repo.ExternalStornoCount("02000001", 17));
        using (var c = db.Open())
            Assert.NotNull(c.ExecuteScalar<string>("SELECT stock_committed_utc FROM sales WHERE id = @stornoId", new { stornoId }));
    }

    [Fact]
    public void UnknownCodeIsRecordedIgnoredAndAttached()
    {
        using var root = new TempRoot();
        var db = NewDb();
        // On a fresh database these items get ids 1 (Вода) and 2 (Сол), which Attach refers to
        // below.
        using (var c = db.Open())
            c.Execute("INSERT INTO items (code, name, vat_group_id, price_micro) VALUES ('100', 'Вода', 2, 900000), ('101', 'Сол', 2, 500000)");
        var repo = new UnknownCodeRepository(db);
        // Recording the same code twice keeps one pending entry, with a count of 2 and the latest
        // context.
        repo.Record("3800000000017", false, 1, "2 реда");
        repo.Record("3800000000017", false, 1, "3 реда");
        repo.Record("777", false, 1, null);
        var pending = repo.Pending();
        Assert.Equal((2, "3 реда"), (pending.Single(p => p.Code == "3800000000017").Count, pending.Single(p => p.Code == "3800000000017").Context));

        // Ignore lists 777 as ignored, and Unignore takes it off that list again.
        repo.Ignore("777", 1);
        Assert.Equal("777", Assert.Single(repo.Ignored()).Code);
        repo.Unignore("777", 1);
        Assert.Empty(repo.Ignored());

        // Обикновен код става баркод; кодът на артикул от етикет на везна става кодът на артикула.
        repo.Attach("3800000000017", false, 1, 1);
        repo.Record("4321", true, 1, null);
        repo.Attach("4321", true, 2, 1);
        Assert.Empty(repo.Pending());
        var items = new ItemRepository(db);
        Assert.Equal("Вода", Assert.Single(items.FindByBarcode("3800000000017")).Name);
        Assert.Equal("Сол", items.FindByCode("4321").Name);
    }

    [Fact]
    public void TableOrderIsMovedAndMerged()
    {
        using var root = new TempRoot();
        var repo = new RestaurantRepository(NewDb());
        int hall = repo.SaveHall(new Hall { Name = "Зала", SortOrder = 1 });
        int t1 = repo.SaveTable(new DiningTable { HallId = hall, Name = "1", Seats = 4, SortOrder = 1 });
        int t2 = repo.SaveTable(new DiningTable { HallId = hall, Name = "2", Seats = 4, SortOrder = 2 });
        int t3 = repo.SaveTable(new DiningTable { HallId = hall, Name = "3", Seats = 2, SortOrder = 3 });

        // The lines below total 2 × 1,50 + 1 × 2,00 = 500 cents.
        long order = repo.OpenOrder(t1, 1);
        var lines = new List<TableOrderLine>
        {
            new TableOrderLine { ItemId = 1, Qty = 2, UnitPriceMicro = 1_500_000 },
            new TableOrderLine { ItemId = 2, Qty = 1, UnitPriceMicro = 2_000_000, Note = "без лук" },
        };
        // SaveLines writes the new ids back into the list objects, and MarkSent then uses them.
        repo.SaveLines(order, lines, 1);
        Assert.All(lines, l => Assert.NotEqual(0, l.Id));
        repo.MarkSent(new[] { lines[0].Id });
        var s1 = repo.States().Single(s => s.TableId == t1);
        // After the first line is marked sent, only the second line remains unsent.
        Assert.Equal((true, 500L, 1), (s1.Busy, s1.SumCents, s1.Unsent));

        // Moving to the free table 2 succeeds and returns null.
        Assert.Null(repo.MoveOrder(order, t2));
        long other = repo.OpenOrder(t3, 1);
        repo.SaveLines(other, new List<TableOrderLine> { new TableOrderLine { ItemId = 3, Qty = 1, UnitPriceMicro = 1_000_000 } }, 1);
        // Table 2 is now taken, so the move returns a non-null result. The order stays on table 3,
        // as the busy states show.
        Assert.NotNull(repo.MoveOrder(other, t2));
        Assert.Equal(new[] { false, true, true }, repo.States().Select(s => s.Busy));

        // The first argument's lines join the second's order and table 3 is freed. The lines come
        // back in the order they were added.
        repo.MergeOrders(other, order);
        Assert.Equal(new[] { false, true, false }, repo.States().Select(s => s.Busy));
        Assert.Equal(new[] { 1, 2, 3 }, repo.Lines(order).Select(l => l.ItemId));
        // OpenOrder on a table that already has an order returns that order instead of opening a
        // new one.
        Assert.Equal(order, repo.OpenOrder(t2, 1));
    }
}
