using System;
using System.Windows;
using System.Windows.Controls;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Services;

namespace Torvetia.Admin
{
    /// <summary>Група по ДДС: буквата на фискалното устройство и ставката; null — нова.</summary>
    internal sealed class VatGroupEditWindow : PromptWindow
    {
        private readonly TextBox _letter = new TextBox { Padding = new Thickness(6), MaxLength = 1, Width = 60, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBox _rate = new TextBox { Padding = new Thickness(6), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };

        public VatGroupEditWindow(AdminRepository repo, int userId, VatGroup vat) : base(vat == null ? "Нова ДДС група" : "ДДС група " + vat.Letter, 360)
        {
            Line("Буква (А, Б, В, Г …)");
            Body.Children.Add(_letter);
            Line("Ставка, %");
            NumericInput.SetDecimal(_rate);
            Body.Children.Add(_rate);
            _letter.Text = vat?.Letter ?? "";
            // The "0.##" format drops trailing zeros, so 20.00 shows as "20" and 9.50 as "9.5".
            _rate.Text = vat == null ? "" : vat.RatePercent.ToString("0.##");
            Buttons(() =>
            {
                // Rates from 0 up to but not including 100 are accepted, so 99.5 passes and 100 is
                // rejected. A letter made only of spaces counts as empty.
                if (_letter.Text.Trim().Length == 0 || !Calc.TryParse(_rate.Text, out var rate) || rate < 0 || rate >= 100)
                {
                    Error.Text = "Въведете буквата и ставката (от 0 до 99).";
                    return false;
                }
                var v = vat ?? new VatGroup();
                // The letter is trimmed and upper-cased with invariant rules, so " б" is stored as
                // "Б".
                v.Letter = _letter.Text.Trim().ToUpperInvariant();
                v.RatePercent = rate;
                try { repo.SaveVatGroup(v, userId); }
                catch (Exception ex) { Error.Text = ex.Message; return false; }
                return true;
            });
            Loaded += (_, _) => _letter.Focus();
        }
    }
}
