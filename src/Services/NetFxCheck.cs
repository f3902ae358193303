/*
 * Reads the installed .NET Framework 4 release number and, when it is below the 4.8 threshold,
 * explains this in a Yes/No dialog that offers either an offline installer found beside the caller
 * or the download page. InstalledRelease is the one source of the number, and Has48 and
 * EnsureOrExplain call it afresh each time, so a check made after the installer has run sees the
 * updated registry value. Describe only turns a release number into a version label for the
 * messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Torvetia.Services
{
    // .NET Framework 4.8 е задължителен. На нова машина или Windows без
    // ъпдейти може да липсва.
    public static class NetFxCheck
    {
        public const int Release48 = 528040;
        public const string OfflineInstallerName = "ndp48-x86-x64-allos-enu.exe";
        public const string DownloadUrl = "https://dotnet.microsoft.com/download/dotnet-framework/net48";

        public static int InstalledRelease()
        {
            int forced;
            // An integer in UITEST_NETFX_RELEASE replaces the registry read entirely; a missing or
            // non-numeric value falls through to the registry.
            if (int.TryParse(Environment.GetEnvironmentVariable("UITEST_NETFX_RELEASE"), out forced)) return forced; // UI-TEST кука

            // The 64-bit view is tried before the 32-bit one, and the first view holding an int
            // Release value wins; a missing key or an exception moves on to the next view.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        var v = k != null ? k.GetValue("Release") : null;
                        if (v is int) return (int)v;
                    }
                }
                catch (Exception) { }
            }
            // 0 means neither view had a usable value, which Describe reports with the oldest
            // label.
            return 0;
        }

        public static bool Has48 { get { return InstalledRelease() >= Release48; } }

        public static string Describe(int release)
        {
            // Thresholds go from highest to lowest, so the first match is the newest version the
            // release reaches; e.g. 461900 fails the 4.8.1 and 4.8 checks and returns "4.7.2".
            if (release >= 533320) return "4.8.1";
            if (release >= Release48) return "4.8";
            if (release >= 461808) return "4.7.2";
            if (release >= 461308) return "4.7.1";
            if (release >= 460798) return "4.7";
            if (release >= 394802) return "4.6.2";
            if (release >= 394254) return "4.6.1";
            if (release >= 393295) return "4.6";
            if (release >= 379893) return "4.5.2";
            if (release >= 378675) return "4.5.1";
            if (release >= 378389) return "4.5";
            return "4.0 или по-стара";
        }

        // offlineDir — папката, в която се търси ndp48-x86-x64-allos-enu.exe
        // за офлайн доинсталиране.
        // Връща true, ако средата е готова или е решено да се продължава.
        // blocking: true — без 4.8 не се продължава.
        public static bool EnsureOrExplain(string product, bool blocking, string offlineDir)
        {
            var cur = InstalledRelease();
            if (cur >= Release48) return true;

            // A null or empty offlineDir means no installer is looked for, and hasOffline then
            // selects the download wording and action.
            var installer = string.IsNullOrEmpty(offlineDir)
                ? null : Path.Combine(offlineDir, OfflineInstallerName);
            var hasOffline = installer != null && File.Exists(installer);

            var r = MessageBox.Show(
                product + " иска Microsoft .NET Framework 4.8 — безплатен компонент на Windows.\n" +
                "На този компютър е " + Describe(cur) + ".\n\n" +
                (hasOffline
                    ? "Инсталаторът на .NET 4.8 е до този файл. Да го пусна ли сега?\n" +
                      "(иска права на администратор; след него може да е нужен рестарт)\n\n"
                    : "Да отворя ли страницата на Microsoft за изтегляне?\n" +
                      "Без интернет или при проблем: обадете се на поддръжката.\n\n") +
                (blocking ? "Без .NET 4.8 инсталацията спира.\n"
                          : "Програмата ще продължи, но може да спре с грешка, докато .NET 4.8 липсва.\n") +
                "Поддръжка: 0800 000 000 · office@support.example",
                product + " — нужен е .NET Framework 4.8",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (r == MessageBoxResult.Yes)
            {
                try
                {
                    if (hasOffline)
                    {
                        var psi = new ProcessStartInfo(installer) { UseShellExecute = true };
                        using (var p = Process.Start(psi))
                            if (p != null) p.WaitForExit();
                        // The installer is waited for with no timeout, then the registry is read
                        // again; only a confirmed 4.8 returns true here, otherwise control reaches
                        // the final return.
                        if (Has48)
                        {
                            MessageBox.Show(".NET Framework 4.8 е инсталиран. Продължаваме. " +
                                "Ако Windows поиска рестарт — рестартирайте преди първото пускане на Сметалото.",
                                product, MessageBoxButton.OK, MessageBoxImage.Information);
                            return true;
                        }
                    }
                    else
                    {
                        // The download page is opened without waiting, so the result still depends
                        // only on blocking.
                        Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
                    }
                }
                catch (Exception) { }
            }

            // Reached on No, on any exception, after the download page, or when the installer did
            // not bring 4.8; non-blocking callers continue anyway.
            return !blocking;
        }
    }
}
