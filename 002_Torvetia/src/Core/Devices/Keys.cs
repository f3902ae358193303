namespace Torvetia.Devices
{
    /// <summary>Ключове на настройките на кантара.</summary>
    public static class Keys
    {
        public const string IdGlobal = "Scale";
        public const string ScaleNo = "ScaleNo";
    }
}
