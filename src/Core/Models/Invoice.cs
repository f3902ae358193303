using System;
using System.Collections.Generic;

namespace Torvetia.Core.Models
{
    /// <summary>Издадена фактура към клиент, по една или няколко продажби.</summary>
    public class IssuedInvoice
    {
        public long Id { get; set; }
        public string DocNo { get; set; }
        public DateTime DocDate { get; set; }
        public int? PartnerId { get; set; }
        public string RecipientName { get; set; }
        public string RecipientEik { get; set; }
        public long NetCents { get; set; }
        public long VatCents { get; set; }
        public long TotalCents { get; set; }
        /// <summary>0 в брой, 1 с карта, 2 по банка.</summary>
        public int PayMethod { get; set; }
        public string PayMethodText => PayMethod == 2 ? "По банка" : PayMethod == 1 ? "С карта" : "В брой";
        public string Description { get; set; }
        public string UserName { get; set; }
        public bool Annulled { get; set; }
        public string AnnulReason { get; set; }
        /// <summary>Всяка продажба по фактурата е приключена с бон или платена по банка.</summary>
        public bool Paid { get; set; }
        public string StatusText => Annulled ? "Анулирана" : Paid ? "Платена" : "Издадена";
        /// <summary>Номерата на фискалните бонове по продажбите.</summary>
        public string ReceiptsSummary { get; set; }
        public InvoiceIssuer Issuer { get; set; }
        public List<InvoicedSaleForReceipt> Sales { get; set; } = new List<InvoicedSaleForReceipt>();
    }

    /// <summary>Продажба по фактура, с каквото трябва за фискалния бон към нея.</summary>
    public class InvoicedSaleForReceipt
    {
        public long SaleId { get; set; }
        public string InvoiceNo { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string PartnerName { get; set; }
        public string PartnerEik { get; set; }
        public long TotalCents { get; set; }
        public List<SaleLine> Lines { get; set; } = new List<SaleLine>();
    }

    /// <summary>Фирмата, която издава фактурите (от настройките).</summary>
    public class InvoiceIssuer
    {
        public string Name { get; set; }
        public string Eik { get; set; }
        public string VatNo { get; set; }
        public bool VatRegistered { get; set; }
        public string Mol { get; set; }
        public string City { get; set; }
        public string Address { get; set; }
        public string Iban { get; set; }
        public string Bank { get; set; }
        public string Place { get; set; }
    }
}
