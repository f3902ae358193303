using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Services;
using Torvetia.Extensions;
using Torvetia.Fiscal;

namespace Torvetia.Admin;

public partial class ItemEditWindow : Window
{
    private readonly AdminRepository _repo;
    private readonly User _actor;
    /// <summary>Module-supplied editor rows, saved together with the item.</summary>
    private readonly List<IItemEditorRow> _extRows = new();
    private Item? _item;
    /// <summary>Label column width of a module-supplied row.</summary>
    private const double LabelWidth = 140;
    private byte[]? _imageData;
    private bool _imageChanged;
    /// <summary>The weight tick belongs to the user (or to the saved item) — the unit no longer drives it.</summary>
    private bool _weightUserSet;
    /// <summary>Our own writes to that tick — don't read them as the user's.</summary>
    private bool _applyingWeight;
    /// <summary>Text from a shortcut for a new item: a barcode or a name.</summary>
    public string? Prefill { get; set; }
    public string? PrefillCode { get; set; }
    private string? _pendingBarcode;
    private TextBox txtCost = null!;
    /// <summary>The edited item, or the one created by saving.</summary>
    public Item? SavedItem => _item;

    /// <summary>Whether the till prints the item's print name.</summary>
    private bool _fiscalPrintMode;
    /// <summary>The fiscal line limit.</summary>
    private int _fiscalMaxChars = 22;
    private PricingPanel _pricingPanel = null!;

    public ItemEditWindow(AdminRepository admin, User user, Item? item)
    {
        InitializeComponent();
        _repo = admin;
        _actor = user;
        _item = item;

        groupComboBox.ItemsSource = _repo.Groups();
        vatComboBox.ItemsSource = _repo.VatGroups();

        var costBlock = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        costBlock.Children.Add(new TextBlock { Text = Torvetia.Win.L.s("Cost (Euro)"), VerticalAlignment = System.Windows.VerticalAlignment.Center, MinWidth = 180 });
        txtCost = new TextBox { Width = 110, Padding = new Thickness(3), TextAlignment = System.Windows.TextAlignment.Right, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        Services.NumericInput.SetDecimal(txtCost, allowMinus: true);
        txtCost.ToolTip = Torvetia.Win.L.s("Purchase cost — used for margin and reorder reports only; sales never use this.");
        costBlock.Children.Add(txtCost);
        pricingHost.Children.Add(costBlock);

        _pricingPanel = new PricingPanel(new SettingsRepository(_repo.Db), showWholesale: true);
        pricingHost.Children.Add(_pricingPanel);

        vatComboBox.SelectionChanged += (_, _) => { if (vatComboBox.SelectedItem is VatGroup gv) _pricingPanel.VatRate = gv.RatePercent; };
        txtCost.TextChanged += (_, _) => _pricingPanel.SampleCost = Calc.TryParse(txtCost.Text, out var sc) ? sc : null;

        if (_item is not null)
        {
            Title = Torvetia.Win.L.s("Edit item: ") + _item.Name;
            // An existing item keeps its code; auto-numbering is only for new items.
            autoCodeCheck.IsChecked = false;
            autoCodeCheck.Visibility = System.Windows.Visibility.Collapsed;

            codeTextBox.Text = _item.Code;
            nameTextBox.Text = _item.Name;
            printNameTextBox.Text = _item.PrintName ?? "";
            groupComboBox.SelectedItem = ((IEnumerable<Group>)groupComboBox.ItemsSource).FirstOrDefault(g => g.Id == _item.GroupId);
            vatComboBox.SelectedItem   = ((IEnumerable<VatGroup>)vatComboBox.ItemsSource).FirstOrDefault(v => v.Id == _item.VatGroupId);
            priceTextBox.Text = Fmt.PriceEdit(_item.PriceMicro);
            unitTextBox.Text = _item.Unit;
            weighOnScaleCheck.IsChecked = _item.WeighOnScale;
            // Setting this keeps a saved item's weight tick from being overwritten when the unit
            // text is loaded or edited.
            _weightUserSet = true; // an existing item keeps what it was saved with
            isActiveCheck.IsChecked = _item.IsActive;
            RefreshBarcodes();
            LoadImage();
            // CostCents is in cents. For example, 1250 gives a sample cost of 12.5 for the pricing
            // panel.
            txtCost.Text = Fmt.MoneyPlain(_item.CostCents);
            _pricingPanel.Load(PricingRule.FromJson(_item.PricingJson));
            if (vatComboBox.SelectedItem is VatGroup vgSel) _pricingPanel.VatRate = vgSel.RatePercent;
            // This is set directly because txtCost's TextChanged handler may not have been
            // attached when the text was set above.
            _pricingPanel.SampleCost = (decimal)_item.CostCents / 100;
        }
        else
        {
            Title = Torvetia.Win.L.s("New item");
            _pricingPanel.Load(null);
            unitTextBox.Text = Torvetia.Win.L.s("pcs");
            if (groupComboBox.Items.Count > 0) groupComboBox.SelectedIndex = 0;
            // For a new item the VAT group with letter "А" is preferred, falling back to the first
            // VAT group listed.
            vatComboBox.SelectedItem = ((IEnumerable<VatGroup>)vatComboBox.ItemsSource).FirstOrDefault(v => v.Letter == "А")
                                 ?? ((IEnumerable<VatGroup>)vatComboBox.ItemsSource).FirstOrDefault();
            // Fill in the suggested code for the selected group and lock it.
            ApplyAutoCode();
        }

        Loaded += (_, _) =>
        {
            // A shortcut pre-fills the right field by what was typed: a long digit string is a
            // barcode; anything else is a name. Only for a NEW item.
            if (_item is null && !string.IsNullOrWhiteSpace(Prefill))
            {
                var trimmed = Prefill!.Trim();
                // For example, "4006381" counts as a barcode: it is 7 digits, and the minimum is
                // 6. "12345" and "A123456" are put into the name field instead.
                if (trimmed.Length >= 6 && trimmed.All(char.IsDigit)) { _pendingBarcode = trimmed; barcodeTextBox.Text = trimmed; }
                else nameTextBox.Text = trimmed;
            }
            // A code handed over by the caller is taken as typed.
            if (_item is null && !string.IsNullOrWhiteSpace(PrefillCode))
            {
                autoCodeCheck.IsChecked = false;
                codeTextBox.Text = PrefillCode!.Trim();
            }
            // Focus goes to the first field the user still has to fill. That is the name when the
            // code is automatic, and the code otherwise.
            if (autoCodeCheck.IsChecked == true) nameTextBox.Focus(); else codeTextBox.Focus();
        };

        try
        {
            var settingsRepo = new SettingsRepository(_repo.Db);
            _fiscalPrintMode = SaleOptions.ParseFiscalLineName(settingsRepo.Get(SettingKeys.FiscalLineNameMode, SaleOptions.DefaultFiscalLineNameMode)) == FiscalLineNameMode.Print;
            // A missing, non-numeric, zero or negative setting falls back to 22 characters.
            _fiscalMaxChars = int.TryParse(settingsRepo.Get(SettingKeys.FiscalMaxItemNameChars, "22"), out var mc) && mc > 0 ? mc : 22;
        }
        catch (Exception) { /* settings unavailable — keep the defaults */ }
        // The print name row and the length counter appear only when the till prints the print
        // name.
        warningPanel.Visibility = _fiscalPrintMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // This runs after the fiscal settings are read, because it depends on _fiscalPrintMode and
        // _fiscalMaxChars.
        TrackNameClean();

        // Extension: modules may add more fields to the item dialog.
        foreach (var ext in Modules.ItemEditor)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(LabelWidth) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, System.Windows.GridUnitType.Star) });
            row.Children.Add(new TextBlock { Text = ext.Label, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The name is passed as a callback, so the module reads the current name when it asks,
            // not the name at creation time.
            var editor = ext.Create(_item, this, () => nameTextBox.Text.Trim());
            // A module that returns no editor or no element adds no row, and is neither shown nor
            // saved.
            if (editor != null && editor.Element != null)
            {
                System.Windows.Controls.Grid.SetColumn(editor.Element, 1);
                row.Children.Add(editor.Element);
                extensionRowsPanel.Children.Add(row);
                _extRows.Add(editor);
            }
        }
    }

    /// <summary>Whether this dialog is auto-numbering the product code. Only true on a NEW item.</summary>
    private bool AutoCode => _item is null && (autoCodeCheck.IsChecked ?? false);

    /// <summary>State-sync helper called by every trigger that changes what the suggester would answer:
    /// a new dialog opening, the toggle flipping, or the group combo changing. Manual mode makes the
    /// code editable; auto mode fills in the suggested code for the selected group and locks it.</summary>
    private void ApplyAutoCode()
    {
        if (!AutoCode) { codeTextBox.IsReadOnly = false; codeTextBox.ToolTip = null; return; }
        // With no group selected, the code field stays as it is and keeps whatever read-only state
        // it had.
        if (groupComboBox.SelectedItem is not Group g) return;
        var s = _repo.SuggestItemCode(g.Id);
        codeTextBox.Text = s.Code;
        codeTextBox.IsReadOnly = true;
        codeTextBox.ToolTip = s.Note;
    }

    private void AutoCodeChanged(object sender, RoutedEventArgs e)
    {
        // The toggle's IsChecked="True" in XAML raises Checked before codeTextBox is assigned.
        if (!IsLoaded && codeTextBox == null) return; // the toggle's initial IsChecked fires during InitializeComponent
        ApplyAutoCode();
        if (!(autoCodeCheck.IsChecked ?? false)) { codeTextBox.Focus(); codeTextBox.SelectAll(); }
    }

    private void GroupChanged(object sender, SelectionChangedEventArgs e)
    {
        // groupComboBox's SelectionChanged can fire during InitializeComponent, before
        // codeTextBox is wired — there's nothing to recompute yet.
        if (codeTextBox != null) ApplyAutoCode();
    }

    private void LoadImage()
    {
        // A brand-new item isn't saved yet, so it has no image row.
        _imageData = (_item is not null && _item.Id != 0) ? new ItemImageRepository(_repo.Db).Get(_item.Id) : null;
        _imageChanged = false;
        ShowImage();
    }

    private void ShowImage()
    {
        imagePreview.Source = ImageTools.ToBitmap(_imageData);
        // The size shown is in whole KB, rounded down. For example, 1500 bytes shows as 1 KB.
        imageInfoText.Text = _imageData is null ? Torvetia.Win.L.s("No image") : Torvetia.Win.L.s("Stored as a 256 px thumbnail") + $" ({_imageData.Length / 1024} KB)";
    }

    private void SetImage(byte[]? data)
    {
        _imageData = data;
        _imageChanged = true;
        ShowImage();
    }

    /// <summary>Pick an image file; it is always re-encoded as a thumbnail before it is stored.</summary>
    private void PickImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = Torvetia.Win.L.s("Image files") + "|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp|" + Torvetia.Win.L.s("All files") + "|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try { SetImage(ImageTools.MakeThumbFromFile(dlg.FileName, 256)); }
        catch (Exception ex) { System.Windows.MessageBox.Show(Torvetia.Win.L.s("Cannot read image:") + " " + ex.Message, Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    private void PasteImage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (System.Windows.Clipboard.ContainsImage())
                SetImage(ImageTools.MakeThumb(System.Windows.Clipboard.GetImage()!, 256, 82));
            else if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var files = System.Windows.Clipboard.GetFileDropList();
                if (files.Count > 0) SetImage(ImageTools.MakeThumbFromFile(files[0]!, 256));
                else System.Windows.MessageBox.Show(Torvetia.Win.L.s("No image in the clipboard"), Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
                System.Windows.MessageBox.Show(Torvetia.Win.L.s("No image in the clipboard"), Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(Torvetia.Win.L.s("Cannot read image:") + " " + ex.Message, Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e) => SetImage(null);

    /// <summary>A weigh item's price is per kg; one without is per piece. Until the user (or the saved
    /// item) decides the weight tick, the unit field drives it; ticking it turns a non-weight unit into kg.</summary>
    void UnitChanged(object sender, TextChangedEventArgs e)
    {
        if (_weightUserSet || weighOnScaleCheck == null) return;
        _applyingWeight = true;
        // _applyingWeight is set around this write so that WeighChanged does not treat it as the
        // user's choice and lock the tick.
        weighOnScaleCheck.IsChecked = Core.Services.Units.IsWeight(unitTextBox.Text);
        _applyingWeight = false;
    }

    void WeighChanged(object sender, RoutedEventArgs e)
    {
        // Only a change that the user makes after the window has loaded takes the tick away from
        // the unit field. Writes made by UnitChanged, and the value set from a saved item in the
        // constructor, do not count.
        if (!_applyingWeight && IsLoaded) _weightUserSet = true;
        if (_applyingWeight || !IsLoaded) return;
        // Ticking the box with a non-weight unit rewrites the unit to kg. The rewrite goes through
        // UnitChanged, which then returns early because _weightUserSet is already true.
        if (weighOnScaleCheck.IsChecked == true && !Core.Services.Units.IsWeight(unitTextBox.Text))
            unitTextBox.Text = Torvetia.Win.L.s("kg");
    }

    private void AddBarcode_Click(object sender, RoutedEventArgs e)
    {
        string barcode = barcodeTextBox.Text.Trim();
        if (barcode.Length == 0) return;
        if (_item is null || _item.Id == 0)
        {
            // New item not saved yet — save it first, so the barcode has an item to belong to.
            if (!Save()) return;
        }
        // This duplicate check ignores case and only sees this item's barcodes. A clash with
        // another item surfaces as the exception from AddBarcode below.
        if (_repo.Barcodes(_item!.Id).Any(b => string.Equals(b.Barcode, barcode, StringComparison.OrdinalIgnoreCase)))
        { barcodeTextBox.Clear(); return; }
        try { _repo.AddBarcode(_item!.Id, barcode, 0, _actor.Id); }
        catch (Exception ex) { System.Windows.MessageBox.Show(Torvetia.Win.L.s("Barcode") + $" {barcode} " + Torvetia.Win.L.s("is already assigned to another item or invalid:") + " " + ex.Message, Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); barcodeTextBox.SelectAll(); return; }
        barcodeTextBox.Clear();
        RefreshBarcodes();
    }

    private void RemoveBarcode_Click(object sender, RoutedEventArgs e)
    {
        if (barcodeList.SelectedItem is not BarcodeRow row) return;
        _repo.DeleteBarcode(row.Id, _actor.Id);
        RefreshBarcodes();
    }

    void RefreshBarcodes()
    {
        // This needs a non-null _item. It is called only for an existing item or after a
        // successful save.
        barcodeList.ItemsSource = _repo.Barcodes(_item!.Id).Select(b => new BarcodeRow { Id = b.Id, Text = b.Barcode }).ToList();
        barcodeList.DisplayMemberPath = nameof(BarcodeRow.Text);
    }

    void BarcodeBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter && e.Key != System.Windows.Input.Key.Return) return;
        // The key is handled even when the box is empty, so Enter never reaches the window's
        // default handling.
        e.Handled = true;
        if (barcodeTextBox.Text.Trim().Length == 0) return;
        AddBarcode_Click(sender, e);
        barcodeTextBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Save()) return;
        if (_pendingBarcode is not null && _item is not null && _item.Id != 0)
        {
            // The barcode from the pre-fill is added only after a successful save, and only if
            // this item does not already have it. A failure here does not stop the dialog from
            // closing with DialogResult true.
            try { if (!_repo.Barcodes(_item.Id).Any(b => string.Equals(b.Barcode, _pendingBarcode, StringComparison.OrdinalIgnoreCase))) _repo.AddBarcode(_item.Id, _pendingBarcode, 0, _actor.Id); }
            catch (Exception) { /* barcode already exists on another item — silently discard */ }
        }
        DialogResult = true;
    }

    private void NameChanged(object sender, TextChangedEventArgs e) { TrackNameClean(); }

    /// <summary>Why (if at all) the till cannot print this name as typed.</summary>
    private void TrackNameClean()
    {
        if (warningText == null) return; // fires while the dialog is still wiring up
        var nameRaw = nameTextBox.Text ?? "";
        var printRaw = printNameTextBox.Text ?? "";
        var problems = new List<string>();
        if (TextSafety.NeedsCleaning(nameRaw)) problems.Add(Torvetia.Win.L.s("Name: ") + TextSafety.Visible(nameRaw) + Torvetia.Win.L.s(" is not safe to print"));
        if (_fiscalPrintMode && TextSafety.NeedsCleaning(printRaw)) problems.Add(Torvetia.Win.L.s("Print name: ") + TextSafety.Visible(printRaw) + Torvetia.Win.L.s(" is not safe to print"));
        warningText.Text = problems.Count == 0 ? "" : Torvetia.Win.L.s("Character(s) that will be removed — ") + string.Join(Torvetia.Win.L.s(", "), problems);
        warningText.Visibility = problems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        if (!_fiscalPrintMode) return;
        // The fiscal preview uses the print name when it is non-blank and the display name
        // otherwise, after cleaning. The counter, however, counts only the print name.
        var fiscal = TextSafety.CleanName((printRaw.Trim().Length > 0 ? printRaw : nameRaw)) ?? "";
        nameLengthText.Text = TextSafety.CleanName(printRaw).Length + Torvetia.Win.L.s(" / ") + _fiscalMaxChars;
        nameLengthText.Foreground = (System.Windows.Media.Brush)FindResource((TextSafety.CleanName(printRaw) ?? "").Length > _fiscalMaxChars ? "Red" : "GrayBrush");
        fiscalNameText.Text = Torvetia.Win.L.s("The till prints: « ") + FiscalCapabilities.ItemName(fiscal, _fiscalMaxChars) + Torvetia.Win.L.s(" »") + (printRaw.Trim().Length == 0 ? Torvetia.Win.L.s(" (same as the display name — no separate print name is needed)") : "");
    }

    private bool Save()
    {
        var g = groupComboBox.SelectedItem as Group;
        var v = vatComboBox.SelectedItem as VatGroup;
        // A price of 0 passes this check, because only negative or unrepresentable prices are
        // rejected.
        if (codeTextBox.Text.Trim().Length == 0 || nameTextBox.Text.Trim().Length == 0 || g is null || v is null || !Core.Services.Calc.TryParse(priceTextBox.Text, out var evPrice) || evPrice < 0 || !(Core.Services.Micro.IsRepresentable(evPrice)))
        { System.Windows.MessageBox.Show(Torvetia.Win.L.s("ShopDesk needs three things for every item: a code, a name and a price, an amount larger than 0. Fill all three so the item can be found and sold."), Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return false; }
        // Locked auto-generated field: recompute at save-time in case the group flipped between
        // the last refresh and Save.
        if (AutoCode) ApplyAutoCode();

        // The first successful save creates the item. Later saves, such as Save after an Add
        // barcode, update the same object and Id.
        _item ??= new Item();
        _item.Code    = codeTextBox.Text.Trim();
        _item.Name    = nameTextBox.Text.Trim();
        // The print name is only kept when the till prints it.
        if (_fiscalPrintMode) _item.PrintName = printNameTextBox.Text.Trim();
        _item.GroupId = g.Id;
        _item.VatGroupId = v.Id;
        _item.PriceMicro  = Core.Services.Micro.FromEuro(evPrice);
        // An empty cost box leaves CostCents as it was, or at the default for a new item. For
        // example, 1.005 is stored as 101 cents because AwayFromZero rounds the midpoint up.
        if (txtCost.Text.Trim().Length > 0)
        {
            if (!Core.Services.Calc.TryParse(txtCost.Text, out var evCost) || evCost < 0) { System.Windows.MessageBox.Show(Torvetia.Win.L.s("ShopDesk needs three things for every item: a code, a name and a price, an amount larger than 0. Fill all three so the item can be found and sold."), Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return false; }
            _item.CostCents = (long)Math.Round(evCost * 100, MidpointRounding.AwayFromZero);
        }
        // ToJsonOrNull is called and assigned before its error is checked. On error, _item already
        // holds the partly updated fields, but nothing is saved.
        _item.PricingJson = _pricingPanel.ToJsonOrNull(out var pricingError);
        if (pricingError != null)
        {
            System.Windows.MessageBox.Show(pricingError, Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
        _item.Unit        = Core.Services.Units.Normalize(unitTextBox.Text);
        _item.WeighOnScale = weighOnScaleCheck.IsChecked == true;
        _item.IsActive    = isActiveCheck.IsChecked ?? false;
        try
        {
            // The extension rows and the image are saved only after SaveItem returns an Id. A new
            // item needs that Id before rows can belong to it.
            _item.Id = _repo.SaveItem(_item, _actor.Id);

            // Extension rows persist after the main item has been saved.
            foreach (var ext in _extRows)
            {
                ext.Save(_item, _actor.Id);
            }

            // The image is written only when it was picked, pasted or removed since the last load
            // or save. A null value here stores the removal.
            if (_imageChanged)
            {
                new ItemImageRepository(_repo.Db).Set(_item.Id, _imageData, _actor.Id);
                _imageChanged = false;
            }
            // After a first save the dialog keeps editing the same item. Further saves update it
            // instead of creating another one.
            Title = Torvetia.Win.L.s("Edit item: ") + _item.Name;
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(Torvetia.Win.L.s("Failed to save item:") + " " + ex.Message, Torvetia.Win.L.s("Item"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }

    private sealed class BarcodeRow { public int Id { get; set; } public string Text { get; set; } = ""; }
}
