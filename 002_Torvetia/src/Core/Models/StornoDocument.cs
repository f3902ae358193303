using System;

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
}
