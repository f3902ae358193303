/*
 * Tests device drivers built from stored device settings: the payment terminal factory, the scale
 * reader and its number, the Elicom PLU programmer, and ESC/POS text encoding. Settings is an
 * in-memory ISettingsRepository keyed by "scope/key". Its Read exposes the device scope as the
 * delegate that each config From method takes, and With chains keys made of a group name plus a
 * suffix. ScaleAt configures a scale of model Tis that talks over TCP to the ScaleStandIn's port
 * on 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Torvetia.Core.Abstractions;
using Torvetia.Devices;
using Torvetia.Services.Payments;
using Torvetia.Stubs;
using Xunit;

namespace Torvetia.Tests;

public class DeviceTests
{
    /// <summary>
    /// Registers the code-page provider so Encoding.GetEncoding(1251) works on .NET Core, which
    /// otherwise ships only a few encodings.
    /// </summary>
    static DeviceTests() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

    /// <summary>The settings as the device panel stores them (one scope for the devices).</summary>
    private sealed class Settings : ISettingsRepository
    {
        private readonly Dictionary<string, string> _v = new();
        public string Get(string scope, string key, string defaultValue) => _v.TryGetValue(scope + "/" + key, out var v) ? v : defaultValue;
        /// <summary>
        /// Bools are stored as "1" or "0", and any other stored text reads as false.
        /// </summary>
        public bool GetBool(string scope, string key, bool defaultValue) => Get(scope, key, defaultValue ? "1" : "0") == "1";
        public void Set(string scope, string key, string value) => _v[scope + "/" + key] = value;
        public Func<string, string, string> Read => (k, def) => Get("device", k, def);
        public Settings With(string group, string suffix, string value) { Set("device", group + suffix, value); return this; }
    }

    private static Settings ScaleAt(ScaleStandIn scale) => new Settings()
        .With(DeviceCatalog.ScaleKey, DeviceCatalog.ModelSuffix, ScaleModels.Tis)
        .With(DeviceCatalog.ScaleKey, DeviceCatalog.TcpSuffix, "1")
        .With(DeviceCatalog.ScaleKey, DeviceCatalog.HostSuffix, "127.0.0.1")
        .With(DeviceCatalog.ScaleKey, DeviceCatalog.TcpPortSuffix, scale.Port.ToString());

    [Fact]
    public void PaymentTerminalFactory_MakesTheDatecsTerminalFromSettings_AndNoneForOtherModels()
    {
        var s = new Settings().With(DeviceCatalog.TerminalKey, DeviceCatalog.ModelSuffix, PayTerminals.DatecsPay)
            .With(DeviceCatalog.TerminalKey, DeviceCatalog.PortSuffix, "COM7");
        // Only the DatecsPay model yields a terminal, here on COM7. The ViaFiscal model and an
        // empty configuration both yield null.
        using (var terminal = PaymentTerminalFactory.Create(PayTerminalConfig.From(s.Read)))
        {
            Assert.Equal("COM7", Assert.IsType<DatecsPayTerminal>(terminal).Port);
            var state = terminal.ReadState();
            Assert.True(state.Online);
            Assert.False(state.HangingTransaction);
            // A terminal that has done nothing has no last transaction to recover.
            Assert.Null(terminal.LastTransaction());
        }
        Assert.Null(PaymentTerminalFactory.Create(PayTerminalConfig.From(s.With(DeviceCatalog.TerminalKey, DeviceCatalog.ModelSuffix, PayTerminals.ViaFiscal).Read)));
        Assert.Null(PaymentTerminalFactory.Create(PayTerminalConfig.From(new Settings().Read)));
    }

    [Fact]
    public void Scale_ReadsAStableWeight_NoneWhileUnstable_AndReportsNoAnswer()
    {
        using var stand = new ScaleStandIn { Grams = 1234 };
        using var scale = Scales.Create(ScaleConfig.From(ScaleAt(stand).Read));
        // 1234 grams read as 1.234 kg. While the weight is unstable the scale answers with no
        // weight. When it is silent, Read reports no answer and ReadWeightKg throws IOException.
        // With no scale configured, Create returns null.
        Assert.Equal(1.234m, scale.ReadWeightKg());

        stand.Stable = false;
        var r = scale.Read();
        Assert.True(r.Answered);
        Assert.Null(r.WeightKg);

        stand.Silent = true;
        Assert.False(scale.Read().Answered);
        Assert.Throws<IOException>(() => scale.ReadWeightKg());
        Assert.Null(Scales.Create(ScaleConfig.From(new Settings().Read)));
    }

    [Fact]
    public void Scale_AsksTheNumberTheAdminWindowStored()
    {
        using var stand = new ScaleStandIn { Grams = 500, Number = 3 };
        var s = ScaleAt(stand);
        // The scale at number 3 does not answer requests addressed to number 2.
        s.Set("device", ScaleConfig.NumberKey, "2");
        using (var other = Scales.Create(ScaleConfig.From(s.Read)))
            Assert.False(other.Read().Answered);
        s.Set("device", ScaleConfig.NumberKey, "3");
        using (var scale = Scales.Create(ScaleConfig.From(s.Read)))
            Assert.Equal(0.5m, scale.ReadWeightKg());
    }

    [Fact]
    public void ElicomPlu_ProgramsTwoItems_ReadsThemBack_AndIsRefusedOutsideProgramming()
    {
        using var stand = new ScaleStandIn();
        var cfg = ScaleConfig.From(ScaleAt(stand).Read);
        cfg.ScaleNo = 1;
        var items = new[] { (Plu: 12, Name: "Сирене краве", Code: "2012", Cents: 1299L), (Plu: 13, Name: "Кашкавал", Code: "2013", Cents: 2450L) };
        using (var p = new ElicomPluProgrammer(cfg.Link(), cfg.ScaleNo))
        {
            // The scale reports 3000 as its highest PLU. Texts and prices are written between
            // EnterProgramming and ExitProgramming: text slot 0 holds the name in code page 1251,
            // slot 5 the code, and the price is BCD-encoded.
            Assert.Equal(3000, p.ReadInfo().MaxPlu);
            p.EnterProgramming();
            Assert.Equal(31, p.TextCapacity(12, 0));
            foreach (var i in items)
            {
                p.WriteText(i.Plu, 0, EscPosCharset.Encode(i.Name, "1251"));
                p.WriteText(i.Plu, 5, Encoding.ASCII.GetBytes(i.Code));
                p.WritePrice(i.Plu, ElicomPrice.Encode(i.Cents, ElicomPrice.Bcd));
            }
            p.ExitProgramming();
        }
        using (var p = new ElicomPluProgrammer(cfg.Link(), cfg.ScaleNo))
        {
            foreach (var i in items)
            {
                var price = p.ReadPrice(i.Plu);
                // The last three bytes of the read price describe as the price with "(BCD)", for
                // example 12.99 (BCD) for 1299 cents. The name reads back after trimming NULs and
                // spaces.
                Assert.StartsWith((i.Cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " (BCD)", ElicomPrice.Describe(price.Skip(price.Length - 3).ToArray()));
                Assert.Equal(i.Name, Encoding.GetEncoding(1251).GetString(ElicomPluProgrammer.TextOf(p.ReadText(i.Plu, 0))).TrimEnd('\0', ' '));
            }
            // Outside programming mode WritePrice is refused, with a message naming WPR.
            var e = Assert.Throws<InvalidOperationException>(() => p.WritePrice(12, ElicomPrice.Encode(1, ElicomPrice.Bcd)));
            Assert.Contains("WPR", e.Message);
        }
    }

    [Fact]
    public void EscPosCharset_EncodesCyrillicForTheCodePage()
    {
        // Pins the bytes for the same text in code page 1251 and in the Mik page. The two differ,
        // so the page chosen decides what the printer receives.
        Assert.Equal(new byte[] { 0xD6, 0xE5, 0xED, 0xE0, 0x20, 0xFF }, EscPosCharset.Encode("Цена я", "1251"));
        Assert.Equal(new byte[] { 0x96, 0xA5, 0xAD, 0xA0, 0x20, 0xBF }, EscPosCharset.Encode("Цена я", EscPosCharset.Mik));
    }
}
