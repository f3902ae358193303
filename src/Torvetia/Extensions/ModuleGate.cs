/*
 * Decides whether a module dll may load. Allowed checks the .gate file beside the dll first and
 * then the current licence, stopping at the first failure and returning its reason through why.
 * The gate's first non-blank line must be the six-field record Canonical builds, and its second
 * line is a signature over that record.
 */
using System;
using System.IO;
using System.Linq;
using Torvetia.Core.Services;
using Torvetia.Services;

namespace Torvetia.Extensions
{
    /// <summary>Модулът се разрешава само ако до dll-а има подписан .gate файл за същия ключ,
    /// за текущата версия и за SHA256 на самия dll, и ако лицензът е издаден за този модул.</summary>
    public static class ModuleGate
    {
        /// <summary>
        /// The licence product must equal this prefix, a dot and the module key, e.g.
        /// "zalvavia.module.Nelms".
        /// </summary>
        public const string Domain = "zalvavia.module";

        /// <summary>
        /// Builds the pipe-separated record a gate's first line is checked against field by field;
        /// the last field names the signing key id.
        /// </summary>
        public static string Canonical(string key, string version, string sha256Hex, string keyId)
            => "zalvavia.gate|v1|" + key + "|" + version + "|" + sha256Hex + "|" + keyId;

        public static bool Allowed(string key, string dllPath, out string why)
        {
            if (!SignatureOk(key, dllPath, out why)) return false;
            return LicenseOk(key, out why);
        }

        public static bool SignatureOk(string key, string dllPath, out string why)
        {
            why = null;
            string gate = dllPath + ".gate";
            if (!File.Exists(gate)) { why = "липсва .gate файл"; return false; }

            // Blank lines are dropped, so the record and signature are the first two non-blank
            // lines, and any further lines are ignored.
            var lines = File.ReadAllLines(gate).Where(l => l.Trim().Length > 0).ToArray();
            if (lines.Length < 2) { why = "повреден .gate файл"; return false; }

            string canon = lines[0].Trim();
            string sig = lines[1].Trim();
            var f = canon.Split('|');
            if (f.Length != 6 || f[0] != "zalvavia.gate" || f[1] != "v1") { why = "неподдържан формат на гейт а"; return false; }
            if (!string.Equals(f[2], key, StringComparison.Ordinal)) { why = "гейт ключ от друг модул"; return false; }
            // The version must equal Runtime.Version exactly, so each app version needs its own
            // gate.
            if (!string.Equals(f[3], Runtime.Version, StringComparison.Ordinal)) { why = "гейт за версия " + f[3] + ", очаква се " + Runtime.Version; return false; }

            string actual;
            using (var fs = File.OpenRead(dllPath))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The digest is lowercased here and compared case-insensitively below, so a gate
                // with hex in either case matches.
                actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            if (!string.Equals(f[4], actual, StringComparison.OrdinalIgnoreCase)) { why = "dll кодът е променен след разрешението"; return false; }

            // The signature is checked last, over the trimmed record text, with the key id taken
            // from its sixth field.
            if (!CryptoHelper.VerifySignature(canon, sig, f[5])) { why = "невалиден подпис на гейта"; return false; }
            return true;
        }

        public static bool LicenseOk(string key, out string why)
        {
            why = null;
            var lic = LicenseManager.Current != null ? LicenseManager.Current.License : null;
            // A missing licence, payload or product all yield null, which gets its own message
            // below.
            string appr = lic == null || lic.Payload == null ? null : lic.Payload.Product;
            if (!string.Equals(appr, Domain + "." + key, StringComparison.Ordinal))
            {
                why = appr == null ? "няма разрешение за тази версия" : "разрешено е за '" + appr + "'";
                return false;
            }
            return true;
        }

    }
}
