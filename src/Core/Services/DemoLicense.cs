using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Dapper;
using Torvetia.Core.Services.Licensing;
using Torvetia.Data;

namespace Torvetia.Core.Services
{
    public enum DemoState { Ok, Warning, Blocked }

    public sealed class DemoStatus
    {
        public DemoState State { get; set; }
        public string Message { get; set; }
        /// <summary>Спирането може да се вдигне с връзка със сървъра за лицензи (или с лиценз).</summary>
        public bool NeedsContact { get; set; }
        /// <summary>До кога демото трябва да се свърже със сървъра (местно време).</summary>
        public DateTime? ContactDeadlineLocal { get; set; }
    }

    /// <summary>
    /// Демо режимът: всяка версия работи като демо, докато лиценз не я управлява
    /// (LicenseGate.Governs). Срокът идва от DemoAnchor; тук е само правилото.
    /// </summary>
    public static class DemoLicense
    {
        public const bool IsDemo = true;

        /// <summary>Толкова дни преди края се показва предупреждение.</summary>
        public const int WarnDays = 7;

        /// <summary>Часовник, върнат с повече от толкова зад последно видяното, спира демото.</summary>
        public const int ClockSlackMinutes = 10;

        /// <summary>Денят, в който е направена тази версия (записан от компилацията).</summary>
        public static DateTime BuildUtc
        {
            get
            {
                var meta = typeof(DemoLicense).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildUtc");
                return LicenseState.ParseTime(meta?.Value) ?? DateTime.MinValue;
            }
        }

        public static string NowIso(DateTime utc) => utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// Състоянието на демото към nowUtc. Последно видяното време (lastSeenIso) е долна граница:
        /// часовник, върнат назад, не връща дни, а спира демото до връзка със сървъра.
        /// </summary>
        public static DemoStatus Evaluate(DateTime nowUtc, string lastSeenIso, DateTime expiryUtc)
        {
            DateTime? lastSeen = LicenseState.ParseTime(lastSeenIso);
            string until = expiryUtc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            if (lastSeen.HasValue && lastSeen.Value > nowUtc.AddMinutes(ClockSlackMinutes))
                return new DemoStatus
                {
                    State = DemoState.Blocked, NeedsContact = true,
                    Message = "Часовникът на компютъра е зад последното използване на програмата ("
                        + lastSeen.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + "). Поправете часа или се свържете със сървъра за лицензи."
                };
            DateTime at = lastSeen.HasValue && lastSeen.Value > nowUtc ? lastSeen.Value : nowUtc;
            if (at >= expiryUtc)
                return new DemoStatus { State = DemoState.Blocked, NeedsContact = true, Message = "Демо периодът изтече на " + until + ". За да продължите, е нужен лиценз." };
            int daysLeft = (int)Math.Ceiling((expiryUtc - at).TotalDays);
            if (daysLeft <= WarnDays)
                return new DemoStatus { State = DemoState.Warning, Message = "Демо периодът изтича след " + daysLeft + (daysLeft == 1 ? " ден" : " дни") + ", на " + until + "." };
            return new DemoStatus { State = DemoState.Ok, Message = "Демо версия до " + until + "." };
        }
    }

    /// <summary>Следи от работа преди началото на демото, към което DemoAnchor.Adopt може да го върне.</summary>
    public static class DemoEvidence
    {
        /// <summary>Началото на най-ранната продажба в базата (UTC) или null.</summary>
        public static DateTime? EarliestUtc(Db db)
        {
            using (IDbConnection c = db.Open())
                return LicenseState.ParseTime(c.ExecuteScalar<string>("SELECT MIN(opened_utc) FROM sales"));
        }
    }
}
