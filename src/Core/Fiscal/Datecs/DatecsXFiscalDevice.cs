/*
 * Drives a Datecs X fiscal device through DatecsXProtocol. Each operation becomes one or more
 * commands whose tab-ended fields are built by Cmd, and a reply with a nonzero error code becomes
 * a FiscalProtocolException in Checked. The base class's OpenRaw and OpenUnp are filled from the
 * reply fields of the open commands and cleared on cancel. Payment and the pinpad commands call
 * the protocol directly, so that pinpad error codes can be raised as FiscalPinpadException before
 * the general check, with a two-minute timeout. Device parameters such as the print width and the
 * pinpad type are read through command FFh and fall back to 0 when the device refuses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Models;

namespace Torvetia.Fiscal.Datecs
{
    /// <summary>A Datecs X device (FP-700X, DP-150X …) on the <see cref="DatecsXProtocol"/>, with its pinpad.</summary>
    public sealed class DatecsXFiscalDevice : FiscalDeviceBase, IFiscalPinpad
    {
        /// <summary>The pinpad's error codes: the card may have been charged.</summary>
        private const int PinpadUnknownResult = -111556, PinpadFirst = -111599, PinpadLast = -111500;
        private readonly DatecsXProtocol protocol;
        private readonly string password;
        private readonly int tillNo, operatorNo;
        private int creditPay;
        /// <summary>
        /// The pinpad check's cached answer: null until HasPinpad first asks the device; after that
        /// it is kept for the life of this instance.
        /// </summary>
        private bool? pinpad;

        public DatecsXFiscalDevice(IFiscalTransport transport, string password, int tillNo, int operatorNo, Action<string> log)
            : this(new DatecsXProtocol(transport, log), password, tillNo, operatorNo)
        {
        }

        private DatecsXFiscalDevice(DatecsXProtocol protocol, string password, int tillNo, int operatorNo) : base(protocol)
        {
            this.protocol = protocol;
            this.password = password;
            this.tillNo = tillNo;
            this.operatorNo = operatorNo;
            // The default width of 42 columns is used until GetInfo reads PrintColumns from the
            // device, which gives FreeTextMax and ItemNameMax 40 here.
            Capabilities.Columns = 42;
            ApplyTextLimits();
        }

        /// <summary>The device's payment method (0..5) for a card, a voucher and a credit.</summary>
        public int CardPay { get; set; } = 1;

        public int VoucherPay { get; set; } = 2;

        /// <summary>0: no credit method; credit payments are then not offered.</summary>
        public int CreditPay
        {
            get => creditPay;
            // Setting a method number of 0 or below also tells callers, through the capabilities,
            // that credit payments are not available.
            set { creditPay = value; Capabilities.SupportsCreditPayment = value > 0; }
        }

        /// <summary>The text limits follow the printing width.</summary>
        public void ApplyTextLimits()
        {
            Capabilities.FreeTextMax = Capabilities.Columns - 2;
            Capabilities.ItemNameMax = Capabilities.Columns - 2;
        }

        /// <summary>
        /// Each field is followed by a tab, the last one included: Cmd(0x45, "X") sends "X\t". The
        /// result is only the fields after the error code, because Checked has already thrown on
        /// any nonzero code.
        /// </summary>
        private string[] Cmd(byte cmd, params object[] fields) => Checked(protocol.Send(cmd, string.Join("\t", fields) + "\t", Timeout)).Fields;

        private static DatecsXResponse Checked(DatecsXResponse r)
        {
            if (r.ErrorCode != 0)
                throw new FiscalProtocolException("Грешка на устройството: " + r.ErrorCode + " [" + DatecsProtocol.Hex(r.Status) + "]");
            return r;
        }

        /// <summary>
        /// An empty value field makes command FFh read the parameter; a missing reply field gives
        /// "".
        /// </summary>
        public string ReadPaymentParam(string name, int index) => Cmd(0xFF, name, index, "").FirstOrDefault() ?? "";

        public void WritePaymentParam(string name, int index, string value) => Cmd(0xFF, name, index, value);

        public override FiscalDeviceInfo GetInfo()
        {
            // At least eight fields are required: model, two firmware parts, then the serial
            // number at index 6 and the fiscal memory number at index 7.
            var f = Cmd(0x5A, 1);
            if (f.Length < 8) throw new FiscalProtocolException("Непълна информация за устройството: " + string.Join(" ", f));
            // Locked columns skip the device query. A device without PrintColumns gives 0 through
            // NumberParam, and the current width stays.
            int columns = Capabilities.ColumnsLocked ? 0 : NumberParam("PrintColumns");
            if (columns > 0)
            {
                Capabilities.ApplyColumns(columns, true);
                ApplyTextLimits();
            }
            return new FiscalDeviceInfo { Model = f[0].Trim(), Firmware = f[1] + " " + f[2], SerialNumber = f[6].Trim(), FiscalMemoryNumber = f[7].Trim() };
        }

        public override FiscalStatusInfo ReadStatus()
        {
            var s = Checked(protocol.Send(0x4A, "", Timeout)).Status;
            // Bit 08h of the third status byte means a fiscal receipt is open, and bit 20h a
            // service one. Fiscal wins when both are set.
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
        /// Throws a FormatException when the first field is not a number.
        /// </summary>
        protected override long LastDocNo() => long.Parse(Cmd(0x71)[0]);

        public override FiscalTotals ReadTotals()
        {
            // The first field is the Z report count, and the remaining fields are the VAT group
            // sums in group order.
            var day = Cmd(0x41, 0);
            // A zero cash-in (type 0, "0.00") is used to read the drawer amount back from the
            // first field without changing it.
            var cash = Cmd(0x46, 0, "0.00");
            return new FiscalTotals { ZReportCount = int.Parse(day[0]), VatGroupTotalsCents = Sums(day.Skip(1)), CashInDrawerCents = Cents(cash[0]) };
        }

        public override DateTime ReadClock() => ParseClock(Cmd(0x3E)[0]);

        public override void SetClock(DateTime time) => Cmd(0x3D, Clock(time));

        public override void OpenReceipt(FiscalReceiptType type, string operatorPassword, string unp)
        {
            // The operator password falls back to the one given to the constructor. The reply
            // fields are kept tab-joined as OpenRaw.
            OpenRaw = string.Join("\t", Cmd(0x30, operatorNo, operatorPassword ?? password, unp ?? "", tillNo, ""));
            OpenUnp = unp;
        }

        /// <summary>Storno: 0 operator error, 1 refund, 2 tax base reduction.</summary>
        public override void OpenStornoReceipt(FiscalReceiptType type, string operatorPassword, StornoDocument doc)
        {
            // Every storno type other than operator error and tax base reduction is sent as a
            // refund (1).
            int storno = doc.Type == StornoType.OperatorError ? 0 : doc.Type == StornoType.TaxBaseReduction ? 2 : 1;
            // The two empty fields sit between the original fiscal memory number and the reason.
            // The original date is formatted through Clock.
            OpenRaw = string.Join("\t", Cmd(0x2B, operatorNo, operatorPassword ?? password, tillNo, storno, doc.OrigDocNo,
                Clock(doc.OrigDateTime), doc.OrigFiscalMemoryNo, "", "", doc.Reason ?? "", doc.OrigUnp ?? ""));
            OpenUnp = doc.NewUnp;
        }

        /// <summary>
        /// Five empty fields follow the text, which is first cut to the width limit.
        /// </summary>
        public override void AddNonFiscalText(string text) => Cmd(0x36, Cut(text), "", "", "", "", "");

        /// <summary>The tax group goes as 1..8; a discount as an amount (type 4).</summary>
        public override void AddSaleLine(string name, char vat, long unitPriceMicro, decimal qty, long discountCents = 0)
            => Cmd(0x31, FiscalCapabilities.ItemName(name, Capabilities.ItemNameMax), VatIndex(vat) + 1, Price(unitPriceMicro), Qty(qty),
                discountCents > 0 ? 4 : discountCents < 0 ? 3 : 0, discountCents != 0 ? Money(Math.Abs(discountCents)) : "", 0, "");

        /// <summary>
        /// A void is the same sale command with a negated price and no discount. A nonzero discount
        /// on a sale goes as type 4 for a positive amount and type 3 for a negative one, always
        /// with the absolute amount.
        /// </summary>
        public override void VoidSaleLine(string name, char vat, long unitPriceMicro, decimal qty)
            => Cmd(0x31, FiscalCapabilities.ItemName(name, Capabilities.ItemNameMax), VatIndex(vat) + 1, "-" + Price(unitPriceMicro), Qty(qty), 0, "", 0, "");

        public override FiscalSubtotal ReadSubtotal()
        {
            // The second field is passed to Subtotal as the total and the ones after it as the
            // per-group values. The whole reply is kept as the raw text.
            var f = Cmd(0x33, 0, 0, "", "");
            return Subtotal(string.Join("\t", f), f[1], f.Skip(2));
        }

        /// <summary>A surcharge (type 3) or a discount (type 4) on the subtotal.</summary>
        public override void AdjustSubtotal(long cents) => Cmd(0x33, 1, 0, cents > 0 ? 3 : 4, Money(Math.Abs(cents)));

        /// <summary>
        /// A card payment goes through the pinpad when the device has one attached: its errors
        /// come as <see cref="FiscalPinpadException"/>.
        /// </summary>
        public override void Payment(PaymentKind kind, long cents)
        {
            // Card is the fallback for any kind that is not cash, voucher or credit.
            int mode = kind == PaymentKind.Cash ? 0 : kind == PaymentKind.Voucher ? VoucherPay : kind == PaymentKind.Credit ? CreditPay : CardPay;
            // The pinpad is used for any non-cash payment whose method number equals CardPay, so a
            // voucher or credit method set to the same number also goes through it.
            bool viaPinpad = kind != PaymentKind.Cash && mode == CardPay && HasPinpad();
            var r = protocol.Send(0x35, mode + "\t" + Money(cents) + "\t" + (viaPinpad ? "1" : "") + "\t", viaPinpad ? 120000 : Timeout);
            // Codes from -111599 to -111500 come from the pinpad. Only -111556 is flagged as an
            // unknown outcome, where the card may have been charged.
            if (viaPinpad && r.ErrorCode >= PinpadFirst && r.ErrorCode <= PinpadLast)
                throw new FiscalPinpadException(r.ErrorCode, r.ErrorCode == PinpadUnknownResult, cents, "");
            Checked(r);
        }

        /// <summary>
        /// The first answer is cached, including a 0 from a refused parameter query. A
        /// TimeoutException is not caught by NumberParam and leaves the cache empty.
        /// </summary>
        private bool HasPinpad() => (pinpad ?? (pinpad = NumberParam("PinpadType") > 0)).Value;

        /// <summary>A numeric device parameter; 0 when the device does not have it.</summary>
        private int NumberParam(string name)
        {
            // Parameter index 0 is read. A reply that is not an integer and a refused query both
            // give 0.
            try { return int.TryParse(ReadPaymentParam(name, 0), out int n) ? n : 0; }
            catch (FiscalProtocolException) { return 0; }
        }

        public override FiscalReceiptResult CloseReceipt()
        {
            var f = Cmd(0x38);
            // The first reply field is parsed as the receipt number. The configured operator and
            // till numbers go with it.
            return Closed(long.Parse(f[0]), string.Join("\t", f), operatorNo, tillNo);
        }

        public override void CancelReceipt()
        {
            Cmd(0x3C);
            // These are cleared only after the cancel command succeeded. If it throws, the
            // open-receipt data stays.
            OpenUnp = OpenRaw = null;
        }

        protected override void OpenServiceSlip() => Cmd(0x26);

        protected override void ServiceSlipText(string text) => Cmd(0x2A, text, "", "", "", "", "");

        protected override void CloseServiceSlip() => Cmd(0x27);

        /// <summary>Type 0 cash in, 1 cash out.</summary>
        protected override void ServiceCashMove(long signedCents) => Cmd(0x46, signedCents > 0 ? 0 : 1, Money(Math.Abs(signedCents)));

        public override void PrintXReport() => Cmd(0x45, "X");

        public override void PrintZReport() => Cmd(0x45, "Z");

        /// <summary>Selects the document, then reads its printed lines one by one ("P", text … "F").</summary>
        public override KlenDocument ReadKlenDocument(long number)
        {
            // Sub-option 0 selects the document by number and returns its type in the first field.
            int docType = int.Parse(Cmd(0x7D, 0, number)[0]);
            var lines = new List<string>();
            // Sub-option 1 returns the next printed line as "P" plus its text. Any other first
            // field ends the loop, and a "P" reply without text adds an empty line.
            for (string[] f; (f = Cmd(0x7D, 1))[0] == "P";)
                lines.Add(f.Length > 1 ? f[1] : "");
            return KlenDocument.Parse(number, docType, lines);
        }

        public void PinpadCheck(bool full) => Pinpad(full ? 2 : 1);

        public void PinpadReport() => Pinpad(3);

        public void PinpadEndOfDay() => Pinpad(4);

        /// <summary>
        /// Options 1 and 2 are a short and a full check, 3 a report and 4 the end of day. Pinpad
        /// errors here are never flagged as an unknown charge outcome, and the amount is 0.
        /// </summary>
        private void Pinpad(int option)
        {
            var r = protocol.Send(0x37, option + "\t", 120000);
            if (r.ErrorCode >= PinpadFirst && r.ErrorCode <= PinpadLast)
                throw new FiscalPinpadException(r.ErrorCode, false, 0, "");
            Checked(r);
        }
    }
}
