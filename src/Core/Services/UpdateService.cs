using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;

namespace Torvetia.Core.Services
{
    /// <summary>Манифестът на обновленията (JSON на сървъра за обновления).</summary>
    [DataContract]
    public sealed class UpdateManifest
    {
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "version")] public string Version { get; set; }
        /// <summary>Кога е публикувано (yyyy-MM-dd или ISO 8601): сравнява се като текст.</summary>
        [DataMember(Name = "published")] public string Published { get; set; }
        [DataMember(Name = "notes")] public string Notes { get; set; }
        /// <summary>Пакетът (zip); относителен адрес е спрямо манифеста.</summary>
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "mandatory")] public bool Mandatory { get; set; }
    }

    public sealed class UpdateCheckResult
    {
        public string Error { get; set; }
        public bool HasUpdate { get; set; }
        public bool Mandatory { get; set; }
        /// <summary>Има по-нова версия, но е публикувана след края на поддръжката.</summary>
        public bool NotCovered { get; set; }
        public string NotCoveredText { get; set; }
        public UpdateManifest Manifest { get; set; }
        public string Version { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>Проверка и сваляне на обновления от адреса на манифеста.</summary>
    public static class UpdateService
    {
        /// <summary>Версията на тази програма (Core носи версията на продукта).</summary>
        public static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version;

        /// <summary>
        /// Чете манифеста от url. Манифест за друг продукт или по-стар от последно видения
        /// (lastPublished) е грешка: следващият сървър се пита.
        /// </summary>
        public static UpdateCheckResult Check(string url, string lastPublished, int timeoutMs, string expectedProduct)
        {
            var r = new UpdateCheckResult();
            UpdateManifest m;
            try { m = Json.Read<UpdateManifest>(System.Text.Encoding.UTF8.GetString(Get(url, timeoutMs))); }
            catch (Exception ex) { r.Error = "Няма връзка със сървъра за обновления: " + ex.Message; return r; }
            System.Version v;
            if (m == null || !System.Version.TryParse(m.Version ?? "", out v)) { r.Error = "Манифестът на обновленията е повреден."; return r; }
            if (!string.IsNullOrEmpty(expectedProduct) && !string.Equals(m.Product, expectedProduct, StringComparison.OrdinalIgnoreCase))
            { r.Error = "Манифестът е за друг продукт (" + m.Product + ")."; return r; }
            if (!string.IsNullOrEmpty(lastPublished) && string.CompareOrdinal(m.Published ?? "", lastPublished) < 0)
            { r.Error = "Сървърът върна по-стар манифест от вече видения."; return r; }
            if (!string.IsNullOrEmpty(m.Url)) m.Url = new Uri(new Uri(url), m.Url).AbsoluteUri;
            r.Manifest = m;
            r.Version = m.Version;
            r.Notes = m.Notes;
            r.HasUpdate = v > CurrentVersion;
            r.Mandatory = r.HasUpdate && m.Mandatory;
            return r;
        }

        /// <summary>Обновлението е публикувано до края на поддръжката; без известен край — покрито.</summary>
        public static bool CoveredBySupport(string published, DateTime? supportedUntil)
        {
            if (!supportedUntil.HasValue) return true;
            DateTime? pub = Licensing.LicenseState.ParseTime(published);
            return pub.HasValue && pub.Value.Date <= supportedUntil.Value.Date;
        }

        /// <summary>Сваля пакета в path и проверява SHA-256 от манифеста; връща path.</summary>
        public static string Download(UpdateManifest manifest, string path, int timeoutMs)
        {
            if (string.IsNullOrEmpty(manifest.Url) || string.IsNullOrEmpty(manifest.Sha256))
                throw new InvalidOperationException("Манифестът няма пакет или контролна сума.");
            File.WriteAllBytes(path, Get(manifest.Url, timeoutMs));
            string actual;
            using (var fs = File.OpenRead(path)) actual = CryptoHelper.Sha256Hex(fs);
            if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("Сваленият пакет е повреден (контролната сума не съвпада).");
            }
            return path;
        }

        private static byte[] Get(string url, int timeoutMs)
        {
            var req = WebRequest.Create(url);
            req.Timeout = timeoutMs;
            using (var resp = req.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
