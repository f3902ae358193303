using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using App.Printing;
using App.Resources;
using Torvetia.Admin;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Extensions;
using Torvetia.Services;
using Torvetia.ViewModels;

namespace Torvetia
{
    /// <summary>Екранът за продажба: показва SaleViewModel и отваря прозорците, които продажбата иска.</summary>
    public partial class MainWindow : Window
    {
        private readonly SaleViewModel _vm;
        private readonly SettingsRepository _settings;
        private readonly Db _db;
        private readonly UserRepository _users;
        private readonly KeyBindingRepository _keys;
        private readonly CashBookRepository _cashBook;
        private readonly ItemRepository _items;
        private readonly AdminRepository _admin;
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };

        public MainWindow(SaleViewModel vm, SettingsRepository settings, Db db, UserRepository users, KeyBindingRepository keys, CashBookRepository cashBook)
        {
            InitializeComponent();
            _vm = vm; _settings = settings; _db = db; _users = users; _keys = keys; _cashBook = cashBook;
            _items = new ItemRepository(db);
            _admin = new AdminRepository(db);
            DataContext = vm;

            vm.ToastRequested += (_, text) => ShowToastPublic(text);
            vm.FocusSaleRequested += (_, _) => FocusInput();
            vm.FocusPaymentRequested += (_, _) => Dispatcher.BeginInvoke((Action)(() => { givenBox.Focus(); givenBox.SelectAll(); }), DispatcherPriority.Input);
            vm.SearchRequested += (_, _) => Search();
            vm.PartnerRequested += (_, _) => PickPartner();
            vm.RulePreviewRequested += (_, _) => { if (new PriceRulePreviewWindow(vm, true) { Owner = this }.ShowDialog() == true) vm.OpenPay(false); };
            vm.TablesRequested += (_, _) => ShowTables();
            vm.CancelSentRequested += (_, line) => CancelSent(line);
            vm.OperatorSwitched += (_, _) => RestoreDraft();
            vm.KochanRequested += (_, _) => Kochan();
            vm.SaleClosed += (_, e) => { if (e.Cash && e.ChangeCents > 0) ShowToastPublic("Ресто: " + Fmt.Money(e.ChangeCents)); };
            vm.AskCredit = AskCredit;
            vm.PickPartnerForCredit = () =>
            {
                var w = new PartnerPickWindow(_admin, vm.CurrentOperator, null, vm.TouchMode) { Owner = this };
                return w.ShowDialog() == true ? w.Selected : null;
            };
            vm.BeforeFiscalCash = () => CashFlowUi.Check(this, vm.FiscalDevice, cashBook, vm.Kochan, settings, vm.CurrentOperator);
            VirtualKeyboard.PlaceChosen = place => settings.Set(StringTable.CachedString17(), StringTable.CachedString101(), place);

            _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); toastText.Text = ""; };
            PreviewKeyDown += OnWindowKey;
            Loaded += OnLoaded;
            Activated += (_, _) => RepeatAnnulled();
            Closing += (_, _) => { vm.FlushSaleDraft(); VirtualKeyboard.Close(); };
            HookAdmin();
        }

        /// <summary>Администрацията и непознатите кодове (MainWindow.Admin.cs).</summary>
        partial void HookAdmin();

        public void ShowToastPublic(string text)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => ShowToastPublic(text))); return; }
            toastText.Text = text;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            foreach (ISaleExtension x in Modules.Sale)
            {
                var overlay = x.CreateOverlay();
                if (overlay != null) extensionOverlays.Children.Add(overlay);
                var panel = x.CreatePaymentPanel();
                if (panel != null) paymentPanels.Items.Add(panel);
            }
            _vm.RefreshKochan();
            RestoreDraft();
            try
            {
                var note = UnknownSales.AutoResolve(_db, _vm.FiscalDevice);
                if (!string.IsNullOrEmpty(note)) ShowToastPublic(note);
            }
            catch (Exception ex) { ShowToastPublic("Неизвестни продажби: " + ex.Message); }
            FocusInput();
        }

        private void FocusInput() => Dispatcher.BeginInvoke((Action)(() => inputBox.Focus()), DispatcherPriority.Input);

        private Partner PartnerById(int id) => _admin.Partners("").FirstOrDefault(p => p.Id == id);

        private void RestoreDraft() =>
            _vm.RestoreSaleDraft(m => MessageBox.Show(this, m, "Чернова", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes, _items.GetById, PartnerById);

        /// <summary>Редовете на анулирана неизвестна продажба, които следващата продажба повтаря.</summary>
        private void RepeatAnnulled()
        {
            var rows = UnknownSales.PendingRepeat;
            if (rows == null || _vm.LockVisible) return;
            UnknownSales.PendingRepeat = null;
            foreach (var r in rows)
            {
                var item = r.ItemId.HasValue ? _items.GetById(r.ItemId.Value) : null;
                if (item != null) _vm.AddItem(item, r.Qty, r.UnitPriceMicro == item.PriceMicro ? (long?)null : r.UnitPriceMicro, true, null);
            }
        }

        // ---- клавиатура ----
        private void OnWindowKey(object sender, KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (_vm.LockVisible)
            {
                if (key >= Key.D0 && key <= Key.D9) _vm.PinKey((key - Key.D0).ToString());
                else if (key >= Key.NumPad0 && key <= Key.NumPad9) _vm.PinKey((key - Key.NumPad0).ToString());
                else if (key == Key.Back) _vm.PinBackspace();
                else if (key == Key.Enter) _vm.PinEnter();
                else return;
                e.Handled = true;
                return;
            }
            if (_vm.DupVisible)
            {
                if (key == Key.Up || key == Key.Down) _vm.MoveDup(key == Key.Up ? -1 : 1);
                else if (key == Key.Enter) _vm.ChooseDupSelected();
                else if (key == Key.Escape) _vm.CloseOverlays();
                else return;
                e.Handled = true;
                return;
            }
            if (_vm.PayVisible && (key == Key.Enter || key == Key.Escape))
            {
                if (key == Key.Enter) _vm.FinishCash(); else { _vm.CloseOverlays(); FocusInput(); }
                e.Handled = true;
                return;
            }
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift) return;
            var mods = Keyboard.Modifiers;
            var gesture = (mods.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (mods.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
                + (mods.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + key;
            if (_vm.HandleGesture(gesture)) e.Handled = true;
        }

        private void OnInputKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                var text = inputBox.Text;
                inputBox.Clear();
                _vm.SubmitTyped(text);
                e.Handled = true;
            }
            else if ((e.Key == Key.Up || e.Key == Key.Down) && _vm.SuggestVisible)
            {
                _vm.MoveSuggestion(e.Key == Key.Up ? -1 : 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape) _vm.HideSuggestions();
        }

        private void OnInputChanged(object sender, TextChangedEventArgs e) => _vm.UpdateSuggestions(inputBox.Text);

        private void OnSuggestionPick(object sender, MouseButtonEventArgs e)
        {
            inputBox.Clear();
            _vm.AcceptSuggestion(_vm.SelectedSuggestion);
        }

        // ---- редовете ----
        private void OnQty(object sender, RoutedEventArgs e)
        {
            var line = _vm.SelectedLine;
            if (line == null) { _vm.SetQty(1m); return; }
            var w = new QtyWindow(line.Qty, SaleViewModel.IsWeighed(line.Item) ? _vm.ReadScale : (QtyWindow.ScaleReader)null) { Owner = this };
            if (w.ShowDialog() == true) _vm.SetQtyForLine(line, w.Qty);
            FocusInput();
        }

        private void OnDelete(object sender, RoutedEventArgs e) => _vm.MarkOrDelete();

        private void OnDiscount(object sender, RoutedEventArgs e)
        {
            if (_vm.Lines.Count == 0) return;
            var by = _vm.CurrentOperator;
            if (!_vm.OperatorCanDiscount)
            {
                var login = new AdminLoginWindow(_users, false) { Owner = this };
                if (login.ShowDialog() != true || login.User == null) return;
                if (login.User.Role < UserRole.Supervisor) { ShowToastPublic("Отстъпка разрешава само управител."); return; }
                by = login.User;
            }
            var p = new TextPromptWindow("Отстъпка", "Процент отстъпка (0 — без отстъпка):", "") { Owner = this };
            if (p.ShowDialog() != true) return;
            if (!decimal.TryParse(p.Value.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var pct) || pct < 0 || pct > 100)
            { ShowToastPublic("Невалиден процент."); return; }
            bool whole = _vm.SelectedLine == null
                || MessageBox.Show(this, "За цялата сметка? (Не — само за избрания ред)", "Отстъпка", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            _vm.SetManualDiscount(whole, pct, by.DisplayName);
        }

        private void OnNote(object sender, RoutedEventArgs e)
        {
            var p = new TextPromptWindow("Бележка", "Бележка към реда:", _vm.SelectedLine?.LineNote ?? "") { Owner = this };
            if (p.ShowDialog() == true) _vm.SetLineNote(p.Value);
        }

        private void Search()
        {
            var w = new LocatorWindow(_vm.SearchItems, _vm.TouchMode, inputBox.Text) { Owner = this };
            if (w.ShowDialog() == true && w.Selected != null)
            {
                inputBox.Clear();
                _vm.AddItem(w.Selected, w.Qty, null, w.Qty != 1m, null);
            }
            FocusInput();
        }

        private void OnSearch(object sender, RoutedEventArgs e) => Search();

        private void OnRules(object sender, RoutedEventArgs e) => new PriceRulePreviewWindow(_vm, false) { Owner = this }.ShowDialog();

        private void OnClear(object sender, RoutedEventArgs e)
        {
            if (_vm.Lines.Count > 0 && MessageBox.Show(this, "Да се изчисти ли продажбата?", "Продажба", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _vm.ClearSale();
        }

        // ---- плочки ----
        private void OnTilesResized(object sender, SizeChangedEventArgs e)
        {
            double w = tilesHost.ActualWidth - SystemParameters.VerticalScrollBarWidth;
            _vm.SetTileAvailableWidth(w);
            if (!_vm.TilePaging) { _vm.SetTilePageSize(0); return; }
            double tile = double.IsNaN(_vm.TileWidth) ? w / Math.Max(1, _vm.TileColumns) - 8 : _vm.TileWidth;
            int cols = Math.Max(1, (int)(w / (tile + 8)));
            int rows = Math.Max(1, (int)(tilesHost.ActualHeight / (_vm.TileBoxHeight + 8)));
            _vm.SetTilePageSize(cols * rows);
        }

        private void OnTileSort(object sender, RoutedEventArgs e) => _vm.ToggleTileSort();
        private void OnTilePrev(object sender, RoutedEventArgs e) => _vm.TilePrev();
        private void OnTileNext(object sender, RoutedEventArgs e) => _vm.TileNext();

        private void OnDupPick(object sender, RoutedEventArgs e) => _vm.ChooseDupByIndex(dupList.SelectedIndex);

        // ---- плащане ----
        private void OnPay(object sender, RoutedEventArgs e) => _vm.OpenPay(true);
        private void OnQuickCash(object sender, RoutedEventArgs e) => _vm.QuickCash();
        private void OnQuickCard(object sender, RoutedEventArgs e) => _vm.QuickCard();
        private void OnExact(object sender, RoutedEventArgs e) => _vm.SetExact();
        private void OnCash(object sender, RoutedEventArgs e) => _vm.FinishCash();
        private void OnCard(object sender, RoutedEventArgs e) => _vm.FinishCard();
        private void OnCredit(object sender, RoutedEventArgs e) => _vm.FinishCredit();
        private void OnCloseOverlays(object sender, RoutedEventArgs e) { _vm.CloseOverlays(); FocusInput(); }

        /// <summary>Продажба с фактура към контрагента на продажбата (или избран тук). Платена сега — бонът ѝ (в брой или с карта)
        /// се пробива веднага; по банка — без бон.</summary>
        private void OnInvoice(object sender, RoutedEventArgs e)
        {
            if (_vm.Partner == null) PickPartner();
            if (_vm.Partner == null) return;
            var now = MessageBox.Show(this, "Платена ли е фактурата сега? (Не — по банка)", "Фактура", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (now == MessageBoxResult.Cancel) return;
            int payMethod = now == MessageBoxResult.No ? 2
                : _vm.CardEnabled && MessageBox.Show(this, "С карта? (Не — в брой)", "Фактура", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes ? 1 : 0;
            var invoices = new InvoiceRepository(_db);
            var sales = new SaleRepository(_db);
            var message = _vm.FinishByInvoice(saleId => invoices.Issue(saleId, payMethod, null, _vm.CurrentOperator.Id), out _,
                payMethod == 2 ? null : (saleId, inv) => _vm.FiscalizeInvoiced(inv.Sales.Single(s => s.SaleId == saleId),
                    payMethod == 1 ? PaymentKind.Card : PaymentKind.Cash, sales.AddPayment));
            if (message != null) ShowToastPublic(message);
            FocusInput();
        }

        private void OnPayKey(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is Button b)) return;
            if (b.Tag is string cents) _vm.AddGiven(long.Parse(cents, CultureInfo.InvariantCulture));
            else _vm.PayKey((string)b.Content);
        }

        private SaleViewModel.CreditAnswer AskCredit(SaleViewModel.CreditAsk ask)
        {
            long balance = new CreditRepository(_db).Partners().Where(p => p.PartnerId == ask.Partner.Id).Select(p => p.DueCents).FirstOrDefault();
            var w = new CreditSaleWindow(ask.Partner.Name, ask.DueCents, ask.GivenCents, balance, null, ask.CardEnabled, null) { Owner = this };
            if (w.ShowDialog() != true) return null;
            return new SaleViewModel.CreditAnswer { NowCents = w.NowCents, NowByCard = w.NowByCard, CreditCents = w.CreditCents, BalanceAfterCents = w.BalanceAfterCents };
        }

        // ---- контрагент, маси, кочан, чернови ----
        private void PickPartner()
        {
            var w = new PartnerPickWindow(_admin, _vm.CurrentOperator, _vm.Partner, _vm.TouchMode) { Owner = this };
            if (w.ShowDialog() == true) _vm.SetPartner(w.Cleared ? null : w.Selected);
            FocusInput();
        }

        private void OnPartner(object sender, RoutedEventArgs e) => PickPartner();

        private void ShowTables()
        {
            if (RestaurantHub.Repo == null) return;
            var w = new TablesWindow(RestaurantHub.Repo) { Owner = this };
            if (w.ShowDialog() != true || w.Selected == null) return;
            var message = _vm.OpenTable(w.Selected);
            if (message != null) ShowToastPublic(message);
        }

        private void OnTables(object sender, RoutedEventArgs e) => _vm.ParkTable();
        private void OnKitchen(object sender, RoutedEventArgs e) => _vm.SendToKitchen();

        private void CancelSent(SaleLineVm line)
        {
            var login = new AdminLoginWindow(_users, false) { Owner = this };
            if (login.ShowDialog() != true || login.User == null) return;
            var p = new TextPromptWindow("Отказ на пратен ред", "Причина:", "") { Owner = this };
            if (p.ShowDialog() != true || p.Value.Trim().Length == 0) return;
            _vm.CancelSentLine(line, login.User, p.Value.Trim());
        }

        private void OnKochan(object sender, RoutedEventArgs e) => _vm.RequestKochan();

        /// <summary>Кочан: край, пробиване на чакащите ръчни бележки или начало на работа по кочан.</summary>
        private void Kochan()
        {
            if (_vm.Kochan == null) return;
            if (_vm.KochanActive)
            {
                if (MessageBox.Show(this, "Касовият апарат работи ли отново? Край на работата по кочан.", "Кочан", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    _vm.EndKochan(_vm.CurrentOperator.Id, null);
                return;
            }
            if (_vm.KochanPending > 0
                && MessageBox.Show(this, "Да се пробият ли чакащите ръчни бележки?", "Кочан", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ShowToastPublic(_vm.FiscalizeKochan((day, count) => MessageBox.Show(this, "Дневен Z-отчет за " + day.ToString("dd.MM.yyyy") + " (" + count + " бележки)?",
                    "Кочан", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes));
                return;
            }
            var p = new TextPromptWindow("Кочан", "Причина за работа по кочан:", "") { Owner = this };
            if (p.ShowDialog() != true || p.Value.Trim().Length == 0) return;
            var manager = _vm.CurrentOperator;
            if (manager.Role < UserRole.Supervisor)
            {
                var login = new AdminLoginWindow(_users, false) { Owner = this };
                if (login.ShowDialog() != true || login.User == null || login.User.Role < UserRole.Supervisor) return;
                manager = login.User;
            }
            _vm.StartKochan(p.Value.Trim(), manager.Id);
        }

        private void OnOtherDrafts(object sender, RoutedEventArgs e)
        {
            foreach (var d in _vm.OtherDrafts())
            {
                var answer = MessageBox.Show(this, "Чернова на " + d.OperatorName + ": " + SaleViewModel.DraftSummary(d) + "\nДа се вземе ли? (Не — следващата)",
                    "Чернови", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                if (answer != MessageBoxResult.Yes) continue;
                var message = _vm.TakeOtherDraft(d, _items.GetById, PartnerById);
                if (message != null) ShowToastPublic(message);
                return;
            }
        }

        // ---- сторно, дългове, заключване ----
        private void OnStorno(object sender, RoutedEventArgs e)
        {
            var stornos = new StornoRepository(_db);
            var credits = new CreditRepository(_db);
            var service = new StornoService(() => _vm.FiscalDevice, stornos, new SaleRepository(_db), new FiscalOpRepository(_db), _cashBook, _settings)
                { CreditOutstanding = credits.Outstanding, CreditFormalRepay = credits.RepaySale, PartnerNameOfSale = credits.PartnerName };
            new StornoWindow(service, stornos, _items, _users, _cashBook, () => _vm.FiscalDevice, _vm.CurrentOperator) { Owner = this }.ShowDialog();
            FocusInput();
        }

        private void OnDebts(object sender, RoutedEventArgs e) =>
            new CreditDebtsWindow(_db, _settings, _vm.CurrentOperator, () => _vm.FiscalDevice, _vm.Partner?.Id) { Owner = this }.ShowDialog();

        private void OnLock(object sender, RoutedEventArgs e) => _vm.Lock();

        private void OnPasswordLogin(object sender, RoutedEventArgs e)
        {
            var login = new AdminLoginWindow(_users, false) { Owner = this };
            if (login.ShowDialog() == true && login.User != null) _vm.TakeOver(login.User);
        }

        private void OnKeyboard(object sender, RoutedEventArgs e) => VirtualKeyboard.Toggle();
    }

    /// <summary>Цената на плочката (микроединици) като текст.</summary>
    public sealed class PriceTextConverter : System.Windows.Data.IValueConverter
    {
        public static readonly PriceTextConverter Instance = new PriceTextConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is long micro ? Fmt.Price(micro) : "";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
