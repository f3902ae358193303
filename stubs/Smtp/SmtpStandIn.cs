// Stand-in for an SMTP server (plain SMTP, no TLS), listening at 127.0.0.1 on a free port: it takes
// EHLO/HELO, MAIL FROM, RCPT TO, DATA, RSET, NOOP and QUIT as a mail server would and keeps each
// accepted message (envelope and data, dot-stuffing undone) instead of delivering it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Torvetia.Stubs
{
    public sealed class SmtpStandIn : IDisposable
    {
        public sealed class Message
        {
            public string From;
            public List<string> To = new List<string>();
            public string Data;
        }

        public int Port { get; }
        public List<Message> Messages { get; } = new List<Message>();

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public SmtpStandIn()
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
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { } // stopped before the first accept
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var s = client.GetStream();
                    var reader = new StreamReader(s, Encoding.ASCII);
                    var writer = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("220 127.0.0.1 ESMTP stand-in");
                    var m = new Message();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                        if (verb == "EHLO") { writer.WriteLine("250-127.0.0.1"); writer.WriteLine("250 8BITMIME"); }
                        else if (verb == "HELO" || verb == "NOOP") writer.WriteLine("250 OK");
                        else if (verb == "RSET") { m = new Message(); writer.WriteLine("250 OK"); }
                        else if (verb == "MAIL") { m.From = Address(line); writer.WriteLine("250 OK"); }
                        else if (verb == "RCPT")
                        {
                            if (m.From == null) { writer.WriteLine("503 need MAIL first"); continue; }
                            m.To.Add(Address(line));
                            writer.WriteLine("250 OK");
                        }
                        else if (verb == "DATA")
                        {
                            if (m.To.Count == 0) { writer.WriteLine("503 need RCPT first"); continue; }
                            writer.WriteLine("354 end with <CRLF>.<CRLF>");
                            var data = new StringBuilder();
                            // Only a line that starts with two dots loses its first dot. RFC 5321
                            // removes the leading dot from any data line that starts with a dot
                            // and has more after it, so ".x" is kept here as ".x" where a mail
                            // server would store "x".
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            m.Data = data.ToString();
                            lock (Messages) Messages.Add(m);
                            m = new Message();
                            writer.WriteLine("250 OK queued");
                        }
                        else if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
                        else writer.WriteLine("502 command not implemented");
                    }
                }
            }
            catch (IOException) { }
        }

        private static string Address(string line)
        {
            int a = line.IndexOf('<'), b = line.IndexOf('>');
            return a >= 0 && b > a ? line.Substring(a + 1, b - a - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
