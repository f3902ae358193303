using System.Linq;
using ZXing.OneD;

namespace Torvetia.Core.Services.Printing
{
    /// <summary>Линеен баркод като поредица от модули (true — черна черта).</summary>
    public static class Barcode1D
    {
        public enum Kind { Ean13, Ean8, Code128 }

        /// <summary>EAN-13/EAN-8 за цифри с вярна контролна цифра (12 цифри — EAN-13 с изчислена), иначе Code 128;
        /// null, когато текстът не се кодира.</summary>
        public static bool[] Encode(string text, out Kind kind)
        {
            kind = Kind.Code128;
            if (string.IsNullOrEmpty(text)) return null;
            if (text.All(char.IsDigit))
            {
                if (text.Length == 12 || (text.Length == 13 && Check(text.Substring(0, 12)) == text[12]))
                {
                    kind = Kind.Ean13;
                    return new EAN13Writer().encode(text.Length == 12 ? text + Check(text) : text);
                }
                if (text.Length == 8 && Check(text.Substring(0, 7)) == text[7])
                {
                    kind = Kind.Ean8;
                    return new EAN8Writer().encode(text);
                }
            }
            if (text.Any(c => c < 32 || c > 126) || text.Length > 80) return null;
            return new Code128Writer().encode(text);
        }

        /// <summary>Контролната цифра на EAN: тегла 3 и 1 отдясно наляво.</summary>
        private static char Check(string digits)
        {
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
                sum += (digits[digits.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
            return (char)('0' + (10 - sum % 10) % 10);
        }
    }
}
