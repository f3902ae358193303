using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Data;

namespace Torvetia.Services
{
    /// <summary>
    /// Сървърът за зареждане на каталога: адресът и ключът (API key) са в настройките. От него се
    /// свалят артикулите (CSV за ItemImportWindow) и доставките (за StockImport).
    /// </summary>
    public static class LoaderSource
    {
        public const string Scope = "Loader";
        private const string UrlKey = "Url";
        private const string ApiKey = "ApiKey";
        private const int TimeoutMs = 60000;

        /// <summary>Описанието на каталога на сървъра.</summary>
        [DataContract]
        public sealed class Manifest
        {
            [DataMember(Name = "client")] public string Client { get; set; }
            /// <summary>Кога е направен (ISO 8601).</summary>
            [DataMember(Name = "generated")] public string Generated { get; set; }
            [DataMember(Name = "items")] public int Items { get; set; }
        }

        public static string GetUrl(ISettingsRepository cfg) => cfg.Get(Scope, UrlKey, "");

        public static bool HasKey(ISettingsRepository cfg) => !string.IsNullOrEmpty(cfg.Get(Scope, ApiKey, null));

        public static bool Configured(ISettingsRepository cfg) => !string.IsNullOrWhiteSpace(GetUrl(cfg)) && HasKey(cfg);

        /// <summary>Празен ключ оставя записания.</summary>
        public static void Save(ISettingsRepository cfg, string url, string key)
        {
            cfg.Set(Scope, UrlKey, (url ?? "").Trim());
            if (!string.IsNullOrWhiteSpace(key)) cfg.Set(Scope, ApiKey, key.Trim());
        }

        /// <summary>Сваля каталога; връща пътя на CSV файла, а описанието му — в manifest.</summary>
        public static string Download(ISettingsRepository cfg, out Manifest manifest)
        {
            using (var ms = new MemoryStream(Get(cfg, "manifest")))
                manifest = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(ms);
            return Save(Get(cfg, "items.csv"), "loader-items.csv");
        }

        /// <summary>Изпраща активните артикули с цените им (JSON) на сървъра.</summary>
        public static void SendItems(Db db, ISettingsRepository cfg)
        {
            List<Item> items = new ItemRepository(db).GetTileItems();
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<Item>)).WriteObject(ms, items);
                Get(cfg, "items", ms.ToArray());
            }
        }

        /// <summary>Сваля доставките; връща пътя на файла.</summary>
        public static string DownloadStock(ISettingsRepository cfg) => Save(Get(cfg, "stock.csv"), "loader-stock.csv");

        private static string Save(byte[] data, string name)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>GET, или POST на body, когато го има.</summary>
        private static byte[] Get(ISettingsRepository cfg, string what, byte[] body = null)
        {
            if (!Configured(cfg)) throw new InvalidOperationException("Няма адрес или ключ на сървъра за каталога.");
            var req = WebRequest.Create(GetUrl(cfg).Trim().TrimEnd('/') + "/" + what);
            req.Timeout = TimeoutMs;
            req.Headers["X-Api-Key"] = cfg.Get(Scope, ApiKey, "");
            if (body != null)
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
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
