using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Fiscal;

namespace Torvetia.Admin;

public partial class UserEditWindow
{
    /// <summary>
    /// The caller is expected to pass every account in `all`; only that list fills the taken sets
    /// below.
    /// </summary>
    private readonly IUserRepository _users;
    private readonly User? _existing;
    private readonly User? _me;

    /// <summary>Settings key: whether new accounts get the next free operator number.</summary>
    public const string KeyAutoOperatorNo = "Users.AutoOperatorNo";
    private readonly ISettingsRepository? _settings;

    // Operator numbers / UNP codes already taken by OTHER accounts
    // — a new account defaults to the next free pair.
    private readonly HashSet<int> _takenNos = new();
    private readonly HashSet<string> _takenUnps = new();
    private bool _initializing = true;

    // Was "hide on login" set by hand (or loaded from an existing account)?
    // While not, the admin role ticks it and the other roles clear it.
    private bool _hideOnLoginTouched;

    // Two-way sync flags:
    // _unpManuallyEdited — the UNP field was edited by hand and no longer auto-follows OPERATOR.
    // _programmaticUpdate — suppresses the handlers while we write fields programmatically.
    private bool _unpManuallyEdited;
    private bool _programmaticUpdate;

    // Does this account hold a PIN? If yes, an empty PIN box means
    // "keep"; the user must also see the option to remove it.
    private bool _initialHasPin;

    public UserEditWindow(IUserRepository users, User? existing = null, User? me = null,
        ISettingsRepository? settings = null, IEnumerable<User>? all = null)
    {
        InitializeComponent();
        _users = users;
        _existing = existing;
        _me = me;
        _settings = settings;

        // The edited account is left out, so its own operator number and UNP code never count as
        // taken.
        if (all != null)
            foreach (var u in all)
                if (existing == null || u.Id != existing.Id)
                {
                    if (u.OperatorNo.HasValue) _takenNos.Add(u.OperatorNo.Value);
                    // An account without a UNP code holds its Id padded to four digits, e.g. Id 7
                    // takes "0007"; upper-cased so comparisons ignore case.
                    _takenUnps.Add((u.UnpCode ?? u.Id.ToString("D4")).ToUpperInvariant());
                }

        // Auto numbering is on when there is no settings store, or when the stored value is
        // anything but "0".
        AutoOperatorNoCheckBox.IsChecked =
            settings == null || settings.Get(SettingKeys.OperatorPrefix, KeyAutoOperatorNo, "1") != "0";

        if (existing != null)
        {
            Title = "Paredaktas: " + existing.DisplayName;
            UserNameTextBox.Text = existing.UserName;
            DisplayNameTextBox.Text = existing.DisplayName;
            // Role 9 and up maps to index 2 (admin), 5 to 8 to index 1, anything lower to index 0.
            RoleComboBox.SelectedIndex = existing.Role >= UserRole.Admin ? 2 : existing.Role >= UserRole.Supervisor ? 1 : 0;
            OperatorNoTextBox.Text = existing.OperatorNo?.ToString() ?? "";
            UnpCodeTextBox.Text = existing.UnpCode ?? existing.Id.ToString("D4");
            // A stored code that differs from the padded operator number (e.g. operator 12 with
            // code "AB3C") counts as hand-edited, so retyping the operator number leaves it alone.
            _unpManuallyEdited = UnpCodeTextBox.Text != FormatPair(existing.OperatorNo);
            IsActiveCheckBox.IsChecked = existing.IsActive;
            // This must come after the role is selected: selecting the role already set this box
            // from the role, and this restores the stored value.
            HideOnLoginCheckBox.IsChecked = existing.HideOnLogin;
            // A loaded value counts as set by hand, so later role changes never overwrite it.
            _hideOnLoginTouched = true;
            PasswordHintText.Text = "Palikite tuščią, jei nenorite keisti.";
            _initialHasPin = users.HasPin(existing.Id);
            NoPinCheckBox.IsChecked = !_initialHasPin;
            PinHintText.Text = _initialHasPin
                ? "PIN jau nustatytas — palikite tuščią, jei nenorite keisti."
                : "Įveskite 4–6 skaitmenis; tuščias laukas — be PIN.";
            // The current user cannot deactivate their own account.
            if (me != null && me.Id == existing.Id)
            { IsActiveCheckBox.IsEnabled = false; IsActiveCheckBox.ToolTip = "Negalima išjungti savo paskyros."; }
        }
        else
        {
            Title = "Naujas vartotojas";
            RoleComboBox.SelectedIndex = 0;
            IsActiveCheckBox.Visibility = Visibility.Collapsed;
            if (AutoOperatorNoCheckBox.IsChecked == true)
            {
                // TxtOperator_TextChanged returns early while initializing, so the UNP field is
                // filled here too. With numbers 1 and 2 taken, this gives 3 and "0003".
                OperatorNoTextBox.Text = NextFreePair().ToString();
                UnpCodeTextBox.Text = FormatPair(NextFreePair());
            }
        }
        _initializing = false;
        // This applies the PIN box lock state once, because the handler was skipped during
        // initialization.
        ChkNoPin_Changed(null!, null!);
        Loaded += (_, _) => (_existing != null ? DisplayNameTextBox : UserNameTextBox).Focus();
    }

    /// <summary>Lowest operator # that no account AND no assigned UNP code takes.</summary>
    private int NextFreePair()
    {
        // A number is free only if both the number and its padded code are unused. With {1,2}
        // taken and "0003" held as a code, the result is 4.
        int n = 1;
        while (_takenNos.Contains(n) || _takenUnps.Contains(FormatPair(n))) n++;
        return n;
    }

    /// <summary>Derived UNP code = OPERATOR number zero-padded to 4 digits.</summary>
    private static string FormatPair(int? no)
        => no is >= 0 and <= 9999 ? no.Value.ToString("D4") : "";

    /// <summary>
    /// Surrounding whitespace is ignored. Text that is not a number, or that overflows int, gives
    /// null. Zero and negative numbers parse here and are rejected on save.
    /// </summary>
    private int? ParsedOperator()
    {
        if (!int.TryParse(OperatorNoTextBox.Text.Trim(), out var n)) return null;
        return n;
    }

    /// <summary>OPERATOR typed → UNP auto-follows (unless the user hand-edited UNP).</summary>
    private void TxtOperator_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_initializing || _unpManuallyEdited || UnpCodeTextBox == null) return;
        // This stops TxtUnp_TextChanged from treating the write as a hand edit.
        _programmaticUpdate = true;
        try { UnpCodeTextBox.Text = FormatPair(ParsedOperator()); }   // unparseable → "" (shown empty)
        finally { _programmaticUpdate = false; }
    }

    /// <summary>UNP edited by hand → stop auto-following and adopt the edited value.</summary>
    private void TxtUnp_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_initializing || _programmaticUpdate) return;
        var unp = UnpCodeTextBox.Text.Trim();
        // Emptying the field, or typing exactly the padded operator number, turns auto-follow back
        // on.
        _unpManuallyEdited = unp.Length > 0 && unp != FormatPair(ParsedOperator());
    }

    private void ChkAutoOperator_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        var on = AutoOperatorNoCheckBox.IsChecked == true;
        if (_settings != null)
            try { _settings.Set(SettingKeys.OperatorPrefix, KeyAutoOperatorNo, on ? "1" : "0"); } catch { }
        // Only an empty field is filled. The UNP field follows through TxtOperator_TextChanged
        // unless it was hand-edited.
        if (on && OperatorNoTextBox.Text.Trim().Length == 0)
            OperatorNoTextBox.Text = NextFreePair().ToString();
    }

    /// <summary>"Be PIN" checked → clear + lock the PIN box; unchecked → unlock it.</summary>
    private void ChkNoPin_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing || PinInput == null) return;   // fires during InitializeComponent
        var noPin = NoPinCheckBox.IsChecked == true;
        PinInput.IsEnabled = !noPin;
        if (noPin) PinInput.Clear();
    }

    private void ChkHide_Click(object sender, RoutedEventArgs e)
    {
        _hideOnLoginTouched = true;
    }

    /// <summary>
    /// Shows the role description. Until "hide on login" was set by hand,
    /// it follows the role: ticked for an admin, cleared otherwise.
    /// </summary>
    private void CmbRole_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (RoleDescriptionText == null) return;   // fires during InitializeComponent
        // While not touched by hand, choosing admin ticks the box and any other role clears it.
        if (HideOnLoginCheckBox != null && !_hideOnLoginTouched)
            HideOnLoginCheckBox.IsChecked = RoleComboBox.SelectedIndex == 2;
        switch (RoleComboBox.SelectedIndex)
        {
            case 1: RoleDescriptionText.Text = "Galioja tik buhalterio/administratoriaus įrankiai; pardavimai uždaryti."; break;
            case 2: RoleDescriptionText.Text = "Pilna prieiga: naikinti dokumentus, tvarkyti vartotojus ir nustatymus; visas meniu."; break;
            default: RoleDescriptionText.Text = "Tik pardavimas ir tas pats, ką ir prieš tai."; break;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = ""; // clear status line before each Save attempt
        var isAdd = _existing == null;
        var userName = UserNameTextBox.Text.Trim();
        var name = DisplayNameTextBox.Text.Trim();
        var pass = PasswordInput.Password;
        var pin = PinInput.Password;
        if (userName.Length == 0 || name.Length == 0) { ShowError("Įveskite prisijungimo vardą ir rodomą vardą."); return; }
        // A new account needs a password.
        if (isAdd && pass.Length == 0) { ShowError("Įveskite slaptažodį naujam vartotojui."); return; }
        var removePin = NoPinCheckBox.IsChecked == true;
        if (removePin) pin = ""; // "be PIN" explicitly overrides anything typed
        // An empty PIN is allowed only when the account already holds one, meaning "keep it".
        if (!removePin && pin.Length == 0 && !_initialHasPin) { ShowError("Įveskite PIN kodą arba pažymėkite „be PIN“."); return; }
        if (pin.Length > 0)
        {
            if (pin.Length is < 4 or > 6 || !pin.All(char.IsDigit))
            { ShowError("PIN — 4–6 skaitmenys."); return; }
        }
        // The account's own Id is excluded from the check; 0 is passed for a new account.
        if (pin.Length > 0 && _users.PinInUse(pin, isAdd ? 0 : _existing!.Id))
        { ShowError("Šis PIN jau naudojamas kito vartotojo."); return; }
        var opText = OperatorNoTextBox.Text.Trim();
        var parsedOp = ParsedOperator();
        // An empty field means no operator number. Any other text must parse to 1 or more.
        if (opText.Length > 0 && (parsedOp == null || parsedOp < 1))
        { ShowError("Operatoriaus numeris turi būti nuo 1 iki 9999 arba tuščias."); return; }
        if (parsedOp != null && _takenNos.Contains(parsedOp.Value) &&
            (isAdd || _existing!.OperatorNo != parsedOp))
        { ShowError($"Numeris {parsedOp.Value} jau naudojamas, kitas laisvas – {NextFreePair()}."); return; }
        var unp = UnpCodeTextBox.Text.Trim().ToUpperInvariant();
        if (unp.Length > 0 && !UnpCounter.IsValidCode(unp))
        { ShowError("UNP kodas — 4 vienodi simboliai (A–Z2–9; O ir 1 negalimi)."); return; }
        // This is checked in the repository too, excluding this account's own Id.
        if (unp.Length > 0 && _users.UnpCodeInUse(unp, isAdd ? 0 : _existing!.Id))
        { ShowError("Šis UNP kodas jau naudojamas kitos kasos."); return; }
        // The combo indices 0, 1 and 2 map to roles 1, 5 and 9. The cast only types the
        // conditional; the result is never null.
        var role = RoleComboBox.SelectedIndex == 2 ? UserRole.Admin : RoleComboBox.SelectedIndex == 1 ? (int?)UserRole.Supervisor : UserRole.Cashier;
        // An admin cannot lower their own role below 9.
        if (!isAdd && _me != null && _me.Id == _existing!.Id &&
            role < UserRole.Admin && _me.Role >= UserRole.Admin)
        { ShowError("Negalima pažeminti savo paskyros."); return; }
        try
        {
            if (isAdd)
                _users.Add(new User { UserName = userName, DisplayName = name, Role = role!.Value,
                    Level = 1, OperatorNo = parsedOp, UnpCode = unp.Length > 0 ? unp : null,
                    HideOnLogin = HideOnLoginCheckBox.IsChecked == true },
                    pass, pin.Length == 0 ? null : pin);
            else
            {
                _existing!.UserName = userName; _existing.DisplayName = name; _existing.Role = role!.Value;
                _existing.OperatorNo = parsedOp;
                _existing.UnpCode = unp.Length > 0 ? unp : null;
                _existing.IsActive = IsActiveCheckBox.IsChecked == true;
                _existing.HideOnLogin = HideOnLoginCheckBox.IsChecked == true;
                // A null password or PIN keeps the stored one.
                _users.Update(_existing, pass.Length == 0 ? null : pass, pin.Length == 0 ? null : pin);
                // The PIN is removed only if one existed. The acting user is recorded, falling
                // back to the account itself.
                if (removePin && _initialHasPin)
                    _users.ClearPin(_existing.Id, _me?.Id ?? _existing.Id);
            }
            // The dialog closes only after the repository call succeeded; on an exception it stays
            // open with the message.
            DialogResult = true;
        }
        catch (InvalidOperationException ex) { ShowError(ex.Message); }
        catch (Exception ex) { ShowError("Nepavyko įrašyti: " + ex.Message); }
    }

    private void ShowError(string msg) { ErrorText.Text = msg; }
}
