namespace Torvetia.Core.Services
{
    /// <summary>Формати на количеството в полето за въвеждане (InvariantCulture).</summary>
    public static class Format
    {
        /// <summary>Текущото количество: без излишни нули („1“, „1.5“).</summary>
        public const string QtyFormat = "0.###";

        /// <summary>Прочетено тегло: винаги до грам („0.235“).</summary>
        public const string QtyInputFormat = "0.000";
    }
}
