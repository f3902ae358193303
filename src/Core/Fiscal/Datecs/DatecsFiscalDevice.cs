/*
 * Drives Datecs fiscal printers and cash registers through DatecsProtocol. Cmd sends a command
 * byte with comma-separated data and splits the reply on commas. A receipt goes through
 * OpenReceipt or OpenStornoReceipt, sale and void lines, subtotal, payments, and then CloseReceipt
 * or CancelReceipt. OpenRaw and OpenUnp hold the state of the open receipt. The variant decides
 * the field order for opening a receipt and the FP column limits. Subclasses such as the Daisy
 * device change only the tax-group and payment codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Models;

namespace Torvetia.Fiscal.Datecs
{
    /// <summary>A fiscal printer (FP series) or a cash register (DP series): they differ in how a receipt is opened.</summary>
    public enum DatecsVariant
    {
        FiscalPrinter,
        CashRegister,
    }

    /// <summary>A Datecs device on the <see cref="DatecsProtocol"/>.</summary>
    public class DatecsFiscalDevice : FiscalDeviceBase
    {
        /// <summary>
        /// Protected so that subclasses can send their own commands on the same protocol.
        /// </summary>
        protected readonly DatecsProtocol Protocol;
        private readonly string password;
        private readonly int tillNo, operatorNo;
        private readonly DatecsVariant variant;

        /// <param name="password">The operator's password.</param>
        /// <param name="codePage">1251, or 0 for the device's own code page.</param>
        public DatecsFiscalDevice(IFiscalTransport transport, string password, int tillNo, int codePage, int operatorNo,
            Action<string> log, DatecsVariant variant)
            : this(new DatecsProtocol(transport, codePage, log), password, tillNo, operatorNo, variant)
        {
        }

        /// <summary>
        /// Lets a subclass pass in a protocol it built itself. Only the fiscal printer variant
        /// narrows the columns and name lengths; a cash register keeps the base defaults.
        /// </summary>
        protected DatecsFiscalDevice(DatecsProtocol protocol, string password, int tillNo, int operatorNo, DatecsVariant variant)
            : base(protocol)
        {
            Protocol = protocol;
            this.password = password;
            this.tillNo = tillNo;
            this.operatorNo = operatorNo;
            this.variant = variant;
            Capabilities.SupportsCreditPayment = true;
            if (variant == DatecsVariant.FiscalPrinter)
            {
                Capabilities.Columns = 42;
                Capabilities.FreeTextMax = 40;
                Capabilities.ItemNameMax = 36;
            }
        }

        /// <summary>
        /// The fields keep their spaces, which is why the callers trim them. An empty reply gives a
        /// single empty field.
        /// </summary>
        protected string[] Cmd(byte cmd, string data) => Protocol.Send(cmd, data, Timeout).Data.Split(',');

        /// <summary>The tax group as the device takes it in a sale.</summary>
        protected virtual string VatCode(char vat) => "АБВГДЕЖЗ"[VatIndex(vat)].ToString();

        /// <summary>
        /// P is cash, N is credit, C is a voucher, and every other kind is D.
        /// </summary>
        protected virtual char PayCode(PaymentKind kind)
            => kind == PaymentKind.Cash ? 'P' : kind == PaymentKind.Credit ? 'N' : kind == PaymentKind.Voucher ? 'C' : 'D';

        public override FiscalDeviceInfo GetInfo()
        {
            // The first field is "model firmware", split at the first space. The serial and fiscal
            // memory numbers are the last two fields, so extra middle fields do not shift them.
            // For example, "M F,a,S,N" gives model M, firmware F, serial S and memory number N.
            var f = Cmd(0x5A, "");
            if (f.Length < 3) throw new FiscalProtocolException("Непълна информация за устройството: " + string.Join(",", f));
            var first = f[0].Trim().Split(new[] { ' ' }, 2);
            return new FiscalDeviceInfo
            {
                Model = first[0],
                Firmware = first.Length > 1 ? first[1] : "",
                SerialNumber = f[f.Length - 2].Trim(),
                FiscalMemoryNumber = f[f.Length - 1].Trim(),
            };
        }

        public override FiscalStatusInfo ReadStatus()
        {
            // Status byte 2: bit 0 means out of paper, bit 3 means a fiscal receipt is open and
            // bit 5 means a service receipt is open.
            var s = Protocol.Send(0x4A, "", Timeout).Status;
            bool fiscal = (s[2] & 0x08) != 0, service = (s[2] & 0x20) != 0;
            return new FiscalStatusInfo
            {
                PaperOk = (s[2] & 0x01) == 0,
                ReceiptOpen = fiscal || service,
                OpenReceiptKind = fiscal ? "фискален" : service ? "служебен" : null,
                RawStatus = DatecsProtocol.Hex(s),
                LastDocNo = LastDocNo(),
            };
        }

        /// <summary>
        /// long.Parse throws if the first field is not a number.
        /// </summary>
        protected override long LastDocNo() => long.Parse(Cmd(0x71, "")[0].Trim());

        public override FiscalTotals ReadTotals()
        {
            // 0x41 "0" returns the Z-report count followed by the VAT group sums. 0x46 with empty
            // data reads the cash, and field 1 is the drawer amount.
            var day = Cmd(0x41, "0");
            var cash = Cmd(0x46, "");
            return new FiscalTotals { ZReportCount = int.Parse(day[0].Trim()), VatGroupTotalsCents = Sums(day.Skip(1)), CashInDrawerCents = Cents(cash[1]) };
        }

        public override DateTime ReadClock() => ParseClock(Cmd(0x3E, "")[0]);

        public override void SetClock(DateTime time) => Cmd(0x3D, Clock(time));

        public override void OpenReceipt(FiscalReceiptType type, string operatorPassword, string unp)
        {
            // A null operatorPassword falls back to the constructor's password.
            string who = operatorNo + "," + (operatorPassword ?? password);
            // A fiscal printer takes the UNP before the till number, a cash register after it.
            string data = string.IsNullOrEmpty(unp) ? who + "," + tillNo
                : variant == DatecsVariant.FiscalPrinter ? who + "," + unp + "," + tillNo : who + "," + tillNo + "," + unp;
            // The reply and the UNP are kept until CancelReceipt clears them.
            OpenRaw = Protocol.Send(0x30, data, Timeout).Data;
            OpenUnp = unp;
        }

        public override void OpenStornoReceipt(FiscalReceiptType type, string operatorPassword, StornoDocument doc)
        {
            // Storno fields: operator, password, till, storno code, original number, date, fiscal
            // memory, original UNP and new UNP.
            OpenRaw = Protocol.Send(0x2B, operatorNo + "," + (operatorPassword ?? password) + "," + tillNo + "," + StornoCode(doc.Type) + ","
                + doc.OrigDocNo + "," + Clock(doc.OrigDateTime) + "," + doc.OrigFiscalMemoryNo + "," + doc.OrigUnp + "," + doc.NewUnp, Timeout).Data;
            OpenUnp = doc.NewUnp;
        }

        /// <summary>
        /// OperatorError maps to E, TaxBaseReduction to T, and every other type to R.
        /// </summary>
        internal static char StornoCode(StornoType type) => type == StornoType.OperatorError ? 'E' : type == StornoType.TaxBaseReduction ? 'T' : 'R';

        public override void AddNonFiscalText(string text) => Cmd(0x36, Cut(text));

        /// <summary>
        /// Sends name, tab, tax code, price, "*", quantity, and then ";" with a negated amount when
        /// there is a discount. For example, a discount of 150 is sent as Money(-150).
        /// </summary>
        public override void AddSaleLine(string name, char vat, long unitPriceMicro, decimal qty, long discountCents = 0)
            => Cmd(0x31, FiscalCapabilities.ItemName(name, Capabilities.ItemNameMax) + "\t" + VatCode(vat) + Price(unitPriceMicro) + "*" + Qty(qty)
                + (discountCents != 0 ? ";" + Money(-discountCents) : ""));

        /// <summary>
        /// A minus sign before the price marks the line as voided.
        /// </summary>
        public override void VoidSaleLine(string name, char vat, long unitPriceMicro, decimal qty)
            => Cmd(0x31, FiscalCapabilities.ItemName(name, Capabilities.ItemNameMax) + "\t" + VatCode(vat) + "-" + Price(unitPriceMicro) + "*" + Qty(qty));

        public override FiscalSubtotal ReadSubtotal()
        {
            // Subtotal gets the raw reply, its first field and the remaining fields.
            var r = Protocol.Send(0x33, "00", Timeout).Data;
            var f = r.Split(',');
            return Subtotal(r, f[0], f.Skip(1));
        }

        /// <summary>
        /// The same 0x33 command, sent with the "10;" prefix and a signed amount.
        /// </summary>
        public override void AdjustSubtotal(long cents) => Cmd(0x33, "10;" + Money(cents));

        public override void Payment(PaymentKind kind, long cents)
        {
            // A reply whose first field starts with F or E is taken as a refused payment.
            var f = Cmd(0x35, "\t" + PayCode(kind) + Money(cents));
            if (f[0].StartsWith("F") || f[0].StartsWith("E"))
                throw new FiscalProtocolException("Плащането е отказано (" + string.Join(",", f) + ").");
        }

        public override FiscalReceiptResult CloseReceipt()
        {
            var raw = Protocol.Send(0x38, "", Timeout).Data;
            // The first field of the close reply is the document number.
            return Closed(long.Parse(raw.Split(',')[0].Trim()), raw, operatorNo, tillNo);
        }

        public override void CancelReceipt()
        {
            // Clears the receipt state, so no later call sees a cancelled receipt as still open.
            Cmd(0x3C, "");
            OpenUnp = OpenRaw = null;
        }

        /// <summary>
        /// A service slip is opened with 0x26, given text with 0x2A and closed with 0x27.
        /// </summary>
        protected override void OpenServiceSlip() => Cmd(0x26, "");

        protected override void ServiceSlipText(string text) => Cmd(0x2A, text);

        protected override void CloseServiceSlip() => Cmd(0x27, "");

        protected override void ServiceCashMove(long signedCents)
        {
            // A positive amount puts cash in and a negative one takes it out. A reply starting
            // with F means refused.
            if (Cmd(0x46, Money(signedCents))[0].StartsWith("F"))
                throw new FiscalProtocolException("Касата отказа служебното " + (signedCents > 0 ? "въвеждане." : "извеждане."));
        }

        /// <summary>
        /// Command 0x45 prints an X report with "2" and a Z report with "0".
        /// </summary>
        public override void PrintXReport() => Cmd(0x45, "2");

        public override void PrintZReport() => Cmd(0x45, "0");

        /// <summary>Selects the document, then reads its printed lines one by one ("P,text" … "F").</summary>
        public override KlenDocument ReadKlenDocument(long number)
        {
            // "0,n" selects the document and returns its type. Each "1" then returns one "P,text"
            // line, and the loop stops at the first reply without that prefix.
            int docType = int.Parse(Cmd(0x7D, "0," + number)[0].Trim());
            var lines = new List<string>();
            for (string d; (d = Protocol.Send(0x7D, "1", Timeout).Data).StartsWith("P,");)
                lines.Add(d.Substring(2));
            return KlenDocument.Parse(number, docType, lines);
        }
    }
}
