using System;
using System.Collections.Generic;
using System.Text;
using Torvetia.Fiscal.Datecs;

namespace Torvetia.Fiscal.Tremol
{
    /// <summary>
    /// The Tremol ZFP protocol: request 02 LEN NBL CMD DATA CS(2) 0A, LEN = 20h + the bytes from
    /// LEN to DATA, CS their XOR as two nibbles + 30h. The device answers 06 NBL STE1 STE2 0A
    /// (done when both are '0', else the error), a data frame 02 LEN NBL DATA CS(2) 0A, or 15h
    /// for a frame it could not read. Fields are separated by ';'.
    /// </summary>
    public sealed class TremolZfpProtocol : IDisposable
    {
        private readonly Encoding cp1251 = Encoding.GetEncoding(1251);
        private readonly IFiscalTransport transport;
        private readonly Action<string> log;
        private byte nbl = 0x20;

        public TremolZfpProtocol(IFiscalTransport transport, Action<string> log)
        {
            this.transport = transport;
            this.log = log;
        }

        /// <param name="byteTimeoutMs">The wait for each byte after the first.</param>
        /// <param name="replyTimeoutMs">The wait for the reply to begin.</param>
        public ZfpReply Send(byte cmd, string data, int byteTimeoutMs, int replyTimeoutMs)
        {
            nbl = (byte)(nbl >= 0xFF ? 0x20 : nbl + 1);
            byte[] body = cp1251.GetBytes(data ?? "");
            var frame = new List<byte> { 0x02, (byte)(0x23 + body.Length), nbl, cmd };
            frame.AddRange(body);
            frame.AddRange(Cs(frame, 1, frame.Count - 1));
            frame.Add(0x0A);
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                log?.Invoke("> " + DatecsProtocol.Hex(frame));
                transport.Write(frame.ToArray());
                int b = Next(replyTimeoutMs);
                if (b == 0x15) continue;
                var r = new List<byte> { (byte)b };
                if (b == 0x06)
                {
                    for (int i = 0; i < 4; i++) r.Add((byte)Next(byteTimeoutMs));
                    log?.Invoke("< " + DatecsProtocol.Hex(r));
                    if (r[1] != nbl || r[4] != 0x0A) break;
                    string ste = ((char)r[2]).ToString() + (char)r[3];
                    return new ZfpReply { Ok = ste == "00", Error = ste == "00" ? null : ste };
                }
                if (b != 0x02) break;
                r.Add((byte)Next(byteTimeoutMs));
                for (int i = r[1] - 0x20 - 1 + 3; i > 0; i--) r.Add((byte)Next(byteTimeoutMs));
                log?.Invoke("< " + DatecsProtocol.Hex(r));
                int n = r.Count - 3;
                if (n < 3) continue;
                var cs = Cs(r, 1, n - 1);
                if (r[2] != nbl || r[n] != cs[0] || r[n + 1] != cs[1] || r[n + 2] != 0x0A) continue;
                return new ZfpReply { Ok = true, Data = cp1251.GetString(r.GetRange(3, n - 3).ToArray()) };
            }
            throw new FiscalProtocolException("Устройството не приема съобщението или отговаря неразбираемо.");
        }

        public void Dispose() => transport.Dispose();

        private static byte[] Cs(IList<byte> bytes, int from, int count)
        {
            int x = 0;
            for (int i = from; i < from + count; i++) x ^= bytes[i];
            return new[] { (byte)(0x30 + (x >> 4)), (byte)(0x30 + (x & 15)) };
        }

        private int Next(int timeoutMs)
        {
            int b = transport.ReadByte(timeoutMs);
            if (b < 0) throw new TimeoutException("Устройството не отговаря.");
            return b;
        }
    }

    public sealed class ZfpReply
    {
        public bool Ok { get; set; }
        /// <summary>The reply's data; null for a bare acknowledgement.</summary>
        public string Data { get; set; }
        /// <summary>The device's two status characters when the command was refused.</summary>
        public string Error { get; set; }
    }
}
