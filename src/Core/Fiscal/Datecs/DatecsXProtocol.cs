using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Torvetia.Fiscal.Datecs
{
    /// <summary>
    /// The Datecs X protocol (FP-700X, DP-150X …): request 01 LEN(4) SEQ CMD(4) DATA 05 BCC(4) 03,
    /// reply 01 LEN(4) SEQ CMD(4) DATA 04 STATUS(8) 05 BCC(4) 03, LEN and CMD as nibbles + 30h.
    /// DATA is fields ended by a tab; a reply's first field is the error code (0: done).
    /// </summary>
    public sealed class DatecsXProtocol : IDisposable
    {
        private readonly Encoding cp1251 = Encoding.GetEncoding(1251);
        private readonly IFiscalTransport transport;
        private readonly Action<string> log;
        private byte seq = 0x20;

        public DatecsXProtocol(IFiscalTransport transport, Action<string> log)
        {
            this.transport = transport;
            this.log = log;
        }

        public DatecsXResponse Send(byte cmd, string data, int timeoutMs)
        {
            seq = (byte)(seq >= 0xFF ? 0x20 : seq + 1);
            byte[] body = cp1251.GetBytes(data ?? "");
            var frame = new List<byte> { 0x01 };
            frame.AddRange(DatecsProtocol.Nibbles(0x20 + 10 + body.Length));
            frame.Add(seq);
            frame.AddRange(DatecsProtocol.Nibbles(cmd));
            frame.AddRange(body);
            frame.Add(0x05);
            frame.AddRange(DatecsProtocol.Nibbles(DatecsProtocol.Sum(frame, 1, frame.Count - 1)));
            frame.Add(0x03);
            var r = DatecsProtocol.Exchange(transport, frame.ToArray(), 4, timeoutMs, log);
            // r: LEN(4) SEQ CMD(4) DATA 04 STATUS(8) 05
            if (r.Count < 19 || r[4] != seq || DatecsProtocol.FromNibbles(r, 5) != cmd || r[r.Count - 10] != 0x04)
                throw new FiscalProtocolException("Неочакван отговор на команда " + cmd + ".");
            var fields = cp1251.GetString(r.GetRange(9, r.Count - 19).ToArray()).Split('\t').ToList();
            if (fields.Count > 1 && fields[fields.Count - 1].Length == 0) fields.RemoveAt(fields.Count - 1);
            int.TryParse(fields[0], out int code);
            return new DatecsXResponse
            {
                ErrorCode = code,
                Fields = fields.Skip(1).ToArray(),
                Status = r.GetRange(r.Count - 9, 8).ToArray(),
            };
        }

        public void Dispose() => transport.Dispose();
    }

    public sealed class DatecsXResponse
    {
        /// <summary>0 when the command was done, else the device's (negative) error code.</summary>
        public int ErrorCode { get; set; }
        /// <summary>The reply's fields after the error code.</summary>
        public string[] Fields { get; set; }
        public byte[] Status { get; set; }
    }
}
