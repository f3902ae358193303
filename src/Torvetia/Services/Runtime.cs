using App.Printing;

namespace Torvetia.Services
{
    /// <summary>Версията на тази програма — с нея се сравняват разрешенията на модулите.</summary>
    public static class Runtime
    {
        public static string Version => VersionInfo.ProductVersion;
    }
}
