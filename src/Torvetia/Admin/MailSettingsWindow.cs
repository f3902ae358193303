using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.Services;

namespace Torvetia.Admin
{
    /// <summary>Настройките за изпращане на имейл (MailConfig): сървър, порт, потребител, подател, SSL и парола.
    /// Празна парола оставя записаната.</summary>
    internal sealed class MailSettingsWindow : PromptWindow
    {
        private readonly TextBox _host = new TextBox { Padding = new Thickness(4) };
        private readonly TextBox _port = new TextBox { Padding = new Thickness(4), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBox _user = new TextBox { Padding = new Thickness(4) };
        private readonly TextBox _from = new TextBox { Padding = new Thickness(4) };
        private readonly CheckBox _ssl = new CheckBox { Content = "SSL/TLS", Margin = new Thickness(0, 8, 0, 0) };
        private readonly PasswordBox _password = new PasswordBox { Padding = new Thickness(4) };
        private readonly ISettingsRepository _settings;

        /// <summary>Пощата е настроена (след запис или отпреди).</summary>
        public bool Configured => MailConfig.Load(_settings, null).IsConfigured;

        public MailSettingsWindow(ISettingsRepository settings) : base("Поща", 460)
        {
            _settings = settings;
            var c = MailConfig.Load(settings, null);
            Line("SMTP сървър");
            Body.Children.Add(_host);
            Line("Порт (465 — SSL от началото, 587 — STARTTLS)");
            Body.Children.Add(_port);
            Line("Потребител");
            Body.Children.Add(_user);
            Line("Подател (имейл)");
            Body.Children.Add(_from);
            Body.Children.Add(_ssl);
            // The caption tells whether a blank password will keep a stored one.
            Line(c.HasPassword ? "Парола (празно — остава записаната)" : "Парола");
            Body.Children.Add(_password);
            _host.Text = c.Host;
            // The port is shown and saved with the invariant culture.
            _port.Text = c.Port.ToString(CultureInfo.InvariantCulture);
            _user.Text = c.User;
            _from.Text = c.From;
            _ssl.IsChecked = c.UseSsl;
            Buttons(() =>
            {
                // The port must be 1–65535, and the server and sender are required. The user may
                // be blank.
                if (!int.TryParse(_port.Text.Trim(), out var port) || port <= 0 || port > 65535 || _host.Text.Trim().Length == 0 || _from.Text.Trim().Length == 0)
                {
                    Error.Text = "Попълнете сървъра, порта и подателя.";
                    return false;
                }
                // Nothing is written unless every check above passed.
                settings.Set(MailConfig.Section, MailConfig.HostKey, _host.Text.Trim());
                settings.Set(MailConfig.Section, MailConfig.PortKey, port.ToString(CultureInfo.InvariantCulture));
                settings.Set(MailConfig.Section, MailConfig.UserKey, _user.Text.Trim());
                settings.Set(MailConfig.Section, MailConfig.FromKey, _from.Text.Trim());
                // SSL is stored as "1" or "0".
                settings.Set(MailConfig.Section, MailConfig.SslKey, _ssl.IsChecked == true ? "1" : "0");
                // A blank box keeps the stored password. A new one is stored only in the form
                // ProtectPassword returns.
                if (_password.Password.Length > 0) settings.Set(MailConfig.Section, MailConfig.PasswordKey, EmailService.ProtectPassword(_password.Password));
                return true;
            });
            // Focus is set once the window is loaded, so the control can receive it.
            Loaded += (_, _) => _host.Focus();
        }
    }
}
