/*
 * Drives a Tremol device through TremolZfpProtocol. Almost every command goes through Cmd: it
 * joins the fields with ";", sends them, throws FiscalProtocolException when the reply is not Ok,
 * and splits the answer back on ";". A receipt is opened (which stores the open reply and the
 * UNP), then takes sale lines, subtotal and payments, and is closed. The close reads the last
 * document number for the result. The card payment slot is looked up from the device's payment
 * names at the first card payment and then kept. A journal document is read by selecting it and
 * pulling printed lines until a reply no longer starts with "P".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Models;
using Torvetia.Fiscal.Datecs;

namespace Torvetia.Fiscal.Tremol
{
    /// <summary>A Tremol device on the <see cref="TremolZfpProtocol"/>; its cash in/out prints a text of its own.</summary>
    public sealed class TremolZfpFiscalDevice : FiscalDeviceBase, IServiceCashText
    {
        private readonly TremolZfpProtocol protocol;
        private readonly string password, adminPassword;
        private readonly int operatorNo;
        /// <summary>
        /// Null until the first card payment unless it was given; after that it holds the chosen
        /// slot for the life of the object.
        /// </summary>
        private string cardSlot;

        /// <param name="adminPassword">The service password the Z report asks for.</param>
        /// <param name="cardSlot">The payment slot of card payments; null: found on the device.</param>
        public TremolZfpFiscalDevice(IFiscalTransport transport, string password, int operatorNo, Action<string> log,
            string adminPassword, string cardSlot = null)
            : this(new TremolZfpProtocol(transport, log), password, operatorNo, adminPassword, cardSlot)
        {
        }

        private TremolZfpFiscalDevice(TremolZfpProtocol protocol, string password, int operatorNo, string adminPassword, string cardSlot)
            : base(protocol)
        {
            this.protocol = protocol;
            this.password = password;
            this.operatorNo = operatorNo;
            this.adminPassword = adminPassword;
            this.cardSlot = cardSlot;
        }

        private string[] Cmd(byte cmd, params object[] fields)
        {
            var r = protocol.Send(cmd, string.Join(";", fields), 1000, 30000);
            if (!r.Ok) throw new FiscalProtocolException("Грешка на устройството: " + r.Error);
            // A null or empty reply gives one empty field, so callers reading [0] get "" instead
            // of an index error.
            return (r.Data ?? "").Split(';');
        }

        /// <summary>The names of the payment slots, slot 0 (cash) first.</summary>
        public string[] ReadPaymentNames() => Cmd(0x64).Select(n => n.Trim()).ToArray();

        /// <summary>The first slot from 1 to <paramref name="lastSlot"/> named for cards, or null.</summary>
        public string FindPaymentSlot(int lastSlot)
        {
            var names = ReadPaymentNames();
            // Slot 0 is skipped, and the loop stops at lastSlot or at the end of the names. Names
            // are compared upper-cased: names {"", "ЧЕК", "Карта"} return "2".
            for (int i = 1; i <= lastSlot && i < names.Length; i++)
            {
                string n = names[i].ToUpperInvariant();
                if (n.Contains("КАРТ") || n.Contains("CARD")) return i.ToString();
            }
            return null;
        }

        public override FiscalDeviceInfo GetInfo()
        {
            // The first reply's field 0 is the serial and field 1 the fiscal memory. The second
            // reply's fields 3 and 4 give model and firmware, with fallbacks when the reply is
            // shorter.
            var numbers = Cmd(0x60);
            var version = Cmd(0x21);
            return new FiscalDeviceInfo
            {
                SerialNumber = numbers[0].Trim(),
                FiscalMemoryNumber = numbers.Length > 1 ? numbers[1].Trim() : null,
                Model = version.Length > 3 ? version[3].Trim() : "Tremol",
                Firmware = version.Length > 4 ? version[4].Trim() : "",
            };
        }

        /// <summary>Status byte 1 bit 0: no paper; byte 2 bits 0, 1, 2: fiscal, storno, service receipt open.</summary>
        public override FiscalStatusInfo ReadStatus()
        {
            // Calls the protocol directly because the status is read by character position, not as
            // ";" fields; at least three characters are needed for s[1] and s[2].
            var r = protocol.Send(0x20, "", 1000, 3000);
            if (!r.Ok || r.Data == null || r.Data.Length < 3) throw new FiscalProtocolException("Грешка на устройството: " + r.Error);
            string s = r.Data;
            // When several bits are set, fiscal wins over storno, and storno over service.
            string kind = (s[2] & 1) != 0 ? "фискален" : (s[2] & 2) != 0 ? "сторно" : (s[2] & 4) != 0 ? "служебен" : null;
            return new FiscalStatusInfo
            {
                PaperOk = (s[1] & 1) == 0,
                ReceiptOpen = kind != null,
                OpenReceiptKind = kind,
                RawStatus = DatecsProtocol.Hex(s.Select(c => (byte)c)),
                LastDocNo = LastDocNo(),
            };
        }

        /// <summary>
        /// The first reply field as a number; a non-numeric field throws FormatException.
        /// </summary>
        protected override long LastDocNo() => long.Parse(Cmd(0x71)[0].Trim());

        public override FiscalTotals ReadTotals()
        {
            // Field 0 is the Z report count, followed by up to eight VAT group totals; the cash in
            // the drawer comes from a separate command.
            var day = Cmd(0x6D);
            return new FiscalTotals { ZReportCount = int.Parse(day[0].Trim()), VatGroupTotalsCents = Sums(day.Skip(1)), CashInDrawerCents = Cents(Cmd(0x6E)[0]) };
        }

        public override DateTime ReadClock() => ParseClock(Cmd(0x68)[0]);

        public override void SetClock(DateTime time) => Cmd(0x48, Clock(time));

        public override void OpenReceipt(FiscalReceiptType type, string operatorPassword, string unp)
        {
            // A null password falls back to the configured one. The reply fields are joined again
            // with ";" and kept for the receipt result.
            OpenRaw = string.Join(";", Cmd(0x30, operatorNo, operatorPassword ?? password, 0, 0, 0, unp ?? ""));
            OpenUnp = unp;
        }

        public override void OpenStornoReceipt(FiscalReceiptType type, string operatorPassword, StornoDocument doc)
        {
            // Sends the storno code from DatecsFiscalDevice.StornoCode, followed by the original
            // document's number, time, fiscal memory and UNP.
            OpenRaw = string.Join(";", Cmd(0x32, operatorNo, operatorPassword ?? password, 0, 0, 0, DatecsFiscalDevice.StornoCode(doc.Type),
                doc.OrigDocNo, Clock(doc.OrigDateTime), doc.OrigFiscalMemoryNo, doc.OrigUnp ?? ""));
            // The receipt result carries the storno's new UNP, not the original one.
            OpenUnp = doc.NewUnp;
        }

        public override void AddNonFiscalText(string text) => Cmd(0x37, Cut(text));

        public override void AddSaleLine(string name, char vat, long unitPriceMicro, decimal qty, long discountCents = 0)
            => Cmd(0x31, FiscalCapabilities.ItemName(name, Capabilities.ItemNameMax), "АБВГДЕЖЗ"[VatIndex(vat)], Price(unitPriceMicro), Qty(qty), Money(-discountCents));

        /// <summary>A correction: the same sale with a negative quantity.</summary>
        public override void VoidSaleLine(string name, char vat, long unitPriceMicro, decimal qty)
            => Cmd(0x31, FiscalCapabilities.ItemName(name, Capabilities.ItemNameMax), "АБВГДЕЖЗ"[VatIndex(vat)], Price(unitPriceMicro), Qty(-qty), Money(0));

        public override FiscalSubtotal ReadSubtotal()
        {
            // With a first field of 0 the command only reads; the reply's field 0 is the total and
            // the rest are the group amounts, А first.
            var f = Cmd(0x33, 0, 0, Money(0));
            return Subtotal(string.Join(";", f), f[0], f.Skip(1));
        }

        /// <summary>
        /// The same command with a first field of 1 applies the amount: positive raises the total,
        /// negative lowers it.
        /// </summary>
        public override void AdjustSubtotal(long cents) => Cmd(0x33, 1, 0, Money(cents));

        public override void Payment(PaymentKind kind, long cents)
        {
            // Rejected before anything is sent to the device.
            if (kind == PaymentKind.Credit) throw new NotSupportedException("Устройството няма плащане с кредит.");
            // Cash uses slot 0 and voucher slot 2. A card uses cardSlot, searched in slots 1..7
            // when unset; if no slot is named for cards it falls back to "7". The assignment keeps
            // even that fallback.
            string slot = kind == PaymentKind.Cash ? "0" : kind == PaymentKind.Voucher ? "2" : cardSlot ?? (cardSlot = FindPaymentSlot(7) ?? "7");
            Cmd(0x35, slot, 0, Money(cents));
        }

        public override FiscalReceiptResult CloseReceipt()
        {
            Cmd(0x38);
            // The receipt number is the last document number read after the close; the raw close
            // reply and the till stay empty.
            return Closed(LastDocNo(), null, operatorNo, null);
        }

        public override void CancelReceipt()
        {
            Cmd(0x39);
            // Closed is never reached for a cancelled receipt, so the open state is cleared here.
            OpenUnp = OpenRaw = null;
        }

        protected override void OpenServiceSlip() => Cmd(0x2E, operatorNo, password);

        /// <summary>
        /// Not cut here: PrintServiceSlip already cuts each line before calling this.
        /// </summary>
        protected override void ServiceSlipText(string text) => Cmd(0x37, text);

        protected override void CloseServiceSlip() => Cmd(0x2F);

        /// <summary>
        /// The sign goes into the amount, so cash out of 1250 cents is sent as "-12.50", with an
        /// empty text.
        /// </summary>
        protected override void ServiceCashMove(long signedCents) => ServiceCash(signedCents, "");

        public void ServiceCash(long signedCents, string text) => Cmd(0x3B, operatorNo, password, Money(signedCents), Cut(text ?? ""));

        public override void PrintXReport() => Cmd(0x7C, "X");

        /// <summary>
        /// An empty string is sent when no admin password was given.
        /// </summary>
        public override void PrintZReport() => Cmd(0x7C, "Z", adminPassword ?? "");

        /// <summary>Selects the document, then reads its printed lines one by one ("P;text" … "F").</summary>
        public override KlenDocument ReadKlenDocument(long number)
        {
            // Selecting the document returns its type in field 0.
            int docType = int.Parse(Cmd(0x7E, 0, number)[0].Trim());
            var lines = new List<string>();
            // Each follow-up request returns one printed line; the fields after "P" are joined
            // again, so "P;ХЛЯБ" adds "ХЛЯБ" and a ";" inside the text survives.
            for (string[] f; (f = Cmd(0x7E, 1))[0] == "P";)
                lines.Add(string.Join(";", f.Skip(1)));
            return KlenDocument.Parse(number, docType, lines);
        }
    }
}
