/*
 * Tests the back-office administration pieces against a freshly migrated database. They cover
 * report SQL built by ReportSqlBuilder over sales inserted through SaleRepository, the group
 * tree's refusal of cycles, the local HTTP ApiService as it starts and stops, and advanced
 * settings saved through AdvancedCatalog and read back by the code that uses them. Each test
 * builds its own database with NewDb, so the seeded reports and VAT groups exist before any
 * repository is used. The helpers Sale and Codes shorten inserting closed sales and collecting the
 * Код column of a report run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Printing;
using Torvetia.Core.Services.Reports;
using Torvetia.Admin;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;
using Xunit;

namespace Torvetia.Tests;

public class AdminTests
{
    /// <summary>
    /// The schema and its seeded rows (reports, VAT groups) must exist before any repository runs,
    /// so the Db is migrated before it is returned.
    /// </summary>
    private static Db NewDb()
    {
        var db = new Db();
        new MigrationRunner(db).Run();
        return db;
    }

    /// <summary>
    /// Inserts one closed sale (Status 2) whose total is the sum of its line cents. Each line's
    /// code is "A" plus the item id, so item 5 shows as "A5" and report rows can be matched to
    /// items. Every line carries VAT letter Б at 20 percent.
    /// </summary>
    private static void Sale(Db db, int userId, DateTime closedUtc, params (int Item, decimal Qty, long Cents)[] lines)
    {
        var s = new Sale { SaleNo = 1, Status = 2, OperatorUserId = userId, OpenedUtc = closedUtc, ClosedUtc = closedUtc, TotalCents = lines.Sum(l => l.Cents) };
        foreach (var l in lines)
            s.Lines.Add(new SaleLine { ItemId = l.Item, ItemCode = "A" + l.Item, ItemName = "Артикул " + l.Item, VatLetter = "Б", VatRatePercent = 20, Qty = l.Qty, TotalCents = l.Cents });
        new SaleRepository(db).Insert(s);
    }

    /// <summary>
    /// Builds the report query for the period, the optional user and the group or item rows, then
    /// runs it with Dapper's dynamic Query. It reads the Код column of each row as a string,
    /// keeping the order the report's SQL returns.
    /// </summary>
    private static List<string> Codes(Db db, string sql, DateTime from, DateTime to, int? user, params PrintTaskRow[] rows)
    {
        var query = ReportSqlBuilder.Build(sql, from, to, user, rows, out var args);
        using (var c = db.Open())
            return c.Query(query, args).Select(r => (string)((IDictionary<string, object>)r)["Код"]).ToList();
    }

    [Fact]
    public void ReportRunsForThePeriodUserAndItemsOfAGroupWithItsSubgroups()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var admin = new AdminRepository(db);
        int drinks = admin.SaveGroup(1, new Group { Name = "Напитки" }, 1);
        int juice = admin.SaveGroup(1, new Group { Name = "Сокове", ParentId = drinks }, 1);
        int food = admin.SaveGroup(1, new Group { Name = "Храни" }, 1);
        int Item(string code, int group) => admin.SaveItem(new Item { Code = code, Name = code, GroupId = group, VatGroupId = 2, PriceMicro = 1000000, Unit = "бр." }, 1);
        int water = Item("W", drinks), orange = Item("O", juice), apple = Item("J", juice), bread = Item("B", food);
        var now = DateTime.UtcNow;
        // User 1 sells one item of each group today and user 2 sells only bread. A third sale,
        // dated three days back, sells water.
        Sale(db, 1, now, (water, 2, 200), (orange, 1, 300), (apple, 1, 250), (bread, 1, 150));
        Sale(db, 2, now, (bread, 3, 450));
        Sale(db, 1, now.AddDays(-3), (water, 1, 100));

        var reports = new ReportRepository(db).All();
        var byItem = reports.Single(r => r.Name == "Продажби по артикули").Sql;
        DateTime today = DateTime.Today, tomorrow = DateTime.Today.AddDays(1);
        // With no user and no rows, each item sold today appears once. The expected list is
        // sorted, so the report's own row order must match that sorted order.
        Assert.Equal(new[] { "A" + bread, "A" + apple, "A" + orange, "A" + water }.OrderBy(x => x), Codes(db, byItem, today, tomorrow, null));
        // The group takes its subgroup too; an excluded item of it drops out; another user's sale and older days stay out.
        Assert.Equal(new[] { "A" + orange, "A" + water }.OrderBy(x => x),
            Codes(db, byItem, today, tomorrow, 1, new PrintTaskRow { Id = drinks }, new PrintTaskRow { IsItem = true, Id = apple, Exclude = true }));
        // Only the three-day-old water sale falls in the window from three days back to two days
        // back.
        Assert.Equal(new[] { "A" + water }, Codes(db, byItem, today.AddDays(-3), today.AddDays(-2), null));
        using (var c = db.Open())
        {
            // User 2's only line is 3 bread for 450 cents, so Кол-во is 3 and Сума, € is 4.5,
            // which shows the report turns cents into euros.
            var row = (IDictionary<string, object>)c.Query(ReportSqlBuilder.Build(byItem, today, tomorrow, 2, null, out var args), args).Single();
            Assert.Equal(3.0, Convert.ToDouble(row["Кол-во"]));
            Assert.Equal(4.5, Convert.ToDouble(row["Сума, €"]));
            // Every report that ships runs on the schema.
            foreach (var r in reports)
                c.Query(ReportSqlBuilder.Build(r.Sql, today, tomorrow, null, new[] { new PrintTaskRow { Id = food } }, out var a), a).ToList();
        }
        // Describe renders a group row as the group with its subgroups and an excluded item row as
        // без артикул, joined by "; ". Null rows give an empty string.
        Assert.Equal("група #3 с подгрупите; без артикул #7",
            ReportSqlBuilder.Describe(new[] { new PrintTaskRow { Id = 3 }, new PrintTaskRow { IsItem = true, Id = 7, Exclude = true } }));
        Assert.Equal("", ReportSqlBuilder.Describe(null));
    }

    [Fact]
    public void GroupMovesRefuseAPlaceUnderItselfOrItsSubgroups()
    {
        using var root = new TempRoot();
        var admin = new AdminRepository(NewDb());
        // SaveGroup fills Id on the group it is passed, which the next group then uses as its
        // ParentId. The first argument scopes the tree: groups saved under 2 do not appear in
        // Groups(1).
        var top = new Group { Name = "Горна" };
        admin.SaveGroup(2, top, 1);
        var mid = new Group { Name = "Средна", ParentId = top.Id };
        admin.SaveGroup(2, mid, 1);
        var low = new Group { Name = "Долна", ParentId = mid.Id };
        admin.SaveGroup(2, low, 1);

        // Placing top under low (its grandchild) or under itself would close a loop, so both saves
        // throw InvalidOperationException.
        top.ParentId = low.Id;
        Assert.Throws<InvalidOperationException>(() => admin.SaveGroup(2, top, 1));
        top.ParentId = top.Id;
        Assert.Throws<InvalidOperationException>(() => admin.SaveGroup(2, top, 1));
        // Once low is moved to the root, top may go under it and mid stays under top. The expected
        // list is in alphabetical name order.
        low.ParentId = null;
        admin.SaveGroup(2, low, 1);
        top.ParentId = low.Id;
        admin.SaveGroup(2, top, 1);
        Assert.Equal(new[] { ("Горна", (int?)low.Id), ("Долна", null), ("Средна", top.Id) }, admin.Groups(2).Select(g => (g.Name, g.ParentId)));
        Assert.Empty(admin.Groups(1));
    }

    [Fact]
    public async System.Threading.Tasks.Task ApiServiceAnswersOnThisMachineWhileItRuns()
    {
        // Binding to port 0 lets the OS pick a free port. The listener is then stopped so the
        // service can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The service reads its port through the delegate. A port of "0" makes Start return the
        // message Невалиден порт., while a successful Start returns null.
        var service = new ApiService(() => port.ToString());
        Assert.Equal("Невалиден порт.", new ApiService(() => "0").Start());
        Assert.Null(service.Start());
        try
        {
            Assert.True(service.IsRunning);
            using var http = new HttpClient();
            // The service's root URL answers with text that starts with AppName.Full.
            Assert.StartsWith(AppName.Full, await http.GetStringAsync(service.Url));
        }
        finally
        {
            service.Stop();
        }
        // After Stop, IsRunning is false, Url is null and the port no longer answers. The 5-second
        // timeout bounds the wait for the failed request.
        Assert.False(service.IsRunning);
        Assert.Null(service.Url);
        using var again = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        await Assert.ThrowsAnyAsync<Exception>(() => again.GetStringAsync("http://localhost:" + port + "/"));
    }

    [Fact]
    public void AdvancedSettingsWriteTheValuesTheirReadersCompare()
    {
        using var root = new TempRoot();
        var settings = new SettingsRepository(NewDb());
        // As the advanced tab saves an edited value: under the entry's scope and key, normalized.
        void Save(string key, string value) { var s = AdvancedCatalog.Find(key); settings.Set(s.Scope, s.Key, s.Normalize(value)); }

        // The options offered for RulesPreview must parse, in order, to Off, On and Auto.
        // FiscalLineName's options must parse to every enum value in the order Enum.GetValues
        // gives, so the tab can only store values the readers accept.
        Assert.Equal(new[] { RulesPreviewMode.Off, RulesPreviewMode.On, RulesPreviewMode.Auto },
            AdvancedCatalog.Find(SettingsKeys.RulesPreview).Options.Select(o => SaleOptions.ParseRulesPreview(o.Value)));
        Assert.Equal(Enum.GetValues<FiscalLineNameMode>(),
            AdvancedCatalog.Find(SettingsKeys.FiscalLineName).Options.Select(o => SaleOptions.ParseFiscalLineName(o.Value)));
        // With nothing saved, selling without a fiscal device is blocked. Saving the second option
        // of SELL_NO_FISCAL lifts the block.
        Assert.True(FiscalFactory.BlockWithoutDevice(settings));
        Save("SELL_NO_FISCAL", AdvancedCatalog.Find("SELL_NO_FISCAL").Options[1].Value);
        Assert.False(FiscalFactory.BlockWithoutDevice(settings));
        Save(SettingsKeys.FiscalMode, "1");
        Assert.NotEqual(SettingsKeys.FiscalModeOff, settings.Get(SettingsKeys.Point, SettingsKeys.FiscalMode, SettingsKeys.FiscalModeOff), StringComparer.OrdinalIgnoreCase);
        // Normalize turns the edited "1" of the type entry into "fptr" before it is stored under
        // scope device.
        Save("type", "1");
        Assert.Equal("fptr", settings.Get("device", "type", ""));
        Save(SettingsKeys.CancelAsOperationReturn, "true");
        Assert.True(settings.GetBool(SettingsKeys.Sale, SettingsKeys.CancelAsOperationReturn, false));
        // Three backdate days let a cashier backdate sales to today minus three days.
        Save(Sk.BackdateDays, "3");
        Assert.Equal(DateTime.Today.AddDays(-3), BackdateHelper.GetEarliestBackdate(new User { Role = UserRole.Cashier }, settings));
    }
}
