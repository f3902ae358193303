/*
 * Shows one supplier delivery, either as a new document being entered or as a saved read-only one;
 * openedDoc is the switch, null while entering and set by ShowDoc, and most handlers return early
 * in the wrong mode. While entering, GridItemEntry finds items from typed text or the F4 locator,
 * AddItem inserts a line and opens its quantity cell, and grid keys move through the editable
 * cells. Save checks the filled lines, runs the backdate check, stores the document, reads it back
 * and shows it, then offers supplier payments and reloads. Pay and Print work only on the saved
 * document.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;

namespace Torvetia.Admin
{
    /// <summary>
    /// Доставка от доставчик: дата, доставчик, документ, бележка и редове (артикул, количество, доставна цена).
    /// Нова — въвежда се и се записва; записана — само за преглед, печат и плащане.
    /// </summary>
    public sealed class DeliveryWindow : Window
    {
        private readonly StockRepository stock;
        private readonly AdminRepository admin;
        private readonly IItemRepository items;
        private readonly ISettingsRepository settings;
        private readonly User user;
        private readonly Func<IFiscalDevice> device;
        /// <summary>
        /// Null while a new delivery is being entered; set by ShowDoc to the saved document, which
        /// disables adding, F4, Delete and Save.
        /// </summary>
        private StockDoc openedDoc;
        /// <summary>
        /// Null means no supplier; Save passes its Id, so a delivery can be saved without a
        /// supplier.
        /// </summary>
        private Partner supplier;

        /// <summary>
        /// Holds the grid rows including the entry placeholder row; Filled leaves that row and rows
        /// without an item out.
        /// </summary>
        private readonly ObservableCollection<EditLine> lines = new ObservableCollection<EditLine>();
        private readonly DataGrid grid = ControlFactory.CreateDataGrid(true);
        private readonly GridItemEntry entry;
        private readonly SmartDateBox dateBox;
        private readonly TextBlock supplierText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), FontWeight = FontWeights.SemiBold };
        private readonly Button supplierButton;
        private readonly TextBox extDocBox = new TextBox { Width = 160, Padding = new Thickness(4) };
        private readonly TextBox noteBox = new TextBox { Padding = new Thickness(4) };
        private readonly TextBlock summaryText = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly Button saveButton, payButton, printButton;

        /// <param name="existing">null — нова доставка; иначе записаната, само за преглед.</param>
        public DeliveryWindow(StockRepository stock, AdminRepository admin, IItemRepository items, ISettingsRepository settings, User user,
            Func<IFiscalDevice> device, StockDoc existing)
        {
            this.stock = stock; this.admin = admin; this.items = items; this.settings = settings; this.user = user; this.device = device;
            Title = "Нова доставка";
            Width = 960; Height = 640; MinWidth = 760; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(Theme.FontFamily); FontSize = 14;
            try { Background = (Brush)Application.Current.FindResource(Theme.BgKey); } catch (Exception) { }

            // The entry may add rows only while no saved document is shown.
            entry = new GridItemEntry(grid, lines, items) { CanAdd = () => openedDoc == null };
            entry.Picked += AddItem;
            entry.Locator += OpenLocator;
            entry.NotFound += text => statusText.Text = "Няма артикул „" + text + "“ — F4 отваря търсенето.";

            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The date box allows only days from the user's earliest allowed backdate through
            // today.
            dateBox = BackdateHelper.CreateDateBox(user, settings);
            supplierButton = ControlFactory.CreateButton("Избери…", (_, _) => PickSupplier(), false);
            top.Children.Add(ControlFactory.CreateTextBlock("Дата"));
            top.Children.Add(dateBox);
            top.Children.Add(ControlFactory.CreateTextBlock("   Доставчик"));
            top.Children.Add(supplierText);
            top.Children.Add(supplierButton);
            top.Children.Add(ControlFactory.CreateTextBlock("   Документ №"));
            top.Children.Add(extDocBox);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            var notes = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var noteCaption = ControlFactory.CreateTextBlock("Бележка");
            DockPanel.SetDock(noteCaption, Dock.Left);
            notes.Children.Add(noteCaption);
            notes.Children.Add(noteBox);
            DockPanel.SetDock(notes, Dock.Top);
            root.Children.Add(notes);

            grid.Columns.Add(ControlFactory.CreateTextColumn("Код", nameof(EditLine.Code), 80, false, true, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Артикул", nameof(EditLine.Name), 0, false, false, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Мярка", nameof(EditLine.Unit), 60, false, true, null));
            // Quantity is the fourth column (index 3); AddItem opens grid.Columns[3] for a new
            // line, so inserting a column before it changes which cell is edited.
            grid.Columns.Add(ControlFactory.CreateTextColumn("Количество", nameof(EditLine.QtyText), 100, true, false, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Доставна цена", nameof(EditLine.CostText), 110, true, false, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Сума", nameof(EditLine.TotalText), 100, true, true, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Бележка", nameof(EditLine.Note), 160, false, false, null));
            grid.ItemsSource = lines;
            grid.PreviewKeyDown += OnGridKey;
            // The summary update is queued on the dispatcher so it runs after the edited value has
            // reached the line, not while the edit is still ending.
            grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(UpdateSummary));
            lines.CollectionChanged += (_, _) => UpdateSummary();
            // F4 at window level opens the locator from any control, but only for a new delivery.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.F4 && openedDoc == null) { OpenLocator(); e.Handled = true; } };

            var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            saveButton = ControlFactory.CreateButton("Запиши", (_, _) => Save(), true);
            payButton = ControlFactory.CreateButton("Плати", (_, _) => Pay(), false);
            // Print always uses openedDoc; the button is visible only in view mode.
            printButton = ControlFactory.CreateButton("Печат", (_, _) => DocumentPrinter.PrintStockDoc(openedDoc, settings, user, this), false);
            buttons.Children.Add(payButton);
            buttons.Children.Add(printButton);
            buttons.Children.Add(saveButton);
            buttons.Children.Add(ControlFactory.CreateButton("Затвори", (_, _) => Close(), false));
            DockPanel.SetDock(buttons, Dock.Right);
            bottom.Children.Add(buttons);
            bottom.Children.Add(summaryText);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            DockPanel.SetDock(statusText, Dock.Bottom);
            root.Children.Add(statusText);
            root.Children.Add(grid);
            Content = root;

            // A saved delivery goes straight to view mode; a new one hides Pay and Print, which
            // need a saved document, and focuses the placeholder row after the first render.
            if (existing != null) ShowDoc(existing);
            else
            {
                payButton.Visibility = printButton.Visibility = Visibility.Collapsed;
                ShowSupplier();
                entry.EnsurePlaceholder();
                statusText.Text = "Код, баркод или част от името и Enter; F4 — търсене.";
                ContentRendered += (_, _) => entry.FocusNew(true);
            }
            Closing += OnClosing;
        }

        private void ShowSupplier() => supplierText.Text = supplier?.Name ?? "—";

        private void ShowDoc(StockDoc doc)
        {
            openedDoc = doc;
            Title = "Доставка № " + doc.DocNo + (doc.IsAnnulled ? " (анулирана)" : "");
            entry.RemovePlaceholder();
            // The supplier is rebuilt from the id and name stored on the document, which is enough
            // for display.
            supplier = doc.PartnerId.HasValue ? new Partner { Id = doc.PartnerId.Value, Name = doc.PartnerName } : null;
            ShowSupplier();
            supplierButton.Visibility = Visibility.Collapsed;
            dateBox.SelectedDate = doc.Local.Date;
            dateBox.IsEnabled = false;
            extDocBox.Text = doc.ExtDocText ?? "";
            extDocBox.IsReadOnly = true;
            noteBox.Text = doc.Note ?? "";
            noteBox.IsReadOnly = true;
            lines.Clear();
            // Lines marked as corrections are left out, so the grid lists only the entered lines.
            foreach (var l in doc.Lines.Where(l => !l.IsCorrection))
            {
                var line = new EditLine { ItemId = l.ItemId, Code = l.Code, Name = l.Name, Unit = l.Unit, QtyText = Fmt.Qty(l.Qty), Note = l.Note ?? "" };
                line.InitCost(l.UnitCostCents);
                lines.Add(line);
            }
            grid.IsReadOnly = true;
            saveButton.Visibility = Visibility.Collapsed;
            printButton.Visibility = Visibility.Visible;
            // An annulled delivery can still be printed but not paid.
            payButton.Visibility = doc.IsAnnulled ? Visibility.Collapsed : Visibility.Visible;
            // For a backdated delivery the time it was actually entered is shown after the
            // document time.
            statusText.Text = "Въвел: " + doc.UserName + ", " + doc.Local.ToString("dd.MM.yyyy HH:mm")
                + (doc.IsBackdated ? " (въведена на " + doc.EnteredUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + ")" : "")
                + "    Платено: " + Fmt.Money(doc.PaidCents) + ", дължимо: " + Fmt.Money(doc.DueCents);
            if (doc.IsAnnulled) statusText.Foreground = Brushes.Firebrick;
            UpdateSummary();
        }

        private void PickSupplier()
        {
            var w = new PartnerPickWindow(admin, user, supplier, false) { Owner = this, Title = "Доставчик" };
            if (w.ShowDialog() != true) return;
            // Cleared drops the supplier; a confirmed dialog with nothing selected keeps the
            // previous one.
            if (w.Cleared) supplier = null;
            else if (w.Selected != null) supplier = w.Selected;
            ShowSupplier();
        }

        private void AddItem(Item item)
        {
            if (openedDoc != null) return;
            // Quantity starts empty so the user must type it; cost starts from the item's current
            // cost and can be changed.
            var line = new EditLine { ItemId = item.Id, Code = item.Code, Name = item.Name, Unit = item.Unit, VatLetter = item.VatLetter, VatRate = item.VatRatePercent, QtyText = "", CurrentCostCents = item.CostCents };
            line.InitCost(item.CostCents);
            // The line goes where the entry points, not always at the end.
            lines.Insert(entry.InsertIndex, line);
            grid.SelectedItem = line;
            grid.ScrollIntoView(line);
            // The quantity cell is edited once the new row exists.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                grid.CurrentCell = new DataGridCellInfo(line, grid.Columns[3]);
                grid.BeginEdit();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OpenLocator()
        {
            if (openedDoc != null) return;
            // The text already typed is read before the entry is cancelled and becomes the
            // locator's starting search.
            string typed = entry.Text;
            entry.CancelEntry();
            var w = new LocatorWindow((text, limit) => items.Search(text, limit), false, typed) { Owner = this };
            // Cancel or no selection returns focus to the entry without adding a line.
            if (w.ShowDialog() != true || w.Selected == null) { entry.FocusNew(true); return; }
            AddItem(w.Selected);
        }

        private void OnGridKey(object sender, KeyEventArgs e)
        {
            // The entry handles its own keys first; in view mode nothing else reacts.
            if (entry.HandleKey(e) || openedDoc != null) return;
            var cur = (grid.CurrentItem ?? grid.SelectedItem) as EditLine;
            // The placeholder row is the entry itself, so Delete and Enter skip it.
            if (cur == null || cur.IsPlaceholder) return;
            if (e.Key == Key.Delete && !grid.IsEditingCell())
            {
                // Removes every distinct line that has a selected cell, never the placeholder, and
                // only when no cell is being edited so Delete still works inside a cell.
                foreach (var l in grid.SelectedCells.Select(c => c.Item).OfType<EditLine>().Where(l => !l.IsPlaceholder).Distinct().ToList()) lines.Remove(l);
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                // Enter goes to the next editable column of the line; after the last one, back to the entry.
                e.Handled = true;
                // The typed value is committed before moving, so it is not lost when the current
                // cell changes.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                // With no current column, start is -1 and the first editable column in display
                // order is chosen.
                int start = grid.CurrentCell.Column != null ? grid.CurrentCell.Column.DisplayIndex : -1;
                var next = grid.Columns.Where(c => !c.IsReadOnly && c.DisplayIndex > start).OrderBy(c => c.DisplayIndex).FirstOrDefault();
                if (next != null)
                {
                    grid.CurrentCell = new DataGridCellInfo(cur, next);
                    Dispatcher.BeginInvoke(new Action(() => grid.BeginEdit()), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                {
                    // Past the last editable column the row is committed and the summary refreshed
                    // before focus returns to the entry for the next item.
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                    cur.EndEdit();
                    UpdateSummary();
                    entry.FocusNew(true);
                }
            }
        }

        /// <summary>
        /// The lines that count for the summary, for saving and for the close warning: not the
        /// placeholder and with an item (ItemId not 0).
        /// </summary>
        private List<EditLine> Filled => lines.Where(l => !l.IsPlaceholder && l.ItemId != 0).ToList();

        private void UpdateSummary()
        {
            var filled = Filled;
            summaryText.Text = "Редове: " + filled.Count + "    Общо: " + Fmt.Money(filled.Sum(l => l.TotalCents));
        }

        private void Save()
        {
            if (openedDoc != null) return;
            // Commits a cell still being edited, so its value is included in the check.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var filled = Filled;
            if (filled.Count == 0) { statusText.Text = "Няма редове за запис."; return; }
            // Written as negations so a line with no parsed quantity or cost also fails: a null
            // Qty makes Qty > 0 false. Zero cost passes, zero quantity does not.
            var bad = filled.FirstOrDefault(l => !(l.Qty > 0) || !(l.CostCents >= 0));
            if (bad != null) { statusText.Text = "„" + bad.Name + "“: въведете количество и доставна цена."; grid.SelectedItem = bad; return; }
            var doc = new StockDoc { PartnerId = supplier?.Id, ExtDocText = extDocBox.Text.Trim(), Note = noteBox.Text.Trim() };
            foreach (var l in filled)
                doc.Lines.Add(new StockDocLine { ItemId = l.ItemId, Qty = l.Qty.Value, UnitCostCents = l.CostCents.Value, Note = l.Note });
            // Runs after the lines are built so their item ids can be checked against later
            // revisions; a failure or a cancelled confirmation leaves the window in entry mode
            // with its lines.
            if (!BackdateHelper.TryValidateStockSave(this, stock, settings, user, doc.Lines.Select(l => l.ItemId), dateBox.SelectedDate, "Доставка",
                    out DateTime? operationUtc, out StockSaveOptions options, out string error)) { statusText.Text = error; return; }
            // Stays null when the date is today.
            doc.OperationUtc = operationUtc;
            try
            {
                // The same settings as the stock download from the server.
                string stockGoods = settings.Get(StringTable.CachedString74(), StringTable.aaD(), StringTable.aad());
                bool updatePurchase = settings.GetBool(StringTable.CachedString74(), StringTable.aaE(), true);
                // Returns the new document number, used to read the delivery back.
                string num = stock.SaveDelivery(doc, user.Id, stockGoods, updatePurchase, options);
                var saved = stock.Doc(StockRepository.Delivery, num);
                // Switching to view mode here also makes a repeated Save return at its first
                // check.
                ShowDoc(saved);
                // Free payments to the supplier may be linked to it now; the view then shows them.
                SupplierPay.OfferOnSave(this, stock, settings, user, saved);
                Refresh();
                // The save note is put before the status text that ShowDoc wrote, which holds the
                // author and the payment totals.
                statusText.Text = "Записана доставка № " + num + " (" + doc.SaveNote + ").    " + statusText.Text;
            }
            catch (Exception ex) { statusText.Text = "Не е записана: " + ex.Message; }
        }

        private void Pay()
        {
            // Only a saved, not annulled delivery can be paid.
            if (openedDoc == null || openedDoc.IsAnnulled) return;
            // The view is reloaded only when SupplierPay.Pay returns true.
            if (SupplierPay.Pay(this, stock, device, settings, user, new List<StockDoc> { openedDoc })) Refresh();
        }

        /// <summary>Записаната доставка отново, с плащанията по нея.</summary>
        private void Refresh()
        {
            // Reloaded by number; if it is not found, the current view stays.
            var fresh = stock.Doc(StockRepository.Delivery, openedDoc.DocNo);
            if (fresh != null) ShowDoc(fresh);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Nothing is lost when the document is saved or has no filled lines, so the window
            // closes without asking.
            if (openedDoc != null || Filled.Count == 0) return;
            // No is the default result, so Enter keeps the window open.
            if (MessageBox.Show(this, "Доставката не е записана. Затваряне без запис?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                e.Cancel = true;
        }
    }
}
