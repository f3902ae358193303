/*
 * Turns a typed license number into a canonical form, checks it and prints it in groups. Normalize
 * upper-cases and keeps only ASCII letters and digits, IsWellFormed expects that normalized text,
 * and Format only inserts dashes without validating, so callers run them in that order.
 */
using System.Linq;
using System.Text;

namespace Torvetia.Core.Services.Licensing
{
    /// <summary>Номерът на лиценза: 12 латински букви и цифри, пише се на групи по четири.</summary>
    public static class LicenseNumber
    {
        public const int Length = 12;

        /// <summary>Само буквите и цифрите, с главни букви (интервалите и тиретата отпадат).</summary>
        public static string Normalize(string text)
        {
            var sb = new StringBuilder();
            // Upper-casing runs before the filter, so lowercase Latin letters are kept; Cyrillic
            // letters stay outside A–Z and are dropped, as are spaces and dashes.
            foreach (char ch in (text ?? "").ToUpperInvariant())
                if (ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9') sb.Append(ch);
            return sb.ToString();
        }

        public static bool IsWellFormed(string normalized, out string error)
        {
            error = null;
            // A null argument is reported the same as a wrong length.
            if (normalized == null || normalized.Length != Length)
                error = "Номерът е от " + Length + " знака.";
            else if (!normalized.All(ch => ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9'))
                error = "Номерът е само от латински букви и цифри.";
            return error == null;
        }

        /// <summary>"ABCD-EFGH-JKLM".</summary>
        public static string Format(string normalized)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < normalized.Length; i++)
            {
                // A dash goes before every fourth character after the first: "ABCDEFGHJKLM"
                // becomes "ABCD-EFGH-JKLM", and a 6-character text becomes "ABCD-EF".
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(normalized[i]);
            }
            return sb.ToString();
        }
    }
}
