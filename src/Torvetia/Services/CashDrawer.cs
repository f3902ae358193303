using System;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using App.Resources;

namespace Torvetia.Services
{
    /// <summary>
    /// The cash in the fiscal device: the device's serial + FP memory, the cash in the drawer and
    /// the day-VAT totals, and the cash book entries that keep the book in step with the device.
    /// </summary>
    public static class CashDrawer
    {
        /// <summary>Snapshot of the cash drawer at a moment in time.</summary>
        public sealed class Snapshot
        {
            public string Serial;
            public string FiscalMemory;
            public string Model;
            public long CashCents;
            public long[] DayTotalsCents;
        }

        private const string KSerial = "Cash.DeviceSerial", KFm = "Cash.DeviceFm", KReserve = "Cash.Reserve";

        /// <summary>Reads the cash drawer from the device. <c>null</c> when it is not available (offline).</summary>
        public static Snapshot Read(Torvetia.Fiscal.IFiscalDevice dev)
        {
            // An offline device yields null rather than an empty snapshot, so callers cannot
            // mistake it for zero cash.
            if (dev == null || dev is Torvetia.Fiscal.UnavailableFiscalDevice) return null;
            try
            {
                var info = dev.GetInfo();
                var totals = dev.ReadTotals();
                return new Snapshot
                {
                    Serial = info.SerialNumber,
                    FiscalMemory = info.FiscalMemoryNumber,
                    Model = info.Model,
                    CashCents = totals.CashInDrawerCents,
                    DayTotalsCents = totals.VatGroupTotalsCents,
                };
            }
            catch (Exception) { return null; }
        }

        /// <summary>Compares the device's cash with the book — and, if they differ, says which add-up is wrong.</summary>
        public static Torvetia.Core.Services.CashSyncDecision Decide(Snapshot s,
            Torvetia.Core.Abstractions.ICashBookRepository book, Torvetia.Data.KochanRepository kochan,
            Torvetia.Core.Abstractions.ISettingsRepository settings)
        {
            long pending = 0;
            if (kochan != null) pending = kochan.PendingCashCents();
            return Torvetia.Core.Services.CashSync.Decide(new Torvetia.Core.Services.CashSyncInput
            {
                KnownSerial = settings.Get(StringTable.CachedString17(), KSerial, ""),
                KnownFiscalMemory = settings.Get(StringTable.CachedString17(), KFm, ""),
                Serial = s.Serial,
                FiscalMemory = s.FiscalMemory,
                BookCents = book.BalanceCents(),
                KochanPendingCashCents = pending,
                DeviceCashCents = s.CashCents,
                DeviceDayTotalsCents = s.DayTotalsCents,
            });
        }

        /// <summary>Remembers the device identity — so a swapped register is spotted next time.</summary>
        public static void Remember(Snapshot s, Torvetia.Core.Abstractions.ISettingsRepository settings)
        {
            if (s == null) return;
            // Empty values are not stored, so a device that reports no serial does not wipe the
            // known identity.
            if (!string.IsNullOrEmpty(s.Serial)) settings.Set(StringTable.CachedString17(), KSerial, s.Serial.Trim());
            if (!string.IsNullOrEmpty(s.FiscalMemory)) settings.Set(StringTable.CachedString17(), KFm, s.FiscalMemory.Trim());
        }

        /// <summary>True when this app has already met a device — i.e. ever run the cash check against one.</summary>
        public static bool IsKnown(Torvetia.Core.Abstractions.ISettingsRepository settings)
        {
            return settings.Get(StringTable.CachedString17(), KSerial, "").Length > 0
                || settings.Get(StringTable.CachedString17(), KFm, "").Length > 0;
        }

        /// <summary>The reserve that was left in the drawer — defaults to 0.</summary>
        public static long LastReserve(Torvetia.Core.Abstractions.ISettingsRepository settings)
        {
            long v;
            // A missing or unparsable stored value reads as 0.
            return long.TryParse(settings.Get(StringTable.CachedString17(), KReserve, "0"), out v) ? v : 0L;
        }

        public static void SetLastReserve(Torvetia.Core.Abstractions.ISettingsRepository settings, long cents)
        {
            // Negative reserves are stored as 0.
            settings.Set(StringTable.CachedString17(), KReserve, Math.Max(0, cents).ToString());
        }

        /// <summary>
        /// Moves money between the device and the KASA. Issues a <b>financial document</b> on the
        /// device — it lands in the device’s reports — and prints a service receipt with the
        /// comment. The firmware may refuse: the message comes through as-is.
        /// </summary>
        public static void Move(Torvetia.Fiscal.IFiscalDevice dev, long signedCents, string text)
        {
            // A zero move would still issue a document on the device, so it is skipped.
            if (signedCents == 0) return;
            var cashText = dev as Torvetia.Fiscal.IServiceCashText;
            // A device that takes text with the move prints both in one document, so the separate
            // slip below is not printed.
            if (cashText != null) { cashText.ServiceCash(signedCents, text); return; }   // the ECR prints text + the move itself
            if (signedCents > 0) dev.ServiceCashIn(signedCents);
            else dev.ServiceCashOut(-signedCents);
            // The slip is best effort: a failure here is swallowed, because the cash move has
            // already been issued.
            if (!string.IsNullOrWhiteSpace(text) && dev.Capabilities != null && dev.Capabilities.SupportsServiceSlip)
            {
                try { dev.PrintServiceSlip(new[] { (signedCents > 0 ? "INT/" : "OUT/") + Torvetia.Core.Services.Fmt.MoneyPlain(Math.Abs(signedCents)), text.Trim() }, null); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Moves money only as far as <b>the device</b> goes — setting a reserve aside, or overriding
        /// the computer: there is nothing to count. It lands in the device only.
        /// </summary>
        public static void DeviceOnly(Torvetia.Fiscal.IFiscalDevice dev, Torvetia.Core.Abstractions.ICashBookRepository book,
            int userId, long signedCents, string reason)
        {
            // With nothing to move, neither the device nor the book is touched.
            if (signedCents == 0) return;
            string reasonText = string.IsNullOrWhiteSpace(reason) ? "коригиране" : reason.Trim();
            Move(dev, signedCents, reasonText);
            // The book line carries amount 0: this money exists only in the device, so the book
            // balance does not change.
            Book(book, userId, Torvetia.Core.Models.CashBookKind.DeviceOnly, 0,
                "Само в касата (без място): " + (signedCents > 0 ? "+" : "−") + Torvetia.Core.Services.Fmt.MoneyPlain(Math.Abs(signedCents)) + " € · " + reasonText);
        }

        /// <summary>Writes the cash drawer's books — one line: what is in the book, and how it came to be.</summary>
        public static void Book(Torvetia.Core.Abstractions.ICashBookRepository book, int userId,
            Torvetia.Core.Models.CashBookKind kind, long cents, string note)
        {
            // Every entry is stamped with device 1 and the current UTC time.
            book.Add(new Torvetia.Core.Models.CashBookEntry
            {
                Utc = DateTime.UtcNow, DeviceId = 1, OperatorUserId = userId,
                Kind = (int)kind, AmountCents = cents, Note = note,
            });
        }

        /// <summary>
        /// Takes the count over: moves the device to the book and starts afresh. The device
        /// cannot be told a bare number — money in the device's own cash file has to come through
        /// a document — so the difference is issued on it: the missing money comes in, the excess
        /// goes out. The book gets a line for the difference and one for the carry-over.
        /// </summary>
        public static void CarryOver(Torvetia.Fiscal.IFiscalDevice dev, Snapshot s,
            Torvetia.Core.Services.CashSyncDecision d, long countedCents, string reason,
            Torvetia.Core.Abstractions.ICashBookRepository book, Torvetia.Core.Abstractions.ISettingsRepository settings, int userId, bool deviceChanged)
        {
            // A negative difference means less was counted than the book holds. It is booked as
            // ZCollect or Adjustment, and a zero difference books nothing.
            long diff = countedCents - d.BookCents;                                  // what they counted vs what the book says
            // Cash still owed to the pending queue is kept out of the device, and a count below
            // that amount is clamped to 0 first. Example: counted 500.00, pending 120.00, device
            // 300.00 gives 380.00 − 300.00 = 80.00 moved in.
            long toDevice = Math.Max(0, countedCents - d.KochanPendingCents) - s.CashCents; // what of that belongs in the device
            string prevDay, text;
            prevDay = DateTime.Today.AddDays(-1).ToString(StringTable.CachedString11());
            text = deviceChanged ? "Поета номинала след замяна на касата" : "Отчитна оборота за " + prevDay;

            // The device move goes first, so if the firmware refuses and throws, no book lines are
            // written and the identity is not remembered.
            Move(dev, toDevice, text);                                   // the money → into the device, with a receipt

            // who collected the money
            if (diff < 0 && (reason ?? "").IndexOf("ето", StringComparison.OrdinalIgnoreCase) >= 0)
                Book(book, userId, Torvetia.Core.Models.CashBookKind.ZCollect, diff, "Касиер: прибрал парите във вчерашен ден");
            else if (diff != 0)
                Book(book, userId, Torvetia.Core.Models.CashBookKind.Adjustment, diff,
                    (diff < 0 ? "Оборот без приходен касов ордер: " : "Допълнителен приход: ") + StringTable.CachedString254()
                    + (string.IsNullOrWhiteSpace(reason) ? (deviceChanged ? "замета на касата" : "намерени в касата") : reason.Trim()));

            // The carry-over line is always written with amount 0, because it only records the
            // level; the money itself was booked in the difference line.
            Book(book, userId, Torvetia.Core.Models.CashBookKind.CarryOver, 0,
                "Номинал: " + Torvetia.Core.Services.Fmt.MoneyPlain(toDevice) + " €"
                + (deviceChanged ? " · намерени в " + s.Serial + " / " + s.FiscalMemory + "." : " · на касата, книгата записана."));
            // The identity is stored last, so a carry-over that fails partway leaves the old
            // identity in place.
            Remember(s, settings);
        }
    }
}
