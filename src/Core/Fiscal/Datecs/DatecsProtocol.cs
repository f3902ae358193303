using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Torvetia.Fiscal.Datecs
{
    /// <summary>
    /// The Datecs fiscal protocol of the FP and DP series (Daisy devices speak it too).
    /// Request 01 LEN SEQ CMD DATA 05 BCC 03, reply 01 LEN SEQ CMD DATA 04 STATUS(6) 05 BCC 03:
    /// LEN is 20h plus the count of bytes from LEN to 05, BCC their sum as four nibbles + 30h.
    /// While busy the device sends 16h; a frame it could not read it answers with 15h.
    /// </summary>
    public sealed class DatecsProtocol : IDisposable
    {
        public sealed class Reply
        {
            public string Data { get; set; }
            public byte[] Status { get; set; }
        }

        private static readonly string[] StatusTexts =
        {
            "0.0 синтактична грешка", "0.1 невалиден код на команда", "0.4 повреда в печатащото устройство",
            "1.0 препълване", "1.1 командата не е разрешена в този режим", "2.0 няма хартия",
            "4.0 грешка при запис във фискалната памет", "4.4 фискалната памет е пълна",
        };

        private readonly IFiscalTransport transport;
        private readonly Action<string> log;
        private byte seq = 0x20;

        /// <param name="codePage">0: the device's own code page (DOS Cyrillic).</param>
        public DatecsProtocol(IFiscalTransport transport, int codePage, Action<string> log)
        {
            this.transport = transport;
            this.log = log;
            Encoding = Encoding.GetEncoding(codePage == 0 ? 866 : codePage);
        }

        public Encoding Encoding { get; }

        /// <summary>Sends a command; a reply whose status has the general error bit raises <see cref="FiscalProtocolException"/>.</summary>
        public Reply Send(byte cmd, string data, int timeoutMs)
        {
            seq = (byte)(seq >= 0x7F ? 0x20 : seq + 1);
            byte[] body = Encoding.GetBytes(data ?? "");
            var frame = new List<byte> { 0x01, (byte)(0x24 + body.Length), seq, cmd };
            frame.AddRange(body);
            frame.Add(0x05);
            frame.AddRange(Nibbles(Sum(frame, 1, frame.Count - 1)));
            frame.Add(0x03);
            var r = Exchange(transport, frame.ToArray(), 1, timeoutMs, log);
            // r: LEN SEQ CMD DATA 04 STATUS(6) 05
            if (r.Count < 11 || r[1] != seq || r[2] != cmd || r[r.Count - 8] != 0x04)
                throw new FiscalProtocolException("Неочакван отговор на команда " + cmd.ToString("X2") + "h.");
            var reply = new Reply
            {
                Data = Encoding.GetString(r.GetRange(3, r.Count - 11).ToArray()),
                Status = r.GetRange(r.Count - 7, 6).ToArray(),
            };
            CheckStatus(reply.Status, 0x20);
            return reply;
        }

        public void Dispose() => transport.Dispose();

        internal static void CheckStatus(byte[] status, int generalError)
        {
            if ((status[0] & generalError) == 0) return;
            var set = StatusTexts.Where(t => (status[t[0] - '0'] & (1 << (t[2] - '0'))) != 0).Select(t => t.Substring(4));
            throw new FiscalProtocolException("Грешка на устройството: " + string.Join(", ", set) + " [" + Hex(status) + "]");
        }

        internal static string Hex(IEnumerable<byte> bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));

        internal static int Sum(IList<byte> bytes, int from, int count)
        {
            int s = 0;
            for (int i = from; i < from + count; i++) s += bytes[i];
            return s;
        }

        /// <summary>A 16-bit value as four bytes, each nibble + 30h.</summary>
        internal static byte[] Nibbles(int value)
            => new[] { (byte)(0x30 + ((value >> 12) & 15)), (byte)(0x30 + ((value >> 8) & 15)), (byte)(0x30 + ((value >> 4) & 15)), (byte)(0x30 + (value & 15)) };

        internal static int FromNibbles(IList<byte> b, int at)
            => ((b[at] - 0x30) << 12) | ((b[at + 1] - 0x30) << 8) | ((b[at + 2] - 0x30) << 4) | (b[at + 3] - 0x30);

        /// <summary>
        /// Writes the frame and reads the reply (repeated after a NAK or a bad checksum, at most
        /// three times). Returns the reply from LEN to 05; LEN is <paramref name="lenBytes"/> long.
        /// </summary>
        internal static List<byte> Exchange(IFiscalTransport transport, byte[] frame, int lenBytes, int timeoutMs, Action<string> log)
        {
            for (int attempt = 1; ; attempt++)
            {
                log?.Invoke("> " + Hex(frame));
                transport.Write(frame);
                int b = Next(transport, timeoutMs);
                while (b == 0x16) b = Next(transport, timeoutMs);
                if (b != 0x15)
                {
                    while (b != 0x01) b = Next(transport, timeoutMs);
                    var r = new List<byte>();
                    for (int i = 0; i < lenBytes; i++) r.Add((byte)Next(transport, timeoutMs));
                    int len = lenBytes == 1 ? r[0] : FromNibbles(r, 0);
                    for (int i = len - 0x20 - lenBytes + 5; i > 0; i--) r.Add((byte)Next(transport, timeoutMs));
                    log?.Invoke("< " + Hex(r));
                    int n = r.Count - 5;
                    if (n > lenBytes && r[r.Count - 1] == 0x03 && FromNibbles(r, n) == (Sum(r, 0, n) & 0xFFFF))
                        return r.GetRange(0, n);
                }
                if (attempt == 3)
                    throw new FiscalProtocolException("Устройството не приема съобщението (NAK или грешна контролна сума).");
            }
        }

        private static int Next(IFiscalTransport transport, int timeoutMs)
        {
            int b = transport.ReadByte(timeoutMs);
            if (b < 0) throw new TimeoutException("Устройството не отговаря.");
            return b;
        }
    }
}
