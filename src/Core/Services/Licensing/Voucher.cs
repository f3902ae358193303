namespace Torvetia.Core.Services.Licensing
{
    /// <summary>
    /// Ваучер по телефона: "номер.дни.подпис". Подписът на производителя е върху номера, дните и
    /// 24-битовия код на компютъра; всеки номер важи веднъж (DemoAnchor.UsedVoucherIndexes).
    /// </summary>
    public sealed class Voucher
    {
        public int Index { get; private set; }
        public int Days { get; private set; }
        public string Signature { get; private set; }

        /// <summary>Кратък код на компютъра от трите 16-битови части на отпечатъка.</summary>
        public static int Machine24(int board16, int machine16, int install16)
            => (board16 ^ (machine16 << 4) ^ (install16 << 8)) & 0xFFFFFF;

        public static Voucher Parse(string text, out string error)
        {
            error = null;
            var parts = (text ?? "").Trim().Split('.');
            int index, days;
            if (parts.Length != 3 || !int.TryParse(parts[0], out index) || !int.TryParse(parts[1], out days) || days <= 0 || parts[2].Length == 0)
            {
                error = "Ваучерът не е във вида номер.дни.подпис.";
                return null;
            }
            return new Voucher { Index = index, Days = days, Signature = parts[2] };
        }

        public bool IsSignedFor(int machine24)
            => CryptoHelper.VerifySignature("voucher|" + Index + "|" + Days + "|" + machine24, Signature, "voucher");
    }
}
