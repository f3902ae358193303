/*
 * Modal dialog for a code that was passed in through an UnknownCodeRequest, with its UI built
 * entirely in the constructor. The user can record the code in a queue, ignore it after
 * confirming, or attach it to an existing active item or create a new item. Attaching and creating
 * need a user of Supervisor role or higher, either the operator or someone who logs in. Every
 * successful action sets Outcome, sets ItemId for attach and create, and then sets DialogResult to
 * true, which closes the dialog. A failed action writes its message into the error text and leaves
 * the dialog open. For parametric requests there is no search list; only creating an item with the
 * code prefilled is offered.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Printing;
using Torvetia;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Data;
using S = App.Resources.StringTable;

namespace Torvetia;

public sealed class UnknownCodeWindow : Window
{
    /// <summary>
    /// Set only by a successful action; closing with the Close button or Esc leaves DialogResult
    /// not true.
    /// </summary>
    public UnknownCodeOutcome Outcome { get; private set; }
    /// <summary>
    /// Assigned only for the Attached and NewItem outcomes.
    /// </summary>
    public int ItemId { get; private set; }

    private readonly Db _db;
    private readonly IUserRepository _users;
    private readonly User _operator;
    private readonly UnknownCodeRequest _req;
    private readonly UnknownCodeRepository _unknownCodes;
    private readonly AdminRepository _itemRepo;
    /// <summary>
    /// The authorizing user, set by ToggleAttach. DoAttach and CreateNewItem use it with !, which
    /// holds because their controls sit in _attachPanel, and that panel is shown only after _admin
    /// is set.
    /// </summary>
    private User? _admin;

    // «Энэ барааг холбох» панел (анхдагчаар нуугдсан)
    private readonly StackPanel _attachPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBox _attachSearch = new TextBox { FontSize = 15, Padding = new Thickness(4) };
    private readonly ListBox _attachList = new ListBox { Height = 180, FontSize = 14 };
    /// <summary>
    /// Enabled by the list's SelectionChanged handler only while an entry is selected.
    /// </summary>
    private readonly Button _attachConfirm = new Button { Content = S.hg(), MinHeight = 38, Padding = new Thickness(12, 0, 12, 0), IsEnabled = false };
    private readonly Button _attachCreate = new Button { Content = S.hH(), MinHeight = 38, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public UnknownCodeWindow(Db db, IUserRepository users, User user, UnknownCodeRequest req)
    {
        _db = db; _users = users; _operator = user; _req = req;
        // Both repositories share the same Db that the caller passed in.
        _unknownCodes = new UnknownCodeRepository(db);
        _itemRepo = new AdminRepository(db);

        Title = S.hh();
        Width = 600;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = new System.Windows.Media.FontFamily(S.CachedString174());
        FontSize = 15;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource(S.StringAt527());

        var muted = (System.Windows.Media.Brush)Application.Current.FindResource(S.StringAt415());
        _error.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(S.StringAt384());

        var root = new StackPanel { Margin = new Thickness(18) };

        // Гарчиг
        root.Children.Add(new TextBlock
        {
            Text = req.Parametric
                ? S.hi() + req.Code + S.hJ()
                : S.StringAt515() + req.Code + S.hI(),
            FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = muted, Margin = new Thickness(0, 4, 0, 10),
            Text = req.Parametric
                    ? S.hK() + req.Input + S.hk() + req.Code + S.CachedString224()
                    : S.hj()
        });

        // 3 үндсэн сонголт
        var btnRecord = new Button
        {
            Content = S.hL(), MinHeight = 44, IsDefault = true,
            Margin = new Thickness(0, 0, 6, 0),
            Background = (System.Windows.Media.Brush)Application.Current.FindResource(S.StringAt418()),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            ToolTip = S.hl()
        };
        var btnIgnore = new Button { Content = S.hM(), MinHeight = 44, Margin = new Thickness(6, 0, 6, 0), ToolTip = S.hm() };
        // IsCancel lets Esc close the dialog with DialogResult false and Outcome unset.
        var btnClose = new Button { Content = S.StringAt637(), MinHeight = 44, IsCancel = true, Margin = new Thickness(6, 0, 0, 0) };
        var btnRow = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        btnRow.Children.Add(btnRecord);
        btnRow.Children.Add(btnIgnore);
        btnRow.Children.Add(btnClose);
        root.Children.Add(btnRow);

        var btnAttach = new Button
        {
            Content = S.hN(), MinHeight = 38, Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = _operator.Role >= UserRole.Supervisor ? S.hO() : S.hn(),
        };
        root.Children.Add(btnAttach);

        // Параметртэй бол жингээс ирдэг жин код тодорхойгүй — жагсаалт хайх, «энэ барааг
        // холбох» зэрэг бүгд хэрэггүй; зөвхөн «эцгийн бараа үүсгэх» л байна.
        if (!req.Parametric)
        {
            _attachPanel.Children.Add(new TextBlock { Text = S.ho(), Margin = new Thickness(0, 0, 0, 4) });
            _attachPanel.Children.Add(_attachSearch);
            _attachPanel.Children.Add(_attachList);
        }
        var attachRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        if (!req.Parametric) attachRow.Children.Add(_attachConfirm);
        else _attachCreate.Margin = new Thickness(0);
        attachRow.Children.Add(_attachCreate);
        _attachPanel.Children.Add(attachRow);
        _attachPanel.Children.Add(_error);
        root.Children.Add(_attachPanel);

        root.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = muted,
            Margin = new Thickness(0, 12, 0, 0),
            Text = S.hP()
        });

        Content = root;

        btnRecord.Click += (_, _) => SendToQueue();
        btnIgnore.Click += (_, _) => Ignore();
        btnAttach.Click += (_, _) => ToggleAttach(btnAttach);
        _attachSearch.TextChanged += (_, _) => RefreshAttachList();
        // Down moves focus into the list and selects its first entry. Return is swallowed so that
        // pressing Enter while typing does not fire the IsDefault record button.
        _attachSearch.PreviewKeyDown += (_, e) => { if (e.Key == Key.Down && _attachList.Items.Count > 0) { _attachList.SelectedIndex = 0; _attachList.Focus(); e.Handled = true; } else if (e.Key == Key.Return) e.Handled = true; };
        _attachList.SelectionChanged += (_, _) => _attachConfirm.IsEnabled = _attachList.SelectedItem != null;
        _attachList.MouseDoubleClick += (_, _) => DoAttach();
        // Enter on a selected entry attaches it; marking the event handled keeps the default
        // button from firing too.
        _attachList.PreviewKeyDown += (_, e) => { if (e.Key == Key.Return && _attachList.SelectedItem != null) { DoAttach(); e.Handled = true; } };
        _attachConfirm.Click += (_, _) => DoAttach();
        _attachCreate.Click += (_, _) => CreateNewItem();
        // The initial focus on the default button means Enter records the code.
        this.Loaded += (_, _) => btnRecord.Focus();
    }

    private string Context => _req.Context;

    // ---- үйлдлүүд ----

    private void SendToQueue()
    {
        try { _unknownCodes.Record(_req.Code, _req.Parametric, _operator.Id, Context); }
        catch (Exception ex) { _error.Text = S.hp() + ex.Message; return; }
        Outcome = UnknownCodeOutcome.Queued;
        DialogResult = true;
    }

    private void Ignore()
    {
        // The default answer is No; any result other than Yes cancels without a change.
        if (MessageBox.Show(this, S.StringAt515() + _req.Code + S.hQ(), S.hM(),
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try { _unknownCodes.Ignore(_req.Code, _operator.Id, null); }
        catch (Exception ex) { _error.Text = S.hp() + ex.Message; return; }
        Outcome = UnknownCodeOutcome.Ignored;
        DialogResult = true;
    }

    private void CreateNewItem()
    {
        // A null item argument opens the editor for a new item, with _admin passed as the acting
        // user.
        var editor = new Admin.ItemEditWindow(_itemRepo, _admin, null) { Owner = this };
        // Параметртэй үед «энэ код» барааны кодын үргүй — жин код тус бүрээр өөр (24002, 25003…).
        // Зөвхөн эцгийн бараа үүсгэж, кодоо тогтмол тавьж өгнө (жишээ 240002).
        if (_req.Parametric) editor.PrefillCode = _req.Code;
        // A cancelled editor, an unsaved item or an item Id of 0 leaves the dialog open with no
        // outcome.
        if (editor.ShowDialog() != true || editor.SavedItem == null || editor.SavedItem.Id == 0)
            return;

        try { _unknownCodes.MarkNewItem(_req.Code, _req.Parametric, editor.SavedItem.Id, _admin!.Id); }
        catch (Exception ex) { _error.Text = ex.Message; return; }

        ItemId = editor.SavedItem.Id;
        Outcome = UnknownCodeOutcome.NewItem;
        DialogResult = true;
    }

    private void ToggleAttach(Button btn)
    {
        if (_admin == null)
        {
            // The comparison relies on the ordering of the UserRole values, so roles above
            // Supervisor qualify too.
            if (_operator.Role >= UserRole.Supervisor) _admin = _operator;
            else
            {
                var login = new AdminLoginWindow(_users, false) { Owner = this, Title = S.hq() };
                // If the login is cancelled, the panel stays hidden and the button stays enabled,
                // so the user can try again.
                if (login.ShowDialog() != true || login.User == null)
                    return;
                _admin = login.User;
            }
        }
        // Disabling the button means authorization and panel setup happen only once per dialog.
        btn.IsEnabled = false;
        _attachPanel.Visibility = Visibility.Visible;
        // Параметр: зөвхөн жинлэгч код ирдэг — жагсаалт хайх боломжгүй/хэрэггүй.
        if (_req.Parametric) { _attachCreate.Focus(); return; }
        RefreshAttachList();
        _attachSearch.Focus();
    }

    private void RefreshAttachList()
    {
        // The trimmed text is passed to Items as is, including when it is empty.
        var q = _attachSearch.Text.Trim();
        try
        {
            // Inactive items are dropped before the 60-entry cap, so the list shows at most 60
            // active items. A query failure goes to the error text.
            _attachList.ItemsSource = _itemRepo.Items(q)
                .Where(i => i.IsActive)
                .Take(60)
                .Select(i => new ItemChoice { Id = i.Id, Text = i.Code + S.CachedString323() + i.Name + S.CachedString314() + i.PriceText + S.CachedString132() })
                .ToList();
            // The path string selects which ItemChoice property the list displays.
            _attachList.DisplayMemberPath = S.hR();
        }
        catch (Exception ex) { _error.Text = ex.Message; }
    }

    private void DoAttach()
    {
        // With no selection, as from a double-click on empty space, nothing happens.
        if (_attachList.SelectedItem is not ItemChoice chosen) return;
        try { _unknownCodes.Attach(_req.Code, _req.Parametric, chosen.Id, _admin!.Id); }
        catch (Exception ex) { _error.Text = ex.Message; return; }
        ItemId = chosen.Id;
        Outcome = UnknownCodeOutcome.Attached;
        DialogResult = true;
    }

    /// <summary>
    /// A list entry that holds an item id and its display text.
    /// </summary>
    private sealed class ItemChoice
    {
        public int Id { get; set; }
        public string? Text { get; set; }
    }
}
