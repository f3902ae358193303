/*
 * Tests the data side of selling: item lookup and input resolution, storing a sale with lines and
 * payments, and resolving a card payment. It also covers the cash book, the fiscal operation log,
 * cash reconciliation, item images, UNP numbering, sale drafts and key bindings. Catalogue seeds a
 * small item set that the lookup, resolution and image tests share, and each test makes its own
 * Db.
 */
using System;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;
using Xunit;

namespace Torvetia.Tests;

public class SalesDataTests
{
    private static Db NewDb()
    {
        var db = new Db();
        new MigrationRunner(db).Run();
        return db;
    }

    // Група „Плодове“, ДДС група Б, артикули 123 (с баркод 3800000000017), неактивен 124 и
    // 200, чийто баркод е и кодът на 123 — въведен „123“ съвпада с два артикула.
    private static ItemRepository Catalogue(Db db)
    {
        // On a fresh database the group gets id 1 and the items ids 1, 2 and 3 in insert order.
        // The barcode rows and later asserts rely on these ids.
        using (var c = db.Open())
        {
            c.Execute("INSERT INTO item_groups (name) VALUES ('Плодове')");
            c.Execute("INSERT INTO items (code, name, group_id, vat_group_id, price_micro, unit, weigh_on_scale) VALUES " +
                      "('123', 'Ябълки', 1, 2, 2500000, 'кг', 1), ('124', 'Круши', 1, 2, 3000000, 'кг', 0), ('200', 'Сок', 1, 2, 1990000, 'бр', 0)");
            c.Execute("UPDATE items SET is_active = 0 WHERE code = '124'");
            c.Execute("INSERT INTO item_barcodes (item_id, barcode) VALUES (1, '3800000000017'), (3, '555')");
        }
        return new ItemRepository(db);
    }

    [Fact]
    public void ItemIsFoundByCodeBarcodeAndName()
    {
        using var root = new TempRoot();
        var items = Catalogue(NewDb());
        // Spaces around the code are trimmed. vat_group_id 2 reads back as letter Б at 20 %, and
        // 2500000 micro as 250 cents.
        var byCode = items.FindByCode(" 123 ");
        Assert.Equal("Ябълки", byCode.Name);
        Assert.Equal("Б", byCode.VatLetter);
        Assert.Equal(20m, byCode.VatRatePercent);
        Assert.Equal(250, byCode.Price);
        Assert.True(byCode.WeighOnScale);
        Assert.Equal(byCode.Id, Assert.Single(items.FindByBarcode("3800000000017")).Id);
        // The inactive item is not found by code and is left out of search and tiles, yet GetById
        // still returns it.
        Assert.Null(items.FindByCode("124"));
        // Search matches part of the name regardless of letter case.
        Assert.Equal("Ябълки", Assert.Single(items.Search("ябъ", 10)).Name);
        Assert.Equal(new[] { "123", "200" }, items.GetTileItems(1).Select(i => i.Code));
        Assert.Equal(2, items.Search("", 10).Count);
        Assert.Equal("Круши", items.GetById(2).Name);
    }

    [Fact]
    public void InputIsResolvedByKind()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var items = Catalogue(db);
        // Makes '123' also a barcode of Сок, so that input now matches two items.
        using (var c = db.Open()) c.Execute("INSERT INTO item_barcodes (item_id, barcode) VALUES (3, '123')");
        // MaxInlineQty caps a quantity typed before '*'.
        var r = new SaleInputResolver(items) { MaxInlineQty = 50 };

        var code = r.Resolve("200");
        Assert.Equal(ResolveKind.Single, code.Kind);
        Assert.Equal("Сок", code.Item.Name);
        Assert.False(code.QtyGiven);
        Assert.Equal(ResolveKind.Single, r.Resolve("3800000000017").Kind);
        // The quantity before '*' uses a comma as decimal separator, followed by a barcode.
        var qty = r.Resolve("3,5*555");
        Assert.Equal(("Сок", 3.5m, true), (qty.Item.Name, qty.Qty, qty.QtyGiven));
        Assert.Equal(ResolveKind.Multiple, r.Resolve("123").Kind);
        Assert.Equal(2, r.Resolve("123").Choices.Count);

        // A scale label yields both item and weight: Ябълки with 1,5 as quantity. A label whose
        // article code '99999' names no item is NotFound and reports that code.
        var weighed = r.Resolve("2100123015009");
        Assert.Equal(("Ябълки", 1.5m, true), (weighed.Item.Name, weighed.Qty, weighed.QtyGiven));
        var unknownLabel = r.Resolve("2199999002503");
        Assert.Equal((ResolveKind.NotFound, "99999"), (unknownLabel.Kind, unknownLabel.UnknownArticleCode));

        Assert.Equal(ResolveKind.NotFound, r.Resolve("").Kind);
        // With false as the second argument, the result kind is an InputKind: blank input is
        // Empty, name and quantity input are SaleBinding, and a bare barcode is Barcode.
        Assert.Equal(InputKind.Empty, r.Resolve("  ", false).Kind);
        var unknown = r.Resolve("XYZ-1");
        Assert.Equal((ResolveKind.NotFound, null), (unknown.Kind, unknown.UnknownArticleCode));
        // 60 exceeds MaxInlineQty 50, so the input finds nothing.
        Assert.Equal(ResolveKind.NotFound, r.Resolve("60*555").Kind);
        Assert.Equal(InputKind.SaleBinding, r.Resolve("ябълки", false).Kind);
        Assert.Equal(InputKind.Barcode, r.Resolve("555", false).Kind);
        Assert.Equal(InputKind.SaleBinding, r.Resolve("2*555", false).Kind);
    }

    [Fact]
    public void SaleIsStoredWithLinesAndPaymentsAndTheCardOutcomeIsResolved()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var sales = new SaleRepository(db);
        var payments = new PaymentRepository(db);
        // Sale numbers start at 1 and advance once a sale is stored.
        Assert.Equal(1, sales.NextSaleNo());
        // 875 = 1,5 × 2,50 (375) + 5,00, paid as 375 in cash and 500 by card.
        var sale = new Sale { SaleNo = 1, OperatorUserId = 1, OpenedUtc = DateTime.UtcNow, Status = 1, TotalCents = 875, CurrencyId = 1 };
        sale.Lines.Add(new SaleLine { ItemId = 1, ItemCode = "123", ItemName = "Ябълки", VatLetter = "Б", VatRatePercent = 20m, UnitPriceMicro = 2500000, Qty = 1.5m, TotalCents = 375 });
        sale.Lines.Add(new SaleLine { ItemId = 3, ItemCode = "200", ItemName = "Сок", VatLetter = "Б", VatRatePercent = 20m, UnitPriceMicro = 5000000, Qty = 1m, TotalCents = 500 });
        sale.Payments.Add(new SalePayment { Kind = (int)PaymentKind.Cash, AmountCents = 375 });
        // State 0 leaves the card payment unresolved until Resolve records the terminal outcome.
        var card = new SalePayment { Kind = (int)PaymentKind.Card, AmountCents = 500, State = 0, Terminal = "DatecsPay" };
        sale.Payments.Add(card);
        // Insert writes the payment id back into the card object, which Resolve uses below.
        long id = sales.Insert(sale);

        Assert.True(card.Id > 0);
        Assert.Equal(2, sales.NextSaleNo());
        using (var c = db.Open())
        {
            Assert.Equal(new[] { 1.5m, 1m }, c.Query<decimal>("SELECT qty FROM sale_lines WHERE sale_id = @id ORDER BY id", new { id }));
            Assert.Equal(875, c.ExecuteScalar<long>("SELECT SUM(amount_cents) FROM sale_payments WHERE sale_id = @id", new { id }));
        }
        var open = Assert.Single(payments.Unresolved());
        Assert.Equal((card.Id, 1L, 500L), (open.Id, open.SaleNo, open.AmountCents));

        payments.Resolve(card.Id, new CardResult { Outcome = PaymentState.Accepted, AmountCents = 500, Rrn = "000123456789" });
        sales.SetUnp(id, "DT000001-0001-0000001");
        // Closed is stored as 2 and closed_utc is filled in. opened_utc is kept as text ending in
        // Z.
        sales.UpdateStatus(id, SaleStatus.Closed, 17, "DT000001");
        Assert.Empty(payments.Unresolved());
        Assert.True(payments.RrnExists("000123456789"));
        using (var c = db.Open())
        {
            var row = c.QueryFirst("SELECT status, receipt_no, device_serial, unp, opened_utc, closed_utc FROM sales WHERE id = @id", new { id });
            Assert.Equal((2L, 17L, "DT000001", "DT000001-0001-0000001"), ((long)row.status, (long)row.receipt_no, (string)row.device_serial, (string)row.unp));
            Assert.EndsWith("Z", (string)row.opened_utc);
            Assert.NotNull(row.closed_utc);
        }
    }

    [Fact]
    public void CashBookBalanceFollowsMoneyInAndOut()
    {
        using var root = new TempRoot();
        var book = new CashBookRepository(NewDb());
        Assert.Equal(0, book.BalanceCents());
        // 1000 + 500 − 300 = 1200. Money out is a negative amount, and the zero carry-over changes
        // nothing.
        book.Add(new CashBookEntry { Utc = DateTime.UtcNow, DeviceId = 1, OperatorUserId = 1, Kind = 0, AmountCents = 1000, SaleId = 1 });
        book.Add(new CashBookEntry { Utc = DateTime.UtcNow, DeviceId = 1, OperatorUserId = 1, Kind = 2, AmountCents = 500, Note = "внасяне" });
        book.Add(new CashBookEntry { Utc = DateTime.UtcNow, DeviceId = 1, OperatorUserId = 1, Kind = 3, AmountCents = -300 });
        book.Add(new CashBookEntry { Utc = DateTime.UtcNow, DeviceId = 1, OperatorUserId = 1, Kind = (int)CashBookKind.CarryOver, AmountCents = 0 });
        Assert.Equal(1200, book.BalanceCents());
    }

    [Fact]
    public void FiscalOpIsLoggedPendingThenClosed()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var ops = new FiscalOpRepository(db);
        var op = new FiscalOp { Utc = DateTime.UtcNow, Kind = FiscalOpKind.Sale, SaleId = 5, Status = FiscalOpStatus.Pending };
        // Insert returns the id that Update needs. Done reads back as 1 and sale_id stays 5.
        op.Id = ops.Insert(op);
        using (var c = db.Open())
            Assert.Equal(FiscalOpStatus.Pending, c.ExecuteScalar<int>("SELECT status FROM fiscal_ops WHERE id = @Id", op));
        op.Status = FiscalOpStatus.Done; op.ReceiptNo = 42; op.DeviceSerial = "DT000001";
        ops.Update(op);
        using (var c = db.Open())
        {
            var row = c.QueryFirst("SELECT status, receipt_no, device_serial, sale_id FROM fiscal_ops WHERE id = @Id", op);
            Assert.Equal((1L, 42L, "DT000001", 5L), ((long)row.status, (long)row.receipt_no, (string)row.device_serial, (long)row.sale_id));
        }
    }

    [Fact]
    public void CashSyncComparesBookDeviceAndCount()
    {
        // Serial and fiscal memory match the known ones unless serial is overridden. Turnover goes
        // in the first day-total slot.
        CashSyncInput In(long book, long device, long pending = 0, long turnover = 0, string serial = "DT1") => new CashSyncInput
        {
            KnownSerial = "DT1", KnownFiscalMemory = "FM1", Serial = serial, FiscalMemory = "FM1",
            BookCents = book, DeviceCashCents = device, KochanPendingCashCents = pending, DeviceDayTotalsCents = new[] { turnover, 0L },
        };
        // Book 1000 equals device 800 plus 200 pending, so they agree.
        Assert.Equal(CashSyncKind.InStep, CashSync.Decide(In(1000, 800, pending: 200)).Kind);
        Assert.Equal(CashSyncKind.DeviceChanged, CashSync.Decide(In(1000, 1000, serial: "DT2")).Kind);
        Assert.Equal(CashSyncKind.DeviceAbove, CashSync.Decide(In(1000, 1200)).Kind);
        // The device shows 0 with no turnover, so the book's 1000 and the 100 pending are carried
        // over. With turnover 500, the same 0 counts as in step.
        var carry = CashSync.Decide(In(1000, 0, pending: 100));
        Assert.Equal((CashSyncKind.CarryOver, 1000L, 100L), (carry.Kind, carry.BookCents, carry.KochanPendingCents));
        Assert.Equal(CashSyncKind.InStep, CashSync.Decide(In(1000, 0, turnover: 500)).Kind);

        // The third argument, 9800, gives book diff 9800 − 10000 = −200, device diff 9800 − 9500 =
        // 300, and collect 9800 − 2000 = 7800.
        var close = CashSync.Close(10000, 9500, 9800, 2000);
        Assert.Equal((-200L, 300L, 7800L, 2000L), (close.BookDiffCents, close.DeviceDiffCents, close.CollectCents, close.ReserveCents));
        var reconcile = CashSync.Close(10000, 10000, 10000, 10000);
        Assert.Equal((0L, 0L, 0L), (reconcile.BookDiffCents, reconcile.DeviceDiffCents, reconcile.CollectCents));
    }

    [Fact]
    public void ItemImagesAreStoredAndMatchedByCodeAndName()
    {
        using var root = new TempRoot();
        var db = NewDb();
        Catalogue(db);
        var images = new ItemImageRepository(db);
        images.Set(1, new byte[] { 1, 2, 3 }, 1);
        // A second Set for item 1 replaces its image.
        images.Set(1, new byte[] { 4, 5 }, 1);
        images.Set(3, new byte[] { 6 }, 1);
        Assert.Equal(new byte[] { 4, 5 }, images.Get(1));
        Assert.Equal(new[] { "123", "200" }, images.All().Select(r => r.Code));
        Assert.Equal(new byte[] { 6 }, new ItemRepository(db).GetItemImages(new[] { 3, 2 })[3]);
        // KeyMaps keys item ids by code and by lower-cased name.
        images.KeyMaps(out var byCode, out var byName);
        Assert.Equal((1, 3), (byCode["123"], byName["сок"]));
        // Setting null removes the image.
        images.Set(1, null, 1);
        Assert.Null(images.Get(1));
    }

    [Fact]
    public void UnpIsCountedPerDeviceAndOperatorCode()
    {
        using var root = new TempRoot();
        var settings = new SettingsRepository(NewDb());
        // The UNP is serial, operator code and a seven-digit counter kept per serial and code. A
        // lower-case code is upper-cased and starts its own counter.
        Assert.Equal("DT000001-0001-0000001", UnpCounter.Next("DT000001", "0001", settings));
        Assert.Equal("DT000001-0001-0000002", UnpCounter.Next("DT000001", "0001", settings));
        Assert.Equal("DT000001-AB2C-0000001", UnpCounter.Next("DT000001", "ab2c", settings));
        // The test rejects a code containing 1, one starting with O, and one of three characters.
        Assert.True(UnpCounter.IsValidCode("AB2C"));
        Assert.False(UnpCounter.IsValidCode("AB1C"));
        Assert.False(UnpCounter.IsValidCode("OB2C"));
        Assert.False(UnpCounter.IsValidCode("AB2"));
    }

    [Fact]
    public void SaleDraftIsSavedListedAndDeleted()
    {
        using var root = new TempRoot();
        var kind = Drafts.SaleFor(3);
        var doc = new DraftDoc { OperatorId = 3, Note = "маса 4" };
        doc.Lines.Add(new DraftLine { ItemId = 1, Code = "123", QtyText = "1.5", PriceMicro = 2500000 });
        Drafts.Save(kind, doc);
        Drafts.Save(Drafts.SaleFor(4), new DraftDoc());
        var back = Drafts.Load(kind);
        Assert.Equal(("маса 4", "1.5"), (back.Note, back.Lines[0].QtyText));
        // Two drafts were saved but only one sale draft is listed. The other one has no lines.
        Assert.Equal(kind, Assert.Single(Drafts.SaleDrafts()).Kind);
        Drafts.Delete(kind);
        Assert.False(Drafts.Exists(kind));
        // Drafts are files named by kind plus .json in Drafts.Dir. An unreadable one loads as
        // null, and Exists then reports false.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Drafts.Dir, kind + ".json"), "{broken");
        Assert.Null(Drafts.Load(kind));
        Assert.False(Drafts.Exists(kind));
    }

    [Fact]
    public void KeyGestureIsHeldByOneAction_TheActionItIsTakenFromIsLeftUnbound()
    {
        using var root = new TempRoot();
        var keys = new KeyBindingRepository(NewDb());
        keys.Set("Pay", "F5");
        keys.Set("Search", "F2");
        // F2 given again as f2 moves from Search to Lock, so Search is unbound and no longer
        // listed. Rebinding Pay replaces F5.
        keys.Set("Lock", "f2");
        keys.Set("Pay", "Ctrl+F5");
        // The gesture is stored as typed, so lookups need a case-insensitive comparer.
        Assert.Equal(new[] { ("Lock", "f2"), ("Pay", "Ctrl+F5") }, keys.GetAll().Select(b => (b.Action, b.Gesture)));
        // The sale screen's dictionary (ReloadBindings) can be built from what is stored.
        Assert.Equal("Lock", keys.GetAll().ToDictionary(b => b.Gesture, b => b.Action, StringComparer.OrdinalIgnoreCase)["F2"]);
    }
}
