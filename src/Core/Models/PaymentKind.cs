namespace Torvetia.Core.Models
{
    /// <summary>How a sale is paid; the value is stored as the payment's kind (0 = cash).</summary>
    public enum PaymentKind
    {
        Cash = 0,
        Card = 1,
        Voucher = 2,
        Credit = 6,
    }
}
