namespace Torvetia.Core.Services
{
    /// <summary>Името на програмата в заглавия и писма.</summary>
    public static class AppName
    {
        public const string Full = "Сметалото";
    }
}
