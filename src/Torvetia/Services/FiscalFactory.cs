using System;
using System.Windows;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.Fiscal;
using Torvetia.Fiscal.Datecs;
using Torvetia.Fiscal.Daisy;
using Torvetia.Fiscal.Tremol;
using Torvetia.Services;

namespace Torvetia.Services
{
    public static class FiscalFactory
    {
        /// <summary>The device clock is corrected only when it differs from the system by more than this.</summary>
        public const int ClockToleranceMinutes = 5;

        /// <summary>
        /// Is issuing blocked while no device is reachable? True unless the «без устройство»
        /// setting allows it.
        /// </summary>
        public static bool BlockWithoutDevice(ISettingsRepository settings)
            => settings.Get("SELL", "SELL_NO_FISCAL", "VSICHKI") != "PAYLOAD";

        public static FiscalRounding LineRounding(ISettingsRepository settings)
        {
            FiscalRounding r;
            // Parsing ignores case; an unknown value falls back to HalfUp.
            return Enum.TryParse(settings.Get("DEVICE", "SELL_ROUND_LINE",
                FiscalRounding.HalfUp.ToString()), true, out r) ? r : FiscalRounding.HalfUp;
        }

        /// <summary>
        /// Factory: demo when the device is not configured or does not answer; the device clock
        /// is corrected once after connection (device only — never the system).
        /// </summary>
        public static IFiscalDevice Create(ISettingsRepository settings, bool interactiveClockCheck)
            => Create(settings, interactiveClockCheck, false);

        /// <summary>A device setting as the fiscal settings window saves it.</summary>
        private static string Device(ISettingsRepository settings, string key, string fallback)
            => settings.Get(StringTable.CachedString17(), key, fallback);

        /// <param name="quiet">No failure dialog — for the disconnected-mode reconnect loop.</param>
        public static IFiscalDevice Create(ISettingsRepository settings, bool interactiveClockCheck, bool quiet)
        {
            var kind = Device(settings, StringTable.CachedString37(), StringTable.CachedString79());
            // Demo is chosen from settings with no connection attempt, so no failure dialog can
            // follow.
            if (string.Equals(kind, StringTable.CachedString79(), StringComparison.OrdinalIgnoreCase))
            {
                var demo = new DemoFiscalDevice();
                demo.Capabilities.LineRounding = LineRounding(settings);
                return demo;
            }
            try
            {
                IFiscalTransport transport;
                if (string.Equals(Device(settings, StringTable.CachedString80(), StringTable.CachedString81()), StringTable.CachedString202(), StringComparison.OrdinalIgnoreCase))
                {
                    transport = new TcpFiscalTransport(
                        Device(settings, StringTable.CachedString203(), StringTable.CachedString204()),
                        int.Parse(Device(settings, StringTable.CachedString86(), StringTable.CachedString87())),
                        // The login is passed only to a ZFP device — a value left over from a
                        // previous configuration must not reach a protocol that never expects one.
                        string.Equals(kind, StringTable.CachedString200(), StringComparison.OrdinalIgnoreCase)
                            ? Device(settings, StringTable.CachedString88(), StringTable.CachedString19()) : null);
                }
                else
                {
                    transport = new SerialFiscalTransport(
                        Device(settings, StringTable.CachedString82(), StringTable.CachedString83()),
                        int.Parse(Device(settings, StringTable.CachedString84(), StringTable.CachedString85())),
                        int.Parse(settings.Get("DEVICE", "ReadTimeout", "500")));
                }
                // Code page: the device's native one (0) where the window saved it so, else 1251.
                var enc = Device(settings, StringTable.CachedString91(), StringTable.CachedString92()) == StringTable.CachedString205() ? 0 : 1251;
                // COM traffic log — opt-in; the debug recorder below is an independent channel.
                System.Action<string> fLog = null;
                if (Device(settings, StringTable.CachedString93(), StringTable.CachedString69()) == StringTable.CachedString70())
                    fLog = new FiscalComLog(FiscalComLog.DefaultPath()).Write;
                if (Torvetia.Core.Services.DebugLog.Enabled)
                {
                    var inner = fLog;
                    // The previous sink is captured first, so the COM log and the debug log both
                    // get every line.
                    fLog = s => { if (inner != null) inner(s); Torvetia.Core.Services.DebugLog.Write("COM", s); };
                    Torvetia.Core.Services.DebugLog.Write("COM", "Create: kind=" + kind + " port="
                        + Device(settings, StringTable.CachedString80(), StringTable.CachedString81()) + " com=" + Device(settings, StringTable.CachedString82(), StringTable.CachedString83())
                        + "/" + Device(settings, StringTable.CachedString84(), StringTable.CachedString85()) + " tcp=" + Device(settings, StringTable.CachedString203(), StringTable.CachedString204())
                        + ":" + Device(settings, StringTable.CachedString86(), StringTable.CachedString87()) + " to=" + settings.Get("DEVICE", "ReadTimeout", "500")
                        + " opr=" + Device(settings, StringTable.CachedString89(), StringTable.CachedString70())
                        + " cp=" + enc);
                }
                var operatorPassword = Device(settings, StringTable.CachedString90(), StringTable.CachedString70());
                // An operator number that is empty or not a number falls back to 1, as in the window.
                int opr;
                if (!int.TryParse(Device(settings, StringTable.CachedString89(), StringTable.CachedString70()).Trim(), out opr))
                    opr = 1;
                IFiscalDevice device;
                if (string.Equals(kind, StringTable.CachedString200(), StringComparison.OrdinalIgnoreCase))
                    device = new TremolZfpFiscalDevice(transport, operatorPassword, opr, fLog,
                        settings.Get("DEVICE", "ZFP_ADMIN_PASSWORD", "0000"), Device(settings, StringTable.CachedString234(), null));
                else if (string.Equals(kind, StringTable.CachedString199(), StringComparison.OrdinalIgnoreCase))
                {
                    var xfp = new DatecsXFiscalDevice(transport, operatorPassword, 1, opr, fLog);
                    int paCard;
                    // A payment index is accepted only from 0 to 5; outside that, or not a number,
                    // the device keeps its own default.
                    if (int.TryParse(settings.Get("DEVICE", "XFP_CARD_PAY", "1"), out paCard) && paCard >= 0 && paCard <= 5)
                        xfp.CardPay = paCard;
                    int paVoucher;
                    if (int.TryParse(settings.Get("DEVICE", "XFP_VOUCHER_PAY", "2"), out paVoucher) && paVoucher >= 0 && paVoucher <= 5)
                        xfp.VoucherPay = paVoucher;
                    int paCredit;
                    if (int.TryParse(settings.Get("DEVICE", "XFP_CREDIT_PAY", "0"), out paCredit) && paCredit >= 0 && paCredit <= 5)
                        xfp.CreditPay = paCredit;
                    device = xfp;
                }
                else if (string.Equals(kind, StringTable.CachedString201(), StringComparison.OrdinalIgnoreCase))
                {
                    var taxGr = settings.Get("DEVICE", "TaxGroup", "2");
                    var slipType = settings.Get("DEVICE", "SlipType", "C");
                    device = new DaisyFiscalDevice(transport, operatorPassword, opr, fLog,
                        taxGr.Length > 0 ? taxGr[0] : '2', slipType.Length > 0 ? slipType[0] : 'C');
                }
                else
                    device = new DatecsFiscalDevice(transport, operatorPassword, 1, enc, opr, fLog,
                        string.Equals(kind, StringTable.CachedString197(), StringComparison.OrdinalIgnoreCase)
                            ? DatecsVariant.CashRegister
                            : DatecsVariant.FiscalPrinter);
                int cols;
                // A stored width wins and is locked, so the device query below runs only once per
                // configuration.
                if (int.TryParse(Device(settings, StringTable.CachedString206(), StringTable.CachedString19()), out cols) && cols > 0)
                {
                    device.Capabilities.ApplyColumns(cols, false);
                    device.Capabilities.ColumnsLocked = true;
                    var dxLocked = device as DatecsXFiscalDevice;
                    // Only the Datecs X device recalculates its text limits when the width is
                    // fixed from settings.
                    if (dxLocked != null) dxLocked.ApplyTextLimits();
                }
                else
                {
                    // No stored width — read it from the device once and keep it.
                    try
                    {
                        // An unreachable device here only skips storing the width; it does not
                        // switch to demo.
                        device.GetInfo();
                        settings.Set(StringTable.CachedString17(), StringTable.CachedString206(), device.Capabilities.Columns.ToString());
                        settings.Set(StringTable.CachedString17(), StringTable.CachedString207(), device.Capabilities.ColumnsFromDevice ? StringTable.CachedString212() : StringTable.CachedString213());
                        settings.Set(StringTable.CachedString17(), StringTable.CachedString209(), DateTime.Now.ToString(StringTable.CachedString11()));
                    }
                    catch (Exception) { }
                }
                device.Capabilities.LineRounding = LineRounding(settings);
                if (device.Capabilities.ItemNameMax > 0)
                    try { settings.Set("DEVICE", "ItemLimit", device.Capabilities.ItemNameMax.ToString()); }
                    catch (Exception) { }
                // Runs after the width and rounding are set, on a fully configured device.
                if (interactiveClockCheck)
                    CheckClock(device);
                return device;
            }
            catch (Exception ex)
            {
                // No device and issuing is blocked: the unavailable stub refuses every call.
                // quiet (the background reconnect loop) only suppresses the dialog.
                if (BlockWithoutDevice(settings))
                {
                    if (!quiet)
                        MessageBox.Show("Устройството не е достъпно: " + ex.Message
                            + "\n\nПри включени фискални записи издаването ще бъде блокирано, докато устройството не стане достъпно (настройка «без устройство = всички», менюто Инструменти/Настройки/Касов апарат).",
                            AppName.Full, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return new UnavailableFiscalDevice(ex.Message);
                }
                if (!quiet)
                    MessageBox.Show("Устройството не е достъпно: " + ex.Message + "\n\nОтваря се в демо режим.",
                        AppName.Full, MessageBoxButton.OK, MessageBoxImage.Warning);
                // This fallback device gets no line rounding from settings, unlike the configured
                // demo above.
                return new DemoFiscalDevice();
            }
        }

        private static void CheckClock(IFiscalDevice device)
        {
            DateTime devClock;
            try { devClock = device.ReadClock(); }
            catch (Exception) { return; }   // clock cannot be read — do not block the app
            // Example: system 10:00 and device 10:04 are 4 minutes apart and left alone; 10:06 is
            // corrected.
            if (Math.Abs((DateTime.Now - devClock).TotalMinutes) > ClockToleranceMinutes)
            {
                // The device clock is only corrected — the app never touches the system clock.
                try { device.SetClock(DateTime.Now); }
                catch (Exception) { }   // clock cannot be set — do not block the app
            }
        }
    }
}
