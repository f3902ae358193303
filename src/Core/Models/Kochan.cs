/*
 * Holds the data for manual-receipt work: a session with its start time, and each manual receipt
 * with its sale, lines and payments.
 */
using System;
using System.Collections.Generic;

namespace Torvetia.Core.Models
{
    /// <summary>Работа по кочан (ръчни бележки), докато фискалното устройство го няма.</summary>
    public sealed class KochanSession
    {
        public long Id { get; set; }
        public DateTime StartedLocal { get; set; }
    }

    /// <summary>Ръчна бележка, която още не е минала през фискалното устройство.</summary>
    public sealed class PendingManualReceipt
    {
        public long Id { get; set; }
        public long SaleId { get; set; }
        public string ReceiptNo { get; set; }
        public DateTime Local { get; set; }
        public string Operator { get; set; }
        public long TotalCents { get; set; }
        /// <summary>
        /// Get-only and created empty, so callers fill these lists in place rather than replacing
        /// them.
        /// </summary>
        public List<Line> Lines { get; } = new List<Line>();
        public List<Payment> Payments { get; } = new List<Payment>();

        public sealed class Line
        {
            public string Name { get; set; }
            public string VatLetter { get; set; }
            /// <summary>
            /// In micro units, like Item.PriceMicro, while the discount and the total are in cents.
            /// </summary>
            public long UnitPriceMicro { get; set; }
            public decimal Qty { get; set; }
            public long DiscountCents { get; set; }
        }

        public sealed class Payment
        {
            /// <summary>PaymentKind.</summary>
            public int Method { get; set; }
            public long AmountCents { get; set; }
        }
    }
}
