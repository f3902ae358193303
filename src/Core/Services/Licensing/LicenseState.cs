using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Torvetia.Core.Services.Licensing
{
    /// <summary>Какво програмата помни за лиценза между стартиранията (файл до лиценза).</summary>
    [DataContract]
    public sealed class LicenseState
    {
        /// <summary>Най-късният час, видян на този компютър: часовникът не може да се върне зад него.</summary>
        [DataMember(Name = "lastSeen")] public DateTime? LastSeen { get; set; }
        /// <summary>Последният потвърден (подписан) отговор на сървъра за лицензи.</summary>
        [DataMember(Name = "lastContact")] public DateTime? LastContactUtc { get; set; }
        [DataMember(Name = "lastRenew")] public DateTime? LastRenew { get; set; }
        [DataMember(Name = "lastRenewOk")] public bool LastRenewOk { get; set; }
        [DataMember(Name = "lastRenewMessage")] public string LastRenewMessage { get; set; }
        /// <summary>Валидността, удължена с ваучер.</summary>
        [DataMember(Name = "extendedUntil")] public DateTime? ExtendedUntil { get; set; }

        /// <summary>Файлът с лиценза е подписан, но е издаден за друг компютър.</summary>
        public bool NotActivatedHere { get; set; }

        private static DataContractJsonSerializer Serializer() => new DataContractJsonSerializer(typeof(LicenseState),
            new DataContractJsonSerializerSettings { DateTimeFormat = new DateTimeFormat("o", CultureInfo.InvariantCulture) });

        /// <summary>Липсващ или повреден файл дава празно състояние.</summary>
        public static LicenseState Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    using (var fs = File.OpenRead(path))
                        return (LicenseState)Serializer().ReadObject(fs) ?? new LicenseState();
            }
            catch (Exception) { }
            return new LicenseState();
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var ms = new MemoryStream())
            {
                Serializer().WriteObject(ms, this);
                File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        /// <summary>Час като текст (ISO 8601; без зона = UTC) → UTC; празно или неразчетено → null.</summary>
        public static DateTime? ParseTime(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTime?)null;
        }
    }
}
