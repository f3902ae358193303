using System;

namespace Torvetia.Core.Services.Licensing
{
    /// <summary>Степента на лиценза, от най-добрата към най-лошата.</summary>
    public enum LicenseLevel
    {
        Ok,
        /// <summary>Остават малко дни.</summary>
        WarnDays,
        /// <summary>Изтекъл: Free режим — каталогът и правилата са замразени.</summary>
        ReadOnly,
        /// <summary>Няма използваем лиценз.</summary>
        Invalid
    }

    /// <summary>Състоянието на лиценза, както го показват прозорците.</summary>
    public sealed class LicenseStatus
    {
        public LicenseLevel Level { get; set; } = LicenseLevel.Invalid;
        public bool HasUsableLicense { get; set; }
        public bool IsFrozen { get; set; }
        public bool ExtendedReports { get; set; }
        /// <summary>Съобщението се показва и при стартиране.</summary>
        public bool ShowStartupMessage { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
        public string PlanTitle { get; set; }
        public DateTime? PaidUntil { get; set; }
        /// <summary>Валидността с удълженията; null = без край.</summary>
        public DateTime? ValidUntil { get; set; }
        public int DaysLeft { get; set; }
        public DateTime? SupportedUntil { get; set; }
        public DateTime? LastContactUtc { get; set; }
        /// <summary>Колко от частите на отпечатъка в лиценза съвпадат с този компютър.</summary>
        public int MatchCount { get; set; }
    }

    /// <summary>
    /// Лицензът, както го вижда останалият код: LicenseManager го публикува тук при зареждане и
    /// при всяка промяна. Governs: на тази инсталация има файл с лиценз и тя се управлява от него;
    /// без него програмата работи като демо.
    /// </summary>
    public static class LicenseGate
    {
        public static bool Governs { get; set; }

        public static LicenseStatus Status { get; set; }

        /// <summary>Free режим: един ценови ред, без външни бележки, замразен каталог.</summary>
        public static bool IsFrozen => Governs && Status != null && Status.IsFrozen;

        /// <summary>Удължените справки идват само с лиценз, който ги включва.</summary>
        public static bool CanRunExtendedReports => Governs && Status != null && Status.HasUsableLicense && !Status.IsFrozen && Status.ExtendedReports;

        /// <summary>Причината нова продажба да не започне, или null.</summary>
        public static string BlockNewSale()
        {
            if (!Governs) return null;
            if (Status == null || !Status.HasUsableLicense)
                return Status?.Message ?? "Няма валиден лиценз.";
            return null;
        }
    }
}
