/*
 * Tests the setup program's switch parsing, its .NET Framework release check and installer
 * extraction, and how AppPaths picks the data root. Data-root tests use TempRoot to redirect
 * environment variables to a fresh temporary folder, and the install test checks only the files
 * written before the expected exception.
 */
extern alias setup;
using System;
using System.IO;
using setup::Torvetia.Setup;
using Torvetia.Core.Services;
using Torvetia.Services;
using Xunit;

namespace Torvetia.Tests;

public class SetupTests
{
    [Fact]
    public void SetupArgs_ReadsEverySwitch_AndIgnoresUnknown()
    {
        // Keys are matched in either case (/DIR and /from), the quotes around the DIR value are
        // expected to be stripped, and /whatever is ignored.
        var a = new SetupArgs(new[] { "/S", "/uninstall", "/nodesktop", "/nostartmenu", "/launch",
            "/DIR=\"D:\\Kasa X\"", "/from=C:\\Old", "/whatever" });
        Assert.True(a.Silent && a.Uninstall && a.NoDesktop && a.NoStartMenu && a.Launch);
        Assert.Equal("D:\\Kasa X", a.Dir);
        Assert.Equal("C:\\Old", a.From);

        // A lone unknown switch leaves every flag false and Dir null.
        var none = new SetupArgs(new[] { "/unknown" });
        Assert.False(none.Silent || none.Uninstall || none.NoDesktop || none.NoStartMenu || none.Launch);
        Assert.Null(none.Dir);
    }

    [Fact]
    public void NetFxCheck_ReadsTheForcedRelease()
    {
        // Clearing the variable in finally keeps the forced release away from other tests, even
        // when an assertion fails.
        try
        {
            // The variable forces the reported release: 461808 reads as 4.7.2 and falls short of
            // Has48, while 533320 reads as 4.8.1 and satisfies it.
            Environment.SetEnvironmentVariable("UITEST_NETFX_RELEASE", "461808");
            Assert.Equal(461808, NetFxCheck.InstalledRelease());
            Assert.False(NetFxCheck.Has48);
            Assert.Equal("4.7.2", NetFxCheck.Describe(NetFxCheck.InstalledRelease()));
            Environment.SetEnvironmentVariable("UITEST_NETFX_RELEASE", "533320");
            Assert.True(NetFxCheck.Has48);
            Assert.Equal("4.8.1", NetFxCheck.Describe(NetFxCheck.InstalledRelease()));
        }
        finally { Environment.SetEnvironmentVariable("UITEST_NETFX_RELEASE", null); }
    }

    [Fact]
    public void Install_ExtractsTheProgram_AndASecondInstallOverwritesIt()
    {
        using var t = new TempRoot();
        var dir = Path.Combine(t.Dir, "app");
        var exe = Path.Combine(dir, "Torvetia.exe");
        // Extraction runs anywhere; the steps after it (folder rights, registration under HKCU) need Windows.
        Assert.ThrowsAny<Exception>(() => Installer.Install(dir, false, false, null));
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(dir, "Torvetia.Core.dll")));
        // Marker text in the exe lets the second install show that it overwrites existing files.
        File.WriteAllText(exe, "old");
        Assert.ThrowsAny<Exception>(() => Installer.Install(dir, false, false, null));
        Assert.NotEqual("old", File.ReadAllText(exe));
    }

    [Fact]
    public void DataRoot_Override_NewLayout_AndLegacyWhileItHoldsData()
    {
        using (var t = new TempRoot())
        {
            Assert.Equal(t.Dir, AppPaths.DataRoot);
            Assert.Equal(Path.Combine(t.Dir, AppPaths.DbFileName), AppPaths.DefaultDbPath());
        }
        using (var t = new TempRoot(asDataDir: false))
        {
            var fresh = Path.Combine(t.Dir, AppPaths.CompanyFolderName, AppPaths.AppFolderName);
            Assert.Equal(fresh, AppPaths.DataRoot);

            var legacy = Path.Combine(t.Dir, AppPaths.AppFolderName);
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, AppPaths.DbFileName), "");
            // The legacy folder wins while it holds a database file, even an empty one.
            // ResetDataRoot makes the root resolve again after the folders change.
            AppPaths.ResetDataRoot();
            Assert.Equal(legacy, AppPaths.DataRoot);

            // Once the new layout also has a database file, it takes precedence over the legacy
            // folder.
            Directory.CreateDirectory(fresh);
            File.WriteAllText(Path.Combine(fresh, AppPaths.DbFileName), "");
            AppPaths.ResetDataRoot();
            Assert.Equal(fresh, AppPaths.DataRoot);
        }
    }
}
