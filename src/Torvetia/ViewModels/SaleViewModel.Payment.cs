/*
 * Partial view-model logic for the point of sale's payment stage. It covers the duplicate-item
 * chooser, opening the payment panel, cash, card and credit finishing, manual discounts, on-screen
 * keypad entry and scale reads. A payment normally runs OpenPay, then GivenText edits or SetExact,
 * then FinishCash or FinishCard, which hand off to CloseSale. The exactGivenText field records the
 * auto-filled exact amount, so later steps can tell whether the operator has typed anything.
 * During FinishCredit, creditCents briefly lowers DueCents, and it is reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Extensions;
using Torvetia.Fiscal;
using Torvetia.Devices;

namespace Torvetia.ViewModels
{
    public partial class SaleViewModel : ViewModelBase, ISaleHost
    {
        public ObservableCollection<Item> DupChoices => dupChoices;
        public bool DupVisible { get => dupVisible; set => Set(ref dupVisible, value); }

        public int DupIndex { get => dupIndex; set => Set(ref dupIndex, value); }

        /// <summary>
        /// The new index is clamped to the list range. With 3 choices, index 2 and delta +1, it
        /// stays 2. On an empty list the index is left untouched.
        /// </summary>
        public void MoveDup(int delta)
        {
            if (DupChoices.Count == 0) return;
            DupIndex = Math.Max(0, Math.Min(DupChoices.Count - 1, DupIndex + delta));
        }

        public void ChooseDupSelected() => ChooseDupByIndex(DupIndex);

        public RelayCommand ChooseDupCommand => chooseItemCommand;

        /// <summary>
        /// Adds the item with the quantity and manual flag stored when the chooser was opened. It
        /// does not check that the item is one of DupChoices.
        /// </summary>
        public void ChooseDup(Item item)
        {
            DupVisible = false;
            AddItem(item, dupQuantity, null, dupIsManual, null);
            focusSaleHandler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Picks a candidate by index. An index outside the list is ignored.
        /// </summary>
        public void ChooseDupByIndex(int index)
        {
            if (index >= 0 && index < DupChoices.Count)
                ChooseDup(DupChoices[index]);
        }

        /// <summary>
        /// Payment panel visibility is stored in the payVisible field.
        /// </summary>
        public bool PayVisible { get => payVisible; set => Set(ref payVisible, value); }

        /// <summary>Prepaid portion of the sale, summed over the sale extensions.</summary>
        public long PrepaidCents => Modules.Sale.Sum(e => e.PrepaidCents);

        /// <summary>What the customer still has to pay = total − prepaid − credit chunk.</summary>
        public long DueCents => Math.Max(0, TotalCents - PrepaidCents - creditCents);

        /// <summary>Credit-amount popup; a null answer or a zero credit cancels.</summary>
        public Func<CreditAsk, CreditAnswer> AskCredit { get => askCredit; set => askCredit = value; }

        /// <summary>Interactive partner picker for the credit path when no partner
        /// is selected. Returns the picked partner, or null when the operator cancels.</summary>
        public Func<Partner> PickPartnerForCredit { get => partnerProvider; set => partnerProvider = value; }

        /// <summary>Credit is offered when the mode is on, or in auto mode for users
        /// with a role of at least 5.</summary>
        public bool CreditVisible => creditMode == "on" || creditMode == "auto" && currentUser != null && currentUser.Role >= 5;

        /// <summary>
        /// The checks run in order: credit offered and a non-empty sale, not KochanActive, a fiscal
        /// device supporting credit, then a positive remainder. Only the first check ends silently;
        /// the others show a toast.
        /// </summary>
        public void FinishCredit()
        {
            if (!CreditVisible || Lines.Count == 0) return;
            if (KochanActive) { PublishToast(Strings.SalePostpaidNoCredit); return; }
            if (fiscalDevice == null || fiscalDevice.Capabilities == null || !fiscalDevice.Capabilities.SupportsCreditPayment)
            { PublishToast(Strings.SaleCreditNeedsDevice); return; }
            if (DueCents <= 0) { PublishToast(Strings.SaleCreditNoRemainder); return; }

            // No partner: the operator picks the indebted partner. Cancel ends the credit attempt.
            if (selectedPartner == null)
            {
                // A missing picker delegate counts the same as an operator cancel.
                var picked = PickPartnerForCredit != null ? PickPartnerForCredit() : null;
                if (picked == null)
                {
                    PublishToast(Strings.SaleCreditCancelled);
                    focusPaymentHandler?.Invoke(this, EventArgs.Empty);
                    return;
                }
                // After the partner is set, DueCents and ChangeText are raised and the remainder
                // is checked again, so a zero remainder at that point still ends the attempt.
                SetPartner(picked);
                Raise(nameof(DueCents));
                Raise(nameof(ChangeText));
                if (DueCents <= 0) { PublishToast(Strings.SaleCreditNoRemainder); return; }
            }

            var ask = AskCredit;
            if (ask == null) return;
            // If the given text is still the auto-filled exact amount, the popup starts with
            // nothing paid now. Otherwise it uses the typed amount capped at the remainder; for
            // example, 2000 typed against 1250 due gives 1250.
            long initPart = (exactGivenText != null && GivenText == exactGivenText)
                ? 0
                : Math.Min(ParseMoneyToCents(GivenText), DueCents);
            var ans = ask(new CreditAsk
            {
                Partner = selectedPartner, DueCents = DueCents,
                GivenCents = initPart,
                CardEnabled = CardEnabled
            });
            // A null answer or a non-positive credit returns focus to the payment panel and leaves
            // creditCents unchanged.
            if (ans == null || ans.CreditCents <= 0) { focusPaymentHandler?.Invoke(this, EventArgs.Empty); return; }
            // From here DueCents excludes the credit chunk. For example, total 5000, prepaid 0 and
            // credit 3000 give a due of 2000 for the finishing step.
            creditCents = ans.CreditCents;
            balanceAfterCents = ans.BalanceAfterCents;
            try
            {
                Raise(nameof(DueCents));
                // The portion paid now goes by card or as cash; the rest stays on credit.
                if (ans.NowByCard && ans.NowCents > 0) { FinishCard(); return; }
                exactGivenText = null;
                // The now-paid part is written as invariant text, so 2000 cents becomes "20.00".
                // FinishCash then rejects it with a toast if it is below the reduced due.
                GivenText = ((decimal)ans.NowCents / 100).ToString("0.00", CultureInfo.InvariantCulture);
                FinishCash();
            }
            finally
            {
                // This runs whether or not the sale closed, so a refused or cancelled finish
                // leaves DueCents back at the full remainder. balanceAfterCents is not reset here.
                creditCents = 0;
                Raise(nameof(DueCents));
                Raise(nameof(ChangeText));
            }
        }

        /// <summary>
        /// ChangeText is raised only when Set reports that the text actually changed.
        /// </summary>
        public string GivenText { get => givenAmountText; set { if (Set(ref givenAmountText, value)) Raise(nameof(ChangeText)); } }
        public string DueText => Money.Text(DueCents);
        public string ChangeText
        {
            get
            {
                // A shortfall is shown with a leading "+". Given 1000 against 1250 due gives
                // change -250, which displays as "+" followed by the text for 250.
                var change = ParseMoneyToCents(GivenText) - DueCents;
                return change >= 0 ? Money.Text(change) : "+" + Money.Text(-change);
            }
        }
        /// <summary>
        /// Guard before payment: with quick keys enabled the first matching line is
        /// selected and payment stops; otherwise matching lines are dropped.
        /// False means "do not open the payment panel".
        /// </summary>
        private bool RemoveUnpricedLines()
        {
            // Only lines flagged StockNegative are handled here. If removing them leaves the sale
            // empty, the method returns false, so payment does not open on an empty bill.
            var dead = Lines.Where(l => l.StockNegative).ToList();
            if (dead.Count == 0) return true;
            // With stockBlocksPayment set, nothing is removed; the first flagged line is selected
            // and payment is refused.
            if (stockBlocksPayment)
            {
                SelectedLine = dead[0];
                PublishToast("„" + dead[0].Item.Name + "“ — няма в наличност.");
                return false;
            }
            // Lines are removed from a copied list, so the collection is not changed while it is
            // being enumerated.
            foreach (var l in dead) Lines.Remove(l);
            Recalc();
            return Lines.Count > 0;
        }
        public void OpenPay(bool preview = true)
        {
            if (Lines.Count == 0) { PublishToast(Strings.SaleEmpty); return; }
            if (!RemoveUnpricedLines()) return;
            // When the rules preview applies, the preview handler is raised instead and the panel
            // stays closed. Callers pass preview false to skip this.
            if (preview && RulesPreviewAuto && RulesTouched && !PayVisible) { rulePreviewHandler?.Invoke(this, EventArgs.Empty); return; }
            // The given text is cleared before the extensions' OnPayOpened runs and before
            // DueCents is raised, so nothing earlier stays in the field.
            GivenText = "";
            foreach (var ext in Modules.Sale) ext.OnPayOpened();
            Raise(nameof(DueCents));
            if (exactOnOpen)
            {
                // The prefilled text is remembered in exactGivenText, so ResyncExactGiven and
                // FinishCredit can tell it apart from typed input.
                SetExact();
                exactGivenText = GivenText;
            }
            else
            {
                exactGivenText = null;
            }
            PayVisible = true;
            focusPaymentHandler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Due 1250 is written as "12.50", always with a dot whatever the culture.
        /// </summary>
        public void SetExact() => GivenText = ((decimal)DueCents / 100).ToString("0.00", CultureInfo.InvariantCulture);

        public bool QuickPay { get => quickPay; private set => quickPay = value; }

        // One key closes the sale with exact cash.
        public void QuickCash()
        {
            if (AnyOverlay) return;
            // OpenPay can stop early (empty sale, stock block, rules preview), so PayVisible is
            // checked before closing.
            OpenPay();
            if (!PayVisible) return;
            SetExact();
            FinishCash();
        }

        // One key closes the sale by card.
        public void QuickCard()
        {
            if (AnyOverlay) return;
            // FinishCard makes the same check; this one avoids opening the panel first.
            if (!CardEnabled) { PublishToast("Плащането с карта не е активно — вж. Настройки → Kontrolër elektronik или с-key (Enter)."); return; }
            OpenPay();
            if (!PayVisible) return;
            FinishCard();
        }

        // ---- discounts: the selected line or the whole bill
        public static string ManualDiscountName(decimal pct, string by)
        {
            // For example, 12.5 formats as "12.5" and 10 formats as "10".
            var p = pct.ToString("0.##", CultureInfo.InvariantCulture);
            return "Goli Kochan " + p + "% " + ((string.IsNullOrWhiteSpace(by)) ? "" : "Autorizoi " + by.Trim() + " L.");
        }

        // wholeSale: the discount goes on every line, otherwise on the selected line only
        public void SetManualDiscount(bool wholeSale, decimal pct, string authorizedBy)
        {
            // A per-line discount with no selected line gives an empty target list and only a
            // toast.
            var targets = wholeSale
                ? Lines.ToList()
                : (SelectedLine != null ? new List<SaleLineVm> { SelectedLine } : new List<SaleLineVm>());
            if (targets.Count == 0) { PublishToast("Няма избран ред за отстъпка."); return; }
            foreach (var l in targets)
            {
                l.ManualDiscountPct = pct;
                // The authorizer is kept only for a positive percentage; a percentage of 0 clears
                // both the discount and the authorizer.
                l.ManualDiscountBy = pct > 0 ? authorizedBy : null;
            }
            Recalc();
            // A null is passed for the authorizer, so the toast text never contains a name.
            PublishToast(pct > 0 ? ManualDiscountName(pct, null) + (wholeSale ? " (цялата сметка)" : " (избрания ред)") : "Отстъпката е премахната.");
        }

        public bool OperatorCanDiscount => currentUser != null && currentUser.Role >= 5;

        public string SaleNote
        {
            get => saleNote;
            // The setter raises the change and schedules a draft save even when the value is the
            // same.
            set { saleNote = value; Raise(nameof(SaleNote)); ScheduleDraftSave(); }
        }

        /// <summary>
        /// When the field still holds the exact prefill, it follows a changed due. For example,
        /// "12.50" becomes "14.00" when due rises to 1400. Typed amounts are left alone.
        /// </summary>
        private void ResyncExactGiven()
        {
            if (exactGivenText != null && GivenText == exactGivenText)
            {
                SetExact();
                exactGivenText = GivenText;
            }
        }

        // used by the on-screen keypad
        public void PayKey(string key)
        {
            // "C" clears and "<<" deletes the last character. "." is added once, and on an empty
            // field it becomes "0.". Any other key text is appended while the field is shorter
            // than 9 characters, dot included.
            var v = GivenText ?? "";
            if (key == "C") v = "";
            else if (key == "<<") v = v.Length > 0 ? v.Substring(0, v.Length - 1) : "";
            else if (key == ".")
            {
                if (!v.Contains(".")) v = ((v.Length == 0) ? "0" : v) + ".";
            }
            else if (v.Length < 9) v += key;
            GivenText = v;
        }

        public void AddGiven(long cents)
        {
            // For example, "10.00" plus 500 cents gives 1500 cents and the text "15.00".
            GivenText = ((decimal)(ParseMoneyToCents(GivenText) + cents) / 100).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public void FinishCash()
        {
            // An amount equal to the due is accepted.
            if (ParseMoneyToCents(GivenText) < DueCents) { PublishToast(Strings.SaleGivenTooLow); return; }
            CloseSale(PaymentKind.Cash);
        }

        /// <summary>
        /// Either the scale flag is set, or the unit is not countable and matches Units.Kg ignoring
        /// case, outer spaces and trailing dots. For example, " kg. " reduces to "kg". A null item
        /// gives false.
        /// </summary>
        public static bool IsWeighed(Item item) => item != null && (item.WeighOnScale || (!Units.IsCountable(item.Unit) && (item.Unit ?? "").Trim().TrimEnd('.').Equals(Units.Kg, StringComparison.OrdinalIgnoreCase)));

        /// Reads the connected scale, waiting up to three seconds for a weight. Returns kg or null.
        private decimal? ReadWeightWithWait(out string error)
        {
            error = null;
            // This path builds the scale from ReadSetting, while ReadScale uses
            // ReadSettingOrDefault.
            var scale = Torvetia.Devices.Scales.Create(Torvetia.Devices.ScaleConfig.From(ReadSetting));
            if (scale == null) { error = Strings.SaleScaleNeedsPlatform; return null; }
            // The earlier cursor is restored in finally on every exit, including exceptions.
            var was = Mouse.OverrideCursor; Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The scale is disposed on every return path out of the loop.
                using (scale)
                {
                    // Reads repeat every 250 ms, and Thread.Sleep blocks the calling thread. The
                    // deadline is tested after each read, so one more read happens when time is
                    // up.
                    var until = DateTime.UtcNow.AddSeconds(3);
                    while (true)
                    {
                        var kg = scale.ReadWeightKg();
                        if (kg > 0) return kg;
                        if (DateTime.UtcNow > until) { error = Strings.SaleScaleNoWeight; return null; }
                        Thread.Sleep(250);
                    }
                }
            }
            catch (Exception ex) { error = Strings.SaleScaleReadFailed + ex.Message; return null; }
            finally { Mouse.OverrideCursor = was; }
        }

        /// <summary>Single reading from the connected scale, without waiting. Returns kg or null.</summary>
        public decimal? ReadScale(out string error)
        {
            error = null;
            // A single read with no wait and no cursor change. A zero or negative reading counts
            // as no weight.
            var scale = Torvetia.Devices.Scales.Create(Torvetia.Devices.ScaleConfig.From(ReadSettingOrDefault));
            if (scale == null) { error = Strings.ScaleNotConfigured; return null; }
            try
            {
                using (scale)
                {
                    var kg = scale.ReadWeightKg();
                    if (kg <= 0) { error = Strings.ScaleNoWeight; return null; }
                    return kg;
                }
            }
            catch (Exception ex) { error = Strings.ScaleReadFailed + ex.Message; return null; }
        }

        /// <summary>
        /// The card is available whenever any terminal is configured.
        /// </summary>
        public bool CardEnabled => cardTerminal != null;

        public int PayButtonColumns => CardEnabled ? 2 : 1;

        public void FinishCard()
        {
            if (!CardEnabled) { PublishToast("Плащането с карта не е активно — вж. Настройки → Kontrolër elektronik или с-key (Enter)."); return; }
            if (Lines.Count == 0) return;
            var viaTerm = PayTerminals.IsConnected(cardTerminal);
            var fiscalCard = PayTerminals.IsViaFiscal(cardTerminal);
            // A card routed through the fiscal device needs device type "fptr" in settings, unless
            // KochanActive.
            if (fiscalCard && !KochanActive && !string.Equals(settingsRepository.Get("device", "type", ""), "fptr", StringComparison.OrdinalIgnoreCase))
            {
                PublishToast(Strings.SaleCardNeedsFiscal);
                focusPaymentHandler?.Invoke(this, EventArgs.Empty);
                return;
            }
            // When TryResolveCardPayments returns false, the method returns without closing the
            // sale.
            if (viaTerm && !KochanActive && !TryResolveCardPayments())
                return;
            // For the Cuples terminal, or a connected or fiscal-routed terminal while
            // KochanActive, the operator confirms the charge for DueCents. The dialog defaults to
            // No, and any answer other than Yes leaves the sale open.
            if (cardTerminal == PayTerminals.Cuples || ((viaTerm || fiscalCard) && KochanActive))
            {
                if (MessageBox.Show("Терминалът е пуснат за " + Money.Text(DueCents) + "?", "Карта", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                { PublishToast(Strings.SaleNotChargedChosen); focusPaymentHandler?.Invoke(this, EventArgs.Empty); return; }
            }
            CloseSale(PaymentKind.Card);
        }
    }
}
