/*
 * Modal login dialog that authenticates against an IUserRepository, either with a username and
 * password or with a PIN alone. The username comes from typed text or from buttons built from the
 * repository's login list. Two flags, list mode and PIN mode, decide which panels show and where
 * focus goes. Correct credentials pass through CompleteAccountLogin, which can force a new
 * password or PIN through NewPasswordWindow before AuthenticatedUser is set and DialogResult
 * closes the window. Each failure bumps a counter that drives ThrottleRetry's lockout and, from
 * ServiceAfterAttempts on, reveals the service-login button that leads to ActivationWindow. The
 * window is repositioned around the virtual keyboard whenever it opens or closes, or the mode
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia;

// Вход в системата – с потребителско име и парола или с PIN; при списък с оператори – бутони за избор.
// Последният вписал се е предварително избран. След 10 грешни опита се показва сервизен вход;
// между опитите има изчакване. Паролата и PIN-ът по подразбиране трябва да се сменят при вход.
public partial class LoginWindow : Window
{
    private readonly IUserRepository _users;
    /// <summary>
    /// Shared by password and PIN failures and only ever incremented.
    /// </summary>
    private int _failedAttempts;
    /// <summary>След толкова грешни опита се показва бутонът за сервизен вход.</summary>
    public const int ServiceAfterAttempts = 10;

    public User? AuthenticatedUser { get; private set; }

    private bool _pinMode;
    /// <summary>
    /// Stays empty unless userList was requested and LoginList succeeded.
    /// </summary>
    private IReadOnlyList<User> _loginList = [];
    private bool _userListMode;   // бутони с операторите вместо текстово поле
    private readonly string? _lastUser;

    public LoginWindow(IUserRepository users, bool pinLogin = false, bool userList = false, string? lastUser = null)
    {
        InitializeComponent();
        _users = users;
        _lastUser = lastUser;
        if (userList)
        {
            // A failing repository leaves the list empty, which keeps list mode off and hides the
            // switch button.
            try { _loginList = _users.LoginList(); }
            catch (Exception) { }
        }
        RebuildUserButtons();
        SetListMode(_loginList.Count > 0);
        // With pinLogin the window starts in PIN mode and the toggle becomes visible so the user
        // can switch to a password.
        if (pinLogin)
            pinToggleButton.Visibility = Visibility.Visible;
        SwitchMode(pinLogin);
        Loaded += (_, _) => FocusInput();

        // Прозорецът се отмества при отваряне/затваряне на виртуалната клавиатура; при затваряне
        // без успешен вход клавиатурата се затваря.
        System.Action followKeyboard = FollowKeyboard;
        // The delegate is held in a local so that exactly this instance can be unsubscribed from
        // the static event on Closed.
        Torvetia.Services.VirtualKeyboard.OpenChanged += followKeyboard;
        Closed += (_, _) =>
        {
            Torvetia.Services.VirtualKeyboard.OpenChanged -= followKeyboard;
            // The keyboard is closed only when the dialog was not accepted.
            if (!DialogResult.GetValueOrDefault())
                Torvetia.Services.VirtualKeyboard.Close();
        };
    }

    // --- бутони с операторите --------------------------------------------------

    private void RebuildUserButtons()
    {
        // Old buttons are removed so that a rebuild never duplicates operators.
        userGrid.Children.Clear();
        // Един оператор – една колона, иначе две.
        userGrid.Columns = _loginList.Count == 1 ? 1 : 2;
        foreach (User u in _loginList)
        {
            // Бутонът показва DisplayName с пренасяне на редове; Tag е UserName.
            string userName = u.UserName;
            var b = new Button
            {
                Content = new TextBlock
                {
                    Text = u.DisplayName,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                },
                Tag = userName,
                MinHeight = 52,
                Margin = new Thickness(3),
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 16,
            };
            b.Click += (_, _) =>
            {
                // A click selects the operator, discards any password typed for someone else and
                // moves on to the password field.
                PickUser(userName);
                passwordBox.Clear();
                passwordBox.Focus();
            };
            userGrid.Children.Add(b);
        }
    }

    /// <summary>
    /// Fills the username box and highlights the button whose Tag matches, ignoring case; null
    /// clears the box and resets every button to the normal style.
    /// </summary>
    private void PickUser(string? userName)
    {
        usernameBox.Text = userName ?? string.Empty;
        foreach (UIElement child in userGrid.Children)
        {
            if (child is not Button b)
                continue;
            bool sel = string.Equals((string?)b.Tag, userName, StringComparison.OrdinalIgnoreCase);
            b.Background = (Brush)FindResource(sel ? "Accent" : "BgPanel");
            b.Foreground = sel ? Brushes.White : (Brush)FindResource("Text");
            b.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
        }
        messageText.Text = string.Empty;
    }

    // true ако потребителят е в списъка за вход.
    private bool InAllowedList(string name)
    {
        foreach (User u in _loginList)
            if (string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private void SetListMode(bool on)
    {
        // List mode cannot be switched on while the list is empty.
        _userListMode = on && _loginList.Count > 0;
        userPanel.Visibility = _userListMode ? Visibility.Visible : Visibility.Collapsed;
        usernamePanel.Visibility = _userListMode ? Visibility.Collapsed : Visibility.Visible;
        switchButton.Visibility = _loginList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        switchButton.Content = _userListMode ? "◀ Списък" : "Влез с профил";
        // The last user is preselected only in list mode and only when present in the list;
        // otherwise the username box is cleared, including when switching to typed entry.
        PickUser(_userListMode && InAllowedList(_lastUser ?? string.Empty) ? _lastUser : null);
    }

    private void SwitchMode(bool pin)
    {
        _pinMode = pin;
        pinPanel.Visibility = pin ? Visibility.Visible : Visibility.Collapsed;
        passwordPanel.Visibility = pin ? Visibility.Collapsed : Visibility.Visible;
        // Подсказката се показва само при един (или никакъв) потребител.
        bool single = false;
        // If counting fails, single stays false and the hint is hidden.
        try { single = _users.Count() <= 1; }
        catch (Exception) { }
        // The hint text is taken from StringTable, with a different entry for PIN and password
        // mode.
        hintText.Text = !single ? string.Empty : pin ? StringTable.StringAt446() : StringTable.StringAt445();
        hintText.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
        pinToggleButton.Content = pin ? "Вход с парола" : "Вход с PIN";
        messageText.Text = string.Empty;
    }

    // Фокус на първото поле за въвеждане.
    private void FocusInput()
    {
        // Focus priority: PIN box, then the typed username, then the password once a user is
        // picked, and otherwise the first operator button.
        if (_pinMode)
            pinBox.Focus();
        else if (!_userListMode)
            usernameBox.Focus();
        else if (usernameBox.Text.Length > 0)
            passwordBox.Focus();
        else if (userGrid.Children.Count > 0)
            ((Button)userGrid.Children[0]).Focus();   // клавиатурен вход: на първия бутон
    }

    // Превключване между списък с оператори и поле за потребителско име.
    private void OnSwitchList(object sender, RoutedEventArgs e)
    {
        SetListMode(!_userListMode);
        passwordBox.Clear();
        FocusInput();
        FollowKeyboard();
    }

    // Превключване между PIN и парола – клавиатурата се настройва отново.
    private void OnSwitchMode(object sender, RoutedEventArgs e)
    {
        SwitchMode(!_pinMode);
        FocusInput();
        Torvetia.Services.VirtualKeyboard.UseDigits(_pinMode);
        FollowKeyboard();
    }

    private void OnKeyboardClick(object? sender, RoutedEventArgs e)
    {
        if (Torvetia.Services.VirtualKeyboard.IsOpen)
            Torvetia.Services.VirtualKeyboard.Hide();
        else
            Torvetia.Services.VirtualKeyboard.Show(_pinMode);
        FollowKeyboard();
        if (_pinMode)
            pinBox.Focus();
        else if (_userListMode)
            passwordBox.Focus();
        else if (!usernameBox.IsKeyboardFocusWithin && !passwordBox.IsKeyboardFocusWithin)
            usernameBox.Focus();
    }

    // Отместване на прозореца, щом размерите му са вече изчислени.
    private void FollowKeyboard()
    {
        // ContextIdle defers the move until after layout, so ActualWidth and ActualHeight reflect
        // panels just shown or hidden.
        Dispatcher.BeginInvoke((Action)AvoidKeyboard, DispatcherPriority.ContextIdle);
    }

    // Центрира прозореца в работната площ; ако клавиатурата го закрива – го мести встрани или над нея.
    private void AvoidKeyboard()
    {
        Rect area = SystemParameters.WorkArea;
        // Example: a 1920×1040 work area at 0,0 with a 400×300 window gives left 760 and top 370.
        double left = area.Left + (area.Width - ActualWidth) / 2;
        double top = area.Top + (area.Height - ActualHeight) / 2;
        Rect? keyboard = Torvetia.Services.VirtualKeyboard.Bounds;
        if (keyboard is null || !keyboard.Value.IntersectsWith(new Rect(left, top, ActualWidth, ActualHeight)))
        {
            Left = left;
            Top = top;
            return;
        }
        // When SideFor is true the window sits left of the keyboard; e.g. a keyboard at left 1000
        // gives max(4, 1000 − 400 − 12) = 588.
        if (Torvetia.Services.VirtualKeyboard.SideFor(area))
        {
            Left = Math.Max(area.Left + 4, keyboard.Value.Left - ActualWidth - 12);
            Top = top;
            return;
        }
        Left = left;
        // Otherwise it goes above the keyboard; a keyboard top of 700 gives max(4, 700 − 300 − 8)
        // = 392, never above the work area's top plus 4.
        Top = Math.Max(area.Top + 4, keyboard.Value.Top - ActualHeight - 8);
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in any input field triggers the same path as the login button.
        if (e.Key == System.Windows.Input.Key.Return)
            OnLoginClick(sender, null!);
    }

    private void OnLoginClick(object sender, RoutedEventArgs? e)
    {
        if (_pinMode)
        {
            DoPinLogin();
            return;
        }

        // The name is trimmed but the password is passed exactly as typed.
        string name = usernameBox.Text.Trim();
        if (name.Length == 0)
        {
            messageText.Text = _userListMode ? "Изберете потребител." : "Въведете потребителско име.";
            if (!_userListMode)
                usernameBox.Focus();
            return;
        }
        if (_users.VerifyPassword(name, passwordBox.Password))
        {
            User user = _users.FindByUserName(name)!;
            // A required change is completed and saved before the default-credential checks run.
            if (_users.MustChangePassword(user.UserName))
            {
                var change = new NewPasswordWindow(user.UserName, null, false) { Owner = this };
                if (change.ShowDialog() != true)
                {
                    passwordBox.Clear();
                    passwordBox.Focus();
                    return;
                }
                _users.Update(user, change.NewPassword, null);
            }

            // A cancelled change or a repository error keeps the window open with the password
            // cleared.
            if (!CompleteAccountLogin(user))
            {
                passwordBox.Clear();
                passwordBox.Focus();
                return;
            }

            AuthenticatedUser = user;
            DialogResult = true;
        }
        else
        {
            _failedAttempts++;
            // The attempt number is appended from the third failure on, e.g. "... Опит 3.".
            messageText.Text = "Грешни данни за вход."
                          + (_failedAttempts >= 3 ? " Опит " + _failedAttempts + "." : string.Empty);
            passwordBox.Clear();
            passwordBox.Focus();
            ThrottleRetry();
        }
    }

    // Ако паролата или PIN-ът на потребителя са тези по подразбиране – изисква смяната им.
    private bool CompleteAccountLogin(User user)
    {
        // Only InvalidOperationException is shown in the message line; any other exception
        // propagates to the caller.
        try
        {
            // Checks whether the account's password still matches the StringTable value.
            if (_users.VerifyPassword(user.UserName, StringTable.StringAt452()))
            {
                var change = new NewPasswordWindow(user.UserName,
                                                      "Потребител: " + user.UserName +
                                                      ". Тази парола е стартова (по подразбиране) – заместете я.",
                                                      false) { Owner = this };
                if (change.ShowDialog() != true)
                    return false;
                _users.Update(user, change.NewPassword, null);
            }

            // Checks whether the PIN looked up for the StringTable value belongs to this same
            // user, comparing by Id.
            User? pinUser = _users.FindByPin(StringTable.StringAt453());
            if (pinUser != null && pinUser.Id == user.Id)
            {
                var change = new NewPasswordWindow(user.UserName,
                                                      "Потребител: " + user.UserName +
                                                      ". Въведете нов задължителен PIN (4–8 цифри).",
                                                      true) { Owner = this };
                if (change.ShowDialog() != true)
                    return false;
                _users.Update(user, null, change.NewPassword);
            }
            return true;
        }
        catch (InvalidOperationException ex)
        {
            messageText.Text = ex.Message;
            return false;
        }
    }

    // Изчакване в секунди след грешен опит: 1 сек. до ServiceAfterAttempts, после расте с по 3 (до 60).
    public static int ThrottleSeconds(int attempts)
    {
        // Examples: 1 to 10 attempts give 1 s, 11 gives 3, 12 gives 6, and 30 or more give the 60
        // s cap.
        if (attempts <= 0)
            return 0;
        if (attempts > ServiceAfterAttempts)
            return Math.Min(60, (attempts - ServiceAfterAttempts) * 3);
        return 1;
    }

    // Забранява прозореца до изтичане на изчакването и показва оставащите секунди.
    private void ThrottleRetry()
    {
        // The service button appears from the tenth failure, while longer waits only start at the
        // eleventh.
        if (_failedAttempts >= ServiceAfterAttempts)
            resetButton.Visibility = Visibility.Visible;
        int wait = ThrottleSeconds(_failedAttempts);
        // Disabling the whole window blocks further input for the wait; each call uses its own
        // timer, which captures wait and msg.
        IsEnabled = false;
        // The base message is kept so the countdown suffix can be rewritten each second and
        // removed at the end.
        string msg = messageText.Text;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        messageText.Text = msg + " Изчакайте " + wait + " сек.";
        timer.Tick += (_, _) =>
        {
            // With wait 1, the first tick after one second reaches 0, stops the timer and
            // re-enables the window.
            wait--;
            if (wait > 0)
            {
                messageText.Text = msg + " Изчакайте " + wait + " сек.";
                return;
            }
            timer.Stop();
            IsEnabled = true;
            messageText.Text = msg;
            if (_pinMode)
                pinBox.Focus();
            else
                passwordBox.Focus();
        };
        timer.Start();
    }

    private void DoPinLogin()
    {
        string pin = pinBox.Password.Trim();
        if (pin.Length == 0)
        {
            messageText.Text = "Въведете PIN.";
            pinBox.Focus();
            return;
        }
        User? user = _users.FindByPin(pin);
        if (user != null)
        {
            // The account is reloaded by username for the default-credential checks; if it is not
            // found, those checks are skipped and login proceeds.
            User? full = _users.FindByUserName(user.UserName);
            if (full != null && !CompleteAccountLogin(full))
            {
                pinBox.Clear();
                pinBox.Focus();
                return;
            }
            // AuthenticatedUser is the record returned by FindByPin, not the reloaded one.
            AuthenticatedUser = user;
            DialogResult = true;
            return;
        }
        _failedAttempts++;
        // When PinInUse reports the PIN as taken, a distinct message replaces the attempt count;
        // the failure still counts and triggers the lockout.
        messageText.Text = _users.PinInUse(pin, 0)
            ? "Този PIN е служебен – не е за вход."
            : "Неразпознат PIN." + (_failedAttempts >= 3 ? " Опит " + _failedAttempts + "." : string.Empty);
        pinBox.Clear();
        pinBox.Focus();
        ThrottleRetry();
    }

    /// <summary>
    /// "Сервизен вход": след успешно потвърждение връща към вход с потребителско име и парола.
    /// </summary>
    private void OnServiceLogin(object sender, RoutedEventArgs e)
    {
        // After a successful activation the window forces password mode and typed-username entry;
        // the failure counter and the visible service button are left as they are.
        if (new ActivationWindow(_users) { Owner = this }.ShowDialog() == true)
        {
            SwitchMode(false);
            SetListMode(false);
            messageText.Text = string.Empty;
            usernameBox.Focus();
        }
    }
}
