using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Torvetia.Devices
{
    /// <summary>Кодовите таблици за текста към ESC/POS принтери и везни.</summary>
    public static class EscPosCharset
    {
        public const string Utf8 = "utf-8";
        /// <summary>МИК (български DOS): А..я на 128..191.</summary>
        public const string Mik = "mik";

        public sealed class Option
        {
            public string Code { get; }
            public string Name { get; }

            public Option(string code, string name)
            {
                Code = code;
                Name = name;
            }

            public override string ToString() { return Name; }
        }

        public static readonly IList<Option> All = new[]
        {
            new Option(Utf8, "UTF-8"),
            new Option("866", "CP866 (DOS кирилица)"),
            new Option("1251", "Windows-1251"),
            new Option(Mik, "МИК (български DOS)"),
        };

        /// <summary>Текстът в байтовете на таблицата code („utf-8“, „mik“ или номер на кодова страница).</summary>
        public static byte[] Encode(string text, string code)
        {
            text = text ?? "";
            if (code == Mik)
            {
                var b = new byte[text.Length];
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    b[i] = ch < 128 ? (byte)ch : ch >= '\u0410' && ch <= '\u044F' ? (byte)(128 + ch - '\u0410') : (byte)'?';
                }
                return b;
            }
            int page;
            return (int.TryParse(code, out page) ? Encoding.GetEncoding(page) : Encoding.GetEncoding(code ?? Utf8)).GetBytes(text);
        }

        /// <summary>Лист за проверка: един и същ ред на кирилица във всяка таблица, с кода ѝ отпред —
        /// четливият ред показва коя таблица ползва принтерът.</summary>
        public static byte[] Sheet(string name, bool cut)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x1B, 0x40 }, 0, 2);
            foreach (var o in All)
            {
                var line = Encode(o.Code + ": " + name + " - АБВГДЕЖЗИЙ абвгдежзий ЮЯ юя\n", o.Code);
                ms.Write(line, 0, line.Length);
            }
            ms.Write(new byte[] { 0x0A, 0x0A, 0x0A }, 0, 3);
            if (cut) ms.Write(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, 0, 4);
            return ms.ToArray();
        }
    }
}
