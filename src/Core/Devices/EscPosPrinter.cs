/*
 * Builds ESC/POS byte streams from a list of formatted lines and sends them to a receipt printer
 * over TCP or a COM port. EscPosRender.Render turns the lines into bytes. It resets the printer,
 * optionally selects a character table, then sets the alignment for each line and prints a QR
 * code, a 1D barcode or styled text encoded through EscPosCharset. It feeds, and cuts when asked,
 * after lines marked CutAfter and at the end. EscPosPrinter owns one connection, made by the Tcp
 * or Serial factory, and writes everything through a single stream. PrintTicket uses both to print
 * a title with plain lines under it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using Torvetia.Core.Services.Printing;

namespace Torvetia.Devices
{
    /// <summary>Ред за ESC/POS принтер.</summary>
    public sealed class EscPosLine
    {
        public string Text { get; set; }
        public bool Bold { get; set; }
        public bool Center { get; set; }
        public bool Big { get; set; }
        public bool Barcode { get; set; }
        public bool Qr { get; set; }
        public bool CutAfter { get; set; }
    }

    /// <summary>Превръща редовете в ESC/POS байтове.</summary>
    public static class EscPosRender
    {
        /// <summary>
        /// The standard ESC/POS control bytes ESC, GS and LF.
        /// </summary>
        private const byte Esc = 0x1B, Gs = 0x1D, Lf = 0x0A;

        /// <param name="codePageCmd">n за ESC t n; null — не се праща.</param>
        /// <param name="charset">Таблицата на текста (<see cref="EscPosCharset"/>).</param>
        /// <param name="cut">Отрязване на лентата накрая и след редовете с CutAfter.</param>
        public static byte[] Render(List<EscPosLine> lines, int? codePageCmd, string charset, bool cut)
        {
            // W appends to the buffer. Feed writes four line feeds and, when cut is on, GS V 66 0,
            // the feed-and-partial-cut form of the cut command.
            var ms = new MemoryStream();
            void W(params byte[] b) => ms.Write(b, 0, b.Length);
            void Feed() { W(Lf, Lf, Lf, Lf); if (cut) W(Gs, 0x56, 0x42, 0x00); }
            // A null or empty charset falls back to UTF-8, so EscPosCharset.Encode always gets a
            // real table code.
            charset = string.IsNullOrEmpty(charset) ? EscPosCharset.Utf8 : charset;
            // ESC @ initialises the printer, clearing bold, size and alignment left over from an
            // earlier job.
            W(Esc, 0x40);
            // ESC t n is sent only when a value is given, and n is truncated to a byte.
            if (codePageCmd is int n) W(Esc, 0x74, (byte)n);
            // Records whether the last line already fed and cut, so the final Feed is not doubled.
            // For lines A and B where only B has CutAfter, one Feed follows B and none is added at
            // the end. An empty list still gets one Feed.
            bool cutLast = false;
            foreach (var l in lines)
            {
                string text = l.Text ?? "";
                // ESC a sets the alignment, 1 for centred and 0 for left. It is sent for every
                // line because the printer keeps the setting.
                W(Esc, 0x61, (byte)(l.Center ? 1 : 0));
                // QR wins over Barcode when both are set. A QR line with empty text falls through
                // to the barcode or text branch. A barcode whose text Barcode1D.Encode rejects
                // prints as ordinary text.
                if (l.Qr && text.Length > 0) Qr(W, text);
                else if (l.Barcode && Barcode1D.Encode(text, out var kind) != null) Barcode(W, text, kind);
                else
                {
                    // ESC E turns bold on or off, and GS ! 0x11 doubles both width and height.
                    W(Esc, 0x45, (byte)(l.Bold ? 1 : 0));
                    W(Gs, 0x21, (byte)(l.Big ? 0x11 : 0x00));
                    W(EscPosCharset.Encode(text, charset));
                    W(Lf);
                    // Turns bold off and resets the size after each text line, so the next line
                    // starts plain.
                    W(Esc, 0x45, 0, Gs, 0x21, 0);
                }
                cutLast = l.CutAfter;
                if (l.CutAfter) Feed();
            }
            // Returns to left alignment before the final feed.
            W(Esc, 0x61, 0);
            if (!cutLast) Feed();
            return ms.ToArray();
        }

        /// <summary>Баркодът с командата на принтера (GS k), с текста под него.</summary>
        private static void Barcode(Action<byte[]> w, string text, Barcode1D.Kind kind)
        {
            // GS h 80 sets the height in dots, GS w 2 sets the module width, and GS H 2 prints the
            // digits below the bars.
            w(new byte[] { Gs, 0x68, 80, Gs, 0x77, 2, Gs, 0x48, 2 });
            var data = Encoding.ASCII.GetBytes(text);
            switch (kind)
            {
                // EAN-13 and EAN-8 send only the first 12 or 7 characters, and the printer adds
                // the check digit.
                case Barcode1D.Kind.Ean13: w(new byte[] { Gs, 0x6B, 67, 12 }); w(Encoding.ASCII.GetBytes(text.Substring(0, 12))); break;
                case Barcode1D.Kind.Ean8: w(new byte[] { Gs, 0x6B, 68, 7 }); w(Encoding.ASCII.GetBytes(text.Substring(0, 7))); break;
                // CODE128: the length counts the data plus the two-byte "{B" code-set selector.
                // For example, "ABC" gives length 5 followed by 7B 42 41 42 43.
                default: w(new byte[] { Gs, 0x6B, 73, (byte)(data.Length + 2), 0x7B, 0x42 }); w(data); break;
            }
            w(new byte[] { Lf });
        }

        private static void Qr(Action<byte[]> w, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            // The length also counts the three bytes 0x31 0x50 0x30 and is sent low byte first.
            // For example, 20 data bytes give 23 and 0.
            int len = data.Length + 3;
            w(new byte[] { Gs, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0 });       // модел 2
            w(new byte[] { Gs, 0x28, 0x6B, 3, 0, 0x31, 0x43, 6 });             // размер на модула
            w(new byte[] { Gs, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31 });          // корекция M
            // Stores the UTF-8 data in the printer's QR symbol buffer. The next command prints it.
            w(new byte[] { Gs, 0x28, 0x6B, (byte)(len & 0xFF), (byte)(len >> 8), 0x31, 0x50, 0x30 });
            w(data);
            w(new byte[] { Gs, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30, Lf });      // печат
        }
    }

    /// <summary>ESC/POS принтер на TCP (обикновено порт 9100) или на COM порт.</summary>
    public sealed class EscPosPrinter : IDisposable
    {
        /// <summary>
        /// Used as the connect wait, the TCP send timeout and the serial write timeout.
        /// </summary>
        private const int ConnectMs = 5000;

        /// <summary>Състоянието на хартията (DLE EOT 4).</summary>
        public sealed class Paper
        {
            public bool PaperOut { get; set; }
        }

        /// <summary>
        /// Exactly one of _tcp and _serial is set, and _stream is the stream of that one.
        /// </summary>
        private readonly TcpClient _tcp;
        private readonly SerialPort _serial;
        private readonly Stream _stream;

        private EscPosPrinter(TcpClient tcp, SerialPort serial)
        {
            _tcp = tcp;
            _serial = serial;
            _stream = tcp != null ? (Stream)tcp.GetStream() : serial.BaseStream;
        }

        public static EscPosPrinter Tcp(string host, int port)
        {
            var c = new TcpClient();
            try
            {
                // The wait handle limits the connect to ConnectMs. On a timeout the IOException
                // goes through the catch, which closes the client.
                var ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ConnectMs)) throw new IOException("принтерът " + host + ":" + port + " не отговаря");
                c.EndConnect(ar);
                // Makes a blocking write in Send fail after ConnectMs instead of hanging.
                c.SendTimeout = ConnectMs;
                return new EscPosPrinter(c, null);
            }
            catch (Exception)
            {
                c.Close();
                throw;
            }
        }

        public static EscPosPrinter Serial(string port, int baud)
        {
            var sp = new SerialPort(port, baud) { WriteTimeout = ConnectMs };
            sp.Open();
            return new EscPosPrinter(null, sp);
        }

        public void Send(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
        }

        /// <summary>Пита за хартията; null, когато принтерът не отговори за <paramref name="timeoutMs"/>.</summary>
        public Paper PaperStatus(int timeoutMs)
        {
            // DLE EOT 4 asks for the real-time status of the paper roll sensor.
            Send(new byte[] { 0x10, 0x04, 0x04 });
            int b;
            if (_tcp != null)
            {
                // Poll takes microseconds. It also returns true when the peer has closed, and then
                // ReadByte gives -1, which becomes null below.
                if (!_tcp.Client.Poll(timeoutMs * 1000, SelectMode.SelectRead)) return null;
                b = _stream.ReadByte();
            }
            else
            {
                // The read timeout is set on every call, because each caller passes its own.
                _serial.ReadTimeout = timeoutMs;
                try { b = _serial.ReadByte(); }
                catch (TimeoutException) { return null; }
            }
            // Bits 5 and 6 (mask 0x60) are the roll-end bits of the status byte. The near-end bits
            // are ignored.
            return b < 0 ? null : new Paper { PaperOut = (b & 0x60) != 0 };
        }

        /// <summary>Кратка бележка: заглавие и редове, после отрязване.</summary>
        public void PrintTicket(string title, IEnumerable<string> lines, string charset)
        {
            // No ESC t is sent and cut is on, so the ticket ends with a feed and a cut.
            var doc = new List<EscPosLine> { new EscPosLine { Text = title, Bold = true, Center = true, Big = true } };
            foreach (var l in lines) doc.Add(new EscPosLine { Text = l });
            Send(EscPosRender.Render(doc, null, charset, true));
        }

        /// <summary>
        /// Closes whichever transport exists, and that also ends its stream.
        /// </summary>
        public void Dispose()
        {
            if (_tcp != null) _tcp.Close();
            if (_serial != null) _serial.Close();
        }
    }
}
