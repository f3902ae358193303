using System;

namespace Torvetia.Core.Models
{
    /// <summary>Ред от поръчката на маса.</summary>
    public sealed class TableOrderLine
    {
        public long Id { get; set; }
        public int ItemId { get; set; }
        public decimal Qty { get; set; }
        public long UnitPriceMicro { get; set; }
        public string Note { get; set; }
        public int? SeatNo { get; set; }
        /// <summary>Кога е пратен в кухнята; null — още не е.</summary>
        public DateTime? SentUtc { get; set; }
    }
}
