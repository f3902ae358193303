using System.Runtime.Serialization;

namespace Torvetia.Core.Services.Licensing
{
    /// <summary>Началната база, която сървърът за лицензи предлага за този лиценз.</summary>
    [DataContract]
    public sealed class InitialDbInfo
    {
        /// <summary>Сървърът отговори (с подпис или с отказ).</summary>
        public bool Reached { get; set; }
        public string Error { get; set; }

        [DataMember(Name = "available")] public bool Available { get; set; }
        [DataMember(Name = "canDownload")] public bool CanDownload { get; set; }
        [DataMember(Name = "fileName")] public string FileName { get; set; }
        [DataMember(Name = "note")] public string Note { get; set; }
        [DataMember(Name = "size")] public long SizeBytes { get; set; }
        /// <summary>Откъде се сваля (zip с базата) и SHA-256 на файла.</summary>
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    /// <summary>Нова парола за потребител, изпратена от сървъра (хеш и сол в base64).</summary>
    [DataContract]
    public sealed class LoginResetCommand
    {
        [DataMember(Name = "userName")] public string UserName { get; set; }
        [DataMember(Name = "hash")] public string HashB64 { get; set; }
        [DataMember(Name = "salt")] public string SaltB64 { get; set; }
    }

    /// <summary>Подписаният отговор на сървъра за лицензи.</summary>
    [DataContract]
    public sealed class LicenseAnswer
    {
        /// <summary>За коя инсталация е отговорът: чужд отговор не се приема.</summary>
        [DataMember(Name = "install")] public string InstallId { get; set; }
        [DataMember(Name = "serverUtc")] public string ServerUtc { get; set; }
        /// <summary>Текстът на лиценз за този компютър, ако има.</summary>
        [DataMember(Name = "license")] public string License { get; set; }
        [DataMember(Name = "loginReset")] public LoginResetCommand LoginReset { get; set; }
        [DataMember(Name = "initialDb")] public InitialDbInfo InitialDb { get; set; }
    }
}
