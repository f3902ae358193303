using System;

namespace Torvetia.Core.Services
{
    /// <summary>Цените се пазят в милионни части от основната единица (1 € = 1 000 000), сумите — в центове.</summary>
    public static class Micro
    {
        internal const long PerCent = 10000;
        internal const long PerUnit = 1000000;

        public static long FromCents(long cents) => cents * PerCent;

        public static long ToCents(long micro) => (long)Math.Round(micro / (decimal)PerCent, MidpointRounding.AwayFromZero);

        public static long FromEuro(decimal amount) => (long)Math.Round(amount * PerUnit, MidpointRounding.AwayFromZero);

        /// <summary>Сумата на ред: количество × единична цена, закръглена до цент (половинката — нагоре по модул),
        /// както я смята фискалното устройство.</summary>
        public static long LineCents(decimal qty, long unitPriceMicro)
            => (long)Math.Round(qty * unitPriceMicro / PerCent, MidpointRounding.AwayFromZero);

        /// <summary>Сумата се пази без загуба: до 6 знака след запетаята и в обхвата на long.</summary>
        public static bool IsRepresentable(decimal amount)
        {
            if (Math.Abs(amount) >= 9000000000000m) return false;
            decimal m = amount * PerUnit;
            return m == decimal.Truncate(m);
        }
    }
}
