using System;
using System.Globalization;

namespace Torvetia.Core.Services
{
    public sealed class BuildLifeStatus
    {
        public bool Expired { get; set; }
        public bool Warn { get; set; }
        public DateTime ExpiryUtc { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Всяка версия работи определен срок от деня, в който е направена; после се обновява.</summary>
    public static class BuildLife
    {
        public const int LifeDays = 365;
        public const int WarnDays = 30;

        /// <summary>
        /// lastSeenFloor (последно видяното време) е долна граница на сега: часовник, върнат назад,
        /// не удължава срока. installId се показва в съобщението за поддръжката.
        /// </summary>
        public static BuildLifeStatus Evaluate(DateTime buildUtc, DateTime nowUtc, DateTime? lastSeenFloor, string installId)
        {
            var s = new BuildLifeStatus { ExpiryUtc = buildUtc.AddDays(LifeDays) };
            DateTime at = lastSeenFloor.HasValue && lastSeenFloor.Value > nowUtc ? lastSeenFloor.Value : nowUtc;
            string until = s.ExpiryUtc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            string install = string.IsNullOrEmpty(installId) ? "" : " (инсталация " + installId + ")";
            if (at >= s.ExpiryUtc)
            {
                s.Expired = true;
                s.Message = "Тази версия на програмата работи до " + until + ". Инсталирайте новата версия" + install + ".";
            }
            else if (at >= s.ExpiryUtc.AddDays(-WarnDays))
            {
                s.Warn = true;
                int days = (int)Math.Ceiling((s.ExpiryUtc - at).TotalDays);
                s.Message = "Тази версия на програмата работи до " + until + " (още " + days + (days == 1 ? " ден" : " дни") + "). Обновете програмата" + install + ".";
            }
            return s;
        }
    }
}
