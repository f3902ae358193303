using System;
using System.Collections.Generic;

namespace Torvetia.Core.Models
{
    public enum StornoType
    {
        OperatorError = 0,
        Refund = 1,
        TaxBaseReduction = 2,
        PartialRefund = 3,
    }

    /// <summary>The original document a storno receipt refers to, as the fiscal device needs it.</summary>
    public sealed class StornoDocument
    {
        public StornoType Type { get; set; }
        public long OrigDocNo { get; set; }
        public DateTime OrigDateTime { get; set; }
        public string OrigFiscalMemoryNo { get; set; }
        public string OrigUnp { get; set; }
        public string Reason { get; set; }
        public string NewUnp { get; set; }
    }

    /// <summary>Къде отива върнатата стока (подредено като избора в прозореца за сторно).</summary>
    public enum StornoStock
    {
        BackToStock = 0,
        WriteOff = 1,
        None = 2,
    }

    /// <summary>Искане за сторно: по продажба от списъка (Original) или по външен документ.</summary>
    public sealed class StornoRequest
    {
        public StornoType Type { get; set; }
        public StornoStock Stock { get; set; }
        public string Reason { get; set; }
        public int? AuthorizedByUserId { get; set; }
        public StornoReceipt Original { get; set; }
        public long? OrigReceiptNo { get; set; }
        public long? OrigDocNo { get; set; }
        public DateTime? OrigDeviceTime { get; set; }
        public string OrigFiscalMemoryNo { get; set; }
        public string OrigUnp { get; set; }
        public List<StornoRequestLine> Lines { get; } = new List<StornoRequestLine>();
    }

    /// <summary>Връщан ред; OrigLineId — редът от оригиналната продажба, ако има такава.</summary>
    public sealed class StornoRequestLine
    {
        public long? OrigLineId { get; set; }
        public int? ItemId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string PrintedName { get; set; }
        public string VatLetter { get; set; }
        public decimal VatRatePercent { get; set; }
        public long UnitPriceMicro { get; set; }
        public decimal Qty { get; set; }
        public long TotalCents { get; set; }
        public int ItemType { get; set; }
        public int? PriceRuleId { get; set; }
        public string PriceRuleName { get; set; }
    }

    /// <summary>Ред от продадена бележка с върнатото по него досега.</summary>
    public sealed class StornoLine
    {
        public long LineId { get; set; }
        public int? ItemId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string FiscalName { get; set; }
        public string VatLetter { get; set; }
        public decimal VatRatePercent { get; set; }
        public long UnitPriceMicro { get; set; }
        public decimal Qty { get; set; }
        public long TotalCents { get; set; }
        public int ItemType { get; set; }
        public int? PriceRuleId { get; set; }
        public string PriceRuleName { get; set; }
        public decimal StornoedQty { get; set; }
        public long StornoedCents { get; set; }
        public decimal RemainingQty => Qty - StornoedQty;

        /// <summary>Името, както е на бележката (при имена по групи — записаното фискално име).</summary>
        public string NameOnReceipt(bool asPrinted) => asPrinted && !string.IsNullOrEmpty(FiscalName) ? FiscalName : ItemName;

        /// <summary>Сумата за връщане на qty от реда, с отстъпката му; целият остатък връща точно невърнатото.</summary>
        public long RefundCents(decimal qty)
        {
            if (qty >= RemainingQty) return TotalCents - StornoedCents;
            return Qty == 0 ? 0 : (long)Math.Round(TotalCents * qty / Qty, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>Продадена бележка, която може да се сторнира.</summary>
    public sealed class StornoReceipt
    {
        public long SaleId { get; set; }
        public long? ReceiptNo { get; set; }
        public long? GlobalDocNo { get; set; }
        public DateTime? DeviceTime { get; set; }
        public string FiscalMemoryNo { get; set; }
        public string Unp { get; set; }
        public DateTime? ClosedUtc { get; set; }
        public long TotalCents { get; set; }
        /// <summary>Сборът на приключените сторна по нея (отрицателен).</summary>
        public long StornoedCents { get; set; }
        public int OperatorUserId { get; set; }
        public string OperatorName { get; set; }
        /// <summary>Неуспешни или с неизвестен изход опити за сторно.</summary>
        public int Attempts { get; set; }
        public string LastAttemptNote { get; set; }
        public bool FullyStornoed => TotalCents > 0 && -StornoedCents >= TotalCents;
        public bool HasAttempts => Attempts > 0;
        public string AttemptsWarning => Attempts + " неуспешен(и) опит(а) за сторно" + (string.IsNullOrEmpty(LastAttemptNote) ? "" : ": " + LastAttemptNote);
    }
}
