/*
 * A WPF admin panel with two tabs that list stock documents of two kinds: delivery kind 0 and
 * revision kind 2. Each tab has its own date range and search box, and both share one status line.
 * Load queries both lists through StockRepository, rebuilds both grids and writes a summary, and
 * almost every action ends by calling it. Actions on a selected row first re-read that document by
 * kind and number, so edits, prints and cancellations work on the stored state rather than the
 * grid row. Cancelling a delivery can also reverse the supplier payments linked to it, paying cash
 * back through the fiscal device drawer.
 */
using System;
using System.Linq;
using App.Printing;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Admin
{
    public sealed class StockPanel : System.Windows.Controls.DockPanel
    {
        /// <summary>
        /// Grid row wrapper around a StockDoc. Every getter reads Doc when the grid asks for it, so
        /// Doc must be assigned before the row is bound; Load does this when it builds the rows.
        /// </summary>
        public sealed class DocRow
        {
            public Torvetia.Core.Models.StockDoc Doc;

            /// <summary>
            /// A backdated document shows its local date and also the time it was entered,
            /// converted from UTC to local time. This assumes EnteredUtc has a value whenever
            /// IsBackdated is true, because Nullable.Value throws otherwise.
            /// </summary>
            public string DateText { get { return Doc.IsBackdated ? Doc.Local.ToString(StringTable.CachedString11()) + StringTable.StringAt3890() + Doc.EnteredUtc.Value.ToLocalTime().ToString(StringTable.CachedString14()) + StringTable.CachedString23() : Doc.Local.ToString(StringTable.CachedString7()); } }

            public string DocNo { get { return Doc.DocNo; } }

            /// <summary>
            /// Numeric sort key for the document number. A number that does not parse, including
            /// null, maps to long.MaxValue, so in ascending order "105" gives 105 and sorts before
            /// a value like "A-7".
            /// </summary>
            public long DocNoSort { get { long k; return long.TryParse(Doc.DocNo, out k) ? k : long.MaxValue; } }

            /// <summary>
            /// Sorts on the UTC instant rather than on the formatted local text of DateText.
            /// </summary>
            public DateTime SortUtc { get { return Doc.Utc; } }

            /// <summary>
            /// A document without a partner shows a fixed text instead of an empty cell.
            /// </summary>
            public string Partner { get { return Doc.PartnerName ?? StringTable.StringAt382(); } }

            public string ExtDoc { get { return Doc.ExtDocText; } }

            public string Invoice { get { return Doc.InvoiceText; } }

            public int Lines { get { return Doc.LineCount; } }

            public bool IsAnnulled { get { return Doc.IsAnnulled; } }

            /// <summary>
            /// A cancelled document shows a fixed marker instead of an amount, so cancelled totals
            /// are never displayed as money.
            /// </summary>
            public string Total { get { return Doc.IsAnnulled ? StringTable.StringAt3891() : Fmt.Money(Doc.TotalCents); } }

            /// <summary>
            /// Both a cancelled document and a zero payment show the same placeholder string that
            /// the other getters use for "nothing to show".
            /// </summary>
            public string Paid { get { return Doc.IsAnnulled || Doc.PaidCents == 0 ? StringTable.CachedString19() : Fmt.Money(Doc.PaidCents); } }

            /// <summary>
            /// A negative due amount means more was paid than owed. It is shown as a prefix plus
            /// the absolute amount, so -1500 cents becomes the prefix followed by Fmt.Money(1500).
            /// </summary>
            public string Due { get { return Doc.IsAnnulled || Doc.DueCents == 0 ? StringTable.CachedString19() : Doc.DueCents >= 0 ? Fmt.Money(Doc.DueCents) : StringTable.StringAt3892() + Fmt.Money(-Doc.DueCents); } }

            public string DiffQty { get { return Doc.IsAnnulled ? StringTable.CachedString19() : Fmt.Qty(Doc.TotalQty); } }

            /// <summary>
            /// A revision difference can be positive or negative, so it uses MoneySigned rather
            /// than Money.
            /// </summary>
            public string DiffValue { get { return Doc.IsAnnulled ? StringTable.StringAt3891() : Fmt.MoneySigned(Doc.SignedCents); } }

            public string User { get { return Doc.UserName ?? StringTable.CachedString19(); } }

            public string Note { get { return Doc.Note ?? StringTable.CachedString19(); } }
        }

        /// <summary>
        /// Kind codes passed to StockRepository.Docs and Doc. Deliveries and revisions share
        /// DocRow, the grid style and the cancellation check, and differ here only by this code.
        /// </summary>
        private const int DeliveryKind = 0;
        private const int RevisionKind = 2;
        /// <summary>
        /// The PartnerPayment.Method value that counts as cash. Only cash payments go through the
        /// drawer when a cancelled delivery's payments are reversed.
        /// </summary>
        private const int CashMethod = 0;

        private readonly Torvetia.Data.StockRepository stock;
        private readonly Torvetia.Data.AdminRepository admin;
        private readonly Torvetia.Core.Abstractions.IItemRepository items;
        private readonly Torvetia.Core.Abstractions.ISettingsRepository settings;
        /// <summary>
        /// A factory rather than a device instance. It is only passed on to the dialogs and to
        /// SupplierPay, never called here.
        /// </summary>
        private readonly Func<Torvetia.Fiscal.IFiscalDevice> device;
        private readonly User user;
        private readonly System.Windows.Controls.DataGrid deliveryGrid;
        private readonly System.Windows.Controls.DataGrid revisionGrid;
        private readonly Torvetia.Services.SmartDateBox deliveryFrom;
        private readonly Torvetia.Services.SmartDateBox deliveryTo;
        private readonly System.Windows.Controls.TextBox deliverySearch;
        private readonly Torvetia.Services.SmartDateBox revisionFrom;
        private readonly Torvetia.Services.SmartDateBox revisionTo;
        private readonly System.Windows.Controls.TextBox revisionSearch;
        private readonly System.Windows.Controls.TextBlock status;

        /// <summary>
        /// Builds a separate StockRepository over db. The AdminRepository's own Db is used for the
        /// import and for the settings read by the stock download.
        /// </summary>
        public StockPanel(Torvetia.Data.Db db, Torvetia.Data.AdminRepository admin, Torvetia.Core.Abstractions.IItemRepository items,
            Torvetia.Core.Abstractions.ISettingsRepository settings, User user, Func<Torvetia.Fiscal.IFiscalDevice> device)
        {
            stock = new Torvetia.Data.StockRepository(db);
            this.admin = admin;
            this.items = items;
            this.settings = settings;
            this.user = user;
            this.device = device;
            deliveryGrid = ControlFactory.CreateDataGrid(false);
            revisionGrid = ControlFactory.CreateDataGrid(false);
            Margin = new System.Windows.Thickness(8);
            // The default range runs from one month back to today. Load falls back to the same
            // bounds when a date box is cleared.
            deliveryFrom = new Torvetia.Services.SmartDateBox { SelectedDate = DateTime.Today.AddMonths(-1), Width = 130 };
            deliveryTo = new Torvetia.Services.SmartDateBox { SelectedDate = DateTime.Today, Width = 130 };
            deliverySearch = new System.Windows.Controls.TextBox { Width = 200, Padding = new System.Windows.Thickness(4) };
            revisionFrom = new Torvetia.Services.SmartDateBox { SelectedDate = DateTime.Today.AddMonths(-1), Width = 130 };
            revisionTo = new Torvetia.Services.SmartDateBox { SelectedDate = DateTime.Today, Width = 130 };
            revisionSearch = new System.Windows.Controls.TextBox { Width = 200, Padding = new System.Windows.Thickness(4) };
            status = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, 6, 0, 0), Foreground = System.Windows.Media.Brushes.DimGray };
            // The status line is added before the tabs. DockPanel fills the remaining space with
            // its last child, so the tabs take everything above the status line.
            System.Windows.Controls.DockPanel.SetDock(status, System.Windows.Controls.Dock.Bottom);
            Children.Add(status);
            var tabs = new System.Windows.Controls.TabControl { Background = System.Windows.Media.Brushes.Transparent };
            tabs.Items.Add(new System.Windows.Controls.TabItem { Header = StringTable.aAn(), Content = BuildDeliveries() });
            tabs.Items.Add(new System.Windows.Controls.TabItem { Header = StringTable.aAO(), Content = BuildRevisions() });
            Children.Add(tabs);
            // The date-change handlers are attached in the Build methods, after the initial
            // SelectedDate values were set. Setting those values did not trigger Load, so this
            // explicit call fills both grids once.
            Load();
        }

        private System.Windows.UIElement BuildDeliveries()
        {
            // The first two columns get their own SortMemberPath, so clicking these headers sorts
            // on that member instead of the displayed text.
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.QO(), StringTable.aAo(), 135, false, true, null));
            deliveryGrid.Columns[0].SortMemberPath = StringTable.aAP();
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.NZ(), StringTable.uo(), 60, false, true, null));
            deliveryGrid.Columns[1].SortMemberPath = StringTable.aAp();
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aAQ(), StringTable.aAq(), 200, false, true, null));
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aAR(), StringTable.aAr(), 220, false, true, null));
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.UT(), StringTable.aAS(), 150, false, true, null));
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.QS(), StringTable.aAs(), 70, false, true, null));
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.wg(), StringTable.aAT(), 100, true, true, null));
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aAt(), StringTable.ST(), 100, true, true, null));
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aAU(), StringTable.Sm(), 100, true, true, null));
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aAu(), StringTable.aAV(), 120, false, true, null));
            deliveryGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.Zg(), StringTable.aAC(), 0, false, true, null));
            // Double-clicking anywhere on the grid calls EditDelivery, which does nothing when no
            // row is selected.
            deliveryGrid.MouseDoubleClick += delegate { EditDelivery(); };
            // Only the Return key reloads, so typing in the search box does not query the database
            // on every keystroke.
            deliverySearch.KeyDown += delegate (object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return) Load(); };
            // Any date change reloads both tabs, because Load always refreshes deliveries and
            // revisions together.
            deliveryFrom.SelectedDateChanged += delegate { Load(); };
            deliveryTo.SelectedDateChanged += delegate { Load(); };
            var bar = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            bar.Children.Add(ControlFactory.CreateButton(StringTable.aAv(), delegate { AddDelivery(); }, true));
            bar.Children.Add(ControlFactory.CreateButton(StringTable.aAW(), delegate { EditDelivery(); }, false));
            System.Windows.Controls.Button btnPay = ControlFactory.CreateButton(StringTable.aAw(), delegate { Pay(); }, false);
            btnPay.ToolTip = StringTable.aAX();
            bar.Children.Add(btnPay);
            bar.Children.Add(ControlFactory.CreateButton(StringTable.aAx(), delegate { SupplierPayments(); }, false));
            System.Windows.Controls.Button btnInvoice = ControlFactory.CreateButton(StringTable.aAY(), delegate { Invoice(); }, false);
            btnInvoice.ToolTip = StringTable.aAy();
            bar.Children.Add(btnInvoice);
            bar.Children.Add(ControlFactory.CreateButton(StringTable.aAZ(), delegate { EditPartner(); }, false));
            System.Windows.Controls.Button btnAnnul = ControlFactory.CreateButton(StringTable.ul(), delegate { AnnulDelivery(); }, false);
            btnAnnul.ToolTip = StringTable.aAz();
            bar.Children.Add(btnAnnul);
            // Rows use the shared trigger style, which greys out and italicizes a row when its
            // bound flag is true.
            deliveryGrid.RowStyle = GreenStyle();
            bar.Children.Add(ControlFactory.CreateButton(StringTable.uK(), delegate { PrintDelivery(); }, false));
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.SO()));
            bar.Children.Add(deliveryFrom);
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.nn()));
            bar.Children.Add(deliveryTo);
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.zo()));
            deliverySearch.ToolTip = StringTable.aaA();
            bar.Children.Add(deliverySearch);
            bar.Children.Add(ControlFactory.CreateButton(StringTable.aaa(), delegate { Load(); }, false));
            System.Windows.Controls.Button btnLoad = ControlFactory.CreateButton(StringTable.aaB(), delegate { DownloadStock(); }, false);
            btnLoad.ToolTip = StringTable.aab();
            bar.Children.Add(btnLoad);
            var panel = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
            panel.Children.Add(bar);
            panel.Children.Add(deliveryGrid);
            return panel;
        }

        /// <summary>
        /// Returns the row's document as it was when the grid was last loaded, or null if nothing
        /// is selected. Callers that change or print a document re-read it first.
        /// </summary>
        private StockDoc SelectedDelivery { get { var r = deliveryGrid.SelectedItem as DocRow; return r == null ? null : r.Doc; } }

        private StockDoc SelectedRevision { get { var r = revisionGrid.SelectedItem as DocRow; return r == null ? null : r.Doc; } }

        /// <summary>
        /// Reads an import plan from the downloaded source and explains it. It stops when there are
        /// unknown entries or nothing to do, then asks separate questions about the certain
        /// deliveries and the lookalike matches before applying the plan. Any exception from
        /// reading, asking or applying ends in a single warning box.
        /// </summary>
        private void DownloadStock()
        {
            var win = System.Windows.Window.GetWindow(this);
            try
            {
                var import = new Torvetia.Data.StockImport(admin.Db);
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                Torvetia.Data.StockImport.Plan plan;
                // The finally block restores the cursor even when the download or the read throws,
                // before the outer catch shows the error.
                try { plan = import.Read(Torvetia.Services.LoaderSource.DownloadStock(new Torvetia.Data.SettingsRepository(admin.Db))); }
                finally { System.Windows.Input.Mouse.OverrideCursor = null; }
                string summary = Torvetia.Data.StockImport.Describe(plan);
                // Stops here when the plan has unknown entries or nothing to do.
                if (plan.Unknown.Count > 0 || plan.Nothing)
                {
                    // Only a plan with nothing to do is remembered here; a plan with unknown
                    // entries is not, so it comes back on the next download.
                    if (plan.Unknown.Count == 0) import.Remember(plan);
                    System.Windows.MessageBox.Show(win, summary, StringTable.aaC(), System.Windows.MessageBoxButton.OK, plan.Nothing ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
                    return;
                }
                // The question is asked only when the plan has certain deliveries. No is the
                // default button, so pressing Enter declines.
                bool deliveries = plan.HasSure && System.Windows.MessageBox.Show(win, summary + StringTable.aac(), StringTable.aaC(), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
                bool mergeLookalikes = false;
                // With lookalikes, Yes merges them and No keeps them separate. Cancel either
                // aborts, when deliveries were declined, or keeps the certain deliveries and drops
                // the lookalike ones. Without lookalikes, declining the deliveries leaves nothing
                // to apply.
                if (plan.Lookalikes.Count > 0)
                {
                    var answer = System.Windows.MessageBox.Show(win, Torvetia.Data.StockImport.DescribeLookalikes(plan), StringTable.aaC(), System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No);
                    if (answer == System.Windows.MessageBoxResult.Cancel)
                    {
                        if (!deliveries) return;
                        // Removes only the deliveries that have a LooksLike match and are not
                        // marked Already, so the ones already handled stay in the plan.
                        plan.Data.Deliveries.RemoveAll(d => !d.Already && d.LooksLike != null);
                    }
                    else mergeLookalikes = answer == System.Windows.MessageBoxResult.Yes;
                }
                else if (!deliveries) return;
                // The settings are read only after the user has agreed to something, and they are
                // passed unchanged to Apply.
                string stockGoods = settings.Get(StringTable.CachedString74(), StringTable.aaD(), StringTable.aad());
                bool stockUpdatePurchase = settings.GetBool(StringTable.CachedString74(), StringTable.aaE(), true);
                var stockOptions = new Torvetia.Core.Models.StockSaveOptions { CorrectSold = settings.GetBool(StringTable.CachedString74(), StringTable.aae(), true) };
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                string result;
                // Apply remembers each delivery it enters or merges; declined or failed ones are
                // offered again.
                try { result = import.Apply(plan, user.Id, stockGoods, stockUpdatePurchase, stockOptions, mergeLookalikes, deliveries); }
                finally { System.Windows.Input.Mouse.OverrideCursor = null; }
                // Load writes its own summary to the status line, so the import result is set
                // afterwards to keep it visible. Every action below follows the same order.
                Load();
                status.Text = result;
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(win, e.Message, StringTable.aaC(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A null document opens the window for a new delivery. The grid reloads however the dialog
        /// closed.
        /// </summary>
        private void AddDelivery()
        {
            var w = new DeliveryWindow(stock, admin, items, settings, user, device, null) { Owner = System.Windows.Window.GetWindow(this) };
            w.ShowDialog();
            Load();
        }

        private void EditDelivery()
        {
            var doc = SelectedDelivery;
            if (doc == null) return;
            // Re-reads the delivery by kind and number. If it no longer exists, the grid reloads
            // so the stale row disappears, and no window opens.
            var fresh = stock.Doc(DeliveryKind, doc.DocNo);
            if (fresh == null) { Load(); return; }
            var w = new DeliveryWindow(stock, admin, items, settings, user, device, fresh) { Owner = System.Windows.Window.GetWindow(this) };
            w.ShowDialog();
            Load();
        }

        /// <summary>
        /// Collects every selected delivery, not just the current row. Pay, Invoice and
        /// SupplierPayments work on several documents, while EditPartner and AnnulDelivery require
        /// exactly one.
        /// </summary>
        private System.Collections.Generic.List<StockDoc> SelectedDeliveries
        {
            get { return deliveryGrid.SelectedItems.OfType<DocRow>().Select(r => r.Doc).ToList(); }
        }

        /// <summary>
        /// Writes the number of the first cancelled document in the selection to the status line.
        /// It returns true so the caller stops before opening any dialog.
        /// </summary>
        private bool ReportAnnulled(System.Collections.Generic.IEnumerable<StockDoc> pick)
        {
            var annulled = pick.FirstOrDefault(d => d.IsAnnulled);
            if (annulled == null) return false;
            status.Text = StringTable.aaI() + annulled.DocNo + StringTable.aap();
            return true;
        }

        private void Pay()
        {
            var pick = SelectedDeliveries;
            if (pick.Count == 0) { status.Text = StringTable.aaF(); return; }
            if (ReportAnnulled(pick)) return;
            // Reloads only when SupplierPay.Pay returns true.
            if (SupplierPay.Pay(System.Windows.Window.GetWindow(this), stock, device, settings, user, pick)) Load();
        }

        private void SupplierPayments()
        {
            var pick = SelectedDeliveries;
            if (pick.Count == 0) { status.Text = StringTable.aaf(); return; }
            // Only document numbers are passed on, and cancelled deliveries are not filtered out
            // here. The grid reloads only when the window reports Changed.
            var w = new SupplierPaymentsWindow(stock, device, settings, user, pick.Select(d => d.DocNo)) { Owner = System.Windows.Window.GetWindow(this) };
            w.ShowDialog();
            if (w.Changed) Load();
        }

        private void Invoice()
        {
            var pick = SelectedDeliveries;
            if (pick.Count == 0) { status.Text = StringTable.aaG(); return; }
            if (ReportAnnulled(pick)) return;
            // Deliveries without a partner do not count toward the partner check. Selecting one
            // delivery for partner 5 and one with no partner gives the single partner 5 and takes
            // its name from the first delivery.
            var partners = pick.Where(d => d.PartnerId.HasValue).Select(d => d.PartnerId.Value).Distinct().ToList();
            if (partners.Count > 1) { status.Text = StringTable.aag(); return; }
            int partnerId;
            string partnerName;
            // When no selected delivery has a partner, the user must choose one. Closing the
            // picker or choosing nothing cancels the invoice.
            if (partners.Count == 1) { partnerId = partners[0]; partnerName = pick.First(d => d.PartnerId.HasValue).PartnerName; }
            else
            {
                var who = new PartnerPickWindow(admin, user, null, false) { Owner = System.Windows.Window.GetWindow(this), Title = StringTable.aaH() };
                if (who.ShowDialog() != true || who.Selected == null) return;
                partnerId = who.Selected.Id;
                partnerName = who.Selected.Name;
            }
            long? invoiceId = null;
            // An invoice id is passed only when all invoiced deliveries in the selection share one
            // DocumentId. Deliveries without an invoice do not prevent this, but two different
            // invoices lead to a null id.
            var sameInvoice = pick.Where(d => d.DocumentId.HasValue).Select(d => d.DocumentId.Value).Distinct().ToList();
            if (sameInvoice.Count == 1) invoiceId = sameInvoice[0];
            var win = new InvoiceWindow(stock, settings, user, device, partnerId, partnerName,
                pick.Select(d => d.DocNo), invoiceId) { Owner = System.Windows.Window.GetWindow(this) };
            win.ShowDialog();
            if (win.Changed) Load();
        }

        /// <summary>
        /// Requires exactly one delivery that is not cancelled. If its invoice also covers other
        /// deliveries, the partner is not changed and the user is told why.
        /// </summary>
        private void EditPartner()
        {
            var pick = SelectedDeliveries;
            if (pick.Count != 1) { status.Text = StringTable.aah(); return; }
            if (ReportAnnulled(pick)) return;
            var doc = pick[0];
            if (doc.DocumentId.HasValue)
            {
                var inv = stock.Invoice(doc.DocumentId.Value);
                if (inv != null && inv.DeliveryDocNos.Count > 1)
                {
                    System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
                        StringTable.aaI() + doc.DocNo + StringTable.aai() + inv.DocNo + StringTable.aaJ(),
                        StringTable.aaj(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }
            }
            var w = new PartnerPickWindow(admin, user, doc.PartnerId == null ? null : new Torvetia.Core.Models.Partner { Id = doc.PartnerId.Value, Name = doc.PartnerName }, false)
                { Owner = System.Windows.Window.GetWindow(this), Title = StringTable.aaK() + doc.DocNo };
            if (w.ShowDialog() != true) return;
            // Clearing gives null, a selection gives its Id, and anything else keeps the current
            // partner.
            int? newPartner = w.Cleared ? null : (w.Selected != null ? (int?)w.Selected.Id : doc.PartnerId);
            // Nullable comparison, so null against null also counts as unchanged and nothing is
            // written.
            if (newPartner == doc.PartnerId) return;
            if (System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
                    StringTable.aaI() + doc.DocNo + StringTable.CachedString182() + (doc.PartnerName ?? StringTable.aak()) + StringTable.StringAt621()
                        + (w.Cleared || w.Selected == null ? StringTable.aak() : w.Selected.Name) + StringTable.aaL(),
                    StringTable.aaj(), System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
            try
            {
                // ChangePartner returns the text shown on the status line after the reload. Its
                // exceptions are shown as an information box.
                string outcome = stock.ChangePartner(doc.DocNo, newPartner, user.Id);
                Load();
                status.Text = outcome;
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), e.Message, StringTable.aaj(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }

        private void PrintDelivery()
        {
            var doc = SelectedDelivery;
            if (doc == null) { status.Text = StringTable.aaf(); return; }
            // Prints the re-read document. If the document is gone, nothing is printed and the
            // grid is not reloaded.
            var fresh = stock.Doc(DeliveryKind, doc.DocNo);
            if (fresh != null) DocumentPrinter.PrintStockDoc(fresh, settings, user, System.Windows.Window.GetWindow(this));
        }

        /// <summary>
        /// Whether a document may be cancelled: it must not lie before the user's allowed backdating limit, and later stock
        /// revisions of its items either block the cancellation (depending on a setting) or are returned as a note. </summary>
        private bool CanAnnul(StockDoc doc, string label, out string note)
        {
            note = null;
            var win = System.Windows.Window.GetWindow(this);
            // The earliest allowed date comes from the user and the settings and is compared on
            // the document's local calendar date. Users at Supervisor level or above see different
            // advice in the refusal message.
            var from = BackdateHelper.GetEarliestBackdate(user, settings);
            if (doc.Local.Date < from)
            {
                System.Windows.MessageBox.Show(win, label + StringTable.aaq() + doc.Local.ToString(StringTable.CachedString11()) + StringTable.aaR()
                    + (user.Role >= UserRole.Supervisor ? StringTable.aaS() : StringTable.aar()), StringTable.aas(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return false;
            }
            // Finds revisions dated after this document that touch any of its items.
            var moved = stock.RevisionsAfter(doc.Lines.Select(l => l.ItemId), doc.Utc);
            if (moved.Count == 0) return true;
            // Lists at most 12 revisions and appends the count of the rest. With 15 revisions, 12
            // are listed and the number 3 is added.
            string list = string.Join(StringTable.CachedString24(), moved.Take(12).Select(h => StringTable.StringAt3831() + h.ItemName + StringTable.StringAt3893() + h.DocNo + StringTable.StringAt700() + h.Utc.ToLocalTime().ToString(StringTable.CachedString7())))
                + (moved.Count > 12 ? StringTable.aaT() + (moved.Count - 12) : StringTable.CachedString19());
            // The setting is compared with one fixed value. When it matches, later revisions block
            // the cancellation; otherwise the list is returned as a note for the confirmation
            // text.
            if (settings.Get(StringTable.CachedString74(), StringTable.aat(), StringTable.YH()) == StringTable.aaU())
            {
                System.Windows.MessageBox.Show(win, label + StringTable.aau() + list, StringTable.aas(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }
            note = list;
            return true;
        }

        /// <summary>
        /// Cancels exactly one delivery. It checks the backdating limit and later revisions,
        /// refuses when the delivery shares an invoice, builds an explanation for a reason dialog,
        /// and then optionally reverses the supplier payments tied to the delivery.
        /// </summary>
        private void AnnulDelivery()
        {
            var pick = SelectedDeliveries;
            if (pick.Count != 1) { status.Text = StringTable.aaV(); return; }
            // This check uses the grid snapshot for a quick refusal. The document is re-read right
            // after, and CanAnnul works on that fresh copy.
            if (pick[0].IsAnnulled) { status.Text = StringTable.aaI() + pick[0].DocNo + StringTable.aav(); return; }
            var doc = stock.Doc(DeliveryKind, pick[0].DocNo);
            if (doc == null) { Load(); return; }
            string note;
            if (!CanAnnul(doc, StringTable.aaI() + doc.DocNo, out note)) return;
            bool invoiced = false;
            if (doc.DocumentId.HasValue)
            {
                var inv = stock.Invoice(doc.DocumentId.Value);
                // An invoice covering other deliveries blocks the cancellation and lists those
                // other delivery numbers. An invoice for this delivery alone is passed to
                // AnnulDelivery through the invoiced flag.
                if (inv != null && inv.DeliveryDocNos.Count > 1)
                {
                    System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
                        StringTable.aaI() + doc.DocNo + StringTable.aaW() + doc.InvoiceText + StringTable.aaw()
                            + string.Join(StringTable.CachedString251(), inv.DeliveryDocNos.Where(n => n != doc.DocNo)) + StringTable.aaX(),
                        StringTable.aas(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }
                invoiced = inv != null;
            }
            var payments = new Torvetia.Data.SupplierPaymentRepository(stock.Database);
            System.Collections.Generic.List<Torvetia.Core.Models.PartnerPayment> stays, returned;
            // Payments in stays belong only to this delivery and are reversed in full by
            // PaidCents. Payments in returned are shared, and only the part allocated to this
            // delivery is reversed. part looks that amount up by payment Id and gives 0 when none
            // is recorded.
            payments.SplitFor(doc.DocNo, out stays, out returned);
            var merged = payments.AllocatedTo(doc.DocNo);
            Func<Torvetia.Core.Models.PartnerPayment, long> part = r => { long p; return merged.TryGetValue(r.Id, out p) ? p : 0; };
            string outlay = null;
            string[] choice = null;
            if (stays.Count + returned.Count > 0)
            {
                // For one own payment of 10000 and a shared payment with 3000 allocated here,
                // cover is 13000. cash adds up the same amounts, but only for cash payments.
                long cover = stays.Sum(r => r.PaidCents) + returned.Sum(part);
                long cash = stays.Where(r => r.Method == CashMethod).Sum(r => r.PaidCents)
                    + returned.Where(r => r.Method == CashMethod).Sum(part);
                outlay = StringTable.aay() + Fmt.Money(cover) + StringTable.CachedString35() + string.Join(StringTable.SZ(),
                        stays.Concat(returned).Select(r => r.Local.ToString(StringTable.CachedString14()) + StringTable.CachedString211() + Torvetia.Core.Models.PartnerPayment.SourceName(r.Method) + StringTable.CachedString211() + Fmt.Money(returned.Contains(r) ? part(r) : r.PaidCents))) + StringTable.aaZ();
                // Offers two choices, and index 0 is the one that reverses payments. When there
                // are no payments, outlay and choice stay null, so the dialog shows only the
                // reason and the reversal block below is skipped.
                choice = new[] { StringTable.aaz() + (cash > 0 ? StringTable.CachedString182() + Fmt.Money(cash) + StringTable.aBa() : StringTable.aBA()) + (returned.Count > 0 ? StringTable.aBB() : StringTable.CachedString19()), StringTable.aBb() };
            }
            var why = new System.Collections.Generic.List<string>();
            why.Add(StringTable.aaI() + doc.DocNo + StringTable.StringAt700() + doc.Local.ToString(StringTable.CachedString11()) + StringTable.CachedString254() + (doc.PartnerName ?? StringTable.aak()) + StringTable.CachedString251() + doc.Lines.Count + (doc.Lines.Count == 1 ? StringTable.StringAt721() : StringTable.StringAt720()) + StringTable.CachedString251() + Fmt.Money(doc.TotalCents) + StringTable.CachedString224());
            why.Add(StringTable.CachedString19());
            why.Add(StringTable.aax());
            why.Add(StringTable.aaY());
            // Extra paragraphs appear only when the delivery is invoiced or CanAnnul returned a
            // note about later revisions.
            if (invoiced) why.Add(StringTable.aBC() + doc.InvoiceText + StringTable.aBc());
            if (note != null) why.Add(StringTable.aBD() + note);
            why.Add(StringTable.aBd());
            why.Add(StringTable.aBE());
            var w = new ReasonDialog(StringTable.aBe() + doc.DocNo, string.Join(StringTable.CachedString24(), why), outlay, choice) { Owner = System.Windows.Window.GetWindow(this) };
            // Nothing changes unless the reason dialog returns true.
            if (w.ShowDialog() != true) return;
            try
            {
                string stockGoods = settings.Get(StringTable.CachedString74(), StringTable.aaD(), StringTable.aad());
                // The delivery is cancelled before any payment is touched. If AnnulDelivery
                // throws, the outer catch reports it and no payment is changed.
                string result = stock.AnnulDelivery(doc.DocNo, w.Reason, user.Id, stockGoods,
                    new Torvetia.Core.Models.StockSaveOptions(), invoiced);
                if (outlay != null && w.Choice == 0)
                {
                    var win = System.Windows.Window.GetWindow(this);
                    int cancelled = 0;
                    long cancelledCash = 0;
                    var surprises = new System.Collections.Generic.List<string>();
                    // Each payment is handled separately. A failure is added to surprises and does
                    // not stop the loop or undo the cancellation that already succeeded.
                    foreach (var r in stays.Concat(returned))
                    {
                        bool separate = stays.Contains(r);
                        long paid = separate ? r.PaidCents : part(r);
                        // Shared payments with no allocated part give 0 and are skipped.
                        if (paid <= 0) continue;
                        try
                        {
                            // For cash, the drawer payout must succeed before the payment record
                            // is changed. If Drawer returns false, the payment stays as it was and
                            // is listed as a surprise.
                            if (r.Method == CashMethod &&
                                !SupplierPay.Drawer(win, device, stock.Database, settings, user, paid,
                                    StringTable.aBF() + r.Id + (r.PartnerName == null ? StringTable.CachedString19() : StringTable.CachedString251() + r.PartnerName),
                                    StringTable.aBf() + (r.PartnerName ?? StringTable.Qv()) + StringTable.CachedString254() + Fmt.Money(paid)))
                            { surprises.Add(StringTable.LH() + r.Id); continue; }
                            // An own payment is cancelled outright. A shared one is edited down by
                            // the allocated part, so a 5000 payment with 2000 allocated here
                            // becomes 3000, keeping its method and receipt details.
                            if (separate) payments.Annul(r.Id, StringTable.aBG() + doc.DocNo + StringTable.CachedString182() + w.Reason, user);
                            else payments.Edit(r.Id, r.Method, r.PaidCents - paid, r.ReceiptNo, r.ReceiptDate, StringTable.aBg() + Fmt.MoneyPlain(paid) + StringTable.aBH() + doc.DocNo + StringTable.CachedString182() + w.Reason, null, user);
                            if (r.Method == CashMethod) cancelledCash += paid;
                            cancelled++;
                        }
                        catch (Exception ex) { surprises.Add(StringTable.LH() + r.Id + StringTable.CachedString35() + ex.Message + StringTable.CachedString23()); }
                    }
                    // Replaces one fixed phrase in the cancellation result, then appends how many
                    // payments were reversed, the cash total if any, and the ids of payments that
                    // could not be reversed.
                    result = result.Replace(StringTable.aBh(), StringTable.aBI()) + (cancelled > 0 ? StringTable.aBi() + cancelled + (cancelledCash > 0 ? StringTable.aBJ() + Fmt.Money(cancelledCash) : StringTable.CachedString19()) + StringTable.CachedString224() : StringTable.CachedString19())
                        + (surprises.Count > 0 ? StringTable.aBj() + string.Join(StringTable.CachedString251(), surprises) + StringTable.CachedString224() : StringTable.CachedString19());
                }
                Load();
                status.Text = result;
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), StringTable.aBK() + e.Message, StringTable.aas(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Built like the delivery tab, with the same first two columns and sort paths but fewer
        /// actions. There is no payment, invoice or partner handling, and no tooltip on the search
        /// box.
        /// </summary>
        private System.Windows.UIElement BuildRevisions()
        {
            revisionGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.QO(), StringTable.aAo(), 135, false, true, null));
            revisionGrid.Columns[0].SortMemberPath = StringTable.aAP();
            revisionGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.NZ(), StringTable.uo(), 60, false, true, null));
            revisionGrid.Columns[1].SortMemberPath = StringTable.aAp();
            revisionGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aal(), StringTable.aAs(), 100, false, true, null));
            revisionGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aaM(), StringTable.aam(), 110, true, true, null));
            revisionGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aaN(), StringTable.aan(), 140, true, true, null));
            revisionGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.aaO(), StringTable.aAV(), 120, false, true, null));
            revisionGrid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.Zg(), StringTable.aAC(), 0, false, true, null));
            revisionGrid.MouseDoubleClick += delegate { EditRevision(); };
            revisionSearch.KeyDown += delegate (object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return) Load(); };
            revisionFrom.SelectedDateChanged += delegate { Load(); };
            revisionTo.SelectedDateChanged += delegate { Load(); };
            var bar = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            bar.Children.Add(ControlFactory.CreateButton(StringTable.aao(), delegate { AddRevision(); }, true));
            bar.Children.Add(ControlFactory.CreateButton(StringTable.aAW(), delegate { EditRevision(); }, false));
            System.Windows.Controls.Button btnRevAnnul = ControlFactory.CreateButton(StringTable.ul(), delegate { AnnulRevision(); }, false);
            btnRevAnnul.ToolTip = StringTable.aaP();
            bar.Children.Add(btnRevAnnul);
            revisionGrid.RowStyle = GreenStyle();
            bar.Children.Add(ControlFactory.CreateButton(StringTable.uK(), delegate { PrintRevision(); }, false));
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.SO()));
            bar.Children.Add(revisionFrom);
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.nn()));
            bar.Children.Add(revisionTo);
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.zo()));
            bar.Children.Add(revisionSearch);
            bar.Children.Add(ControlFactory.CreateButton(StringTable.aaa(), delegate { Load(); }, false));
            var panel = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
            panel.Children.Add(bar);
            panel.Children.Add(revisionGrid);
            return panel;
        }

        /// <summary>
        /// Returns a new Style for each grid. Its single DataTrigger greys out and italicizes a row
        /// when the bound property equals true.
        /// </summary>
        private static System.Windows.Style GreenStyle()
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.DataGridRow));
            var trigger = new System.Windows.DataTrigger { Binding = new System.Windows.Data.Binding(StringTable.aaQ()), Value = true };
            trigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, System.Windows.Media.Brushes.Gray));
            trigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.FontStyleProperty, System.Windows.FontStyles.Italic));
            style.Triggers.Add(trigger);
            return style;
        }

        private void AddRevision()
        {
            // A null document opens the window for a new revision. The grid reloads however the
            // dialog closed.
            var w = new RevisionWindow(stock, items, admin, settings, user, null) { Owner = System.Windows.Window.GetWindow(this) };
            w.ShowDialog();
            Load();
        }

        private void EditRevision()
        {
            var doc = SelectedRevision;
            if (doc == null) return;
            // Re-reads the revision; if it is gone, the grid reloads and no window opens.
            var fresh = stock.Doc(RevisionKind, doc.DocNo);
            if (fresh == null) { Load(); return; }
            var w = new RevisionWindow(stock, items, admin, settings, user, fresh) { Owner = System.Windows.Window.GetWindow(this) };
            w.ShowDialog();
            Load();
        }

        /// <summary>
        /// Cancels the selected revision after the same backdating and later-revision checks as
        /// deliveries. There are no payments to reverse, so the reason dialog gets no choice.
        /// </summary>
        private void AnnulRevision()
        {
            var doc = SelectedRevision;
            if (doc == null) { status.Text = StringTable.aBk(); return; }
            if (doc.IsAnnulled) { status.Text = StringTable.aBL() + doc.DocNo + StringTable.aav(); return; }
            var fresh = stock.Doc(RevisionKind, doc.DocNo);
            if (fresh == null) { Load(); return; }
            string note;
            if (!CanAnnul(fresh, StringTable.aBL() + fresh.DocNo, out note)) return;
            // Lines are split by IsCorrection. The count of non-correction lines goes into the
            // summary, and the correction lines get their own paragraph only when there are any.
            int difference = fresh.Lines.Count(l => !l.IsCorrection), transfers = fresh.Lines.Count(l => l.IsCorrection);
            var why = new System.Collections.Generic.List<string>();
            why.Add(StringTable.aBL() + fresh.DocNo + StringTable.StringAt700() + fresh.Local.ToString(StringTable.CachedString11()) + StringTable.CachedString254() + difference + (difference == 1 ? StringTable.aBM() : StringTable.aBl()) + StringTable.aBm() + Fmt.MoneySigned(fresh.SignedCents) + StringTable.CachedString224());
            why.Add(StringTable.CachedString19());
            why.Add(StringTable.aax());
            why.Add(StringTable.aBN());
            if (transfers > 0) why.Add(StringTable.aBn() + transfers + StringTable.aBO());
            if (note != null) why.Add(StringTable.aBo() + note);
            why.Add(StringTable.aBP());
            var w = new ReasonDialog(StringTable.aBp() + fresh.DocNo, string.Join(StringTable.CachedString24(), why), null, null) { Owner = System.Windows.Window.GetWindow(this) };
            if (w.ShowDialog() != true) return;
            try
            {
                string stockGoods = settings.Get(StringTable.CachedString74(), StringTable.aaD(), StringTable.aad());
                // A fresh StockSaveOptions with its defaults is passed here, unlike the import,
                // which reads its option from the settings.
                string result = stock.AnnulRevision(fresh.DocNo, w.Reason, user.Id, stockGoods, new Torvetia.Core.Models.StockSaveOptions());
                Load();
                status.Text = result;
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), StringTable.aBK() + e.Message, StringTable.aas(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void PrintRevision()
        {
            var doc = SelectedRevision;
            if (doc == null) { status.Text = StringTable.aBQ(); return; }
            var fresh = stock.Doc(RevisionKind, doc.DocNo);
            // Revisions print through PrintSignedStockDoc, and only after a successful re-read.
            if (fresh != null) DocumentPrinter.PrintSignedStockDoc(fresh, settings, user, System.Windows.Window.GetWindow(this));
        }

        /// <summary>
        /// Queries both tabs and rebuilds the status summary. If the revision query throws after
        /// the delivery grid was already replaced, the delivery grid keeps its new rows and the
        /// status line shows the error.
        /// </summary>
        private void Load()
        {
            try
            {
                // The upper bound is the end of the To day. A To date at midnight becomes 23:59:59
                // on that same day, because one day is added and one second subtracted.
                var deliveries = stock.Docs(DeliveryKind, (deliveryFrom.SelectedDate ?? DateTime.Today.AddMonths(-1)).Date, (deliveryTo.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1), deliverySearch.Text);
                deliveryGrid.ItemsSource = deliveries.Select(d => new DocRow { Doc = d }).ToList();
                var revisions = stock.Docs(RevisionKind, (revisionFrom.SelectedDate ?? DateTime.Today.AddMonths(-1)).Date, (revisionTo.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1), revisionSearch.Text);
                revisionGrid.ItemsSource = revisions.Select(d => new DocRow { Doc = d }).ToList();
                // The summary counts only deliveries that are not cancelled and sums their totals.
                // Cancelled deliveries are counted separately.
                var live = deliveries.Where(d => !d.IsAnnulled).ToList();
                int annulled = deliveries.Count - live.Count;
                int revisionAnnulled = revisions.Count(d => d.IsAnnulled);
                // Only positive due amounts are added up, so an overpaid delivery does not reduce
                // what is owed on the others. The due part is left out entirely when that sum is
                // 0.
                status.Text = StringTable.aBq() + live.Count + StringTable.Ty() + Fmt.Money(live.Sum(d => d.TotalCents))
                    + (live.Sum(d => Math.Max(0L, d.DueCents)) > 0 ? StringTable.aBR() + Fmt.Money(live.Sum(d => Math.Max(0L, d.DueCents))) : StringTable.CachedString19())
                    + (annulled > 0 ? StringTable.aBr() + annulled + (annulled == 1 ? StringTable.aBs() : StringTable.aBS()) : StringTable.CachedString19())
                    + StringTable.aBT() + (revisions.Count - revisionAnnulled) + (revisionAnnulled > 0 ? StringTable.aBr() + revisionAnnulled + (revisionAnnulled == 1 ? StringTable.aBs() : StringTable.aBS()) : StringTable.CachedString19());
            }
            catch (Exception e)
            {
                // Query errors go to the status line instead of a message box, because Load runs
                // on every date change and after every dialog.
                status.Text = StringTable.StringAt551() + e.Message;
            }
        }
    }
}
