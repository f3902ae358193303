/*
 * Lists supplier payments tied to a fixed set of delivery document numbers and lets the user edit
 * one. The constructor builds the grid and buttons, then calls Reload. Reload asks
 * SupplierPaymentRepository over the stock database for those documents and wraps each payment in
 * a Row for display. The edit button and a double-click both go through EditSelected, which passes
 * the chosen payment to SupplierPay.Edit along with the injected stock, device factory, settings
 * and user. A true result sets Changed and reloads the grid, so the caller can tell after closing
 * whether anything was altered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;

namespace Torvetia.Admin
{
    /// <summary>
    /// Платежи, распределённые по выбранным поступлениям.
    /// </summary>
    public sealed class SupplierPaymentsWindow : Window
    {
        private readonly StockRepository _stock;
        /// <summary>
        /// Kept as a factory and only passed on to SupplierPay.Edit; this window never calls it.
        /// </summary>
        private readonly Func<IFiscalDevice> _device;
        private readonly ISettingsRepository _settings;
        private readonly User _user;
        /// <summary>
        /// Copied into a list once, so the title and every Reload use the same numbers even if the
        /// source sequence is lazy.
        /// </summary>
        private readonly List<string> _docNos;

        /// <summary>
        /// Becomes true after the first successful edit and is never reset while the window is
        /// open.
        /// </summary>
        public bool Changed { get; private set; }

        private readonly DataGrid _grid = ControlFactory.CreateDataGrid(false);
        private readonly TextBlock _info = new TextBlock
        {
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        public SupplierPaymentsWindow(StockRepository stock, Func<IFiscalDevice> device, ISettingsRepository settings,
            User user, IEnumerable<string> docNos)
        {
            _stock = stock;
            _device = device;
            _settings = settings;
            _user = user;
            _docNos = docNos.ToList();

            // The numbers are joined by commas; for example, documents "12" and "15" give "Платежи
            // по №12, 15".
            Title = "Платежи по №" + string.Join(", ", _docNos);
            Width = 980;
            Height = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(StringTable.CachedString174());
            FontSize = 14;

            _grid.SelectionMode = DataGridSelectionMode.Single;
            // Columns bind by nameof to Row's computed string properties, so renaming a Row
            // property keeps the binding in step.
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Когда", nameof(Row.Date), 130, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Расчёт", nameof(Row.Source), 160, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Сумма", nameof(Row.Amount), 100, true, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("по каким документам", nameof(Row.Alloc), 200, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Сверх", nameof(Row.Free), 90, true, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Чек или расходный ордер", nameof(Row.Receipt), 150, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Внёс", nameof(Row.Who), 100, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Примечание", nameof(Row.Note), 0, false, true, null));
            _grid.MouseDoubleClick += (s, e) => EditSelected();

            var root = new DockPanel { Margin = new Thickness(12) };
            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(ControlFactory.CreateButton("Изменить", (s, e) => EditSelected(), true));
            buttons.Children.Add(ControlFactory.CreateButton("Закрыть", (s, e) => Close(), false));

            var bottom = new StackPanel();
            bottom.Children.Add(_info);
            bottom.Children.Add(buttons);
            // The bottom panel is docked and added before the grid, so the grid, as the last child
            // of the DockPanel, fills the remaining space.
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(_grid);

            Content = root;
            Reload();
        }

        private void Reload()
        {
            var repo = new SupplierPaymentRepository(_stock.Database);
            IReadOnlyList<PartnerPayment> list = repo.ForDeliveries(_docNos);
            // A new Row list is built on each reload, so the grid loses its current selection.
            _grid.ItemsSource = list.Select(p => new Row { Payment = p }).ToList();
            // The role check relies on enum order: Supervisor and any higher role get one hint
            // appended, and lower roles get the other.
            _info.Text = list.Count == 0
                ? "По выбранным поступлениям платежей нет."
                : "Двойной щелчок — изменить платёж." + (_user.Role >= UserRole.Supervisor ? StringTable.CachedString19() : "  От имени администратора.");
        }

        private void EditSelected()
        {
            // The pattern match covers both an empty selection and a selected item that is not a
            // Row.
            if (!(_grid.SelectedItem is Row row))
            {
                _info.Text = "Выделите строку.";
                return;
            }

            // Only a true result marks the window as changed and refreshes it; a false result
            // leaves the grid as it is.
            if (SupplierPay.Edit(this, _stock, _device, _settings, _user, row.Payment))
            {
                Changed = true;
                Reload();
            }
        }

        /// <summary>
        /// Acts as a display adapter: each property is recomputed from Payment on every read, with
        /// nothing cached.
        /// </summary>
        public sealed class Row
        {
            public PartnerPayment Payment;
            public string Date => Payment.Local.ToString(StringTable.CachedString7());
            public string Source => PartnerPayment.SourceName(Payment.Method);
            public string Amount => Fmt.Money(Payment.PaidCents);
            public string Alloc => Payment.Allocations;
            /// <summary>
            /// A zero or negative FreeCents shows a dash instead of an amount.
            /// </summary>
            public string Free => Payment.FreeCents > 0 ? Fmt.Money(Payment.FreeCents) : "—";
            /// <summary>
            /// The dash replaces only the date part: ReceiptNo "17" with no date shows as "17—".
            /// </summary>
            public string Receipt => Payment.ReceiptNo + (Payment.ReceiptDate.HasValue ? " от " + Payment.ReceiptDate.Value.ToString(StringTable.CachedString11()) : "—");
            public string Who => Payment.UserName ?? "—";
            /// <summary>
            /// With ReplacesId 5, the note is prefixed by "↩ заменяет №5. "; without it, a dash
            /// comes before the note.
            /// </summary>
            public string Note => (Payment.ReplacesId.HasValue ? "↩ заменяет №" + Payment.ReplacesId.Value + ". " : "—") + Payment.Note;
        }
    }
}
