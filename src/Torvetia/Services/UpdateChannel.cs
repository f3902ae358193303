/*
 * Chooses the addresses to check for updates and decides whether an offered update may be
 * installed. EnsureDefaults writes default values into the settings section that ManifestUrls
 * reads, and replaces a stored primary address that begins with an outdated prefix. ManifestUrls
 * builds a list of up to two manifest addresses, rewritten for the art edition when its marker
 * file exists. Check tries them in order, remembers the newest publication stamp seen and turns an
 * update off when the licence's support end does not cover it.
 */
using System.Collections.Generic;
using System.IO;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;

namespace Torvetia.Services
{
    /// <summary>
    /// Решава къде да търси обновления.
    /// </summary>
    public static class UpdateChannel
    {
        public const string DefaultManifestUrl = "https://dl.retail-soft.example/torvetia/update.json";

        /// <summary>Двойникът под старото име.</summary>
        public const string FallbackManifestUrl = "https://lic.old-host.example/dl/torvetia/update.json";

        public const string DefaultLicenseServerUrl = "https://lic.retail-soft.example";

        /// <summary>Крайна опора при отказ на основния сървър.</summary>
        public const string FallbackLicenseServerUrl = "https://lic.old-host.example";

        /// <summary>
        /// Попълва липсващите адреси и заменя остарелите.</summary>
        public static void EnsureDefaults(ISettingsRepository settings)
        {
            // A missing primary address gets the default; an existing one is replaced only when it
            // starts with one of the Pointers prefixes, compared case-insensitively, and the loop
            // stops at the first match.
            string prev = settings.Get(StringTable.CachedString17(), StringTable.CachedString18(), null);
            if (prev == null) settings.Set(StringTable.CachedString17(), StringTable.CachedString18(), StringTable.StringAt1245());
            else
            {
                foreach (var c in Pointers)
                    if (prev.StartsWith(c, System.StringComparison.OrdinalIgnoreCase))
                    { settings.Set(StringTable.CachedString17(), StringTable.CachedString18(), StringTable.StringAt1245()); break; }
            }
            // Each of these three keys is written only when absent, so values already stored are
            // never overwritten.
            if (settings.Get(StringTable.CachedString17(), StringTable.StringAt1246(), null) == null) settings.Set(StringTable.CachedString17(), StringTable.StringAt1246(), StringTable.StringAt1247());
            if (settings.Get(StringTable.CachedString17(), StringTable.StringAt975(), null) == null) settings.Set(StringTable.CachedString17(), StringTable.StringAt975(), StringTable.StringAt1248());
            if (settings.Get(StringTable.CachedString17(), StringTable.StringAt976(), null) == null) settings.Set(StringTable.CachedString17(), StringTable.StringAt976(), StringTable.StringAt1249());
        }

        public static bool IsDevBuild
        {
            get
            {
                string d = AppPaths.AppDir ?? StringTable.CachedString19();
                // True when the application folder contains either of two markers, ignoring case;
                // a null folder is treated as the CachedString19 value before searching.
                return d.IndexOf(StringTable.StringAt1250(), System.StringComparison.OrdinalIgnoreCase) >= 0 || !(d.IndexOf(StringTable.StringAt1251(), System.StringComparison.OrdinalIgnoreCase) < 0);
            }
        }

        public static bool IsArtEdition
        {
            get
            {
                // The edition is decided only by whether a marker file exists in the application
                // folder; any exception counts as false.
                try { return File.Exists(Path.Combine(AppPaths.AppDir ?? StringTable.CachedString19(), StringTable.StringAt1252())); }
                catch (System.Exception) { return false; }
            }
        }

        /// <summary>Името на продукта, което манифестът трябва да носи.</summary>
        public static string ExpectedProduct { get { return IsArtEdition ? StringTable.StringAt1253() : StringTable.StringAt1045(); } }

        /// <summary>
        /// Outside the art edition, and for null or blank input, the address is returned unchanged.
        /// </summary>
        private static string RetargetArt(string url)
        {
            if (!IsArtEdition || string.IsNullOrWhiteSpace(url)) return url;

            int i = url.LastIndexOf(StringTable.StringAt1254(), System.StringComparison.OrdinalIgnoreCase);
            // Only the last occurrence of the segment is replaced: for an address "A" + segment +
            // "B", the result is "A" + replacement + "B"; with no occurrence the address comes
            // back unchanged.
            return i < 0 ? url : url.Substring(0, i) + StringTable.StringAt1255() + url.Substring(i + StringTable.StringAt1254().Length);
        }

        /// <summary>
        /// The primary address comes first; the secondary is added only when it is not blank and
        /// differs from the primary ignoring case.
        /// </summary>
        public static IList<string> ManifestUrls(ISettingsRepository settings)
        {
            var list = new List<string>();
            string a = RetargetArt(settings.Get(StringTable.CachedString17(), StringTable.CachedString18(), StringTable.CachedString19()));
            string b = RetargetArt(settings.Get(StringTable.CachedString17(), StringTable.StringAt1246(), StringTable.CachedString19()));
            if (!string.IsNullOrWhiteSpace(a)) list.Add(a.Trim());
            // The case-insensitive comparison uses the untrimmed values, and both addresses are
            // trimmed only when added.
            if (!string.IsNullOrWhiteSpace(b) && !string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase)) list.Add(b.Trim());
            return list;
        }

        /// <summary>Проверява обновления с автоматично превключване.</summary>
        public static UpdateCheckResult Check(ISettingsRepository settings)
        {
            // Null means no publication stamp has been stored yet.
            string lastPub = settings.Get(StringTable.CachedString74(), StringTable.StringAt1256(), null);
            UpdateCheckResult result = null;

            // With an empty list the loop does not run, result stays null and the generic error on
            // the last line is returned.
            foreach (var url in ManifestUrls(settings))
            {
                var r = UpdateService.Check(url, lastPub, 8000, ExpectedProduct);
                result = r;
                // A failed address is kept in result so that, if every address fails, the error
                // from the last one is returned.
                if (!string.IsNullOrEmpty(r.Error)) continue;   // следващия по ред

                // The stored stamp only moves forward: it is replaced when the new value is
                // greater by ordinal string comparison.
                if (r.Manifest != null && !string.IsNullOrEmpty(r.Manifest.Published))
                    if (lastPub == null || string.CompareOrdinal(r.Manifest.Published, lastPub) > 0)
                        settings.Set(StringTable.CachedString74(), StringTable.StringAt1256(), r.Manifest.Published);

                var st = LicenseGate.Status;
                var sup = st == null ? null : st.SupportedUntil;
                // An update whose publication is not covered by the support end date is switched
                // off, including a mandatory one, and flagged NotCovered with a message built from
                // the version and that date.
                if (r.HasUpdate && r.Manifest != null && !UpdateService.CoveredBySupport(r.Manifest.Published, sup))
                {
                    r.HasUpdate = false;
                    r.Mandatory = false;
                    r.NotCovered = true;
                    // When the support date is null, the null-conditional call yields null, which
                    // the concatenation treats as an empty string.
                    r.NotCoveredText = StringTable.StringAt1257() + r.Version + StringTable.StringAt1258() + sup?.ToString(StringTable.CachedString11()) + StringTable.StringAt1259();
                }
                // The first address that answers without an error ends the search, whether or not
                // it offered an update.
                return r;
            }
            return result ?? new UpdateCheckResult { Error = StringTable.StringAt1260() };
        }

        /// <summary>Префикси на остарели адреси.</summary>
        private static readonly string[] Pointers = { StringTable.StringAt1261() };
    }
}
