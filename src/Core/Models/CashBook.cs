using System;

namespace Torvetia.Core.Models
{
    /// <summary>Ред от касовата книга: парите в касата се движат само с такива редове.</summary>
    public class CashBookEntry
    {
        public DateTime Utc { get; set; }
        public int DeviceId { get; set; }
        public int OperatorUserId { get; set; }
        /// <summary>CashBookKind.</summary>
        public int Kind { get; set; }
        public long AmountCents { get; set; }
        public long? SaleId { get; set; }
        public long? FiscalOpId { get; set; }
        public string Note { get; set; }
    }

    /// <summary>Видът на реда в касовата книга. Продажба 0, сторно 1, внасяне 2 и изнасяне 3 се пишат с числата си.</summary>
    public enum CashBookKind
    {
        Adjustment = 4,
        CarryOver = 5,
        DeviceOnly = 6,
        ZCollect = 7,
    }

    /// <summary>Ред от касовата книга за показване.</summary>
    public class CashBookRow
    {
        public long Id { get; set; }
        public string TimeText { get; set; }
        public int Kind { get; set; }
        public string KindText => Kind >= 0 && Kind < KindTexts.Length ? KindTexts[Kind] : Kind.ToString();
        public long AmountCents { get; set; }
        public string Note { get; set; }

        private static readonly string[] KindTexts =
            { "Продажба", "Сторно", "Внасяне", "Изнасяне", "Корекция", "Пренос", "Само в касата", "Прибрани при Z" };
    }
}
