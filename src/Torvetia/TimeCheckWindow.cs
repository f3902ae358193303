/*
 * Compares the PC clock with the clock of a fiscal device and with the time in an HTTP Date
 * header, then summarizes the differences. LoadAsync runs when the window loads and again on
 * Refresh. It fills placeholder text, creates a device from the injected factory on the UI thread,
 * and reads the device clock and the web time on a worker thread. It writes the results back after
 * the await. SetClock_Click writes the PC time to a fresh device and then reloads.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Torvetia.Fiscal;
using S = App.Resources.StringTable;

namespace Torvetia;

public partial class TimeCheckWindow : Window
{
    /// <summary>
    /// Called once per load and once per set-clock; every device it returns is disposed after that
    /// single use.
    /// </summary>
    private readonly Func<IFiscalDevice> _deviceFactory;

    public TimeCheckWindow(Func<IFiscalDevice> deviceFactory)
    {
        InitializeComponent();
        _deviceFactory = deviceFactory;
        // Loading starts only after the window is shown, so the named text controls already exist
        // when they are written.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        LocalTimeText.Text = DateTime.Now.ToString(S.CachedString271());
        DeviceTimeText.Text = S.agJ();
        WebTimeText.Text = S.agJ();
        ResultText.Text = S.CachedString19();

        // These locals are captured by the worker lambda and read after the await; null means the
        // value could not be obtained.
        DateTime? fiscalTime = null;
        DateTime? onlineTime = null;
        string? fiscalError = null;
        IFiscalDevice? device = null;

        // If the factory throws, its message is kept, no device read happens, and the web time is
        // still fetched.
        try { device = _deviceFactory(); }
        catch (Exception ex) { fiscalError = ex.Message; }

        // The blocking device and network calls run off the UI thread; the await resumes on the UI
        // thread, so the text controls can be set afterwards.
        await Task.Run(() =>
        {
            if (device != null)
            {
                try { fiscalTime = device.ReadClock(); }
                catch (Exception ex) { fiscalError = ex.Message; }
                finally { try { device.Dispose(); } catch { } }
            }
            onlineTime = OnlineNow();
        });

        DeviceTimeText.Text = fiscalTime.HasValue ? fiscalTime.Value.ToString(S.CachedString271()) : S.aeo();
        WebTimeText.Text = onlineTime.HasValue ? onlineTime.Value.ToString(S.CachedString271()) : S.jc();

        var summary = S.CachedString19();
        // The error text appears only when no device time was read.
        if (!fiscalTime.HasValue && !string.IsNullOrEmpty(fiscalError))
            summary += S.agj() + fiscalError + S.CachedString323();
        if (fiscalTime.HasValue)
            summary += S.agK() + FormatDelta(fiscalTime.Value - DateTime.Now) + S.agk();
        if (onlineTime.HasValue)
            summary += S.agL() + FormatDelta(DateTime.Now - onlineTime.Value) + S.CachedString224();
        ResultText.Text = summary;
    }

    private static string FormatDelta(TimeSpan d)
    {
        // Example: 3.2 s gives the fixed string, 90.7 s gives "90" between its texts, and 300 s
        // takes the minutes branch with "5".
        var seconds = Math.Abs(d.TotalSeconds);
        if (seconds < 5) return S.hD();
        if (seconds < 120) return S.hd() + ((int)seconds) + S.hE();
        return S.hd() + ((int)Math.Abs(d.TotalMinutes)) + S.hc();
    }

    /// <summary>Интернэтийн цагийг хариултын Date заголовокоос уншина. Алдаа гарвал null.</summary>
    private static DateTime? OnlineNow()
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(S.he());
            req.Method = S.hF();
            // 5000 ms; a timeout makes GetResponse throw, the catch swallows it, and null is
            // returned.
            req.Timeout = 5000;
            using var resp = (HttpWebResponse)req.GetResponse();
            // AssumeUniversal treats a header with no zone as UTC; the value is returned in local
            // time so it can be compared with DateTime.Now.
            if (DateTime.TryParse(resp.Headers[S.hf()], CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed.ToLocalTime();
        }
        catch { }
        // Reached on any exception, on a missing header, or on a header that does not parse.
        return null;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void SetClock_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The using block disposes this device before LoadAsync asks the factory for another
            // one.
            using (var device = _deviceFactory())
                device.SetClock(DateTime.Now);
            // This call is not awaited; the handler returns while the reload continues.
            _ = LoadAsync();
        }
        catch (Exception ex)
        {
            // Covers failures from both the factory and SetClock; in that case no reload happens.
            MessageBox.Show(S.CachedString277() + ex.Message, S.CachedString21(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
