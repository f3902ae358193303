// Stand-in for the Datecs card terminal library (namespace Datecs): the tag list of a transaction
// record (TLV), its reading (Transaction) and the end-of-day report text (ReceiptFormat), for the
// records that the stand-in terminal in DatecsPay.cs makes. Tags: EMV ones where EMV has one
// (amount 9F02, date 9A, time 9F21, sequence 9F41, terminal 9F1C, merchant 9F16, AID 4F, auth code
// 89), the stand-in's own DFxx ones for the rest.
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Datecs
{
    public sealed class TLV
    {
        public uint tag;
        public byte[] data;

        public TLV(uint tag, byte[] data)
        {
            this.tag = tag;
            this.data = data;
        }

        public string StringValue { get { return Encoding.UTF8.GetString(data ?? new byte[0]); } }

        public static TLV findLastTag(uint tag, TLV[] tags)
        {
            return tags == null ? null : tags.LastOrDefault(t => t != null && t.tag == tag);
        }
    }

    public sealed class Transaction
    {
        internal const uint TagResult = 0xDF05, TagCurrency = 0xDF27, TagNumber = 0x9F41, TagDate = 0x9A, TagTime = 0x9F21;
        internal const uint TagAmount = 0x9F02, TagTerminalId = 0x9F1C, TagMerchantId = 0x9F16, TagAid = 0x4F, TagAuthCode = 0x89;
        internal const uint TagErrorCode = 0xDF01, TagErrorMessage = 0xDF02, TagHostError = 0xDF03, TagInterface = 0xDF04;
        internal const uint TagScheme = 0xDF06, TagMaskedPan = 0xDF07, TagRrn = 0xDF08;

        private readonly TLV[] _tags;

        public Transaction(TLV[] tags) { _tags = tags ?? new TLV[0]; }

        public TRANSACTION_RESULT GetResult() { var t = Find(TagResult); return t == null || t.data.Length == 0 ? TRANSACTION_RESULT.ERROR : (TRANSACTION_RESULT)t.data[0]; }

        public bool IsSuccessful() { return GetResult() == TRANSACTION_RESULT.APPROVED && GetErrorCode() == 0 && GetHostErrorCode() == 0; }

        public int GetAmountInt() { var d = Digits(TagAmount); return d == null ? 0 : int.Parse(d, CultureInfo.InvariantCulture); }

        public string GetSequenceCounter() { return Digits(TagNumber); }

        public DateTime GetDate()
        {
            return DateTime.ParseExact(Digits(TagDate) + Digits(TagTime), "yyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public string GetHostAuthorizationCode() { return Text(TagAuthCode); }

        public string GetHostReferenceNumber() { return Text(TagRrn); }

        public string GetTerminalID() { return Text(TagTerminalId); }

        public string GetTerminalMerchantID() { return Text(TagMerchantId); }

        public string GetCardScheme() { return Text(TagScheme); }

        public string GetMaskedPAN() { return Text(TagMaskedPan); }

        public string GetApplicationIdentifier()
        {
            var t = Find(TagAid);
            return t == null ? null : string.Concat(t.data.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        }

        public PAYMENT_INTERFACE GetPaymentInterface() { var t = Find(TagInterface); return t == null ? PAYMENT_INTERFACE.PAYMENT_INTERFACE_UNKNOWN : (PAYMENT_INTERFACE)t.data[0]; }

        public int GetHostErrorCode() { return Number(TagHostError); }

        public int GetErrorCode() { return Number(TagErrorCode); }

        public string GetErrorMessage() { return Text(TagErrorMessage); }

        internal static byte[] Bcd(string digits)
        {
            var b = new byte[digits.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)((digits[2 * i] - '0') << 4 | (digits[2 * i + 1] - '0'));
            return b;
        }

        private TLV Find(uint tag) { return TLV.findLastTag(tag, _tags); }

        private string Text(uint tag) { var t = Find(tag); return t == null ? null : t.StringValue; }

        private string Digits(uint tag) { var t = Find(tag); return t == null ? null : string.Concat(t.data.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))); }

        private int Number(uint tag) { var t = Find(tag); return t == null ? 0 : t.data.Aggregate(0, (v, b) => v << 8 | b); }
    }

    public sealed class ReceiptFormat
    {
        /// <summary>The end-of-day report: one line per record when withRecords, then the totals.</summary>
        public string FormatDailyReport(TLV[][] report, bool withRecords)
        {
            var sb = new StringBuilder("КРАЙ НА ДЕНЯ\n");
            int approved = 0;
            long sum = 0;
            foreach (var tags in report ?? new TLV[0][])
            {
                var t = new Transaction(tags);
                if (t.IsSuccessful()) { approved++; sum += t.GetAmountInt(); }
                if (withRecords)
                    sb.Append(t.GetSequenceCounter()).Append(' ').Append((t.GetAmountInt() / 100m).ToString("0.00", CultureInfo.InvariantCulture))
                      .Append(' ').Append(t.GetResult()).Append('\n');
            }
            sb.Append("Записи: ").Append(report == null ? 0 : report.Length).Append('\n');
            sb.Append("Одобрени: ").Append(approved).Append(", сума ").Append((sum / 100m).ToString("0.00", CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }
    }
}
