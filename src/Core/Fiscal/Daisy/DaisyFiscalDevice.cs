using System;
using Torvetia.Core.Models;
using Torvetia.Fiscal.Datecs;

namespace Torvetia.Fiscal.Daisy
{
    /// <summary>
    /// A Daisy cash register: the Datecs protocol and command set (code page 1251), with the tax
    /// group sent as its number and card payments under their own payment code.
    /// </summary>
    public sealed class DaisyFiscalDevice : DatecsFiscalDevice
    {
        private readonly char taxGroup, slipType;

        /// <param name="taxGroup">The group number sent for a letter outside А..З.</param>
        /// <param name="slipType">The payment code of a card (slip) payment.</param>
        public DaisyFiscalDevice(IFiscalTransport transport, string password, int operatorNo, Action<string> log, char taxGroup, char slipType)
            : base(new DatecsProtocol(transport, 1251, log), password, 1, operatorNo, DatecsVariant.CashRegister)
        {
            this.taxGroup = taxGroup;
            this.slipType = slipType;
        }

        protected override string VatCode(char vat)
        {
            int i = "АБВГДЕЖЗ".IndexOf(char.ToUpperInvariant(vat));
            if (i < 0) i = "ABCDEFGH".IndexOf(char.ToUpperInvariant(vat));
            return i < 0 ? taxGroup.ToString() : (i + 1).ToString();
        }

        protected override char PayCode(PaymentKind kind)
            => kind == PaymentKind.Cash || kind == PaymentKind.Credit || kind == PaymentKind.Voucher ? base.PayCode(kind) : slipType;
    }
}
