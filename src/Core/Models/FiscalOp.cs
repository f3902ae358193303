using System;

namespace Torvetia.Core.Models
{
    /// <summary>Опит за фискален документ: записва се преди устройството да бъде попитано и се затваря с изхода.</summary>
    public class FiscalOp
    {
        public long Id { get; set; }
        public DateTime Utc { get; set; }
        /// <summary>FiscalOpKind.</summary>
        public int Kind { get; set; }
        public long? SaleId { get; set; }
        /// <summary>FiscalOpStatus.</summary>
        public int Status { get; set; }
        public long? ReceiptNo { get; set; }
        public string DeviceSerial { get; set; }
        public string ErrorInfo { get; set; }
        public string DetailJson { get; set; }
    }

    /// <summary>Видът на фискалната операция (касова бележка 0, сторно 8).</summary>
    public static class FiscalOpKind
    {
        public const int Sale = 0;
    }

    /// <summary>Изходът на фискалната операция.</summary>
    public static class FiscalOpStatus
    {
        public const int Pending = 0;
        public const int Done = 1;
        /// <summary>Бележката е анулирана или устройството я е отказало: документ няма.</summary>
        public const int Cancelled = 2;
        /// <summary>Изходът на устройството е неизвестен.</summary>
        public const int Failed = 3;
    }
}
