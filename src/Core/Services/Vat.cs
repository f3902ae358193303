namespace Torvetia.Core.Services
{
    /// <summary>Данъчните групи на фискалното устройство.</summary>
    public static class Vat
    {
        /// <summary>Група „Б“ — стандартната ставка 20 %; в нея отива ред без група.</summary>
        public const string Standard20 = "Б";
    }
}
