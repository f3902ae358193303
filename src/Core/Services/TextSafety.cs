using System.Text;

namespace Torvetia.Core.Services
{
    /// <summary>Имена за фискалното устройство: то печата само знаците на кодовата таблица 1251.
    /// Интервалите (и табулация, нов ред, неразделящ интервал) стават един интервал, другите непечатаеми знаци отпадат.</summary>
    public static class TextSafety
    {
        /// <summary>Видимите знаци на 1251 извън ASCII (0x80–0xBF без празното място, неразделящия интервал
        /// и мекото тире), кирилицата А–я е отделно.</summary>
        private const string Cp1251 = "ЂЃ‚ѓ„…†‡€‰Љ‹ЊЌЋЏђ‘’“”•–—™љ›њќћџЎўЈ¤Ґ¦§Ё©Є«¬®Ї°±Ііґµ¶·ё№є»јЅѕї";

        private static bool Printable(char c)
            => (c >= ' ' && c <= '~') || (c >= 'А' && c <= 'я') || Cp1251.IndexOf(c) >= 0;

        public static string CleanName(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (char.IsWhiteSpace(c)) { if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' '); }
                else if (Printable(c)) sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>Има знаци, които CleanName би махнал или заменил (крайните интервали не се броят).</summary>
        public static bool NeedsCleaning(string text) => CleanName(text) != (text ?? "").Trim();

        /// <summary>Текстът с видим код на мястото на всеки знак, който не се печата: „Кафе[U+200B]“.</summary>
        public static string Visible(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
                sb.Append(Printable(c) ? c.ToString() : "[U+" + ((int)c).ToString("X4") + "]");
            return sb.ToString();
        }
    }
}
