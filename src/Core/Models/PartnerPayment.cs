using System;
using System.Collections.Generic;

namespace Torvetia.Core.Models
{
    /// <summary>Как е платено на доставчик (числата са на SupplierPay.Sources).</summary>
    public enum PayMethod
    {
        Cash = 0,
        Bank = 1,
        Card = 2,
        Mixed = 5,
    }

    /// <summary>Видът на реда в касовата книга, с числата на CashBookKind: 0 продажба, 3 изнасяне.</summary>
    public enum CashAction
    {
        Sell = 0,
        Expense = 3,
    }

    /// <summary>Плащане към доставчик; свободната част не е разпределена по доставки.</summary>
    public class PartnerPayment
    {
        public long Id { get; set; }
        public int? PartnerId { get; set; }
        public string PartnerName { get; set; }
        public DateTime Utc { get; set; }
        public DateTime Local => Utc.ToLocalTime();
        public int Method { get; set; }
        public long PaidCents { get; set; }
        public long AllocatedCents { get; set; }
        public long FreeCents => PaidCents - AllocatedCents;
        /// <summary>Доставките и сумите по тях, като текст.</summary>
        public string Allocations { get; set; }
        public string ReceiptNo { get; set; }
        public DateTime? ReceiptDate { get; set; }
        public string Note { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        /// <summary>Има по-нов вариант или е анулирано.</summary>
        public bool Replaced { get; set; }
        public long? ReplacesId { get; set; }
        public long? ReversalOfId { get; set; }

        public static string SourceName(int method)
        {
            switch (method)
            {
                case (int)PayMethod.Cash: return "В брой от касата";
                case (int)PayMethod.Mixed: return "Смесено";
                case (int)PayMethod.Card: return "С карта";
                case (int)PayMethod.Bank: return "По банка";
                default: return "Друго";
            }
        }
    }

    /// <summary>Ново плащане към доставчик по доставки.</summary>
    public class SupplierPayRequest
    {
        public int? PartnerId { get; set; }
        public int Method { get; set; }
        public long AmountCents { get; set; }
        public List<string> DeliveryDocNos { get; set; } = new List<string>();
        public string ReceiptNo { get; set; }
        public DateTime? ReceiptDate { get; set; }
        public string Note { get; set; }
        public int UserId { get; set; }
        /// <summary>Текстът на реда в касовата книга при плащане в брой.</summary>
        public string CashBookNote { get; set; }
    }
}
