// Stand-in for the scales (devices): an Elicom scale (the TIS weight poll and the PLU commands that
// Torvetia.Devices.ElicomPluProgrammer sends) and a Datecs DT-W (ENQ weight poll), on one TCP
// listener at 127.0.0.1 (Serve takes any stream, e.g. a serial one). Each answer is computed from the
// request and the stand-in's own state: the weight set on it and the PLU table written to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Torvetia.Stubs
{
    public sealed class ScaleStandIn : IDisposable
    {
        public byte Number = 1;
        public volatile int Grams;
        public volatile bool Stable = true;
        /// <summary>Answers nothing, as a scale that is off.</summary>
        public volatile bool Silent;
        public int MaxPlu = 3000;
        public int Capacity = 31;
        public int Port { get; }

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<int, byte[]> _prices = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, byte[]> _texts = new Dictionary<int, byte[]>();
        private bool _programming;

        public ScaleStandIn()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client.GetStream())) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { } // stopped before the first accept
        }

        public void Serve(Stream s)
        {
            try
            {
                using (s)
                {
                    int b;
                    while ((b = s.ReadByte()) >= 0)
                    {
                        if (b == 0x05)
                        {
                            if (!Silent) Write(s, Encoding.ASCII.GetBytes((Stable ? "S" : "U") + Math.Abs(Grams).ToString("D6") + "\r\n"));
                            continue;
                        }
                        if (b != 0x5A) continue;
                        int kind = s.ReadByte(), no = s.ReadByte();
                        bool mine = !Silent && (no == 0 || no == Number);
                        if (kind == 0xAA)
                        {
                            int g = Math.Abs(Grams);
                            if (mine) Write(s, Sum(new byte[] { 0x5A, 0xAA, Number, (byte)((Stable ? 1 : 0) | (Grams < 0 ? 2 : 0)), (byte)(g >> 16), (byte)(g >> 8), (byte)g, 0 }));
                            continue;
                        }
                        if (kind != 0x55) continue;
                        var head = Read(s, 4);
                        var frame = new byte[] { 0x5A, 0x55, (byte)no }.Concat(head).Concat(Read(s, head[3] + 1)).ToArray();
                        if (!mine || Sum((byte[])frame.Clone()).Last() != frame.Last()) continue;
                        string cmd = Encoding.ASCII.GetString(head, 0, 3);
                        var answer = Handle(cmd, frame.Skip(7).Take(head[3]).ToArray());
                        Write(s, Sum(new byte[] { 0x5A, 0x55, Number }.Concat(head.Take(3)).Concat(new[] { (byte)answer.Length }).Concat(answer).Concat(new byte[1]).ToArray()));
                    }
                }
            }
            catch (IOException) { }
        }

        /// <summary>Status byte (0 ok, 1 unknown command, 2 not programming, 3 no such PLU, 4 no such line / too long) and data.</summary>
        private byte[] Handle(string cmd, byte[] d)
        {
            lock (_texts)
            {
                if (cmd == "INF") return new byte[] { 0, (byte)(MaxPlu >> 8), (byte)MaxPlu, 1 }.Concat(Encoding.ASCII.GetBytes("SI-1.0")).ToArray();
                if (cmd == "PRG" || cmd == "END") { _programming = cmd == "PRG"; return new byte[1]; }
                int plu = d.Length >= 2 ? d[0] << 8 | d[1] : 0;
                if (plu < 1 || plu > MaxPlu) return new byte[] { 3 };
                int cap = d.Length >= 3 ? (d[2] <= 1 ? Capacity : d[2] == 5 ? 8 : 0) : 0;
                int key = plu * 8 + (d.Length >= 3 ? d[2] : 0);
                switch (cmd)
                {
                    case "CAP": return new byte[] { 0, (byte)cap };
                    case "WTX":
                        if (!_programming) return new byte[] { 2 };
                        if (d.Length - 3 > cap) return new byte[] { 4 };
                        _texts[key] = d.Skip(3).ToArray();
                        return new byte[1];
                    case "WPR":
                        if (!_programming) return new byte[] { 2 };
                        _prices[plu] = d.Skip(2).Take(3).ToArray();
                        return new byte[1];
                    case "RPR":
                        return new byte[] { 0, d[0], d[1] }.Concat(_prices.TryGetValue(plu, out var p) ? p : new byte[3]).ToArray();
                    case "RTX":
                        if (cap == 0) return new byte[] { 4 };
                        var text = _texts.TryGetValue(key, out var t) ? t : new byte[0];
                        return new byte[] { 0, d[0], d[1], d[2] }.Concat(text).Concat(new byte[cap - text.Length]).ToArray();
                    default: return new byte[] { 1 };
                }
            }
        }

        /// <summary>Fills the last byte with the XOR of the bytes from the third to the one before it.</summary>
        private static byte[] Sum(byte[] f)
        {
            byte x = 0;
            for (int i = 2; i < f.Length - 1; i++) x ^= f[i];
            f[f.Length - 1] = x;
            return f;
        }

        private static byte[] Read(Stream s, int n)
        {
            var b = new byte[n];
            for (int got = 0, k; got < n; got += k)
                if ((k = s.Read(b, got, n - got)) <= 0) throw new IOException("closed");
            return b;
        }

        private static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); }

        public void Dispose() { _listener.Stop(); }
    }
}
