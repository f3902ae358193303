/*
 * Runs supplier payments from the UI: it checks the input, shows the payment, link and pick
 * windows, moves cash through the fiscal device's drawer and records the result through
 * SupplierPaymentRepository. Cash is moved only through Drawer, which runs the cash-flow check
 * before the drawer move. For new cash payments and for edits this happens before the repository
 * write, so a failed drawer step saves nothing, while a failed save leaves the movement done and
 * the message says so. The linking paths only attach existing payments to delivery numbers and
 * never touch the drawer. DefaultSource keeps a stored value only if it parses, is listed in
 * Sources and is not negative, otherwise 0. BookSupplierCashOut records a cash payment without
 * moving the drawer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;

namespace Torvetia.Admin;

/// <summary>
/// Оплата поставщику: выбор источника, касса, запись «расхода».
/// </summary>
public static class SupplierPay
{
    /// <summary>Источники оплаты; 0 — расход из кассы.</summary>
    public static readonly int[] Sources = [0, 5, 2, 1, -1];
    /// <summary>
    /// Labels match Sources by index, so both arrays must keep the same length and order.
    /// </summary>
    public static readonly string[] SourceLabels =
        [Strings.SpayCash, Strings.SpayMix, Strings.SpayCard, Strings.SpayBank, Strings.SpayOther];

    /// <summary>Источник по умолчанию из настроек; любое неожиданное значение — наличные.</summary>
    public static int DefaultSource(ISettingsRepository settings)
        => int.TryParse(settings.Get(Sk.Purchases, Sk.SpayDefaultSource, "0"), out var v)
           && Sources.Contains(v) && v >= 0 ? v : 0;

    /// <summary>Движение кассы. Не получилось — false, и запись не создаётся.</summary>
    public static bool Drawer(Window owner, Func<IFiscalDevice?>? device, Db db, ISettingsRepository settings,
        User user, long signedCents, string text, string? action = null)
    {
        // A zero amount needs no movement and counts as success without asking for a device. A
        // missing factory or a null device throws into the catch, as does any failure of the check
        // or the move. The user then sees the expense or income wording, chosen from the sign of
        // signedCents.
        if (signedCents == 0) return true;
        try
        {
            var dev = device?.Invoke() ?? throw new InvalidOperationException(Strings.FErrNoDevice);
            CashFlowUi.Check(owner, dev, new CashBookRepository(db), new KochanRepository(db), settings, user,
                action);
            CashDrawer.Move(dev, signedCents, text);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Strings.PayDrawerFail + (signedCents < 0 ? Strings.SignExpense : Strings.SignInc)
                + Strings.Colon + ex.Message + Strings.PayDrawerHint,
                Strings.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Document numbers joined with the DocsJoin text, in the order given.
    /// </summary>
    static string Docs(IEnumerable<StockDoc> docs)
        => string.Join(Strings.DocsJoin, docs.Select(d => d.DocNo));

    /// <summary>
    /// Оплата по поставкам одного поставщика: привязка свободных оплат или новая оплата (наличные — через кассу).
    /// </summary>
    public static bool Pay(Window owner, StockRepository stock, Func<IFiscalDevice?>? device,
        ISettingsRepository settings, User user, IList<StockDoc> deliveries)
    {
        if (deliveries is null || deliveries.Count == 0) return false;
        // All deliveries must share one PartnerId. A null partner counts as a value of its own, so
        // a mix of null and a real partner is refused too.
        if (deliveries.Select(d => d.PartnerId).Distinct().Count() > 1)
        {
            MessageBox.Show(owner, Strings.PayOnePer,
                Strings.PurchasesTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var repo = new SupplierPaymentRepository(stock.Database);
        // Sorting by time and then by number fixes the order of document numbers in the texts and
        // in the request. The partner name is taken from the earliest delivery.
        var sorted = deliveries.OrderBy(d => d.Utc).ThenBy(d => d.DocNo).ToList();
        var partner = sorted[0].PartnerName ?? Strings.NoPartner;
        var payText = Strings.PayTextPre + partner + Strings.PayTextPost + Docs(sorted);
        var cashBook = new CashBookRepository(stock.Database);

        // Наличные по умолчанию: проверка кассы ещё до окна суммы.
        if (DefaultSource(settings) == 0)
        {
            // This early check runs only when the default source is cash and a device exists. Its
            // failures are swallowed; the drawer step after the dialog still reports its own
            // errors.
            try
            {
                var dev = device?.Invoke();
                if (dev != null)
                    CashFlowUi.Check(owner, dev, cashBook, new KochanRepository(stock.Database), settings, user,
                        payText + Strings.PayDrawerActionSuffix);
            }
            catch { /* ошибка здесь не прерывает оплату */ }
        }

        // The window gets the current cash book balance, with null in the place where Edit passes
        // the payment being changed.
        var dlg = new SupplierPayWindow(sorted, repo, settings, null, cashBook.BalanceCents()) { Owner = owner };
        if (dlg.ShowDialog() != true) return false;

        var nos = sorted.Select(d => d.DocNo).ToList();
        try
        {
            if (dlg.IsLink)
            {
                // Linking returns the amount attached, and the call reports success only when that
                // amount is above zero.
                var done = repo.Link(dlg.LinkIds, nos, user.Id);
                MessageBox.Show(owner, Strings.PayLinkedOk + Fmt.Money(done) + Strings.PayLinkedCur,
                    Strings.PurchasesTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return done > 0;
            }

            var cashBookNote = Strings.PayNotePre + partner + Strings.PayNotePost + Docs(sorted)
                + (string.IsNullOrWhiteSpace(dlg.ReceiptNo) ? Strings.Empty : Strings.PayCheckNoPart + dlg.ReceiptNo.Trim());
            // For cash, the drawer moves out -AmountCents before anything is saved. If that fails,
            // the method returns false and no payment is written. The action text is payText with
            // its first letter upper-cased, followed by the amount.
            if (dlg.Method == (int)PayMethod.Cash
                && !Drawer(owner, device, stock.Database, settings, user, -dlg.AmountCents, cashBookNote,
                    char.ToUpper(payText[0]) + payText.Substring(1) + Strings.PayAmtPart + Fmt.Money(dlg.AmountCents) + Strings.PayDrawerSuffix))
                return false;

            var request = new SupplierPayRequest
            {
                PartnerId = sorted[0].PartnerId,
                Method = dlg.Method,
                AmountCents = dlg.AmountCents,
                DeliveryDocNos = nos,
                ReceiptNo = dlg.ReceiptNo,
                ReceiptDate = dlg.ReceiptDate,
                Note = dlg.Note,
                UserId = user.Id,
                CashBookNote = cashBookNote
            };
            // A positive FreeCents means part of the amount was not allocated to the deliveries.
            // The message then shows the paid, allocated and free amounts.
            var result = repo.Pay(request);
            if (result.FreeCents > 0)
                MessageBox.Show(owner,
                    Strings.PayOverPre + Fmt.Money(dlg.AmountCents) + Strings.PayOverMid
                    + Fmt.Money(result.AllocatedCents) + Strings.PayOverFreeMid
                    + Fmt.Money(result.FreeCents) + Strings.PayOverPost,
                    Strings.PurchasesTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            // A save failure after a new cash payment adds the taken amount to the message,
            // because the drawer movement above has already happened and is not undone here.
            MessageBox.Show(owner, Strings.PaySaveFail + ex.Message
                + (dlg.Method == (int)PayMethod.Cash && !dlg.IsLink
                    ? Strings.PayCashTakenPre + Fmt.Money(dlg.AmountCents) + Strings.PayCashTakenPost
                    : Strings.Empty),
                Strings.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Предложить привязать свободные оплаты поставщика к только что сохранённому документу поставки.
    /// Тихо выходит, если выключено в настройках или у поставщика нет свободных оплат. Чеки не трогает.
    /// </summary>
    public static void OfferOnSave(Window owner, StockRepository stock, ISettingsRepository settings,
        User user, StockDoc? saved)
    {
        // The offer is on by default when the setting is missing.
        if (saved is null || !settings.GetBool(Sk.Purchases, Sk.OfferLinkOnSave, true)) return;
        var repo = new SupplierPaymentRepository(stock.Database);
        var fresh = repo.Unallocated(saved.PartnerId, true);
        if (fresh.Count == 0) return;
        var dlg = new LinkPaymentsWindow(
            Strings.PayAskLinkPre + saved.DocNo + Strings.PayAskLinkMid
            + Fmt.Money(saved.TotalCents) + Strings.PayAskLinkPost, fresh, saved.PartnerId) { Owner = owner };
        if (dlg.ShowDialog() != true || dlg.Selected.Count == 0) return;
        try
        {
            // Only the saved delivery's number is linked.
            var done = repo.Link(dlg.Selected, [saved.DocNo], user.Id);
            MessageBox.Show(owner, Strings.PayLinkedDocPre + saved.DocNo + Strings.PayLinkedDocMid
                + Fmt.Money(done) + Strings.PayLinkedDocPost,
                Strings.OfferLinkTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Strings.PayLinkFail + ex.Message,
                Strings.OfferLinkTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Правка оплаты поставщику. Разница наличных проводится через кассу до сохранения правки;
    /// если сохранение не удалось, сообщение называет уже проведённую разницу.
    /// </summary>
    public static bool Edit(Window owner, StockRepository stock, Func<IFiscalDevice?>? device,
        ISettingsRepository settings, User user, PartnerPayment payment)
    {
        // A refused edit explains why: a replaced payment, or one that reverses another, gets the
        // old-version text, and anything else gets the no-rights text.
        if (!SupplierPaymentRepository.CanEdit(payment, user))
        {
            MessageBox.Show(owner, payment.Replaced || payment.ReversalOfId != null
                ? Strings.PayEditOldVersion
                : Strings.PayEditNoRight,
                Strings.PurchasesTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var repo = new SupplierPaymentRepository(stock.Database);
        var dlg = new SupplierPayWindow(null, repo, settings, payment, null) { Owner = owner };
        if (dlg.ShowDialog() != true) return false;

        // DrawerDelta gives the change in drawer cash caused by the edit, and its negation is
        // moved. A delta of 500 moves −500 as an expense, matching the expense wording in the
        // failure message. A zero delta skips the drawer entirely.
        var delta = SupplierPaymentRepository.DrawerDelta(payment, dlg.Method, dlg.AmountCents);
        var logText = Strings.PayEditLogPre + payment.Id + (payment.PartnerName != null ? Strings.DocsJoin + payment.PartnerName : Strings.Empty);
        if (delta != 0 && !Drawer(owner, device, stock.Database, settings, user, -delta, logText))
            return false;

        try
        {
            repo.Edit(payment.Id, dlg.Method, dlg.AmountCents, dlg.ReceiptNo, dlg.ReceiptDate, dlg.Note, null, user);
            return true;
        }
        catch (Exception ex)
        {
            // The edit is saved only after the drawer has moved, so a failed save reports the
            // amount already moved, as an absolute value with its direction.
            MessageBox.Show(owner, Strings.PayEditSaveFail + ex.Message
                + (delta != 0 ? Strings.PayEditDrawerSuffixPre + (delta > 0 ? Strings.SignExpense : Strings.SignInc)
                    + Strings.PayEditDrawerSuffixPost + Fmt.Money(Math.Abs(delta)) + Strings.AndMark : Strings.Empty),
                Strings.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Привязать расходную строку кассы к поставщику и его поставкам задним числом; сама строка кассы
    /// не меняется. Поставщик берётся из уже существующей оплаты по строке, иначе выбирается вручную.
    /// </summary>
    public static bool LinkCashRow(Window owner, Db db, AdminRepository admin, User user, CashBookRow? row)
    {
        if (row is null) return false;
        // Only outgoing rows (negative amount) of the Sell or Expense kinds can be linked.
        if (row.AmountCents >= 0 || (row.Kind != (int)CashAction.Sell && row.Kind != (int)CashAction.Expense))
        {
            MessageBox.Show(owner, Strings.PaySelOnlyExpense,
                Strings.Purchases, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var repo = new SupplierPaymentRepository(db);
        var stock = new StockRepository(db);
        var existing = repo.ForCashBookRow(row.Id);
        // A row that already has a payment can take more links only while that payment has free
        // cents. Otherwise the current allocations are shown.
        if (existing is not null && existing.FreeCents <= 0)
        {
            MessageBox.Show(owner, Strings.PayExpLinkedNoFreePre + existing.Allocations,
                Strings.Purchases, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // The partner comes from the existing payment. Only when there is none does the user pick
        // one, and cancelling stops with false.
        int? partnerId = existing?.PartnerId;
        var partner = existing?.PartnerName;
        if (partnerId is null)
        {
            var pick = new PartnerPickWindow(admin, user, null, false) { Owner = owner, Title = Strings.PayPickSupplier };
            if (pick.ShowDialog() != true || pick.Selected is null) return false;
            partnerId = pick.Selected.Id;
            partner = pick.Selected.Name;
        }

        var cash = row.AmountCents;
        var deliveries = stock.DeliveriesOf(partnerId, true);
        if (deliveries.Count == 0)
        {
            MessageBox.Show(owner, Strings.PayNoPostedDeliveriesPre + partner
                    + Strings.PayNoPostedDeliveriesPost,
                Strings.Purchases, MessageBoxButton.OK, MessageBoxImage.Information);
            // When no deliveries are returned, the row still gets an unlinked payment for the
            // chosen partner unless one exists, and this counts as success.
            if (existing is null) repo.FromCashBookRow(row.Id, partnerId, user.Id);
            return true;
        }

        // cash is negative, so -cash shows the paid amount; a row of −12000 cents is shown as the
        // positive 12000 cents.
        var dlg = new PickDeliveriesWindow(
            Strings.PayPickHdrPre + Fmt.Money(-cash) + Strings.PayCashExpSep
            + row.TimeText + Strings.PayPickHdrMid + partner + Strings.PayPickHdrPost, deliveries)
        { Owner = owner };
        if (dlg.ShowDialog() != true || dlg.Selected.Count == 0) return false;

        try
        {
            // For a row without a payment, the payment is created only now, after deliveries were
            // chosen, and is then linked to them.
            var id = existing?.Id
                ?? repo.FromCashBookRow(row.Id, partnerId, user.Id);
            var done = repo.Link([id], dlg.Selected, user.Id);
            MessageBox.Show(owner, Strings.PayLinkedRowPre + Fmt.Money(done) + Strings.PayLinkedRowMid
                + string.Join(Strings.DocsJoin, dlg.Selected) + Strings.PayLinkedRowPost,
                Strings.Purchases, MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Strings.PayLinkRowFail + ex.Message,
                Strings.Purchases, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>Записать оплату поставщику наличными по уже проведённому расходу кассы.</summary>
    public static void BookSupplierCashOut(Db db, int? partnerId, long amountCents, string note, User user)
        => new SupplierPaymentRepository(db).Pay(new SupplierPayRequest
        {
            PartnerId = partnerId,
            Method = (int)PayMethod.Cash,
            AmountCents = amountCents,
            UserId = user.Id,
            Note = note,
            CashBookNote = note
        });
}
