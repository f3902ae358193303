/*
 * Handles the card-payment and pinpad side of the sale screen, the menu-style item autocomplete,
 * and the event hooks and collaborator access other parts of the view model rely on. Card payments
 * left unresolved in the repository are reconciled against the terminal's last transaction. A new
 * card payment runs through a modal terminal window, and its outcome is written back to the
 * repository. When a card step fails, ApplyCardOutcome and the pinpad helpers cancel the sale and
 * record the fiscal operation as failed. The autocomplete keeps a short suggestion list that the
 * keyboard moves through and that typed input can pick from.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Devices;
using Torvetia.Extensions;
using Torvetia.Fiscal;
using Torvetia.Services.Payments;

namespace Torvetia.ViewModels
{
    public partial class SaleViewModel : ViewModelBase, ISaleHost
    {
        /// <summary>
        /// Optional store of card payments; TryResolveCardPayments and RunCardPayment treat a null
        /// value as having nothing to record or reconcile.
        /// </summary>
        private PaymentRepository cardPaymentRepository;

        public PaymentRepository CardPayments
        {
            get
            {
                return cardPaymentRepository;
            }
            set
            {
                cardPaymentRepository = value;
            }
        }

        private UnknownSaleRepository unknownSalesRepository;

        public UnknownSaleRepository UnknownSalesRepo
        {
            get
            {
                return unknownSalesRepository;
            }
            set
            {
                unknownSalesRepository = value;
            }
        }

        /// <summary>
        /// Gives true when there is no repository or nothing unresolved. Otherwise it runs
        /// reconciliation and asks the repository again, so it gives true only if nothing is still
        /// open. If the operator answers No, no terminal is created, or reading the terminal fails,
        /// reconciliation returns before resolving anything, so the result is false.
        /// </summary>
        private bool TryResolveCardPayments()
        {
            if (CardPayments == null)
            {
                return true;
            }
            var open = CardPayments.Unresolved();
            if (open.Count == 0)
            {
                return true;
            }
            ReconcileCardPayments(open);
            // The repository is queried again rather than the earlier list being trusted, because
            // reconciliation can stop partway or resolve only some of the payments.
            return CardPayments.Unresolved().Count == 0;
        }

        /// <summary>
        /// Reads the terminal's last transaction once and walks the open payments in order. A
        /// transaction can settle at most one of them, and every other payment is resolved as
        /// declined. Example: open payments of 500 and 1200 cents with an approved last transaction
        /// of 1200. The 500 payment fails the amount check and is declined. The 1200 payment takes
        /// the transaction, after which nothing is left for any later payment.
        /// </summary>
        private void ReconcileCardPayments(List<OpenCardPayment> payments)
        {
            Window owner = Application.Current != null ? Application.Current.MainWindow : null;
            // The sale numbers are joined into one string so the operator sees which sales are
            // affected before agreeing to contact the terminal.
            string saleNos = string.Join(StringTable.CachedString24(), payments.Select((OpenCardPayment x) => x.SaleNo.ToString()));
            if (MessageBox.Show(owner, StringTable.agl() + saleNos + StringTable.agM(), StringTable.agm(), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
            {
                return;
            }
            using (IPaymentTerminal terminal = PaymentTerminalFactory.Create(settingsRepository))
            {
                // A null terminal from the factory ends reconciliation with a toast, and every
                // payment stays unresolved.
                if (terminal == null)
                {
                    PublishToast(StringTable.agN());
                    return;
                }
                CardResult last;
                try
                {
                    // If reading the last transaction throws, the method stops with every payment
                    // still open, so a later call can try again.
                    last = terminal.LastTransaction();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(owner, StringTable.agn() + ex.Message, StringTable.CachedString131());
                    return;
                }
                foreach (OpenCardPayment payment in payments)
                {
                    // A payment takes the transaction only if the transaction exists, is approved,
                    // matches the amount in cents and has a non-empty RRN that is not already
                    // stored. The stored-RRN check stops one terminal transaction from being
                    // recorded against two payments.
                    if (last == null || !last.Approved || last.AmountCents != payment.AmountCents
                        || string.IsNullOrEmpty(last.Rrn) || CardPayments.RrnExists(last.Rrn))
                    {
                        CardPayments.Resolve(payment.Id, CardResult.Declined(StringTable.agO()));
                        PublishToast(StringTable.ago() + payment.SaleNo + StringTable.agP());
                        continue;
                    }
                    // The stored result text is overwritten before saving, so a reconciled
                    // approval can be told apart from one recorded live.
                    last.ResultText = StringTable.agp();
                    CardPayments.Resolve(payment.Id, last);
                    // Once the approval is recorded, the operator may void it. The void uses the
                    // transaction's RRN and auth code, and the reversal is stored against the
                    // payment and the current user.
                    if (MessageBox.Show(owner, StringTable.agQ() + Money.Text(payment.AmountCents) + StringTable.agq() + last.MaskedPan + StringTable.agR() + last.Rrn + StringTable.agr(),
                        StringTable.agS(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        CardResult reversal = terminal.Void(payment.AmountCents, last.Rrn, last.AuthCode, null);
                        CardPayments.InsertReversal(payment.Id, reversal, currentUser.Id);
                        PublishToast(reversal.Approved ? StringTable.agT() : StringTable.ags() + reversal.ResultText);
                    }
                    // Clearing the transaction makes every remaining payment fail the check above
                    // and be resolved as declined.
                    last = null;
                }
                // Returning from inside the using block still disposes the terminal.
                return;
            }
        }

        /// <summary>
        /// With no terminal, the result is a decline and no window opens. Otherwise the modal
        /// window drives the terminal and gets CardRrnExists to check for duplicate RRNs. A window
        /// that closes without a result yields an Unknown outcome rather than a decline. The result
        /// is then saved for the payment. A failed save only raises a toast, and the result is
        /// still returned to the caller.
        /// </summary>
        private CardResult RunCardPayment(SalePayment payment)
        {
            CardResult result;
            using (IPaymentTerminal terminal = PaymentTerminalFactory.Create(settingsRepository))
            {
                if (terminal == null)
                {
                    result = CardResult.Declined(StringTable.agt());
                }
                else
                {
                    CardPaymentWindow window = new CardPaymentWindow(terminal, payment.AmountCents, CardRrnExists);
                    // WPF does not allow a window that has not been shown to be an Owner, so the
                    // main window is used only after it has loaded.
                    if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded)
                    {
                        window.Owner = Application.Current.MainWindow;
                    }
                    window.ShowDialog();
                    result = window.Result ?? CardResult.Unknown(StringTable.agU());
                }
            }
            // Saving happens after the using block, so the terminal is already disposed when the
            // repository is written.
            try {
                if (CardPayments != null) { CardPayments.Resolve(payment.Id, result); }
            }
            catch (Exception ex) { PublishToast(StringTable.agu() + ex.Message); }
            return result;
        }

        /// <summary>
        /// Controlled by a boolean setting that defaults to true. Each receipt line is sent to the
        /// fiscal device as non-fiscal text. A device error turns into a toast, so printing
        /// problems never interrupt the sale flow.
        /// </summary>
        private void PrintCardReceipt(CardResult result)
        {
            if (!settingsRepository.GetBool(StringTable.CachedString74(), StringTable.agV(), true))
            {
                return;
            }
            try
            {
                foreach (string line in result.ReceiptLines())
                {
                    fiscalDevice.AddNonFiscalText(line);
                }
            }
            catch (Exception ex)
            {
                PublishToast(StringTable.agv() + ex.Message);
            }
        }

        /// <summary>
        /// Builds the cancel reason from the pinpad error's text and numeric code, then hands off
        /// to the shared cancel path.
        /// </summary>
        private void CancelOnPinpadError(long saleId, FiscalOp op, Sale sale, FiscalPinpadException ex)
        {
            CancelSaleAfterFailure(saleId, op, sale, StringTable.agW() + FiscalPinpadException.Text(ex.Code) + StringTable.agw() + ex.Code + StringTable.agX());
        }

        /// <summary>
        /// Does nothing unless the fiscal device also implements IFiscalPinpad. After the operator
        /// confirms, the end-of-day call runs under a wait cursor and is logged before and after. A
        /// success message appears only when the call does not throw.
        /// </summary>
        private void RunPinpadEndOfDay()
        {
            IFiscalPinpad pinpad = fiscalDevice as IFiscalPinpad;
            if (pinpad == null)
            {
                return;
            }
            Window owner = Application.Current != null ? Application.Current.MainWindow : null;
            if (MessageBox.Show(owner, StringTable.agx(), StringTable.agY(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            Cursor previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                DebugLog.Write(StringTable.RJ(), StringTable.agy());
                pinpad.PinpadEndOfDay();
                DebugLog.Write(StringTable.RJ(), StringTable.agZ());
            }
            catch (Exception ex)
            {
                // The cursor is restored before the error dialog opens, because the finally block
                // only runs after the dialog is closed. Restoring it again in finally is harmless.
                Mouse.OverrideCursor = previousCursor;
                DebugLog.Write(StringTable.RJ(), StringTable.agz() + ex.Message);
                MessageBox.Show(owner, StringTable.aHA() + ex.Message + StringTable.aHa(), StringTable.agY(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = previousCursor;
            }
            MessageBox.Show(owner, StringTable.aHB(), StringTable.agY(), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The amount segment appears only when AmountCents is above zero, and the card segment
        /// only when CardLast is non-empty; otherwise each is replaced by a fixed string. Example:
        /// AmountCents 0 with CardLast set shows the code and the card but no amount.
        /// </summary>
        private void ShowPinpadError(FiscalPinpadException ex)
        {
            MessageBox.Show(Application.Current != null ? Application.Current.MainWindow : null, StringTable.aHb() + FiscalPinpadException.Text(ex.Code) + StringTable.agw() + ex.Code + StringTable.CachedString236()
                + (ex.AmountCents > 0 ? StringTable.aHC() + Money.Text(ex.AmountCents) + StringTable.CachedString224() : StringTable.CachedString19())
                + (ex.CardLast.Length > 0 ? StringTable.aHc() + ex.CardLast + StringTable.CachedString224() : StringTable.CachedString19()) + StringTable.aHD(),
                StringTable.CachedString131(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// A declined result goes through the ordinary cancel path. Any other outcome, such as an
        /// approval or Unknown, cancels the fiscal receipt directly. The fiscal operation is marked
        /// Failed with the card text and any cancel error, the sale is marked Cancelled, and the
        /// screen is reset. The operator is warned last, after everything has been saved.
        /// </summary>
        private void ApplyCardOutcome(long saleId, FiscalOp op, Sale sale, CardResult result)
        {
            if (result.Outcome == PaymentState.Declined)
            {
                CancelSaleAfterFailure(saleId, op, sale, StringTable.aHd() + result.ResultText);
                return;
            }
            // A failed receipt cancel is captured here instead of being thrown, so the operation
            // and the sale are still updated and the error appears in both the stored info and the
            // warning.
            string cancelError = null;
            try
            {
                fiscalDevice.CancelReceipt();
            }
            catch (Exception ex)
            {
                cancelError = ex.Message;
            }
            op.Status = FiscalOpStatus.Failed;
            op.ErrorInfo = StringTable.aHE() + result.ResultText + (cancelError != null ? StringTable.aHe() + cancelError : StringTable.CachedString19());
            fiscalOpRepository.Update(op);
            saleRepository.UpdateStatus(saleId, SaleStatus.Cancelled, null, null);
            ResetSale();
            MessageBox.Show(Application.Current != null ? Application.Current.MainWindow : null, StringTable.aHF() + (cancelError != null ? StringTable.aHf() + cancelError + StringTable.CachedString23() : StringTable.CachedString19()) + StringTable.HO() + result.ResultText + StringTable.aHG(),
                StringTable.CachedString131(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private readonly IItemRepository itemRepository;
        private readonly ISettingsRepository settingsRepository;
        private readonly IKeyBindingRepository keyBindingRepository;
        private readonly ISaleRepository saleRepository;
        private readonly ICashBookRepository cashBookRepository;
        private readonly IFiscalOpRepository fiscalOpRepository;
        private readonly IUserRepository userRepository;
        private readonly IPriceRuleRepository priceRuleRepository;
        /// <summary>
        /// Not readonly, unlike the repositories, so the device reference can be replaced after
        /// construction.
        /// </summary>
        private IFiscalDevice fiscalDevice;
        private readonly SaleInputResolver saleInputResolver;
        private EventHandler<SaleClosedEventArgs> saleClosedHandler;
        private EventHandler<string> toastHandler;
        private EventHandler focusSaleHandler;
        private EventHandler deliveryHandler;
        private EventHandler focusPaymentHandler;
        private EventHandler searchHandler;
        private EventHandler partnerHandler;
        private EventHandler rulePreviewHandler;
        /// <summary>
        /// Key-to-binding map; it starts empty and the constructor fills it through ReloadBindings.
        /// </summary>
        private Dictionary<string, string> bindingsByKey = new Dictionary<string, string>();
        private readonly ObservableCollection<Item> suggestionItems = new ObservableCollection<Item>();
        private bool suggestVisible;
        private Item selectedSuggestion;
        private string deviceTextValue;
        private bool deviceOkValue;
        private User currentUser;
        private Partner selectedPartner;
        private bool lockVisible;
        private string pinBuffer = StringTable.CachedString19();
        private readonly RelayCommand pinDigitCommand;
        private bool rejectNonPositivePrice = true;
        private bool stockBlocksPayment = true;
        private bool mergeSameItems;
        private bool mergeFiscalLines;
        private bool showStockColumn;
        private bool warnOverStock;
        /// <summary>
        /// Optional callback keyed by an int; any member that reads it has to allow for null.
        /// </summary>
        private Func<int, decimal> stockLookup;
        private Action beforeFiscalCashAction;
        private bool rulesEnabled = true;
        private bool combineRules;
        private IReadOnlyList<PriceRule> priceRules = new List<PriceRule>();
        private string lastMessageText = StringTable.CachedString19();
        private bool touchMode;
        private string modeText = StringTable.aHg();
        private string groupSizeValue = StringTable.RS();
        private string tileSize = StringTable.RS();
        private bool contrastValue;
        private int tileColumns;
        private bool tileNameOnly;
        private string tilePagingMode = StringTable.aHH();
        /// <summary>
        /// NaN until a width has been computed.
        /// </summary>
        private double autoTileWidth = double.NaN;
        private double tileAvailableWidth;
        private long discountCents;
        private bool isBlocked;
        private string appliedRulesText = StringTable.CachedString19();
        private string blockReason;
        private PriceRuleResult priceRuleResult = new PriceRuleResult();
        private SaleLineVm selectedLine;
        private readonly bool shortCodeEnabled;
        private readonly ObservableCollection<SaleLineVm> lines = new ObservableCollection<SaleLineVm>();
        private readonly ObservableCollection<Item> groupItems = new ObservableCollection<Item>();
        private readonly ObservableCollection<GroupTile> topGroupTiles = new ObservableCollection<GroupTile>();
        private readonly ObservableCollection<GroupTile> subGroupTiles = new ObservableCollection<GroupTile>();
        private readonly ObservableCollection<Group> groupList;
        private bool showAllGroup = true;
        private readonly RelayCommand addItemRelay;
        private readonly RelayCommand selectGroupCommand;
        private List<Item> filteredItems = new List<Item>();
        private readonly Dictionary<int, byte[]> imageCache = new Dictionary<int, byte[]>();
        private readonly ObservableCollection<Item> dupChoices = new ObservableCollection<Item>();
        private decimal dupQuantity = decimal.One;
        public const int AllGroupId = -1;
        private int tilePage;
        private int tilePageSize;
        private bool tileSortByName;
        private Func<UnknownCodeRequest, bool> unknownCodeHandler;
        private bool dupIsManual;
        private bool dupVisible;
        private int dupIndex;
        private readonly RelayCommand chooseItemCommand;
        private bool payVisible;
        private Func<CreditAsk, CreditAnswer> askCredit;
        private Func<Partner> partnerProvider;
        private long creditCents;
        private string creditMode = StringTable.CachedString104();
        private long balanceAfterCents;
        private bool quickPay;
        private string givenAmountText = StringTable.CachedString19();
        private bool exactOnOpen;
        private string saleNote;
        private string exactGivenText;
        private string labelPrinter;
        private bool restaurantMode;
        private string cardTerminal;
        private TableState table;
        private long? openOrderId;
        private EventHandler tablesRequestedHandler;
        /// <summary>
        /// MinValue until the printer has first been probed.
        /// </summary>
        private DateTime lastPrinterProbeUtc = DateTime.MinValue;
        private EventHandler<SaleLineVm> cancelSentHandler;
        private bool returnToTables;
        private DispatcherTimer draftTimer;
        private bool draftArmed;
        private bool draftSuppressed;
        private bool draftErrorReported;
        private EventHandler operatorSwitched;
        private int otherDraftCount;
        private KochanRepository kochanRepository;
        private EventHandler kochanHandler;
        private KochanSession kochanSession;
        private bool subtotalMatched;

        /// <summary>
        /// Order matters here. Sale settings load before the groups, and the group list must exist
        /// before the top tiles are rebuilt. The first tile with a non-null Group is then shown,
        /// and tiles without a group are skipped. shortCodeEnabled is read only once and is
        /// readonly, with a default of true, so later changes to that setting have no effect on
        /// this instance.
        /// </summary>
        public SaleViewModel(IItemRepository items, ISettingsRepository settings, IKeyBindingRepository keys, ISaleRepository sales, ICashBookRepository cashBook, IFiscalOpRepository fiscalOps, IUserRepository users, IPriceRuleRepository rules, IFiscalDevice fiscal, User op)
        {
            itemRepository = items;
            settingsRepository = settings;
            keyBindingRepository = keys;
            saleRepository = sales;
            cashBookRepository = cashBook;
            fiscalOpRepository = fiscalOps;
            userRepository = users;
            priceRuleRepository = rules;
            fiscalDevice = fiscal;
            currentUser = op;
            saleInputResolver = new SaleInputResolver(items);
            shortCodeEnabled = settings.GetBool(StringTable.CachedString74(), StringTable.aHh(), true);
            ReloadSaleSettings();
            groupList = new ObservableCollection<Group>(items.GetGroups());
            RebuildTopGroups();
            GroupTile first = TopGroups.FirstOrDefault(t => t.Group != null);
            if (first != null)
            {
                ShowGroup(first.Group);
            }
            ReloadBindings();
            InitDeviceText();
            addItemRelay = new RelayCommand(AddItemFromTag, null);
            // This command is bound to choosing a group from a tile's tag.
            selectGroupCommand = new RelayCommand(ChooseGroupFromTag, null);
            chooseItemCommand = new RelayCommand(ChooseItemFromTag, null);
            pinDigitCommand = new RelayCommand(PinKeyFromTag, null);
        }

        /// <summary>
        /// Each event stores its handlers in a private delegate field. Other members call that
        /// field with ?.Invoke, so raising the event with no subscribers does nothing.
        /// </summary>
        public event EventHandler<SaleClosedEventArgs> SaleClosed
        {
            add { saleClosedHandler += value; }
            remove { saleClosedHandler -= value; }
        }

        public event EventHandler<string> ToastRequested
        {
            add { toastHandler += value; }
            remove { toastHandler -= value; }
        }

        public event EventHandler FocusSaleRequested
        {
            add { focusSaleHandler += value; }
            remove { focusSaleHandler -= value; }
        }

        public event EventHandler DeliveryRequested
        {
            add { deliveryHandler += value; }
            remove { deliveryHandler -= value; }
        }

        public event EventHandler FocusPaymentRequested
        {
            add { focusPaymentHandler += value; }
            remove { focusPaymentHandler -= value; }
        }

        public event EventHandler SearchRequested
        {
            add { searchHandler += value; }
            remove { searchHandler -= value; }
        }

        public event EventHandler PartnerRequested
        {
            add { partnerHandler += value; }
            remove { partnerHandler -= value; }
        }

        public event EventHandler RulePreviewRequested
        {
            add { rulePreviewHandler += value; }
            remove { rulePreviewHandler -= value; }
        }

        /// <summary>
        /// Passes the call straight to the repository; unlike UpdateSuggestions, it does not catch
        /// search failures.
        /// </summary>
        public IReadOnlyList<Item> SearchItems(string term, int limit) => itemRepository.Search(term, limit);

        public ObservableCollection<Item> Suggestions => suggestionItems;

        public bool SuggestVisible
        {
            get => suggestVisible;
            set => Set(ref suggestVisible, value, StringTable.aHI());
        }

        public Item SelectedSuggestion
        {
            get => selectedSuggestion;
            set => Set(ref selectedSuggestion, value, StringTable.aHi());
        }

        #region Menu autocomplete

        /// <summary>
        /// Input is trimmed, and null becomes a fixed default string. Fewer than two characters, or
        /// any open overlay, hides and clears the list. Search results are capped at eight, and a
        /// search that throws counts as no matches. Example: "ab" shows up to eight items with the
        /// first one selected, while "a" hides the list.
        /// </summary>
        public void UpdateSuggestions(string text)
        {
            text = (text ?? StringTable.CachedString19()).Trim();
            Suggestions.Clear();
            if (text.Length < 2 || AnyOverlay)
            {
                SuggestVisible = false;
                SelectedSuggestion = null;
                return;
            }
            IReadOnlyList<Item> matches;
            try { matches = itemRepository.Search(text, 8); }
            catch (Exception) { matches = new List<Item>(); }
            foreach (Item item in matches)
            {
                Suggestions.Add(item);
            }
            SelectedSuggestion = Suggestions.Count > 0 ? Suggestions[0] : null;
            SuggestVisible = Suggestions.Count > 0;
        }

        /// <summary>
        /// The new index is clamped to the list bounds. Example: with three suggestions and index 2
        /// selected, +1 stays at 2. With nothing selected, -1 starts from -1 and gives max(0, -2) =
        /// 0, so it lands on the first item.
        /// </summary>
        public void MoveSuggestion(int delta)
        {
            if (!SuggestVisible || Suggestions.Count == 0)
            {
                return;
            }
            int j = SelectedSuggestion == null ? -1 : Suggestions.IndexOf(SelectedSuggestion);
            j = Math.Max(0, Math.Min(Suggestions.Count - 1, j + delta));
            SelectedSuggestion = Suggestions[j];
        }

        public void HideSuggestions()
        {
            SuggestVisible = false;
            SelectedSuggestion = null;
            Suggestions.Clear();
        }

        /// <summary>
        /// The selected suggestion counts as a pick only while the list is visible; a hidden list
        /// passes null.
        /// </summary>
        public void SubmitTyped(string input) => SubmitTyped(input, SuggestVisible ? SelectedSuggestion : null);

        /// <summary>
        /// The resolver classifies the raw text first. A pick is added with quantity 1 only when
        /// the input resolves as SaleBinding and a pick exists. Otherwise the suggestions are
        /// hidden and the text goes through the normal input path.
        /// </summary>
        public void SubmitTyped(string input, Item pick)
        {
            InputMatch m = saleInputResolver.Resolve(input, false);
            if (m.Kind == InputKind.SaleBinding && pick != null)
            {
                HideSuggestions();
                AddItem(pick, 1m, null);
                return;
            }
            HideSuggestions();
            SubmitInput(input);
        }

        /// <summary>
        /// With a null item, the list is still hidden and focus still goes back to the sale, but
        /// nothing is added.
        /// </summary>
        public void AcceptSuggestion(Item item)
        {
            HideSuggestions();
            if (item != null)
            {
                AddItem(item, 1m, null);
            }
            focusSaleHandler?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Every toast is written to the debug log before subscribers are notified, so it is logged
        /// even when no one listens.
        /// </summary>
        private void PublishToast(string text)
        {
            DebugLog.Write(StringTable.aHJ(), text);
            toastHandler?.Invoke(this, text);
        }

        /// <summary>
        /// Explicit ISaleHost members give collaborators the lines, operator, devices, settings and
        /// items without making them public on the view model.
        /// </summary>
        IList<SaleLineVm> ISaleHost.Lines => Lines;
        User ISaleHost.Operator => currentUser;
        IFiscalDevice ISaleHost.Fiscal => fiscalDevice;
        ISettingsRepository ISaleHost.Settings => settingsRepository;
        IItemRepository ISaleHost.Items => itemRepository;
        void ISaleHost.Toast(string text) => PublishToast(text);
        void ISaleHost.FocusSale() => focusSaleHandler?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// The exact-given amount is resynced between the two change notifications, so the second
        /// notification reflects the updated value.
        /// </summary>
        void ISaleHost.PrepaidChanged() { Raise(StringTable.aHj()); ResyncExactGiven(); Raise(StringTable.aHK()); }
        void ISaleHost.OverlayChanged() => Raise(StringTable.aHk());
    }
}
