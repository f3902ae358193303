/*
 * Fills the fiscal device interface for a device that could not be reached. Each operation that
 * reads, prints or changes something throws a FiscalProtocolException carrying the reason given at
 * construction. Capabilities and Dispose are the only members that do not throw.
 */
using System;
using System.Collections.Generic;
using Torvetia.Core.Models;

namespace Torvetia.Fiscal
{
    /// <summary>Stands for a device that could not be reached: every call is refused with the reason.</summary>
    public sealed class UnavailableFiscalDevice : IFiscalDevice
    {
        /// <summary>
        /// Appended after a fixed prefix in every refusal message; a null reason leaves the prefix
        /// alone.
        /// </summary>
        private readonly string reason;

        public UnavailableFiscalDevice(string reason) { this.reason = reason; }

        /// <summary>
        /// Readable without throwing. It holds whatever a new FiscalCapabilities defaults to.
        /// </summary>
        public FiscalCapabilities Capabilities { get; } = new FiscalCapabilities();

        /// <summary>
        /// Builds a fresh exception for each call; the members throw it, so none returns a value.
        /// </summary>
        private Exception Refused() => new FiscalProtocolException("Фискалното устройство не е достъпно: " + reason);

        /// <summary>
        /// Read-only queries throw too, so no default value can pass for real device data.
        /// </summary>
        public FiscalDeviceInfo GetInfo() => throw Refused();
        public FiscalStatusInfo ReadStatus() => throw Refused();
        public FiscalTotals ReadTotals() => throw Refused();
        public FiscalCard ReadCard() => throw Refused();
        public DateTime ReadClock() => throw Refused();
        public void SetClock(DateTime time) => throw Refused();
        public void OpenReceipt(FiscalReceiptType type, string operatorPassword, string unp) => throw Refused();
        public void OpenStornoReceipt(FiscalReceiptType type, string operatorPassword, StornoDocument doc) => throw Refused();
        public void AddNonFiscalText(string text) => throw Refused();
        public void AddSaleLine(string name, char vat, long unitPriceMicro, decimal qty, long discountCents = 0) => throw Refused();
        public void VoidSaleLine(string name, char vat, long unitPriceMicro, decimal qty) => throw Refused();
        public FiscalSubtotal ReadSubtotal() => throw Refused();
        public void AdjustSubtotal(long cents) => throw Refused();
        public void Payment(PaymentKind kind, long cents) => throw Refused();
        public FiscalReceiptResult CloseReceipt() => throw Refused();
        public void CancelReceipt() => throw Refused();
        public void PrintServiceSlip(IEnumerable<string> lines, string title) => throw Refused();
        public void ServiceCashIn(long cents) => throw Refused();
        public void ServiceCashOut(long cents) => throw Refused();
        public void PrintXReport() => throw Refused();
        public void PrintZReport() => throw Refused();
        public KlenDocument ReadKlenDocument(long number) => throw Refused();
        public KlenDocument ReadKlenLastDocument() => throw Refused();
        /// <summary>
        /// There is no transport to release, so this does nothing and never throws.
        /// </summary>
        public void Dispose() { }
    }
}
