using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Torvetia.Devices
{
    /// <summary>Кадрите на везните Elicom.
    /// Тегло: 5A AA nn → 5A AA nn st w w w cs.
    /// Команда: 5A 55 nn c c c len данни cs → 5A 55 nn c c c len статус данни cs
    /// (c — три ASCII букви, len — брой байтове след него без cs, cs — XOR от nn до края на данните).</summary>
    public static class ElicomFrame
    {
        public const byte Head = 0x5A;
        public const byte Poll = 0xAA;
        public const byte Cmd = 0x55;

        public static byte[] WeightRequest(byte scaleNo) { return new[] { Head, Poll, scaleNo }; }

        public static byte[] Command(byte scaleNo, string cmd, byte[] data)
        {
            var f = new byte[8 + data.Length];
            f[0] = Head; f[1] = Cmd; f[2] = scaleNo;
            Encoding.ASCII.GetBytes(cmd, 0, 3, f, 3);
            f[6] = (byte)data.Length;
            Array.Copy(data, 0, f, 7, data.Length);
            f[f.Length - 1] = Checksum(f, 2, f.Length - 3);
            return f;
        }

        public static byte Checksum(byte[] b, int from, int count)
        {
            byte x = 0;
            for (int i = from; i < from + count; i++) x ^= b[i];
            return x;
        }

        public static string Hex(byte[] b)
        {
            return b == null ? "" : string.Join(" ", b.Select(x => x.ToString("X2", CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>Паспорт на везната (INF).</summary>
    public sealed class ElicomInfo
    {
        public string Version;
        public int MaxPlu;
        public bool NewFormat;
    }

    /// <summary>Запис на таблицата PLU на везна Elicom: име (редове), цифров код, цена.</summary>
    public sealed class ElicomPluProgrammer : IDisposable
    {
        private readonly ScaleLink _link;
        private readonly byte _no;
        private Stream _stream;

        public byte[] LastSent { get; private set; }
        public byte[] LastReceived { get; private set; }
        /// <summary>Фърмуер с нов формат на записа; null, докато не е четен паспортът.</summary>
        public bool? NewFormat { get; private set; }

        public ElicomPluProgrammer(ScaleLink link, byte scaleNo)
        {
            _link = link;
            _no = scaleNo;
        }

        public ElicomInfo ReadInfo()
        {
            var d = Command("INF");
            var info = new ElicomInfo { MaxPlu = (d[0] << 8) | d[1], NewFormat = d[2] == 1, Version = Encoding.ASCII.GetString(d, 3, d.Length - 3) };
            NewFormat = info.NewFormat;
            return info;
        }

        /// <summary>Режим на запис; излизането (ExitProgramming) записва във флаша.</summary>
        public void EnterProgramming() { Command("PRG"); }

        public void ExitProgramming() { Command("END"); }

        /// <summary>Най-много знаци в реда line (0 — първи ред на името) на PLU plu.</summary>
        public int TextCapacity(int plu, int line) { return Command("CAP", Hi(plu), Lo(plu), (byte)line)[0]; }

        public void WriteText(int plu, int line, byte[] text)
        {
            Command("WTX", new[] { Hi(plu), Lo(plu), (byte)line }.Concat(text).ToArray());
        }

        /// <summary>price — трите байта от ElicomPrice.Encode.</summary>
        public void WritePrice(int plu, byte[] price)
        {
            Command("WPR", new[] { Hi(plu), Lo(plu) }.Concat(price).ToArray());
        }

        /// <summary>Данните на отговора: PLU (2 байта) и цената (последните три).</summary>
        public byte[] ReadPrice(int plu) { return Command("RPR", Hi(plu), Lo(plu)); }

        /// <summary>Данните на отговора: PLU (2 байта), ред и текстът (виж TextOf).</summary>
        public byte[] ReadText(int plu, int line) { return Command("RTX", Hi(plu), Lo(plu), (byte)line); }

        /// <summary>Текстът от отговора на ReadText, без PLU и реда.</summary>
        public static byte[] TextOf(byte[] raw)
        {
            return raw == null || raw.Length <= 3 ? new byte[0] : raw.Skip(3).ToArray();
        }

        private static byte Hi(int plu) { return (byte)(plu >> 8); }

        private static byte Lo(int plu) { return (byte)plu; }

        /// <summary>Праща командата и връща данните на отговора след статуса.</summary>
        private byte[] Command(string cmd, params byte[] data)
        {
            LastSent = ElicomFrame.Command(_no, cmd, data);
            LastReceived = null;
            bool ok = false;
            try
            {
                if (_stream == null) _stream = _link.Open();
                _stream.Write(LastSent, 0, LastSent.Length);
                var head = _link.ReadSome(_stream, 7);
                LastReceived = head.Length < 7 ? head : head.Concat(_link.ReadSome(_stream, head[6] + 1)).ToArray();
                var a = LastReceived;
                if (a.Length == 0) throw new IOException("Везната не отговаря (" + _link + ").");
                if (a.Length < 9 || a.Length != 8 + a[6] || a[0] != ElicomFrame.Head || a[1] != ElicomFrame.Cmd
                    || (_no != 0 && a[2] != _no) || Encoding.ASCII.GetString(a, 3, 3) != cmd || a[a.Length - 1] != ElicomFrame.Checksum(a, 2, a.Length - 3))
                    throw new IOException("Неразпознат отговор от везната.");
                ok = true;
                if (a[7] != 0) throw new InvalidOperationException("Везната отказа " + cmd + ": " + Refusal(a[7]));
                return a.Skip(8).Take(a.Length - 9).ToArray();
            }
            finally
            {
                if (!ok) Dispose();
            }
        }

        private static string Refusal(byte status)
        {
            switch (status)
            {
                case 1: return "непозната команда";
                case 2: return "не е в режим на запис";
                case 3: return "няма такова PLU";
                case 4: return "няма такъв ред или текстът е дълъг";
                default: return "код " + status;
            }
        }

        public void Dispose()
        {
            var s = _stream;
            _stream = null;
            if (s != null) s.Dispose();
        }
    }

    /// <summary>Цената в трите байта на записа: BCD (6 цифри стотинки) или двоично число.</summary>
    public static class ElicomPrice
    {
        public const string Bcd = "bcd";
        public const string Binary = "bin";

        public static byte[] Encode(long cents, string codec)
        {
            if (codec == Binary)
            {
                if (cents < 0 || cents > 0xFFFFFF) throw new ArgumentOutOfRangeException("cents", "Цената не се побира в 3 байта.");
                return new[] { (byte)(cents >> 16), (byte)(cents >> 8), (byte)cents };
            }
            if (cents < 0 || cents > 999999) throw new ArgumentOutOfRangeException("cents", "Цената е над 9999.99.");
            var b = new byte[3];
            for (int i = 2; i >= 0; i--, cents /= 100) b[i] = (byte)((cents % 100 / 10) << 4 | cents % 10);
            return b;
        }

        /// <summary>Цената от трите байта, прочетена по двата начина (BCD — само ако е валидно BCD).</summary>
        public static string Describe(byte[] p)
        {
            if (p == null || p.Length != 3) return ElicomFrame.Hex(p);
            string bin = (((p[0] << 16) | (p[1] << 8) | p[2]) / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " (двоично)";
            if (p.Any(x => (x >> 4) > 9 || (x & 15) > 9)) return bin;
            long bcd = p.Aggregate(0L, (v, x) => v * 100 + (x >> 4) * 10 + (x & 15));
            return (bcd / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " (BCD), " + bin;
        }
    }
}
