/*
 * Simulates a fiscal device in memory. Sale, void, adjustment and payment calls change
 * per-instance counters for the open document, and closing adds them to static day totals, drawer
 * cash and a journal that every instance shares under one lock. Each document kind goes through
 * Open and Store: receipts, storno receipts, service slips, cash moves and X/Z reports. So each
 * instance has at most one open document, and each stored document gets the next journal number.
 * ReadKlenDocument and LastDocNo read that journal back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Models;

namespace Torvetia.Fiscal
{
    /// <summary>
    /// The demo device: prints nothing, and keeps the receipt numbers, the day's totals, the cash
    /// and the journal in memory for as long as the program runs (shared by every demo instance).
    /// </summary>
    public sealed class DemoFiscalDevice : FiscalDeviceBase
    {
        private const string Serial = "DM000000", Memory = "00000000";
        private static readonly object Gate = new object();
        private static readonly List<KlenDocument> Journal = new List<KlenDocument>();
        /// <summary>
        /// One total per VAT group, indexed as the letters АБВГДЕЖЗ. Storno receipts subtract from
        /// it, and a Z report clears it.
        /// </summary>
        private static readonly long[] Day = new long[8];
        private static long cash;
        private static int zReports;

        /// <summary>
        /// Fields for the open document, owned by one instance and not locked. Open resets them,
        /// and Store or CancelReceipt clears the open document.
        /// </summary>
        private KlenDocument open;
        private List<string> text;
        private long[] groups;
        private long paid, cashPaid;

        public DemoFiscalDevice() : base(null) { Capabilities.SupportsCreditPayment = true; }

        public override FiscalDeviceInfo GetInfo()
            => new FiscalDeviceInfo { Model = "DEMO", SerialNumber = Serial, FiscalMemoryNumber = Memory, Firmware = "демо" };

        public override FiscalStatusInfo ReadStatus()
            => new FiscalStatusInfo { ReceiptOpen = open != null, OpenReceiptKind = open == null ? null : Kind(open.DocType), LastDocNo = LastDocNo(), RawStatus = "демо" };

        private static string Kind(int docType) => docType == KlenDocument.Receipt ? "фискален" : docType == KlenDocument.Storno ? "сторно" : "служебен";

        /// <summary>
        /// Journal numbers run from 1 with no gaps, so the count is also the last number.
        /// </summary>
        protected override long LastDocNo() { lock (Gate) return Journal.Count; }

        public override FiscalTotals ReadTotals()
        {
            // The totals are cloned, so callers cannot change the shared array.
            lock (Gate) return new FiscalTotals { VatGroupTotalsCents = (long[])Day.Clone(), CashInDrawerCents = cash, ZReportCount = zReports };
        }

        /// <summary>The demo's clock is the computer's.</summary>
        public override DateTime ReadClock() => DateTime.Now;

        public override void SetClock(DateTime time) { }

        public override void OpenReceipt(FiscalReceiptType type, string operatorPassword, string unp) => Open(KlenDocument.Receipt, unp);

        public override void OpenStornoReceipt(FiscalReceiptType type, string operatorPassword, StornoDocument doc)
        {
            Open(KlenDocument.Storno, doc.NewUnp);
            text.Add("СТОРНО на документ " + doc.OrigDocNo + " от " + doc.OrigDateTime.ToString("dd.MM.yyyy HH:mm"));
        }

        private void Open(int docType, string unp)
        {
            if (open != null) throw new FiscalProtocolException("Има отворен бон.");
            // Refusing a second Open also stops a report, service slip or cash move while a
            // receipt is open on this instance.
            open = new KlenDocument { DocType = docType, Unp = unp, FiscalMemoryNo = Memory, Time = DateTime.Now };
            text = new List<string>();
            if (unp != null) text.Add("УНП: " + unp);
            groups = new long[8];
            paid = cashPaid = 0;
        }

        private void NeedFiscal()
        {
            if (open == null || open.DocType == KlenDocument.Service) throw new FiscalProtocolException("Няма отворен фискален бон.");
        }

        public override void AddNonFiscalText(string text)
        {
            if (open == null) throw new FiscalProtocolException("Няма отворен бон.");
            this.text.Add(Cut(text));
        }

        public override void AddSaleLine(string name, char vat, long unitPriceMicro, decimal qty, long discountCents = 0)
        {
            NeedFiscal();
            int g = VatIndex(vat);
            // The price is in 1/10000 cent: 1.50 gives 1500000, and with qty 2 that is 300 cents
            // before LineRounding. The discount is then subtracted, so a negative discount adds.
            long amount = FiscalRoundingProbe.Round(unitPriceMicro * qty / 10000m, Capabilities.LineRounding) - discountCents;
            groups[g] += amount;
            name = FiscalCapabilities.ItemName(name, Capabilities.ItemNameMax);
            open.Lines.Add(new KlenSaleLine { Name = name, VatLetter = "АБВГДЕЖЗ"[g], Qty = qty, UnitPriceCents = (long)Math.Round(unitPriceMicro / 10000m) });
            text.Add(Qty(qty) + " x " + Price(unitPriceMicro));
            // The name is padded to Columns - 12, the amount to 10, and a space and the letter
            // follow, so a fitting line takes exactly Columns characters.
            text.Add(name.PadRight(Capabilities.Columns - 12) + Money(amount).PadLeft(10) + " " + "АБВГДЕЖЗ"[g]);
        }

        public override void VoidSaleLine(string name, char vat, long unitPriceMicro, decimal qty)
        {
            NeedFiscal();
            int g = VatIndex(vat);
            long amount = FiscalRoundingProbe.Round(unitPriceMicro * qty / 10000m, Capabilities.LineRounding);
            // A void cannot take a group below zero. It changes only the group total and the text,
            // not the stored sale lines.
            if (amount > groups[g]) throw new FiscalProtocolException("Корекцията е по-голяма от продаденото.");
            groups[g] -= amount;
            text.Add("КОРЕКЦИЯ " + FiscalCapabilities.ItemName(name, Capabilities.ItemNameMax) + " -" + Money(amount));
        }

        public override FiscalSubtotal ReadSubtotal()
        {
            NeedFiscal();
            var s = new FiscalSubtotal { TotalCents = groups.Sum(), Raw = string.Join(",", groups) };
            for (int i = 0; i < 8; i++)
                if (groups[i] != 0) s.ByVat["АБВГДЕЖЗ"[i]] = groups[i];
            return s;
        }

        /// <summary>The difference goes to the largest group.</summary>
        public override void AdjustSubtotal(long cents)
        {
            NeedFiscal();
            // On a tie, the first group holding the largest total gets the difference.
            groups[Array.IndexOf(groups, groups.Max())] += cents;
            text.Add((cents > 0 ? "НАДБАВКА " : "ОТСТЪПКА ") + Money(cents));
        }

        public override void Payment(PaymentKind kind, long cents)
        {
            NeedFiscal();
            paid += cents;
            // Every payment kind counts towards paid. Only cash is tracked separately, for the
            // drawer.
            if (kind == PaymentKind.Cash) cashPaid += cents;
            text.Add(kind + " " + Money(cents));
        }

        public override FiscalReceiptResult CloseReceipt()
        {
            NeedFiscal();
            long total = groups.Sum();
            if (paid < total) throw new FiscalProtocolException("Бонът не е платен.");
            int sign = open.DocType == KlenDocument.Storno ? -1 : 1;
            text.Add("ОБЩА СУМА " + Money(total));
            lock (Gate)
            {
                for (int i = 0; i < 8; i++) Day[i] += sign * groups[i];
                // The change is given from the cash.
                cash += sign * (cashPaid - Math.Min(cashPaid, paid - total));
            }
            OpenUnp = open.Unp;
            // Store must run after OpenUnp is read, because it clears the open document. Operator
            // and till are both given as 1.
            return Closed(Store(), null, 1, 1);
        }

        /// <summary>Puts the open document in the journal under the next number.</summary>
        private long Store()
        {
            // The time stamp and fiscal memory number close the raw text, as on a printed receipt.
            open.RawText = string.Join("\n", text) + "\n" + open.Time.ToString("dd.MM.yyyy HH:mm:ss") + "\nФП " + Memory;
            var doc = open;
            open = null;
            lock (Gate)
            {
                Journal.Add(doc);
                // The number is the count after the add, so with several instances the numbers
                // interleave but stay unique.
                return doc.ReceiptNo = Journal.Count;
            }
        }

        public override void CancelReceipt() { open = null; }

        protected override void OpenServiceSlip() => Open(KlenDocument.Service, null);

        protected override void ServiceSlipText(string text) => this.text.Add(text);

        protected override void CloseServiceSlip() => Store();

        protected override void ServiceCashMove(long signedCents)
        {
            lock (Gate)
            {
                // The drawer cannot go below zero. The check and the change share the lock, so two
                // instances cannot both take the same cash.
                if (cash + signedCents < 0) throw new FiscalProtocolException("В касата няма толкова пари.");
                cash += signedCents;
            }
            Open(KlenDocument.Service, null);
            text.Add((signedCents > 0 ? "СЛУЖЕБНО ВЪВЕДЕНИ " : "СЛУЖЕБНО ИЗВЕДЕНИ ") + Money(Math.Abs(signedCents)));
            Store();
        }

        public override void PrintXReport() => Report("X ОТЧЕТ");

        public override void PrintZReport()
        {
            // The report prints the day totals before they are counted and cleared.
            Report("Z ОТЧЕТ");
            lock (Gate)
            {
                zReports++;
                Array.Clear(Day, 0, Day.Length);
            }
        }

        private void Report(string title)
        {
            Open(KlenDocument.Report, null);
            text.Add(title);
            lock (Gate)
                for (int i = 0; i < 8; i++) text.Add("АБВГДЕЖЗ"[i] + " " + Money(Day[i]));
            Store();
        }

        public override KlenDocument ReadKlenDocument(long number)
        {
            lock (Gate)
                return Journal.FirstOrDefault(d => d.ReceiptNo == number) ?? throw new FiscalProtocolException("Няма документ № " + number + ".");
        }
    }
}
