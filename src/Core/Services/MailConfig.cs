/*
 * Holds the SMTP sending settings and reads them from one section of a settings repository, with
 * port 465 and SSL on as defaults. Load trims host, user and sender but copies the stored password
 * text unchanged. IsConfigured needs a host, a positive port and a sender; user and password are
 * optional.
 */
using System;
using System.Globalization;
using Torvetia.Core.Abstractions;

namespace Torvetia.Core.Services
{
    /// <summary>Настройките за изпращане на имейл (SMTP). Паролата се пази защитена (DPAPI) в PasswordEnc.</summary>
    public sealed class MailConfig
    {
        public const string Section = "Mail";
        public const string HostKey = "Host";
        public const string PortKey = "Port";
        public const string UserKey = "User";
        public const string FromKey = "From";
        public const string SslKey = "Ssl";
        public const string PasswordKey = "Password";

        public string Host { get; set; }
        public int Port { get; set; } = 465;
        public string User { get; set; }
        public string From { get; set; }
        public bool UseSsl { get; set; } = true;
        public string PasswordEnc { get; set; }

        public bool HasPassword => !string.IsNullOrEmpty(PasswordEnc);
        public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(From);
        public bool IsGmail => (Host ?? "").IndexOf("gmail", StringComparison.OrdinalIgnoreCase) >= 0
                               || (From ?? "").EndsWith("@gmail.com", StringComparison.OrdinalIgnoreCase);

        /// <param name="section">Разделът на настройките; null — <see cref="Section"/>.</param>
        public static MailConfig Load(ISettingsRepository settings, string section)
        {
            // A null section reads from "Mail".
            section = section ?? Section;
            // Used by the port parse in the initializer below: "587" gives 587, while "", "abc" or
            // a value outside int range falls back to 465; "0" parses to 0 and leaves IsConfigured
            // false.
            int port;
            return new MailConfig
            {
                Host = (settings.Get(section, HostKey, "") ?? "").Trim(),
                Port = int.TryParse(settings.Get(section, PortKey, "465"), NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ? port : 465,
                User = (settings.Get(section, UserKey, "") ?? "").Trim(),
                From = (settings.Get(section, FromKey, "") ?? "").Trim(),
                UseSsl = settings.GetBool(section, SslKey, true),
                PasswordEnc = settings.Get(section, PasswordKey, ""),
            };
        }
    }
}
