using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Torvetia.Admin;

namespace Torvetia
{
    /// <summary>Нова парола (или нов PIN от 4 до 8 цифри), въведена два пъти.</summary>
    internal sealed class NewPasswordWindow : PromptWindow
    {
        private readonly PasswordBox _first = new PasswordBox { Padding = new Thickness(6) };
        private readonly PasswordBox _second = new PasswordBox { Padding = new Thickness(6) };

        public string NewPassword { get; private set; }

        public NewPasswordWindow(string userName, string message, bool pin) : base(pin ? "Нов PIN" : "Нова парола", 440)
        {
            Line(message ?? "Потребител: " + userName + ". Задайте нова парола.");
            Line(pin ? "Нов PIN:" : "Нова парола:");
            Body.Children.Add(_first);
            Line("Още веднъж:");
            Body.Children.Add(_second);
            if (pin) _first.MaxLength = _second.MaxLength = 8;
            Buttons(() =>
            {
                var p = _first.Password;
                if (pin ? !Regex.IsMatch(p, @"^\d{4,8}$") : p.Length == 0)
                { Error.Text = pin ? "PIN е от 4 до 8 цифри." : "Въведете парола."; _first.Focus(); return false; }
                if (p != _second.Password) { Error.Text = "Двата пъти не съвпадат."; _second.Focus(); return false; }
                NewPassword = p;
                return true;
            });
            Loaded += (_, _) => _first.Focus();
        }
    }
}
