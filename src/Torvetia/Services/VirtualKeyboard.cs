using System;
using System.Windows;
using System.Windows.Interop;
using App.Printing;
using App.Resources;

namespace Torvetia.Services
{
    /// <summary>
    /// Виртуална клавиатура за сензорни екрани.
    /// </summary>
    public static class VirtualKeyboard
    {
        public const string Key = "UI.Keyboard";

        /// <summary>Settings key for where the keyboard sits.</summary>
        public const string PlaceKey = "UI.KeyboardPlace";
        public const string PlaceLeft = "left";

        public static string Place = StringTable.CachedString102();
        private static string _beforeSide = StringTable.CachedString102();

        /// <summary>The height taken by the docked keyboard, or 0 when it is not docked.</summary>
        public static double DockedHeight
        {
            get
            {
                // Counts only when open, placed at the bottom setting and actually docked;
                // otherwise the layout reserves nothing.
                if (!IsOpen || Place != StringTable.StringAt1262() || !_w.DockedNow) return 0;
                return _w.ActualHeight;
            }
        }

        /// <summary>Превключва индикатора за място и моментално подрежда прозореца.</summary>
        internal static void TogglePlace()
        {
            // Leaving the bottom place returns to the side used before, or the default if that was
            // also the bottom.
            if (Place == StringTable.StringAt1262()) Place = _beforeSide == StringTable.StringAt1262() ? StringTable.CachedString102() : _beforeSide;
            else { _beforeSide = Place; Place = StringTable.StringAt1262(); }
            PlaceChosen?.Invoke(Place);
            // The window may not exist yet; the new place is then applied when it is created and
            // shown.
            _w?.ToSide();
        }

        public static Func<Rect?> DockArea;
        public static Action<string> PlaceChosen;

        /// <summary>Re-applies the placement after Place changes while the keyboard is visible.</summary>
        public static void Replace()
        {
            if (_w != null && _w.IsVisible) _w.ToSide();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool enabled);

        private static KeyboardWindow _w;
        public static bool IsOpen => _w != null && _w.IsVisible;

        /// <summary>Whether the thread-modal handler is attached.</summary>
        private static bool _modalHooked;

        public static event Action OpenChanged;

        internal static void RaiseOpenChanged()
        {
            var h = OpenChanged;
            if (h != null) h();
        }

        public static void Toggle() { if (IsOpen) Hide(); else Show(); }

        /// <summary>Shows the keyboard window.</summary>
        public static void Show()
        {
            if (_w == null) _w = new KeyboardWindow();

            // A modal dialog disables the other windows; the keyboard is enabled again.
            if (!_modalHooked)
            {
                // Hooked once per process, because the handler is static and the window object may
                // be recreated after Close.
                System.Windows.Interop.ComponentDispatcher.EnterThreadModal += (_, __) => KeepEnabled();
                _modalHooked = true;
            }

            // The window is enabled again after Show because a modal dialog may already have
            // disabled it.
            _w.Show();
            KeepEnabled();
        }

        public static void Hide() { if (_w != null) _w.Hide(); }

        /// <summary>
        /// Shows the keyboard with the digit or the letter layout.
        /// </summary>
        public static void Show(bool digits)
        {
            Show();
            _w.ApplyLayout(digits);
        }

        public static void UseDigits(bool digits)
        {
            if (IsOpen) _w.ApplyLayout(digits);
        }

        /// <summary>Where the window is right now, or null when it is not open.
        /// </summary>
        public static Rect? Bounds
            => IsOpen ? new Rect(_w.Left, _w.Top, _w.ActualWidth, _w.ActualHeight) : (Rect?)null;

        /// <summary>Whether the keyboard goes to the side for the given work area.
        /// </summary>
        public static bool SideFor(Rect workArea)
        {
            if (Place == StringTable.StringAt1263()) return true;
            if (Place == StringTable.StringAt1264()) return false;
            // Auto mode goes to the side only on a wide screen: at least 1600 wide and ratio 1.7
            // or more, so 1920×1080 (1.78) qualifies and 1600×1200 does not; zero height is
            // guarded before dividing.
            return workArea.Width >= 1600 && workArea.Height > 0 && workArea.Width / workArea.Height >= 1.7;
        }

        /// <summary>Closes the keyboard for good. 
        /// </summary>
        public static void Close()
        {
            if (_w == null) return;
            // The window otherwise refuses to close; this flag lets Close really close it, after
            // which Show builds a new one.
            _w.AllowClose = true;
            _w.Close();
            _w = null;
        }

        /// <summary>Keeps the keyboard window enabled, also while a modal dialog is open.</summary>
        private static void KeepEnabled()
        {
            if (_w == null || !_w.IsVisible) return;

            var h = new WindowInteropHelper(_w).Handle;
            // The handle is zero until the window has been shown once, so there is nothing to
            // enable yet.
            if (h != IntPtr.Zero) EnableWindow(h, true);
        }
    }
}
