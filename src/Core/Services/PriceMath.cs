using System;

namespace Torvetia.Core.Services
{
    /// <summary>ДДС и надценка. Центовете се закръглят половинката нагоре по модул.</summary>
    public static class PriceMath
    {
        /// <summary>Без ДДС от сума с ДДС: 1,20 € при 20 % → 1,00 €.</summary>
        public static long NetCents(long grossCents, decimal vatRatePercent)
            => (long)Math.Round(grossCents * 100m / (100m + vatRatePercent), MidpointRounding.AwayFromZero);

        /// <summary>С ДДС от сума без ДДС: 1,00 € при 20 % → 1,20 €.</summary>
        public static long GrossCents(long netCents, decimal vatRatePercent)
            => (long)Math.Round(netCents * (100m + vatRatePercent) / 100m, MidpointRounding.AwayFromZero);

        /// <summary>Надценка в % върху себестоимостта (с ДДС), до два знака; без себестоимост — null.</summary>
        public static decimal? Markup(long costGrossCents, long priceMicro)
        {
            if (costGrossCents <= 0) return null;
            decimal price = priceMicro / (decimal)Micro.PerCent;
            return Math.Round((price - costGrossCents) * 100m / costGrossCents, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Цената (micro) за дадена надценка върху себестоимостта, закръглена до цент.</summary>
        public static long PriceMicroForMarkup(long costGrossCents, decimal markupPercent)
            => Micro.FromCents((long)Math.Round(costGrossCents * (100m + markupPercent) / 100m, MidpointRounding.AwayFromZero));
    }
}
