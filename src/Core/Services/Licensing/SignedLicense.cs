using System;
using System.Runtime.Serialization;

namespace Torvetia.Core.Services.Licensing
{
    /// <summary>
    /// Подписан текст от производителя (файлът с лиценза и положителните отговори на сървъра за
    /// лицензи): ред 1 — съдържанието (JSON на един ред), ред 2 — подписът (base64), ред 3 — номерът на ключа.
    /// </summary>
    public static class SignedText
    {
        /// <summary>Съдържанието, ако подписът е верен; иначе null.</summary>
        public static string Open(string text)
        {
            var lines = (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 3) return null;
            string payload = lines[0].Trim();
            return CryptoHelper.VerifySignature(payload, lines[1].Trim(), lines[2].Trim()) ? payload : null;
        }

        /// <summary>Подписаното съдържание като T; грешката (повреден текст, невалиден подпис) — в error.</summary>
        public static T Read<T>(string text, out string error) where T : class
        {
            error = null;
            string payload = Open(text);
            if (payload == null) { error = "Невалиден подпис."; return null; }
            try { return Json.Read<T>(payload); }
            catch (Exception) { error = "Повредено съдържание."; return null; }
        }
    }

    /// <summary>Съдържанието на лиценза.</summary>
    [DataContract]
    public sealed class LicensePayload
    {
        /// <summary>Продуктът: програмата или модул ("zalvavia.module.&lt;ключ&gt;").</summary>
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "licenseNo")] public string LicenseNo { get; set; }
        [DataMember(Name = "clientName")] public string ClientName { get; set; }
        [DataMember(Name = "clientEik")] public string ClientEik { get; set; }
        [DataMember(Name = "plan")] public string Plan { get; set; }
        /// <summary>Удължените справки са включени.</summary>
        [DataMember(Name = "extended")] public bool Extended { get; set; }
        /// <summary>Дати (yyyy-MM-dd); без ValidUntil лицензът не се приема.</summary>
        [DataMember(Name = "validUntil")] public string ValidUntil { get; set; }
        [DataMember(Name = "paidUntil")] public string PaidUntil { get; set; }
        [DataMember(Name = "supportedUntil")] public string SupportedUntil { get; set; }
        /// <summary>Отпечатъкът на компютъра, за който е издаден (MachineCode: дъно-машина-инсталация).</summary>
        [DataMember(Name = "machine")] public string MachineCode { get; set; }

        public DateTime? ValidUntilDate => LicenseState.ParseTime(ValidUntil);
        public DateTime? PaidUntilDate => LicenseState.ParseTime(PaidUntil);
        public DateTime? SupportedUntilDate => LicenseState.ParseTime(SupportedUntil);
    }

    /// <summary>Лиценз с проверен подпис.</summary>
    public sealed class SignedLicense
    {
        public LicensePayload Payload { get; }
        /// <summary>Текстът на файла, както е подписан.</summary>
        public string Text { get; }

        private SignedLicense(LicensePayload payload, string text)
        {
            Payload = payload;
            Text = text;
        }

        /// <summary>Лицензът от текста или null с причината в error.</summary>
        public static SignedLicense Read(string text, out string error)
        {
            var payload = SignedText.Read<LicensePayload>(text, out error);
            if (payload == null) return null;
            if (string.IsNullOrEmpty(payload.LicenseNo) || !payload.ValidUntilDate.HasValue) { error = "Лицензът няма номер или срок."; return null; }
            return new SignedLicense(payload, text);
        }
    }
}
