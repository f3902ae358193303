/*
 * Builds an ASCII-only MIME message and sends it over SMTP with TLS from the start. BuildMessage
 * produces the text that Send writes after DATA, and Send separately takes the envelope sender and
 * recipients. Send runs a fixed sequence: greeting 220, EHLO, optional AUTH LOGIN, MAIL FROM, one
 * RCPT per recipient, DATA, body, QUIT. Each step waits for its expected code through Expect,
 * which throws ServerException on any other code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace Torvetia.Core.Services
{
    /// <summary>SMTP с TLS от първия байт (порт 465), който SmtpClient не може: съобщението се съставя тук
    /// (MIME, UTF-8, прикачен файл) и се праща по протокола.</summary>
    public static class SmtpDirect
    {
        /// <summary>Сървърът отговори с код за грешка.</summary>
        public sealed class ServerException : Exception
        {
            /// <summary>
            /// Holds 0 when the reply's first three characters do not parse as a number.
            /// </summary>
            public int Code { get; }

            public ServerException(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        /// <summary>Съобщението като текст за DATA (само ASCII).</summary>
        /// <param name="attachmentName">Името на прикачения файл; null — името на файла.</param>
        public static string BuildMessage(string from, string fromName, IList<string> to, string replyTo, string subject,
            string body, string attachmentPath, string attachmentName)
        {
            var sb = new StringBuilder();
            void H(string name, string value) => sb.Append(name).Append(": ").Append(value).Append("\r\n");
            // The display name goes through Word, so non-ASCII or quoted names become an encoded
            // word.
            H("From", string.IsNullOrWhiteSpace(fromName) ? "<" + from + ">" : Word(fromName.Trim()) + " <" + from + ">");
            H("To", string.Join(", ", to));
            if (!string.IsNullOrWhiteSpace(replyTo)) H("Reply-To", replyTo.Trim());
            H("Subject", Word(subject ?? ""));
            // Uses the invariant culture for English day and month names. The offset "+02:00"
            // becomes "+0200".
            H("Date", DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture)
                      + DateTimeOffset.Now.ToString("zzz").Replace(":", ""));
            // The Message-ID domain is the part of the sender after '@', or "localhost" when there
            // is none.
            H("Message-ID", "<" + Guid.NewGuid().ToString("N") + "@" + (from.Contains("@") ? from.Substring(from.IndexOf('@') + 1) : "localhost") + ">");
            H("MIME-Version", "1.0");
            // The body is always UTF-8 in base64, which keeps the whole message ASCII.
            string text = "Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                          + Base64(Encoding.UTF8.GetBytes(body ?? ""));
            if (string.IsNullOrEmpty(attachmentPath))
            {
                sb.Append(text);
                return sb.ToString();
            }
            // A random GUID boundary, which base64 content cannot contain.
            string boundary = "=_" + Guid.NewGuid().ToString("N");
            string name = Word(attachmentName ?? Path.GetFileName(attachmentPath));
            // Only .pdf gets its own type, and everything else is sent as generic binary.
            string type = Path.GetExtension(attachmentPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream";
            sb.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
            sb.Append("--" + boundary + "\r\n" + text);
            sb.Append("--" + boundary + "\r\n");
            sb.Append("Content-Type: " + type + "; name=\"" + name + "\"\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n");
            sb.Append("Content-Disposition: attachment; filename=\"" + name + "\"\r\n\r\n");
            // Reads the whole file into memory. A missing file throws here, before anything is
            // sent.
            sb.Append(Base64(File.ReadAllBytes(attachmentPath)));
            sb.Append("--" + boundary + "--\r\n");
            return sb.ToString();
        }

        /// <summary>Праща <paramref name="message"/> през <paramref name="host"/>:<paramref name="port"/> с TLS от началото.</summary>
        public static void Send(string host, int port, string user, string password, string from, IList<string> to,
            string message, int timeoutMs)
        {
            using (var tcp = new TcpClient())
            {
                // Connects with a timeout by waiting on the async handle. On timeout an
                // IOException is thrown.
                var ar = tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) throw new IOException("Сървърът " + host + ":" + port + " не отговаря.");
                tcp.EndConnect(ar);
                tcp.ReceiveTimeout = tcp.SendTimeout = timeoutMs;
                using (var ssl = new SslStream(tcp.GetStream()))
                {
                    // Validates against the host name with no client certificates.
                    // SslProtocols.None lets the OS choose the protocol, and false skips the
                    // revocation check.
                    ssl.AuthenticateAsClient(host, null, SslProtocols.None, false);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    // A null line sends nothing and only reads the reply, which is used for the
                    // server's greeting.
                    void Cmd(string line, int expect)
                    {
                        if (line != null)
                        {
                            var b = Encoding.ASCII.GetBytes(line + "\r\n");
                            ssl.Write(b, 0, b.Length);
                            ssl.Flush();
                        }
                        Expect(reader, expect);
                    }
                    Cmd(null, 220);
                    Cmd("EHLO " + Environment.MachineName, 250);
                    if (!string.IsNullOrEmpty(user))
                    {
                        // AUTH LOGIN sends the user name and the password in base64, each after a
                        // 334 prompt. A final 235 means they were accepted.
                        Cmd("AUTH LOGIN", 334);
                        Cmd(Convert.ToBase64String(Encoding.UTF8.GetBytes(user)), 334);
                        Cmd(Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? "")), 235);
                    }
                    Cmd("MAIL FROM:<" + from + ">", 250);
                    // Every recipient must get 250. The first rejection throws and ends the send.
                    foreach (var r in to) Cmd("RCPT TO:<" + r + ">", 250);
                    Cmd("DATA", 354);
                    // редът, който почва с точка, получава още една (RFC 5321, 4.5.2)
                    var data = message.Replace("\r\n.", "\r\n..");
                    // Makes sure the data ends with CRLF, then adds the lone "." line that ends
                    // DATA. Example: "...text\r\n" is sent as "...text\r\n.\r\n".
                    Cmd(data + (data.EndsWith("\r\n") ? "" : "\r\n") + ".", 250);
                    try { Cmd("QUIT", 221); } catch (Exception) { } // писмото вече е прието
                }
            }
        }

        /// <summary>
        /// Reads one reply, which may span several lines. "250-" lines continue it and a "250 "
        /// line ends it. The text after each code is joined with spaces; for example "250-mx" and
        /// "250 OK" give "mx OK" with code 250.
        /// </summary>
        private static void Expect(TextReader reader, int code)
        {
            string line, text = "";
            do
            {
                line = reader.ReadLine();
                if (line == null) throw new IOException("Сървърът затвори връзката.");
                text += (text.Length > 0 ? " " : "") + (line.Length > 4 ? line.Substring(4) : "");
            } while (line.Length > 3 && line[3] == '-');
            int got;
            // A line shorter than three characters is parsed whole, and its text is used as the
            // message.
            if (!int.TryParse(line.Length >= 3 ? line.Substring(0, 3) : line, out got) || got != code)
                throw new ServerException(got, line.Length >= 3 ? got + " " + text : line);
        }

        /// <summary>
        /// Encodes the whole string as a single RFC 2047 B-encoded word when any character is
        /// outside printable ASCII or is a double quote; otherwise returns it unchanged.
        /// </summary>
        private static string Word(string s)
        {
            foreach (char c in s) if (c > 126 || c < 32 || c == '"') return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
            return s;
        }

        private static string Base64(byte[] data)
        {
            var s = Convert.ToBase64String(data);
            var sb = new StringBuilder();
            // Splits the base64 into 76-character lines, each ending in CRLF. Example: 100 bytes
            // give 136 chars, which become lines of 76 and 60. Empty data gives an empty string.
            for (int i = 0; i < s.Length; i += 76) sb.Append(s, i, Math.Min(76, s.Length - i)).Append("\r\n");
            return sb.ToString();
        }
    }
}
