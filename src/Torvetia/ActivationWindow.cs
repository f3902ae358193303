/*
 * Lets a user set a new password with a service code bound to this computer and the user name. The
 * OK handler finds the user, checks the code as a signature over the machine code and name, then
 * opens NewPasswordWindow and updates the user only if that dialog is confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using Torvetia.Admin;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.Services;

namespace Torvetia
{
    /// <summary>
    /// Сервизен вход (след много грешни опити): поддръжката дава сервизен код за машинния код и
    /// потребителя — подпис на производителя; с верен код потребителят си задава нова парола.
    /// </summary>
    internal sealed class ActivationWindow : PromptWindow
    {
        private readonly TextBox _user = new TextBox { Padding = new Thickness(6) };
        private readonly TextBox _code = new TextBox { Padding = new Thickness(6) };

        public ActivationWindow(IUserRepository users) : base("Сервизен вход", 480)
        {
            // Computed once so the code shown on screen is exactly the one the signature is
            // checked against.
            string machine = LicenseManager.Current?.MachineCode ?? Fingerprint.Current().Code;
            Line("Машинен код: " + machine + ". Съобщете го на поддръжката заедно с потребителя.");
            Line("Потребител:");
            Body.Children.Add(_user);
            Line("Сервизен код:");
            Body.Children.Add(_code);
            Buttons(() =>
            {
                string name = _user.Text.Trim();
                var user = users.FindByUserName(name);
                if (user == null) { Error.Text = "Няма такъв потребител."; return false; }
                // The signed text is "service|" + machine + "|" + trimmed name, so a code issued
                // for another computer or user fails.
                if (!CryptoHelper.VerifySignature("service|" + machine + "|" + name, _code.Text.Trim(), "service"))
                { Error.Text = "Сервизният код не е валиден за този компютър и потребител."; return false; }
                var np = new NewPasswordWindow(name, null, false) { Owner = this };
                if (np.ShowDialog() != true) return false;
                users.Update(user, np.NewPassword, null);
                return true;
            });
            Loaded += (_, _) => _user.Focus();
        }
    }
}
