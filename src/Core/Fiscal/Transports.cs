/*
 * Two byte transports to the device: one over a serial port opened 8N1 in its constructor, one
 * over TCP with a 3000 ms connect limit and an optional ASCII login sent right after connecting.
 * Both return a read timeout as -1 instead of throwing, which is the "no byte" value
 * IFiscalTransport.ReadByte promises.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace Torvetia.Fiscal
{
    /// <summary>The device on a serial (COM) port, 8N1.</summary>
    public sealed class SerialFiscalTransport : IFiscalTransport
    {
        private readonly SerialPort port;
        private readonly int readTimeoutMs;

        /// <param name="readTimeoutMs">The shortest wait for a byte; a protocol may wait longer.</param>
        public SerialFiscalTransport(string portName, int baudRate, int readTimeoutMs)
        {
            // The floor is at least 1 ms, even when zero or a negative value is passed.
            this.readTimeoutMs = Math.Max(1, readTimeoutMs);
            port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { WriteTimeout = 3000 };
            port.Open();
        }

        public void Write(byte[] data)
        {
            // Unread input is dropped before each write, so bytes read afterwards come after this
            // frame rather than from earlier leftovers.
            port.DiscardInBuffer();
            port.Write(data, 0, data.Length);
        }

        public int ReadByte(int timeoutMs)
        {
            // The wait is the longer of the caller's timeout and the floor: a floor of 500 and a
            // request of 100 wait 500.
            port.ReadTimeout = Math.Max(timeoutMs, readTimeoutMs);
            try { return port.ReadByte(); }
            catch (TimeoutException) { return -1; }
        }

        public void Dispose() => port.Dispose();
    }

    /// <summary>The device on the LAN.</summary>
    public sealed class TcpFiscalTransport : IFiscalTransport
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;

        /// <param name="login">Sent once after connecting, when not empty (a LAN device that asks for one).</param>
        public TcpFiscalTransport(string host, int port, string login)
        {
            client = new TcpClient { NoDelay = true };
            var connecting = client.BeginConnect(host, port, null, null);
            // WaitOne caps the connect at 3000 ms; on timeout the client is closed and an
            // IOException is thrown. A refused connection instead surfaces from EndConnect.
            if (!connecting.AsyncWaitHandle.WaitOne(3000))
            {
                client.Close();
                throw new IOException("Няма връзка с " + host + ":" + port + ".");
            }
            client.EndConnect(connecting);
            stream = client.GetStream();
            if (!string.IsNullOrEmpty(login))
                Write(Encoding.ASCII.GetBytes(login));
        }

        public void Write(byte[] data) => stream.Write(data, 0, data.Length);

        public int ReadByte(int timeoutMs)
        {
            // A read timeout on a NetworkStream surfaces as an IOException. Any other IOException,
            // such as a dropped connection, also becomes -1.
            stream.ReadTimeout = Math.Max(1, timeoutMs);
            try { return stream.ReadByte(); }
            catch (IOException) { return -1; }
        }

        public void Dispose() => client.Close();
    }
}
