/*
 * Drives the customer-facing second screen through three modes. Idle loops advertisement videos
 * from a folder, or shows a logo when none play; ordering shows the lines of the attached sale;
 * receipt shows the total and change for a few seconds after a sale closes. Attach subscribes to a
 * sale's line changes and close event, and those handlers pick the mode through ShowState, which
 * also starts or pauses the video. Separately, Win32 calls keep the window from taking focus. Once
 * CoverAgain starts a timer, the window is briefly raised when a watched window overlaps it while
 * another window of this process has the foreground, and the foreground is then handed back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using App.Resources;
using Torvetia.Core.Services;
using Torvetia.ViewModels;

namespace Torvetia;

public partial class CustomerScreenWindow : Window
{
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Seconds the receipt stays up before LeaveReceipt returns to ordering or idle.
    /// </summary>
    private const int ReceiptSeconds = 6;
    private const uint GW_HWNDNEXT = 3;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private static readonly IntPtr HWND_TOP = IntPtr.Zero;

    private static readonly string[] VideoExtensions =
    {
        StringTable.CachedString163(), StringTable.CachedString164(), StringTable.CachedString165(), StringTable.CachedString166(),
        StringTable.CachedString167(), StringTable.CachedString168(), StringTable.CachedString169(), StringTable.CachedString170()
    };
    /// <summary>
    /// Delay before handing the foreground back, one entry per restore attempt; its length is also
    /// the number of attempts EnforceTopmost makes before stopping its timer.
    /// </summary>
    private static readonly int[] RestoreAttemptMilliseconds = { 300, 800, 1500 };

    private enum ScreenMode { Idle, Ordering, Receipt }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private readonly DispatcherTimer _receiptTimer = new() { Interval = TimeSpan.FromSeconds(ReceiptSeconds) };
    private readonly DispatcherTimer _playlistTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _topmostTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// EnforceTopmost sets its interval before each start, and while it runs EnforceTopmost does
    /// nothing.
    /// </summary>
    private readonly DispatcherTimer _foregroundReturnTimer = new();
    private SaleViewModel _vm;
    private readonly string _videoDir;
    private List<string> _playlist = new();
    private int _playlistIndex = -1;
    /// <summary>
    /// Count of consecutive playback failures. It is reset when a file plays to the end or the
    /// playlist restarts, and once it reaches the playlist size AdvancePlaylist gives up and shows
    /// the logo.
    /// </summary>
    private int _mediaFailures;
    private ScreenMode _state = ScreenMode.Idle;
    /// <summary>
    /// Set when closing begins. ShowState, AdvancePlaylist, OnSaleClosed, CoverAgain and
    /// EnforceTopmost check it so playback and timers are not restarted on a closing window.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Index into RestoreAttemptMilliseconds, reset by CoverAgain.
    /// </summary>
    private int _restoreAttempt;
    private IntPtr _previousForeground;

    public CustomerScreenWindow(string companyName, string videoDir)
    {
        InitializeComponent();
        _videoDir = videoDir;
        // A null company name falls back to a string-table value for both the title and its
        // shadow.
        WelcomeTitle.Text = companyName ?? StringTable.CachedString19();
        companyTitleShadow.Text = companyName ?? StringTable.CachedString19();
        _receiptTimer.Tick += (_, _) => LeaveReceipt();
        _playlistTimer.Tick += (_, _) => RescanPlaylist();
        _topmostTimer.Tick += (_, _) => EnforceTopmost();
        _foregroundReturnTimer.Tick += (_, _) => FinishTopmostRestore();
        // The window handle exists from SourceInitialized on, so the extended styles are applied
        // there before the window is first shown.
        SourceInitialized += (_, _) => ApplyStyles();
        // Picks the first mode once loaded, since Attach skips ShowState when it runs before the
        // window is loaded.
        Loaded += (_, _) => ShowState(HasLines ? ScreenMode.Ordering : ScreenMode.Idle);
        Closing += (_, _) => _closing = true;
        Closed += (_, _) =>
        {
            // Unsubscribing from the sale and stopping every timer keeps events and ticks from
            // reaching a closed window.
            Detach();
            _receiptTimer.Stop(); _playlistTimer.Stop(); _topmostTimer.Stop(); _foregroundReturnTimer.Stop();
            try { videoPlayer.Stop(); videoPlayer.Close(); } catch { }
        };
    }

    private bool HasLines => _vm != null && _vm.Lines.Count > 0;

    /// <summary>Binds a sale so the second screen shows the items being rung up.</summary>
    public void Attach(SaleViewModel vm)
    {
        // Re-attaching the same sale is ignored so its handlers are not added twice; any previous
        // sale is detached first.
        if (vm == null || ReferenceEquals(vm, _vm)) return;
        Detach();
        _vm = vm;
        DataContext = vm;
        vm.Lines.CollectionChanged += OnLinesChanged;
        vm.SaleClosed += OnSaleClosed;
        // A sale may already be in progress (attach when it starts are the usual cases)
        if (IsLoaded) ShowState(HasLines ? ScreenMode.Ordering : ScreenMode.Idle);
    }

    private void Detach()
    {
        if (_vm == null) return;
        _vm.Lines.CollectionChanged -= OnLinesChanged;
        _vm.SaleClosed -= OnSaleClosed;
        _vm = null;
    }

    private void ShowState(ScreenMode state)
    {
        if (_closing) return;
        _state = state;
        // Both grids are collapsed in idle, leaving only the video or logo visible.
        orderGrid.Visibility = state == ScreenMode.Ordering ? Visibility.Visible : Visibility.Collapsed;
        receiptGrid.Visibility = state == ScreenMode.Receipt ? Visibility.Visible : Visibility.Collapsed;
        if (state == ScreenMode.Idle)
        {
            // A null source means no playlist is loaded yet or AdvancePlaylist gave up, so the
            // playlist is rebuilt; otherwise the paused video resumes.
            if (videoPlayer.Source == null) StartPlaylist();
            else { try { videoPlayer.Play(); } catch { } }          // reappearing: resume where it was
            // The periodic rescan only runs in idle, where it can pick up ads added to an empty
            // folder.
            _playlistTimer.Start();
        }
        else
        {
            _playlistTimer.Stop();
            // The logo panel is hidden outside idle; AdvancePlaylist shows it again only in idle
            // mode.
            idlePanel.Visibility = Visibility.Collapsed;
            try { videoPlayer.Pause(); } catch { }
        }
    }

    private void LeaveReceipt()
    {
        _receiptTimer.Stop();
        // If the next sale already has lines when the receipt time runs out, the screen goes to
        // ordering instead of idle.
        ShowState(HasLines ? ScreenMode.Ordering : ScreenMode.Idle);
    }

    private void OnLinesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (HasLines)
        {
            // A new line cuts the receipt short.
            _receiptTimer.Stop();
            if (_state != ScreenMode.Ordering) ShowState(ScreenMode.Ordering);
            // Scrolling at Background priority lets the list lay out the new line before scrolling
            // to the end.
            Dispatcher.BeginInvoke(new Action(saleScrollViewer.ScrollToEnd), System.Windows.Threading.DispatcherPriority.Background);
        }
        else if (_state == ScreenMode.Ordering)
        {
            // An emptied sale returns to idle only from ordering, so clearing lines does not cut
            // short a receipt already on screen.
            ShowState(ScreenMode.Idle);
        }
    }

    private void OnSaleClosed(object sender, SaleClosedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The posted action runs later, so it re-checks whether the window started closing in
            // the meantime.
            if (_closing) return;
            totalText.Text = StringTable.CachedString3004() + (e.Cash ? StringTable.CachedString1878() : StringTable.CachedString1880()) + StringTable.CachedString182() + Money.Text(e.TotalCents);
            // Change is shown only when positive; otherwise the line is collapsed.
            changeText.Text = e.ChangeCents > 0 ? StringTable.CachedString3334() + Money.Text(e.ChangeCents) : StringTable.CachedString19();
            changeText.Visibility = e.ChangeCents > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowState(ScreenMode.Receipt);
            // Stopping before starting restarts the countdown, so a sale closed while a receipt is
            // showing gets the full six seconds.
            _receiptTimer.Stop(); _receiptTimer.Start();
        }));
    }

    private void StartPlaylist()
    {
        _playlist = ScanPlaylist();
        // Starting at -1 lets the increment in AdvancePlaylist select index 0.
        _playlistIndex = -1;
        _mediaFailures = 0;
        AdvancePlaylist();
    }

    private void AdvancePlaylist()
    {
        if (_closing) return;
        // Failures count consecutive files. With three files that all fail, the count reaches 3
        // after the third, and the next call shows the logo. Clearing the source lets
        // RescanPlaylist or a return to idle rebuild the playlist later.
        if (_playlist.Count == 0 || _mediaFailures >= _playlist.Count)
        {
            // No ads (or none that play): show the logo instead of a black screen
            try { videoPlayer.Stop(); videoPlayer.Source = null; } catch { }
            idlePanel.Visibility = _state == ScreenMode.Idle ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        _playlistIndex++;
        if (_playlistIndex >= _playlist.Count)
        {
            // end of playlist: rescan so ads added meanwhile are picked up, then loop
            var rescanned = ScanPlaylist();
            // An empty rescan is stored, and the recursive call then takes the empty branch above
            // and shows the logo.
            if (rescanned.Count == 0) { _playlist = rescanned; AdvancePlaylist(); return; }
            _playlist = rescanned;
            _playlistIndex = 0;
        }
        idlePanel.Visibility = Visibility.Collapsed;
        try
        {
            videoPlayer.Source = new Uri(_playlist[_playlistIndex]);
            videoPlayer.Position = TimeSpan.Zero;
            // Outside idle the new file is loaded paused, so ShowState can resume it when the
            // screen returns to idle.
            if (_state == ScreenMode.Idle) videoPlayer.Play();
            else videoPlayer.Pause();
        }
        catch (Exception ex)
        {
            MediaFailed(_playlist[_playlistIndex], ex.Message);
        }
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        _mediaFailures = 0;
        // A single file that is still the only file on disk is rewound and replayed instead of
        // reloaded. Any other case advances, which also rescans at the end of the list.
        if (_playlist.Count == 1 && _playlist.SequenceEqual(ScanPlaylist()))
        {
            try { videoPlayer.Position = TimeSpan.Zero; videoPlayer.Play(); }   // single ad loops seamlessly
            catch { AdvancePlaylist(); }
        }
        else AdvancePlaylist();
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // When no valid index is selected, a string-table value is logged in place of the path.
        MediaFailed(_playlistIndex >= 0 && _playlistIndex < _playlist.Count ? _playlist[_playlistIndex] : StringTable.CachedString38(), e.ErrorException != null ? e.ErrorException.Message : StringTable.CachedString153());
    }

    private void MediaFailed(string path, string reason)
    {
        DebugLog.Write(StringTable.CachedString154(), StringTable.CachedString155() + Path.GetFileName(path) + StringTable.CachedString156() + reason);
        _mediaFailures++;
        // Posting the advance at Background priority lets the failing media event finish before
        // the next file is loaded.
        Dispatcher.BeginInvoke(new Action(AdvancePlaylist), System.Windows.Threading.DispatcherPriority.Background);
    }

    private List<string> ScanPlaylist()
    {
        try
        {
            if (!Directory.Exists(_videoDir)) return new List<string>();
            // Only files with a listed extension, compared in lower case, are kept. They are
            // ordered by file name ignoring case, so the play order is stable between scans. A
            // missing folder or any error yields an empty list.
            return Directory.GetFiles(_videoDir)
                .Where(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception) { return new List<string>(); }
    }

    private void RescanPlaylist()
    {
        // Restarts only when idle with nothing loaded, i.e. while the logo is shown; a running
        // playlist picks up new files at its own end.
        if (_state == ScreenMode.Idle && videoPlayer.Source == null) StartPlaylist();
    }

    /// <summary>
    /// Moves the window onto the given screen bounds without activating it, topmost unless told otherwise.
    /// </summary>
    public void PlaceOn(System.Drawing.Rectangle bounds, bool topmost = true)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle, and the call does nothing.
        if (hwnd == IntPtr.Zero) return;
        // SWP_NOACTIVATE moves and shows the window without taking focus from the active window.
        SetWindowPos(hwnd, topmost ? HWND_TOPMOST : HWND_TOP, bounds.X, bounds.Y, bounds.Width, bounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    private void ApplyStyles()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // Tool-window style keeps the window off the taskbar and the Alt+Tab list, and no-activate
        // stops clicks on it from taking focus.
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// Starts the periodic check that brings this window back over the application's own windows.
    /// </summary>
    public void CoverAgain()
    {
        _restoreAttempt = 0;
        // Each call grants a fresh set of restore attempts.
        if (!_closing) _topmostTimer.Start();
    }

    /// <summary>
    /// When a window of this process covers the customer screen, briefly brings this window to the
    /// foreground and schedules handing the foreground back; gives up after a few attempts.
    /// </summary>
    private void EnforceTopmost()
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Ticks are skipped while a foreground hand-back is pending, so attempts do not
            // overlap.
            if (_closing || hwnd == IntPtr.Zero || _foregroundReturnTimer.IsEnabled || !IsCovering(hwnd)) return;

            // After the last attempt the timer stops until CoverAgain starts it again.
            if (_restoreAttempt >= RestoreAttemptMilliseconds.Length)
            {
                _topmostTimer.Stop();
                DebugLog.Write(StringTable.CachedString154(), StringTable.CachedString157() + RestoreAttemptMilliseconds.Length + StringTable.CachedString158());
                return;
            }

            var current = GetForegroundWindow();
            GetWindowThreadProcessId(current, out var processId);
            // Acts only when the foreground belongs to another window of this process, so the
            // foreground is not taken from another program.
            if (current == IntPtr.Zero || current == hwnd || processId != (uint)Process.GetCurrentProcess().Id)
                return;

            _previousForeground = current;
            // Attempts wait 300, 800 and 1500 ms before the foreground goes back, and the index
            // advances only when an attempt is made.
            _foregroundReturnTimer.Interval = TimeSpan.FromMilliseconds(RestoreAttemptMilliseconds[_restoreAttempt++]);
            // The hand-back is scheduled only if the raise succeeded.
            if (SetForegroundWindow(hwnd))
                _foregroundReturnTimer.Start();
        }
        catch (Exception ex) { DebugLog.Write(StringTable.CachedString154(), StringTable.CachedString159() + ex.Message); }
    }

    private void FinishTopmostRestore()
    {
        _foregroundReturnTimer.Stop();
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The foreground is returned only if this window still has it and the earlier window
            // still exists, so a window the user switched to in between keeps it.
            if (GetForegroundWindow() == hwnd && IsWindow(_previousForeground)) SetForegroundWindow(_previousForeground);
        }
        catch (Exception) { }
    }

    /// <summary>True when a visible window of one of the watched classes below this one in Z-order overlaps it.</summary>
    private static bool IsCovering(IntPtr hwnd)
    {
        if (!GetWindowRect(hwnd, out var mine)) return false;
        var className = new System.Text.StringBuilder(64);
        // Caps the Z-order walk so a changing window list cannot keep the loop running.
        const int maximumWindowVisits = 2000;
        var visited = 0;
        for (var other = GetWindow(hwnd, GW_HWNDNEXT); other != IntPtr.Zero && visited < maximumWindowVisits; other = GetWindow(other, GW_HWNDNEXT), visited++)
        {
            if (!IsWindowVisible(other)) continue;
            className.Length = 0;
            // Class names longer than the 64-character buffer come back truncated.
            GetClassName(other, className, className.Capacity);
            var name = className.ToString();
            if (name != StringTable.CachedString160() && name != StringTable.CachedString161()) continue;
            if (!GetWindowRect(other, out var rect)) continue;
            // Strict comparisons mean rectangles that only share an edge do not count: one ending
            // at x=1920 and one starting at x=1920 do not overlap.
            if (rect.Left < mine.Right && rect.Right > mine.Left && rect.Top < mine.Bottom && rect.Bottom > mine.Top) return true;
        }
        return false;
    }
}
