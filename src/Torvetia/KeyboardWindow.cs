using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Torvetia.Services;

namespace Torvetia
{
    /// <summary>Екранната клавиатура на VirtualKeyboard: не взима фокуса, а пише в елемента, който го има.
    /// Затваря се само с AllowClose; иначе се скрива.</summary>
    public sealed class KeyboardWindow : Window
    {
        private const int GwlExStyle = -20, WsExNoActivate = 0x08000000;
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);

        private static readonly string[] Cyrillic = { "1234567890", "ЯВЕРТЪУИОПЧШ", "АСДФГХЙКЛЩ", "ЗЬЦЖБНМЮ" };
        private static readonly string[] Latin = { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" };
        private static readonly string[] Digits = { "789", "456", "123", "0,." };

        private readonly StackPanel _rows = new StackPanel { Margin = new Thickness(4) };
        private bool _digits;
        private bool _latin = true;

        public bool AllowClose { get; set; }
        /// <summary>Дали прозорецът е закачен за долния край на работната площ.</summary>
        public bool DockedNow { get; private set; }

        public KeyboardWindow()
        {
            Title = "Клавиатура";
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            ShowActivated = false;
            Topmost = true;
            ShowInTaskbar = false;
            Focusable = false;
            Content = _rows;
            SourceInitialized += (_, _) =>
            {
                var h = new WindowInteropHelper(this).Handle;
                SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExNoActivate);
            };
            Closing += (_, e) => { if (!AllowClose) { e.Cancel = true; Hide(); } };
            IsVisibleChanged += (_, _) => { if (IsVisible) ToSide(); VirtualKeyboard.RaiseOpenChanged(); };
            Build();
        }

        public void ApplyLayout(bool digits)
        {
            if (_digits == digits) return;
            _digits = digits;
            Build();
            ToSide();
        }

        /// <summary>Подрежда прозореца според VirtualKeyboard.Place: отстрани или по цялата ширина отдолу.</summary>
        public void ToSide()
        {
            Rect area = VirtualKeyboard.DockArea?.Invoke() ?? SystemParameters.WorkArea;
            double h = _digits ? 300 : 280;
            if (VirtualKeyboard.SideFor(area))
            {
                DockedNow = false;
                Width = _digits ? 300 : Math.Min(760, area.Width / 2);
                Height = h;
                Left = VirtualKeyboard.Place == VirtualKeyboard.PlaceLeft ? area.Left : area.Right - Width;
            }
            else
            {
                DockedNow = true;
                Width = _digits ? 300 : area.Width;
                Height = h;
                Left = _digits ? area.Right - Width : area.Left;
            }
            Top = area.Bottom - Height;
        }

        private void Build()
        {
            _rows.Children.Clear();
            foreach (var row in _digits ? Digits : (_latin ? Latin : Cyrillic))
            {
                var grid = new UniformGrid { Rows = 1 };
                foreach (var c in row) grid.Children.Add(Key(c.ToString(), () => Type(c.ToString())));
                _rows.Children.Add(grid);
            }
            var last = new UniformGrid { Rows = 1 };
            if (!_digits)
            {
                last.Children.Add(Key(_latin ? "АБВ" : "ABC", () => { _latin = !_latin; Build(); }));
                last.Children.Add(Key("␣", () => Type(" ")));
            }
            last.Children.Add(Key("⌫", () => Press(System.Windows.Input.Key.Back)));
            last.Children.Add(Key("⏎", () => Press(System.Windows.Input.Key.Enter)));
            last.Children.Add(Key("⇅", VirtualKeyboard.TogglePlace));
            last.Children.Add(Key("✕", Hide));
            _rows.Children.Add(last);
        }

        private static Button Key(string text, Action act)
        {
            var b = new Button { Content = text, FontSize = 22, MinHeight = 52, Margin = new Thickness(2), Focusable = false };
            b.Click += (_, _) => act();
            return b;
        }

        private static void Type(string text)
        {
            if (Keyboard.FocusedElement is IInputElement target)
                TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, target, text));
        }

        private static void Press(Key key)
        {
            var source = Keyboard.PrimaryDevice.ActiveSource;
            if (!(Keyboard.FocusedElement is IInputElement target) || source == null) return;
            var down = new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            target.RaiseEvent(down);
            if (down.Handled) return;
            target.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key) { RoutedEvent = Keyboard.KeyDownEvent });
        }
    }
}
