/*
 * Keeps the open sale backed up as a per-operator draft, lets an operator restore their own draft
 * or take over a colleague's, finishes a sale through an invoice, and prints a fiscal receipt for
 * an already invoiced sale. Draft saving is debounced by a one-second dispatcher timer and gated
 * by the draftArmed and draftSuppressed flags. SuspendDraft runs once a sale row is inserted, and
 * ResumeDrafts runs when the sale is cleared or when issuing fails. FinishByInvoice inserts the
 * sale, calls the issue callback, then notifies extensions, closes any table order, informs the
 * print service and resets. FiscalizeInvoiced records a pending fiscal operation before any device
 * command and ends it as Done or Failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Printing;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;
using Torvetia.Services.Printing;

namespace Torvetia.ViewModels
{
    public partial class SaleViewModel : ViewModelBase, Torvetia.Extensions.ISaleHost
    {
        /// <summary>
        /// The table lines are saved before the unsent lines are marked and sent to the kitchen, so
        /// nothing entered since the last save is lost. The returnToTables flag defers the return to
        /// the tables view until AfterSaleNavigation.
        /// </summary>
        private void CloseTableOrder(long saleId)
        {
            SaveTableLines();
            // Only lines not yet sent go to the kitchen; if every line was already sent, nothing
            // is printed and the order is just closed.
            var unsent = Lines.Where(l => !l.Sent).ToList();
            if (unsent.Count > 0)
            {
                RestaurantHub.Repo.MarkSent(unsent.Select(l => l.OrderLineId));
                var ps = PrintService.Current; if (ps != null) ps.OnKitchenSend(BuildPrintSale(unsent));
            }
            // openOrderId.Value throws when no order is open, so callers must check HasValue
            // first, as FinishByInvoice does.
            RestaurantHub.Repo.CloseOrder(openOrderId.Value, saleId);
            ClearTable();
            returnToTables = true;
        }
        /// <summary>
        /// The flag is cleared before raising, so one closed table order produces exactly one
        /// tables request.
        /// </summary>
        public void AfterSaleNavigation() { if (returnToTables) { returnToTables = false; RaiseTablesRequested(); } }

        public void ClearSale()
        {
            CloseOverlays();
            foreach (var ext in Torvetia.Extensions.Modules.Sale)
                ext.OnSaleCleared();
            SaleNote = null;
            ClearTable();
            Lines.Clear(); SelectedLine = null;
            // The partner field is cleared directly rather than through a setter, so the two
            // change notifications are raised by hand.
            selectedPartner = null; Raise(StringTable.StringAt3466()); Raise(StringTable.StringAt3467());
            // This undoes the suppression set by SuspendDraft after a sale was inserted, so the
            // next sale can be backed up again.
            ResumeDrafts();
            Recalc();
        }
        public void CloseOverlays()
        {
            PayVisible = false;
            DupVisible = false;
            foreach (var ext in Torvetia.Extensions.Modules.Sale)
                ext.CloseOverlays();
        }
        private static long ParseMoneyToCents(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // The value is scaled to cents with decimal.Round's default banker's rounding:
            // "12.345" gives 1234.5 and then 1234. Blank or unparsable text gives 0.
            return Calc.TryParse(s, out var d) ? (long)decimal.Round(d * 100m) : 0;
        }

        public event EventHandler OperatorSwitched
        {
            add { operatorSwitched += value; }
            remove { operatorSwitched -= value; }
        }

        /// <summary>
        /// The draft key depends on the current operator, so each operator has their own draft.
        /// This throws if no user is set.
        /// </summary>
        private string MyDraft => Services.Drafts.SaleFor(currentUser!.Id);

        // ===== Резервно копие на текущата продажба =====
        private void ScheduleDraftSave()
        {
            // Each call restarts the timer, so a burst of edits produces a single save one second
            // after the last edit.
            if (!draftArmed || draftSuppressed) return;
            // The timer is created once, and its Tick handler is attached only at creation, so
            // repeated calls never add a second handler.
            if (draftTimer == null) { draftTimer = new System.Windows.Threading.DispatcherTimer(); draftTimer.Interval = System.TimeSpan.FromSeconds(1); draftTimer.Tick += OnDraftTimerTick; }
            draftTimer.Stop(); draftTimer.Start();
        }
        /// <summary>
        /// A save is written only if one is pending, meaning the timer is running. Stopping the
        /// timer first keeps it from saving a second time.
        /// </summary>
        public void FlushSaleDraft() { if (draftTimer != null && draftTimer.IsEnabled) { draftTimer.Stop(); SaveDraft(); } }
        /// <summary>
        /// This blocks both scheduling and saving until ResumeDrafts, drops any pending save and
        /// deletes this operator's stored draft.
        /// </summary>
        private void SuspendDraft() { draftSuppressed = true; if (draftTimer != null) draftTimer.Stop(); Services.Drafts.Delete(MyDraft); }
        private void ResumeDrafts() { draftSuppressed = false; }

        private void SaveDraft()
        {
            if (!draftArmed || draftSuppressed) return;
            try
            {
                // A sale tied to a table is persisted as the table's lines instead of as a draft.
                if (HasTable) { SaveTableLines(); return; }
                if (!Services.Drafts.Enabled(settingsRepository)) return;
                // Lines with a Tag are never put in the draft.
                var lines = Lines.Where(l => l.Tag == null).ToList();
                // An empty sale deletes the stored draft, so a later restore cannot bring back
                // lines that were removed.
                if (lines.Count == 0) { Services.Drafts.Delete(MyDraft); return; }
                var doc = new DraftDoc
                {
                    Note = SaleNote,
                    PartnerId = selectedPartner == null ? (int?)null : selectedPartner.Id,
                    PartnerName = selectedPartner?.Name,
                    OperatorId = currentUser.Id,
                    OperatorName = currentUser.DisplayName
                };
                // Quantity is written with the invariant culture because RestoreDraftLines and
                // DraftSummary parse it the same way. A discount is stored only when it is
                // positive.
                foreach (var l in lines)
                {
                    doc.Lines.Add(new DraftLine
                    {
                        ItemId = l.Item.Id, Code = l.Item.Code, Name = l.Item.Name,
                        QtyText = l.Qty.ToString(CultureInfo.InvariantCulture),
                        PriceMicro = l.UnitPriceMicro, Note = l.LineNote,
                        DiscountPct = l.ManualDiscountPct > 0 ? l.ManualDiscountPct : (decimal?)null,
                        DiscountBy = l.ManualDiscountPct > 0 ? l.ManualDiscountBy : null,
                        SeatNo = l.SeatNo
                    });
                }
                Services.Drafts.Save(MyDraft, doc);
                // Clearing the flag after a good save means the next failure is reported again.
                draftErrorReported = false;
            }
            catch (Exception ex)
            {
                // Only the first failure in a row shows a toast, so a timer firing after every
                // edit cannot flood the screen with messages.
                if (draftErrorReported) return;
                draftErrorReported = true;
                PublishToast((HasTable ? StringTable.StringAt3661() : StringTable.StringAt3660()) + ex.Message);
            }
        }

        /// <summary>
        /// Returns false only when the switch is refused. Every other path allows it.
        /// </summary>
        private bool TrySwitchOperator(User u)
        {
            // A missing user or a switch to the same user needs no work.
            if (currentUser == null || u == null || u.Id == currentUser.Id) return true;
            // With a table or with drafts turned off, the switch is allowed without saving or
            // clearing the sale.
            if (HasTable || !Services.Drafts.Enabled(settingsRepository)) return true;
            if (Lines.Count > 0)
            {
                // Tagged lines are skipped by SaveDraft and a prepaid amount is not stored in a
                // draft, so parking such a sale would lose data. The switch is refused instead.
                if (Lines.Any(l => l.Tag != null) || PrepaidCents > 0)
                {
                    PublishToast(StringTable.StringAt3662() + currentUser.DisplayName + StringTable.StringAt3663());
                    return false;
                }
                // The flags are forced on so SaveDraft writes immediately under the outgoing
                // operator's key, before anything is cleared.
                if (draftTimer != null) draftTimer.Stop();
                draftArmed = true;
                draftSuppressed = false;
                SaveDraft();
            }
            // Disarming before ClearSale makes any save scheduled while clearing a no-op.
            // currentUser is still the outgoing operator here, so such a save would target their
            // just-written draft.
            draftArmed = false;
            ClearSale();
            return true;
        }

        private void RefreshAndNotify(bool switched)
        {
            // The colleague-draft count is always refreshed, but the event fires only when an
            // operator switch actually happened.
            RefreshOtherDrafts();
            if (switched) operatorSwitched?.Invoke(this, EventArgs.Empty);
        }

        public void RestoreSaleDraft(Func<string, bool> ask, Func<int, Item> itemById, Func<int, Partner> partnerById)
        {
            try
            {
                if (!Services.Drafts.Enabled(settingsRepository)) return;
                var doc = Services.Drafts.Load(MyDraft);
                if (doc == null) return;
                // A stored draft with no lines is deleted rather than offered.
                if (doc.Lines.Count == 0) { Services.Drafts.Delete(MyDraft); return; }
                // If the sale already has lines, the draft is left in place and nothing is
                // restored.
                if (Lines.Count > 0) return;
                var msg = StringTable.StringAt3664() + doc.SavedAtLocal.ToString(StringTable.StringAt395()) + StringTable.CachedString254() + DraftSummary(doc) + StringTable.StringAt3665();
                // When asking is enabled and the user declines, the draft is deleted. When asking
                // is disabled, the draft is restored without a prompt.
                if (Services.Drafts.Ask(settingsRepository) && !ask(msg)) { Services.Drafts.Delete(MyDraft); return; }
                var miss = RestoreDraftLines(doc, itemById, partnerById);
                PublishToast(StringTable.StringAt3666() + doc.SavedAtLocal.ToString(StringTable.StringAt395()) + StringTable.CachedString254() + (doc.Lines.Count - miss) + StringTable.StringAt720() + (miss > 0 ? StringTable.StringAt1922() + miss + StringTable.StringAt3667() : StringTable.CachedString19()) + StringTable.CachedString224());
            }
            catch (System.Exception ex) { PublishToast(StringTable.StringAt3668() + ex.Message); }
            finally { draftArmed = true; ScheduleDraftSave(); RefreshOtherDrafts(); }
        }

        public static string DraftSummary(DraftDoc d)
        {
            // A line whose quantity fails to parse adds nothing to the total but still counts in
            // the line count. A missing price counts as 0.
            var total = 0L;
            foreach (var l in d.Lines)
                if (decimal.TryParse(l.QtyText ?? StringTable.CachedString19(), NumberStyles.Number, CultureInfo.InvariantCulture, out var q))
                    total += Micro.LineCents(q, l.PriceMicro ?? 0);
            return d.Lines.Count + (d.Lines.Count == 1 ? StringTable.StringAt721() : StringTable.StringAt720()) + StringTable.StringAt629() + Money.Text(total);
        }

        // Възстановява документ (чернова) в текущата касова; връща броя артикули, които
        // НЕ влязоха (изтрити междувременно).
        private int RestoreDraftLines(DraftDoc doc, Func<int, Item> itemById, Func<int, Partner> partnerById)
        {
            {
                // If the partner lookup throws or returns null, the current partner is left
                // unchanged.
                if (doc.PartnerId.HasValue && partnerById != null) { Partner? pp = null; try { pp = partnerById(doc.PartnerId.Value); } catch (Exception) { /* контрагентът може вече да го няма */ } if (pp != null) SetPartner(pp); }
                // Merging of same items is turned off while lines are added and always restored in
                // finally, even if AddItem throws.
                var missing = 0; var wasMerging = mergeSameItems; mergeSameItems = false;
                try
                {
                    foreach (var l in doc.Lines)
                    {
                        Item? it = null;
                        try { it = itemById(l.ItemId); }
                        catch (Exception) { /* артикулът може вече да го няма */ }
                        // A deleted item or an unparsable quantity counts the line as missing and
                        // skips it.
                        if (it == null || !decimal.TryParse(l.QtyText ?? StringTable.CachedString19(), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty)) { missing++; continue; }
                        var before = Lines.Count;
                        // The stored price is passed only when it differs from the item's current
                        // price. Otherwise null lets AddItem use the item's own price.
                        AddItem(it, qty, l.PriceMicro != null && l.PriceMicro.Value != it.PriceMicro ? l.PriceMicro : null, qtyGiven: true);
                        if (Lines.Count == before) { missing++; continue; } // не влезе — не пипаме чужд ред
                        var row = Lines[Lines.Count - 1];       // редовете се добавят от дъното
                        row.LineNote = l.Note;
                        row.SeatNo = l.SeatNo;
                        // A manual discount is restored only when it is positive, matching how
                        // SaveDraft wrote it.
                        if (l.DiscountPct.HasValue && l.DiscountPct.Value > 0) { row.ManualDiscountPct = l.DiscountPct.Value; row.ManualDiscountBy = l.DiscountBy; }
                    }
                }
                finally { mergeSameItems = wasMerging; }
                // The note is set and totals are recalculated once, after all lines are in.
                SaleNote = doc.Note;
                Recalc();
                return missing;
            }
        }

        // ===== Колегиални черновки =====
        public bool CanRecallDrafts => currentUser != null && currentUser.Role >= 5;

        public bool OtherDraftsVisible => otherDraftCount > 0;
        public string OtherDraftsText => StringTable.StringAt3669() + otherDraftCount + StringTable.CachedString23();
        public List<DraftDoc> OtherDrafts()
        {
            if (!CanRecallDrafts) return new List<DraftDoc>();
            var mine = MyDraft;
            // Every sale draft whose Kind differs from this operator's own draft key counts as a
            // colleague's draft.
            return Services.Drafts.SaleDrafts().Where(d => d.Kind != mine).ToList();
        }
        /// <summary>
        /// A failed lookup shows as zero drafts, and both bound properties are refreshed either
        /// way.
        /// </summary>
        public void RefreshOtherDrafts() { try { otherDraftCount = OtherDrafts().Count; } catch (Exception) { otherDraftCount = 0; } Raise(StringTable.StringAt3670()); Raise(StringTable.StringAt3671()); }

        // Възлага чуждата чернова на ТЕКУЩАТА касова (не я отваря отделно).
        // Връща null при успех, иначе текст защо не може.
        public string? TakeOtherDraft(DraftDoc d, Func<int, Item> itemById, Func<int, Partner> partnerById)
        {
            if (!CanRecallDrafts) return StringTable.StringAt3672();
            // A draft is taken only into an empty sale without a table, so its lines never mix
            // with others.
            if (Lines.Count > 0 || HasTable) return StringTable.StringAt3673();
            var miss = RestoreDraftLines(d, itemById, partnerById);
            // The colleague's draft is deleted once its lines are in this sale, even if some were
            // missing.
            Services.Drafts.Delete(d.Kind);
            RefreshOtherDrafts();
            PublishToast(StringTable.StringAt3674() + (d.OperatorName ?? StringTable.StringAt648()) + StringTable.CachedString254() + (d.Lines.Count - miss) + StringTable.StringAt720() + (miss > 0 ? StringTable.StringAt1922() + miss + StringTable.StringAt3675() : StringTable.CachedString19()) + StringTable.CachedString224());
            return null;
        }
        public void DiscardOtherDraft(DraftDoc d)
        {
            if (!CanRecallDrafts) return;
            Services.Drafts.Delete(d.Kind);
            RefreshOtherDrafts();
        }

        private bool CheckLicenseForNewSale()
        {
            // Three checks run in order: the license gate, the build lifetime, then the demo
            // status. The first one that fails shows a toast and returns false.
            var gu = Torvetia.Core.Services.Licensing.LicenseGate.BlockNewSale();
            if (gu != null) { PublishToast(StringTable.StringAt3558() + gu); return false; }
            var bl = Torvetia.Core.Services.BuildLife.Evaluate(Torvetia.Core.Services.DemoLicense.BuildUtc, System.DateTime.UtcNow, null, Torvetia.Services.MachineIdentity.InstallId());
            if (bl.Expired) { PublishToast(StringTable.StringAt3558() + bl.Message); return false; }
            if (Torvetia.Core.Services.DemoLicense.IsDemo && !Torvetia.Core.Services.Licensing.LicenseGate.Governs)
            {
                var lm = Torvetia.Services.LicenseManager.Current;
                var gst = lm != null ? lm.DemoStatusNow() : Torvetia.Core.Services.DemoLicense.Evaluate(System.DateTime.UtcNow, Torvetia.Services.DemoAnchor.LastSeenIso, Torvetia.Services.DemoAnchor.ExpiryUtc);
                // When blocked and contact is needed, one ping is tried and the status is read
                // again.
                if (gst.State == Torvetia.Core.Services.DemoState.Blocked && gst.NeedsContact && lm != null && lm.PingNow())
                    gst = lm.DemoStatusNow();
                if (gst.State == Torvetia.Core.Services.DemoState.Blocked) { PublishToast(gst.Message); return false; }
                // The last-seen anchor is updated only when the demo check passes.
                Torvetia.Services.DemoAnchor.LastSeenIso = Torvetia.Core.Services.DemoLicense.NowIso(System.DateTime.UtcNow);
            }
            return true;
        }

        /// <summary>
        /// Returns null on success, or else the error text. issued is set only after the issue
        /// callback succeeds.
        /// </summary>
        public string? FinishByInvoice(Func<long, IssuedInvoice> issue, out IssuedInvoice? issued, Func<long, IssuedInvoice, string>? receiptNow = null)
        {
            issued = null;
            if (Lines.Count == 0) return StringTable.StringAt3676();
            if (!RemoveUnpricedLines()) return StringTable.StringAt3677();
            if (!CheckLicenseForNewSale()) return StringTable.StringAt3678();
            // Totals are recalculated after unpriced lines are removed, before isBlocked and
            // TotalCents are read.
            Recalc();
            if (isBlocked) return StringTable.StringAt3679() + blockReason;
            var total = TotalCents;
            // A zero or negative total is refused before anything is stored.
            if (total <= 0) return StringTable.StringAt3680();
            var sale = new Sale
            {
                SaleNo = saleRepository.NextSaleNo(), OperatorUserId = currentUser.Id, OpenedUtc = System.DateTime.UtcNow,
                Status = 1, TotalCents = total, DiscountCents = DiscountTotalCents, CurrencyId = 1,
                PartnerId = selectedPartner == null ? (int?)null : selectedPartner.Id,
                Note = SaleNote
            };
            foreach (var l in Lines)
                sale.Lines.Add(new SaleLine
                {
                    ItemId = l.Item.Id, ItemCode = l.Item.Code, ItemName = l.Item.Name, FiscalName = FiscalNameFor(l.Item),
                    VatLetter = l.Item.VatLetter, VatRatePercent = l.Item.VatRatePercent, UnitPriceMicro = l.UnitPriceMicro,
                    Qty = l.Qty, TotalCents = l.TotalCents, DiscountCents = l.DiscountCents,
                    PriceRuleId = l.PriceRuleId, PriceRuleName = l.PriceRuleName
                });
            // The sale is stored before issuing, and its draft is suspended and deleted at once.
            var saleId = saleRepository.Insert(sale);
            SuspendDraft();
            try { issued = issue(saleId); }
            catch (Exception ex)
            {
                // On an issue failure the stored sale is marked NotIssued and draft saving
                // resumes. The lines stay on screen, so the operator can retry.
                try { saleRepository.UpdateStatus(saleId, SaleStatus.NotIssued, null, null); } catch (Exception) { /* грешка при грешка */ }
                ResumeDrafts();
                return ex.Message;
            }
            string? receiptError = null;
            if (receiptNow != null)
            {
                // A failure of the receipt callback is kept as text and does not undo the issued
                // invoice.
                try { receiptError = receiptNow(saleId, issued); }
                catch (Exception ex) { receiptError = ex.Message; }
            }
            foreach (var ext in Torvetia.Extensions.Modules.Sale)
            {
                // Each extension's failure is toasted on its own, so the remaining extensions
                // still run.
                try { ext.OnSaleInserted(saleId); ext.AfterManualReceipt(saleId); }
                catch (Exception ex) { PublishToast(StringTable.StringAt3639() + ex.Message); }
            }
            if (openOrderId.HasValue)
            {
                try { CloseTableOrder(saleId); }
                catch (Exception ex) { PublishToast(StringTable.StringAt3640() + ex.Message); }
            }
            try
            {
                // The print data is built from Lines here, which must happen before ResetSale
                // clears them.
                var ps = PrintService.Current;
                if (ps != null)
                    ps.OnSaleClosed(new PrintSale
                    {
                        SaleId = saleId, SaleNo = sale.SaleNo, ReceiptNo = null, Time = System.DateTime.Now,
                        Operator = currentUser.DisplayName, Partner = issued.RecipientName, Note = sale.Note,
                        Lines = Lines.Select(l => new PrintSaleLine { Name = l.Item.Name, Qty = l.Qty, UnitPriceMicro = l.UnitPriceMicro, TotalCents = l.TotalCents, Note = l.LineNote }).ToList()
                    });
            }
            catch (Exception ex) { PublishToast(StringTable.StringAt3641() + ex.Message); }
            ResetSale();
            // The closing text is chosen in order: PayMethod 2 first, then whether a receipt was
            // requested, then whether it succeeded.
            PublishToast(StringTable.StringAt2114() + issued.DocNo + StringTable.StringAt3681() + sale.SaleNo
                + (issued.PayMethod == 2 ? StringTable.StringAt3685() : receiptNow == null ? StringTable.StringAt3684() : receiptError == null ? StringTable.StringAt3683() : StringTable.StringAt3682()));
            return null;
        }

        /// <summary>Фискализацията СЛЕД записа. Връща null при успех, иначе текст за грешка.</summary>
        public string? FiscalizeInvoiced(InvoicedSaleForReceipt m, PaymentKind kind, Action<long, PaymentKind, long> addPayment, IList<string>? invoiceText = null, Action<long?>? printed = null)
        {
            if (m == null) return StringTable.StringAt3686();
            // Only cash or card can be paid on this receipt.
            if (kind != PaymentKind.Cash && kind != PaymentKind.Card) return StringTable.StringAt3687();
            if (!EnsureFiscalDevice()) return StringTable.StringAt3688();
            var beforeFiscal = BeforeFiscalCash;
            if (beforeFiscal != null) beforeFiscal();
            // A pending operation is recorded before any device command, so an interrupted receipt
            // still leaves a trace.
            var fop = new FiscalOp { Utc = System.DateTime.UtcNow, Kind = FiscalOpKind.Sale, SaleId = m.SaleId, Status = FiscalOpStatus.Pending };
            fop.Id = fiscalOpRepository.Insert(fop);
            bool receiptOpen = false;
            try
            {
                var info = fiscalDevice!.GetInfo();
                // The operator part of the UNP is the fixed code in fixed mode, otherwise the
                // user's own code, falling back to the formatted user Id.
                var unpOperator = SaleOptions.UnpFixedMode ? SaleOptions.UnpFixedCode
                    : (string.IsNullOrEmpty(currentUser!.UnpCode) ? currentUser.Id.ToString(StringTable.CachedString295()) : currentUser.UnpCode);
                var unp = UnpCounter.Next(info.SerialNumber, unpOperator, settingsRepository);
                fiscalDevice!.OpenReceipt(FiscalReceiptType.Sale, null, unp);
                // The flag is set right after opening, so the catch cancels only a receipt that
                // was actually opened.
                receiptOpen = true;
                if (settingsRepository.GetBool(StringTable.CachedString74(), StringTable.StringAt1183(), true))
                    fiscalDevice.AddNonFiscalText(StringTable.StringAt1184() + currentUser!.DisplayName);
                if (invoiceText != null) { foreach (var t in invoiceText) fiscalDevice.AddNonFiscalText(t); }
                else
                {
                    var h1 = StringTable.StringAt3689() + m.InvoiceNo; var h2 = StringTable.StringAt3690() + m.InvoiceDate.ToString(StringTable.CachedString11());
                    // Both header parts share one line when they fit with a separator. For
                    // example, 20 and 15 characters need 36, so they go on one line when
                    // FreeTextMax is at least 36 and on two lines otherwise.
                    if (h1.Length + 1 + h2.Length <= fiscalDevice!.Capabilities.FreeTextMax) fiscalDevice.AddNonFiscalText(h1 + StringTable.CachedString211() + h2);
                    else { fiscalDevice.AddNonFiscalText(h1); fiscalDevice.AddNonFiscalText(h2); }
                    if (!string.IsNullOrEmpty(m.PartnerName)) fiscalDevice.AddNonFiscalText(StringTable.StringAt2454() + m.PartnerName + (string.IsNullOrEmpty(m.PartnerEik) ? StringTable.CachedString19() : (StringTable.StringAt3635() + m.PartnerEik)));
                }
                // Lines pass through FiscalPrintLines.Build with mergeFiscalLines before they
                // reach the device.
                foreach (var ln in FiscalPrintLines.Build(m.Lines.Select(l => new FiscalPrintLines.Line(l.ItemName, l.VatLetter, l.UnitPriceMicro, l.Qty, l.DiscountCents)), mergeFiscalLines))
                    fiscalDevice.AddSaleLine(ln.Name, ln.Vat, ln.UnitPriceMicro, ln.Qty, ln.DiscountCents);
                // The whole total is paid as a single payment of the chosen kind.
                fiscalDevice.Payment(kind, m.TotalCents);
                var res = fiscalDevice.CloseReceipt();
                // Cleared after closing, so a later failure in this block does not try to cancel a
                // closed receipt.
                receiptOpen = false;
                fop.Status = FiscalOpStatus.Done; fop.ReceiptNo = res.ReceiptNo; fop.DeviceSerial = info.SerialNumber; fiscalOpRepository.Update(fop);
                // The callback gets the global document number, falling back to the receipt
                // number. Its failures are ignored.
                if (printed != null) { try { printed(res.GlobalDocNo ?? res.ReceiptNo); } catch (Exception) { } }
                // A failure to record the payment is only toasted, because the receipt is already
                // printed.
                try { addPayment(m.SaleId, kind, m.TotalCents); }
                catch (Exception ex) { PublishToast(StringTable.StringAt3691() + ex.Message); }
                saleRepository.UpdateStatus(m.SaleId, SaleStatus.Closed, res.ReceiptNo, info.SerialNumber);
                try
                {
                    saleRepository.SaveFiscalReceipt(new FiscalReceipt
                    {
                        SaleId = m.SaleId, FiscalOpId = fop.Id, Utc = System.DateTime.UtcNow, Kind = FiscalOpKind.Sale,
                        DeviceModel = info.Model, DeviceSerial = info.SerialNumber, FiscalMemoryNo = info.FiscalMemoryNumber,
                        Unp = res.Unp ?? unp, ReceiptNo = res.ReceiptNo, GlobalDocNo = res.GlobalDocNo,
                        DeviceTime = res.DeviceTime == default ? (System.DateTime?)null : res.DeviceTime,
                        OperatorNo = res.OperatorNo, TillNo = res.TillNo, TotalCents = m.TotalCents,
                        CashCents = kind == PaymentKind.Cash ? m.TotalCents : 0L, CardCents = kind == PaymentKind.Card ? m.TotalCents : 0L,
                        RawOpen = res.RawOpen, RawClose = res.RawClose });
                }
                catch (Exception) { /* не проваляме успешен чек */ }
                // Only cash payments add a cash book entry.
                if (kind == PaymentKind.Cash)
                    cashBookRepository.Add(new CashBookEntry { Utc = System.DateTime.UtcNow, DeviceId = 1, OperatorUserId = currentUser!.Id, Kind = 0, AmountCents = m.TotalCents, SaleId = m.SaleId, FiscalOpId = fop.Id });
                return null;
            }
            catch (Exception ex)
            {
                if (receiptOpen) { try { fiscalDevice!.CancelReceipt(); } catch (Exception) { } }
                fop.Status = FiscalOpStatus.Failed; fop.ErrorInfo = ex.Message;
                try { fiscalOpRepository.Update(fop); } catch (Exception) { /* грешка при грешка */ }
                return ex.Message + StringTable.StringAt3692();
            }
        }

        public KochanRepository Kochan
        {
            get { return kochanRepository; }
            set { kochanRepository = value; }
        }

        public event EventHandler KochanRequested
        {
            add { kochanHandler += value; }
            remove { kochanHandler -= value; }
        }

        public bool KochanActive => kochanSession != null;

        public int KochanPending
        {
            get
            {
                // A failed count reads as 0, so the property getter never throws to the binding.
                try { return Kochan != null ? Kochan.PendingCount() : 0; }
                catch (Exception) { return 0; }
            }
        }

        public bool KochanVisible => KochanActive || KochanPending > 0;

        public string KochanButtonText
        {
            get
            {
                var pending = KochanPending;
                // The button text depends on whether a session is active, and the pending count is
                // appended only when it is above 0.
                if (!KochanActive) return StringTable.StringAt3693() + pending + StringTable.StringAt3694();
                return StringTable.StringAt3695() + (pending > 0 ? StringTable.StringAt649() + pending : StringTable.CachedString19());
            }
        }

        public KochanSession KochanSessionInfo => kochanSession;

        public void RequestKochan()
        {
            kochanHandler?.Invoke(this, EventArgs.Empty);
        }

        public void RefreshKochan()
        {
            // A failed read is treated as no active session.
            try { kochanSession = Kochan != null ? Kochan.Active() : null; }
            catch (Exception) { kochanSession = null; }
            // While a session is active, the device text is replaced and DeviceOk is forced to
            // false.
            if (kochanSession != null)
            {
                DeviceText = StringTable.StringAt3696();
                DeviceOk = false;
            }
            Raise(StringTable.StringAt3697());
            Raise(StringTable.StringAt3698());
            Raise(StringTable.StringAt3699());
            Raise(StringTable.StringAt3700());
        }

        public void StartKochan(string reason, int managerUserId)
        {
            Kochan.Start(reason, managerUserId);
            // The state is refreshed right after starting, so the bound properties show the new
            // session.
            RefreshKochan();
            PublishToast(StringTable.StringAt3701() + reason + StringTable.StringAt3702());
        }

        public void EndKochan(int? userId, string note)
        {
            Kochan.End(userId, note);
            RefreshKochan();
            // RefreshKochan does not reset the device text when no session is active, so
            // InitDeviceText restores it here.
            InitDeviceText();
        }
    }
}
