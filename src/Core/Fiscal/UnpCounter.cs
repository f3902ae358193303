using System.Globalization;
using System.Linq;
using Torvetia.Core.Abstractions;

namespace Torvetia.Fiscal
{
    /// <summary>
    /// Уникалният номер на продажба (УНП) върху касовата бележка: сериен номер на апарата, код на оператора
    /// (4 знака) и пореден номер от 7 цифри, отделен за всяка двойка апарат и код.
    /// </summary>
    public static class UnpCounter
    {
        private const string Scope = "Unp";
        // Латинските букви без O и цифрите 2–9.
        private const string CodeChars = "ABCDEFGHIJKLMNPQRSTUVWXYZ23456789";

        public static bool IsValidCode(string code) => code != null && code.Length == 4 && code.All(c => CodeChars.IndexOf(c) >= 0);

        public static string Next(string serial, string operatorCode, ISettingsRepository settings)
        {
            string prefix = (serial ?? "").Trim().ToUpperInvariant() + "-" + (operatorCode ?? "").Trim().ToUpperInvariant();
            long.TryParse(settings.Get(Scope, prefix, "0"), NumberStyles.None, CultureInfo.InvariantCulture, out long last);
            long next = last >= 9999999 ? 1 : last + 1;
            settings.Set(Scope, prefix, next.ToString(CultureInfo.InvariantCulture));
            return prefix + "-" + next.ToString("D7", CultureInfo.InvariantCulture);
        }
    }
}
