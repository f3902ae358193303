using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torvetia.Core.Models;

namespace Torvetia.Fiscal
{
    /// <summary>
    /// What the drivers share: the capabilities, the service slip and cash moves built from the
    /// driver's own commands, the last journal document, the receipt result and the number formats.
    /// </summary>
    public abstract class FiscalDeviceBase : IFiscalDevice
    {
        protected const int Timeout = 2000;
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly IDisposable line;

        /// <summary>The UNP of the receipt that is open, and the device's reply to opening it.</summary>
        protected string OpenUnp, OpenRaw;

        protected FiscalDeviceBase(IDisposable line) { this.line = line; }

        public FiscalCapabilities Capabilities { get; } = new FiscalCapabilities { CanReadSubtotal = true, SupportsServiceSlip = true };

        public abstract FiscalDeviceInfo GetInfo();
        public abstract FiscalStatusInfo ReadStatus();
        public abstract FiscalTotals ReadTotals();
        public abstract DateTime ReadClock();
        public abstract void SetClock(DateTime time);
        public abstract void OpenReceipt(FiscalReceiptType type, string operatorPassword, string unp);
        public abstract void OpenStornoReceipt(FiscalReceiptType type, string operatorPassword, StornoDocument doc);
        public abstract void AddNonFiscalText(string text);
        public abstract void AddSaleLine(string name, char vat, long unitPriceMicro, decimal qty, long discountCents = 0);
        public abstract void VoidSaleLine(string name, char vat, long unitPriceMicro, decimal qty);
        public abstract FiscalSubtotal ReadSubtotal();
        public abstract void AdjustSubtotal(long cents);
        public abstract void Payment(PaymentKind kind, long cents);
        public abstract FiscalReceiptResult CloseReceipt();
        public abstract void CancelReceipt();
        public abstract void PrintXReport();
        public abstract void PrintZReport();
        public abstract KlenDocument ReadKlenDocument(long number);

        protected abstract long LastDocNo();
        protected abstract void OpenServiceSlip();
        protected abstract void ServiceSlipText(string text);
        protected abstract void CloseServiceSlip();
        /// <param name="signedCents">Positive: cash in; negative: cash out.</param>
        protected abstract void ServiceCashMove(long signedCents);

        public FiscalCard ReadCard()
        {
            var info = GetInfo();
            var card = new FiscalCard();
            card.Add("Модел", info.Model);
            card.Add("Фабричен номер", info.SerialNumber);
            card.Add("Фискална памет", info.FiscalMemoryNumber);
            card.Add("Фърмуер", info.Firmware);
            return card;
        }

        public void PrintServiceSlip(IEnumerable<string> lines, string title)
        {
            OpenServiceSlip();
            if (!string.IsNullOrEmpty(title)) ServiceSlipText(Cut(title));
            foreach (var l in lines) ServiceSlipText(Cut(l));
            CloseServiceSlip();
        }

        public void ServiceCashIn(long cents) => ServiceCashMove(cents);

        public void ServiceCashOut(long cents) => ServiceCashMove(-cents);

        public KlenDocument ReadKlenLastDocument() => ReadKlenDocument(LastDocNo());

        public virtual void Dispose() => line?.Dispose();

        /// <summary>The result of a closed receipt; the device clock is read after the close.</summary>
        protected FiscalReceiptResult Closed(long receiptNo, string raw, int operatorNo, int? tillNo)
        {
            var r = new FiscalReceiptResult { ReceiptNo = receiptNo, RawClose = raw, RawOpen = OpenRaw, Unp = OpenUnp, OperatorNo = operatorNo, TillNo = tillNo };
            OpenUnp = OpenRaw = null;
            // The receipt is closed: a clock that cannot be read leaves the time unknown.
            try { r.DeviceTime = ReadClock(); }
            catch (Exception) { }
            return r;
        }

        /// <summary>Text cut to the device's free-text width.</summary>
        protected string Cut(string text) => FiscalCapabilities.ItemName(text, Capabilities.FreeTextMax);

        protected static string Money(long cents) => (cents / 100m).ToString("0.00", Inv);

        protected static string Price(long micro) => Math.Round(micro / 1000000m, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv);

        protected static string Qty(decimal qty) => qty.ToString("0.000", Inv);

        protected static long Cents(string amount) => (long)Math.Round(decimal.Parse(amount.Trim(), Inv) * 100m);

        /// <summary>The VAT group's index (А or A = 0 … З or H = 7).</summary>
        protected static int VatIndex(char vat)
        {
            int i = "АБВГДЕЖЗ".IndexOf(char.ToUpperInvariant(vat));
            if (i < 0) i = "ABCDEFGH".IndexOf(char.ToUpperInvariant(vat));
            if (i < 0) throw new FiscalProtocolException("Непозната данъчна група „" + vat + "“.");
            return i;
        }

        /// <summary>A subtotal from the total and the amounts of groups А, Б, … in that order.</summary>
        protected static FiscalSubtotal Subtotal(string raw, string total, IEnumerable<string> groups)
        {
            var s = new FiscalSubtotal { Raw = raw, TotalCents = Cents(total) };
            int i = 0;
            foreach (var g in groups.Take(8))
            {
                long c = Cents(g);
                if (c != 0) s.ByVat["АБВГДЕЖЗ"[i]] = c;
                i++;
            }
            return s;
        }

        protected static long[] Sums(IEnumerable<string> groups) => groups.Take(8).Select(Cents).ToArray();

        /// <summary>"dd-MM-yy HH:mm:ss" (or a four-digit year), as the devices give their clock.</summary>
        protected static DateTime ParseClock(string s)
        {
            s = s.Trim();
            return DateTime.ParseExact(s[8] == ' ' ? s.Substring(0, 17) : s.Substring(0, 19),
                new[] { "dd-MM-yy HH:mm:ss", "dd-MM-yyyy HH:mm:ss" }, Inv, DateTimeStyles.None);
        }

        protected static string Clock(DateTime t) => t.ToString("dd-MM-yy HH:mm:ss", Inv);
    }
}
