/*
 * Sends plain-text mail using SMTP settings read from the settings repository. Send prefixes the
 * subject with the application name and goes through SendAs, which checks the configuration and
 * calls SendWith with the stored password; SendWith can also be called directly with an unsaved
 * configuration and a typed password. Port 465 goes through SmtpDirect, and every other port
 * through SmtpClient with SSL taken from the configuration. Failures come back as
 * InvalidOperationException with operator-facing text built by Friendly. ProtectPassword and
 * Decode convert a password to and from base64 DPAPI data bound to this machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;

namespace Torvetia.Services
{
    public class EmailService
    {
        /// <summary>The PDF walk-through for creating a Gmail app password.</summary>
        public const string GmailHelpUrl = "https://dl.vendor.example/torvetia/resources/gmail-parola-za-prilozhenia.pdf";

        private readonly ISettingsRepository _settings;

        public EmailService(ISettingsRepository settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Each read calls MailConfig.Load again, so settings saved in the meantime apply to the
        /// next send. SendAs reads it once into c, so its check and its send use the same values.
        /// </summary>
        public MailConfig Config => MailConfig.Load(_settings, null);
        public bool IsConfigured => Config.IsConfigured;

        /// <param name="to">Comma-separated list allowed.</param>
        public void Send(string to, string subject, string bodyText, string attachmentPath = null)
        {
            // The check ignores case, so the name is never added twice. For example, "Receipt 12"
            // becomes AppName.Full + ": Receipt 12", while a subject that already starts with the
            // name is left as it is.
            if (!subject.StartsWith(AppName.Full, StringComparison.OrdinalIgnoreCase))
                subject = AppName.Full + ": " + subject;
            SendAs(AppName.Full, to, subject, bodyText, attachmentPath);
        }

        /// <summary>
        /// Explicit display name + optional Reply-To — for the marketing / mass mailing, which has
        /// its own sender identity instead of the receipts'.
        /// </summary>
        public void SendAs(string fromName, string to, string subject, string bodyText,
            string attachmentPath = null, string replyTo = null)
        {
            var c = Config;
            if (!c.IsConfigured)
                throw new InvalidOperationException("Настройките за SMTP не са попълнени.");
            SendWith(c, null, fromName, to, subject, bodyText, attachmentPath, replyTo);
        }

        /// <summary>
        /// Sends with an explicit configuration. <paramref name="plainPassword"/> not null → used
        /// as-is; otherwise the config's stored DPAPI password.
        /// </summary>
        public void SendWith(MailConfig c, string plainPassword, string fromName, string to, string subject,
            string bodyText, string attachmentPath = null, string replyTo = null)
        {
            // Only null falls back to the stored password, so an empty typed password is used as
            // given. Decode returns null for an empty or unreadable value, and the password is
            // then sent as "".
            var pass = plainPassword ?? Decode(c.PasswordEnc);

            var rcpts = new System.Collections.Generic.List<string>();
            // Commas and semicolons both separate recipients, and blank entries are dropped. For
            // example, "a; ,b" gives two recipients, a and b.
            foreach (var r in (to ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (r.Trim().Length > 0) rcpts.Add(r.Trim());
            if (rcpts.Count == 0) throw new InvalidOperationException("Няма получател.");

            if (c.Port == 465)
            {
                // Implicit TLS — use the wire client, the only transport here that can do it.
                var msg = SmtpDirect.BuildMessage(c.From, fromName, rcpts, replyTo, subject, bodyText,
                    attachmentPath, null);
                try
                {
                    SmtpDirect.Send(c.Host, c.Port, c.User, pass ?? "", c.From, rcpts, msg, 20000);
                    // Returning here skips the SmtpClient path below, which would otherwise send
                    // the message a second time.
                    return;
                }
                catch (SmtpDirect.ServerException ex)
                {
                    // SMTP codes 530, 534 and 535 are authentication replies, so they and Gmail's
                    // app-password text get the login hint.
                    throw Friendly(ex, ex.Code == 535 || ex.Code == 534 || ex.Code == 530
                        || ex.Message.Contains("Application-specific"), c);
                }
                catch (IOException iex) { throw new InvalidOperationException("Неуспешно изпращане: " + iex.Message, iex); }
                catch (System.Net.Sockets.SocketException se)
                {
                    throw new InvalidOperationException("Няма връзка със сървъра " + c.Host + ": " + se.Message, se);
                }
            }

            using (var msg = new MailMessage())
            {
                // A blank display name becomes null, so only the address is shown. UTF-8 keeps
                // Cyrillic names and subjects readable.
                msg.From = new MailAddress(c.From, string.IsNullOrWhiteSpace(fromName) ? null : fromName.Trim(),
                    Encoding.UTF8);
                foreach (var r in rcpts) msg.To.Add(r);
                if (!string.IsNullOrWhiteSpace(replyTo)) msg.ReplyToList.Add(replyTo.Trim());
                msg.Subject = subject;
                msg.SubjectEncoding = Encoding.UTF8;
                msg.Body = bodyText;
                msg.BodyEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(attachmentPath))
                    msg.Attachments.Add(new Attachment(attachmentPath));

                using (var smtp = new SmtpClient(c.Host, c.Port))
                {
                    smtp.EnableSsl = c.UseSsl;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // With no user set, no credentials are attached and the server is contacted
                    // without logging in.
                    if (!string.IsNullOrEmpty(c.User))
                        smtp.Credentials = new NetworkCredential(c.User, pass ?? "");
                    // This is the same 20-second limit that the port-465 path passes to
                    // SmtpDirect.
                    smtp.Timeout = 20000;
                    try
                    {
                        smtp.Send(msg);
                    }
                    catch (SmtpException ex)
                    {
                        var full = ex.Message + (ex.InnerException != null ? " / " + ex.InnerException.Message : "");
                        // The inner exception's text is included because SmtpClient often reports
                        // the server's reply there. A STARTTLS or app-password mention is treated
                        // as a refused login.
                        throw Friendly(ex, full.Contains("Application-specific") || (full.IndexOf("STARTTLS", StringComparison.OrdinalIgnoreCase) >= 0), c);
                    }
                }
            }
        }

        /// <summary>Wraps a send failure in a message for the operator; a refused login gets its own hint.</summary>
        private static Exception Friendly(Exception ex, bool loginRefused, MailConfig c)
        {
            // The Gmail check comes first, so a Gmail account gets the app-password hint instead
            // of the general one.
            if (loginRefused && c.IsGmail)
                return new InvalidOperationException("Gmail отказа входа (нужна е парола за приложения): " + ex.Message
                    + "\n\nПроверете потребителя и паролата.", ex);
            if (loginRefused)
                return new InvalidOperationException("Сървърът отказа входа: " + ex.Message
                    + "\n\nПроверете потребителя и паролата.", ex);
            return new InvalidOperationException("Неуспешно изпращане: " + ex.Message, ex);
        }

        // --- password handling -------------------------------------------------------------

        /// <summary>Fixed entropy for DPAPI.</summary>
        private static readonly byte[] PwEntropy = Encoding.UTF8.GetBytes("Torvetia.mail.pw");

        public static string ProtectPassword(string plain)
        {
            // An empty password is stored as "", and Decode reads that back as null.
            if (string.IsNullOrEmpty(plain)) return "";
            // LocalMachine scope ties the data to this machine. Copied to another machine,
            // Unprotect fails there and Decode returns null.
            return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plain), PwEntropy, System.Security.Cryptography.DataProtectionScope.LocalMachine));
        }

        private static string Decode(string protectedB64)
        {
            if (string.IsNullOrEmpty(protectedB64)) return null;
            try
            {
                var raw = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedB64), PwEntropy,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return null; }
        }
    }
}
