/*
 * Starts the setup program: it parses the switches into SetupArgs, requires .NET Framework 4.8
 * before any install (uninstall skips this check), then either runs install or uninstall without a
 * window and exits with a code, or opens the setup window.
 */
using System;
using System.Windows;
using Torvetia.Services;

namespace Torvetia.Setup
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var a = new SetupArgs(e.Args);

            // .NET 4.8 е безплатен компонент на Windows и е задължителен.
            // На нова машина или Windows без ъпдейти може да липсва —
            // инсталаторът може да го доинсталира от офлайн файла до себе си.
            if (!a.Uninstall && !NetFxCheck.Has48)
            {
                if (a.Silent)
                {
                    // Silent mode shows no dialog, so the missing framework is only logged and the
                    // process exits with code 2.
                    Installer.Log("ГРЕШКА: липсва .NET Framework 4.8 (има " +
                        NetFxCheck.Describe(NetFxCheck.InstalledRelease()) + ")");
                    Shutdown(2);
                    return;
                }
                // Blocking check, looking for the offline installer in the setup program's own
                // folder; a false result also exits with code 2.
                if (!NetFxCheck.EnsureOrExplain("Сметалото", true,
                        AppDomain.CurrentDomain.BaseDirectory))
                {
                    Shutdown(2);
                    return;
                }
            }

            if (a.Silent)
            {
                // Exit code stays 0 on success and becomes 1 when install, uninstall or launch
                // throws; the exception text is logged.
                var code = 0;
                try
                {
                    if (a.Uninstall) Installer.Uninstall(a.From, null);
                    else
                    {
                        // A /dir= value replaces the default folder, and the same folder is used
                        // for the launch.
                        Installer.Install(a.Dir ?? Installer.DefaultDir,
                            desktopShortcut: !a.NoDesktop, startMenu: !a.NoStartMenu, progress: null);
                        if (a.Launch) Installer.Launch(a.Dir ?? Installer.DefaultDir);
                    }
                }
                catch (Exception ex) { Installer.Log("ГРЕШКА: " + ex); code = 1; }
                Shutdown(code);
                return;
            }

            var win = new SetupWindow(a);
            MainWindow = win;
            win.Show();
        }
    }

    public class SetupArgs
    {
        public bool Silent, Uninstall, NoDesktop, NoStartMenu, Launch;
        public string Dir, From;

        public SetupArgs(string[] args)
        {
            foreach (var raw in args ?? new string[0])
            {
                // Matching is case-insensitive after trimming, unknown switches are ignored and a
                // repeated /dir= or /from= keeps the last one; values come from the trimmed
                // original, so "/DIR="C:\Apps"" gives C:\Apps.
                var a = raw.Trim();
                var low = a.ToLowerInvariant();
                if (low == "/silent" || low == "-silent" || low == "/s") Silent = true;
                else if (low == "/uninstall" || low == "-uninstall") Uninstall = true;
                else if (low == "/nodesktop") NoDesktop = true;
                else if (low == "/nostartmenu") NoStartMenu = true;
                else if (low == "/launch") Launch = true;
                else if (low.StartsWith("/dir=")) Dir = a.Substring(5).Trim('"');
                else if (low.StartsWith("/from=")) From = a.Substring(6).Trim('"');
            }
        }
    }
}
