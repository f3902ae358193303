// Stand-in for a network ESC/POS receipt printer (a device; kitchen, bar or receipt printer on TCP port 9100),
// listening at 127.0.0.1 on a free port. Each connection's bytes are one ticket as the printer got it; the
// real-time status request DLE EOT 4 is answered from the stand-in's paper sensor (PaperOut) and not kept
// in the ticket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Torvetia.Stubs
{
    public sealed class EscPosPrinterStandIn : IDisposable
    {
        public volatile bool PaperOut;
        public int Port { get; }

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<byte[]> _tickets = new List<byte[]>();

        public EscPosPrinterStandIn()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The tickets received so far, waiting up to <paramref name="timeoutMs"/> for <paramref name="count"/> of them.</summary>
        public List<byte[]> Tickets(int count, int timeoutMs = 5000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_tickets)
            {
                while (_tickets.Count < count && DateTime.UtcNow < until) Monitor.Wait(_tickets, 50);
                return new List<byte[]>(_tickets);
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { } // stopped before the first accept
        }

        private void Serve(TcpClient client)
        {
            var ticket = new MemoryStream();
            try
            {
                using (client)
                {
                    var s = client.GetStream();
                    int b;
                    while ((b = s.ReadByte()) >= 0)
                    {
                        ticket.WriteByte((byte)b);
                        var t = ticket.GetBuffer();
                        long n = ticket.Length;
                        if (n >= 3 && t[n - 3] == 0x10 && t[n - 2] == 0x04 && t[n - 1] == 0x04)
                        {
                            ticket.SetLength(n - 3);
                            // paper roll sensor: fixed bits 0x12, bits 5 and 6 set when the paper is out
                            s.WriteByte((byte)(PaperOut ? 0x72 : 0x12));
                        }
                    }
                }
            }
            catch (IOException) { }
            if (ticket.Length == 0) return;
            lock (_tickets)
            {
                _tickets.Add(ticket.ToArray());
                Monitor.PulseAll(_tickets);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
