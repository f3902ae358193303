using System;
using Torvetia.Fiscal;

namespace Torvetia.Core.Models
{
    /// <summary>Прегледът на ценовите правила преди плащане: няма, бутон или сам при всяко плащане.</summary>
    public enum RulesPreviewMode
    {
        Off = 0,
        On,
        Auto,
    }

    /// <summary>Настройките на продажбата, прочетени при зареждане на екрана (SaleViewModel.ReloadSaleSettings).</summary>
    public static class SaleOptions
    {
        public const string DefaultFiscalLineNameMode = SettingsKeys.FiscalLineNameDefault;

        public static bool PriceSearch { get; set; }
        /// <summary>Най-голямото количество, въведено пред кода („3*код“).</summary>
        public static int MaxInlineQty { get; set; } = 100;
        /// <summary>Един и същ код в УНП за всички оператори (UnpFixedCode).</summary>
        public static bool UnpFixedMode { get; set; }
        public static string UnpFixedCode { get; set; } = SettingsKeys.UnpFixedCodeDefault;
        public static RulesPreviewMode RulesPreview { get; set; }
        public static FiscalLineNameMode FiscalLineName { get; set; }

        public static bool ParsePriceSearch(string value) => string.Equals((value ?? "").Trim(), SettingsKeys.On, StringComparison.OrdinalIgnoreCase);

        public static RulesPreviewMode ParseRulesPreview(string value) => Parse(value, RulesPreviewMode.Off);

        public static FiscalLineNameMode ParseFiscalLineName(string value) => Parse(value, FiscalLineNameMode.Name);

        // Името на стойността, без значение от главни и малки букви; непознатото дава подразбиращата се.
        private static T Parse<T>(string value, T fallback) where T : struct
        {
            var s = (value ?? "").Trim();
            return s.Length > 0 && !char.IsDigit(s[0]) && Enum.TryParse(s, true, out T v) ? v : fallback;
        }
    }
}
