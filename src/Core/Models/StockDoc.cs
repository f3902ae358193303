using System;
using System.Collections.Generic;

namespace Torvetia.Core.Models
{
    /// <summary>Складов документ: доставка (вид 0) или ревизия (вид 2) с редовете си.</summary>
    public class StockDoc
    {
        public long Id { get; set; }
        public int Kind { get; set; }
        public string DocNo { get; set; }
        /// <summary>Моментът на документа (UTC).</summary>
        public DateTime Utc { get; set; }
        public DateTime Local => Utc.ToLocalTime();
        /// <summary>Кога е въведен — само за документ със задна дата.</summary>
        public DateTime? EnteredUtc { get; set; }
        public bool IsBackdated => EnteredUtc.HasValue;
        /// <summary>При запис: моментът със задна дата (UTC); null — сега.</summary>
        public DateTime? OperationUtc { get; set; }
        public int? PartnerId { get; set; }
        public string PartnerName { get; set; }
        /// <summary>Документът на доставчика (№ на стокова разписка и т.н.).</summary>
        public string ExtDocText { get; set; }
        /// <summary>Фактурата на доставчика, към която е доставката.</summary>
        public long? DocumentId { get; set; }
        public string InvoiceText { get; set; }
        public string Note { get; set; }
        public string UserName { get; set; }
        public bool IsAnnulled { get; set; }
        public int LineCount { get; set; }
        public long TotalCents { get; set; }
        /// <summary>Стойността на разликите (ревизия), със знак.</summary>
        public long SignedCents { get; set; }
        public decimal TotalQty { get; set; }
        public long PaidCents { get; set; }
        public long DueCents => TotalCents - PaidCents;
        /// <summary>След запис: бележка какво е направено.</summary>
        public string SaveNote { get; set; }
        public List<StockDocLine> Lines { get; set; } = new List<StockDocLine>();
    }

    /// <summary>Ред на складов документ; при ревизия — преброеното и наличността преди него.</summary>
    public class StockDocLine
    {
        public long Id { get; set; }
        public int ItemId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        /// <summary>Промяната на наличността, със знак.</summary>
        public decimal Qty { get; set; }
        public decimal SignedQty => Qty;
        public int Sign => Math.Sign(Qty);
        public long UnitCostCents { get; set; }
        public long TotalCents => (long)Math.Round(Qty * UnitCostCents, MidpointRounding.AwayFromZero);
        public decimal? CountedQty { get; set; }
        public decimal? StockBefore { get; set; }
        /// <summary>Поправка на ревизията от по-късно анулиран или въведен със задна дата документ.</summary>
        public bool IsCorrection { get; set; }
        public string Note { get; set; }
    }

    /// <summary>Как се записва складов документ.</summary>
    public class StockSaveOptions
    {
        /// <summary>Документ със задна дата или анулиран преди по-късна ревизия се поправя в нея, за да остане
        /// преброеното (и продаденото след нея — спрямо него).</summary>
        public bool CorrectSold { get; set; }
    }

    /// <summary>Фактура на доставчик върху една или няколко доставки.</summary>
    public class SupplierInvoice
    {
        public long Id { get; set; }
        public int PartnerId { get; set; }
        public string PartnerName { get; set; }
        public string DocNo { get; set; }
        public DateTime DocDate { get; set; }
        /// <summary>Сумата по фактурата.</summary>
        public long DeclaredCents { get; set; }
        public bool IsAnnulled { get; set; }
        public List<string> DeliveryDocNos { get; set; } = new List<string>();
    }
}
