/*
 * Models the result of a card-terminal operation: PaymentState gives the outcome, CardEntry how
 * the card was read, and CardResult the terminal's reply fields. Declined and Unknown build
 * results carrying only an outcome and text. ReceiptLines turns any result into labelled lines and
 * skips fields that are absent.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Torvetia.Core.Models
{
    /// <summary>Състояние на плащане с карта; 0 = още не е решено (SalePayment.State).</summary>
    public enum PaymentState
    {
        Pending = 0,
        Accepted = 1,
        Declined = 2,
        Unknown = 3,
    }

    /// <summary>Начин на четене на картата; числата съвпадат с тези на терминала.</summary>
    public enum CardEntry
    {
        Unknown = 0,
        Chip = 1,
        Contactless = 2,
        Magstripe = 3,
    }

    /// <summary>Резултат от операция на картовия терминал.</summary>
    public sealed class CardResult
    {
        public PaymentState Outcome { get; set; }
        /// <summary>
        /// Only Accepted counts as approved; Pending, Declined and Unknown all give false.
        /// </summary>
        public bool Approved { get { return Outcome == PaymentState.Accepted; } }
        public long AmountCents { get; set; }
        public string AuthCode { get; set; }
        public string Rrn { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string Scheme { get; set; }
        public string MaskedPan { get; set; }
        public string Aid { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Nullable so that a missing number leaves the STAN line off the receipt instead of
        /// printing 0.
        /// </summary>
        public int? Stan { get; set; }
        public CardEntry Entry { get; set; }
        public string TerminalTime { get; set; }
        public string ResultCode { get; set; }
        public string ResultText { get; set; }
        public string DetailJson { get; set; }

        /// <summary>
        /// The amount stays 0 and the other fields stay null. ReceiptLines on such a result gives
        /// only "Сума: 0.00" and "НЕОДОБРЕНА".
        /// </summary>
        public static CardResult Declined(string text, string code = null)
        {
            return new CardResult { Outcome = PaymentState.Declined, ResultText = text, ResultCode = code };
        }

        public static CardResult Unknown(string text)
        {
            return new CardResult { Outcome = PaymentState.Unknown, ResultText = text };
        }

        /// <summary>Редовете на бележката от терминала (печатат се като нефискален текст).</summary>
        public IEnumerable<string> ReceiptLines()
        {
            var lines = new List<string>();
            Add(lines, "ПЛАЩАНЕ С КАРТА", Scheme);
            Add(lines, "Карта", MaskedPan);
            // This line is always present because its value is never empty. For example, 12345
            // cents gives "123.45", followed by the currency only when Currency is set. The
            // invariant culture keeps the dot as the separator.
            Add(lines, "Сума", (AmountCents / 100m).ToString("0.00", CultureInfo.InvariantCulture) + (Currency != null ? " " + Currency : ""));
            Add(lines, "Терминал", TerminalId);
            Add(lines, "Търговец", MerchantId);
            Add(lines, "AID", Aid);
            Add(lines, "Авт. код", AuthCode);
            Add(lines, "RRN", Rrn);
            Add(lines, "STAN", Stan.HasValue ? Stan.Value.ToString(CultureInfo.InvariantCulture) : null);
            Add(lines, "Време", TerminalTime);
            // The verdict is added unconditionally as the last line.
            lines.Add(Approved ? "ОДОБРЕНА" : "НЕОДОБРЕНА");
            return lines;
        }

        private static void Add(List<string> lines, string label, string value)
        {
            // A null or empty value drops the whole labelled line, so no bare label is printed.
            if (!string.IsNullOrEmpty(value)) lines.Add(label + ": " + value);
        }
    }
}
