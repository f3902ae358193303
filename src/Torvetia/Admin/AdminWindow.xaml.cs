/*
 * Administration window of the point-of-sale program. The constructor keeps the repositories, a
 * delegate that returns the fiscal device, and a hook that swaps that device. It then shows or
 * hides tabs by the user's role and fills each tab through its Refresh, Load or Build method. Most
 * handlers open a modal editor and reload the matching grid only when the editor returns true. The
 * advanced-settings editors live in dictionaries keyed by setting key: they are built once, read
 * and written through ReadAdvValue and WriteAdvValue, and _advPopulating silences change marks
 * during bulk writes. The device is fetched through _device on every use, so a swap done by
 * FiscalSettings applies to the next call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Microsoft.Win32;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;
using Torvetia.Data;
using Torvetia.Devices;
using Torvetia.Extensions;
using Torvetia.Fiscal;
using Torvetia.Reports;
using Torvetia.Services;
using Torvetia.Services.Payments;

namespace Torvetia.Admin;

public partial class AdminWindow : Window
{
    /// <summary>
    /// Fixed order for the report tree. RefreshReports puts these categories first, in this order,
    /// and then appends any other category found on the shown reports in the order it first
    /// appears. A category with no shown report gets no node.
    /// </summary>
    private static readonly string[] ReportCategories =
    {
        StringTable.ReportCategory1(), StringTable.CashCategory(), StringTable.TablesCategory(),
        StringTable.ReportCategory4(), StringTable.ReportCategory5(), StringTable.OtherCategory(),
    };

    /// <summary>
    /// Looks for the external tool's executable in four places, in this order: the install folder
    /// read from the current user's registry, a subfolder of the application folder, the
    /// application folder itself, and a default path. The first file that exists wins; if none
    /// exists the result is null.
    /// </summary>
    private static string LocateEtikatorSetup()
    {
        var candidates = new List<string>();
        try
        {
            // OpenSubKey returns null when the key is absent, hence the null-conditional read. Any
            // registry exception is swallowed so the search falls through to the file-system
            // candidates.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.EtikatorRegistryKey());
            var installDir = key?.GetValue(StringTable.EtikatorInstallValue()) as string;
            if (!string.IsNullOrWhiteSpace(installDir)) candidates.Add(Path.Combine(installDir, StringTable.EtikatorExeName()));
        }
        catch (Exception) { }
        candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.EtikatorFolderName(), StringTable.EtikatorExeName()));
        candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.EtikatorExeName()));
        candidates.Add(StringTable.EtikatorDefaultPath());
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Starts the external tool with the database path and, when possible, the codes of the chosen
    /// items. If the tool is not found, the user may open the download page instead, and nothing is
    /// launched.
    /// </summary>
    private void LaunchEtikator(object sender, RoutedEventArgs e)
    {
        var setup = LocateEtikatorSetup();
        if (setup == null)
        {
            if (MessageBox.Show(this, StringTable.EtikatorNotFound(), StringTable.EtikatorTitle(), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo(StringTable.EtikatorDownloadPage()) { UseShellExecute = true }); }
                catch (Exception) { }
            }
            return;
        }

        // Uses the selected rows, or every row currently in the grid when nothing is selected.
        // Because the grid's source is filtered by the search box, an active search narrows the
        // rows taken.
        var rows = itemsGrid.SelectedItems.OfType<ItemRow>().ToList();
        if (rows.Count == 0) rows = itemsGrid.Items.OfType<ItemRow>().ToList();
        // Null codes become StringTable.CachedString19 before trimming. Codes that end up empty,
        // or that contain a comma, semicolon or double quote, are dropped. Each surviving code is
        // therefore non-empty and free of those three characters before joining.
        var codes = rows
            .Select(r => (r.Code ?? StringTable.CachedString19()).Trim())
            .Where(c => c.Length > 0 && c.IndexOfAny(new[] { ',', ';', '"' }) < 0)
            .ToList();
        // If every code was filtered out, the tool is not started at all.
        if (codes.Count == 0)
        {
            MessageBox.Show(this, StringTable.EtikatorNoCodes(), StringTable.EtikatorTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var codeList = string.Join(StringTable.ListSeparator(), codes);
        // The database argument is always sent. The code list is appended only while the joined
        // text is under 30000 characters; a joined list of, say, 30500 characters starts the tool
        // with the database argument alone.
        var payload = StringTable.EtikatorDbArgument() + _db.DbPath + StringTable.StringAt506();
        if (codeList.Length < 30000) payload = payload + StringTable.EtikatorCodesArgument() + codeList;
        try
        {
            // UseShellExecute is false so the argument string goes straight to the executable. The
            // working directory is the tool's own folder. Start failures are reported with the
            // exception message.
            Process.Start(new ProcessStartInfo(setup, payload) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(setup) });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, StringTable.EtikatorStartFailed() + ex.Message, StringTable.EtikatorTitle(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The signed-in user. Its Role gates tabs and panels, and its Id is written into audit notes
    /// and edits.
    /// </summary>
    private readonly User _admin;
    private readonly AdminRepository _repo;
    private readonly IUserRepository _users;
    private readonly IKeyBindingRepository _keys;
    private readonly ICashBookRepository _cashBook;
    private readonly ISettingsRepository _settings;
    /// <summary>
    /// Called on every use rather than cached, so the device installed by _swapDevice is the one
    /// used next.
    /// </summary>
    private readonly Func<IFiscalDevice> _device;

    /// <summary>
    /// Set only by EditKey after a new gesture is stored; public so the owner can see that key
    /// bindings were changed.
    /// </summary>
    public bool KeysChanged { get; private set; }

    private readonly Db _db;
    /// <summary>
    /// Replaces the device that _device returns. FiscalSettings is its only caller here.
    /// </summary>
    private readonly Action<IFiscalDevice> _swapDevice;
    /// <summary>
    /// Created on first use in RefreshRules; the rule handlers rely on that call having run in the
    /// constructor.
    /// </summary>
    private PriceRuleRepository _rules;
    /// <summary>
    /// True while editors are filled in bulk, so the change handlers on each editor skip
    /// UpdateAdvMarks until one final call.
    /// </summary>
    private bool _advPopulating;
    private GroupsPanel _groupsPanel;
    /// <summary>
    /// Both stay null below Supervisor role; RefreshUnknownCodes and ShowUnknownCodes test for null
    /// before using them.
    /// </summary>
    private UnknownCodesPanel _unknownCodesPanel;
    private TabItem _unknownCodesTab;

    /// <summary>
    /// Set only after ResetDatabase has made a successful backup and emptied the database.
    /// </summary>
    public bool DatabaseReset { get; private set; }

    /// <summary>
    /// The four advanced-settings maps share the setting key. Fields hold each editor, help blocks
    /// hold the per-row help text, and mark blocks hold the changed-from-default mark.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _advFields = new();
    private readonly Dictionary<string, TextBlock> _advHelpBlocks = new();
    private readonly Dictionary<string, TextBlock> _advMarkBlocks = new();
    /// <summary>
    /// Values as last loaded or saved. Revert counts edits against it, and SaveAdvanced writes only
    /// values that differ from it.
    /// </summary>
    private readonly Dictionary<string, string> _advBaseline = new();
    /// <summary>
    /// One entry per catalog group, used by FilterAdvanced to hide rows and whole sections.
    /// </summary>
    private readonly List<AdvGroupEntry> _advSections = new();

    public AdminWindow(
        User user, Db db, IUserRepository users, IKeyBindingRepository keys,
        ICashBookRepository cashBook, ISettingsRepository settings,
        Func<IFiscalDevice> device, Action<IFiscalDevice> swapDevice)
    {
        // Must run first: every named control used below is created by it.
        InitializeComponent();
        _admin = user;
        _repo = new AdminRepository(db);
        _db = db;
        _users = users;
        _keys = keys;
        _cashBook = cashBook;
        _settings = settings;
        _device = device;
        _swapDevice = swapDevice;
        // A report row opens the storno of its receipt through this hook (ReportWindow), as this
        // user and on this window's device.
        var stornos = new StornoRepository(db);
        // The static hook captures this window's db, device delegate, cash book, settings and
        // user. Each new AdminWindow replaces the lambda the previous one set.
        var credits = new CreditRepository(db);
        ReportActions.OpenStorno = (search, owner) => new StornoWindow(
            new StornoService(device, stornos, new SaleRepository(db), new FiscalOpRepository(db), cashBook, settings)
                { CreditOutstanding = credits.Outstanding, CreditFormalRepay = credits.RepaySale, PartnerNameOfSale = credits.PartnerName },
            stornos, new ItemRepository(db), users, cashBook, device, user) { Owner = owner, InitialSearch = search }.ShowDialog();

        // Tab visibility is set before TrialBanner, which may disable some of these tabs and move
        // the selection.
        RoleTabs();
        TrialBanner();

        // Both pickers start at today; RefreshCash further down reads them, so this must come
        // first.
        fromDatePicker.SelectedDate = DateTime.Today;
        toDatePicker.SelectedDate = DateTime.Today;
        RefreshReports();

        // Tables mode is the sale screen's restaurant mode, so both show the tables together.
        var showTables = _settings.Get(SettingsKeys.Sale, SettingsKeys.RestaurantMode, SettingsKeys.Off) == SettingsKeys.On;
        // The tables tab and its panel exist only in restaurant mode. The same setting filters the
        // tables report category in RefreshReports.
        tablesTab.Visibility = showTables ? Visibility.Visible : Visibility.Collapsed;
        if (showTables) reportsHost.Content = new TablesAdminPanel(new RestaurantRepository(db));

        // Stock, invoice and unknown-code panels are created only for Supervisor and above. The
        // unknown-codes tab is appended to the setup tabs at run time.
        if (_admin.Role >= UserRole.Supervisor)
        {
            pricesHost.Content = new StockPanel(db, _repo, new ItemRepository(db), _settings, _admin, _device);
            invoicesHost.Content = new InvoicePanel(db, _repo, _settings, _admin, _device);
            _unknownCodesPanel = new UnknownCodesPanel(db, _repo, _admin);
            _unknownCodesTab = new TabItem { Header = StringTable.UnknownCodesHeader(), Content = _unknownCodesPanel, ToolTip = StringTable.UnknownCodesTip() };
            setupTabControl.Items.Add(_unknownCodesTab);
            // When the panel is hidden again, UnknownCodesVisible refreshes the home counter so
            // work done in the panel shows up there.
            _unknownCodesPanel.IsVisibleChanged += UnknownCodesVisible;
            RefreshUnknownCodes();
        }

        // Fills every tab once. LoadExtensions is last, so extension tabs follow the built-in and
        // unknown-codes tabs in the setup tab control.
        RefreshMailStatus();
        RefreshBackup();
        ShowDbPath();
        LoadGeneralOptions();
        LoadCompany();
        RefreshRules();
        BuildDevices();
        BuildAppServices();
        RefreshHome();
        RefreshItems();
        RefreshGroups();
        RefreshVat();
        RefreshPartners();
        RefreshUsers();
        RefreshKeys();
        RefreshCash(null, null);
        LoadExtensions();
    }

    /// <summary>
    /// Two thresholds: Supervisor and above get the setup, system, prices, keys, cash, advanced and
    /// settings tabs. Admin and above also get users, VAT, rights, company, device setup, price
    /// rules and security. The devices tab is shown to every role.
    /// </summary>
    private void RoleTabs()
    {
        var canSetup = _admin.Role >= UserRole.Supervisor;
        var isAdmin = _admin.Role >= UserRole.Admin;
        setupTab.Visibility = canSetup ? Visibility.Visible : Visibility.Collapsed;
        usersTab.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        vatTab.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        systemTab.Visibility = canSetup ? Visibility.Visible : Visibility.Collapsed;
        pricesTab.Visibility = canSetup ? Visibility.Visible : Visibility.Collapsed;
        keysTab.Visibility = canSetup ? Visibility.Visible : Visibility.Collapsed;
        cashTab.Visibility = canSetup ? Visibility.Visible : Visibility.Collapsed;
        devicesTab.Visibility = Visibility.Visible;
        advancedTab.Visibility = canSetup ? Visibility.Visible : Visibility.Collapsed;
        settingsTab.Visibility = canSetup ? Visibility.Visible : Visibility.Collapsed;
        adminRightsTab.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        companyTab.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        devicesSetupTab.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        priceRulesTab.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        securityTab.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Non-admins cannot see several advanced subtabs, so the settings subtab is selected for
        // them.
        if (!isAdmin) advancedTabControl.SelectedItem = settingsTab;
        advancedTabItem.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Index = PriceDecimals − 2, clamped to 0..4, so the box covers 2 to 6 decimals. For
        // example, 3 decimals gives index 1 and 9 is clamped to index 4. Quantity decimals map one
        // to one onto indexes 0..3. SaveFormat applies the reverse mapping.
        priceDecimalsBox.SelectedIndex = Math.Min(Math.Max(Fmt.PriceDecimals - 2, 0), 4);
        qtyDecimalsBox.SelectedIndex = Math.Min(Math.Max(Fmt.QtyDecimals, 0), 3);
    }

    /// <summary>
    /// Shows the license banner only when a license manager exists and governs this installation.
    /// Otherwise the banner is collapsed and the method returns without touching any tab.
    /// </summary>
    private void TrialBanner()
    {
        var license = LicenseManager.Current;
        var status = license is { Governs: true } ? license.Status : null;
        if (status == null)
        {
            licenseBorder.Visibility = Visibility.Collapsed;
            return;
        }

        licenseBorder.Visibility = Visibility.Visible;
        // Detail is appended after a separator only when present.
        licenseText.Text = status.Message + (string.IsNullOrEmpty(status.Detail) ? StringTable.CachedString19() : StringTable.CachedString24() + status.Detail);
        // Colour by level: Ok takes the StringAt418 brush; ReadOnly or worse, or no usable
        // license, takes StringAt384; any other level takes StringAt383.
        licenseText.Foreground = (Brush)FindResource(status.Level == LicenseLevel.Ok ? StringTable.StringAt418() : status.Level >= LicenseLevel.ReadOnly || !status.HasUsableLicense ? StringTable.StringAt384() : StringTable.StringAt383());

        // Frozen or unlicensed disables the ten data and setup tabs listed below and gives each
        // one the message and detail as a tooltip.
        var blocked = status.IsFrozen || !status.HasUsableLicense;
        var frozenTip = status.Message + StringTable.CachedString211() + status.Detail;
        foreach (var tab in new[] { itemsTab, groupsTab, partnersTab, vatTab, tablesTab, pricesTab, adminRightsTab, devicesSetupTab, priceRulesTab, securityTab })
        {
            tab.IsEnabled = !blocked;
            tab.ToolTip = blocked ? frozenTip : null;
        }
        // A disabled tab may still be selected, so the selection moves to a tab that stays
        // enabled: users, system or backup, depending on which tab was active.
        if (blocked)
        {
            if (itemsTab.IsSelected || groupsTab.IsSelected || partnersTab.IsSelected || vatTab.IsSelected || tablesTab.IsSelected)
                usersTab.IsSelected = true;
            if (pricesTab.IsSelected)
                systemTab.IsSelected = true;
            if (adminRightsTab.IsSelected || devicesSetupTab.IsSelected || priceRulesTab.IsSelected || securityTab.IsSelected)
                backupTab.IsSelected = true;
        }
        // The license state also decides which report tiers RefreshReports shows, so the tree is
        // rebuilt here.
        RefreshReports();
    }

    private void LicenseActivate(object sender, RoutedEventArgs e)
    {
        var mgr = LicenseManager.Current;
        if (mgr == null) return;
        new LicenseWindow(mgr, false) { Owner = this }.ShowDialog();
        // Re-reads the license after the dialog so activation changes the banner and tab states at
        // once.
        TrialBanner();
    }

    /// <summary>
    /// Builds one card per registered application service. Each card's lambdas capture that card's
    /// own service, status text and buttons.
    /// </summary>
    private void BuildAppServices()
    {
        appServicesPanel.Children.Clear();
        foreach (var service in AppServices.All)
        {
            var card = new Border { Style = (Style)FindResource(StringTable.CardStyleKey()), Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Stretch };
            var stack = new StackPanel();
            card.Child = stack;
            stack.Children.Add(new TextBlock { Text = service.Name, FontSize = 16, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = service.Description, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource(StringTable.StringAt415()), Margin = new Thickness(0, 4, 0, 8) });
            var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(statusText);

            var autoStart = new CheckBox
            {
                Content = StringTable.AutoStartLabel(),
                Margin = new Thickness(0, 0, 0, 8),
                IsChecked = _settings.GetBool(StringTable.CachedString17(), service.Key + StringTable.AutoStartSuffix(), false),
            };
            // The auto-start flag is written as soon as the box is toggled, with no separate save
            // step.
            autoStart.Checked += (s, args) => _settings.Set(StringTable.CachedString17(), service.Key + StringTable.AutoStartSuffix(), StringTable.CachedString70());
            autoStart.Unchecked += (s, args) => _settings.Set(StringTable.CachedString17(), service.Key + StringTable.AutoStartSuffix(), StringTable.CachedString69());
            stack.Children.Add(autoStart);

            TextBox portBox = null;
            // Only the service whose key matches ApiServiceKey gets a port box; for others portBox
            // stays null and the start handler skips the port step.
            if (service.Key == StringTable.ApiServiceKey())
            {
                var portRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                portRow.Children.Add(new TextBlock { Text = StringTable.PortLabel(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                portBox = new TextBox { Width = 80, Text = _settings.Get(StringTable.CachedString17(), StringTable.ApiPortKey(), StringTable.ApiPortDefault()) };
                portRow.Children.Add(portBox);
                portRow.Children.Add(new TextBlock { Text = StringTable.PortHint(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = (Brush)FindResource(StringTable.StringAt415()) });
                stack.Children.Add(portRow);
            }

            var buttons = new WrapPanel();
            var startButton = new Button { Content = StringTable.StartLabel(), MinWidth = 110, Margin = new Thickness(0, 0, 8, 0), Background = (Brush)FindResource(StringTable.StringAt418()), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
            var stopButton = new Button { Content = StringTable.StopLabel(), MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
            var openButton = new Button { Content = StringTable.OpenLabel(), MinWidth = 140, Margin = new Thickness(0, 0, 8, 0) };
            buttons.Children.Add(startButton);
            buttons.Children.Add(stopButton);
            buttons.Children.Add(openButton);
            stack.Children.Add(buttons);

            // Shared by the initial draw and every button. It derives the status text, colour and
            // button states from IsRunning. The open button is shown only when the service runs
            // and reports a URL.
            Action refresh = () =>
            {
                statusText.Text = (service.IsRunning ? StringTable.RunningPrefix() : StringTable.StringAt3800()) + service.Status;
                statusText.Foreground = (Brush)FindResource(service.IsRunning ? StringTable.StringAt418() : StringTable.StringAt415());
                startButton.IsEnabled = !service.IsRunning;
                stopButton.IsEnabled = service.IsRunning;
                openButton.Visibility = service.IsRunning && !string.IsNullOrEmpty(service.Url) ? Visibility.Visible : Visibility.Collapsed;
            };
            startButton.Click += (s, args) =>
            {
                // The port is saved only if it parses to 1..65535. For example, "8080" is stored,
                // while "70000" or "abc" leave the stored port unchanged. Either way the start
                // attempt continues.
                if (portBox != null && int.TryParse(portBox.Text.Trim(), out var port) && port > 0 && port < 65536)
                    _settings.Set(StringTable.CachedString17(), StringTable.ApiPortKey(), port.ToString());
                // Start reports failure either by returning a message or by throwing; both end up
                // in error.
                string error = null;
                try { error = service.Start(); }
                catch (Exception ex) { error = ex.Message; }
                refresh();
                // Written after refresh so the error text is not replaced by the ordinary status
                // line.
                if (error != null) statusText.Text = StringTable.StringAt3801() + error;
            };
            stopButton.Click += (s, args) =>
            {
                try { service.Stop(); }
                catch (Exception) { }
                refresh();
            };
            openButton.Click += (s, args) =>
            {
                try { Process.Start(new ProcessStartInfo { FileName = service.Url, UseShellExecute = true }); }
                catch (Exception ex) { statusText.Text = StringTable.StringAt3802() + ex.Message; }
            };
            refresh();
            appServicesPanel.Children.Add(card);
        }
        // With no services, a single placeholder text replaces the card list.
        if (AppServices.All.Count == 0)
            appServicesPanel.Children.Add(new TextBlock { Text = StringTable.NoAppServices(), Foreground = (Brush)FindResource(StringTable.StringAt415()) });
    }

    /// <summary>
    /// Shows the path and engine. The note and the reset button depend on whether the path
    /// configuration file exists, that is, whether a custom path is stored.
    /// </summary>
    private void ShowDbPath()
    {
        dbPathText.Text = Db.DefaultPath();
        dbEngineText.Text = StringTable.DbEngineLabel() + Db.Engine + (File.Exists(Db.PathConfigFile) ? StringTable.DbPathCustomNote() : StringTable.DbPathDefaultNote());
        dbResetPathButton.IsEnabled = File.Exists(Db.PathConfigFile);
    }

    /// <summary>
    /// Demo data is loaded only into an empty database and only after confirmation. The lists that
    /// show the new data are refreshed afterwards.
    /// </summary>
    private void FillDemoContent(object sender, RoutedEventArgs e)
    {
        if (!DemoContent.IsEmpty(_repo.Db))
        {
            MessageBox.Show(StringTable.DemoNotEmpty(), StringTable.DemoTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(StringTable.DemoConfirm(), StringTable.DemoTitle(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Apply returns the number shown in the completion message.
            var count = DemoContent.Apply(_repo.Db, _admin.Id);
            RefreshItems();
            RefreshGroups();
            RefreshPartners();
            RefreshHome();
            MessageBox.Show(StringTable.DemoDonePrefix() + count + StringTable.DemoDoneSuffix(), StringTable.DemoTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.DemoFailed() + ex.Message, StringTable.DemoTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only the stored default path changes through Db.SetDefaultPath; this window keeps working
    /// with the _db it was given.
    /// </summary>
    private void OpenDbFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = StringTable.StringAt612(), Filter = StringTable.StringAt613() };
        if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
        Db.SetDefaultPath(dialog.FileName);
        ShowDbPath();
        MessageBox.Show(StringTable.DbOpenedPrefix() + dialog.FileName + StringTable.DbOpenedSuffix(), StringTable.DbPathTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void NewDbFile(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Title = StringTable.NewDbTitle(), Filter = StringTable.NewDbFilter(), FileName = StringTable.NewDbFileName() };
        if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
        // An existing file at the chosen path needs a second confirmation before it becomes the
        // default path.
        if (File.Exists(dialog.FileName) && MessageBox.Show(StringTable.NewDbOverwrite(), StringTable.NewDbOverwriteTitle(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Db.SetDefaultPath(dialog.FileName);
        ShowDbPath();
        MessageBox.Show(StringTable.NewDbSetPrefix() + dialog.FileName + StringTable.NewDbSetSuffix(), StringTable.DbPathTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ResetDbPath(object sender, RoutedEventArgs e)
    {
        // Passing null clears the stored path, after which ShowDbPath disables the reset button if
        // the configuration file is gone.
        Db.SetDefaultPath(null);
        ShowDbPath();
        MessageBox.Show(StringTable.DbPathResetDone(), StringTable.DbPathTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Inverse of the mapping in RoleTabs: price decimals are the index plus 2, with an unselected
    /// box counting as index 0. Quantity decimals take the raw index.
    /// </summary>
    private void SaveFormat(object sender, RoutedEventArgs e)
    {
        var priceDecimals = Math.Max(priceDecimalsBox.SelectedIndex, 0) + 2;
        var qtyDecimals = qtyDecimalsBox.SelectedIndex;
        _settings.Set(StringTable.CachedString74(), StringTable.CachedString75(), priceDecimals.ToString());
        _settings.Set(StringTable.CachedString74(), StringTable.CachedString77(), qtyDecimals.ToString());
        // Fmt is static, so the new precision applies to every later formatting call. The three
        // refreshes below redraw amounts already on screen.
        Fmt.PriceDecimals = priceDecimals;
        Fmt.QtyDecimals = qtyDecimals;
        formatInfoText.Text = StringTable.FormatSaved();
        RefreshHome();
        RefreshItems();
        RefreshCash(null, null);
    }

    /// <summary>
    /// Each admin extension at or below the user's role gets a setup tab. If CreateView throws, the
    /// tab shows the error text instead, and the remaining extensions still load.
    /// </summary>
    private void LoadExtensions()
    {
        foreach (var extension in Modules.Admin)
        {
            if (_admin.Role < extension.MinRole) continue;
            FrameworkElement view;
            try { view = extension.CreateView(this, _admin); }
            catch (Exception ex) { view = new TextBlock { Text = StringTable.ExtensionFailed() + ex.Message, Margin = new Thickness(12) }; }
            setupTabControl.Items.Add(new TabItem { Header = extension.Title, ToolTip = extension.Description, Content = view });
        }
    }

    /// <summary>
    /// Redraws the home tab: today's sales and count, cash balance, fiscal buttons, the
    /// unknown-sales and unknown-codes counters, and the device line.
    /// </summary>
    private void RefreshHome()
    {
        userNameText.Text = StringTable.UserPrefix() + _admin.DisplayName;
        RefreshFiscalButtons();
        RefreshUnknownSales();
        _repo.TodayStats(out long salesCents, out int count);
        salesTodayText.Text = Fmt.Money(salesCents);
        countTodayText.Text = count.ToString();
        cashBalanceText.Text = Fmt.Money(_cashBook.BalanceCents());
        try
        {
            // Any device error only changes the device line, so the rest of the home tab still
            // fills.
            var info = _device().GetInfo();
            deviceInfoText.Text = info.Model + StringTable.CachedString41() + info.SerialNumber;
        }
        catch (Exception)
        {
            deviceInfoText.Text = StringTable.DeviceUnavailable();
        }
    }

    private void RefreshItems()
    {
        // Runs on every keystroke of the search box through ItemSearchChanged; the trimmed text is
        // the filter.
        itemsGrid.ItemsSource = _repo.Items(itemSearchBox.Text.Trim());
    }

    private void ItemSearchChanged(object sender, TextChangedEventArgs e) => RefreshItems();

    private void AddItem(object sender, RoutedEventArgs e)
    {
        // A null item makes the editor create a new one; the grid reloads only when the dialog
        // returns true.
        if (new ItemEditWindow(_repo, _admin, null) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshItems();
    }

    private void EditItem(object sender, RoutedEventArgs e)
    {
        if (itemsGrid.SelectedItem is not ItemRow row) return;
        // The item is re-read by Id rather than taken from the grid row, so the editor gets the
        // full stored record.
        if (new ItemEditWindow(_repo, _admin, _repo.GetItem(row.Id)) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshItems();
    }

    private void ImportItems(object sender, RoutedEventArgs e)
    {
        var import = new ItemImportWindow(_repo, _admin) { Owner = this };
        import.ShowDialog();
        // Imported is checked whatever the dialog result was; groups reload too because an import
        // can add groups.
        if (import.Imported)
        {
            RefreshItems();
            RefreshGroups();
        }
    }

    /// <summary>
    /// Exports item images to the configured folder and then opens that folder in Explorer.
    /// </summary>
    private void ExportImages(object sender, RoutedEventArgs e)
    {
        var folder = ItemImageFolder.Folder(_settings);
        try
        {
            var result = ItemImageFolder.Export(new ItemImageRepository(_repo.Db), folder);
            // result.Key feeds the exported count. result.Value feeds the skipped part, which
            // appears only when it is above zero.
            MessageBox.Show(StringTable.ImagesExportedPrefix() + result.Key + StringTable.ImagesExportedFolder() + folder
                + (result.Value > 0 ? StringTable.ImagesSkippedPrefix() + result.Value + StringTable.ImagesSkippedSuffix() : StringTable.CachedString19()),
                StringTable.ImagesExportTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            Process.Start(StringTable.ExplorerExe(), StringTable.StringAt506() + folder + StringTable.StringAt506());
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.ImagesError() + ex.Message, StringTable.ImagesExportTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The first run only creates the missing folder and opens it, returning without importing, so
    /// the user can fill it first.
    /// </summary>
    private void ImportImages(object sender, RoutedEventArgs e)
    {
        var folder = ItemImageFolder.Folder(_settings);
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
            MessageBox.Show(StringTable.ImagesFolderCreatedPrefix() + folder + StringTable.ImagesFolderCreatedSuffix(), StringTable.ImagesImportTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            Process.Start(StringTable.ExplorerExe(), StringTable.StringAt506() + folder + StringTable.StringAt506());
            return;
        }
        if (MessageBox.Show(StringTable.ImagesImportConfirmPrefix() + folder + StringTable.ImagesImportConfirmSuffix(), StringTable.ImagesImportTitle(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            var result = ItemImageFolder.Import(new ItemImageRepository(_repo.Db), folder, _admin.Id);
            var message = StringTable.ImagesSetPrefix() + result.Set + StringTable.CachedString224();
            // Unknown names are listed up to 12, with a "more" suffix beyond that; 15 unknown
            // files show 12 names plus the suffix. Broken files list up to 8 names with no suffix.
            if (result.Unknown.Count > 0)
                message = message + StringTable.ImagesUnknownPrefix() + result.Unknown.Count + StringTable.ImagesCountSuffix()
                    + string.Join(StringTable.ImagesNameSeparator(), result.Unknown.Take(12))
                    + (result.Unknown.Count > 12 ? StringTable.ImagesMoreSuffix() : StringTable.CachedString19());
            if (result.Broken.Count > 0)
                message = message + StringTable.ImagesBrokenPrefix() + result.Broken.Count + StringTable.ImagesCountSuffix()
                    + string.Join(StringTable.ImagesNameSeparator(), result.Broken.Take(8));
            // The warning icon is used when any file was unknown or broken; otherwise the
            // information icon.
            MessageBox.Show(message, StringTable.ImagesImportTitle(), MessageBoxButton.OK,
                result.Unknown.Count + result.Broken.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            RefreshItems();
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.ImagesError() + ex.Message, StringTable.ImagesImportTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rebuilds the price-rule grid and the summary line under it.
    /// </summary>
    private void RefreshRules()
    {
        if (_rules == null) _rules = new PriceRuleRepository(_repo.Db);
        var groupNames = _repo.Groups(null).ToDictionary(g => g.Id, g => g.Name);
        // Turns a term's kind and target id into display text. Group kinds look up a dictionary
        // built once per refresh, item kinds read the item by id, and any miss shows the id with a
        // prefix.
        Func<int, int?, string> describe = (kind, id) =>
        {
            // A term without an id shows StringTable.CachedString38.
            if (!id.HasValue) return StringTable.CachedString38();
            var termKind = (PriceRuleTermKind)kind;
            if (termKind == PriceRuleTermKind.ItemGroup || termKind == PriceRuleTermKind.DocContainsGroup)
                return groupNames.ContainsKey(id.Value) ? groupNames[id.Value] : StringTable.UnknownIdPrefix() + id;
            if (termKind == PriceRuleTermKind.Item || termKind == PriceRuleTermKind.DocContainsItem)
            {
                var item = _repo.GetItem(id.Value);
                if (item != null) return item.Code + StringTable.CachedString211() + item.Name;
                return StringTable.UnknownIdPrefix() + id;
            }
            return StringTable.UnknownIdPrefix() + id;
        };

        // Terms split into conditions and exceptions by IsException. ValidText joins three
        // optional parts. The date range is left blank only when both ends are empty, and a single
        // missing end shows StringAt601. The time window appears only when TimeFrom is set. Days
        // appear unless the mask is 127, meaning all seven bits.
        var rows = _rules.GetAll().Select(rule => new RuleRow
        {
            Rule = rule,
            CondText = string.Join(StringTable.TermSeparator(), rule.Terms.Where(t => !t.IsException).Select(t => PriceRuleEngine.DescribeTerm(t, describe))),
            ExcText = string.Join(StringTable.TermSeparator(), rule.Terms.Where(t => t.IsException).Select(t => PriceRuleEngine.DescribeTerm(t, describe))),
            ActionText = PriceRuleEngine.DescribeAction(rule),
            ValidText = (string.IsNullOrEmpty(rule.ValidFrom) && string.IsNullOrEmpty(rule.ValidTo)
                    ? StringTable.CachedString19()
                    : (rule.ValidFrom ?? StringTable.StringAt601()) + StringTable.RangeSeparator() + (rule.ValidTo ?? StringTable.StringAt601()))
                + (string.IsNullOrEmpty(rule.TimeFrom) ? StringTable.CachedString19() : StringTable.CachedString211() + rule.TimeFrom + StringTable.StringAt3803() + rule.TimeTo)
                + (rule.DaysOfWeek == 127 ? StringTable.CachedString19() : StringTable.StringAt3804() + DaysText(rule.DaysOfWeek)),
        }).ToList();
        priceRulesGrid.ItemsSource = rows;

        // The summary combines the frozen-license note, whether advanced fields are shown, and
        // whether rules apply automatically.
        var showAdvanced = _settings.GetBool(StringTable.CachedString74(), StringTable.ShowAdvancedKey(), true);
        priceRuleSummaryText.Text = (LicenseGate.IsFrozen ? StringTable.FrozenRulesNote() : StringTable.CachedString19())
            + (showAdvanced ? StringTable.AdvancedShownNote() : StringTable.AdvancedHiddenNote())
            + StringTable.StringAt558()
            + (_settings.GetBool(StringTable.CachedString74(), StringTable.RulesAutoApplyKey(), false) ? StringTable.RulesAutoApplyOn() : StringTable.RulesAutoApplyOff());
    }

    /// <summary>
    /// Bit i of the mask selects names[i]. For example, mask 5 (bits 0 and 2) gives DayName1 and
    /// DayName3 joined by the list separator, and mask 0 gives empty text.
    /// </summary>
    private static string DaysText(int mask)
    {
        string[] names =
        {
            StringTable.DayName1(), StringTable.DayName2(), StringTable.DayName3(), StringTable.DayName4(),
            StringTable.DayName5(), StringTable.DayName6(), StringTable.DayName7(),
        };
        var days = new List<string>();
        for (var i = 0; i < 7; i++)
        {
            // Shift binds tighter than &, so this tests bit i of mask.
            if ((mask & 1 << i) != 0) days.Add(names[i]);
        }
        return string.Join(StringTable.ListSeparator(), days);
    }

    private void AddRule(object sender, RoutedEventArgs e)
    {
        if (new PriceRuleEditWindow(_rules, _repo, _admin, null) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshRules();
    }

    private void EditRule(object sender, RoutedEventArgs e)
    {
        if (priceRulesGrid.SelectedItem is not RuleRow row) return;
        if (new PriceRuleEditWindow(_rules, _repo, _admin, _rules.Get(row.Id)) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshRules();
    }

    /// <summary>
    /// Copies the selected rule into a new editor. The rule and term ids are zeroed so no stored id
    /// carries over. The copy is renamed with a suffix and starts inactive. Nothing is stored
    /// unless the editor returns true.
    /// </summary>
    private void CopyRule(object sender, RoutedEventArgs e)
    {
        if (priceRulesGrid.SelectedItem is not RuleRow row) return;
        var rule = _rules.Get(row.Id);
        rule.Id = 0;
        rule.Name = rule.Name + StringTable.CopySuffix();
        rule.IsActive = false;
        foreach (var term in rule.Terms)
        {
            term.Id = 0;
            term.RuleId = 0;
        }
        if (new PriceRuleEditWindow(_rules, _repo, _admin, rule) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshRules();
    }

    private void ToggleRule(object sender, RoutedEventArgs e)
    {
        if (priceRulesGrid.SelectedItem is not RuleRow row) return;
        // While the license is frozen, a rule may be activated only if no other rule is active,
        // which limits a frozen installation to one active rule. Deactivating is never blocked.
        if (!row.Rule.IsActive && LicenseGate.IsFrozen && _rules.GetActive().Any(r => r.Id != row.Id))
        {
            MessageBox.Show(StringTable.RuleActivateFrozen(), StringTable.PriceRulesTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Flips the stored state and records the user.
        _rules.SetActive(row.Id, !row.Rule.IsActive, _admin.Id);
        RefreshRules();
    }

    private void DeleteRule(object sender, RoutedEventArgs e)
    {
        if (priceRulesGrid.SelectedItem is not RuleRow row) return;
        // Deletion needs confirmation naming the rule.
        if (MessageBox.Show(StringTable.RuleDeletePrefix() + row.Name + StringTable.RuleDeleteSuffix(), StringTable.PriceRulesTitle(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _rules.Delete(row.Id, _admin.Id);
        RefreshRules();
    }

    /// <summary>
    /// Defaults when nothing is stored: hints, advanced fields, header and footer on; debug log
    /// off.
    /// </summary>
    private void LoadGeneralOptions()
    {
        showHintsBox.IsChecked = _settings.GetBool(StringTable.CachedString74(), StringTable.ShowHintsKey(), true);
        showAdvancedBox.IsChecked = _settings.GetBool(StringTable.CachedString74(), StringTable.ShowAdvancedKey(), true);
        debugLogBox.IsChecked = _settings.GetBool(StringTable.CachedString17(), StringTable.CachedString94(), false);
        printHeaderBox.IsChecked = _settings.GetBool(StringTable.CachedString17(), StringTable.PrintHeaderKey(), true);
        printFooterBox.IsChecked = _settings.GetBool(StringTable.CachedString17(), StringTable.PrintFooterKey(), true);
    }

    /// <summary>
    /// Fills the company form from the invoice issuer settings and the invoice number range.
    /// </summary>
    private void LoadCompany()
    {
        var issuer = InvoiceRepository.IssuerFrom(_settings);
        companyNameBox.Text = issuer.Name;
        companyEikBox.Text = issuer.Eik;
        vatNumberBox.Text = issuer.VatNo;
        vatRegisteredBox.IsChecked = issuer.VatRegistered;
        molBox.Text = issuer.Mol;
        cityBox.Text = issuer.City;
        addressBox.Text = issuer.Address;
        ibanBox.Text = issuer.Iban;
        bankBox.Text = issuer.Bank;
        placeBox.Text = issuer.Place;
        invoiceStartBox.Text = _settings.Get(StringTable.CachedString74(), StringTable.InvoiceStartKey(), StringTable.CachedString70());
        invoiceEndBox.Text = _settings.Get(StringTable.CachedString74(), StringTable.InvoiceEndKey(), StringTable.CachedString19());
        // The on-device invoice option reads the same setting SaveCompany writes under
        // OnDeviceAllowedKey.
        invoiceVatBox.IsChecked = InvoiceActions.IsOnDeviceAllowed(_settings);
    }

    /// <summary>
    /// Validates the invoice range before writing anything, so a bad range saves no field. The
    /// start must be 1..9,999,999,999. The end may be blank, but if given it must be at least the
    /// start and within the same limit. For example, start 100 with end 50 is rejected.
    /// </summary>
    private void SaveCompany(object sender, RoutedEventArgs e)
    {
        if (!long.TryParse(invoiceStartBox.Text.Trim(), out var start) || start < 1 || start > 9999999999L)
        {
            invoiceStatusText.Foreground = (Brush)FindResource(StringTable.StringAt384());
            invoiceStatusText.Text = StringTable.InvoiceStartInvalid();
            return;
        }
        long end = 0;
        var endText = invoiceEndBox.Text.Trim();
        if (endText.Length > 0 && (!long.TryParse(endText, out end) || end < start || end > 9999999999L))
        {
            invoiceStatusText.Foreground = (Brush)FindResource(StringTable.StringAt384());
            invoiceStatusText.Text = StringTable.InvoiceEndInvalid();
            return;
        }

        var scope = StringTable.CachedString74();
        // A blank end is stored as CachedString19 rather than as a number.
        _settings.Set(scope, StringTable.InvoiceEndKey(), endText.Length > 0 ? end.ToString() : StringTable.CachedString19());
        _settings.Set(scope, StringTable.OnDeviceAllowedKey(), invoiceVatBox.IsChecked.GetValueOrDefault() ? StringTable.CachedString70() : StringTable.CachedString69());
        _settings.Set(scope, StringTable.CompanyNameKey(), companyNameBox.Text.Trim());
        _settings.Set(scope, StringTable.CompanyEikKey(), companyEikBox.Text.Trim());
        var vatRegistered = vatRegisteredBox.IsChecked.GetValueOrDefault();
        _settings.Set(scope, StringTable.VatNumberKey(), vatNumberBox.Text.Trim());
        _settings.Set(scope, StringTable.VatRegisteredKey(), vatRegistered ? StringTable.CachedString70() : StringTable.CachedString69());
        _settings.Set(scope, StringTable.MolKey(), molBox.Text.Trim());
        _settings.Set(scope, StringTable.CityKey(), cityBox.Text.Trim());
        _settings.Set(scope, StringTable.AddressKey(), addressBox.Text.Trim());
        _settings.Set(scope, StringTable.IbanKey(), ibanBox.Text.Trim());
        _settings.Set(scope, StringTable.BankKey(), bankBox.Text.Trim());
        _settings.Set(scope, StringTable.PlaceKey(), placeBox.Text.Trim());
        _settings.Set(scope, StringTable.InvoiceStartKey(), start.ToString());

        invoiceStatusText.Foreground = (Brush)FindResource(StringTable.StringAt418());
        // After saving, the status warns about a missing name or EIK, a VAT number missing while
        // VAT-registered, a VAT number present while not registered, and few invoice numbers left.
        invoiceStatusText.Text = StringTable.SavedText()
            + (string.IsNullOrWhiteSpace(companyNameBox.Text) || string.IsNullOrWhiteSpace(companyEikBox.Text) ? StringTable.CompanyMissingNote() : StringTable.CachedString19())
            + (vatRegistered && string.IsNullOrWhiteSpace(vatNumberBox.Text) ? StringTable.VatNumberMissingNote() : StringTable.CachedString19())
            + (!vatRegistered && !string.IsNullOrWhiteSpace(vatNumberBox.Text) ? StringTable.VatNumberUnusedNote() : StringTable.CachedString19())
            + InvoiceNumbersLeftText(new InvoiceRepository(_db).NosLeft());
    }

    /// <summary>
    /// No text when the count is unknown or above 100. Zero and one have their own messages; 2..100
    /// shows the number, so 37 gives prefix, 37, suffix.
    /// </summary>
    internal static string InvoiceNumbersLeftText(long? left)
    {
        if (!left.HasValue || left.Value > 100) return StringTable.CachedString19();
        if (left.Value == 0) return StringTable.NoNumbersLeft();
        if (left.Value == 1) return StringTable.OneNumberLeft();
        return StringTable.NumbersLeftPrefix() + left.Value + StringTable.NumbersLeftSuffix();
    }

    /// <summary>
    /// Each check box is stored through the same on/off pair of strings that the GetBool reads in
    /// LoadGeneralOptions use.
    /// </summary>
    private void SaveGeneralOptions(object sender, RoutedEventArgs e)
    {
        _settings.Set(StringTable.CachedString74(), StringTable.ShowHintsKey(), showHintsBox.IsChecked.GetValueOrDefault() ? StringTable.CachedString70() : StringTable.CachedString69());
        _settings.Set(StringTable.CachedString74(), StringTable.ShowAdvancedKey(), showAdvancedBox.IsChecked.GetValueOrDefault() ? StringTable.CachedString70() : StringTable.CachedString69());
        _settings.Set(StringTable.CachedString17(), StringTable.CachedString94(), debugLogBox.IsChecked.GetValueOrDefault() ? StringTable.CachedString70() : StringTable.CachedString69());
        _settings.Set(StringTable.CachedString17(), StringTable.PrintHeaderKey(), printHeaderBox.IsChecked.GetValueOrDefault() ? StringTable.CachedString70() : StringTable.CachedString69());
        _settings.Set(StringTable.CachedString17(), StringTable.PrintFooterKey(), printFooterBox.IsChecked.GetValueOrDefault() ? StringTable.CachedString70() : StringTable.CachedString69());
        formatStatusText.Text = StringTable.OptionsSaved();
        // The rules summary shows the ShowAdvanced value, so it is redrawn.
        RefreshRules();
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window unless a child control has already handled the key.
        if (e.Key != Key.Escape || e.Handled) return;
        e.Handled = true;
        Close();
    }

    private void PasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            // Enter in the password box runs the unlock handler; null args are fine because it
            // never reads them.
            UnlockAdvanced(sender, null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// On a wrong password the box is cleared and an error shown. On success the unlock is audited,
    /// the advanced editors are loaded, and the password panel gives way to the security content.
    /// </summary>
    private void UnlockAdvanced(object sender, RoutedEventArgs e)
    {
        if (!AdvancedSettings.CheckPassword(passwordBox.Password))
        {
            passwordStatusText.Text = StringTable.CachedString196();
            passwordBox.Clear();
            return;
        }
        passwordBox.Clear();
        passwordStatusText.Text = StringTable.CachedString19();
        try
        {
            // An audit failure is swallowed so unlocking does not depend on the audit write.
            _repo.AuditNote(_admin.Id, StringTable.AuditSettingsArea(), StringTable.AuditUnlockAction(), StringTable.AuditUnlockPrefix() + _admin.UserName + StringTable.StringAt498());
        }
        catch (Exception) { }
        LoadAdvanced();
        passwordPanel.Visibility = Visibility.Collapsed;
        securityContentPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds the advanced editors once; later calls return at once because _advFields is filled.
    /// </summary>
    private void BuildAdvanced()
    {
        if (_advFields.Count > 0) return;
        var first = true;
        _advSections.Clear();
        foreach (var group in AdvancedCatalog.Groups)
        {
            var entry = new AdvGroupEntry { Title = group.Title, Note = group.Note ?? StringTable.CachedString19() };
            // Only the first group header has no top margin.
            entry.Header = new TextBlock { Text = group.Title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, first ? 0 : 16, 0, 2) };
            advancedSettingsPanel.Children.Add(entry.Header);
            first = false;
            if (!string.IsNullOrEmpty(group.Note))
            {
                entry.NoteText = new TextBlock { Text = group.Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4), Foreground = (Brush)FindResource(StringTable.StringAt415()) };
                advancedSettingsPanel.Children.Add(entry.NoteText);
            }
            // The preset bar appears only for groups with built-in presets or a profiles key.
            if (group.Presets.Count > 0 || !string.IsNullOrEmpty(group.ProfilesKey))
            {
                entry.Profiles = BuildPresetBar(group);
                advancedSettingsPanel.Children.Add(entry.Profiles);
            }
            foreach (var setting in group.Settings)
            {
                // Settings of modules that are not installed get no editor, so AdvShown, save and
                // revert all skip them.
                if (setting.Module != null && !Modules.Has(setting.Module)) continue;
                var row = BuildSettingRow(setting);
                advancedSettingsPanel.Children.Add(row);
                // The search text joins title, help, key, group title and every option label,
                // lowercased, so a search can match any of them.
                var text = new StringBuilder(setting.Title).Append(' ').Append(setting.Help ?? StringTable.CachedString19())
                    .Append(' ').Append(setting.Key).Append(' ').Append(group.Title);
                if (setting.Options != null)
                {
                    foreach (var option in setting.Options) text.Append(' ').Append(option.Label);
                }
                entry.Rows.Add(new KeyValuePair<FrameworkElement, string>(row, text.ToString().ToLowerInvariant()));
            }
            _advSections.Add(entry);
        }
        // Applies whatever is already in the search box to the new rows.
        FilterAdvanced(advancedSearchBox != null ? advancedSearchBox.Text : StringTable.CachedString19());
    }

    private void AdvancedSearchChanged(object sender, TextChangedEventArgs e) => FilterAdvanced(advancedSearchBox.Text);

    private void ClearAdvancedSearch(object sender, RoutedEventArgs e)
    {
        advancedSearchBox.Text = StringTable.CachedString19();
        advancedSearchBox.Focus();
    }

    /// <summary>
    /// Words split on spaces and tabs, and every word must occur (AND). If the group title and note
    /// contain all words, the whole group shows. For example, "print footer" shows a row only if
    /// its text contains both words. A section whose rows are all hidden hides its header, note and
    /// preset bar too.
    /// </summary>
    private void FilterAdvanced(string search)
    {
        var words = (search ?? StringTable.CachedString19()).ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var section in _advSections)
        {
            var groupText = (section.Title + StringTable.CachedString211() + section.Note).ToLowerInvariant();
            var groupMatch = words.Length != 0 && words.All(w => groupText.Contains(w));
            var shown = 0;
            foreach (var row in section.Rows)
            {
                var visible = words.Length == 0 || groupMatch || words.All(w => row.Value.Contains(w));
                row.Key.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible) shown++;
            }
            var visibility = shown > 0 ? Visibility.Visible : Visibility.Collapsed;
            section.Header.Visibility = visibility;
            if (section.NoteText != null) section.NoteText.Visibility = visibility;
            if (section.Profiles != null) section.Profiles.Visibility = visibility;
        }
    }

    /// <summary>
    /// One preset bar per group. The combo lists built-in presets, each prefixed with StringAt3805,
    /// then the user profiles stored under ProfilesKeyPrefix plus the group's profiles key.
    /// Applying writes only to the editors; settings are persisted later by SaveAdvanced.
    /// </summary>
    private FrameworkElement BuildPresetBar(AdvGroup group)
    {
        var muted = (Brush)FindResource(StringTable.StringAt415());
        var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 8) };
        var bar = new WrapPanel();
        bar.Children.Add(new TextBlock { Text = StringTable.PresetLabel(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        var presetBox = new ComboBox { MinWidth = 280, Margin = new Thickness(0, 2, 6, 2), VerticalContentAlignment = VerticalAlignment.Center };
        bar.Children.Add(presetBox);
        var helpText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, MaxWidth = 680, Foreground = muted, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0) };
        var profilesKey = string.IsNullOrEmpty(group.ProfilesKey) ? null : StringTable.ProfilesKeyPrefix() + group.ProfilesKey;

        // Reads the stored profiles afresh on each call, so save and delete work on current data.
        Func<List<AdvPreset>> loadProfiles = () => profilesKey != null
            ? AdvProfiles.Parse(_settings.Get(StringTable.CachedString74(), profilesKey, StringTable.CachedString19()))
            : new List<AdvPreset>();

        // Refills the combo and selects the first entry, which raises SelectionChanged and updates
        // the help text.
        Action reload = () =>
        {
            presetBox.Items.Clear();
            foreach (var preset in group.Presets)
                presetBox.Items.Add(new ComboBoxItem { Content = StringTable.StringAt3805() + preset.Title, Tag = preset });
            foreach (var preset in loadProfiles())
                presetBox.Items.Add(new ComboBoxItem { Content = preset.Title, Tag = preset });
            if (presetBox.Items.Count > 0) presetBox.SelectedIndex = 0;
        };

        Func<AdvPreset> selected = () => (presetBox.SelectedItem as ComboBoxItem)?.Tag as AdvPreset;

        // Shows the preset's own help or, when it has none, the titles of the settings it changes.
        // A key not in the catalog is shown as the key itself.
        presetBox.SelectionChanged += (s, args) =>
        {
            var preset = selected();
            helpText.Text = preset == null
                ? StringTable.CachedString19()
                : !string.IsNullOrEmpty(preset.Help)
                    ? preset.Help
                    : StringTable.StringAt3806() + string.Join(StringTable.CachedString251(), preset.Values.Select(v =>
                    {
                        var setting = AdvancedCatalog.Find(v.Key);
                        return setting == null ? v.Key : setting.Title;
                    })) + StringTable.CachedString224();
        };

        // Writes each normalized value into its editor with marks suppressed, then recomputes all
        // marks once. Keys without an editor in this window are ignored.
        Action<IEnumerable<KeyValuePair<string, string>>, string> apply = (values, message) =>
        {
            _advPopulating = true;
            foreach (var pair in values)
            {
                var setting = AdvancedCatalog.Find(pair.Key);
                if (setting != null && _advFields.ContainsKey(setting.Key)) WriteAdvValue(setting, setting.Normalize(pair.Value));
            }
            _advPopulating = false;
            UpdateAdvMarks();
            advancedStatusText.Text = message;
        };

        var applyButton = new Button { Content = StringTable.ApplyPresetLabel(), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 2, 6, 2) };
        applyButton.Click += (s, args) =>
        {
            var preset = selected();
            if (preset == null) return;
            apply(preset.Values, StringTable.StringAt3807() + preset.Title + StringTable.StringAt3808());
        };
        bar.Children.Add(applyButton);

        if (profilesKey != null)
        {
            var saveButton = new Button { Content = StringTable.SaveProfileLabel(), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 2, 6, 2), ToolTip = StringTable.SaveProfileTip() };
            // Saves the current editor values of this group's shown settings as a named profile. A
            // name matching a built-in preset, ignoring case, is refused. A profile with the same
            // name, ignoring case, is replaced. Unlike setting values, the profile list is stored
            // at once.
            saveButton.Click += (s, args) =>
            {
                var name = AskName(StringTable.StringAt3809(), StringTable.StringAt3810(), StringTable.CachedString19());
                if (string.IsNullOrWhiteSpace(name)) return;
                name = AdvProfiles.Clean(name);
                if (group.Presets.Any(p => string.Equals(p.Title, name, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(this, StringTable.StringAt3811(), StringTable.StringAt3812(), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var profiles = loadProfiles();
                profiles.RemoveAll(p => string.Equals(p.Title, name, StringComparison.OrdinalIgnoreCase));
                var profile = new AdvPreset { Title = name };
                foreach (var setting in group.Settings)
                {
                    if (_advFields.ContainsKey(setting.Key)) profile.Values[setting.Key] = ReadAdvValue(setting);
                }
                profiles.Add(profile);
                _settings.Set(StringTable.CachedString74(), profilesKey, AdvProfiles.Serialize(profiles));
                try
                {
                    // The name goes through a Replace before being put into the audit text; audit
                    // failures are ignored.
                    _repo.AuditNote(_admin.Id, StringTable.AuditSettingsArea(), StringTable.StringAt3813(),
                        StringTable.StringAt3814() + group.ProfilesKey + StringTable.StringAt3815() + name.Replace(StringTable.StringAt506(), StringTable.StringAt3750()) + StringTable.StringAt498());
                }
                catch (Exception) { }
                reload();
                // Selects the just-saved profile by exact title after the reload.
                foreach (ComboBoxItem item in presetBox.Items)
                {
                    if (item.Tag is AdvPreset saved && saved.Title == name) presetBox.SelectedItem = item;
                }
                advancedStatusText.Text = StringTable.StringAt3816() + name + StringTable.ProfileSavedSuffix();
            };
            bar.Children.Add(saveButton);

            var deleteButton = new Button { Content = StringTable.DeleteProfileLabel(), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 2, 6, 2) };
            // Built-in presets cannot be deleted. Removal matches the title exactly,
            // case-sensitively, unlike the case-insensitive replace on save.
            deleteButton.Click += (s, args) =>
            {
                var preset = selected();
                if (preset == null) return;
                if (group.Presets.Contains(preset))
                {
                    MessageBox.Show(this, StringTable.StringAt3817(), StringTable.StringAt3812(), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (MessageBox.Show(this, StringTable.StringAt3818() + preset.Title + StringTable.StringAt3819(), StringTable.StringAt3812(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                var profiles = loadProfiles();
                profiles.RemoveAll(p => p.Title == preset.Title);
                _settings.Set(StringTable.CachedString74(), profilesKey, AdvProfiles.Serialize(profiles));
                try
                {
                    _repo.AuditNote(_admin.Id, StringTable.AuditSettingsArea(), StringTable.StringAt3820(),
                        StringTable.StringAt3814() + group.ProfilesKey + StringTable.StringAt3815() + preset.Title.Replace(StringTable.StringAt506(), StringTable.StringAt3750()) + StringTable.StringAt498());
                }
                catch (Exception) { }
                reload();
                advancedStatusText.Text = StringTable.StringAt3816() + preset.Title + StringTable.StringAt3821();
            };
            bar.Children.Add(deleteButton);
        }

        var defaultsButton = new Button { Content = StringTable.GroupDefaultsLabel(), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 2, 6, 2), ToolTip = StringTable.GroupDefaultsTip() };
        // Puts each group setting's default into its editor; nothing is persisted until saved.
        defaultsButton.Click += (s, args) => apply(
            group.Settings.Select(x => new KeyValuePair<string, string>(x.Key, x.Default)),
            StringTable.StringAt481() + group.Title + StringTable.StringAt3822());
        bar.Children.Add(defaultsButton);

        panel.Children.Add(bar);
        panel.Children.Add(helpText);
        // Initial fill so the combo and its help text are ready when the bar first shows.
        reload();
        return panel;
    }

    /// <summary>
    /// Small modal name prompt. OK, or Enter through IsDefault, returns the trimmed text. Closing
    /// the dialog any other way returns null. Input is capped at 60 characters.
    /// </summary>
    private string AskName(string title, string prompt, string value)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            Owner = this,
            FontSize = 15,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
        };
        var stack = new StackPanel { Margin = new Thickness(14) };
        stack.Children.Add(new TextBlock { Text = prompt });
        var nameBox = new TextBox { Text = value, Margin = new Thickness(0, 8, 0, 10), MaxLength = 60 };
        stack.Children.Add(nameBox);
        var ok = new Button { Content = StringTable.OkLabel(), IsDefault = true, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (s, args) => dialog.DialogResult = true;
        stack.Children.Add(ok);
        dialog.Content = stack;
        dialog.Loaded += (s, args) =>
        {
            nameBox.Focus();
            nameBox.SelectAll();
        };
        if (!dialog.ShowDialog().GetValueOrDefault()) return null;
        return nameBox.Text.Trim();
    }

    /// <summary>
    /// One row per setting on a four-column grid: a 300-wide title, a 300-wide editor, the help
    /// button and the changed mark. A Bool check box carries its own title and spans both first
    /// columns.
    /// </summary>
    private FrameworkElement BuildSettingRow(AdvSetting setting)
    {
        var muted = (Brush)FindResource(StringTable.StringAt415());
        var row = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The visible help adds the default image folder for the image-folder setting, then the
        // default label and whether the value is per workstation or shared.
        var help = setting.Help;
        if (setting.Key == StringTable.ImageFolderKey())
            help = help + StringTable.HelpSeparator() + ItemImageFolder.DefaultFolder + StringTable.CachedString224();
        help = help + StringTable.HelpSeparator() + setting.DefaultLabel + StringTable.DefaultScopeSeparator()
            + (setting.IsWorkstation ? StringTable.WorkstationScope() : StringTable.SharedScope());

        FrameworkElement editor;
        switch (setting.Kind)
        {
            case AdvKind.Choice:
                var combo = new ComboBox { Margin = new Thickness(0, 4, 0, 4) };
                // The option whose value equals the default gets DefaultOptionMark after its
                // label.
                foreach (var option in setting.Options)
                    combo.Items.Add(new ComboBoxItem { Content = option.Label + (option.Value == setting.Default ? StringTable.DefaultOptionMark() : StringTable.CachedString19()), Tag = option.Value });
                combo.SelectionChanged += (s, args) => UpdateAdvMarks();
                Grid.SetColumn(combo, 1);
                editor = combo;
                break;
            case AdvKind.Bool:
                var check = new CheckBox { Content = setting.Title, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
                check.Checked += (s, args) => UpdateAdvMarks();
                check.Unchecked += (s, args) => UpdateAdvMarks();
                Grid.SetColumnSpan(check, 2);
                editor = check;
                break;
            default:
                var box = new TextBox { Margin = new Thickness(0, 4, 0, 4) };
                // Int settings, and text capped at 1..6 characters, get a narrow left-aligned box.
                if (setting.Kind == AdvKind.Int || setting.MaxLength > 0 && setting.MaxLength <= 6)
                {
                    box.Width = 100;
                    box.HorizontalAlignment = HorizontalAlignment.Left;
                }
                if (setting.MaxLength > 0) box.MaxLength = setting.MaxLength;
                if (setting.Upper) box.CharacterCasing = CharacterCasing.Upper;
                box.TextChanged += (s, args) => UpdateAdvMarks();
                Grid.SetColumn(box, 1);
                editor = box;
                break;
        }

        editor.ToolTip = setting.Help;
        if (setting.Kind != AdvKind.Bool)
            grid.Children.Add(new TextBlock { Text = setting.Title, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4), ToolTip = setting.Help });
        grid.Children.Add(editor);

        var helpButton = new Button
        {
            Content = StringTable.HelpButtonText(),
            Width = 28,
            Height = 26,
            MinWidth = 0,
            MinHeight = 0,
            FontSize = 14,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = StringTable.HelpButtonTip(),
        };
        Grid.SetColumn(helpButton, 2);
        grid.Children.Add(helpButton);

        // Hidden rather than collapsed, so the column keeps its width and rows stay aligned as
        // marks toggle.
        var mark = new TextBlock
        {
            Text = StringTable.ChangedMark(),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Hidden,
            Foreground = (Brush)FindResource(StringTable.StringAt441()),
            ToolTip = StringTable.ChangedMarkTip(),
        };
        Grid.SetColumn(mark, 3);
        grid.Children.Add(mark);

        var helpText = new TextBlock
        {
            Text = help,
            TextWrapping = TextWrapping.Wrap,
            Foreground = muted,
            FontSize = 12.5,
            Margin = new Thickness(18, 0, 40, 6),
            MaxWidth = 600,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
        };
        // Toggles this row's help alone; ShowAllHintsChanged sets every row at once.
        helpButton.Click += (s, args) => helpText.Visibility = helpText.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        row.Children.Add(grid);
        row.Children.Add(helpText);
        // Registers the editor, help and mark under the setting key; a key seen twice keeps the
        // last row's controls.
        _advFields[setting.Key] = editor;
        _advHelpBlocks[setting.Key] = helpText;
        _advMarkBlocks[setting.Key] = mark;
        return row;
    }

    private void OpenPrinting(object sender, RoutedEventArgs e)
    {
        // Uses the running print service when there is one, otherwise a new one on this database.
        new PrintingWindow(Torvetia.Services.Printing.PrintService.Current ?? new Torvetia.Services.Printing.PrintService(_db), new ReportRepository(_db)) { Owner = this }.ShowDialog();
    }

    private void ShowAllHintsChanged(object sender, RoutedEventArgs e)
    {
        var visibility = showAllHintsBox.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
        foreach (var block in _advHelpBlocks.Values) block.Visibility = visibility;
    }

    /// <summary>
    /// Choice returns the selected item's tag, or the default when nothing is selected. Bool
    /// returns the setting's On or Off string. Text is trimmed and uppercased when Upper is set. An
    /// empty Text-kind field with a non-empty default reads as the default, while an empty Int
    /// field stays empty.
    /// </summary>
    private string ReadAdvValue(AdvSetting setting)
    {
        var editor = _advFields[setting.Key];
        switch (setting.Kind)
        {
            case AdvKind.Choice:
                var item = ((ComboBox)editor).SelectedItem as ComboBoxItem;
                return item == null ? setting.Default : (string)item.Tag;
            case AdvKind.Bool:
                return ((CheckBox)editor).IsChecked.GetValueOrDefault() ? setting.On : setting.Off;
        }
        var text = ((TextBox)editor).Text.Trim();
        if (setting.Upper) text = text.ToUpperInvariant();
        if (text.Length == 0 && !string.IsNullOrEmpty(setting.Default) && setting.Kind == AdvKind.Text) return setting.Default;
        return text;
    }

    /// <summary>
    /// Catalog order, restricted to settings that have an editor in this window.
    /// </summary>
    private IEnumerable<AdvSetting> AdvShown => AdvancedCatalog.All.Where(s => _advFields.ContainsKey(s.Key));

    private void WriteAdvValue(AdvSetting setting, string value)
    {
        var editor = _advFields[setting.Key];
        // Normalizes again so direct callers get the same form as the load path. A Choice value
        // matching no option leaves nothing selected, which reads back as the default. A Bool is
        // checked only when the value equals On.
        value = setting.Normalize(value);
        switch (setting.Kind)
        {
            case AdvKind.Choice:
                var combo = (ComboBox)editor;
                combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == value);
                return;
            case AdvKind.Bool:
                ((CheckBox)editor).IsChecked = value == setting.On;
                return;
        }
        ((TextBox)editor).Text = value ?? StringTable.CachedString19();
    }

    /// <summary>
    /// The mark compares against the setting's default, not the stored value, so it shows "differs
    /// from default" even right after loading.
    /// </summary>
    private void UpdateAdvMarks()
    {
        if (_advPopulating) return;
        foreach (var setting in AdvShown)
        {
            if (_advMarkBlocks.TryGetValue(setting.Key, out var mark))
                mark.Visibility = ReadAdvValue(setting) != setting.Default ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// Fills every shown editor from storage and records the same values as the baseline that later
    /// saves and reverts compare against.
    /// </summary>
    private void LoadAdvanced()
    {
        BuildAdvanced();
        _advPopulating = true;
        _advBaseline.Clear();
        foreach (var setting in AdvShown)
        {
            var value = setting.Normalize(_settings.Get(setting.Scope, setting.Key, setting.Default));
            _advBaseline[setting.Key] = value;
            WriteAdvValue(setting, value);
        }
        _advPopulating = false;
        UpdateAdvMarks();
        advancedStatusText.Text = StringTable.CachedString19();
    }

    private void RevertAdvanced(object sender, RoutedEventArgs e)
    {
        // Counted before reloading, because LoadAdvanced overwrites the editors. Two edited fields
        // report 2.
        var changed = AdvShown.Count(s => _advBaseline.TryGetValue(s.Key, out var baseline) && ReadAdvValue(s) != baseline);
        LoadAdvanced();
        advancedStatusText.Text = changed == 0 ? StringTable.NothingToRevert() : StringTable.RevertedPrefix() + changed + StringTable.CachedString224();
    }

    private void SaveAdvancedAndClose(object sender, RoutedEventArgs e)
    {
        if (SaveAdvanced()) Close();
    }

    private void SaveAdvancedClick(object sender, RoutedEventArgs e)
    {
        SaveAdvanced();
    }

    /// <summary>
    /// Collects a value for every catalog setting, from the editor when shown and from storage
    /// otherwise, so Check can test a value against related settings that are not on screen.
    /// </summary>
    private bool SaveAdvanced()
    {
        var values = new Dictionary<string, string>();
        foreach (var setting in AdvancedCatalog.All)
        {
            values[setting.Key] = _advFields.ContainsKey(setting.Key)
                ? ReadAdvValue(setting)
                : setting.Normalize(_settings.Get(setting.Scope, setting.Key, setting.Default));
        }
        // The first failing check stops the save with nothing written. It shows the message, opens
        // that row's help and focuses its editor.
        foreach (var setting in AdvShown)
        {
            var error = setting.Check(values[setting.Key], values);
            if (error == null) continue;
            MessageBox.Show(error, StringTable.AdvancedCheckTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
            if (_advHelpBlocks.TryGetValue(setting.Key, out var help)) help.Visibility = Visibility.Visible;
            _advFields[setting.Key].Focus();
            return false;
        }

        var changes = new List<string>();
        foreach (var setting in AdvShown)
        {
            var value = values[setting.Key];
            _advBaseline.TryGetValue(setting.Key, out var old);
            // Only values that differ from the baseline are written. A setting with no baseline
            // compares against null and is written.
            if (value == old) continue;
            _settings.Set(setting.Scope, setting.Key, value);
            // Each audit entry records the key, the old value and the new value; the baseline then
            // moves to the new value so the next save sees no change.
            changes.Add(StringTable.StringAt506() + setting.Key + StringTable.AuditOldValueSeparator() + old + StringTable.AuditNewValueSeparator() + value + StringTable.StringAt506());
            _advBaseline[setting.Key] = value;
        }
        if (changes.Count > 0)
        {
            try
            {
                _repo.AuditNote(_admin.Id, StringTable.AuditSettingsArea(), StringTable.AuditChangeAction(),
                    StringTable.AuditChangesPrefix() + string.Join(StringTable.ListSeparator(), changes) + StringTable.AuditSuffix());
            }
            catch (Exception) { }
        }
        advancedStatusText.Text = changes.Count == 0 ? StringTable.NothingChanged() : StringTable.SavedChangesPrefix() + changes.Count + StringTable.SavedChangesSuffix();
        // The rules summary reads advanced settings, so it is redrawn after saving.
        RefreshRules();
        return true;
    }

    /// <summary>
    /// Loads defaults into the editors only; the stored settings change on the next save.
    /// </summary>
    private void AdvancedDefaults(object sender, RoutedEventArgs e)
    {
        _advPopulating = true;
        foreach (var setting in AdvShown) WriteAdvValue(setting, setting.Default);
        _advPopulating = false;
        UpdateAdvMarks();
        advancedStatusText.Text = StringTable.DefaultsLoaded();
    }

    /// <summary>
    /// The first call creates the groups panel with OnGroupsChanged as its callback; later calls
    /// only reload it.
    /// </summary>
    private void RefreshGroups()
    {
        if (groupsHost == null) return;
        if (_groupsPanel == null)
        {
            _groupsPanel = new GroupsPanel(_repo, _admin, OnGroupsChanged);
            groupsHost.Content = _groupsPanel;
            return;
        }
        _groupsPanel.Reload();
    }

    /// <summary>
    /// Group changes can affect item and partner lists, so both reload.
    /// </summary>
    private void OnGroupsChanged()
    {
        RefreshItems();
        RefreshPartners();
    }

    private void MoveToGroup(object sender, RoutedEventArgs e)
    {
        // Needs at least one selected item. The same constant 1 goes to both PickGroup and
        // SetMembersGroup.
        var ids = itemsGrid.SelectedItems.OfType<ItemRow>().Select(r => r.Id).ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show(this, StringTable.SelectItemsFirst(), StringTable.MoveToGroupTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var group = GroupsPanel.PickGroup(this, _repo, 1, StringTable.MoveToGroupPrefix() + ids.Count + StringTable.MoveToGroupSuffix());
        if (group == null) return;
        _repo.SetMembersGroup(1, ids, group.Id, _admin.Id);
        RefreshItems();
        RefreshGroups();
    }

    private void RefreshVat()
    {
        // Lists every VAT group.
        vatGrid.ItemsSource = _repo.VatGroupsAll();
    }

    private void AddVat(object sender, RoutedEventArgs e)
    {
        if (new VatGroupEditWindow(_repo, _admin.Id, null) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshVat();
    }

    private void EditVat(object sender, RoutedEventArgs e)
    {
        if (vatGrid.SelectedItem is not VatGroup vat) return;
        if (new VatGroupEditWindow(_repo, _admin.Id, vat) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshVat();
    }

    private void RefreshPartners()
    {
        // Runs on every keystroke of the partner search box.
        partnersGrid.ItemsSource = _repo.Partners(partnerSearchBox.Text.Trim());
    }

    private void PartnerSearchChanged(object sender, TextChangedEventArgs e) => RefreshPartners();

    private void AddPartner(object sender, RoutedEventArgs e)
    {
        if (new PartnerEditWindow(_repo, _admin, null) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshPartners();
    }

    private void EditPartner(object sender, RoutedEventArgs e)
    {
        if (partnersGrid.SelectedItem is not Partner partner) return;
        if (new PartnerEditWindow(_repo, _admin, partner) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshPartners();
    }

    /// <summary>
    /// The end date is pushed to the last second of the chosen day, so choosing the same day for
    /// both pickers covers 00:00:00 to 23:59:59. An empty picker means today.
    /// </summary>
    private void RefreshCash(object sender, RoutedEventArgs e)
    {
        var from = fromDatePicker.SelectedDate ?? DateTime.Today;
        var to = (toDatePicker.SelectedDate ?? DateTime.Today).AddDays(1).AddSeconds(-1);
        var rows = _repo.CashBook(from, to);
        cashGrid.ItemsSource = rows;
        var total = rows.Sum(r => r.AmountCents);
        // The total is the signed sum of the rows in range. The balance comes from the cash book
        // as a whole.
        cashSummaryText.Text = StringTable.CashRowsPrefix() + rows.Count + StringTable.CashTotalPrefix() + Fmt.MoneySigned(total)
            + StringTable.CashBalancePrefix() + Fmt.Money(_cashBook.BalanceCents());
    }

    /// <summary>
    /// Prints the cash book for the picker range through an HTML template.
    /// </summary>
    private void PrintCash(object sender, RoutedEventArgs e)
    {
        try
        {
            var from = fromDatePicker.SelectedDate ?? DateTime.Today;
            var to = (toDatePicker.SelectedDate ?? DateTime.Today).AddDays(1).AddSeconds(-1);
            var rows = _repo.CashBook(from, to);
            Func<long, string> money = cents => Fmt.Money(cents);
            long running = 0, totalIn = 0, totalOut = 0;
            var lines = new List<IDictionary<string, string>>();
            // The running balance starts at zero for the period, not at the book balance. Rows
            // +5000 and −1200 give in 5000 and out 1200, running 5000 then 3800, and a total of
            // 3800.
            foreach (var row in rows)
            {
                running += row.AmountCents;
                long inCents = row.AmountCents > 0 ? row.AmountCents : 0;
                long outCents = row.AmountCents < 0 ? -row.AmountCents : 0;
                totalIn += inCents;
                totalOut += outCents;
                lines.Add(new Dictionary<string, string>
                {
                    { StringTable.ColumnTime(), row.TimeText },
                    { StringTable.ColumnKind(), row.KindText },
                    { StringTable.ColumnNote(), row.Note ?? StringTable.CachedString19() },
                    { StringTable.ColumnIn(), inCents > 0 ? money(inCents) : StringTable.CachedString19() },
                    { StringTable.ColumnOut(), outCents > 0 ? money(outCents) : StringTable.CachedString19() },
                    { StringTable.ColumnBalance(), money(running) },
                });
            }
            // The period shows a single date when both ends fall on the same day.
            var fields = new Dictionary<string, string>
            {
                { StringTable.FieldCompany(), _settings.Get(StringTable.CachedString17(), StringTable.CashReportTitleKey(), StringTable.CashCategory()) },
                { StringTable.FieldPeriod(), from.ToString(StringTable.CachedString11()) + (to.Date > from.Date ? StringTable.RangeSeparator() + to.ToString(StringTable.CachedString11()) : StringTable.CachedString19()) },
                { StringTable.FieldTitle(), StringTable.CashBookTitle() },
                { StringTable.FieldPrinted(), DateTime.Now.ToString(StringTable.CachedString7()) },
                { StringTable.FieldTotalIn(), money(totalIn) },
                { StringTable.FieldTotalOut(), money(totalOut) },
                { StringTable.FieldTotal(), money(running) },
            };
            HtmlPrinter.Print(TemplateResolver.Render(TemplateResolver.Load(TemplateKind.Report, StringTable.CashBookTemplate()), fields, StringTable.RowsKey(), lines), true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.PrintError() + ex.Message, StringTable.CachedString21(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CashIn(object sender, RoutedEventArgs e) => MoveCash(true);

    private void CashOut(object sender, RoutedEventArgs e) => MoveCash(false);

    private void MoveCash(bool cashIn)
    {
        // CashFlowUi.Check runs before the amount prompt, and the grid is refreshed after it.
        CashFlowUi.Check(this, _device(), _cashBook, new KochanRepository(_db), _settings, _admin, cashIn ? StringTable.CashInTitle() : StringTable.CashOutTitle());
        RefreshCash(null, null);
        var prompt = new AmountPromptWindow(cashIn ? StringTable.CashInTitle() : StringTable.CashOutTitle(), _settings) { Owner = this };
        // A cancelled prompt or an amount of zero or less ends the move with nothing recorded.
        if (!prompt.ShowDialog().GetValueOrDefault() || prompt.AmountCents <= 0) return;

        var balance = _cashBook.BalanceCents();
        // A cash-in whose note contains the warning word needs confirmation while the drawer
        // balance is above zero; the dialog defaults to No.
        if (cashIn && balance > 0
            && (prompt.Note ?? StringTable.CachedString19()).IndexOf(StringTable.CashInWarnWord(), StringComparison.OrdinalIgnoreCase) >= 0
            && MessageBox.Show(this, StringTable.CashInWarnPrefix() + Fmt.Money(balance) + StringTable.CashInWarnSuffix(), StringTable.CashInTitle(),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // A cash-out whose note contains the supplier word is a supplier payment. Picking a
        // partner is optional, and the payment is booked with a null partner if none is chosen.
        var supplierPayment = !cashIn && (prompt.Note ?? StringTable.CachedString19()).IndexOf(StringTable.SupplierWord(), StringComparison.OrdinalIgnoreCase) >= 0;
        Partner partner = null;
        if (supplierPayment)
        {
            var pick = new PartnerPickWindow(_repo, _admin, null, false) { Owner = this, Title = StringTable.PickSupplierTitle() };
            if (pick.ShowDialog().GetValueOrDefault() && !pick.Cleared) partner = pick.Selected;
        }
        try
        {
            // The drawer move goes first with a signed amount; if it throws, nothing is booked.
            // Supplier payments are booked through SupplierPay instead of the plain cash book
            // entry.
            CashDrawer.Move(_device(), cashIn ? prompt.AmountCents : -prompt.AmountCents,
                supplierPayment && partner != null ? prompt.Note + StringTable.CachedString254() + partner.Name : prompt.Note);
            if (supplierPayment)
            {
                SupplierPay.BookSupplierCashOut(_db, partner?.Id, prompt.AmountCents,
                    partner != null ? prompt.Note + StringTable.CachedString254() + partner.Name : prompt.Note, _admin);
            }
            else
            {
                // Kind is 2 for cash in and 3 for cash out, with DeviceId fixed at 1. The amount
                // is signed the same way as the drawer move.
                _cashBook.Add(new CashBookEntry
                {
                    Utc = DateTime.UtcNow,
                    DeviceId = 1,
                    OperatorUserId = _admin.Id,
                    Kind = cashIn ? 2 : 3,
                    AmountCents = cashIn ? prompt.AmountCents : -prompt.AmountCents,
                    Note = prompt.Note,
                });
            }
            RefreshCash(null, null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.CashMoveError() + ex.Message, StringTable.CachedString21(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void LinkSupplierPayment(object sender, RoutedEventArgs e)
    {
        if (cashGrid.SelectedItem is not CashBookRow row)
        {
            MessageBox.Show(this, StringTable.SelectCashRow(), StringTable.LinkSupplierTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The grid reloads only when the link is made.
        if (SupplierPay.LinkCashRow(this, _db, _repo, _admin, row)) RefreshCash(null, null);
    }

    private void ReconcileCash(object sender, RoutedEventArgs e)
    {
        try
        {
            // The reconcile step may give a message to show; errors are reported in a warning
            // dialog.
            CashFlowUi.Reconcile(this, _device(), _cashBook, new KochanRepository(_db), _settings, _admin, out var message);
            RefreshCash(null, null);
            if (message != null) MessageBox.Show(this, message, StringTable.ReconcileTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, StringTable.ReconcileError() + ex.Message, StringTable.ReconcileTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenUnknownSales(object sender, RoutedEventArgs e)
    {
        new UnknownSalesWindow(_db, _device, _admin) { Owner = this }.ShowDialog();
        RefreshUnknownSales();
    }

    private void RefreshUnknownSales()
    {
        var count = 0;
        // Any read failure counts as zero, so the home tab still draws.
        try { count = new UnknownSaleRepository(_db).List(2).Count; }
        catch (Exception) { }
        unknownSalesText.Text = count == 0 ? StringTable.StringAt424() : count.ToString();
        unknownSalesText.Foreground = (Brush)FindResource(count == 0 ? StringTable.StringAt415() : StringTable.StringAt384());
        // Chained here so every refresh of unknown sales also updates the unknown-codes counter.
        RefreshUnknownCodes();
    }

    private void RefreshUnknownCodes()
    {
        if (_unknownCodesPanel == null)
        {
            // Without the panel (below Supervisor), the counter box is hidden.
            unknownCodesBorder.Visibility = Visibility.Collapsed;
            return;
        }
        unknownCodesBorder.Visibility = Visibility.Visible;
        var count = 0;
        try { count = new UnknownCodeRepository(_db).PendingCount(); }
        catch (Exception) { }
        unknownCodesText.Text = count == 0 ? StringTable.StringAt424() : count.ToString();
        unknownCodesText.Foreground = (Brush)FindResource(count == 0 ? StringTable.StringAt415() : StringTable.StringAt384());
    }

    private void UnknownCodesClick(object sender, RoutedEventArgs e) => ShowUnknownCodes();

    /// <summary>
    /// Public entry that selects the setup tab and then the unknown-codes tab inside it, reloading
    /// the panel. It does nothing when the panel was not created.
    /// </summary>
    public void ShowUnknownCodes()
    {
        if (_unknownCodesTab == null) return;
        setupTab.IsSelected = true;
        _unknownCodesTab.IsSelected = true;
        _unknownCodesPanel.Refresh();
    }

    private void UnknownCodesVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Runs when the panel becomes hidden, so codes resolved there update the home counter.
        if (!_unknownCodesPanel.IsVisible) RefreshUnknownCodes();
    }

    private void RefreshMailStatus()
    {
        MailConfig config;
        try
        {
            // A load failure shows the exception message instead of a status line.
            config = MailConfig.Load(_settings, null);
        }
        catch (Exception ex)
        {
            mailStatusText.Text = StringTable.MailLoadError() + ex.Message;
            return;
        }
        // A configured account shows sender, host and port, plus a note when no password is
        // stored.
        mailStatusText.Text = config.IsConfigured
            ? StringTable.MailConfiguredPrefix() + config.From + StringTable.MailHostPrefix() + config.Host + StringTable.ColonSeparator() + config.Port
                + (config.HasPassword ? StringTable.CachedString19() : StringTable.MailNoPassword()) + StringTable.MailConfiguredSuffix()
            : StringTable.MailNotConfigured();
    }

    private void OpenMailSettings(object sender, RoutedEventArgs e)
    {
        new MailSettingsWindow(_settings) { Owner = this }.ShowDialog();
        RefreshMailStatus();
    }

    private void RefreshBackup()
    {
        // With no backup service the backup controls are left as they are.
        var backup = App.Backup;
        if (backup == null) return;
        backupEnabledBox.IsChecked = backup.Enabled;
        backupKeepBox.Text = backup.Keep.ToString();
        backupIdleMinutesBox.Text = backup.IdleMinutes.ToString();
        backupCopyDirBox.Text = backup.CopyDir;
        backupCopyKeepBox.Text = backup.CopyKeep.ToString();
        backupStatusText.Text = string.IsNullOrEmpty(backup.LastUtc)
            ? StringTable.BackupNever()
            : StringTable.BackupLastPrefix() + LocalTime(backup.LastUtc) + StringTable.CachedString254() + backup.LastStatus;
        backupList.ItemsSource = backup.ListBackups();
        // Selects the first listed backup so restore has a default choice.
        if (backupList.Items.Count > 0) backupList.SelectedIndex = 0;
    }

    /// <summary>
    /// Treats the stored text as UTC and shows it in local time. Unparseable text is returned
    /// unchanged.
    /// </summary>
    private static string LocalTime(string utc)
    {
        if (!DateTime.TryParse(utc, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)) return utc;
        return time.ToLocalTime().ToString(StringTable.CachedString7());
    }

    /// <summary>
    /// The trimmed texts are stored as typed, with no range check here.
    /// </summary>
    private void SaveBackupSettings(object sender, RoutedEventArgs e)
    {
        _settings.Set(StringTable.CachedString17(), StringTable.BackupEnabledKey(), backupEnabledBox.IsChecked.GetValueOrDefault() ? StringTable.CachedString70() : StringTable.CachedString69());
        _settings.Set(StringTable.CachedString17(), StringTable.BackupKeepKey(), backupKeepBox.Text.Trim());
        _settings.Set(StringTable.CachedString17(), StringTable.BackupIdleKey(), backupIdleMinutesBox.Text.Trim());
        _settings.Set(StringTable.CachedString17(), StringTable.BackupCopyDirKey(), backupCopyDirBox.Text.Trim());
        _settings.Set(StringTable.CachedString17(), StringTable.BackupCopyKeepKey(), backupCopyKeepBox.Text.Trim());
        backupStatusText.Text = StringTable.SavedText();
    }

    private async void BackupNow(object sender, RoutedEventArgs e)
    {
        if (App.Backup == null) return;
        backupStatusText.Text = StringTable.StringAt3825();
        // The backup runs on the thread pool so the window stays responsive. The handler resumes
        // on the UI thread to show the result.
        var result = await Task.Run(() => App.Backup.Run(StringTable.CachedString216()));
        backupStatusText.Text = (result.Ok ? StringTable.BackupDonePrefix() : StringTable.CachedString145()) + result.Message;
        RefreshBackup();
    }

    private async void BackupLabeled(object sender, RoutedEventArgs e)
    {
        if (App.Backup == null) return;
        var label = backupLabelBox.Text.Trim();
        // A labelled backup needs a non-empty label.
        if (label.Length == 0)
        {
            backupStatusText.Text = StringTable.StringAt3823();
            backupLabelBox.Focus();
            return;
        }
        backupStatusText.Text = StringTable.StringAt3824() + label + StringTable.BackupRunningSuffix();
        var result = await Task.Run(() => App.Backup.Run(StringTable.StringAt3799() + _admin.DisplayName, label));
        backupStatusText.Text = (result.Ok ? StringTable.BackupDonePrefix() : StringTable.CachedString145()) + result.Message;
        // The label box is cleared only after success, so a failed run can be retried with the
        // same label.
        if (result.Ok) backupLabelBox.Clear();
        RefreshBackup();
    }

    private void ResetDatabase(object sender, RoutedEventArgs e)
    {
        if (App.Backup == null) return;
        var prompt = new TextPromptWindow(StringTable.StringAt590(), StringTable.ResetReasonPrompt(), null) { Owner = this };
        // A non-empty reason is required; it is used both in the confirmation and as the backup
        // label.
        if (!prompt.ShowDialog().GetValueOrDefault() || prompt.Value.Trim().Length == 0) return;
        var reason = prompt.Value.Trim();
        if (MessageBox.Show(StringTable.ResetConfirmPrefix() + reason + StringTable.ResetConfirmSuffix(), StringTable.ResetTitle(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // Runs on the UI thread. The database is emptied only if this backup succeeded.
            var result = App.Backup.Run(StringTable.ResetBackupPrefix() + _admin.DisplayName, reason);
            if (!result.Ok)
            {
                MessageBox.Show(StringTable.ResetBackupFailed() + result.Message, StringTable.CachedString21(), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var resetInfo = App.Backup.ResetToEmpty(_admin.DisplayName);
            // Set before the refreshes, so the flag is set even if one of them throws.
            DatabaseReset = true;
            backupStatusText.Text = StringTable.BackupDonePrefix() + result.Message + StringTable.ResetDoneSeparator() + resetInfo;
            RefreshBackup();
            RefreshHome();
            RefreshItems();
            RefreshGroups();
            RefreshPartners();
            RefreshRules();
            RefreshCash(null, null);
            RefreshUnknownSales();
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.ResetFailed() + ex.Message, StringTable.CachedString21(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreBackup(object sender, RoutedEventArgs e)
    {
        var file = backupList.SelectedItem as FileInfo;
        if (file == null || App.Backup == null)
        {
            backupStatusText.Text = StringTable.SelectBackup();
            return;
        }
        if (MessageBox.Show(StringTable.RestoreConfirmPrefix() + file.Name + StringTable.RestoreConfirmSuffix(), StringTable.RestoreTitle(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // Only requests the restore; the status text tells the user it is scheduled rather
            // than done.
            App.Backup.RequestRestore(file.FullName, _admin.DisplayName);
            backupStatusText.Text = StringTable.RestoreScheduledPrefix() + file.Name + StringTable.RestoreScheduledSuffix();
        }
        catch (Exception ex)
        {
            backupStatusText.Text = StringTable.RestoreFailed() + ex.Message;
        }
    }

    /// <summary>
    /// Report visibility: role rights through ReportRepository.Allowed, and the tables category
    /// only in restaurant mode. Tier 0 is always shown. Tier 1 needs extended reports, and tier 2
    /// needs extended reports plus the premium module with its setting on.
    /// </summary>
    private void RefreshReports()
    {
        var extended = LicenseGate.CanRunExtendedReports;
        var premium = Modules.Has(StringTable.PremiumModuleKey())
            && _settings.Get(StringTable.CachedString74(), StringTable.PremiumReportsKey(), StringTable.CachedString104()) == StringTable.CachedString105();
        var all = new ReportRepository(_db).All();
        var tablesMode = _settings.Get(SettingsKeys.Sale, SettingsKeys.RestaurantMode, SettingsKeys.Off) == SettingsKeys.On;
        Func<ReportDef, bool> allowed = r => ReportRepository.Allowed(r, _admin) && (r.Category != StringTable.TablesCategory() || tablesMode);
        var shown = all.Where(r => allowed(r) && (r.Tier == 0 || extended && (r.Tier == 1 || r.Tier == 2 && premium))).ToList();

        reportsTree.Items.Clear();
        foreach (var category in ReportCategories.Concat(shown.Select(r => r.Category ?? StringTable.OtherCategory())).Distinct())
        {
            var reports = shown.Where(r => (r.Category ?? StringTable.OtherCategory()) == category).OrderBy(r => r.SortOrder).ToList();
            if (reports.Count == 0) continue;
            var node = new TreeViewItem { Header = category, IsExpanded = true, FontWeight = FontWeights.SemiBold };
            foreach (var report in reports)
                node.Items.Add(new TreeViewItem { Header = report.Name, Tag = report, FontWeight = FontWeights.Normal });
            reportsTree.Items.Add(node);
        }

        // Counts allowed reports held back only by the missing extended license. Tier-2 reports
        // without premium are left out of that count. With 10 tier-0, 4 tier-1 and 2 non-premium
        // tier-2 reports and no extended license, 4 are reported hidden.
        var hidden = all.Count(r => allowed(r) && (r.Tier != 2 || premium)) - shown.Count;
        reportHiddenText.Text = !extended && hidden > 0 ? StringTable.HiddenReportsPrefix() + hidden + StringTable.HiddenReportsSuffix() : StringTable.CachedString19();
        // The tree was rebuilt, so no report is selected any more and the details pane is reset.
        ShowReportDetails(null);
    }

    private ReportDef SelectedReport => (reportsTree.SelectedItem as TreeViewItem)?.Tag as ReportDef;

    private void ShowReportDetails(ReportDef report)
    {
        reportTitleText.Text = report != null ? report.Name : StringTable.NoReportSelected();
        reportDescriptionText.Text = report == null ? StringTable.SelectReportHint() : report.Description ?? StringTable.CachedString19();
        reportRightsPanel.Visibility = report != null && _admin.Role >= UserRole.Admin ? Visibility.Visible : Visibility.Collapsed;
        reportRightsStatusText.Text = StringTable.CachedString19();
        if (report != null)
        {
            // Picks the role item whose tag equals MinRole as text, falling back to the second
            // item when none matches.
            reportRoleBox.SelectedItem = reportRoleBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == report.MinRole.ToString()) ?? reportRoleBox.Items[1];
            reportOwnOnlyBox.IsChecked = report.OwnOnly;
        }
    }

    private void ReportSelected(object sender, RoutedPropertyChangedEventArgs<object> e) => ShowReportDetails(SelectedReport);

    private void ReportDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedReport != null) OpenReport(SelectedReport);
    }

    private void ReportKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && SelectedReport != null)
        {
            OpenReport(SelectedReport);
            e.Handled = true;
        }
    }

    private void OpenReportClick(object sender, RoutedEventArgs e)
    {
        if (SelectedReport != null) OpenReport(SelectedReport);
    }

    private void OpenReport(ReportDef report)
    {
        // Opened modeless with Show, so several reports can be open beside this window.
        new ReportWindow(report, new ReportRepository(_db), _admin, _settings, _device) { Owner = this }.Show();
    }

    /// <summary>
    /// Stores the chosen role and own-only flag, audits the change, then updates the in-memory
    /// report so the details match without rebuilding the tree.
    /// </summary>
    private void SaveReportRights(object sender, RoutedEventArgs e)
    {
        var report = SelectedReport;
        var roleItem = reportRoleBox.SelectedItem as ComboBoxItem;
        if (report == null || roleItem == null) return;
        // The role combo items carry numeric tags; int.Parse depends on that.
        var role = int.Parse((string)roleItem.Tag);
        new ReportRepository(_db).SetRights(report.Id, role, reportOwnOnlyBox.IsChecked.GetValueOrDefault());
        try
        {
            _repo.AuditNote(_admin.Id, StringTable.AuditReportsArea(), StringTable.AuditRightsAction(),
                StringTable.AuditReportPrefix() + report.Id + StringTable.AuditRolePrefix() + role + StringTable.AuditOwnOnlyPrefix()
                + (reportOwnOnlyBox.IsChecked.GetValueOrDefault() ? 1 : 0) + StringTable.AuditSuffix());
        }
        catch (Exception) { }
        report.MinRole = role;
        report.OwnOnly = reportOwnOnlyBox.IsChecked.GetValueOrDefault();
        reportRightsStatusText.Text = StringTable.SavedText();
    }

    private void RefreshUsers()
    {
        usersGrid.ItemsSource = _repo.Users();
    }

    private void AddUser(object sender, RoutedEventArgs e)
    {
        // The current user list is handed to the editor alongside the repository.
        if (new UserEditWindow(_users, null, _admin, _settings, _repo.Users()) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshUsers();
    }

    private void EditUser(object sender, RoutedEventArgs e)
    {
        if (usersGrid.SelectedItem is not User user) return;
        if (new UserEditWindow(_users, user, _admin, _settings, _repo.Users()) { Owner = this }.ShowDialog().GetValueOrDefault()) RefreshUsers();
    }

    private void RefreshKeys()
    {
        // Every action of the sale screen is listed, bound or not, so any of them can get a key.
        var bound = _keys.GetAll();
        // Each fixed action takes the gesture of the first binding with the same action, or null
        // when unbound.
        keyBindingsGrid.ItemsSource = new[] { StringTable.ActionPick(), StringTable.ActionSearch(), StringTable.ActionPartner(), StringTable.ActionDelivery(),
                StringTable.ActionMarkDelete(), StringTable.ActionPay(), StringTable.ActionPayCard(), StringTable.ActionLock() }
            .Select(a => new KeyRow { Action = a, Gesture = bound.FirstOrDefault(b => b.Action == a)?.Gesture }).ToList();
    }

    private void EditKey(object sender, RoutedEventArgs e)
    {
        if (keyBindingsGrid.SelectedItem is not KeyRow row) return;
        var capture = new KeyCaptureWindow(row.ActionText) { Owner = this };
        // A cancelled capture or an empty gesture leaves the binding unchanged.
        if (capture.ShowDialog().GetValueOrDefault() && !string.IsNullOrEmpty(capture.Gesture))
        {
            _keys.Set(row.Action, capture.Gesture);
            KeysChanged = true;
            RefreshKeys();
        }
    }

    /// <summary>
    /// Terminals driven through the fiscal device, or not connected, return a message without
    /// opening anything. An unknown model also ends early. Otherwise the state is read under a wait
    /// cursor that is restored in finally, and the terminal is disposed by the using block.
    /// </summary>
    private static string TestPayTerminal(DevicePanel panel)
    {
        var config = new PayTerminalConfig { Model = panel.ModelKey, Port = panel.Port };
        if (PayTerminals.IsViaFiscal(config.Model)) return StringTable.TerminalViaFiscal();
        if (!PayTerminals.IsConnected(config.Model)) return StringTable.TerminalNotConnected();
        using (var terminal = PaymentTerminalFactory.Create(config))
        {
            if (terminal == null) return StringTable.TerminalUnknownModel();
            var cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var state = terminal.ReadState();
                return (state.Online ? StringTable.TerminalOnlinePrefix() + config.Port + StringTable.TerminalOnlineSuffix() : StringTable.CachedString145()) + state.ToHumanText();
            }
            finally
            {
                Mouse.OverrideCursor = cursor;
            }
        }
    }

    private void BuildDevices()
    {
        // Test delegates are attached by group key for printers, scales and terminals; other
        // groups get null.
        foreach (var group in DeviceCatalog.Groups)
        {
            Func<DevicePanel, string> test = null;
            if (group.Key == StringTable.PrinterGroupKey()) test = TestPrinter;
            if (group.Key == StringTable.ScaleGroupKey()) test = TestScale;
            if (group.Key == StringTable.TerminalGroupKey()) test = TestPayTerminal;
            var panel = new DevicePanel(_settings, group, test);
            object content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
            // The scale group gets a nested tab control: its settings panel plus a PLU panel.
            if (group.Key == StringTable.ScaleGroupKey())
            {
                content = new TabControl
                {
                    Background = Brushes.Transparent,
                    Margin = new Thickness(4),
                    Items =
                    {
                        new TabItem { Header = StringTable.ScaleSettingsHeader(), Content = content },
                        new TabItem { Header = StringTable.ScalePluHeader(), Content = new ScalePluPanel(_db, _repo, _settings, _admin) },
                    },
                };
            }
            deviceTabControl.Items.Add(new TabItem { Header = group.Name, Content = content });
        }
    }

    /// <summary>
    /// Only the ESC/POS model can be tested. It prints a short ticket over TCP or serial and
    /// reports the target. Print errors are not caught here.
    /// </summary>
    private static string TestPrinter(DevicePanel panel)
    {
        if (panel.ModelKey != StringTable.EscPosModelKey()) return StringTable.PrinterNoTest();
        using (var printer = panel.IsTcp ? EscPosPrinter.Tcp(panel.Host, panel.TcpPort) : EscPosPrinter.Serial(panel.Port, panel.Baud))
        {
            printer.PrintTicket(StringTable.TestTicketTitle(), new[]
            {
                StringTable.TestTicketLine1(), DateTime.Now.ToString(StringTable.CachedString7()), StringTable.TestTicketLine3(),
                StringTable.TestTicketLine4(), StringTable.CachedString19(), StringTable.TestTicketLine6(),
            }, null);
        }
        return StringTable.PrinterTestSentPrefix() + (panel.IsTcp ? panel.Host + StringTable.ColonSeparator() + panel.TcpPort : panel.Port) + StringTable.CachedString224();
    }

    private string TestScale(DevicePanel panel) => ScaleTestWindow.Run(panel, _settings);

    private void FiscalSettings(object sender, RoutedEventArgs e)
    {
        // The demo device is installed while the settings dialog is open. Afterwards a real device
        // is built from the saved settings and installed in its place.
        _swapDevice(new DemoFiscalDevice());
        new FiscalSettingsWindow(_settings) { Owner = this }.ShowDialog();
        _swapDevice(FiscalFactory.Create(_settings, true));
        RefreshHome();
    }

    private string FiscalHeader(string title)
    {
        string device;
        try
        {
            // A failed info read still gives a header, with the unavailable text in place of model
            // and serial.
            var info = _device().GetInfo();
            device = info.Model + StringTable.CachedString41() + info.SerialNumber;
        }
        catch (Exception)
        {
            device = StringTable.FiscalUnavailable();
        }
        return title + StringTable.CachedString254() + device + StringTable.CachedString22() + DateTime.Now.ToString(StringTable.CachedString7()) + StringTable.FiscalHeaderSuffix();
    }

    private void ShowFiscalOutput(string text)
    {
        // Falls back to black when the output brush resource is absent.
        fiscalOutputText.Foreground = TryFindResource(StringTable.OutputBrushKey()) as Brush ?? Brushes.Black;
        fiscalOutputText.Text = text;
    }

    private void ReadFiscalStatus(object sender, RoutedEventArgs e)
    {
        try { ShowFiscalOutput(FiscalHeader(StringTable.FiscalStatusTitle()) + _device().ReadStatus().ToHumanText()); }
        catch (Exception ex) { ShowFiscalOutput(StringTable.FiscalErrorPrefix() + ex.Message); }
    }

    private void ReadFiscalCard(object sender, RoutedEventArgs e)
    {
        try { ShowFiscalOutput(FiscalHeader(StringTable.FiscalCardTitle()) + _device().ReadCard().ToText().TrimEnd()); }
        catch (Exception ex) { ShowFiscalOutput(StringTable.FiscalErrorPrefix() + ex.Message); }
    }

    private void ReadFiscalTotals(object sender, RoutedEventArgs e)
    {
        try
        {
            var totals = _device().ReadTotals();
            var text = new StringBuilder(FiscalHeader(StringTable.FiscalTotalsTitle()));
            // Labels are padded to 24 characters so the values line up in the output pane.
            void Line(string label, string value) => text.AppendLine((label + StringTable.ColonSeparator()).PadRight(24) + value);
            // Each VAT group line uses the letter at the same index of VatGroupLetters. For totals
            // 1000 and 250 it prints two lines and a sum of 1250.
            if (totals.VatGroupTotalsCents != null && totals.VatGroupTotalsCents.Length != 0)
            {
                long sum = 0;
                for (var i = 0; i < totals.VatGroupTotalsCents.Length; i++)
                {
                    sum += totals.VatGroupTotalsCents[i];
                    Line(StringTable.VatGroupPrefix() + StringTable.VatGroupLetters()[i], Fmt.Money(totals.VatGroupTotalsCents[i]));
                }
                Line(StringTable.VatTotalLabel(), Fmt.Money(sum));
            }
            Line(StringTable.CashInDrawerLabel(), Fmt.Money(totals.CashInDrawerCents));
            // The Z-report count line is printed only when above zero.
            if (totals.ZReportCount > 0) Line(StringTable.ZReportCountLabel(), totals.ZReportCount.ToString());
            ShowFiscalOutput(text.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            ShowFiscalOutput(StringTable.FiscalErrorPrefix() + ex.Message);
        }
    }

    private void PrintXReport(object sender, RoutedEventArgs e) => RunXReport(ShowFiscalOutput);

    /// <summary>
    /// Prints an X report and hands the outcome to the given reporter: the fiscal output pane or
    /// the home status line.
    /// </summary>
    private void RunXReport(Action<string> report)
    {
        try
        {
            _device().PrintXReport();
            report(StringTable.XReportPrinted());
        }
        catch (Exception ex)
        {
            report(StringTable.XReportError() + ex.Message);
        }
    }

    /// <summary>
    /// The home status text also triggers a home refresh, so counters follow each fiscal action.
    /// </summary>
    private void ShowFiscalStatus(string text)
    {
        fiscalStatusText.Text = text;
        RefreshHome();
    }

    private void HomeCashIn(object sender, RoutedEventArgs e)
    {
        MoveCash(true);
        RefreshHome();
    }

    private void HomeCashOut(object sender, RoutedEventArgs e)
    {
        MoveCash(false);
        RefreshHome();
    }

    private void HomeXReport(object sender, RoutedEventArgs e) => RunXReport(ShowFiscalStatus);

    private void HomeZReport(object sender, RoutedEventArgs e) => RunZReport(ShowFiscalStatus);

    private void RefreshFiscalButtons()
    {
        // The fiscal and pinpad buttons appear only when the configured payment terminal works
        // through the fiscal device.
        var viaFiscal = PayTerminals.IsViaFiscal(_settings.Get(StringTable.CachedString17(), StringTable.CachedString95(), StringTable.PayTerminalDefault()));
        fiscalButtonsPanel.Visibility = viaFiscal ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Needs the current device to implement IFiscalPinpad. Start, finish and failure go to the
    /// debug log. The cursor is restored in finally.
    /// </summary>
    private void RunPinpad(string title, Action<IFiscalPinpad> action, string done)
    {
        if (_device() is not IFiscalPinpad pinpad)
        {
            ShowFiscalStatus(title + StringTable.NoPinpad());
            return;
        }
        var cursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            DebugLog.Write(StringTable.PinpadLogKey(), title + StringTable.PinpadStarted());
            action(pinpad);
            DebugLog.Write(StringTable.PinpadLogKey(), title + StringTable.PinpadFinished());
            ShowFiscalStatus(done);
        }
        catch (Exception ex)
        {
            DebugLog.Write(StringTable.PinpadLogKey(), title + StringTable.PinpadFailedLog() + ex.Message);
            ShowFiscalStatus(title + StringTable.PinpadFailedPrefix() + ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = cursor;
        }
    }

    private void PinpadEndOfDay(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, StringTable.PinpadEndOfDayConfirm(), StringTable.PinpadEndOfDayTitle(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        RunPinpad(StringTable.PinpadEndOfDayTitle(), p => p.PinpadEndOfDay(), StringTable.PinpadEndOfDayDone());
    }

    private void PinpadReport(object sender, RoutedEventArgs e)
    {
        RunPinpad(StringTable.PinpadReportTitle(), p => p.PinpadReport(), StringTable.PinpadReportDone());
    }

    private void PinpadCheck(object sender, RoutedEventArgs e)
    {
        RunPinpad(StringTable.PinpadCheckTitle(), p => p.PinpadCheck(false), StringTable.PinpadCheckDone());
        // The full check runs only when the status left by the first check starts with the ok
        // prefix, so a failed quick check skips it.
        if (!fiscalStatusText.Text.StartsWith(StringTable.PinpadCheckOkPrefix())) return;
        RunPinpad(StringTable.PinpadCheckFullTitle(), p => p.PinpadCheck(true), StringTable.PinpadCheckFullDone());
    }

    private void CloseDay(object sender, RoutedEventArgs e) => RunZReport(ShowFiscalOutput);

    private void RunZReport(Action<string> report)
    {
        try
        {
            // If CashFlowUi.Close returns false the day is not closed and nothing else happens.
            if (!CashFlowUi.Close(this, _device(), _cashBook, new KochanRepository(_db), _settings, _admin, out var message)) return;
            // The backup after the day close is started on the thread pool and not awaited, so the
            // report shows without waiting for it.
            Task.Run(() =>
            {
                if (App.Backup != null) App.Backup.Run(StringTable.StringAt3798());
            });
            RefreshCash(null, null);
            report(message);
        }
        catch (Exception ex)
        {
            report(StringTable.CloseDayError() + ex.Message);
        }
    }

    /// <summary>
    /// Grid row for a price rule. Id, priority, name and active text come from the rule itself, and
    /// the other texts are filled in by RefreshRules.
    /// </summary>
    public class RuleRow
    {
        public PriceRule Rule;

        public int Id => Rule.Id;
        public int Priority => Rule.Priority;
        public string Name => Rule.Name;
        public string CondText { get; set; }
        public string ExcText { get; set; }
        public string ActionText { get; set; }
        public string ValidText { get; set; }
        public string ActiveText => Rule.IsActive ? StringTable.StringAt3790() : StringTable.StringAt3789();
    }

    /// <summary>
    /// One advanced-settings group on screen. Each Rows entry pairs a row element with its
    /// lowercase search text for FilterAdvanced.
    /// </summary>
    private sealed class AdvGroupEntry
    {
        public string Title;
        public string Note;
        public TextBlock Header;
        public TextBlock NoteText;
        public FrameworkElement Profiles;
        public readonly List<KeyValuePair<FrameworkElement, string>> Rows = new();
    }

    /// <summary>
    /// Grid row for a key binding. ActionText maps the eight known actions to display labels and
    /// shows any other action name as it is.
    /// </summary>
    public class KeyRow
    {
        public string Action { get; set; }
        public string Gesture { get; set; }

        public string ActionText
        {
            get
            {
                var action = Action;
                if (action == StringTable.KeyAction1()) return StringTable.StringAt3791();
                if (action == StringTable.KeyAction2()) return StringTable.StringAt3792();
                if (action == StringTable.KeyAction3()) return StringTable.StringAt3793();
                if (action == StringTable.KeyAction4()) return StringTable.StringAt3794();
                if (action == StringTable.KeyAction5()) return StringTable.StringAt3795();
                if (action == StringTable.KeyAction6()) return StringTable.StringAt3796();
                if (action == StringTable.KeyAction7()) return StringTable.CachedString131();
                if (action == StringTable.KeyAction8()) return StringTable.StringAt3797();
                return Action;
            }
        }
    }
}
