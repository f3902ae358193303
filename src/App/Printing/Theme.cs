namespace App.Printing;

/// <summary>Шрифтът и фонът на прозорците, които се строят в код.</summary>
internal static class Theme
{
    public const string FontFamily = "Segoe UI";

    /// <summary>Ключът на четката за фон в ресурсите на приложението.</summary>
    public const string BgKey = "BrushBgAlt";
}
