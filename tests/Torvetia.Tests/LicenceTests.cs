/*
 * Covers licensing, the demo period, build expiry, signed module gates, the update check and the
 * demo data helpers. Each test uses its own migrated database, files or local HTTP server. Manager
 * builds a LicenseManager over fresh settings and loads it, and LicenseGate's static answers then
 * follow the licence file the test has just written, or its absence. DemoAnchor keeps its start in
 * a private static field, which the demo test sets by reflection and clears in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;
using Torvetia.Data;
using Torvetia.Extensions;
using Torvetia.Services;
using Xunit;

namespace Torvetia.Tests;

public class LicenceTests
{
    private static LicenseManager Manager()
    {
        // Each call builds a fresh database and loads licence state, including any licence file
        // already on disk.
        var db = new Db();
        new MigrationRunner(db).Run();
        var lic = new LicenseManager(new SettingsRepository(db));
        lic.Load();
        return lic;
    }

    [Fact]
    public void NewInstallIsTheDemoOfTheAnchor()
    {
        using var root = new TempRoot();
        var lic = Manager();
        // With no licence file nothing governs. BlockNewSale returns null, while a blocked state
        // returns a reason.
        Assert.False(lic.Governs || lic.HasLicense || LicenseGate.Governs);
        Assert.Null(LicenseGate.BlockNewSale());

        // The anchor's start, as DemoAnchor keeps it for the process (its store needs the hidden table).
        var start = typeof(DemoAnchor).GetField("_memoStart", BindingFlags.NonPublic | BindingFlags.Static)!;
        var now = DateTime.UtcNow;
        try
        {
            // A start 10 days back gives an expiry 50 days ahead, so the demo runs 60 days from
            // its start.
            start.SetValue(null, (DateTime?)now.AddDays(-10));
            Assert.Equal(now.AddDays(50), DemoAnchor.ExpiryUtc);
            Assert.Equal(DemoState.Ok, DemoLicense.Evaluate(now, null, DemoAnchor.ExpiryUtc).State);
            // At 55 days in, 5 days remain and Evaluate warns. The second argument is a last-use
            // stamp one hour earlier.
            start.SetValue(null, (DateTime?)now.AddDays(-55));
            Assert.Equal(DemoState.Warning, DemoLicense.Evaluate(now, DemoLicense.NowIso(now.AddHours(-1)), DemoAnchor.ExpiryUtc).State);
            // At 61 days in, the demo has ended: it is blocked and NeedsContact is set.
            start.SetValue(null, (DateTime?)now.AddDays(-61));
            var ended = DemoLicense.Evaluate(now, null, DemoAnchor.ExpiryUtc);
            Assert.True(ended.State == DemoState.Blocked && ended.NeedsContact);
            // A clock put back behind the last use does not give the days back.
            start.SetValue(null, (DateTime?)now.AddDays(-10));
            // Evaluating at a time 20 days before the recorded last use blocks, even though the
            // expiry is still 50 days away.
            Assert.Equal(DemoState.Blocked, DemoLicense.Evaluate(now.AddDays(-20), DemoLicense.NowIso(now), DemoAnchor.ExpiryUtc).State);
        }
        finally { start.SetValue(null, null); }
    }

    [Fact]
    public void BuildLifeWarnsThenExpiresAndTheClockCannotGoBack()
    {
        var build = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // Evaluate takes the build date, the current time, an optional later timestamp and an id
        // that the warning message includes.
        var fresh = BuildLife.Evaluate(build, build.AddDays(100), null, "i1");
        Assert.False(fresh.Expired || fresh.Warn);
        Assert.Equal(build.AddDays(BuildLife.LifeDays), fresh.ExpiryUtc);
        // Ten days before LifeDays runs out, it warns but has not expired.
        var warn = BuildLife.Evaluate(build, build.AddDays(BuildLife.LifeDays - 10), null, "i1");
        Assert.True(warn.Warn && !warn.Expired && warn.Message.Contains("i1"));
        Assert.True(BuildLife.Evaluate(build, build.AddDays(BuildLife.LifeDays + 1), null, "i1").Expired);
        // A third timestamp past the end expires the build even though the clock reads day 100, so
        // turning the clock back does not help.
        Assert.True(BuildLife.Evaluate(build, build.AddDays(100), build.AddDays(BuildLife.LifeDays + 1), "i1").Expired);
    }

    [Fact]
    public void LicenceFileWithABadSignatureIsRejected()
    {
        using var root = new TempRoot();
        // This installation's own machine code goes into the payload, so only the signature on the
        // second line fails to match.
        var machine = Manager().MachineCode;
        File.WriteAllLines(LicenseManager.LicensePath, new[]
        {
            "{\"product\":\"Torvetia\",\"licenseNo\":\"ABCD1234EFGH\",\"plan\":\"Pro\",\"extended\":true,\"validUntil\":\"2099-12-31\",\"machine\":\"" + machine + "\"}",
            Convert.ToBase64String(new byte[256]),
            "k1"
        });
        var lic = Manager();
        // A licence file that is present but refused still makes the manager and gate govern.
        // There is then no usable licence and no extended reports, and BlockNewSale returns a
        // reason.
        Assert.True(lic.Governs && LicenseGate.Governs);
        Assert.False(lic.HasLicense || lic.Status.HasUsableLicense || LicenseGate.CanRunExtendedReports);
        Assert.NotNull(LicenseGate.BlockNewSale());
    }

    [Fact]
    public void ModuleGateRefusesMissingMalformedOtherVersionAndWronglySignedGates()
    {
        using var root = new TempRoot();
        var dll = Path.Combine(root.Dir, "Torvetia.Nelms.dll");
        File.WriteAllBytes(dll, Encoding.UTF8.GetBytes("module"));
        // The gate has to name this lowercase hex SHA-256 of the module file. Every gate below
        // carries the right hash, so each fails for its own reason.
        string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dll))).ToLowerInvariant();
        // Why writes the given lines as the .gate file next to the module if any are given,
        // requires SignatureOk to fail and returns its reason.
        string Why(params string[] gate)
        {
            if (gate.Length > 0) File.WriteAllLines(dll + ".gate", gate);
            Assert.False(ModuleGate.SignatureOk("Nelms", dll, out var why));
            return why;
        }
        Assert.Contains("липсва", Why());
        Assert.Contains("повреден", Why(ModuleGate.Canonical("Nelms", Runtime.Version, sha, "k1")));
        Assert.Contains("версия", Why(ModuleGate.Canonical("Nelms", "1.0.0.0", sha, "k1"), "AAAA"));
        Assert.Contains("подпис", Why(ModuleGate.Canonical("Nelms", Runtime.Version, sha, "k1"), Convert.ToBase64String(new byte[256])));
    }

    [Fact]
    public void UpdateCheckReadsTheManifestOfALocalServer()
    {
        using var root = new TempRoot();
        var package = Encoding.UTF8.GetBytes("package");
        string sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        // Manifest builds the JSON with the real package hash unless another hash is given.
        string Manifest(string version, string product = "Torvetia", string sum = null) =>
            "{\"product\":\"" + product + "\",\"version\":\"" + version + "\",\"published\":\"2026-11-01\",\"notes\":\"n\",\"url\":\"pkg.zip\",\"sha256\":\"" + (sum ?? sha) + "\"}";
        var files = new Dictionary<string, byte[]>
        {
            ["/new.json"] = Encoding.UTF8.GetBytes(Manifest("99.0.0.0")),
            ["/old.json"] = Encoding.UTF8.GetBytes(Manifest("1.0.0.0")),
            ["/other.json"] = Encoding.UTF8.GetBytes(Manifest("99.0.0.0", "Other")),
            ["/bad.json"] = Encoding.UTF8.GetBytes(Manifest("99.0.0.0", sum: new string('0', 64))),
            ["/pkg.zip"] = package,
        };
        // Serve returns the running listener and its base URL. Disposing the listener at the end
        // of the test ends its serving loop.
        using var server = Serve(files, out var url);

        // The arguments are the manifest URL, a date, a timeout in milliseconds and the product
        // name the manifest must carry.
        var r = UpdateService.Check(url + "new.json", "2026-10-01", 5000, "Torvetia");
        Assert.True(r.Error == null && r.HasUpdate && r.Version == "99.0.0.0");
        // The manifest's relative url is resolved against the manifest's own address.
        Assert.Equal(url + "pkg.zip", r.Manifest.Url);
        var zip = Path.Combine(root.Dir, "u.zip");
        // Download saves the package, checks it against sha256 and returns the file's path.
        Assert.Equal(package, File.ReadAllBytes(UpdateService.Download(r.Manifest, zip, 5000)));

        var old = UpdateService.Check(url + "old.json", null, 5000, "Torvetia");
        // A version older than the running one is reported as no update and no error.
        Assert.True(old.Error == null && !old.HasUpdate);
        // Another product, the date 2026-12-01 instead of 2026-10-01, and a missing manifest
        // answered with 404 each come back as an Error, not as an exception.
        Assert.NotNull(UpdateService.Check(url + "other.json", null, 5000, "Torvetia").Error);
        Assert.NotNull(UpdateService.Check(url + "new.json", "2026-12-01", 5000, "Torvetia").Error);
        Assert.NotNull(UpdateService.Check(url + "missing.json", null, 5000, "Torvetia").Error);
        var bad = UpdateService.Check(url + "bad.json", null, 5000, "Torvetia");
        // A hash mismatch throws InvalidDataException and leaves no file at the target path.
        Assert.Throws<InvalidDataException>(() => UpdateService.Download(bad.Manifest, zip, 5000));
        Assert.False(File.Exists(zip));

        // CoveredBySupport is true with no support end, and true when the publish date falls on
        // the end date; one day later is not covered.
        Assert.True(UpdateService.CoveredBySupport("2026-11-01", null));
        Assert.True(UpdateService.CoveredBySupport("2026-11-01", new DateTime(2026, 11, 1)));
        Assert.False(UpdateService.CoveredBySupport("2026-11-02", new DateTime(2026, 11, 1)));
    }

    [Fact]
    public void DemoStartEvidenceIsTheEarliestSale()
    {
        using var root = new TempRoot();
        var db = new Db();
        new MigrationRunner(db).Run();
        // A database with no sales gives null.
        Assert.Null(DemoEvidence.EarliestUtc(db));
        var sales = new SaleRepository(db);
        var early = new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Utc);
        // The later sale is inserted first and has the lower number, so the result must come from
        // OpenedUtc, not from insertion order or SaleNo.
        sales.Insert(new Sale { SaleNo = 1, Status = 2, OperatorUserId = 1, OpenedUtc = early.AddDays(5) });
        sales.Insert(new Sale { SaleNo = 2, Status = 2, OperatorUserId = 1, OpenedUtc = early });
        Assert.Equal(early, DemoEvidence.EarliestUtc(db));
    }

    [Fact]
    public void DemoContentFillsAnEmptyCatalogueOnly()
    {
        using var root = new TempRoot();
        var db = new Db();
        new MigrationRunner(db).Run();
        Assert.True(DemoContent.IsEmpty(db));
        // Apply fills the empty catalogue and returns how many items it added. Each item must have
        // a price, a VAT letter and a group.
        int count = DemoContent.Apply(db, 1);
        Assert.False(DemoContent.IsEmpty(db));
        var items = new ItemRepository(db).GetTileItems();
        Assert.Equal(count, items.Count);
        Assert.All(items, i => Assert.True(i.PriceMicro > 0 && i.VatLetter != null && i.GroupId > 0));
    }

    /// <summary>A small HTTP server on 127.0.0.1 that serves the given paths (404 for others).</summary>
    private static HttpListener Serve(Dictionary<string, byte[]> files, out string url)
    {
        // Binding to port 0 lets the system pick a free port, which is read and released so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = "http://127.0.0.1:" + port + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // Requests are served on a background task while the listener runs. Once it stops,
        // GetContextAsync throws and the loop returns.
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The path is matched exactly against the request URL's absolute path; any other
                // path gets 404 with no body.
                if (files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                else
                    ctx.Response.StatusCode = 404;
                // Closing the response sends it and ends this request before the next is awaited.
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
