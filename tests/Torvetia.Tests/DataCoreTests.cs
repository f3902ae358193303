/*
 * Tests the data layer: creating and migrating the SQLite database, refusing a newer schema, the
 * settings store and its pending queue, user lookup and passwords, and backup, restore and reset
 * through BackupService. Each test opens a TempRoot first, and the path assertion expects the Db
 * to sit as torvetia.db in that directory. The last test changes BackupService's static setting
 * keys and puts the defaults back in finally.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Data;
using Xunit;

namespace Torvetia.Tests;

public class DataCoreTests
{
    private static Db NewDb()
    {
        var db = new Db();
        new MigrationRunner(db).Run();
        return db;
    }

    [Fact]
    public void NewDatabaseIsCreatedAndMigratedOnce()
    {
        using var root = new TempRoot();
        var db = NewDb();
        // A second Run changes nothing: user_version equals AppSchema and version 1 is recorded
        // only once.
        new MigrationRunner(db).Run();
        Assert.Equal(Path.Combine(root.Dir, "torvetia.db"), db.DbPath);
        using var c = db.Open();
        Assert.Equal(MigrationRunner.AppSchema, c.ExecuteScalar<int>("PRAGMA user_version"));
        Assert.Equal(1, c.ExecuteScalar<int>("SELECT COUNT(*) FROM schema_version WHERE version = 1"));
    }

    [Fact]
    public void NewerSchemaIsRefusedUnlessAdopted()
    {
        using var root = new TempRoot();
        var db = NewDb();
        int app = MigrationRunner.AppSchema;
        using (var c = db.Open())
            c.Execute("INSERT INTO schema_version (version, name, min_schema, app_version, applied_utc) VALUES (@v, 'x', @v, '9.9', '')", new { v = app + 1 });
        var ex = Assert.Throws<DbNewerException>(() => new MigrationRunner(db).Run());
        Assert.Equal(app + 1, ex.DbVersion);
        Assert.Equal(app, ex.AppVersion);
        Assert.False(ex.Compatible);
        Assert.Equal("9.9", ex.CompatNote);
        new MigrationRunner(db).Run(adopt: true);
    }

    [Fact]
    public void SettingsRoundTripAndPendingSettingsAreApplied()
    {
        using var root = new TempRoot();
        var settings = new SettingsRepository(NewDb());
        Assert.Null(settings.Get("App", "Name", null));
        settings.Set("App", "Name", "Каса 1");
        settings.Set("App", "Flag", "1");
        Assert.Equal("Каса 1", settings.Get("App", "Name", null));
        Assert.True(settings.GetBool("App", "Flag", false));
        // Setting null removes the value, so Get falls back to the default it is given.
        settings.Set("App", "Name", null);
        Assert.Equal("x", settings.Get("App", "Name", "x"));

        // PendingSettings queues a value outside the database, tab included. ApplyTo writes the
        // queued values, returns how many it applied, and leaves nothing queued, so a second call
        // returns 0.
        new PendingSettings().Set("DEVICE", "Port", "COM3\tA");
        Assert.Equal(1, PendingSettings.ApplyTo(settings));
        Assert.Equal("COM3\tA", settings.Get("DEVICE", "Port", null));
        Assert.Equal(0, PendingSettings.ApplyTo(settings));
    }

    [Fact]
    public void UsersAreFoundByPinAndNameAndPasswordsVerified()
    {
        using var root = new TempRoot();
        var users = new UserRepository(NewDb());
        // Default users are seeded, including admin with password admin.
        Seed.EnsureDefaultUsers(users);
        Assert.True(users.VerifyPassword("admin", "admin"));

        int id = users.Add(new User { UserName = "ivan", DisplayName = "Иван", OperatorNo = 2, UnpCode = "AAAA" }, "secret", "4321");
        Assert.Equal(id, users.FindByPin("4321").Id);
        Assert.Equal("Иван", users.FindByUserName("IVAN").DisplayName);
        Assert.True(users.VerifyPassword("ivan", "secret"));
        Assert.False(users.VerifyPassword("ivan", "wrong"));
        Assert.Null(users.FindByPin("1111"));
        // Lookups ignore case: IVAN finds ivan, and UnpCode aaaa clashes with the existing AAAA.
        Assert.Throws<InvalidOperationException>(() => users.Add(new User { UserName = "maria", DisplayName = "Мария", UnpCode = "aaaa" }, "x", null));

        // A blocked PIN no longer logs in but is still taken.
        users.BlockPin(id);
        Assert.Null(users.FindByPin("4321"));
        Assert.True(users.PinInUse("4321", 0));
    }

    [Fact]
    public void BackupIsRestoredBeforeTheDatabaseOpens()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var settings = new SettingsRepository(db);
        settings.Set("App", "Name", "before");
        var backup = new BackupService(db, settings);
        Assert.True(backup.Run("test").Ok);
        var copy = backup.ListBackups().Single();

        settings.Set("App", "Name", "after");
        // RequestRestore only schedules the restore. ApplyPendingRestore, run on the database
        // path, copies the backup back and returns its name, so the setting reads before again. It
        // returns null once nothing is pending.
        backup.RequestRestore(copy.FullName, "note");
        Assert.Equal(copy.Name, BackupService.ApplyPendingRestore(db.DbPath));
        Assert.Equal("before", settings.Get("App", "Name", null));
        Assert.Null(BackupService.ApplyPendingRestore(db.DbPath));
    }

    [Fact]
    public void ResetEmptiesTheSales_AndTheSeededVatGroupsAndReportsAreAsInANewDatabase()
    {
        using var root = new TempRoot();
        var db = NewDb();
        // Fingerprint of the seeded VAT groups and reports, used to compare the database before
        // and after the reset.
        string Seeded() { using var c = db.Open(); return string.Join("|", c.Query<string>("SELECT id || letter || rate_percent FROM vat_groups ORDER BY id")
            .Concat(c.Query<string>("SELECT id || name || min_role || own_only || sql FROM reports ORDER BY id"))); }
        var fresh = Seeded();
        using (var c = db.Open()) c.Execute("UPDATE vat_groups SET rate_percent = 5; UPDATE reports SET min_role = 2");
        new SaleRepository(db).Insert(new Sale { SaleNo = 1, Status = 2, OperatorUserId = 1, OpenedUtc = DateTime.UtcNow, TotalCents = 100 });

        // The reset must bring back the seeded rates and report roles that were overwritten, and
        // leave no sales.
        new BackupService(db, new SettingsRepository(db)).ResetToEmpty("test");
        Assert.Equal(fresh, Seeded());
        using (var c = db.Open()) Assert.Equal(0, c.ExecuteScalar<int>("SELECT COUNT(*) FROM sales"));
    }

    [Fact]
    public void BackupReadsItsSettingsUnderTheKeysTheProgramHandsIt()
    {
        using var root = new TempRoot();
        var db = NewDb();
        var settings = new SettingsRepository(db);
        BackupService.Scope = "App";
        BackupService.KeepKey = "BkKeep";
        BackupService.EnabledKey = "BkOn";
        try
        {
            var backup = new BackupService(db, settings);
            // Keeping 1 backup leaves a single copy after two runs. Turning the enabled key to 0
            // makes Run fail.
            settings.Set("App", "BkKeep", "1");
            Assert.True(backup.Run("a").Ok);
            Assert.True(backup.Run("b").Ok);
            Assert.Single(backup.ListBackups());
            settings.Set("App", "BkOn", "0");
            Assert.False(backup.Run("c").Ok);
        }
        finally
        {
            (BackupService.Scope, BackupService.KeepKey, BackupService.EnabledKey) = ("Backup", "Keep", "Enabled");
        }
    }
}
