using System.Globalization;

namespace Torvetia.Core.Services
{
    /// <summary>Текстът на суми, цени и количества: десетична запетая, без разделител на хилядите,
    /// така че всеки изписан текст се чете обратно от Calc.TryParse.</summary>
    public static class Fmt
    {
        public const string CurrencySymbol = "€";

        /// <summary>Знаци след запетаята на цените (2..6); задава се от настройките при старт.</summary>
        public static int PriceDecimals { get; set; } = 2;

        /// <summary>Най-много знаци след запетаята на количествата (0..3).</summary>
        public static int QtyDecimals { get; set; } = 3;

        private static readonly NumberFormatInfo Nf = new NumberFormatInfo { NumberDecimalSeparator = ",", NegativeSign = "-" };

        public static string MoneyPlain(long cents) => (cents / 100m).ToString("0.00", Nf);

        public static string Money(long cents) => MoneyPlain(cents) + " " + CurrencySymbol;

        /// <summary>Положителната сума получава изричен „+“.</summary>
        public static string MoneySigned(long cents) => (cents > 0 ? "+" : "") + Money(cents);

        /// <summary>Поне два знака след запетаята, до PriceDecimals, ако цената ги има.</summary>
        public static string PricePlain(long micro)
            => (micro / 1000000m).ToString("0.00" + new string('#', System.Math.Max(0, PriceDecimals - 2)), Nf);

        public static string Price(long micro) => PricePlain(micro) + " " + CurrencySymbol;

        /// <summary>Цената в поле за редакция — с всички знаци, които е запазила.</summary>
        public static string PriceEdit(long micro) => (micro / 1000000m).ToString("0.00####", Nf);

        public static string Qty(decimal qty)
            => qty.ToString(QtyDecimals > 0 ? "0." + new string('#', QtyDecimals) : "0", Nf);
    }
}
