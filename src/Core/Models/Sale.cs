using System;
using System.Collections.Generic;

namespace Torvetia.Core.Models
{
    /// <summary>Продажба (Kind 0) или сторно (Kind 1) с редовете и плащанията си.</summary>
    public class Sale
    {
        public long SaleNo { get; set; }
        public int Kind { get; set; }
        /// <summary>SaleStatus.</summary>
        public int Status { get; set; }
        public int OperatorUserId { get; set; }
        public int? AuthorizedByUserId { get; set; }
        public int? PartnerId { get; set; }
        public int CurrencyId { get; set; }
        public DateTime OpenedUtc { get; set; }
        public DateTime? ClosedUtc { get; set; }
        public long TotalCents { get; set; }
        public long DiscountCents { get; set; }
        public string Note { get; set; }

        public long? StornoOfSaleId { get; set; }
        public int? StornoType { get; set; }
        public string StornoReason { get; set; }
        public int? StornoStock { get; set; }
        public long? OrigReceiptNo { get; set; }
        public long? OrigDocNo { get; set; }
        public DateTime? OrigDeviceTime { get; set; }
        public string OrigFiscalMemoryNo { get; set; }
        public string OrigUnp { get; set; }

        public List<SaleLine> Lines { get; } = new List<SaleLine>();
        public List<SalePayment> Payments { get; } = new List<SalePayment>();
    }

    public class SaleLine
    {
        public int? ItemId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string FiscalName { get; set; }
        public string VatLetter { get; set; }
        public decimal VatRatePercent { get; set; }
        public long UnitPriceMicro { get; set; }
        public decimal Qty { get; set; }
        public long TotalCents { get; set; }
        public long DiscountCents { get; set; }
        public int? PriceRuleId { get; set; }
        public string PriceRuleName { get; set; }
        public long? StornoOfLineId { get; set; }
    }

    public class SalePayment
    {
        /// <summary>Попълва се при запис на продажбата.</summary>
        public long Id { get; set; }
        /// <summary>PaymentKind.</summary>
        public int Kind { get; set; }
        public long AmountCents { get; set; }
        /// <summary>PaymentState на плащане през картов терминал (0 — още не е решено); null — без терминал.</summary>
        public int? State { get; set; }
        public string Terminal { get; set; }
    }

    /// <summary>Състоянията на продажба (Sale.Status): 1 отворена, 2 приключена, 3 неиздадена, 4 с неизвестен изход
    /// на устройството, 6 по кочан (ръчна бележка, чака фискализиране).</summary>
    public static class SaleStatus
    {
        public const int Closed = 2;
        public const int NotIssued = 3;
        public const int Cancelled = 4;
    }

    /// <summary>Плащане с карта, чийто изход още не е известен.</summary>
    public class OpenCardPayment
    {
        public long Id { get; set; }
        public long SaleNo { get; set; }
        public long AmountCents { get; set; }
    }
}
