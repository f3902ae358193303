/*
 * Keeps a Kochan session open while the fiscal device is unreachable, and later prints its pending
 * receipts on the device. GetActiveKochanSession ends the session once it dates from an earlier
 * day, or once a probe shows the device answering again. FiscalizeKochan then prints the pending
 * receipts day by day through IssuePendingReceipt. VerifySubtotal compares the device's
 * open-receipt subtotal with the sale lines, and on a mismatch hands off to
 * CancelSaleAfterFailure. Shared state includes fiscalDevice, kochanSession, lastPrinterProbeUtc
 * and subtotalMatched, plus small handlers that turn UI tags into sale actions.
 */
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Extensions;
using Torvetia.Fiscal;
using Torvetia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Torvetia.ViewModels
{
    public partial class SaleViewModel : ViewModelBase, Torvetia.Extensions.ISaleHost
    {
        /// <summary>
        /// Static, so every instance shares it; its name is read from the string table once, when
        /// the type is initialized.
        /// </summary>
        private static readonly Group allGroup =
            new Group { Id = -1, Name = StringTable.AllGroupName(), IsActive = true };

        /// <summary>
        /// Amounts are whole cents held as long values.
        /// </summary>
        public sealed class CreditAsk
        {
            public Partner Partner; public long DueCents, GivenCents; public bool CardEnabled;
        }
        /// <summary>
        /// Splits the due amount into a part paid now, by card or not, and a part put on credit,
        /// with the balance that results.
        /// </summary>
        public sealed class CreditAnswer
        {
            public long NowCents; public bool NowByCard; public long CreditCents, BalanceAfterCents;
        }
        /// <summary>
        /// Returns the session only if it is still usable, and returns null otherwise. It may end
        /// the session as a side effect, and shows the user why it did.
        /// </summary>
        private KochanSession GetActiveKochanSession()
        {
            if (Kochan == null) return null;
            // Reloads kochanSession before it is read, so the checks below see current data.
            RefreshKochan();
            var session = kochanSession;
            if (session == null) return null;
            // A session started at 23:50 yesterday is ended by the first call after midnight, even
            // if the device is still unreachable.
            if (session.StartedLocal.Date < DateTime.Today)
            {
                EndKochan(null, StringTable.StringAt3703());
                MessageBox.Show(StringTable.StringAt3704() + session.StartedLocal.ToString(StringTable.CachedString11()) + StringTable.StringAt3705(), StringTable.StringAt3632(), MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            // The printer is probed at most once every 2 minutes. lastPrinterProbeUtc is reset
            // before the probe, so a failed probe also waits the full interval before the next try.
            if ((DateTime.UtcNow - lastPrinterProbeUtc).TotalMinutes >= 2)
            {
                lastPrinterProbeUtc = DateTime.UtcNow;
                // A device that answers again makes the session unnecessary. Ending it here also
                // lets FiscalizeKochan run, because that method refuses while a session is active.
                if (TryRefreshFiscalDevice())
                {
                    EndKochan(null, StringTable.StringAt3706());
                    MessageBox.Show(StringTable.StringAt3707(), StringTable.StringAt3632(), MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
            }
            return session;
        }
        /// <summary>
        /// Returns true only when GetInfo succeeds on the current device or on a rebuilt one. Any
        /// exception turns into false.
        /// </summary>
        private bool TryRefreshFiscalDevice()
        {
            try
            { string sample = settingsRepository.Get(StringTable.CachedString17(), StringTable.CachedString37(), StringTable.CachedString79());
                // When the setting is absent, its fallback equals the compared value, so
                // isDefaultDevice is true.
                bool isDefaultDevice = string.Equals(sample, StringTable.CachedString79(), StringComparison.OrdinalIgnoreCase);
                // Rebuilds only an unavailable device, or a demo device when the setting is not
                // the default value.
                bool rebuild = fiscalDevice is UnavailableFiscalDevice || (!isDefaultDevice && fiscalDevice is DemoFiscalDevice);
                if (rebuild)
                {
                    var dev = Torvetia.Services.FiscalFactory.Create(settingsRepository, false, true);
                    // A rebuilt device that is unavailable, or is a demo device under a
                    // non-default setting, is disposed and the current device is kept.
                    bool ok = !(dev is UnavailableFiscalDevice) && (isDefaultDevice || !(dev is DemoFiscalDevice));
                    if (!ok) { try { dev.Dispose(); } catch (Exception) { } return false; }
                    SetFiscalDevice(dev);
                }
                // GetInfo works as the liveness check. Reaching this line without an exception
                // counts as success.
                fiscalDevice.GetInfo(); return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Returns null when the dialog is cancelled or closed without confirming.
        /// </summary>
        private string PromptReceiptNo(long totalCents)
        {
            var w = new KochanReceiptWindow(Kochan, totalCents) { Owner = Application.Current != null ? Application.Current.MainWindow : null };
            if (!w.ShowDialog().GetValueOrDefault()) return null;
            return w.ReceiptNo;
        }
        /// <summary>
        /// Returns true when the sale may continue. adminId is set only when a user with role 5 or
        /// higher approved it.
        /// </summary>
        private bool ResolveSellerOverride(long sessionId, out int? adminId)
        {
            adminId = null;
            // A missing, unparsable or negative limit becomes 20.
            int limit; if (!int.TryParse(settingsRepository.Get(StringTable.CachedString74(), StringTable.StringAt3708(), StringTable.StringAt3709()), out limit) || limit < 0) limit = 20;
            // With a limit of 20, a FreeCount of 19 passes with no approval, while 20 needs an
            // admin.
            if ((Kochan.FreeCount(sessionId)) < limit) return true;
            if (currentUser.Role >= 5) { adminId = currentUser.Id; return true; }
            var w = new AdminLoginWindow(userRepository, false) {
                Owner = Application.Current != null ? Application.Current.MainWindow : null,
                Title = StringTable.StringAt3710() + limit };
            // A cancelled login, or one that returns no user, blocks the sale.
            if (!w.ShowDialog().GetValueOrDefault() || w.User == null) return false;
            adminId = w.User.Id; return true;
        }
        /// <summary>
        /// Every path returns a message for the user. confirmZ receives a past day and its receipt
        /// count, and returning false stops the run before that day's Z report.
        /// </summary>
        public string FiscalizeKochan(Func<DateTime, int, bool> confirmZ)
        {
            if (Kochan == null) return StringTable.StringAt3711();
            // Refuses while GetActiveKochanSession still reports a session. That call may itself
            // end the session first.
            if (GetActiveKochanSession() != null) return StringTable.StringAt3712();
            if (!TryRefreshFiscalDevice()) return StringTable.StringAt3713();
            var pending = Kochan.Pending();
            if (pending.Count == 0) return StringTable.StringAt3714();
            int printed = 0;
            // Days are handled oldest first, so each past day's receipts are printed before its Z
            // report. Example: 3 receipts from Monday and 2 from today print Monday's 3, confirm,
            // run the Z report, then print today's 2 with no Z report.
            foreach (var day in pending.GroupBy(q => q.Local.Date).OrderBy(q => q.Key))
            {
                foreach (var q in day)
                {
                    string err = IssuePendingReceipt(q);
                    // Stops at the first failing receipt. RefreshKochan runs before every return
                    // so the view shows the receipts already marked.
                    if (err != null) { RefreshKochan(); return StringTable.StringAt3715() + printed + StringTable.StringAt3716() + q.ReceiptNo + StringTable.CachedString182() + err; }
                    printed++;
                }
                if (day.Key < DateTime.Today)
                {
                    if (!confirmZ(day.Key, day.Count())) { RefreshKochan(); return StringTable.StringAt3715() + printed + StringTable.StringAt3717() + day.Key.ToString(StringTable.CachedString11()) + StringTable.StringAt3718(); }
                    try { fiscalDevice.PrintZReport(); } catch (Exception ex) { RefreshKochan(); return StringTable.StringAt3715() + printed + StringTable.StringAt3719() + ex.Message; }
                }
            }
            RefreshKochan();
            return StringTable.StringAt3720() + printed + StringTable.StringAt3721() +
                (pending.Any(q => q.Local.Date == DateTime.Today) ? StringTable.StringAt3722() : StringTable.CachedString19());
        }
        /// <summary>
        /// Returns null on success, or the error text on failure. The FiscalOp is inserted as
        /// Pending before the device is touched, so the attempt is recorded even if the process
        /// stops midway.
        /// </summary>
        private string IssuePendingReceipt(PendingManualReceipt pending)
        {
            var op = new FiscalOp { Utc = DateTime.UtcNow, Kind = FiscalOpKind.Sale, SaleId = pending.SaleId, Status = FiscalOpStatus.Pending };
            op.Id = fiscalOpRepository.Insert(op);
            bool receiptOpen = false;
            try
            {
                var info = fiscalDevice.GetInfo();
                // The operator code comes from the fixed code in fixed mode, then from the user's
                // UnpCode, then from the user Id.
                string operatorCode = SaleOptions.UnpFixedMode ? SaleOptions.UnpFixedCode
                    : (!string.IsNullOrEmpty(currentUser.UnpCode) ? currentUser.UnpCode : currentUser.Id.ToString(StringTable.CachedString295()));
                string unp = UnpCounter.Next(info.SerialNumber, operatorCode, settingsRepository);
                fiscalDevice.OpenReceipt(default, null, unp);
                // Tracks whether the catch block must cancel a receipt left open on the device.
                receiptOpen = true;
                fiscalDevice.AddNonFiscalText(StringTable.StringAt3723() + pending.ReceiptNo);
                fiscalDevice.AddNonFiscalText(StringTable.StringAt3690() + pending.Local.ToString(StringTable.CachedString7()) + (string.IsNullOrEmpty(pending.Operator) ? StringTable.CachedString19() : StringTable.StringAt649() + pending.Operator));
                // An empty VAT letter falls back to 'Б', and only the first character of the
                // letter is sent.
                foreach (var line in pending.Lines)
                    fiscalDevice.AddSaleLine(line.Name, string.IsNullOrEmpty(line.VatLetter) ? 'Б' : line.VatLetter[0], line.UnitPriceMicro, line.Qty, line.DiscountCents);
                // Each payment method is sent once with its summed amount. For example, cash
                // payments of 500 and 300 become a single Cash payment of 800.
                foreach (var g in pending.Payments.GroupBy(p => p.Method))
                    fiscalDevice.Payment((PaymentKind)g.Key, g.Sum(p => p.AmountCents));
                var res = fiscalDevice.CloseReceipt();
                // Cleared right after closing, so a later storage failure never tries to cancel a
                // receipt that has already printed.
                receiptOpen = false;
                op.Status = FiscalOpStatus.Done; op.ReceiptNo = res.ReceiptNo; op.DeviceSerial = info.SerialNumber;
                fiscalOpRepository.Update(op);
                saleRepository.UpdateStatus(pending.SaleId, SaleStatus.Closed, res.ReceiptNo, info.SerialNumber);
                // A failure to store the receipt record is ignored, because the sale is already
                // marked Closed.
                try
                {
                    saleRepository.SaveFiscalReceipt(new FiscalReceipt {
                        SaleId = pending.SaleId, FiscalOpId = op.Id, Utc = DateTime.UtcNow,
                        Kind = FiscalOpKind.Sale, DeviceModel = info.Model,
                        DeviceSerial = info.SerialNumber, FiscalMemoryNo = info.FiscalMemoryNumber,
                        Unp = res.Unp ?? unp,
                        ReceiptNo = res.ReceiptNo, GlobalDocNo = res.GlobalDocNo,
                        DeviceTime = res.DeviceTime == default ? (DateTime?)null : res.DeviceTime,
                        OperatorNo = res.OperatorNo, TillNo = res.TillNo,
                        TotalCents = pending.TotalCents,
                        CashCents = pending.Payments.Where(p => p.Method == (int)PaymentKind.Cash).Sum(p => p.AmountCents),
                        CardCents = pending.Payments.Where(p => p.Method == (int)PaymentKind.Card).Sum(p => p.AmountCents),
                        VoucherCents = pending.Payments.Where(p => p.Method == (int)PaymentKind.Voucher).Sum(p => p.AmountCents),
                        RawOpen = res.RawOpen, RawClose = res.RawClose
                    });
                }
                catch (Exception) { }
                // Runs only after the op and the sale have been updated. Any exception before this
                // line leaves the receipt pending.
                Kochan.MarkFiscalized(pending.Id, res.ReceiptNo, op.Id);
                return null;
            }
            catch (Exception ex)
            {
                // Cancellation is best effort. Its own failure does not hide the original error
                // message.
                if (receiptOpen) { try { fiscalDevice.CancelReceipt(); } catch (Exception) { } }
                op.Status = FiscalOpStatus.Failed; op.ErrorInfo = ex.Message;
                try { fiscalOpRepository.Update(op); } catch (Exception) { }
                return ex.Message + StringTable.StringAt3724();
            }
        }
        /// <summary>
        /// Returns true when the sale may go on. Any false result has already cancelled the receipt
        /// and reset the sale. subtotalMatched is cleared at the start and set again only on an
        /// exact match.
        /// </summary>
        private bool VerifySubtotal(long id, FiscalOp op, Sale sale, int maxDiffCents)
        {
            subtotalMatched = false;
            // Devices that cannot read a subtotal skip the check, and subtotalMatched stays false.
            if (!fiscalDevice.Capabilities.CanReadSubtotal) return true;
            long want = sale.Lines.Sum(l => l.TotalCents);
            // Keys go through ToVatLetter so the expected letters line up with the device's
            // per-VAT keys.
            var expVat = sale.Lines.GroupBy(l => ToVatLetter(l.VatLetter))
                .ToDictionary(g => g.Key, g => g.Sum(l => l.TotalCents));
            FiscalSubtotal actual;
            // NotSupportedException lets the sale go on without a note. Any other read error is
            // appended to the op detail, and the sale still goes on.
            try { actual = fiscalDevice.ReadSubtotal(); }
            catch (NotSupportedException) { return true; }
            catch (Exception ex) { op.DetailJson = AppendDetail(op.DetailJson, StringTable.StringAt3725() + SanitizeText(ex.Message) + StringTable.StringAt498()); return true; }
            // A positive drift means the device total is lower than the sum of the sale lines.
            long drift = want - actual.TotalCents;
            string vatDiff = DescribeVatDifferences(expVat, actual);
            if (drift == 0)
            { if (vatDiff != null) op.DetailJson = AppendDetail(op.DetailJson, StringTable.StringAt3726() + SanitizeText(vatDiff) + StringTable.StringAt498()); subtotalMatched = true; return true; }
            // The tolerance is at least 1 cent. With maxDiffCents 0, want 1000 and actual 999, the
            // drift of 1 still triggers an adjustment.
            if (Math.Abs(drift) <= Math.Max(1, maxDiffCents))
            {
                string diag = StringTable.StringAt3727() + want
                    + StringTable.StringAt3728() + actual.TotalCents + StringTable.StringAt3729() + drift
                    + StringTable.StringAt3730() + fiscalDevice.Capabilities.LineRounding + StringTable.StringAt506()
                    + (vatDiff != null ? StringTable.StringAt3731() + SanitizeText(vatDiff) + StringTable.StringAt506() : StringTable.CachedString19());
                try
                {
                    // After the adjustment the subtotal is read again, and the op detail is saved
                    // whatever the result.
                    fiscalDevice.AdjustSubtotal(drift);
                    long final = fiscalDevice.ReadSubtotal().TotalCents;
                    op.DetailJson = AppendDetail(op.DetailJson, diag + StringTable.StringAt3732() + final + StringTable.JsonClose());
                    fiscalOpRepository.Update(op);
                    // Only an exact match after the adjustment continues. Any remaining gap
                    // cancels the sale.
                    if (final == want) { subtotalMatched = true; return true; }
                    return CancelSaleAfterFailure(id, op, sale, StringTable.StringAt3733() + Money.Text(want - final)
                        + StringTable.StringAt3734() + Money.Text(final) + StringTable.StringAt3735() + Money.Text(want) + StringTable.CachedString23());
                }
                catch (Exception ex2) { op.DetailJson = AppendDetail(op.DetailJson, diag + StringTable.StringAt3736() + SanitizeText(ex2.Message) + StringTable.StringAt498()); return CancelSaleAfterFailure(id, op, sale, StringTable.StringAt3737() + ex2.Message); }
            }
            else { op.DetailJson = AppendDetail(op.DetailJson, StringTable.StringAt3727() + want + StringTable.StringAt3728() + actual.TotalCents + StringTable.StringAt3738() + SanitizeText(actual.Raw) + StringTable.StringAt498()); return CancelSaleAfterFailure(id, op, sale, StringTable.StringAt3739() + Money.Text(actual.TotalCents) + StringTable.StringAt3740() + Money.Text(want) + StringTable.StringAt3741()); }
        }
        /// <summary>
        /// Returns false on every path. If the device cancel fails, the sale is marked Cancelled
        /// and reset with a warning. If it succeeds, the sale is marked NotIssued and its lines are
        /// rebuilt.
        /// </summary>
        private bool CancelSaleAfterFailure(long id, FiscalOp op, Sale sale, string reason)
        {
            try { fiscalDevice.CancelReceipt(); }
            catch (Exception ex)
            {
                op.Status = FiscalOpStatus.Failed; op.ErrorInfo = reason + StringTable.CancelFailedPrefix() + ex.Message;
                fiscalOpRepository.Update(op); saleRepository.UpdateStatus(id, SaleStatus.Cancelled, null, null);
                ResetSale();
                MessageBox.Show(Application.Current != null ? Application.Current.MainWindow : null,
                    StringTable.StringAt3742() + reason + StringTable.StringAt3743() + ex.Message
                    + StringTable.StringAt3744(), StringTable.CachedString21(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            op.Status = FiscalOpStatus.Cancelled; op.ErrorInfo = reason; fiscalOpRepository.Update(op);
            try
            {
                // The sale is marked NotIssued through UnknownSalesRepo when that repository
                // exists, and through saleRepository otherwise.
                if (UnknownSalesRepo != null) UnknownSalesRepo.MarkNotIssued(id, reason, currentUser.Id);
                else saleRepository.UpdateStatus(id, SaleStatus.NotIssued, null, null);
                // Resolution modules are told the sale was not issued. A failure here or above
                // only raises a toast and does not stop the lines from being restored.
                foreach (var x in Torvetia.Extensions.Modules.Resolution) x.OnSaleResolved(id, false, currentUser.Id);
            }
            catch (Exception ex) { PublishToast(StringTable.StringAt3745() + ex.Message); }
            // Item, quantity and unit price are captured before ResetSale clears Lines, so the
            // same lines can be added back for another attempt.
            var items = Lines.Select(l => (l.Item, qty: l.Qty, price: l.UnitPriceMicro)).ToList();
            ResetSale();
            foreach (var (item, qty, price) in items)
                AddItem(item, qty, price, true, null);
            PublishToast(StringTable.StringAt3746() + reason + StringTable.StringAt3747() + items.Count + StringTable.LinesRestoredSuffix());
            return false;
        }
        /// <summary>
        /// Maps a letter by its position in one string table to the same position in another. The
        /// letter is upper-cased only for the lookup, and a letter not found is returned as given.
        /// </summary>
        private static char ToVatLetter(string letter)
        {
            char c = string.IsNullOrEmpty(letter) ? 'Б' : letter[0];
            int i = StringTable.StringAt3748().IndexOf(char.ToUpperInvariant(c));
            return i < 0 ? c : StringTable.NormalizedVatLetters()[i];
        }
        /// <summary>
        /// Returns null when every letter matches. Using the union of keys means a letter present
        /// on only one side is compared against 0; for example, B at 200 on the device alone is
        /// reported as 0 against 200.
        /// </summary>
        private static string DescribeVatDifferences(Dictionary<char, long> expected, FiscalSubtotal actual)
        {
            var sb = new StringBuilder();
            foreach (char ch in expected.Keys.Union(actual.ByVat.Keys).OrderBy(c => c))
            {
                expected.TryGetValue(ch, out long expectedCents); actual.ByVat.TryGetValue(ch, out long actualCents);
                if (expectedCents != actualCents) sb.Append(ch).Append(StringTable.CachedString182()).Append(expectedCents).Append(StringTable.StringAt3735()).Append(actualCents).Append(StringTable.DiffSeparator());
            }
            // The trailing separator is trimmed so the text ends with the last difference.
            return sb.Length == 0 ? null : sb.ToString().TrimEnd(' ', ';');
        }
        /// <summary>
        /// There are three cases. Empty or marker-only input starts a new object. Text that does
        /// not end with the close marker gets the pair appended after a separator. Otherwise the
        /// final character is dropped and the pair is inserted before a fresh close marker.
        /// </summary>
        private static string AppendDetail(string json, string kv)
        {
            if (string.IsNullOrEmpty(json) || json.Trim() == StringTable.StringAt3749()) return StringTable.JsonOpen() + kv + StringTable.JsonClose();
            json = json.TrimEnd();
            if (!json.EndsWith(StringTable.JsonClose())) return json + StringTable.CachedString211() + kv;
            return json.Substring(0, json.Length - 1) + StringTable.JsonJoin() + kv + StringTable.JsonClose();
        }
        /// <summary>
        /// Null becomes the fallback string, and four substring replacements then run in a fixed
        /// order.
        /// </summary>
        private static string SanitizeText(string s) => (s ?? StringTable.CachedString19()).Replace(StringTable.CachedString115(), StringTable.StringAt505()).Replace(StringTable.StringAt506(), StringTable.StringAt3750()).Replace(StringTable.ReplacedText(), StringTable.CachedString211()).Replace(StringTable.CachedString24(), StringTable.CachedString211());
        /// <summary>
        /// Returns false when no card payment store is set.
        /// </summary>
        private bool CardRrnExists(string rrn)
        {
            return CardPayments != null && CardPayments.RrnExists(rrn);
        }
        /// <summary>
        /// A tag that is not an Item is ignored. A matching item is added with quantity 1.
        /// </summary>
        private void AddItemFromTag(object tag)
        {
            var item = tag as Item;
            if (item != null) AddItem(item, 1m, null, false, null);
        }
        private void ChooseGroupFromTag(object tag)
        {
            var tile = tag as GroupTile;
            // Accepts either a GroupTile or a bare Group as the tag.
            Group group = tile != null ? tile.Group : tag as Group;
            if (group != null) ShowGroup(group);
        }
        private void ChooseItemFromTag(object tag)
        {
            var item = tag as Item;
            if (item != null) ChooseDup(item);
        }
        private void PinKeyFromTag(object tag)
        {
            // The tag must be a string, because the cast throws on anything else.
            HandlePinInput((string)tag);
        }
        /// <summary>
        /// Checks only the in-memory image cache, not storage.
        /// </summary>
        private bool HasNoImage(Item item)
        {
            return !imageCache.ContainsKey(item.Id);
        }
        /// <summary>
        /// Reads from the same settings section that TryRefreshFiscalDevice uses for the device
        /// setting.
        /// </summary>
        private string ReadSetting(string key, string fallback)
        {
            return settingsRepository.Get(StringTable.CachedString17(), key, fallback);
        }
        /// <summary>
        /// Performs the same lookup as ReadSetting.
        /// </summary>
        private string ReadSettingOrDefault(string key, string fallback)
        {
            return settingsRepository.Get(StringTable.CachedString17(), key, fallback);
        }
        /// <summary>
        /// Stops the timer before saving, so each timer start produces one save and not a save
        /// every interval.
        /// </summary>
        private void OnDraftTimerTick(object sender, EventArgs e)
        {
            draftTimer.Stop();
            SaveDraft();
        }
    }
}
