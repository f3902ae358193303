/*
 * Runs an interactive scale check. Run builds a scale from the device panel and settings, then
 * opens this window as a modal dialog. Once the window has loaded, a background thread reads the
 * scale repeatedly and passes each result to the UI thread, which updates the weight, the status,
 * the raw exchange and the counters. The volatile stopping flag is the only state the two threads
 * share. Closing the window sets it, waits briefly for the thread and then disposes the scale.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using Torvetia.Core.Abstractions;
using Torvetia.Devices;

namespace Torvetia.Admin
{
    /// <summary>Тестовый замер весов (kg). Вес опрашивается периодически (как в ТИС) с показом запроса/ответа.</summary>
    public sealed class ScaleTestWindow : Window
    {
        private readonly IScale device;
        private Thread pollThread;
        /// <summary>
        /// Written by OnClosed on the UI thread and read by the polling thread, so it is volatile
        /// and the loop sees the change.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Only ShowReading changes these counters, and it runs on the UI thread, so they need no
        /// locking.
        /// </summary>
        private int okCount;            // успешных чтений
        private int unconfirmedCount;   // ответ без подтвержденного веса
        private int noAnswerCount;      // нет ответа
        private readonly TextBlock weightText = new TextBlock { FontSize = 64, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        private readonly TextBlock statusText = new TextBlock { FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
        private readonly TextBlock exchangeText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock countersText = new TextBlock { Foreground = Brushes.DimGray, Margin = new Thickness(0, 8, 0, 0) };

        public ScaleTestWindow(IScale scale, string title)
        {
            device = scale;
            Title = "Тестовый замер — " + title;
            Width = 520;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
            try { Background = (Brush)Application.Current.FindResource("BgBrush"); } catch (Exception) { }

            var sp = new StackPanel { Margin = new Thickness(16) };
                        sp.Children.Add(new TextBlock { Text = "Весы опрашиваются периодически (как в ТИС): запрос 5A AA 01 → ответ.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
            sp.Children.Add(weightText);
            sp.Children.Add(statusText);
            sp.Children.Add(exchangeText);
            sp.Children.Add(countersText);
            var close = ControlFactory.CreateButton("Закрыть", OnCloseClick, false); close.HorizontalAlignment = HorizontalAlignment.Right; close.Margin = new Thickness(0, 12, 0, 0);
            sp.Children.Add(close);
            this.Content = sp;
            weightText.Text = "— кг"; Loaded += OnLoaded; Closed += OnClosed;
        }

        private void PollLoop()
        {
            // Первый запрос/ответ — сразу; далее — каждые ~500 мс (как в ТИС): непрерывный опрос.
            // Опрос идет в фоновом потоке, без блокировки UI, до закрытия окна.
            while (!stopping)
            {
                // If Read throws, the loop builds a reading that carries only the exception
                // message as Note, so polling keeps going.
                ScaleReading r;
                try { r = device.Read(); }
                catch (Exception ex) { r = new ScaleReading { Note = ex.Message }; }
                // Checked again after a possibly slow read, so a reading that arrives after close
                // is dropped.
                if (stopping) break;
                // Invoke blocks until ShowReading returns, so readings never queue up. If the call
                // throws, the loop ends.
                try { this.Dispatcher.Invoke(new System.Action(() => ShowReading(r))); }
                catch (Exception) { break; } // окно закрыто
                // Sleeping in 100 ms slices lets a close end the wait within about 100 ms.
                for (int i = 0; i < 5 && !stopping; i++) Thread.Sleep(100); // ~500 мс до следующего опроса
            }
        }

        private void ShowReading(ScaleReading r)
        {
            // A weight takes precedence, then an answer without a weight, then no answer. A
            // non-null Note replaces the default status text. For example, 1.5 shows as "1.500 кг"
            // with a dot in any culture.
            if (r.WeightKg.HasValue) { okCount++; weightText.Text = r.WeightKg.Value.ToString("0.000", CultureInfo.InvariantCulture) + " кг"; weightText.Foreground = ResourceBrush("Ok", Brushes.Green); statusText.Text = r.Note ?? "Вес успешно считан."; }
            else if (r.Answered) { unconfirmedCount++; weightText.Text = "—"; weightText.Foreground = Brushes.Gray; statusText.Text = r.Note ?? "Весы ответили — вес не подтвержден, нажмите еще."; }
            else { noAnswerCount++; weightText.Text = "нет"; weightText.Foreground = ResourceBrush("Cn", Brushes.Firebrick); statusText.Text = r.Note ?? "Нет ответа от весов. Проверьте порт/скорость/кабель."; }
            // A null or empty Received array shows the no-answer placeholder.
            exchangeText.Text = "PC → весы:  " + ElicomFrame.Hex(r.Sent) + "\r\nВесы → PC:  " + (r.Received == null || r.Received.Length == 0 ? "(нет ответа)" : ElicomFrame.Hex(r.Received));
            countersText.Text = "Успешных: " + okCount + "    Нет ответа: " + noAnswerCount + "    Ошибок: " + unconfirmedCount;
        }

        /// <summary>
        /// Returns the fallback when the lookup throws, for example when the key is missing.
        /// </summary>
        private static Brush ResourceBrush(string key, Brush fallback) { try { return (Brush)Application.Current.FindResource(key); } catch (Exception) { return fallback; } }

        public static string Run(DevicePanel panel, ISettingsRepository settings)
        {
            // If the stored text is not a valid byte, TryParse leaves scaleNo at 0.
            byte scaleNo; byte.TryParse(settings.Get(global::App.Resources.StringTable.CachedString17(), global::App.Resources.StringTable.StringAt2656(), "01"), out scaleNo);
            var scale = Scales.Create(new ScaleConfig { Model = panel.ModelKey, Network = panel.IsTcp, Port = panel.Port, Baud = panel.Baud, Host = panel.Host, NetPort = panel.TcpPort, ScaleNo = scaleNo });
            // A null from Scales.Create means the selected model cannot be built, and the caller
            // gets this message instead of a dialog.
            if (scale == null) return "Выберите конкретные весы (TIS или DT-W).";
            // A Datecs model shows "DT-W". A TCP connection shows host and port joined by a colon.
            // Otherwise the caption is the port and baud separated by a space.
            string caption = panel.ModelKey == ScaleModels.Datecs ? "DT-W" : (panel.IsTcp ? panel.Host + ":" + panel.TcpPort : panel.Port + " " + panel.Baud);
            new ScaleTestWindow(scale, caption) { Owner = Window.GetWindow(panel) }.ShowDialog();
            return "Тест весов завершен.";
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) { Close(); }
        /// <summary>
        /// Polling starts only after the window is loaded. IsBackground keeps the thread from
        /// holding the process open.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) { pollThread = new Thread(PollLoop) { IsBackground = true }; pollThread.Start(); }
        /// <summary>
        /// Join waits at most 1.5 s. The device is disposed afterwards, even if the thread is still
        /// inside Read.
        /// </summary>
        private void OnClosed(object sender, EventArgs e) { stopping = true; try { if (pollThread != null) pollThread.Join(1500); } catch (Exception) { } try { device.Dispose(); } catch (Exception) { } }
    }
}
