/*
 * Lets an operator storno (reverse) a sale, either against a sale picked from the local receipt
 * list or against an external document read from the fiscal device by receipt number. A selected
 * receipt, a device document or manually added items become LineVm rows in an observable
 * collection bound to the grid. Every row reports refund changes back to the window, which
 * recomputes the refund total, the card/credit share and whether the cash book can cover it.
 * Authorizing widens the receipt search, shows the external-document button and opens the stock
 * choice. Submitting builds a StornoRequest, has StornoService validate it, asks for confirmation,
 * executes it, and then resets or reloads the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Fiscal;
using Torvetia.Services;

namespace Torvetia
{
    /// <summary>
    /// Сторнирование.
    ///
    /// Путь «Внешний документ»: оператор вводит № чека, устройство читает этот
    /// фискальный документ, а его наименования и цены приходят уже подтянутыми.
    /// Дата/время для сличения подтягивается из самого устройства.
    /// </summary>
    public partial class StornoWindow : Window
    {
        /// <summary>
        /// Service used for request validation, credit calculations and the actual execution of the
        /// storno.
        /// </summary>
        private readonly StornoService stornoService;
        /// <summary>
        /// Supplies the receipt list, the lines of a sale, fiscal lookup and the count of earlier
        /// external stornos.
        /// </summary>
        private readonly IStornoRepository stornoRepo;
        private readonly IItemRepository itemRepo;
        private readonly IUserRepository userRepo;
        /// <summary>
        /// Read only for its current cash balance, which decides the "not enough cash" warning.
        /// </summary>
        private readonly ICashBookRepository cashBook;
        /// <summary>
        /// A factory rather than an instance: every use calls it anew, and each caller handles both
        /// an exception and a null result from it.
        /// </summary>
        private readonly Func<IFiscalDevice> fiscalDevice;
        /// <summary>
        /// The logged-in operator; its Id limits the unauthorized receipt list and its Role decides
        /// whether authorization needs a login dialog.
        /// </summary>
        private readonly User currentUser;

        /// <summary>
        /// Bound to the grid as its ItemsSource; rows must be added through AddLine so their change
        /// notifications reach UpdateTotals.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<LineVm> lines = new System.Collections.ObjectModel.ObservableCollection<LineVm>();

        /// <summary>
        /// Set only by AuthorizeButton_Click; nothing in this window sets it back to false.
        /// </summary>
        private bool authorized;
        private bool externalMode;               // false - из продаж, true - внешний документ
        /// <summary>
        /// Once true, StornoType_Checked stops overriding the stock combo when the storno type
        /// changes.
        /// </summary>
        private bool stockChosenByUser;          // оператор сам выбрал склад - авто-выбор выкл
        /// <summary>
        /// UpdateMode reads its DisplayName only when authorized is true, so it must be assigned
        /// before that flag is set.
        /// </summary>
        private User authorizer;                 // подтверждающий, или null
        /// <summary>
        /// Null in external mode and before any selection; SubmitButton_Click refuses sale-mode
        /// submission while it is null.
        /// </summary>
        private StornoReceipt selectedReceipt;   // найденная продажа
        /// <summary>
        /// Предзаполнение строки поиска.
        /// </summary>
        public string InitialSearch
        {
            // Read only in the Loaded handler, so it has to be set before the window is shown to
            // take effect.
            get => initialSearch;
            set => initialSearch = value;
        }
        private string initialSearch;
        /// <summary>
        /// Passed to the login dialog and, when set, makes a PIN (non-password) authorization block
        /// that user's PIN afterwards.
        /// </summary>
        public bool BlockPinAfterExtended
        {
            get => blockPinAfterExtended;
            set => blockPinAfterExtended = value;
        }
        private bool blockPinAfterExtended;
        /// <summary>
        /// Raised while code changes the stock combo, so StockCombo_SelectionChanged does not take
        /// the change for the operator's own choice.
        /// </summary>
        private bool settingStock;             // блокировка авто-выбора на время программной установки

        public StornoWindow(StornoService service, IStornoRepository repo, IItemRepository items,
            IUserRepository users, ICashBookRepository cashBook, Func<IFiscalDevice> fiscal, User op)
        {
            // Must run first: every later step touches controls created by the XAML.
            InitializeComponent();
            stornoService = service;
            stornoRepo = repo;
            itemRepo = items;
            userRepo = users;
            this.cashBook = cashBook;
            fiscalDevice = fiscal;
            currentUser = op;
            linesGrid.ItemsSource = lines;

            // Hours, minutes and seconds are stored as two-digit strings; ExtDateTime parses them
            // back and its setter selects them by the same formatting.
            for (int i = 0; i < 24; i++) hourCombo.Items.Add(i.ToString("00"));
            for (int i = 0; i < 60; i++) { minuteCombo.Items.Add(i.ToString("00")); secondCombo.Items.Add(i.ToString("00")); }

            // Changes made before the window is loaded do not count as an operator choice, because
            // StockCombo_SelectionChanged also checks IsLoaded.
            stockCombo.SelectedIndex = 0;     // default: на склад

            // Starts in unauthorized mode: own receipts since Cutoff, with no external button and
            // no stock panel.
            UpdateMode();
            LoadReceipts(null);
            UpdateTotals();
            // The initial search runs after loading so that a single hit can be selected and its
            // lines shown in a live window.
            Loaded += delegate { searchBox.Focus(); ApplyInitialSearch(); };
        }

        /// <summary>
        /// Fills the search box and runs the same search as the Search button, so fiscal
        /// "FM*number" input works here too.
        /// </summary>
        private void ApplyInitialSearch()
        {
            if (!string.IsNullOrEmpty(InitialSearch))
            {
                searchBox.Text = InitialSearch;
                RunSearch();
            }
        }

        // =================================================================
        // Поиск
        // =================================================================

        /// <summary>Граница списка: от 1-го числа предыдущего месяца. Постоянна.</summary>
        private static DateTime Cutoff
        {
            get
            {
                // Example: on any day in March this yields 1 February; in January, AddMonths(-1)
                // rolls back to 1 December of the previous year.
                DateTime n = DateTime.Today;
                return new DateTime(n.Year, n.Month, 1).AddMonths(-1);
            }
        }

        /// <summary>
        /// Rebuilds mode-dependent texts and visibility; the external-document button also needs
        /// the licence gate to be unfrozen.
        /// </summary>
        private void UpdateMode()
        {
            modeText.Text = authorized
                ? StringTable.StringAt687() + authorizer.DisplayName + StringTable.StringAt688()
                : StringTable.StringAt684() + currentUser.DisplayName + StringTable.StringAt685() + Cutoff.ToString("dd.MM.yyyy") + StringTable.StringAt686();
            authorizeButton.Visibility = authorized ? Visibility.Collapsed : Visibility.Visible;
            externalReceiptButton.Visibility = authorized && !Torvetia.Core.Services.Licensing.LicenseGate.IsFrozen ? Visibility.Visible : Visibility.Collapsed;
            stockPanel.Visibility = authorized ? Visibility.Visible : Visibility.Collapsed;
            hintText.Text = authorized
                ? StringTable.StringAt691()
                : StringTable.StringAt689() + Cutoff.ToString("dd.MM.yyyy") + StringTable.StringAt690();
            UpdateStockHint();
        }

        private void LoadReceipts(string filter)
        {
            // Authorized: any operator's receipts from the last five years, up to 500; otherwise
            // only the current user's receipts since Cutoff, up to 300.
            IReadOnlyList<StornoReceipt> found = authorized
                ? stornoRepo.Receipts(DateTime.Today.AddYears(-5), null, filter, 500)
                : stornoRepo.Receipts(Cutoff, currentUser.Id, filter, 300);
            // Each receipt is wrapped in a ReceiptRow so the list binds to formatted display
            // properties.
            receiptList.ItemsSource = found.Select(r => new ReceiptRow(r)).ToList();
            // A single hit is selected at once, which fires ReceiptList_SelectionChanged and loads
            // its lines.
            if (found.Count == 1) receiptList.SelectedIndex = 0;
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { RunSearch(); e.Handled = true; }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e) => RunSearch();

        /// <summary>
        /// Input containing '*' is tried as a fiscal lookup first; anything else, or a fiscal
        /// string whose second part is not a whole number, falls through to a plain text filter.
        /// </summary>
        private void RunSearch()
        {
            string q = searchBox.Text.Trim();
            // fiscal search: "FM*receiptNo" or "FM*receiptNo*date"
            if (q.Contains("*"))
            {
                // Example: "X*42" gives the fiscal memory "X" and receipt 42 with no date;
                // "X*42*d" adds d as a date only if it parses in the invariant culture, otherwise
                // the date is left null.
                string[] parts = q.Split('*');
                if (parts.Length >= 2 && long.TryParse(parts[1].Trim(), out long receiptNo))
                {
                    DateTime? date = parts.Length >= 3 && DateTime.TryParse(parts[2].Trim(),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime d2) ? d2 : (DateTime?)null;
                    StornoReceipt sr = stornoRepo.FindByFiscal(parts[0].Trim(), receiptNo, date);
                    // Unauthorized users may only storno a receipt that they sold themselves, that
                    // is closed, and whose local close time is not before Cutoff.
                    if (sr == null)
                        ShowMessage("ПРОДАЖИ НЕ НАЙДЕНЫ: № фискальной памяти " + parts[0].Trim()
                          + " № чека " + receiptNo + " - такого чека нет ни в одной базе." + (authorized ? " Возможно, касса работала без подключения к ИС." : ""));
                    else if (!authorized && (sr.OperatorUserId != currentUser.Id || !sr.ClosedUtc.HasValue || sr.ClosedUtc.Value.ToLocalTime() < Cutoff))
                        ShowMessage("Чек № " + sr.ReceiptNo + " уже вне Вашего текущего периода "
                          + Cutoff.ToString("dd.MM.yyyy") + " либо Вы не были его продавцом.");
                    else
                    {
                        // Leaves external mode so the found sale is handled as a sale from the
                        // list.
                        SetExternalMode(false);
                        receiptList.ItemsSource = new[] { new ReceiptRow(sr) }.ToList();
                        receiptList.SelectedIndex = 0;
                        // The search box is cleared only on success, so a rejected fiscal query
                        // stays visible for correction.
                        searchBox.Clear();
                    }
                    // Returns after any fiscal lookup, found or not, so the text filter never runs
                    // on that input.
                    return;
                }
            }
            SetExternalMode(false);
            // Empty input means no filter, i.e. the full list for the current mode.
            LoadReceipts(q.Length == 0 ? null : q);
        }

        private void ReceiptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Replacing or clearing the list can leave no selection; in that case the current
            // lines are kept as they are.
            if (!(receiptList.SelectedItem is ReceiptRow r)) return;
            if (externalMode) SetExternalMode(false);
            selectedReceipt = r.R;
            lines.Clear();
            // Every sale line starts with a return quantity of 1 (see LineVm.FromOriginal).
            foreach (StornoLine line in stornoRepo.Lines(selectedReceipt.SaleId)) AddLine(LineVm.FromOriginal(line));
            receiptInfoText.Text = "Чек № " + (selectedReceipt.ReceiptNo.HasValue ? selectedReceipt.ReceiptNo.ToString() : "-")
                     + (selectedReceipt.DeviceTime.HasValue ? "   устр.: " + selectedReceipt.DeviceTime.Value.ToString("dd.MM.yyyy HH:mm") : "")
                     + "   ФП: " + (selectedReceipt.FiscalMemoryNo ?? "-") + "   УНП: " + (selectedReceipt.Unp ?? "-")
                     + "   Сумма " + Fmt.Money(selectedReceipt.TotalCents)
                     + (selectedReceipt.StornoedCents != 0 ? "   банк/прежние сторно " + Fmt.Money(-selectedReceipt.StornoedCents) : "")
                     + "   Продавец: " + selectedReceipt.OperatorName;
            // Status flags from the receipt are appended after the base info so they stay visible
            // at the end of the line.
            if (selectedReceipt.FullyStornoed) receiptInfoText.Text += "   ПОЛНОСТЬЮ СТОРНИРОВАН";
            if (selectedReceipt.HasAttempts) receiptInfoText.Text += "   ПРЕДУПРЕЖДЕНИЕ: " + selectedReceipt.AttemptsWarning;
            // The refund total, credit share and cash check depend on the newly loaded lines.
            UpdateTotals();
        }

        // =================================================================
        // Переключение режима «Из продаж» / «Внешний документ»
        // =================================================================

        private void ExternalReceiptButton_Click(object sender, RoutedEventArgs e) => SetExternalMode(true);

        /// <summary>
        /// Turning the mode off only hides the panel; lines and selection stay, because callers go
        /// on to load a receipt themselves.
        /// </summary>
        private void SetExternalMode(bool on)
        {
            externalMode = on;
            externalPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) return;
            // The receipt is dropped before the list selection is cleared; the resulting
            // SelectionChanged finds no item and returns early.
            selectedReceipt = null;
            receiptList.SelectedItem = null;
            lines.Clear();
            receiptInfoText.Text = "Режим внешнего документа: укажите № чека и нажмите «Прочитать» - устройство подтянет его из памяти устройства.";
            // Prefills the fiscal memory number from the device only if the box is empty, so a
            // value typed by the operator is never overwritten.
            if (fiscalMemoryBox.Text.Trim().Length == 0)
            {
                try
                {
                    IFiscalDevice dev = fiscalDevice();
                    if (dev != null) fiscalMemoryBox.Text = dev.GetInfo().FiscalMemoryNumber;
                }
                catch (Exception) { /* устройство недоступно - оператор введёт № ФП сам */ }
            }
            UpdateTotals();
            externalReceiptNoBox.Focus();
        }

        // =================================================================
        // Внешний документ
        // =================================================================

        private void ManualBarcodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { AddManualButton_Click(sender, null); e.Handled = true; }
        }

        /// <summary>
        /// Combines the date picker with the three time combos; null unless a date and all three
        /// parts are selected.
        /// </summary>
        private DateTime? ExtDateTime
        {
            get
            {
                if (!externalDateBox.SelectedDate.HasValue || hourCombo.SelectedItem == null || minuteCombo.SelectedItem == null || secondCombo.SelectedItem == null) return null;
                return externalDateBox.SelectedDate.Value.Date
                    .AddHours(int.Parse((string)hourCombo.SelectedItem))
                    .AddMinutes(int.Parse((string)minuteCombo.SelectedItem))
                    .AddSeconds(int.Parse((string)secondCombo.SelectedItem));
            }
            set
            {
                // Null clears the picker and sets all three combos to no selection.
                if (!value.HasValue) { externalDateBox.SelectedDate = null; hourCombo.SelectedIndex = minuteCombo.SelectedIndex = secondCombo.SelectedIndex = -1; return; }
                DateTime dt = value.Value;
                externalDateBox.SelectedDate = dt.Date;
                // Example: 09:05:07 selects "09", "05" and "07", which match the strings filled in
                // the constructor.
                hourCombo.SelectedItem = dt.Hour.ToString("00");
                minuteCombo.SelectedItem = dt.Minute.ToString("00");
                secondCombo.SelectedItem = dt.Second.ToString("00");
            }
        }

        /// <summary>
        /// Reads receipt number recNo from the device, fills the document fields and replaces the
        /// lines with the device's sale lines.
        /// </summary>
        private void LoadExternalButton_Click(object sender, RoutedEventArgs e)
        {
            // Zero, negative or non-numeric input is rejected before the device is touched.
            if (!long.TryParse(externalReceiptNoBox.Text.Trim(), out long recNo) || recNo <= 0)
            {
                ShowMessage("Введите номер чека цифрами.");
                return;
            }

            IFiscalDevice dev;
            KlenDocument doc;
            // Factory failures and an unconfigured device (null) are reported separately.
            try { dev = fiscalDevice(); }
            catch (Exception ex) { ShowMessage("Драйвер: " + ex.Message); return; }
            if (dev == null) { ShowMessage("Фискальное устройство не настроено."); return; }
            try
            {
                // The wait cursor is always reset in finally, even when reading throws.
                Cursor = Cursors.Wait;
                doc = dev.ReadKlenDocument(recNo);
            }
            catch (Exception ex) { ShowMessage("Устройство: " + ex.Message); return; }
            finally { Cursor = null; }

            // Only a cash receipt can be stornoed; any other document type stops here and leaves
            // the form unchanged.
            if (doc.DocType != KlenDocument.Receipt) { ShowMessage("Чек № " + recNo + " на устройстве - " + doc.DocType + ". Сторонить можно только кассовый чек."); return; }

            // Date/time, fiscal memory number and UNP come from the document; empty values from
            // the device leave the boxes as they were.
            ExtDateTime = doc.Time;
            if (!string.IsNullOrEmpty(doc.FiscalMemoryNo)) fiscalMemoryBox.Text = doc.FiscalMemoryNo;
            if (!string.IsNullOrEmpty(doc.Unp)) unpBox.Text = doc.Unp;

            lines.Clear();
            // Device prices are in cents and are converted to micro units; these rows have no link
            // to a stored sale line.
            foreach (KlenSaleLine l in doc.Lines)
                AddLine(LineVm.ExternalByName(l.Name, l.VatLetter, l.Qty, Micro.FromCents(l.UnitPriceCents)));

            // Runs before the empty check so the totals also reflect an emptied line list.
            UpdateTotals();

            // With no lines the info text is not updated, so it still shows the external-mode
            // prompt.
            if (doc.Lines.Count == 0)
            {
                ShowMessage("Позиций в чеке не осталось уже сторонированных - сторнировать нечего (документ поврежден).");
                return;
            }
            receiptInfoText.Text = "Чек № " + doc.ReceiptNo + "   устр.: " + doc.Time.ToString("dd.MM.yyyy HH:mm")
                     + (string.IsNullOrEmpty(doc.Unp) ? "" : "    УНП: " + doc.Unp)
                     + "   Прочитано с устройства: " + doc.Lines.Count
                     + (doc.Lines.Count == 1 ? " поз. - приведена к документу" : " поз. - приведены к документу")
                     + ".";
        }

        /// <summary>
        /// Adds a line for an item found by code, or else by the first barcode match, with an
        /// optional manual price.
        /// </summary>
        private void AddManualButton_Click(object sender, RoutedEventArgs e)
        {
            string q = manualBarcodeBox.Text.Trim();
            if (q.Length == 0) return;
            Item item = itemRepo.FindByCode(q) ?? itemRepo.FindByBarcode(q).FirstOrDefault();
            if (item == null) { ShowMessage("«" + q + "» - такой номенклатуры нет."); return; }
            // Quantity must parse and be positive; the same parser serves grid edits and the price
            // box.
            if (!TryParseQty(manualQtyBox.Text, out decimal qty) || qty <= 0) { ShowMessage("Укажите количество."); return; }
            long priceMicro = item.PriceMicro;
            // A non-empty price box overrides the item price; its value is in euros and is
            // converted to micro units.
            if (manualPriceBox.Text.Trim().Length > 0)
            {
                if (!TryParseQty(manualPriceBox.Text, out decimal over) || over <= 0) { ShowMessage("Укажите цену."); return; }
                priceMicro = Micro.FromEuro(over);
            }
            // Both a zero catalogue price and no override end here, so every manual line has a
            // positive price.
            if (priceMicro <= 0) { ShowMessage("«" + item.Name + "» нет цены - укажите её вручную."); return; }
            AddLine(LineVm.Manual(item, qty, priceMicro));
            manualBarcodeBox.Clear();
            // Fields are reset for the next scan, with the quantity back to its default of 1.
            manualQtyBox.Text = "1";
            manualPriceBox.Clear();
            UpdateTotals();
            manualBarcodeBox.Focus();
        }

        // =================================================================
        // Подтверждающий
        // =================================================================

        private void AuthorizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Supervisors and higher roles authorize themselves without a dialog, so no PIN
            // blocking applies to them.
            if (currentUser.Role >= UserRole.Supervisor) { authorizer = currentUser; authorized = true; UpdateMode(); LoadReceipts(null); return; }

            AdminLoginWindow w = new AdminLoginWindow(userRepo, BlockPinAfterExtended) { Owner = this };
            if (w.ShowDialog() != true) return;
            authorizer = w.User;
            // PIN blocking applies only when the option is on and the login did not use a
            // password.
            bool pinBlocked = BlockPinAfterExtended && !w.ByPassword;
            if (pinBlocked) userRepo.BlockPin(authorizer.Id);
            authorized = true;
            UpdateMode();
            // Reloads with the wider authorized range; the current selection may disappear from
            // the new list.
            LoadReceipts(null);
            MessageBox.Show(this, "Сторнирование подтвердил: " + authorizer.DisplayName + "."
                                  + (!pinBlocked ? "" : " ВНИМАНИЕ: 2-й расширенный размер вышел - этот вход заблокировал запрос от " + authorizer.DisplayName + "."),
                "Адрес подтверждён", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // =================================================================
        // Количество
        // =================================================================

        private void ReturnAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Sale lines get their remaining quantity (floored at 0); manual and external lines
            // report their own quantity as MaxQty, so they do not change.
            foreach (LineVm v in lines) v.SetQty(v.MaxQty);
            UpdateTotals();
        }

        private void ReturnNoneButton_Click(object sender, RoutedEventArgs e)
        {
            // Zero-quantity rows are skipped when the request is built, so this effectively
            // empties the storno.
            foreach (LineVm v in lines) v.SetQty(0);
            UpdateTotals();
        }

        private void LinesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value reaches the binding; deferring to
            // Background priority lets the LineVm update first.
            Dispatcher.BeginInvoke(new Action(UpdateTotals), System.Windows.Threading.DispatcherPriority.Background);
        }

        // =================================================================
        // Итог и тип сторнирования
        // =================================================================

        private long RefundTotal => lines.Sum(v => v.RefundCents);

        /// <summary>
        /// Subscribing here is what lets grid edits and SetQty calls refresh the totals.
        /// </summary>
        private void AddLine(LineVm line)
        {
            line.PropertyChanged += Line_PropertyChanged;
            lines.Add(line);
        }

        private void Line_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Both ReturnQtyText and SetQty raise RefundText, so this single check catches every
            // quantity change.
            if (e.PropertyName == nameof(LineVm.RefundText)) UpdateTotals();
        }

        /// <summary>
        /// Recomputes the refund total, the credit part, the cash-book comparison and whether
        /// Submit is enabled.
        /// </summary>
        private void UpdateTotals()
        {
            long total = RefundTotal;
            long credit = 0;
            // A credit part only exists for a sale from the list with a positive total and a
            // credit callback in the service.
            if (!externalMode && selectedReceipt != null && total > 0 && stornoService != null && stornoService.CreditOutstanding != null)
            {
                // Clamped to 0..total: with a total of 5000 and 8000 outstanding, credit is 5000;
                // a negative outstanding gives 0. Any failure leaves credit at 0.
                try { credit = Math.Max(0L, Math.Min(total, stornoService.CreditOutstanding(selectedReceipt.SaleId))); }
                catch (Exception) { }
            }
            totalText.Text = credit > 0
                ? "К возврату " + Fmt.Money(total - credit) + " ; кассой (до выдачи покупатель) " + Fmt.Money(credit)
                : "К возврату " + Fmt.Money(total);
            long cash = 0;
            // If the balance cannot be read, cash stays 0, so a refund with any cash part is then
            // flagged as not enough.
            try { cash = cashBook.BalanceCents(); }
            catch (Exception) { }
            // Only the refund type checks cash, and only the cash part counts: total 3000, credit
            // 1000, cash 1500 gives 2000 > 1500, so the warning is shown.
            bool notEnough = refundRadio.IsChecked == true && total - credit > cash;
            if (operatorErrorRadio.IsChecked == true)
                balanceText.Text = "По карте / банком: к выплате наличными нет. При отмене услуги (невдача) - код оператора обязателен.";
            else
                balanceText.Text = "В кассе: " + Fmt.Money(cash) + (notEnough ? " - НЕДОСТАТОЧНО для возврата наличными! На са ВНЕ А-138 - АВТО-ВЫПЛАТЫ сторнируемой суммы А-201." : "");
            balanceText.Foreground = FindResource(notEnough ? "DanB-14" : "MutedB-14") as System.Windows.Media.Brush;
            // A zero total, e.g. all quantities 0 or every row in error, disables submission.
            submitButton.IsEnabled = total > 0;
        }

        /// <summary>
        /// Follows the storno type with a matching stock target unless the operator has already
        /// picked one.
        /// </summary>
        private void StornoType_Checked(object sender, RoutedEventArgs e)
        {
            if (authorized && !stockChosenByUser)
            {
                settingStock = true;
                // Tax-base reduction maps to index 2 (no stock movement), every other type to
                // index 0 (back to stock).
                stockCombo.SelectedIndex = taxBaseRadio.IsChecked == true ? 2 : 0;
                settingStock = false;
            }
            UpdateStockHint();
            UpdateTotals();
        }

        private void StockCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only changes made after loading and outside settingStock count as the operator's
            // choice.
            if (!settingStock && IsLoaded) stockChosenByUser = true;
            UpdateStockHint();
        }

        /// <summary>
        /// Куда уйдёт возвращённый товар.
        /// </summary>
        private Torvetia.Core.Models.StornoStock Stock
        {
            get
            {
                // Without authorization the stock combo is hidden and ignored: tax-base reduction
                // means no stock movement, everything else goes back to stock.
                if (!authorized) return taxBaseRadio != null && taxBaseRadio.IsChecked == true ? Torvetia.Core.Models.StornoStock.None
                                                                     : Torvetia.Core.Models.StornoStock.BackToStock;
                // Index 1 writes off, index 2 means no movement, and any other index, including no
                // selection, means back to stock.
                if (stockCombo.SelectedIndex == 1) return Torvetia.Core.Models.StornoStock.WriteOff;
                if (stockCombo.SelectedIndex == 2) return Torvetia.Core.Models.StornoStock.None;
                return Torvetia.Core.Models.StornoStock.BackToStock;
            }
        }

        private void UpdateStockHint()
        {
            // Returns quietly while the hint control is not available.
            if (stockHintText == null) return;
            stockHintText.Text = (Stock == Torvetia.Core.Models.StornoStock.None ? "Учёт: без хранения - выплата компенсационных сумм (наличными) А-138: возврат покупателем - код старшего."
                     : Stock == Torvetia.Core.Models.StornoStock.WriteOff ? "Учёт: возврат на склад без целостности - код старшего "
                     : "Учёт: исправление чека - на склад.") + StringTable.StringAt742();
        }

        // =================================================================
        // Составление сторнирования
        // =================================================================

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // Pushes a pending cell edit into its LineVm so the quantities read below are current.
            linesGrid.CommitEdit(DataGridEditingUnit.Row, true);

            StornoType type;
            // The radios are checked in a fixed order; with none checked, nothing is submitted.
            if (operatorErrorRadio.IsChecked == true) type = StornoType.OperatorError;
            else if (refundRadio.IsChecked == true) type = StornoType.Refund;
            else if (taxBaseRadio.IsChecked == true) type = StornoType.TaxBaseReduction;
            else { ShowMessage("Выберите тип сторнирования."); return; }

            // The first row with an error blocks submission and its message is shown.
            LineVm bad = lines.FirstOrDefault(v => v.Error != null);
            if (bad != null) { ShowMessage(bad.Error); return; }

            // AuthorizedByUserId stays null when no one has authorized.
            StornoRequest req = new StornoRequest
            {
                Type = type,
                Stock = Stock,
                Reason = reasonBox.Text,
                AuthorizedByUserId = authorizer?.Id
            };

            if (externalMode)
            {
                // The number and date are checked again here, because the boxes may have been
                // edited since the document was read.
                if (!long.TryParse(externalReceiptNoBox.Text.Trim(), out long no) || no <= 0) { ShowMessage("Введите номер чека цифрами."); return; }
                DateTime? dt = ExtDateTime;
                if (!dt.HasValue) { ShowMessage("Укажите дату и время чека."); return; }
                req.OrigReceiptNo = no;
                req.OrigDeviceTime = dt.Value;
                req.OrigFiscalMemoryNo = fiscalMemoryBox.Text.Trim();
                // An empty UNP is sent as null; otherwise it is upper-cased in the invariant
                // culture.
                req.OrigUnp = unpBox.Text.Trim().Length > 0 ? unpBox.Text.Trim().ToUpperInvariant() : null;
            }
            else
            {
                if (selectedReceipt == null) { ShowMessage("Выберите продажу из списка."); return; }
                req.Original = selectedReceipt;
                req.OrigReceiptNo = selectedReceipt.ReceiptNo;
                req.OrigDocNo = selectedReceipt.GlobalDocNo;
                // Falls back to the local close time when the receipt has no device time.
                req.OrigDeviceTime = selectedReceipt.DeviceTime ?? selectedReceipt.ClosedUtc?.ToLocalTime();
                req.OrigFiscalMemoryNo = selectedReceipt.FiscalMemoryNo;
                req.OrigUnp = selectedReceipt.Unp;
                // A missing fiscal memory number is taken from the device; failures leave it empty
                // for Validate to judge.
                if (string.IsNullOrEmpty(req.OrigFiscalMemoryNo))
                {
                    try { IFiscalDevice dev = fiscalDevice(); if (dev != null) req.OrigFiscalMemoryNo = dev.GetInfo().FiscalMemoryNumber; }
                    catch (Exception) { }
                }
            }
            // Rows with errors report ReturnQty 0, so only valid positive quantities reach the
            // request.
            foreach (LineVm item in lines.Where(v => v.ReturnQty > 0)) req.Lines.Add(item.ToRequest());

            // A non-null result is the message to show, and nothing is executed.
            string msg = stornoService.Validate(req);
            if (msg != null) { ShowMessage(msg); return; }

            long total = req.Lines.Sum(l => l.TotalCents);
            // Collects warnings for the confirmation box: earlier attempts on the sale, and
            // earlier external stornos of the same fiscal memory and receipt number.
            string clash = !externalMode && selectedReceipt != null && selectedReceipt.HasAttempts
                ? StringTable.StringAt745() + selectedReceipt.AttemptsWarning
                : "";
            if (externalMode && req.OrigReceiptNo.HasValue)
            {
                int count = stornoRepo.ExternalStornoCount(req.OrigFiscalMemoryNo, req.OrigReceiptNo.Value);
                if (count > 0)
                    clash += Environment.NewLine + "ВНИМАНИЕ: по чеку № " + req.OrigReceiptNo + " программный возврат уже оформлялся " + count + " раз(а).";
            }
            long creditBack = stornoService.CreditBackFor(req);
            // Example: a total of 5000 with a credit back of 2000 leaves a cash part of 3000.
            long cashBack = total - creditBack;
            string giveSum = creditBack <= 0
                ? "Выдача: " + Fmt.Money(total) + " на карту"
                : "По карте возврат: " + Fmt.Money(creditBack) + "; "
                  + (cashBack > 0 ? "Выдача: " + Fmt.Money(cashBack) + " на карту" : "выдана по свеженьким процессинга");
            string ask = "Возврат покупателю" + (req.OrigReceiptNo.HasValue ? ": по чеку № " + req.OrigReceiptNo : "")
                         + ", " + req.Lines.Count + " поз. - "
                         + giveSum
                         + clash
                         + Environment.NewLine + "Подтвердить?";
            // Defaults to No and uses the warning icon whenever a clash text was added.
            MessageBoxResult confirm = MessageBox.Show(this, ask, "Возврат покупателю",
                MessageBoxButton.YesNo, clash.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            Cursor = Cursors.Wait;
            StornoService.Result res;
            // Exceptions from Execute are not caught here; the finally block still restores the
            // cursor.
            try { res = stornoService.Execute(req, currentUser); }
            finally { Cursor = null; }

            MessageBox.Show(this, res.Message, "Возврат покупателю", MessageBoxButton.OK, res.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // On failure the form is left untouched so the operator can retry or correct it.
            if (!res.Ok) return;

            reasonBox.Clear();
            // The fiscal memory number is kept for further stornos on the same device; the rest of
            // the external input is cleared.
            if (externalMode)
            {
                lines.Clear();
                externalReceiptNoBox.Clear();
                ExtDateTime = null;
                unpBox.Clear();
                UpdateTotals();
            }
            else
            {
                // Reloads the list and reselects the same sale by its id, which reloads its lines
                // with the updated remaining quantities.
                long keep = selectedReceipt.SaleId;
                LoadReceipts(null);
                ReceiptRow hit = (receiptList.ItemsSource as List<ReceiptRow>)?.FirstOrDefault(r => r.R.SaleId == keep);
                if (hit != null) receiptList.SelectedItem = hit;
                else
                {
                    // The sale is no longer in the reloaded list, so its stale lines and selection
                    // are dropped.
                    lines.Clear();
                    selectedReceipt = null;
                    UpdateTotals();
                }
            }
        }

        /// <summary>
        /// Shared with LineVm, so grid edits and the manual boxes parse numbers the same way.
        /// </summary>
        internal static bool TryParseQty(string text, out decimal value) => Calc.TryParse(text, out value);
        private void ShowMessage(string text) => MessageBox.Show(this, text, "Возврат покупателю", MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// List row that wraps a receipt and exposes formatted texts for binding.
        /// </summary>
        private class ReceiptRow
        {
            public StornoReceipt R { get; }
            public ReceiptRow(StornoReceipt receipt) { R = receipt; }

            public string WhenText => R.ClosedUtc.HasValue ? R.ClosedUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "";
            public string ReceiptText => R.ReceiptNo.HasValue ? R.ReceiptNo.ToString() : "-";
            public string TotalText => Fmt.Money(R.TotalCents);
            /// <summary>
            /// Examples: nothing stornoed and no attempts gives ""; attempts only gives "!"; a
            /// partial storno with attempts gives the amount followed by " ! ".
            /// </summary>
            public string StornoText
            {
                get
                {
                    string s = R.StornoedCents == 0 ? "" : (R.FullyStornoed ? "ПОЛНОСТЬЮ" : Fmt.Money(-R.StornoedCents));
                    if (!R.HasAttempts) return s;
                    if (s.Length <= 0) return "!";
                    return s + " ! ";
                }
            }
            public string Operator => R.OperatorName;
        }


        // =================================================================
        // Строка возврата
        // =================================================================

        /// <summary>Строка возврата: строка чека, ручное добавление или строка внешнего документа.</summary>
        public class LineVm : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Exactly one of original, item or externalName is set, and that decides the line's
            /// kind in Name, MaxQty and ToRequest.
            /// </summary>
            private StornoLine original;   // оригинал из базы, или null
            private Item item;             // номенклатура - ручное добавление
            private string externalName;   // наименование - внешний документ
            private char externalVat;      // буква ставки - внешний документ
            private long priceMicro;       // цена, микро
            /// <summary>
            /// Set to -1 when the typed text cannot be parsed, which makes Error non-null.
            /// </summary>
            private decimal qty;           // количество, <0 - текст не разобран
            private string qtyText = "1";

            public static LineVm FromOriginal(StornoLine l)
            {
                // Fields are set directly without notifications, and the quantity starts at 1 even
                // when less remains, in which case Error reports it.
                return new LineVm { original = l, priceMicro = l.UnitPriceMicro, qty = 1, qtyText = "1" };
            }

            public static LineVm Manual(Item item, decimal qty, long priceMicro)
            {
                // SetQty formats the text; its notifications reach no one yet, because AddLine
                // subscribes afterwards.
                LineVm v = new LineVm { item = item, priceMicro = priceMicro };
                v.SetQty(qty);
                return v;
            }

            public static LineVm ExternalByName(string name, char vat, decimal qty, long priceMicro)
            {
                LineVm v = new LineVm { externalName = name, externalVat = vat, priceMicro = priceMicro };
                v.SetQty(qty);
                return v;
            }

            /// <summary>
            /// Name is taken from the first source set: the sale line, then the item, then the
            /// external name.
            /// </summary>
            public string Name => original?.ItemName ?? item?.Name ?? externalName;
            public string PriceText => Fmt.Money(Micro.ToCents(priceMicro));
            public string SoldText => original != null ? Fmt.Qty(original.Qty) : "-";
            public string ReturnedText => original != null && original.StornoedQty > 0 ? Fmt.Qty(original.StornoedQty) : "";

            /// <summary>
            /// Only sale lines have a cap; for other lines the current quantity is its own maximum.
            /// </summary>
            public decimal MaxQty => original != null ? Math.Max(0, original.RemainingQty) : qty;

            /// <summary>
            /// Rows in error count as zero so they cannot add to the refund or the request.
            /// </summary>
            public decimal ReturnQty => Error != null ? 0 : qty;

            /// <summary>
            /// Holds the raw text so the grid shows exactly what was typed, while qty holds the
            /// parsed value or -1.
            /// </summary>
            public string ReturnQtyText
            {
                get => qtyText;
                set
                {
                    qtyText = value;
                    qty = StornoWindow.TryParseQty(value, out decimal v) ? v : -1;
                    Notify(nameof(RefundText));
                }
            }

            /// <summary>
            /// Sets the quantity from code and reformats the text, notifying both the text and the
            /// refund.
            /// </summary>
            public void SetQty(decimal q)
            {
                qty = q;
                qtyText = Fmt.Qty(q);
                Notify(nameof(ReturnQtyText));
                Notify(nameof(RefundText));
            }

            public string Error
            {
                get
                {
                    // Example: text "abc" gives qty -1 and this message; remaining 2 with qty 3
                    // gives the over-maximum message.
                    if (qty < 0) return "«" + Name + "» - количество не определено.";
                    if (original != null && qty > original.RemainingQty) return "«" + Name + "» - сумма численного процессинга: максимум " + Fmt.Qty(Math.Max(0, original.RemainingQty)) + " .";
                    return null;
                }
            }

            /// <summary>
            /// Sale lines let StornoLine compute the amount for the quantity; other lines multiply
            /// quantity by micro price via Micro.LineCents.
            /// </summary>
            public long RefundCents
            {
                get
                {
                    if (Error != null || qty <= 0) return 0;
                    return original != null ? original.RefundCents(qty)
                        : Micro.LineCents(qty, priceMicro);
                }
            }

            /// <summary>
            /// "-" marks a row in error and an empty string a zero refund, so the grid tells the
            /// two apart.
            /// </summary>
            public string RefundText => Error != null ? "-" : (RefundCents > 0 ? Fmt.Money(RefundCents) : "");

            /// <summary>
            /// Builds the request line for the line's kind: a sale line keeps its origin, pricing
            /// rule and printed name; a manual line keeps the item's identity; an external line
            /// carries only the device data.
            /// </summary>
            public Torvetia.Core.Models.StornoRequestLine ToRequest()
            {
                if (original != null)
                    return new StornoRequestLine
                    {
                        OrigLineId = original.LineId,
                        ItemId = original.ItemId,
                        ItemCode = original.ItemCode,
                        ItemName = original.ItemName,
                        PrintedName = original.NameOnReceipt(SaleOptions.FiscalLineName == FiscalLineNameMode.Group),
                        VatLetter = original.VatLetter,
                        VatRatePercent = original.VatRatePercent,
                        UnitPriceMicro = original.UnitPriceMicro,
                        Qty = qty,
                        TotalCents = RefundCents,
                        ItemType = original.ItemType,
                        PriceRuleId = original.PriceRuleId,
                        PriceRuleName = original.PriceRuleName
                    };
                if (item != null)
                    return new StornoRequestLine
                    {
                        ItemId = item.Id,
                        ItemCode = item.Code,
                        ItemName = item.Name,
                        VatLetter = item.VatLetter,
                        VatRatePercent = item.VatRatePercent,
                        UnitPriceMicro = priceMicro,
                        Qty = qty,
                        TotalCents = RefundCents,
                        ItemType = item.ItemType
                    };
                // External lines have no item id, an empty code and a VAT rate of 0; the VAT
                // letter is sent as a one-character string.
                return new StornoRequestLine
                {
                    ItemId = null,
                    ItemCode = "",
                    ItemName = externalName,
                    PrintedName = externalName,
                    VatLetter = externalVat.ToString(),
                    VatRatePercent = 0m,
                    UnitPriceMicro = priceMicro,
                    Qty = qty,
                    TotalCents = RefundCents,
                    ItemType = 0
                };
            }

            private void Notify(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
