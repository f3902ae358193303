using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.ViewModels;

namespace Torvetia.Services
{
    /// <summary>
    /// Погледът към клиента — показва се само ако в настройките е включен и ако
    /// втори екран е свързан. Отварянето и затварянето става значи от самия код, не от заредения
    /// XAML: така прозорчето го няма никога, когато не трябва. Като се включи — става на минути,
    /// без рестарт. Ако апаратът го няма — не се отваря, а когато си дойде сам, се появява пак.
    /// </summary>
    public static class CustomerScreen
    {
        public const string Key = "UI.CustomerScreen";
        public const string VideoFolder = "video";

        private static CustomerScreenWindow win;
        private static SaleViewModel vm;
        private static ISettingsRepository settings;
        private static bool _eventsHooked;

        public static string VideoDir
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", VideoFolder); }
        }

        /// <summary>Пуска го — и го пуска по новото, щом промени нещо в настройките.</summary>
        public static void Start(SaleViewModel vm, ISettingsRepository settings)
        {
            if (vm != null) CustomerScreen.vm = vm;
            CustomerScreen.settings = settings;
            // The display hook is added once, however many times Start is called, so repeated
            // starts do not stack handlers.
            if (!_eventsHooked)
            {
                _eventsHooked = true;
                // A newly attached monitor changes nothing we have watched before — this one does.
                SystemEvents.DisplaySettingsChanged += (_, __) =>
                {
                    // The system event arrives off the UI thread, so Apply is marshalled onto the
                    // dispatcher.
                    if (Application.Current != null) Application.Current.Dispatcher.BeginInvoke(new Action(Apply));
                };
            }
            Apply();
        }

        public static void Apply()
        {
            if (settings == null) return;
            try
            {
                bool on = settings.Get(StringTable.CachedString17(), Key, StringTable.CachedString104()) == StringTable.CachedString105();
                // The first non-primary monitor is used, and with a single monitor there is no
                // target at all.
                System.Windows.Forms.Screen secondary = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => !s.Primary);
                System.Drawing.Rectangle? target = secondary != null ? secondary.Bounds : (System.Drawing.Rectangle?)null;
                // За разработка — виртуален клиентски екран върху основния, ако е зададен размер.
                var devSize = DevClientSize();
                // The development size overrides the real second screen, even when one is
                // attached.
                if (devSize != null)
                {
                    var primary = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                    // The window sits 20 px from the right edge and 60 px down, but never left of
                    // the primary screen's left edge.
                    target = new System.Drawing.Rectangle(Math.Max(primary.X, primary.Right - devSize.Value.Width - 20),
                        primary.Y + 60, devSize.Value.Width, devSize.Value.Height);
                }
                // Turning the feature off and losing the second screen both close the window
                // through the same path.
                if (!on || target == null) { Stop(); return; }

                if (win == null)
                {
                    win = new CustomerScreenWindow(settings.Get(StringTable.CachedString74(), "Pub.Ped", ""), VideoDir);
                    // Дори да се затвори, да не остава „отворен“ празен, за да може по-късно да се показва отново
                    win.Closed += (_, __) => { win = null; };
                    win.Left = target.Value.X; win.Top = target.Value.Y;
                    win.Width = 640; win.Height = 400;
                    win.Show();
                    // If this is the first window shown, WPF makes it MainWindow; clearing that
                    // keeps its closing from ending the app.
                    if (Application.Current != null && Application.Current.MainWindow == win)
                        Application.Current.MainWindow = null;
                }
                if (vm != null) win.Attach(vm);
                win.PlaceOn(target.Value, topmost: true);
                win.CoverAgain();     // screen may have changed: carry the cover over, keep it on top
            }
            catch (Exception ex) { DebugLog.Write("CustomerScreen", "Apply: " + ex.Message); }
        }

        /// <summary>
        /// Разработка: виртуален клиентски екран (напр. TB_PUB_DEV_CLIENT_SIZE=800x600)
        /// — отваря се в горния десен ъгъл на основния екран.
        /// </summary>
        private static System.Drawing.Size? DevClientSize()
        {
            string v = Environment.GetEnvironmentVariable("TB_PUB_DEV_CLIENT_SIZE");
            if (string.IsNullOrEmpty(v)) return null;
            string[] parts = v.ToLowerInvariant().Split('x');
            int w, h;
            // Sizes below 320x200 or malformed values are ignored, so the real screen logic
            // applies.
            if (parts.Length == 2 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h) && w >= 320 && h >= 200)
                return new System.Drawing.Size(w, h);
            return null;
        }

        /// <summary>Затваря прозореца, ако е отворен.</summary>
        public static void Stop()
        {
            var w = win;
            // The field is cleared before Close, so the Closed handler and any Apply that runs
            // meanwhile see no window.
            win = null;
            if (w != null) { try { w.Close(); } catch { } }
        }
    }
}
