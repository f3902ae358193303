/*
 * Administrative panel that lists issued invoices in a date range, filtered by search text, and
 * runs per-invoice actions from a toolbar. Reload is the single refresh path. It queries the
 * repository, wraps each invoice in an InvoiceRow for the grid and rebuilds the status line from
 * totals and numbering data. Actions take the selected invoice through Current, which is the
 * listed object, or Full, which refetches it from the repository. Actions that change data call
 * Reload first and then prepend their own message, because Reload overwrites the status text.
 * Fiscal buttons appear only when a device factory is supplied and the settings allow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Printing;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;

namespace Torvetia.Admin
{
    /// <summary>
    /// Раздел „Фактури“: издадени фактури — №, дата, получател, ЕИК, нето, ДДС, общо, плащане, фискален бон,
    /// платена, статус и потребител.
    /// Действия: нова фактура, печат, PDF, имейл, корекция на основанието, анулиране и плащане по банков път;
    /// с фискално устройство — и печат като бон. Двоен клик печата фактурата.
    /// </summary>
    public sealed class InvoicePanel : UserControl
    {
        private readonly Db _db;
        private readonly AdminRepository _admin;
        private readonly ISettingsRepository _settings;
        private readonly Torvetia.Core.Models.User _user;
        private readonly InvoiceRepository _repo;
        /// <summary>
        /// A factory rather than a device, and it may be null. It is invoked only when a fiscal
        /// action runs, through Dev.
        /// </summary>
        private readonly Func<IFiscalDevice> _device;

        private readonly SmartDateBox _from;
        private readonly SmartDateBox _to;
        private readonly TextBox _search;
        private readonly DataGrid _grid;
        private readonly TextBlock _status;

        /// <param name="device">Фискалното устройство (по избор).</param>
        public InvoicePanel(Db db, AdminRepository admin, ISettingsRepository settings, Torvetia.Core.Models.User user,
            Func<IFiscalDevice> device = null)
        {
            _db = db; _admin = admin; _settings = settings; _user = user;
            // The invoice repository is built over the same Db instance that is passed on to the
            // issue window.
            _repo = new InvoiceRepository(db);
            _device = device;

            // The default range runs from one month ago to today. AllowEmpty is false on both
            // boxes, and Reload still falls back to these defaults if a date comes back null.
            _from = new SmartDateBox { SelectedDate = DateTime.Today.AddMonths(-1), Width = 130, AllowEmpty = false };
            _to = new SmartDateBox { SelectedDate = DateTime.Today, Width = 130, AllowEmpty = false };
            _search = new TextBox { Width = 220, Padding = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };
            _grid = ControlFactory.CreateDataGrid(false);
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

            var root = new DockPanel { Margin = new Thickness(8) };

            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            toolbar.Children.Add(ControlFactory.CreateButton("+ Нова фактура", (s, e) => New(), true));
            toolbar.Children.Add(ControlFactory.CreateButton("🖨 Печат", (s, e) => Print(), false));
            // Without a device factory, or when the settings disallow it, the two receipt buttons
            // are never created, not merely disabled.
            if (device != null && InvoiceActions.IsOnDeviceAllowed(settings))
            {
                toolbar.Children.Add(ControlFactory.CreateButton("🧾 Като бон", (s, e) => Fiscalize(), false));
                toolbar.Children.Add(ControlFactory.CreateButton("🖨 Печат на бон", (s, e) => PrintFiscalDocument(), false));
            }
            toolbar.Children.Add(ControlFactory.CreateButton("💾 PDF", (s, e) => SavePdf(), false));
            toolbar.Children.Add(ControlFactory.CreateButton("✉ Имейл", (s, e) => SendByEmail(), false));
            toolbar.Children.Add(ControlFactory.CreateButton("✏ Корекция основание", (s, e) => EditDescription(), false));
            toolbar.Children.Add(ControlFactory.CreateButton("✗ Анулирай", (s, e) => Annul(), false));
            toolbar.Children.Add(ControlFactory.CreateButton("✓ Платена по банков път", (s, e) => MarkPaidBank(), false));
            toolbar.Children.Add(ControlFactory.CreateTextBlock("  От:"));
            toolbar.Children.Add(_from);
            toolbar.Children.Add(ControlFactory.CreateTextBlock("  До:"));
            toolbar.Children.Add(_to);
            toolbar.Children.Add(ControlFactory.CreateTextBlock("  Търсене:"));
            toolbar.Children.Add(_search);
            toolbar.Children.Add(ControlFactory.CreateButton("Търси", (s, e) => Reload(), false));
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);

            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(_status);

            // Each column binds by nameof to an InvoiceRow property, so renaming a row property
            // keeps its binding in step.
            _grid.Columns.Add(ControlFactory.CreateTextColumn("№", nameof(InvoiceRow.DocNo), 110, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Дата", nameof(InvoiceRow.DocDate), 95, false, true, "dd.MM.yyyy HH:mm"));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Получател", nameof(InvoiceRow.RecipientName), 0, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("ЕИК/БУЛСТАТ", nameof(InvoiceRow.RecipientEik), 100, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Нето", nameof(InvoiceRow.NetText), 95, true, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("ДДС", nameof(InvoiceRow.VatText), 85, true, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Общо", nameof(InvoiceRow.TotalText), 95, true, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Плащане", nameof(InvoiceRow.PayMethodText), 120, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Фискален бон", nameof(InvoiceRow.ReceiptsSummary), 90, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Платена", nameof(InvoiceRow.PaidText), 80, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Статус", nameof(InvoiceRow.StatusText), 90, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn("Потребител", nameof(InvoiceRow.UserName), 110, false, true, null));
            // A double-click anywhere in the grid prints the selected row. With no selection,
            // Print only asks for one in the status line.
            _grid.MouseDoubleClick += (s, e) => Print();
            root.Children.Add(_grid);

            Content = root;

            // Changing either date or pressing Enter in the search box reloads. Loaded triggers
            // the first load once the panel is shown.
            _from.SelectedDateChanged += delegate { Reload(); };
            _to.SelectedDateChanged += delegate { Reload(); };
            _search.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) Reload(); };
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            try
            {
                // The search text is passed unchanged to the repository, and an empty box is
                // passed as an empty string.
                var list = _repo.List(_from.SelectedDate ?? DateTime.Today.AddMonths(-1),
                    _to.SelectedDate ?? DateTime.Today, _search.Text);
                // Replacing ItemsSource with new row objects clears the current selection after
                // every reload.
                _grid.ItemsSource = list.Select(f => new InvoiceRow(f)).ToList();
                // Annulled invoices are counted but left out of the value. For example, 10 listed
                // with 2 annulled gives "10 invoices, 8 valid", the sum of those 8 totals, and
                // "annulled: 2".
                var effective = list.Where(f => !f.Annulled).ToList();
                // NextNo and NosLeft are also repository calls. If any call in the try throws, the
                // whole status line is replaced by the error and the grid may still hold the
                // previous list.
                _status.Text = list.Count + " фактури, от тях действителни " + effective.Count + " на стойност " + Fmt.Money(effective.Sum(f => f.TotalCents))
                    + (list.Count > effective.Count ? ", анулирани: " + (list.Count - effective.Count) : "")
                    + "    •    Следващ №: " + _repo.NextNo() + "    •    Остават в партидата: " + AdminWindow.InvoiceNumbersLeftText(_repo.NosLeft()) + ".";
            }
            catch (Exception ex) { _status.Text = "Грешка: " + ex.Message; }
        }

        /// <summary>
        /// Returns the invoice as it was loaded into the grid, which may be stale; it is null when
        /// nothing is selected.
        /// </summary>
        private IssuedInvoice Current => (_grid.SelectedItem as InvoiceRow)?.Invoice;

        /// <summary>Нова фактура (диалогът я издава; панелът се презарежда).</summary>
        private void New()
        {
            // The panel's device factory is handed to the issue window. Reload runs whether or not
            // an invoice was issued, and Issued is non-null only when one was.
            var wnd = new IssueInvoiceWindow(_db, _admin, _settings, _user, null) { Owner = Window.GetWindow(this), Device = _device };
            wnd.ShowDialog();
            Reload();
            if (wnd.Issued != null)
                _status.Text = "Издадена фактура " + wnd.Issued.DocNo + " на стойност " + Fmt.Money(wnd.Issued.TotalCents) + ".  " + _status.Text;
        }

        private Torvetia.Fiscal.IFiscalDevice Dev()
        {
            // Returns null both when no factory was given and when the factory throws, so callers
            // get null instead of an exception.
            try { return _device?.Invoke(); } catch (Exception) { return null; }
        }

        /// <summary>Пълната (презаредена) фактура на избрания ред; null ако няма избор.</summary>
        private IssuedInvoice Full()
        {
            var f = Current;
            if (f == null) { _status.Text = "Избери фактура."; return null; }
            // If the refetch finds nothing, the listed copy is used so the action can still
            // proceed.
            return _repo.Get(f.Id) ?? f;
        }

        private void Fiscalize()
        {
            var inv = Full(); if (inv == null) return;
            // A null result means the slip was printed; any other value is the error text shown to
            // the user.
            var error = InvoiceActions.PrintInvoiceSlip(Dev(), _repo, inv, _user.Id, true);
            _status.Text = error == null ? "Фактура " + inv.DocNo + " фискализирана с фискален бон." : "Не е фискализирана: " + error;
        }

        private void Print()
        {
            var inv = Current;
            if (inv == null) { _status.Text = "Избери фактура."; return; }
            // Prints the refreshed invoice when the repository returns it and otherwise the listed
            // copy, with the panel's window as owner.
            InvoicePrinter.PrintInvoice(_repo.Get(inv.Id) ?? inv, Window.GetWindow(this));
        }

        private void PrintFiscalDocument()
        {
            var inv = Full(); if (inv == null) return;
            InvoiceActions.ShowFiscalDocumentByNumber(Window.GetWindow(this), Dev(), _repo, inv);
        }

        private void Annul()
        {
            var inv = Current;
            if (inv == null) { _status.Text = "Избери фактура."; return; }
            // The annulled flag is read from the listed copy, so an invoice annulled elsewhere
            // after the last reload still reaches the dialog.
            if (inv.Annulled) { _status.Text = "Фактура " + inv.DocNo + " е вече анулирана: " + inv.AnnulReason; return; }

            // TryAnnul shows its own error boxes, so only success needs handling here: reload,
            // then prepend the confirmation.
            if (InvoiceAnnulment.TryAnnul(Window.GetWindow(this), _repo, _user, inv))
            {
                Reload();
                _status.Text = "Фактура " + inv.DocNo + " е анулирана.  " + _status.Text;
            }
        }

        private void SavePdf()
        {
            var inv = Full(); if (inv == null) return;
            InvoiceActions.SaveInvoicePdf(Window.GetWindow(this), inv);
        }

        private void SendByEmail()
        {
            var inv = Full(); if (inv == null) return;
            var txt = InvoiceActions.RunInvoiceEmailFlow(Window.GetWindow(this), _settings, _admin, _user, inv);
            if (txt != null) _status.Text = txt;
        }

        /// <summary>Корекция на основанието на фактурата.</summary>
        private void EditDescription()
        {
            var inv = Full(); if (inv == null) return;
            // Annulled invoices keep their description; the refreshed copy decides this case.
            if (inv.Annulled) { _status.Text = "Фактура " + inv.DocNo + " е анулирана."; return; }
            var dlg = new DescriptionDialog(inv) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The dialog text is saved exactly as entered, including any line breaks, along
                // with the user's id.
                _repo.SetDescription(inv.Id, dlg.Value, _user.Id);
                Reload();
                _status.Text = "Коригирано основание на фактура " + inv.DocNo + ".  " + _status.Text;
            }
            catch (Exception ex) { _status.Text = "Грешка: " + ex.Message; }
        }

        /// <summary>Отбелязва плащане по банков път (с дата и бележка) за всички продажби по фактурата.</summary>
        private void MarkPaidBank()
        {
            var inv = Current;
            if (inv == null) { _status.Text = "Избери фактура."; return; }
            if (inv.Annulled) { _status.Text = "Фактура " + inv.DocNo + " е анулирана."; return; }
            // Annulled and paid states come from the listed copy; the refetch below is used only
            // for the linked sales.
            if (inv.Paid) { _status.Text = "Фактура " + inv.DocNo + " е вече платена."; return; }
            var header = _repo.Get(inv.Id);
            // Payment is recorded per linked sale, so an invoice with no sales has nothing to
            // mark. The user is told to fiscalize it first.
            if (header == null || header.Sales.Count == 0) { _status.Text = "Фактурата не е фискализирана — първо „Фискализирай“."; return; }
            // The dialog receives the invoice total and number, and its Date and Note are applied
            // to every sale.
            var dlg = new BankPaidDialog(inv.TotalCents, inv.DocNo) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Each sale is marked separately. An exception stops the loop at that sale and is
                // shown in the status line, and the loop does not undo earlier calls.
                foreach (var r in header.Sales)
                    _repo.PayByBank(r.SaleId, dlg.Date, dlg.Note, _user.Id);
                Reload();
                _status.Text = "Фактура " + inv.DocNo + " — маркирана банков път.  " + _status.Text;
            }
            catch (Exception ex) { _status.Text = "Грешка: " + ex.Message; }
        }

        /// <summary>Ред във фактурите: стойности + понятен текст за плащане и статус.</summary>
        private sealed class InvoiceRow
        {
            /// <summary>
            /// Wraps one IssuedInvoice and exposes display-ready values for the grid's columns.
            /// Invoice is also how the panel gets back the selected invoice.
            /// </summary>
            public readonly IssuedInvoice Invoice;
            public InvoiceRow(IssuedInvoice f) { Invoice = f; }

            public string DocNo => Invoice.DocNo;
            public DateTime DocDate => Invoice.DocDate;
            public string RecipientName => Invoice.RecipientName;
            public string RecipientEik => Invoice.RecipientEik;
            public string NetText => Fmt.MoneyPlain(Invoice.NetCents);
            public string VatText => Fmt.MoneyPlain(Invoice.VatCents);
            public string TotalText => Fmt.MoneyPlain(Invoice.TotalCents);
            public string PayMethodText => Invoice.PayMethodText;
            /// <summary>
            /// A null receipt summary is shown as an empty cell.
            /// </summary>
            public string ReceiptsSummary => Invoice.ReceiptsSummary ?? "";
            /// <summary>
            /// Paid invoices show "да". An unpaid annulled invoice shows a blank cell, and an
            /// unpaid valid one shows "НЕ" so outstanding invoices stand out.
            /// </summary>
            public string PaidText => Invoice.Paid ? "да" : (Invoice.Annulled ? "" : "НЕ");
            public string StatusText => Invoice.StatusText;
            public string UserName => Invoice.UserName;
        }
    }
}
