using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Printing;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;

namespace Torvetia.Admin
{
    /// <summary>
    /// Нова фактура: получател, артикули с количества, начин на плащане и основание. Записва продажбата (без касов
    /// бон) и издава фактурата по нея, както екранът за продажба; после предлага печат, PDF и имейл.
    /// </summary>
    public sealed class IssueInvoiceWindow : Window
    {
        /// <summary>Фискалното устройство за печат на фактурата като бон (по избор).</summary>
        public Func<IFiscalDevice> Device { get; set; }

        /// <summary>Издадената фактура; null — не е издадена.</summary>
        public IssuedInvoice Issued { get; private set; }

        private readonly Db db;
        private readonly AdminRepository admin;
        private readonly ISettingsRepository settings;
        private readonly User user;
        private Partner recipient;

        private readonly ObservableCollection<Line> lines = new ObservableCollection<Line>();
        private readonly DataGrid grid = ControlFactory.CreateDataGrid(true);
        private readonly TextBlock recipientText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 8, 0) };
        /// <summary>
        /// The selected index is passed to Issue as the payment method, so the order of these
        /// captions is part of that value.
        /// </summary>
        private readonly ComboBox payBox = new ComboBox { Width = 140, ItemsSource = new[] { "В брой", "С карта", "По банка" }, SelectedIndex = 0 };
        private readonly TextBox descriptionBox = new TextBox { Padding = new Thickness(4) };
        private readonly TextBlock totalText = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock errorText = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        /// <summary>Ред на фактурата: артикулът, набраното количество и цената му.</summary>
        private sealed class Line : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private string qtyText;
            public Item Item { get; set; }
            public string Code => Item.Code;
            public string Name => Item.Name;
            public string Price => Fmt.PricePlain(Item.PriceMicro);
            public string QtyText
            {
                get => qtyText;
                // Only Total is announced, so the Sum column refreshes after a quantity edit. Qty
                // and TotalCents are recomputed from the text on every read.
                set { qtyText = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Total))); }
            }
            /// <summary>
            /// Null when the text does not parse, and such a line then contributes 0 cents to the
            /// total.
            /// </summary>
            public decimal? Qty => ControlFactory.TryParseDecimal(qtyText);
            public long TotalCents => Qty is { } q ? Micro.LineCents(q, Item.PriceMicro) : 0;
            public string Total => Fmt.MoneyPlain(TotalCents);
        }

        /// <param name="recipient">Получателят отначало (по избор).</param>
        public IssueInvoiceWindow(Db db, AdminRepository admin, ISettingsRepository settings, User user, Partner recipient)
        {
            this.db = db; this.admin = admin; this.settings = settings; this.user = user; this.recipient = recipient;
            // The number is read once, when the window opens, and the title is not refreshed
            // afterwards.
            Title = "Нова фактура · № " + new InvoiceRepository(db).NextNo();
            Width = 820; Height = 560; MinWidth = 640; MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(Theme.FontFamily); FontSize = 14;
            // FindResource throws when the theme key is missing, so the window then keeps its
            // default background.
            try { Background = (Brush)Application.Current.FindResource(Theme.BgKey); } catch (Exception) { }

            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            top.Children.Add(ControlFactory.CreateTextBlock("Получател"));
            top.Children.Add(recipientText);
            top.Children.Add(ControlFactory.CreateButton("Избери…", (_, _) => PickRecipient(), false));
            top.Children.Add(ControlFactory.CreateButton("+ Артикул (F4)", (_, _) => AddItem(), false));
            top.Children.Add(ControlFactory.CreateTextBlock("   Плащане"));
            top.Children.Add(payBox);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            var desc = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var caption = ControlFactory.CreateTextBlock("Основание");
            DockPanel.SetDock(caption, Dock.Left);
            desc.Children.Add(caption);
            desc.Children.Add(descriptionBox);
            DockPanel.SetDock(desc, Dock.Top);
            root.Children.Add(desc);

            var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var issue = ControlFactory.CreateButton("Издай", (_, _) => Issue(), true);
            var cancel = ControlFactory.CreateButton("Отказ", (_, _) => Close(), false);
            cancel.IsCancel = true;
            buttons.Children.Add(issue);
            buttons.Children.Add(cancel);
            DockPanel.SetDock(buttons, Dock.Right);
            bottom.Children.Add(buttons);
            // The buttons are docked right before the total is added, so the total fills the rest
            // of the row.
            bottom.Children.Add(totalText);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            // Added after the button row, so it docks just above it. The earlier Bottom child sits
            // lower.
            DockPanel.SetDock(errorText, Dock.Bottom);
            root.Children.Add(errorText);

            grid.Columns.Add(ControlFactory.CreateTextColumn("Код", nameof(Line.Code), 90, false, true, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Артикул", nameof(Line.Name), 0, false, true, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Количество", nameof(Line.QtyText), 100, true, false, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Цена", nameof(Line.Price), 100, true, true, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn("Сума", nameof(Line.Total), 100, true, true, null));
            grid.ItemsSource = lines;
            // CellEditEnding fires before the edited value reaches the Line, so the total is
            // recomputed later on the dispatcher.
            grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(UpdateTotal));
            grid.PreviewKeyDown += (_, e) =>
            {
                // Delete is left to the text box while a cell is being edited, so it removes
                // characters and not the row.
                if (e.Key != Key.Delete || grid.IsEditingCell() || !(grid.SelectedItem is Line l)) return;
                lines.Remove(l);
                e.Handled = true;
            };
            // Adding and removing lines updates the total here. Quantity edits update it through
            // CellEditEnding.
            lines.CollectionChanged += (_, _) => UpdateTotal();
            PreviewKeyDown += (_, e) => { if (e.Key == Key.F4) { AddItem(); e.Handled = true; } };
            // Added last so that the grid fills the space the docked panels leave.
            root.Children.Add(grid);
            Content = root;
            ShowRecipient();
            UpdateTotal();
        }

        private void ShowRecipient()
            => recipientText.Text = recipient == null ? "—" : recipient.Name + (string.IsNullOrEmpty(recipient.Eik) ? "" : ", ЕИК " + recipient.Eik);

        private void UpdateTotal() => totalText.Text = "Общо: " + Fmt.Money(lines.Sum(l => l.TotalCents));

        private void PickRecipient()
        {
            var w = new PartnerPickWindow(admin, user, recipient, false) { Owner = this, Title = "Получател на фактурата" };
            if (w.ShowDialog() != true) return;
            // Cleared takes precedence. OK with neither set leaves the current recipient.
            if (w.Cleared) recipient = null;
            else if (w.Selected != null) recipient = w.Selected;
            ShowRecipient();
        }

        private void AddItem()
        {
            var items = new ItemRepository(db);
            var w = new LocatorWindow((text, limit) => items.Search(text, limit), false, null) { Owner = this };
            if (w.ShowDialog() != true || w.Selected == null) return;
            // A locator quantity of zero or less becomes 1.
            var line = new Line { Item = w.Selected, QtyText = Fmt.Qty(w.Qty > 0 ? w.Qty : 1) };
            lines.Add(line);
            grid.SelectedItem = line;
            grid.ScrollIntoView(line);
        }

        private void Issue()
        {
            // Commits a pending cell edit so a quantity still being typed is validated and
            // invoiced.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (recipient == null) { errorText.Text = "Изберете получател."; return; }
            if (lines.Count == 0) { errorText.Text = "Добавете артикули (F4)."; return; }
            // The lifted comparison is false for null, so unparsed quantities are caught along
            // with zero and negatives.
            var bad = lines.FirstOrDefault(l => !(l.Qty > 0));
            if (bad != null) { errorText.Text = "„" + bad.Name + "“: въведете количество."; grid.SelectedItem = bad; return; }
            var sales = new SaleRepository(db);
            var sale = new Sale
            {
                SaleNo = sales.NextSaleNo(), OperatorUserId = user.Id, OpenedUtc = DateTime.UtcNow, Status = SaleStatus.NotIssued,
                TotalCents = lines.Sum(l => l.TotalCents), CurrencyId = 1, PartnerId = recipient.Id,
            };
            // Each line copies the item's code, names, VAT and price as they are now, and
            // TotalCents matches the sum in the Sale header.
            foreach (var l in lines)
                sale.Lines.Add(new SaleLine
                {
                    ItemId = l.Item.Id, ItemCode = l.Item.Code, ItemName = l.Item.Name,
                    FiscalName = string.IsNullOrEmpty(l.Item.PrintName) ? l.Item.Name : l.Item.PrintName,
                    VatLetter = l.Item.VatLetter, VatRatePercent = l.Item.VatRatePercent, UnitPriceMicro = l.Item.PriceMicro,
                    Qty = l.Qty.Value, TotalCents = l.TotalCents,
                });
            var invoices = new InvoiceRepository(db);
            // The sale is inserted first and its result is handed to Issue. On an exception the
            // message is shown, the window stays open and Issued is not assigned.
            try { Issued = invoices.Issue(sales.Insert(sale), payBox.SelectedIndex, descriptionBox.Text.Trim(), user.Id); }
            catch (Exception ex) { errorText.Text = "Фактурата не е издадена: " + ex.Message; return; }
            // Print on the device, PDF and e-mail of the new invoice.
            new InvoiceActionsWindow(Issued, invoices, settings, admin, user, Device, InvoiceActions.IsOnDeviceAllowed(settings), false,
                "Фактурата е издадена.") { Owner = this }.ShowDialog();
            // Reached only after the actions dialog closes. Setting DialogResult requires the
            // window to have been opened with ShowDialog.
            DialogResult = true;
        }
    }
}
