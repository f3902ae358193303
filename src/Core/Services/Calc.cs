using System.Globalization;

namespace Torvetia.Core.Services
{
    /// <summary>Число, набрано от оператора: запетая или точка за десетичен знак, интервалите се пропускат.</summary>
    public static class Calc
    {
        public static bool TryParse(string text, out decimal value)
        {
            var s = (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
            return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out value);
        }
    }
}
