using System;
using System.Linq;

namespace Torvetia.Core.Services
{
    public enum CashSyncKind
    {
        /// <summary>Касата и книгата си отговарят (или денят е започнал и разликата ще се види при приключване).</summary>
        InStep,
        /// <summary>Друг апарат (сериен номер или фискална памет) от последно видения.</summary>
        DeviceChanged,
        /// <summary>Нов ден (без оборот в апарата) и в апарата има по-малко от книгата: парите се преброяват и пренасят.</summary>
        CarryOver,
        /// <summary>В апарата има повече от книгата.</summary>
        DeviceAbove,
    }

    /// <summary>Какво знаем за касата при проверка: книгата, апаратът и запомненият апарат.</summary>
    public sealed class CashSyncInput
    {
        public string KnownSerial { get; set; }
        public string KnownFiscalMemory { get; set; }
        public string Serial { get; set; }
        public string FiscalMemory { get; set; }
        public long BookCents { get; set; }
        /// <summary>Пари от ръчни бележки (кочан), които са в книгата, но още не са в апарата.</summary>
        public long KochanPendingCashCents { get; set; }
        public long DeviceCashCents { get; set; }
        public long[] DeviceDayTotalsCents { get; set; }
    }

    public sealed class CashSyncDecision
    {
        public CashSyncKind Kind { get; set; }
        public long BookCents { get; set; }
        public long KochanPendingCents { get; set; }
    }

    /// <summary>Резултатът от преброяването: разликите спрямо книгата и апарата и как се дели наличното.</summary>
    public sealed class CashClosing
    {
        /// <summary>Преброено минус книгата.</summary>
        public long BookDiffCents { get; set; }
        /// <summary>Преброено минус апарата.</summary>
        public long DeviceDiffCents { get; set; }
        /// <summary>Прибира се от касата.</summary>
        public long CollectCents { get; set; }
        /// <summary>Остава в касата за следващия ден.</summary>
        public long ReserveCents { get; set; }
    }

    /// <summary>Сверява касовата книга с парите във фискалния апарат и с преброеното.</summary>
    public static class CashSync
    {
        public static CashSyncDecision Decide(CashSyncInput input)
        {
            var d = new CashSyncDecision { BookCents = input.BookCents, KochanPendingCents = input.KochanPendingCashCents };
            // Парите от кочана са в книгата, но не и в апарата.
            long expected = input.BookCents - input.KochanPendingCashCents;
            if (Changed(input.KnownSerial, input.Serial) || Changed(input.KnownFiscalMemory, input.FiscalMemory)) d.Kind = CashSyncKind.DeviceChanged;
            else if (input.DeviceCashCents > expected) d.Kind = CashSyncKind.DeviceAbove;
            else if (input.DeviceCashCents < expected && (input.DeviceDayTotalsCents == null || input.DeviceDayTotalsCents.All(t => t == 0))) d.Kind = CashSyncKind.CarryOver;
            return d;
        }

        private static bool Changed(string known, string now)
            => !string.IsNullOrWhiteSpace(known) && !string.IsNullOrWhiteSpace(now)
               && !string.Equals(known.Trim(), now.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Преброеното срещу книгата и апарата; резервът (до преброеното) остава, останалото се прибира.</summary>
        public static CashClosing Close(long bookCents, long deviceCents, long countedCents, long reserveCents)
        {
            long reserve = Math.Max(0, Math.Min(reserveCents, countedCents));
            return new CashClosing
            {
                BookDiffCents = countedCents - bookCents,
                DeviceDiffCents = countedCents - deviceCents,
                ReserveCents = reserve,
                CollectCents = Math.Max(0, countedCents - reserve),
            };
        }
    }
}
