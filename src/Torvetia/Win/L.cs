namespace Torvetia.Win
{
    /// <summary>Текстовете на интерфейса, търсени по изходния им текст; без превод връща самия текст.</summary>
    public static class L
    {
        public static string s(string text) => text;
    }
}
