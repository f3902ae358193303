using System;
using System.Collections.Generic;
using App.Resources;
using Torvetia.Core.Abstractions;

namespace Torvetia.Services
{
    /// <summary>Регистрира външните услуги и ги пуска/спира.</summary>
    public static class AppServices
    {
        static readonly List<IAppService> _all = new List<IAppService>();

        public static IReadOnlyList<IAppService> All { get { return _all; } }
        public static void Register(IAppService s) { _all.Add(s); }
        public static IAppService Get(string key)
        {
            // Lookup is a linear scan by exact, case-sensitive key; with duplicate keys the first
            // registered wins, and an unknown key gives null.
            foreach (var s in _all) if (s.Key == key) return s;
            return null;
        }

        /// <summary>Стартира всички услуги, маркирани като "стартирани при отваряне" в опциите.</summary>
        public static void StartEnabled(ISettingsRepository settings, Action<string> toast)
        {
            foreach (var s in _all)
            {
                // Only services ticked to start with the program in the admin window's services tab
                // start; a missing setting means off.
                if (!settings.GetBool(StringTable.CachedString17(), s.Key + StringTable.AutoStartSuffix(), false)) continue;
                // A failure in one service is reported through toast and does not stop the rest
                // from starting.
                try { var r = s.Start(); if (toast != null) toast(s.Name + ": " + (r ?? s.Status)); }
                catch (Exception ex) { if (toast != null) toast(s.Name + ": " + ex.Message); }
            }
        }

        /// <summary>Спира всички работещи услуги при затваряне на приложението.</summary>
        public static void StopAll()
        {
            foreach (var s in _all)
            {
                // Stop errors are swallowed so every running service gets a chance to stop during
                // shutdown.
                try { if (s.IsRunning) s.Stop(); }
                catch { }
            }
        }
    }
}
