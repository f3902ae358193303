namespace Torvetia.Core.Services
{
    /// <summary>Мерните единици на артикулите.</summary>
    public static class Units
    {
        public const string Kg = "кг";
        private const string Piece = "бр.";

        /// <summary>Позната единица се изписва по един начин („kg“ → „кг“, „pcs“ → „бр.“); друга остава, както е набрана.</summary>
        public static string Normalize(string unit)
        {
            var t = (unit ?? "").Trim();
            switch (t.TrimEnd('.').ToLowerInvariant())
            {
                case "кг": case "kg": return Kg;
                case "бр": case "брой": case "pcs": case "pc": case "шт": return Piece;
                default: return t;
            }
        }

        /// <summary>Продава се на тегло.</summary>
        public static bool IsWeight(string unit) => Normalize(unit) == Kg;

        /// <summary>Продава се на бройки — само цяло количество.</summary>
        public static bool IsCountable(string unit) => Normalize(unit) == Piece;
    }
}
