/*
 * Holds two internal constant version strings, a minimum version and a product version.
 */
namespace App.Printing;

internal class VersionInfo
{
    internal const string MinimumVersion = "5.7.0";

    internal const string ProductVersion = "6.8.0.0";
}
