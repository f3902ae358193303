using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Services;

namespace Torvetia.Admin
{
    /// <summary>Правилото за цена на артикула (PricingRule): надценка върху себестойността и дали предложената
    /// цена се прилага сама при доставка или само се предлага. Отдолу — примерната цена за себестойността.</summary>
    public sealed class PricingPanel : StackPanel
    {
        private readonly ISettingsRepository _settings;
        private readonly bool _showWholesale;
        private readonly CheckBox _enabled = new CheckBox { Content = "Цена по надценка върху себестойността", Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox _markup = new TextBox { Width = 80, Padding = new Thickness(3), TextAlignment = TextAlignment.Right };
        private readonly ComboBox _apply = new ComboBox { Width = 260, Margin = new Thickness(12, 0, 0, 0) };
        private readonly TextBlock _sample = new TextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        private decimal? _sampleCost;
        private decimal _vatRate;

        public PricingPanel(ISettingsRepository settings, bool showWholesale)
        {
            _settings = settings;
            _showWholesale = showWholesale;
            NumericInput.SetDecimal(_markup);
            _apply.Items.Add("Прилага се сама при доставка");
            _apply.Items.Add("Само се предлага");
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = "Надценка, %", VerticalAlignment = VerticalAlignment.Center, MinWidth = 180 });
            row.Children.Add(_markup);
            row.Children.Add(_apply);
            Children.Add(_enabled);
            Children.Add(row);
            Children.Add(_sample);
            // The apply choice is not wired to the sample, because the rule passed to Propose
            // never sets Apply.
            _enabled.Checked += (_, _) => ShowSample();
            _enabled.Unchecked += (_, _) => ShowSample();
            _markup.TextChanged += (_, _) => ShowSample();
        }

        /// <summary>Себестойността, за която се показва примерната цена; null — без пример.</summary>
        public decimal? SampleCost
        {
            get => _sampleCost;
            set { _sampleCost = value; ShowSample(); }
        }

        /// <summary>ДДС ставката на артикула, %.</summary>
        public decimal VatRate
        {
            get => _vatRate;
            set { _vatRate = value; ShowSample(); }
        }

        /// <summary>Показва правилото; null — няма правило, с надценката по подразбиране на обекта.</summary>
        public void Load(PricingRule rule)
        {
            // A missing rule, or one with Enabled false, leaves the box unchecked, so ToJsonOrNull
            // returns null unless the user ticks it.
            _enabled.IsChecked = rule != null && rule.Enabled;
            // With no rule or no stored markup, the field is pre-filled with the station's default
            // profit percent from settings.
            _markup.Text = rule?.Markup is decimal m ? m.ToString("0.##") : _settings.Get(SettingKeys.Station, SettingKeys.ProfitPct, SettingKeys.ProfitDefault);
            // Only an Apply equal to StringTable.Yi() selects "Само се предлага". Any other value,
            // null included, shows as applied on delivery.
            _apply.SelectedIndex = rule != null && rule.Apply == StringTable.Yi() ? 1 : 0;
            ShowSample();
        }

        /// <summary>JSON на правилото; без отметка — null (артикулът няма правило). Неразчетена надценка — грешка.</summary>
        public string ToJsonOrNull(out string error)
        {
            error = null;
            // Unchecked gives null with error still null, meaning "no rule", not a failure.
            // Callers tell the two apart by error.
            if (_enabled.IsChecked != true) return null;
            // Zero is allowed as a markup. Only text that cannot be parsed and negative numbers
            // are refused.
            if (!Calc.TryParse(_markup.Text, out var markup) || markup < 0)
            {
                error = "Въведете надценката в % (0 или повече).";
                return null;
            }
            // Index 0 stores Apply as null, which Load maps back to index 0.
            return new PricingRule { Enabled = true, Apply = _apply.SelectedIndex == 1 ? StringTable.Yi() : null, Markup = markup }.ToJson();
        }

        private void ShowSample()
        {
            // The text is cleared first, so every early return below leaves no sample shown.
            _sample.Text = "";
            if (_enabled.IsChecked != true || _sampleCost is not decimal cost || !Calc.TryParse(_markup.Text, out var markup)) return;
            // Cost is passed in hundredths: 12.34 becomes 1234. Math.Round on decimal rounds half
            // to even, so 12.345 becomes 1234.
            var price = Pricing.Propose(new PricingRule { Enabled = true, Markup = markup }, (long)System.Math.Round(cost * 100), _vatRate, 0);
            // A null proposal from Pricing leaves the sample blank.
            if (price is not long micro) return;
            // The net figure removes VAT from the gross price: with a VAT rate of 20, 1200 becomes
            // 1200 * 100 / 120 = 1000.
            _sample.Text = "При себестойност " + Fmt.Money((long)System.Math.Round(cost * 100)) + " цената е " + Fmt.Price(micro)
                + (_showWholesale ? ", без ДДС " + Fmt.Price((long)System.Math.Round(micro * 100m / (100m + _vatRate))) : "") + ".";
        }
    }
}
