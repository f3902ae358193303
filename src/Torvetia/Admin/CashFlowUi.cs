/*
 * Runs the cash-drawer dialogs of the admin screen: a sync check against the fiscal device, an
 * intermediate reconcile and the daily closing. Each step reads the book balance and a drawer
 * snapshot from the device, shows a count window, and passes the typed amounts to the CashDrawer
 * and CashSync services. The private Done step books the differences for both Reconcile and Close.
 * A null snapshot means no device drawer is available; then only the cash book is changed.
 * Settings hold the remembered device snapshot and the last reserve, and these carry state from
 * one call to the next.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using App.Resources;
namespace Torvetia.Admin {
    public static class CashFlowUi {
        /// <summary>
        /// Returns silently when no snapshot can be read, and kinds other than the three handled
        /// cases do nothing. Any exception becomes a warning box, whose text includes the trimmed
        /// action only when the action is not blank.
        /// </summary>
        public static void Check(System.Windows.Window owner, Torvetia.Fiscal.IFiscalDevice dev, Torvetia.Core.Abstractions.ICashBookRepository book, Torvetia.Data.KochanRepository kochan, Torvetia.Core.Abstractions.ISettingsRepository settings, Torvetia.Core.Models.User user, string action = null) {
            try {
                var snap = Torvetia.Services.CashDrawer.Read(dev);
                if (snap == null) { return; }
                // When settings know no device yet, the snapshot is stored before Decide runs, so
                // Decide already sees a remembered device.
                if (!Torvetia.Services.CashDrawer.IsKnown(settings)) { Torvetia.Services.CashDrawer.Remember(snap, settings); }
                var d = Torvetia.Services.CashDrawer.Decide(snap, book, kochan, settings);
                switch (d.Kind) {
                    case Torvetia.Core.Services.CashSyncKind.DeviceChanged: {
                        // The true argument and the serial and fiscal-memory text mark the
                        // changed-device dialog; a missing serial or fiscal memory is shown as
                        // CachedString38.
                        var w = new CashCountWindow(StringTable.rs(), action, snap.CashCents, d.BookCents, StringTable.rT() + (snap.Serial ?? StringTable.CachedString38()) + StringTable.IG() + (snap.FiscalMemory ?? StringTable.CachedString38()) + StringTable.rt(), true, settings) { Owner = owner };
                        // Cancelling still remembers the new snapshot, so the changed device is
                        // accepted without any carry-over entry being booked.
                        if (w.ShowDialog() == true) { Torvetia.Services.CashDrawer.CarryOver(dev, snap, d, w.CountedCents, w.Reason, book, settings, user.Id, true); }
                        else { Torvetia.Services.CashDrawer.Remember(snap, settings); }
                        break;
                    }
                    case Torvetia.Core.Services.CashSyncKind.CarryOver: {
                        // The pending segment is inserted only when pending Kochan cash is above
                        // zero; otherwise CachedString19 takes its place.
                        var pend = d.KochanPendingCents > 0 ? StringTable.rU() + Torvetia.Core.Services.Fmt.Money(d.KochanPendingCents) + StringTable.ru() : StringTable.CachedString19();
                        var w = new CashCountWindow(StringTable.rV(), action, snap.CashCents, d.BookCents, StringTable.rv() + pend + StringTable.rW(), false, settings) { Owner = owner };
                        if (w.ShowDialog() == true) { Torvetia.Services.CashDrawer.CarryOver(dev, snap, d, w.CountedCents, w.Reason, book, settings, user.Id, false); }
                        break;
                    }
                    case Torvetia.Core.Services.CashSyncKind.DeviceAbove:   // kasata poveke — toa e vishok, ne lipsa
                        // Only an information box is shown here; nothing is moved on the device
                        // and nothing is booked.
                        MessageBox.Show(owner, CashCountWindow.HeaderText(action, snap.CashCents, d.BookCents) + StringTable.rw(), StringTable.rV(), MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                }
            } catch (Exception ex) { MessageBox.Show(owner, (string.IsNullOrWhiteSpace(action) ? StringTable.CachedString19() : StringTable.Rw() + action.Trim() + StringTable.CachedString24()) + StringTable.rX() + ex.Message + StringTable.rx(), StringTable.rV(), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Books a closing's differences. A nonzero book difference becomes an Adjustment entry
        /// and, when a device is present, a matching drawer movement. The part of the device
        /// difference not covered by the book difference goes to DeviceOnly.
        /// </summary>
        static void Done(Torvetia.Fiscal.IFiscalDevice dev, bool hasCheck, Torvetia.Core.Abstractions.ICashBookRepository book, Torvetia.Core.Models.User user, Torvetia.Core.Services.CashClosing done, string counted, string who) {
            if (done.BookDiffCents != 0) {
                // The prefix is chosen by the sign of the difference, and the text passed as
                // counted (the window's Reason at both call sites) is appended after it.
                string reason = (done.BookDiffCents < 0 ? StringTable.ID() : StringTable.Ic()) + StringTable.CachedString254() + counted;
                if (hasCheck) { Torvetia.Services.CashDrawer.Move(dev, done.BookDiffCents, reason); }
                Torvetia.Services.CashDrawer.Book(book, user.Id, Torvetia.Core.Models.CashBookKind.Adjustment, done.BookDiffCents, reason);
            }
            // For example, a DeviceDiffCents of -300 and a BookDiffCents of -200 give devOnly =
            // -100, the amount only the device moved.
            var devOnly = done.DeviceDiffCents - done.BookDiffCents;        // kasata sama se smenila
            // When the counted text is blank, the caller's who string is used as the note.
            if (hasCheck && devOnly != 0) { Torvetia.Services.CashDrawer.DeviceOnly(dev, book, user.Id, devOnly, string.IsNullOrWhiteSpace(counted) ? who : counted); }
        }

        /// <summary>
        /// Returns true only when a difference was booked; result carries the message for the
        /// caller, and it stays null on cancel or on a pending-read failure.
        /// </summary>
        public static bool Reconcile(System.Windows.Window owner, Torvetia.Fiscal.IFiscalDevice dev, Torvetia.Core.Abstractions.ICashBookRepository book, Torvetia.Data.KochanRepository kochan, Torvetia.Core.Abstractions.ISettingsRepository settings, Torvetia.Core.Models.User user, out string result) {
            result = null;
            var bookCents = book.BalanceCents();
            var snap = Torvetia.Services.CashDrawer.Read(dev);
            // Failing to read pending Kochan cash aborts before any window opens; a null kochan
            // counts as zero pending.
            long pend = 0; try { if (kochan != null) { pend = kochan.PendingCashCents(); } } catch (Exception ex) { MessageBox.Show(owner, ex.Message, StringTable.rV(), MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
            var w = new CashReconcileWindow(bookCents, snap == null ? (long?)null : snap.CashCents, pend, settings) { Owner = owner };
            if (w.ShowDialog() != true) { return false; }
            // The device figure is drawer cash plus pending, e.g. 9500 + 500 = 10000; with no
            // device the book balance stands in. The counted amount is passed both as the count
            // and in the slot where Close passes the reserve.
            Torvetia.Core.Services.CashClosing done = Torvetia.Core.Services.CashSync.Close(bookCents, snap != null ? snap.CashCents + pend : bookCents, w.CountedCents, w.CountedCents);
            // When nothing differs, a message is set but false is returned. Without a device, the
            // device difference is ignored.
            if (done.BookDiffCents == 0 && (snap == null || done.DeviceDiffCents == 0)) { result = StringTable.rY(); return false; }
            Done(dev, snap != null, book, user, done, w.Reason, StringTable.QY());
            result = StringTable.ry() + Torvetia.Core.Services.Fmt.Money(w.CountedCents) + (done.BookDiffCents != 0 ? StringTable.rZ() + Torvetia.Core.Services.Fmt.MoneySigned(done.BookDiffCents) : StringTable.CachedString19()) + (snap != null && done.DeviceDiffCents != 0 ? StringTable.rz() + Torvetia.Core.Services.Fmt.MoneySigned(done.DeviceDiffCents) : StringTable.CachedString19()) + StringTable.CachedString224();
            return true;
        }

        /// <summary>
        /// Unlike Reconcile, pending cash is read after the window closes, so a read failure
        /// discards the entered count and returns false without booking anything.
        /// </summary>
        public static bool Close(System.Windows.Window owner, Torvetia.Fiscal.IFiscalDevice dev, Torvetia.Core.Abstractions.ICashBookRepository book, Torvetia.Data.KochanRepository kochan, Torvetia.Core.Abstractions.ISettingsRepository settings, Torvetia.Core.Models.User user, out string result) {
            result = null;
            var bookCents = book.BalanceCents();
            var snap = Torvetia.Services.CashDrawer.Read(dev);
            var w = new CashClosingWindow(bookCents, snap == null ? (long?)null : snap.CashCents, Torvetia.Services.CashDrawer.LastReserve(settings), settings) { Owner = owner };
            if (w.ShowDialog() != true) { return false; }
            long pend = 0; try { if (kochan != null) { pend = kochan.PendingCashCents(); } } catch (Exception ex) { MessageBox.Show(owner, ex.Message, StringTable.rV(), MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
            Torvetia.Core.Services.CashClosing done = Torvetia.Core.Services.CashSync.Close(bookCents, snap != null ? snap.CashCents + pend : bookCents, w.CountedCents, w.ReserveCents);
            Done(dev, snap != null, book, user, done, w.Reason, StringTable.SA());
            if (done.CollectCents > 0) {
                // The drawer gives up only the cash counted beyond pending, capped at the
                // collection. With collect 8000, counted 10000 and pending 3000, the drawer moves
                // -7000 and the book takes -8000. A count below pending moves nothing.
                long drawerPart = System.Math.Min(done.CollectCents, System.Math.Max(0, w.CountedCents - pend));
                if (snap != null) { Torvetia.Services.CashDrawer.Move(dev, -drawerPart, StringTable.Sa()); }
                Torvetia.Services.CashDrawer.Book(book, user.Id, Torvetia.Core.Models.CashBookKind.ZCollect, -done.CollectCents, StringTable.SB());
            }
            // The reserve is saved and the Z report printed only after every book entry. The
            // pre-closing snapshot is then remembered when a device exists.
            Torvetia.Services.CashDrawer.SetLastReserve(settings, done.ReserveCents);
            dev.PrintZReport();
            if (snap != null) { Torvetia.Services.CashDrawer.Remember(snap, settings); }
            result = StringTable.Sb() + Torvetia.Core.Services.Fmt.Money(done.CollectCents) + StringTable.SC() + Torvetia.Core.Services.Fmt.Money(done.ReserveCents) + StringTable.Sc();
            return true;
        }
    }
}
