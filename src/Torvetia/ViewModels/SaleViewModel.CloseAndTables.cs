/*
 * Closes the current sale and keeps restaurant table orders in step with the sale screen.
 * CloseSale checks the lines and splits the total across extension prepaid payments, partner
 * credit and the chosen payment kind. It inserts the sale, then takes one of two paths. With an
 * active Kochan session it registers the sale there without the fiscal device. Otherwise it prints
 * a fiscal receipt and tracks it through a FiscalOp record. Both paths close any open table order,
 * notify extensions and the print service, and end in ResetSale. The table methods share the table
 * and openOrderId fields: OpenTable loads an order into Lines, SaveTableLines writes Lines back,
 * and SendToKitchen and ParkTable save before marking lines sent or clearing the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Printing;
using Torvetia.Data;
using Torvetia.Extensions;
using Torvetia.Fiscal;

namespace Torvetia.ViewModels;

public partial class SaleViewModel : ViewModelBase, Torvetia.Extensions.ISaleHost
{
    /// <summary>
    /// The guards run in order and any failure leaves the sale untouched. TotalCents is read only
    /// after Recalc, so the total reflects lines left after unpriced ones are removed.
    /// </summary>
    private void CloseSale(PaymentKind kind)
    {
        if (!RemoveUnpricedLines()) return;
        if (!CheckLicenseForNewSale()) return;
        Recalc();
        if (isBlocked)
        {
            PublishToast(StringTable.StringAt3630() + blockReason);
            return;
        }
        // The session decides the path. With no session the fiscal device is used. With a session
        // and a positive total a manual receipt number is required, and a null from the prompt
        // aborts. With a session and a zero or negative total a seller override is resolved
        // instead.
        KochanSession session = GetActiveKochanSession();
        long total = TotalCents;
        string manualReceiptNo = null;
        int? sellerId = null;
        if (session == null)
        {
            // Pending entries from before today block a fiscal sale and send the user to the
            // Kochan screen first.
            if (Kochan != null && Kochan.HasPendingBeforeToday())
            {
                MessageBox.Show(StringTable.StringAt3631(), StringTable.StringAt3632(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                RequestKochan();
                return;
            }
            if (!EnsureFiscalDevice()) return;
            BeforeFiscalCash?.Invoke();
        }
        else if (total > 0)
        {
            manualReceiptNo = PromptReceiptNo(total);
            if (manualReceiptNo == null)
            {
                PublishToast(StringTable.StringAt3633());
                return;
            }
        }
        else if (!ResolveSellerOverride(session.Id, out sellerId))
        {
            PublishToast(StringTable.StringAt3634());
            return;
        }

        // Status is 6 only for a session sale with a positive total, otherwise 1. ClosedUtc is
        // stamped only on the session path; the fiscal path sets the final status after the
        // receipt closes.
        var sale = new Sale
        {
            SaleNo = saleRepository.NextSaleNo(),
            OperatorUserId = currentUser.Id,
            OpenedUtc = DateTime.UtcNow,
            Status = session != null && total > 0 ? 6 : 1,
            ClosedUtc = session != null ? DateTime.UtcNow : null,
            TotalCents = total,
            DiscountCents = DiscountTotalCents,
            CurrencyId = 1,
            PartnerId = selectedPartner == null ? null : selectedPartner.Id,
            Note = SaleNote,
        };
        foreach (SaleLineVm line in Lines)
        {
            sale.Lines.Add(new SaleLine
            {
                ItemId = line.Item.Id,
                ItemCode = line.Item.Code,
                ItemName = line.Item.Name,
                FiscalName = FiscalNameFor(line.Item),
                VatLetter = line.Item.VatLetter,
                VatRatePercent = line.Item.VatRatePercent,
                UnitPriceMicro = line.UnitPriceMicro,
                Qty = line.Qty,
                TotalCents = line.TotalCents,
                DiscountCents = line.DiscountCents,
                PriceRuleId = line.PriceRuleId,
                PriceRuleName = line.PriceRuleName,
            });
        }

        // Prepaid payments from every sale extension are collected first. Credit covers only what
        // they leave, capped by creditCents, and only for a partner sale outside a session.
        // Example: total 5000, extension payments 1200, credit 4000 gives creditPart min(4000,
        // 3800) = 3800 and rest 0.
        List<SalePayment> extensionPayments = Modules.Sale.SelectMany(DelegateCache.Instance.PrepaidPayments).ToList();
        long extensionTotal = extensionPayments.Sum(DelegateCache.Instance.PaymentCents);
        long voucherCents = extensionPayments.Where(DelegateCache.Instance.IsKindTwoPayment).Sum(DelegateCache.Instance.PaymentAmountCents);
        long creditPart = session == null && selectedPartner != null ? Math.Min(creditCents, Math.Max(0, total - extensionTotal)) : 0;
        long rest = total - extensionTotal - creditPart;
        foreach (SalePayment payment in extensionPayments)
            sale.Payments.Add(payment);
        if (creditPart > 0)
            sale.Payments.Add(new SalePayment { Kind = 6, AmountCents = creditPart });
        SalePayment cardPayment = null;
        // The chosen kind is added when something is left to pay, or when nothing else paid. For
        // example, a zero-total sale with no extensions or credit gets one payment of amount 0. If
        // extensions exceed the total, rest is negative and no payment of this kind is added.
        if (rest > 0 || extensionPayments.Count == 0 && creditPart == 0)
        {
            var payment = new SalePayment { Kind = (int)kind, AmountCents = rest };
            // A card payment is tied to the terminal only for a positive rest outside a session
            // with a connected terminal. It is kept in cardPayment so the terminal is charged
            // after the lines are printed.
            if (kind == PaymentKind.Card && rest > 0 && session == null && Torvetia.Devices.PayTerminals.IsConnected(cardTerminal))
            {
                payment.State = 0;
                payment.Terminal = cardTerminal;
                cardPayment = payment;
            }
            sale.Payments.Add(payment);
        }

        // The sale is stored before any device call, so a later fiscal failure updates an existing
        // row to Cancelled rather than losing it.
        long saleId = saleRepository.Insert(sale);
        SuspendDraft();
        foreach (ISaleExtension ext in Modules.Sale)
            ext.OnSaleInserted(saleId);
        // The session path ends here, so no FiscalOp is created and no fiscal device is used.
        if (session != null)
        {
            RegisterKochanSale(session, saleId, sale, kind, rest, manualReceiptNo, sellerId);
            ResetSale();
            return;
        }

        // The Pending FiscalOp is inserted outside the try so every catch block below can mark it
        // Failed.
        var op = new FiscalOp { Utc = DateTime.UtcNow, Kind = FiscalOpKind.Sale, SaleId = saleId, Status = FiscalOpStatus.Pending };
        op.Id = fiscalOpRepository.Insert(op);
        try
        {
            FiscalDeviceInfo info = fiscalDevice.GetInfo();
            string unpOperator;
            // The operator code for the UNP comes from the fixed setting, then the user's own
            // UnpCode, and finally the user id formatted as text.
            if (SaleOptions.UnpFixedMode)
                unpOperator = SaleOptions.UnpFixedCode;
            else if (string.IsNullOrEmpty(currentUser.UnpCode))
                unpOperator = currentUser.Id.ToString(StringTable.CachedString295());
            else
                unpOperator = currentUser.UnpCode;
            // The UNP is stored on the sale before the receipt is opened, so the sale keeps it
            // even if printing fails.
            string unp = UnpCounter.Next(info.SerialNumber, unpOperator, settingsRepository);
            saleRepository.SetUnp(saleId, unp);
            fiscalDevice.OpenReceipt(0, null, unp);
            // The operator line is printed unless the setting is explicitly false; the default
            // passed is true.
            if (settingsRepository.GetBool(StringTable.CachedString74(), StringTable.StringAt1183(), true))
                fiscalDevice.AddNonFiscalText(StringTable.StringAt1184() + currentUser.DisplayName);
            if (selectedPartner != null)
                fiscalDevice.AddNonFiscalText(StringTable.StringAt2454() + selectedPartner.Name
                    + (string.IsNullOrEmpty(selectedPartner.Eik) ? StringTable.CachedString19() : StringTable.StringAt3635() + selectedPartner.Eik));

            // Lines may be merged before printing. The count of printed lines, not sale lines, is
            // what VerifySubtotal receives. When VerifySubtotal returns false the method returns
            // here without reaching ResetSale.
            List<FiscalPrintLines.Line> printLines = FiscalPrintLines.Build(sale.Lines.Select(DelegateCache.Instance.ToFiscalLine), mergeFiscalLines);
            foreach (FiscalPrintLines.Line printLine in printLines)
                fiscalDevice.AddSaleLine(printLine.Name, printLine.Vat, printLine.UnitPriceMicro, printLine.Qty, printLine.DiscountCents);
            if (!VerifySubtotal(saleId, op, sale, printLines.Count)) return;
            foreach (ISaleExtension ext in Modules.Sale)
                ext.BeforeFiscalPayments(fiscalDevice);

            if (cardPayment != null)
            {
                // With a device that can read the subtotal and a subtotal that did not match, the
                // card payment is resolved as declined. The sale is cancelled before the terminal is charged.
                if (fiscalDevice.Capabilities.CanReadSubtotal && !subtotalMatched)
                {
                    CardPayments?.Resolve(cardPayment.Id, CardResult.Declined(StringTable.StringAt3636(), null));
                    CancelSaleAfterFailure(saleId, op, sale, StringTable.StringAt3637());
                    return;
                }
                // The terminal is charged only after all lines are on the receipt. A declined
                // result is handed to ApplyCardOutcome and stops the close. An approved one prints
                // the card slip before fiscal payments are sent.
                CardResult card = RunCardPayment(cardPayment);
                if (!card.Approved)
                {
                    ApplyCardOutcome(saleId, op, sale, card);
                    return;
                }
                PrintCardReceipt(card);
            }

            // Extension payments are sent to the device grouped by kind, one Payment call per kind
            // with the summed amount.
            foreach (IGrouping<int, SalePayment> group in extensionPayments.GroupBy(DelegateCache.Instance.PaymentKind))
                fiscalDevice.Payment((PaymentKind)group.Key, group.Sum(DelegateCache.Instance.PaymentAmountInCents));
            // The balance text is printed just before the credit payment, so it appears on the
            // receipt next to that payment.
            if (creditPart > 0)
            {
                fiscalDevice.AddNonFiscalText(StringTable.StringAt1891() + Money.Text(balanceAfterCents));
                fiscalDevice.Payment(PaymentKind.Credit, creditPart);
            }
            // The final payment is sent when rest is positive or when neither extensions nor
            // credit paid anything. A zero-total cash sale thus sends Payment(Cash, 0).
            if (rest > 0 || extensionTotal == 0 && creditPart == 0)
                fiscalDevice.Payment(kind, rest);

            // Only after CloseReceipt succeeds are the op marked Done and the sale marked Closed,
            // with the receipt number and device serial.
            FiscalReceiptResult result = fiscalDevice.CloseReceipt();
            op.Status = FiscalOpStatus.Done;
            op.ReceiptNo = result.ReceiptNo;
            op.DeviceSerial = info.SerialNumber;
            fiscalOpRepository.Update(op);
            saleRepository.UpdateStatus(saleId, SaleStatus.Closed, result.ReceiptNo, info.SerialNumber);
            // Saving the receipt copy is wrapped separately: a failure only shows a toast, and the
            // sale stays Closed.
            try
            {
                saleRepository.SaveFiscalReceipt(new FiscalReceipt
                {
                    SaleId = saleId,
                    FiscalOpId = op.Id,
                    Utc = DateTime.UtcNow,
                    Kind = FiscalOpKind.Sale,
                    DeviceModel = info.Model,
                    DeviceSerial = info.SerialNumber,
                    FiscalMemoryNo = info.FiscalMemoryNumber,
                    Unp = result.Unp ?? unp,
                    ReceiptNo = result.ReceiptNo,
                    GlobalDocNo = result.GlobalDocNo,
                    DeviceTime = result.DeviceTime == default(DateTime) ? null : result.DeviceTime,
                    OperatorNo = result.OperatorNo,
                    TillNo = result.TillNo,
                    TotalCents = total,
                    VoucherCents = voucherCents,
                    CashCents = kind == PaymentKind.Cash ? rest : 0,
                    CardCents = kind == PaymentKind.Card ? rest : 0,
                    RawOpen = result.RawOpen,
                    RawClose = result.RawClose,
                });
            }
            catch (Exception ex)
            {
                PublishToast(StringTable.StringAt3638() + ex.Message);
            }

            // Only the cash part paid with this receipt enters the cash book, linked to both the
            // sale and the fiscal op.
            if (kind == PaymentKind.Cash && rest > 0)
            {
                cashBookRepository.Add(new CashBookEntry
                {
                    Utc = DateTime.UtcNow,
                    DeviceId = 1,
                    OperatorUserId = currentUser.Id,
                    Kind = 0,
                    AmountCents = rest,
                    SaleId = saleId,
                    FiscalOpId = op.Id,
                });
            }
            // Each post-close step has its own try so a failure in one extension, the table close
            // or printing neither skips the rest nor prevents ResetSale.
            foreach (ISaleExtension ext in Modules.Sale)
            {
                try
                {
                    ext.AfterFiscalClosed(fiscalDevice);
                }
                catch (Exception ex)
                {
                    PublishToast(StringTable.StringAt3639() + ex.Message);
                }
            }
            if (openOrderId.HasValue)
            {
                try
                {
                    CloseTableOrder(saleId);
                }
                catch (Exception ex)
                {
                    PublishToast(StringTable.StringAt3640() + ex.Message);
                }
            }
            try
            {
                Torvetia.Services.Printing.PrintService printService = Torvetia.Services.Printing.PrintService.Current;
                printService?.OnSaleClosed(new PrintSale
                {
                    SaleId = saleId,
                    SaleNo = sale.SaleNo,
                    ReceiptNo = result.ReceiptNo,
                    Time = DateTime.Now,
                    Operator = currentUser.DisplayName,
                    Partner = selectedPartner?.Name,
                    Note = sale.Note,
                    Lines = Lines.Select(DelegateCache.Instance.ToPrintLine).ToList(),
                });
            }
            catch (Exception ex)
            {
                PublishToast(StringTable.StringAt3641() + ex.Message);
            }
            try
            {
                // Change is the given amount minus the amount due, never below zero, and zero
                // whenever credit was used. Example: given 20.00, due 17.30 gives 270 cents.
                // Handler exceptions are swallowed.
                saleClosedHandler?.Invoke(this, new SaleClosedEventArgs
                {
                    TotalCents = total,
                    Cash = kind == PaymentKind.Cash,
                    ChangeCents = kind == PaymentKind.Cash && creditPart == 0 ? Math.Max(0, ParseMoneyToCents(GivenText) - DueCents) : 0,
                });
            }
            catch (Exception)
            {
            }
            PublishToast(StringTable.StringAt697() + result.ReceiptNo + StringTable.StringAt3642()
                + (creditPart > 0
                    ? StringTable.StringAt3643() + Money.Text(creditPart)
                        + (rest > 0 ? StringTable.CachedString251() + Money.Text(rest) + StringTable.CachedString211() : StringTable.CachedString19())
                    : StringTable.CachedString19())
                + (creditPart > 0 && rest == 0 ? StringTable.CachedString19() : kind == PaymentKind.Cash ? StringTable.StringAt1878() : StringTable.StringAt1880())
                + StringTable.CachedString23());
        }
        catch (FiscalPinpadException ex) when (!ex.ResultUnknown)
        {
            CancelOnPinpadError(saleId, op, sale, ex);
            if (ex.Code == -111552)
                RunPinpadEndOfDay();
            return;
        }
        catch (FiscalPinpadException ex)
        {
            op.Status = FiscalOpStatus.Failed;
            op.ErrorInfo = ex.Message
                + (ex.AmountCents > 0 ? StringTable.StringAt3644() + Money.Text(ex.AmountCents) : StringTable.CachedString19())
                + (ex.CardLast.Length > 0 ? StringTable.StringAt3645() + ex.CardLast : StringTable.CachedString19());
            fiscalOpRepository.Update(op);
            saleRepository.UpdateStatus(saleId, SaleStatus.Cancelled, null, null);
            ShowPinpadError(ex);
        }
        catch (Exception ex)
        {
            op.Status = FiscalOpStatus.Failed;
            op.ErrorInfo = ex.Message;
            fiscalOpRepository.Update(op);
            saleRepository.UpdateStatus(saleId, SaleStatus.Cancelled, null, null);
            PublishToast(StringTable.StringAt1200() + ex.Message + StringTable.StringAt3646());
        }
        ResetSale();
    }

    /// <summary>
    /// Extensions are told to clear before Lines is emptied. ResumeDrafts balances the SuspendDraft
    /// call made after the sale was inserted, and Recalc runs after clearing so totals reflect an
    /// empty sale.
    /// </summary>
    private void ResetSale()
    {
        PayVisible = false;
        foreach (ISaleExtension ext in Modules.Sale)
            ext.OnSaleCleared();
        Lines.Clear();
        SelectedLine = null;
        SaleNote = null;
        selectedPartner = null;
        Raise(StringTable.StringAt3466());
        Raise(StringTable.StringAt3467());
        ResumeDrafts();
        Recalc();
        focusSaleHandler?.Invoke(this, EventArgs.Empty);
        AfterSaleNavigation();
    }

    private void RegisterKochanSale(KochanSession session, long saleId, Sale sale, PaymentKind kind, long cashCents, string receiptNo, int? sellerId)
    {
        // Sales with a total of zero or less are closed here. Positive ones keep the status 6
        // given at creation.
        bool isZero = sale.TotalCents <= 0;
        try
        {
            // A failure to add the sale to the session only shows a toast; the remaining steps
            // still run.
            Kochan.Add(session.Id, saleId, receiptNo, currentUser.Id, sale.TotalCents, isZero, sellerId);
        }
        catch (Exception ex)
        {
            PublishToast(StringTable.StringAt3647() + ex.Message);
        }
        if (isZero)
            saleRepository.UpdateStatus(saleId, SaleStatus.Closed, null, null);
        // cashCents is the rest computed in CloseSale. No FiscalOpId is set because no fiscal op
        // exists on this path.
        if (kind == PaymentKind.Cash && cashCents > 0)
        {
            cashBookRepository.Add(new CashBookEntry
            {
                Utc = DateTime.UtcNow,
                DeviceId = 1,
                OperatorUserId = currentUser.Id,
                Kind = 0,
                AmountCents = cashCents,
                SaleId = saleId,
            });
        }
        foreach (ISaleExtension ext in Modules.Sale)
        {
            try
            {
                ext.AfterManualReceipt(saleId);
            }
            catch (Exception ex)
            {
                PublishToast(StringTable.StringAt3639() + ex.Message);
            }
        }
        if (openOrderId.HasValue)
        {
            try
            {
                CloseTableOrder(saleId);
            }
            catch (Exception ex)
            {
                PublishToast(StringTable.StringAt3640() + ex.Message);
            }
        }
        try
        {
            Torvetia.Services.Printing.PrintService printService = Torvetia.Services.Printing.PrintService.Current;
            // The printout carries no receipt number and uses ToReceiptLine rather than the fiscal
            // path's line mapping.
            printService?.OnSaleClosed(new PrintSale
            {
                SaleId = saleId,
                SaleNo = sale.SaleNo,
                ReceiptNo = null,
                Time = DateTime.Now,
                Operator = currentUser.DisplayName,
                Partner = selectedPartner?.Name,
                Note = sale.Note,
                Lines = Lines.Select(DelegateCache.Instance.ToReceiptLine).ToList(),
            });
        }
        catch (Exception ex)
        {
            PublishToast(StringTable.StringAt3641() + ex.Message);
        }
        // The session view is refreshed before the toast. The toast shows the sale number for a
        // zero sale and the manual receipt number otherwise.
        RefreshKochan();
        PublishToast(isZero
            ? StringTable.StringAt3650() + sale.SaleNo
            : StringTable.StringAt3648() + receiptNo + StringTable.CachedString35()
                + (kind == PaymentKind.Cash ? StringTable.StringAt1878() : StringTable.StringAt1880())
                + StringTable.StringAt3649());
    }

    public bool RestaurantMode
    {
        get => restaurantMode;
        private set => restaurantMode = value;
    }

    public bool HasTable => table != null;

    /// <summary>
    /// Combines hall and table name; without a table it uses a fixed StringTable text.
    /// </summary>
    public string TableText => table == null ? StringTable.CachedString19() : table.HallName + StringTable.StringAt649() + table.Name;

    /// <summary>
    /// The event accessors store subscribers in private delegate fields, which RaiseTablesRequested
    /// and other members invoke.
    /// </summary>
    public event EventHandler TablesRequested
    {
        add => tablesRequestedHandler += value;
        remove => tablesRequestedHandler -= value;
    }

    public event EventHandler<SaleLineVm> CancelSentRequested
    {
        add => cancelSentHandler += value;
        remove => cancelSentHandler -= value;
    }

    private void RaiseTablesRequested()
    {
        tablesRequestedHandler?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clearing both fields together keeps openOrderId null whenever no table is held, which
    /// SaveTableLines relies on to skip saving.
    /// </summary>
    private void ClearTable()
    {
        table = null;
        openOrderId = null;
        Raise(StringTable.StringAt3516());
        Raise(StringTable.StringAt3517());
    }

    /// <summary>
    /// Returns null on success and a message on refusal. Reopening the same table does nothing.
    /// Switching tables saves the old lines first. Loose lines without a table block opening,
    /// because Lines is cleared below.
    /// </summary>
    public string OpenTable(TableState t)
    {
        RestaurantRepository repo = Torvetia.Services.RestaurantHub.Repo;
        if (repo == null || t == null)
            return StringTable.StringAt3651();
        if (table != null && table.TableId == t.TableId)
            return null;
        if (table != null)
            SaveTableLines();
        else if (Lines.Count > 0)
            return StringTable.StringAt3652();

        openOrderId = repo.OpenOrder(t.TableId, currentUser.Id);
        table = t;
        Lines.Clear();
        SelectedLine = null;
        SaleNote = null;
        // Order lines whose item no longer exists are skipped. When a frozen catalog is active its
        // version of the item is used, falling back to the stored item if it returns null. A line
        // counts as sent when SentUtc is set.
        foreach (TableOrderLine orderLine in repo.Lines(openOrderId.Value))
        {
            Item item = Torvetia.Services.RestaurantHub.Items.GetById(orderLine.ItemId);
            if (item == null) continue;
            Torvetia.Core.Services.Licensing.FrozenCatalog frozen = Torvetia.Core.Services.Licensing.FrozenCatalog.Current;
            if (frozen != null)
                item = frozen.Apply(item, out _) ?? item;
            Lines.Add(new SaleLineVm
            {
                Item = item,
                UnitPriceMicro = orderLine.UnitPriceMicro,
                ShowShortCode = ShowShortCode,
                Qty = orderLine.Qty,
                OrderLineId = orderLine.Id,
                Sent = orderLine.SentUtc != null,
                LineNote = orderLine.Note,
                SeatNo = orderLine.SeatNo,
            });
        }
        Raise(StringTable.StringAt3516());
        Raise(StringTable.StringAt3517());
        Recalc();
        focusSaleHandler?.Invoke(this, EventArgs.Empty);
        return null;
    }

    /// <summary>
    /// Does nothing without a repository or an open order. After saving, each line's Id is copied
    /// back to Lines by index, so orderLines must keep the order and count of Lines.
    /// </summary>
    private void SaveTableLines()
    {
        RestaurantRepository repo = Torvetia.Services.RestaurantHub.Repo;
        if (repo == null || !openOrderId.HasValue) return;
        List<TableOrderLine> orderLines = Lines.Select(DelegateCache.Instance.ToTableOrderLine).ToList();
        repo.SaveLines(openOrderId.Value, orderLines, currentUser.Id);
        for (int i = 0; i < orderLines.Count; i++)
            Lines[i].OrderLineId = orderLines[i].Id;
    }

    /// <summary>
    /// Kitchen and cancel tickets carry SaleNo 0 and use the table text as the place.
    /// </summary>
    private PrintSale BuildPrintSale(IEnumerable<SaleLineVm> lines)
    {
        return new PrintSale
        {
            SaleNo = 0,
            Time = DateTime.Now,
            Operator = currentUser.DisplayName,
            Place = TableText,
            Note = SaleNote,
            Lines = lines.Select(DelegateCache.Instance.ToKitchenPrintLine).ToList(),
        };
    }

    public void SendToKitchen()
    {
        if (!HasTable)
        {
            PublishToast(StringTable.StringAt3653());
            return;
        }
        // An unsent line with a non-positive quantity stops the send and is selected so the user
        // can correct it.
        SaleLineVm invalid = Lines.FirstOrDefault(DelegateCache.Instance.IsUnsentNonPositive);
        if (invalid != null)
        {
            SelectedLine = invalid;
            PublishToast(StringTable.StringAt481() + invalid.Item.Name + StringTable.StringAt3654());
            return;
        }
        // Lines are saved first so new lines have order line ids before they are marked sent.
        SaveTableLines();
        List<SaleLineVm> toSend = Lines.Where(DelegateCache.Instance.IsNotSent).ToList();
        // With nothing new to send the table is still parked after the toast.
        if (toSend.Count == 0)
        {
            PublishToast(StringTable.StringAt3655());
            ParkTable();
            return;
        }
        Torvetia.Services.RestaurantHub.Repo.MarkSent(toSend.Select(DelegateCache.Instance.OrderLineIdOf));
        Torvetia.Services.Printing.PrintService printService = Torvetia.Services.Printing.PrintService.Current;
        PrintSale ticket = BuildPrintSale(toSend);
        // Targets are read before the kitchen print so the toast can list where the ticket went.
        // Without a print service the list is empty.
        IList<string> targets = printService == null ? new List<string>() : printService.SendTargets(ticket);
        printService?.OnKitchenSend(ticket);
        foreach (SaleLineVm line in toSend)
            line.Sent = true;
        PublishToast(TableText + StringTable.StringAt3656() + toSend.Count
            + (toSend.Count == 1 ? StringTable.StringAt721() : StringTable.StringAt720())
            + (targets.Count > 0 ? StringTable.StringAt621() + string.Join(StringTable.CachedString251(), targets) : StringTable.StringAt3657()));
        ParkTable();
    }

    /// <summary>
    /// Without a table, parking only asks for the tables view.
    /// </summary>
    public void ParkTable()
    {
        if (!HasTable)
        {
            RaiseTablesRequested();
            return;
        }
        // A line with a park-block reason stops parking and its reason is shown.
        SaleLineVm blocking = Lines.FirstOrDefault(DelegateCache.Instance.HasParkReason);
        if (blocking != null)
        {
            PublishToast(blocking.Tag.NoParkReason);
            return;
        }
        SaveTableLines();
        int unsent = Lines.Count(DelegateCache.Instance.IsNotSentLine);
        // An empty order is dropped in the repository. Otherwise a count of unsent lines is shown
        // as a warning, but parking still proceeds.
        if (Lines.Count == 0)
            Torvetia.Services.RestaurantHub.Repo.DropIfEmpty(openOrderId.Value);
        else if (unsent > 0)
            PublishToast(TableText + StringTable.CachedString182() + unsent + StringTable.StringAt3658());
        ClearTable();
        Lines.Clear();
        SelectedLine = null;
        SaleNote = null;
        Recalc();
        RaiseTablesRequested();
    }

    public void CancelSentLine(SaleLineVm line, User approvedBy, string reason)
    {
        // Only a sent line on an open table can be cancelled. The cancellation is recorded with
        // the approver and reason, and a cancel ticket is printed.
        if (line == null || !line.Sent || !HasTable) return;
        Torvetia.Services.RestaurantHub.Repo.CancelLine(line.OrderLineId, approvedBy.Id, reason);
        Torvetia.Services.Printing.PrintService printService = Torvetia.Services.Printing.PrintService.Current;
        printService?.OnCancel(BuildPrintSale(new[] { line }), reason);
        Lines.Remove(line);
        // Selection moves to the last remaining line, or none when the list is empty.
        SelectedLine = Lines.Count > 0 ? Lines[Lines.Count - 1] : null;
        Recalc();
        PublishToast(StringTable.StringAt1363() + line.Item.Name + StringTable.CachedString35() + approvedBy.DisplayName + StringTable.CachedString23());
    }

    public void SetLineNote(string note)
    {
        if (SelectedLine == null)
        {
            PublishToast(StringTable.StringAt478());
            return;
        }
        // Notes on lines already sent cannot be changed. A blank note is stored as null, any other
        // is trimmed, and a draft save is scheduled.
        if (SelectedLine.Sent)
        {
            PublishToast(StringTable.StringAt3659());
            return;
        }
        SelectedLine.LineNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        ScheduleDraftSave();
    }
}
