/*
 * A modal dialog that authenticates a user by PIN or, after a toggle, by user name and password,
 * and admits them only if their role is at least Admin. The mode button flips passwordMode and
 * swaps which panel is visible. Submit runs from the OK button, or from Enter because that button
 * is the default, and reads passwordMode to choose the PIN check or LoginByPassword. On success
 * the window sets User, and ByPassword on the password path, then sets DialogResult to true. A
 * failure keeps the dialog open with a message in statusText and focus back in the relevant box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace App.Printing
{
    // Вход по PIN; кнопка под формой переключает на вход логином и паролем.
    // Пускаются только пользователи с ролью не ниже администратора.
    internal class AdminLoginWindow : Window
    {
        private readonly Torvetia.Core.Abstractions.IUserRepository users;
        /// <summary>
        /// Set only by a successful login, so it stays null when the dialog is cancelled.
        /// </summary>
        public Torvetia.Core.Models.User User { get; private set; }
        /// <summary>
        /// True only when the password path succeeded; the PIN path leaves it false.
        /// </summary>
        public bool ByPassword { get; private set; }

        /// <summary>
        /// False means PIN mode, which is the starting mode; only the mode button toggles it, and
        /// Submit reads it.
        /// </summary>
        private bool passwordMode;
        private readonly PasswordBox pinBox = new PasswordBox { FontSize = 22, Padding = new Thickness(6) };
        private readonly TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBox userNameBox = new TextBox { FontSize = 18, Padding = new Thickness(6) };
        private readonly PasswordBox passwordBox = new PasswordBox { FontSize = 18, Padding = new Thickness(6) };
        private readonly StackPanel pinPanel = new StackPanel();
        /// <summary>
        /// Starts collapsed so that the PIN panel is the one shown first.
        /// </summary>
        private readonly StackPanel passwordPanel = new StackPanel { Visibility = Visibility.Collapsed };

        /// <summary>
        /// primaryHint chooses which of two hint texts appears under the PIN box.
        /// </summary>
        public AdminLoginWindow(Torvetia.Core.Abstractions.IUserRepository userRepository, bool primaryHint = true)
        {
            users = userRepository;
            Title = StringTable.StringAt731();
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(StringTable.CachedString174());
            FontSize = 15;
            Background = (Brush)Application.Current.FindResource(StringTable.StringAt527());

            statusText.Foreground = (Brush)Application.Current.FindResource(StringTable.StringAt384());

            var okButton = new Button
            {
                Content = StringTable.HQ(), MinHeight = 44, IsDefault = true,
                Margin = new Thickness(0, 12, 6, 0),
                Background = (Brush)Application.Current.FindResource(StringTable.StringAt418()),
                Foreground = Brushes.White, BorderThickness = new Thickness(0)
            };
            // IsCancel lets Escape or this button close the dialog with DialogResult false and
            // User null, so it needs no Click handler.
            var cancelButton = new Button { Content = StringTable.StringAt637(), MinHeight = 44, IsCancel = true, Margin = new Thickness(6, 12, 0, 0) };
            okButton.Click += new RoutedEventHandler(this.OnOkClick);
            var buttons = new UniformGrid { Columns = 2 };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var root = new StackPanel { Margin = new Thickness(20), Width = 320 };
            pinPanel.Children.Add(new TextBlock { Text = StringTable.Hq(), Margin = new Thickness(0, 0, 0, 6) });
            pinPanel.Children.Add(pinBox);
            // Подсказка под полем PIN.
            pinPanel.Children.Add(new TextBlock
            {
                Text = primaryHint ? StringTable.Hr() : StringTable.HR(),
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
                Foreground = (Brush)Application.Current.FindResource(StringTable.StringAt415())
            });

            passwordPanel.Children.Add(new TextBlock { Text = StringTable.HS(), Margin = new Thickness(0, 0, 0, 6) });
            passwordPanel.Children.Add(userNameBox);
            passwordPanel.Children.Add(new TextBlock { Text = StringTable.Hs(), Margin = new Thickness(0, 10, 0, 6) });
            passwordPanel.Children.Add(passwordBox);

            var modeButton = new Button
            {
                Content = StringTable.HT(),
                Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(0, 4, 0, 4),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = (Brush)Application.Current.FindResource(StringTable.StringAt441())
            };
            // Each toggle also resets the status message, so an error from one mode does not
            // linger in the other, and moves focus to the first field of the newly shown panel.
            modeButton.Click += (sender, args) =>
            {
                passwordMode = !passwordMode;
                pinPanel.Visibility = passwordMode ? Visibility.Collapsed : Visibility.Visible;
                passwordPanel.Visibility = passwordMode ? Visibility.Visible : Visibility.Collapsed;
                modeButton.Content = passwordMode ? StringTable.agf() : StringTable.HT();
                statusText.Text = StringTable.CachedString19();
                if (passwordMode) userNameBox.Focus(); else pinBox.Focus();
            };

            root.Children.Add(pinPanel);
            root.Children.Add(passwordPanel);
            root.Children.Add(statusText);
            root.Children.Add(buttons);
            root.Children.Add(modeButton);
            Content = root;

            // Initial focus goes to the PIN box once the window is loaded, matching the PIN mode
            // the window starts in.
            Loaded += new RoutedEventHandler(this.OnLoaded);
        }

        private void LoginByPassword()
        {
            // The user name is trimmed, but the password is taken exactly as typed.
            var userName = userNameBox.Text.Trim();
            var password = passwordBox.Password;
            // The password box is cleared before any check, so it is empty after every attempt.
            passwordBox.Clear();
            // An empty name never reaches the repository.
            if (userName.Length == 0)
            {
                statusText.Text = StringTable.Ht();
                userNameBox.Focus();
                return;
            }

            // FindByUserName is called only after VerifyPassword succeeds, so a wrong password and
            // an unknown name both end in null and get the same message.
            var user = users.VerifyPassword(userName, password) ? users.FindByUserName(userName) : null;
            if (user == null)
            {
                statusText.Text = StringTable.HU();
                passwordBox.Focus();
                return;
            }
            // Roles are compared by enum order, so any role ordered at or above Admin passes.
            if (user.Role < UserRole.Admin)
            {
                statusText.Text = StringTable.Hu();
                passwordBox.Focus();
                return;
            }
            User = user;
            ByPassword = true;
            DialogResult = true;
        }

        private void Submit()
        {
            // Password mode is handled entirely by LoginByPassword.
            if (passwordMode)
            {
                LoginByPassword();
                return;
            }

            var pin = pinBox.Password.Trim();
            // Cleared before the lookup, so a rejected PIN has to be typed again.
            pinBox.Clear();
            // A PIN that is empty after trimming is never looked up.
            var user = pin.Length > 0 ? users.FindByPin(pin) : null;
            if (user == null)
            {
                // When no user matches, the repository's PinInUse answer picks between two
                // messages; an empty PIN always gets the second one.
                statusText.Text = pin.Length > 0 && users.PinInUse(pin, 0) ? StringTable.Hv() : StringTable.HV();
                pinBox.Focus();
                return;
            }
            if (user.Role < UserRole.Admin)
            {
                statusText.Text = StringTable.HW();
                pinBox.Focus();
                return;
            }
            User = user;
            // ByPassword stays false on this path.
            DialogResult = true;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Submit();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            pinBox.Focus();
        }
    }
}
