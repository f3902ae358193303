// Stand-in for a fiscal printer (Datecs, Datecs X, Tremol ZFP; Daisy speaks the Datecs dialect)
// on its serial line or LAN port. It is an IFiscalTransport: each request frame the driver writes
// is checked (length, sequence, checksum), carried out on the stand-in's own state (open receipt,
// day totals per VAT group, cash, Z counter, clock, journal) and answered in the dialect's reply
// frame with its status bytes or error code. Nothing is printed. Tests hand it to the drivers in
// place of SerialFiscalTransport / TcpFiscalTransport.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Torvetia.Fiscal;

namespace Torvetia.Stubs.FiscalPrinter
{
    public sealed class FiscalPrinterStandIn : IFiscalTransport
    {
        public enum Dialect { Datecs, DatecsX, Tremol }

        private const string Groups = "АБВГДЕЖЗ";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly Dialect dialect;
        private readonly Encoding enc = Encoding.GetEncoding(1251);
        private readonly List<byte> input = new List<byte>();
        private readonly Queue<byte> output = new Queue<byte>();

        private sealed class Refused : Exception
        {
            public readonly int Bit;   // Datecs status byte 0 bit: 0 syntax, 1 invalid command; 9: byte 1 bit 1, not permitted
            public Refused(int bit) { Bit = bit; }
        }

        private sealed class Doc { public int Type; public List<string> Lines = new List<string>(); }

        // The device's state.
        public readonly string Serial = "DT000001", FiscalMemory = "02000001";
        private readonly List<Doc> journal = new List<Doc>();
        private readonly long[] day = new long[8], groups = new long[8];
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string> { { "PrintColumns|0", "42" }, { "PinpadType|0", "0" } };
        private Doc open;
        private long cash, paid, cashPaid;
        private int zReports, readDoc, readLine;
        private TimeSpan clock;

        /// <summary>What the device understood: each sale ("ХЛЯБ Б 1.20 x 2.000 -0.10") and payment ("cash 5.00").</summary>
        public List<string> Sold { get; } = new List<string>();
        public List<string> Paid { get; } = new List<string>();

        public FiscalPrinterStandIn(Dialect dialect) { this.dialect = dialect; }

        public void Write(byte[] data)
        {
            input.AddRange(data);
            int len;
            while (input.Count > 5 && (len = FrameLength()) <= input.Count)
            {
                var frame = input.GetRange(0, len);
                input.RemoveRange(0, len);
                Answer(frame);
            }
        }

        /// <summary>
        /// timeoutMs is ignored here. Each reply is queued inside Write before it returns, so an
        /// empty queue gives -1 at once instead of waiting.
        /// </summary>
        public int ReadByte(int timeoutMs) => output.Count > 0 ? output.Dequeue() : -1;

        public void Dispose() { }

        private int FrameLength()
        {
            if (dialect == Dialect.DatecsX) return Nib(input, 1) - 0x20 + 6;
            return input[1] - 0x20 + (dialect == Dialect.Tremol ? 4 : 6);
        }

        private static int Nib(IList<byte> b, int at) => ((b[at] - 0x30) << 12) | ((b[at + 1] - 0x30) << 8) | ((b[at + 2] - 0x30) << 4) | (b[at + 3] - 0x30);

        private static IEnumerable<byte> Nibbles(int v) => new[] { 12, 8, 4, 0 }.Select(s => (byte)(0x30 + ((v >> s) & 15)));

        private void Answer(List<byte> f)
        {
            if (dialect == Dialect.Tremol)
            {
                int x = 0;
                for (int i = 1; i < f.Count - 3; i++) x ^= f[i];
                if (f[0] != 0x02 || f[f.Count - 3] != 0x30 + (x >> 4) || f[f.Count - 2] != 0x30 + (x & 15)) { output.Enqueue(0x15); return; }
                Reply(f[2], f[3], enc.GetString(f.GetRange(4, f.Count - 7).ToArray()));
                return;
            }
            int n = f.Count - 5, sum = 0;
            for (int i = 1; i < n; i++) sum += f[i];
            if (f[0] != 0x01 || f[n - 1] != 0x05 || Nib(f, n) != (sum & 0xFFFF)) { output.Enqueue(0x15); return; }
            if (dialect == Dialect.Datecs) Reply(f[2], f[3], enc.GetString(f.GetRange(4, n - 5).ToArray()));
            else Reply(f[5], Nib(f, 6), enc.GetString(f.GetRange(10, n - 11).ToArray()));
        }

        /// <summary>
        /// Every frame that passes the checks is executed, even one that repeats the last sequence
        /// number. A Datecs printer instead answers such a repeat with its previous reply and does
        /// not run the command again.
        /// </summary>
        private void Reply(byte seq, int cmd, string data)
        {
            string answer = null;
            int error = -1;
            try { answer = Execute(cmd, data); }
            catch (Refused ex) { error = ex.Bit; }
            catch (Exception) { error = 0; }   // a field that does not read: syntax error
            var st = Status();
            var r = new List<byte>();
            if (dialect == Dialect.Tremol)
            {
                if (answer == null || answer.Length == 0)
                {
                    output.Enqueue(0x06); output.Enqueue(seq);
                    output.Enqueue((byte)(error < 0 ? '0' : '3')); output.Enqueue((byte)(error < 0 ? '0' : '0' + error % 8)); output.Enqueue(0x0A);
                    return;
                }
                var body = enc.GetBytes(answer);
                r.Add((byte)(0x22 + body.Length)); r.Add(seq); r.AddRange(body);
                int x = r.Aggregate(0, (a, b) => a ^ b);
                output.Enqueue(0x02);
                foreach (var b in r) output.Enqueue(b);
                foreach (var b in new[] { (byte)(0x30 + (x >> 4)), (byte)(0x30 + (x & 15)), (byte)0x0A }) output.Enqueue(b);
                return;
            }
            if (dialect == Dialect.DatecsX)
            {
                var body = enc.GetBytes((error < 0 ? "0\t" + answer : "-" + (111000 + error) + "\t"));
                r.AddRange(Nibbles(0x20 + 19 + body.Length)); r.Add(seq); r.AddRange(Nibbles(cmd)); r.AddRange(body);
                r.Add(0x04); r.AddRange(st); r.AddRange(new byte[] { 0x80, 0x80 }); r.Add(0x05);
            }
            else
            {
                if (error >= 0) { st[0] |= 0x20; st[error / 8] |= (byte)(1 << (error % 8)); }
                var body = enc.GetBytes(answer ?? "");
                r.Add((byte)(0x20 + 11 + body.Length)); r.Add(seq); r.Add((byte)cmd); r.AddRange(body);
                r.Add(0x04); r.AddRange(st); r.Add(0x05);
            }
            int s = r.Sum(b => b);
            output.Enqueue(0x01);
            foreach (var b in r.Concat(Nibbles(s & 0xFFFF))) output.Enqueue(b);
            output.Enqueue(0x03);
        }

        /// <summary>Six status bytes (bit 7 set); byte 2: bit 3 fiscal or storno receipt open, bit 5 service receipt open.</summary>
        private byte[] Status()
        {
            var s = Enumerable.Repeat((byte)0x80, 6).ToArray();
            if (open != null) s[2] |= (byte)(open.Type == 3 ? 0x20 : 0x08);
            return s;
        }

        private string Execute(int cmd, string data)
        {
            char sep = dialect == Dialect.Datecs ? ',' : dialect == Dialect.DatecsX ? '\t' : ';';
            var f = data.Split(sep);
            string J(params object[] a) => string.Join(sep.ToString(), a) + (dialect == Dialect.DatecsX ? "\t" : "");
            if (dialect == Dialect.Tremol)
                switch (cmd)
                {
                    case 0x20: var st = new char[7]; for (int i = 0; i < 7; i++) st[i] = '@'; if (open != null) st[2] = (char)('@' | (open.Type == 1 ? 1 : open.Type == 2 ? 2 : 4)); return new string(st);
                    case 0x21: return "FP;BG1234;01-01-2024;FP-01-KL;1.00";
                    case 0x60: return Serial + ";" + FiscalMemory;
                    case 0x64: return "В БРОЙ;ЧЕК;ТАЛОН;В.ТАЛОН;АМБАЛАЖ;ВЪТР.;ПОВРЕДИ;КАРТА;БАНКА;Р1;Р2";
                    case 0x30: Open(1, data, null); return "";
                    case 0x32: Open(2, data, f[5] + " " + f[6] + " " + f[8]); return "";
                    case 0x31: Sale(f[0], Groups.IndexOf(f[1]), f[2], f[3], f[4]); return "";
                    case 0x33: return J(Subtotal(f[0] == "1" ? Cents(f[2]) : 0));
                    case 0x35: Pay(Cents(f[2]), f[0] == "0", f[0]); return "";
                    case 0x38: Close(); return "";
                    case 0x39: Cancel(); return "";
                    case 0x37: Text(f[0]); return "";
                    case 0x2E: Open(3, null, null); return "";
                    case 0x2F: Close(); return "";
                    case 0x3B: Cash(Cents(f[2]), f[3]); return "";
                    case 0x7C: Report(f[0] == "Z"); return "";
                    case 0x68: return Now().ToString("dd-MM-yyyy HH:mm:ss", Inv);
                    case 0x48: SetClock(f[0]); return "";
                    case 0x71: return journal.Count.ToString();
                    case 0x6D: return zReports + ";" + string.Join(";", day.Select(Money));
                    case 0x6E: return Money(cash);
                    case 0x7E: return Journal(f[0] == "0", f.Length > 1 ? f[1] : null);
                }
            else
                switch (cmd)
                {
                    case 0x4A: return "";
                    case 0x5A:
                        string sw = data.StartsWith("1") && dialect == Dialect.Datecs ? "0000000010000000" : "00000000";
                        return dialect == Dialect.DatecsX ? J("FP-700X", "1.00BG", "01Jan24", "1200", "ABCD", sw, Serial, FiscalMemory)
                            : "FP-700 1.00BG 01Jan24 1200,ABCD," + sw + "," + Serial + "," + FiscalMemory;
                    case 0x30: Open(1, data, null); return J(journal.Count + 1);
                    case 0x2B: Open(2, data, f[3] + " " + f[4] + " " + f[6]); return J(journal.Count + 1);
                    case 0x31:
                        if (dialect == Dialect.DatecsX)
                            Sale(f[0], int.Parse(f[1]) - 1, f[2], f[3], f[4] == "4" ? "-" + f[5] : f[4] == "3" ? f[5] : "0");
                        else
                        {
                            var m = Regex.Match(data, @"^(.*)\t(\D|\d)(-?[\d.]+)\*([\d.]+)(?:;(-?[\d.]+))?$");
                            if (!m.Success) throw new Refused(0);
                            char g = m.Groups[2].Value[0];
                            Sale(m.Groups[1].Value, char.IsDigit(g) ? g - '1' : Groups.IndexOf(g), m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Success ? m.Groups[5].Value : "0");
                        }
                        return J("P");
                    case 0x33:
                        long adjust = dialect == Dialect.DatecsX ? (f[0] == "1" ? (f[2] == "4" ? -1 : 1) * Cents(f[3]) : 0)
                            : data.Contains(";") ? Cents(data.Split(';')[1]) : 0;
                        var sub = Subtotal(adjust);
                        return dialect == Dialect.DatecsX ? J(new object[] { journal.Count + 1 }.Concat(sub).ToArray()) : J(sub);
                    case 0x35:
                        if (dialect == Dialect.DatecsX) { long rest = Pay(Cents(f[1]), f[0] == "0", f[0]); return J(rest > 0 ? "D" : "R", Money(Math.Abs(rest))); }
                        else { long rest = Pay(Cents(data.Substring(2)), data[1] == 'P', data[1].ToString()); return J(rest > 0 ? "D" : "R", Money(Math.Abs(rest))); }
                    case 0x38: return J(Close(), journal.Count);
                    case 0x3C: Cancel(); return J();
                    case 0x36: case 0x2A: Text(dialect == Dialect.Datecs ? data : f[0]); return J();
                    case 0x26: Open(3, null, null); return J(journal.Count + 1);
                    case 0x27: return J(Close());
                    case 0x46:
                        if (dialect == Dialect.DatecsX) { if (Cents(f[1]) != 0) Cash(f[0] == "0" ? Cents(f[1]) : -Cents(f[1]), ""); return J(Money(cash), "0.00", "0.00"); }
                        if (data.Length > 0) Cash(Cents(data), "");
                        return J("P", Money(cash), "0.00", "0.00");
                    case 0x45: Report(data.StartsWith("0") || data.StartsWith("Z")); return J(zReports);
                    case 0x3E: return J(Now().ToString("dd-MM-yy HH:mm:ss", Inv) + (dialect == Dialect.DatecsX ? " DST" : ""));
                    case 0x3D: SetClock(f[0]); return J();
                    case 0x71: return J(journal.Count);
                    case 0x41: return J(new object[] { zReports }.Concat(day.Select(Money)).ToArray());
                    case 0x7D: return Journal(f[0] == "0", f.Length > 1 ? f[1] : null);
                    case 0xFF:
                        if (dialect != Dialect.DatecsX) break;
                        string key = f[0] + "|" + f[1];
                        if (f[2].Length > 0) { parameters[key] = f[2]; return J(); }
                        if (!parameters.TryGetValue(key, out var value) && !f[0].StartsWith("Custom")) throw new Refused(0);
                        return J(value ?? "");
                }
            throw new Refused(1);
        }

        private DateTime Now() => DateTime.Now + clock;

        private void SetClock(string s)
            => clock = DateTime.ParseExact(s.Trim(), "dd-MM-yy HH:mm:ss", Inv) - DateTime.Now;

        private static long Cents(string s) => (long)Math.Round(decimal.Parse(s.Trim(), Inv) * 100m, MidpointRounding.AwayFromZero);

        private static string Money(long c) => (c / 100m).ToString("0.00", Inv);

        private void NotOpen() { if (open != null) throw new Refused(9); }

        private void Open(int type, string request, string storno)
        {
            NotOpen();
            open = new Doc { Type = type };
            Array.Clear(groups, 0, 8);
            paid = cashPaid = 0;
            var unp = request == null ? null : Regex.Matches(request, @"[0-9A-Z]{8}-[0-9A-Z]{4}-\d{7}").Cast<Match>().LastOrDefault();
            if (unp != null) open.Lines.Add("УНП: " + unp.Value);
            if (storno != null)
            {
                var s = storno.Split(' ');
                if (!int.TryParse(s[1], out int orig) || orig < 1 || orig > journal.Count || journal[orig - 1].Type != 1) { open = null; throw new Refused(0); }
                open.Lines.Add("СТОРНО " + s[0] + " КЪМ ДОКУМЕНТ " + s[1] + " ФП " + s[2]);
            }
        }

        private void NeedReceipt() { if (open == null || open.Type == 3) throw new Refused(9); }

        private void Sale(string name, int g, string price, string qty, string adjust)
        {
            NeedReceipt();
            if (g < 0 || g > 7) throw new Refused(0);
            decimal p = decimal.Parse(price, Inv), q = decimal.Parse(qty, Inv);
            long amount = (long)Math.Round(p * q * 100m, MidpointRounding.AwayFromZero) + Cents(adjust);
            if (groups[g] + amount < 0) throw new Refused(9);
            groups[g] += amount;
            Sold.Add(name + " " + Groups[g] + " " + price + " x " + qty + (Cents(adjust) != 0 ? " " + adjust : ""));
            open.Lines.Add(Math.Abs(q).ToString("0.000", Inv) + " x " + Math.Abs(p).ToString("0.00", Inv));
            open.Lines.Add(name.PadRight(28) + " " + Money(amount) + " " + Groups[g]);
        }

        /// <summary>The total, then the groups А..З.</summary>
        private object[] Subtotal(long adjust)
        {
            NeedReceipt();
            if (adjust != 0)
            {
                groups[Array.IndexOf(groups, groups.Max())] += adjust;
                open.Lines.Add((adjust > 0 ? "НАДБАВКА " : "ОТСТЪПКА ") + Money(adjust));
            }
            return new[] { groups.Sum() }.Concat(groups).Select(c => (object)Money(c)).ToArray();
        }

        private long Pay(long amount, bool isCash, string code)
        {
            NeedReceipt();
            paid += amount;
            if (isCash) cashPaid += amount;
            Paid.Add((isCash ? "cash " : code + " ") + Money(amount));
            open.Lines.Add("ПЛАЩАНЕ " + code + " " + Money(amount));
            return groups.Sum() - paid;
        }

        private long Close()
        {
            if (open == null) throw new Refused(9);
            if (open.Type < 3)
            {
                long total = groups.Sum();
                if (paid < total) throw new Refused(9);
                int sign = open.Type == 2 ? -1 : 1;
                for (int i = 0; i < 8; i++) day[i] += sign * groups[i];
                cash += sign * (cashPaid - Math.Min(cashPaid, paid - total));
                open.Lines.Add("ОБЩА СУМА " + Money(total));
            }
            open.Lines.Add((journal.Count + 1).ToString("0000000") + "  " + Now().ToString("dd.MM.yyyy HH:mm:ss", Inv));
            open.Lines.Add(open.Type == 1 ? "ФИСКАЛЕН БОН" : open.Type == 2 ? "СТОРНО" : "СЛУЖЕБЕН БОН");
            open.Lines.Add(Serial + "  ФП " + FiscalMemory);
            journal.Add(open);
            open = null;
            return journal.Count;
        }

        private void Cancel()
        {
            if (open == null) throw new Refused(9);
            open = null;
        }

        private void Text(string text)
        {
            if (open == null) throw new Refused(9);
            open.Lines.Add(text);
        }

        private void Cash(long signed, string text)
        {
            NotOpen();
            if (cash + signed < 0) throw new Refused(9);
            cash += signed;
            open = new Doc { Type = 3, Lines = { (signed > 0 ? "СЛУЖЕБНО ВЪВЕДЕНИ " : "СЛУЖЕБНО ИЗВЕДЕНИ ") + Money(Math.Abs(signed)), text } };
            Close();
        }

        private void Report(bool z)
        {
            NotOpen();
            open = new Doc { Type = 4, Lines = { z ? "ДНЕВЕН ФИНАНСОВ ОТЧЕТ С НУЛИРАНЕ" : "ДНЕВЕН ФИНАНСОВ ОТЧЕТ" } };
            for (int i = 0; i < 8; i++) open.Lines.Add(Groups[i] + " = " + Money(day[i]));
            Close();
            if (!z) return;
            zReports++;
            Array.Clear(day, 0, 8);
        }

        /// <summary>Select a document (its type), then read its lines one by one: "P" and the text, "F" at the end.</summary>
        private string Journal(bool select, string number)
        {
            char sep = dialect == Dialect.Datecs ? ',' : dialect == Dialect.DatecsX ? '\t' : ';';
            string end = dialect == Dialect.DatecsX ? "\t" : "";
            if (select)
            {
                if (!int.TryParse(number, out readDoc) || readDoc < 1 || readDoc > journal.Count) throw new Refused(0);
                readLine = 0;
                return journal[readDoc - 1].Type + end;
            }
            if (readDoc < 1) throw new Refused(9);
            var lines = journal[readDoc - 1].Lines;
            return readLine < lines.Count ? "P" + sep + lines[readLine++] + end : "F" + end;
        }
    }
}
