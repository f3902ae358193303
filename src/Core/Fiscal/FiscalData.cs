using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Torvetia.Fiscal
{
    public sealed class FiscalDeviceInfo
    {
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string FiscalMemoryNumber { get; set; }
        public string Firmware { get; set; }
    }

    public sealed class FiscalStatusInfo
    {
        public bool PaperOk { get; set; } = true;
        public bool ReceiptOpen { get; set; }
        /// <summary>Which receipt is open ("фискален", "сторно", "служебен"), or null.</summary>
        public string OpenReceiptKind { get; set; }
        /// <summary>The number of the last document in the journal; 0 when unknown.</summary>
        public long LastDocNo { get; set; }
        /// <summary>The status bytes as the device sent them, in hex.</summary>
        public string RawStatus { get; set; }

        public string ToHumanText()
        {
            return "Хартия: " + (PaperOk ? "да" : "НЯМА") + Environment.NewLine
                + "Отворен бон: " + (ReceiptOpen ? "да" + (OpenReceiptKind == null ? "" : " (" + OpenReceiptKind + ")") : "не") + Environment.NewLine
                + "Последен документ: " + (LastDocNo > 0 ? LastDocNo.ToString() : "—") + Environment.NewLine
                + "Статус: " + RawStatus;
        }
    }

    /// <summary>The day's totals kept in the device.</summary>
    public sealed class FiscalTotals
    {
        /// <summary>Turnover of the day per VAT group, А first.</summary>
        public long[] VatGroupTotalsCents { get; set; }
        public long CashInDrawerCents { get; set; }
        /// <summary>The number of the last Z report.</summary>
        public int ZReportCount { get; set; }
    }

    /// <summary>The device's identification, as a list of labelled lines.</summary>
    public sealed class FiscalCard
    {
        public List<KeyValuePair<string, string>> Items { get; } = new List<KeyValuePair<string, string>>();

        public void Add(string label, string value) { Items.Add(new KeyValuePair<string, string>(label, value)); }

        public string ToText()
        {
            var sb = new StringBuilder();
            foreach (var i in Items)
                sb.AppendLine((i.Key + ":").PadRight(24) + i.Value);
            return sb.ToString();
        }
    }

    public sealed class FiscalSubtotal
    {
        public long TotalCents { get; set; }
        /// <summary>The receipt's amount per VAT letter (Cyrillic А..З).</summary>
        public Dictionary<char, long> ByVat { get; set; } = new Dictionary<char, long>();
        /// <summary>The device's reply as it came.</summary>
        public string Raw { get; set; }
    }

    public sealed class FiscalReceiptResult
    {
        /// <summary>The receipt's document number (the one the journal and a storno refer to).</summary>
        public long ReceiptNo { get; set; }
        public long? GlobalDocNo { get; set; }
        /// <summary>The device clock at the close; default when it could not be read.</summary>
        public DateTime DeviceTime { get; set; }
        public int? OperatorNo { get; set; }
        public int? TillNo { get; set; }
        public string Unp { get; set; }
        public string RawOpen { get; set; }
        public string RawClose { get; set; }
    }

    /// <summary>The stored copy of an issued fiscal receipt.</summary>
    public sealed class FiscalReceipt
    {
        public long SaleId { get; set; }
        public long FiscalOpId { get; set; }
        public DateTime Utc { get; set; }
        public int Kind { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceSerial { get; set; }
        public string FiscalMemoryNo { get; set; }
        public string Unp { get; set; }
        public long ReceiptNo { get; set; }
        public long? GlobalDocNo { get; set; }
        public DateTime? DeviceTime { get; set; }
        public int? OperatorNo { get; set; }
        public int? TillNo { get; set; }
        public long TotalCents { get; set; }
        public long CashCents { get; set; }
        public long CardCents { get; set; }
        public long VoucherCents { get; set; }
        public string RawOpen { get; set; }
        public string RawClose { get; set; }
    }

    public sealed class DeviceOperator
    {
        public int No { get; set; }
        public string Name { get; set; }
        /// <summary>null when the device does not tell it.</summary>
        public string Password { get; set; }
    }

    /// <summary>The print lines of a sale, as they go to the device.</summary>
    public static class FiscalPrintLines
    {
        public sealed class Line
        {
            public Line(string name, string vatLetter, long unitPriceMicro, decimal qty, long discountCents)
            {
                Name = name;
                Vat = string.IsNullOrEmpty(vatLetter) ? 'Б' : vatLetter[0];
                UnitPriceMicro = unitPriceMicro;
                Qty = qty;
                DiscountCents = discountCents;
            }

            public string Name { get; }
            public char Vat { get; }
            public long UnitPriceMicro { get; }
            public decimal Qty { get; private set; }
            public long DiscountCents { get; private set; }

            internal void Merge(Line other) { Qty += other.Qty; DiscountCents += other.DiscountCents; }
        }

        /// <summary>
        /// Lines with no quantity are left out. With <paramref name="merge"/>, lines of the same
        /// name, VAT letter and unit price go to the device as one line.
        /// </summary>
        public static List<Line> Build(IEnumerable<Line> lines, bool merge)
        {
            var result = new List<Line>();
            foreach (var l in lines)
            {
                var same = merge ? result.FirstOrDefault(r => r.Name == l.Name && r.Vat == l.Vat && r.UnitPriceMicro == l.UnitPriceMicro) : null;
                if (same != null) same.Merge(l);
                else result.Add(new Line(l.Name, l.Vat.ToString(), l.UnitPriceMicro, l.Qty, l.DiscountCents));
            }
            result.RemoveAll(r => r.Qty == 0);
            return result;
        }
    }
}
