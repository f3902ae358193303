using System;
using System.Collections.Generic;
using Torvetia.Core.Models;

namespace Torvetia.Fiscal
{
    /// <summary>
    /// A fiscal device: receipts, storno, service documents, reports, clock and the electronic
    /// journal (КЛЕН). Amounts are in cents, unit prices in millionths (micro).
    /// </summary>
    public interface IFiscalDevice : IDisposable
    {
        FiscalCapabilities Capabilities { get; }

        FiscalDeviceInfo GetInfo();
        FiscalStatusInfo ReadStatus();
        FiscalTotals ReadTotals();
        FiscalCard ReadCard();
        DateTime ReadClock();
        void SetClock(DateTime time);

        /// <param name="operatorPassword">null: the operator password the device was built with.</param>
        void OpenReceipt(FiscalReceiptType type, string operatorPassword, string unp);
        void OpenStornoReceipt(FiscalReceiptType type, string operatorPassword, StornoDocument doc);
        void AddNonFiscalText(string text);
        void AddSaleLine(string name, char vat, long unitPriceMicro, decimal qty, long discountCents = 0);
        void VoidSaleLine(string name, char vat, long unitPriceMicro, decimal qty);
        FiscalSubtotal ReadSubtotal();
        /// <summary>Raises (positive) or lowers (negative) the open receipt's total by this many cents.</summary>
        void AdjustSubtotal(long cents);
        void Payment(PaymentKind kind, long cents);
        FiscalReceiptResult CloseReceipt();
        void CancelReceipt();

        /// <summary>A non-fiscal (service) receipt with these lines.</summary>
        void PrintServiceSlip(IEnumerable<string> lines, string title);
        void ServiceCashIn(long cents);
        void ServiceCashOut(long cents);
        void PrintXReport();
        void PrintZReport();

        KlenDocument ReadKlenDocument(long number);
        KlenDocument ReadKlenLastDocument();
    }

    /// <summary>A device with a card pinpad attached to it.</summary>
    public interface IFiscalPinpad
    {
        void PinpadEndOfDay();
        void PinpadReport();
        void PinpadCheck(bool full);
    }

    /// <summary>A device whose cash in/out document carries a text of its own.</summary>
    public interface IServiceCashText
    {
        /// <param name="signedCents">Positive: cash in; negative: cash out.</param>
        void ServiceCash(long signedCents, string text);
    }

    /// <summary>The line to the device: a serial port, the LAN, or a stand-in.</summary>
    public interface IFiscalTransport : IDisposable
    {
        void Write(byte[] data);

        /// <summary>The next byte, or -1 when none came within the timeout.</summary>
        int ReadByte(int timeoutMs);
    }

    public enum FiscalReceiptType
    {
        Sale = 0,
    }

    public enum FiscalLineNameMode
    {
        Name = 0,
        Print,
        Group,
        GroupTop,
    }

    public static class FiscalDevices
    {
        public const string None = "None";
    }

    /// <summary>The device reported an error: the command was refused and did nothing.</summary>
    public class FiscalProtocolException : Exception
    {
        public FiscalProtocolException(string message) : base(message) { }
    }

    /// <summary>An error of the pinpad attached to the fiscal device.</summary>
    public class FiscalPinpadException : Exception
    {
        public FiscalPinpadException(int code, bool resultUnknown, long amountCents, string cardLast)
            : base("Пинпад: " + Text(code) + " (" + code + ")")
        {
            Code = code;
            ResultUnknown = resultUnknown;
            AmountCents = amountCents;
            CardLast = cardLast ?? "";
        }

        public int Code { get; }

        /// <summary>The card may have been charged: the outcome of the transaction is not known.</summary>
        public bool ResultUnknown { get; }

        public long AmountCents { get; }

        public string CardLast { get; }

        public static string Text(int code)
        {
            switch (code)
            {
                case -111552: return "необходимо е приключване на деня на пинпада";
                case -111553: return "няма връзка с пинпада";
                case -111554: return "транзакцията е отказана";
                case -111555: return "няма връзка с банката";
                case -111556: return "неизвестен резултат от транзакцията";
                default: return "грешка на пинпада";
            }
        }
    }
}
