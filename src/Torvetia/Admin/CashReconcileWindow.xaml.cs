/*
 * Reconciles the cash drawer. It shows the book balance and the fiscal device cash plus pending
 * payments from other workstations, then takes a counted amount. Every edit of the count runs
 * Recalc, which calls TryParse to get a CashClosing plan from CashSync.Close and lists the book
 * and device differences that plan reports. TryClose uses the same TryParse and requires a reason
 * when a relevant difference is non-zero. It remembers that reason through CashReasons and only
 * then sets CountedCents and DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;

namespace Torvetia.Admin
{
    /// <summary>
    /// Прозорец за „СВЕРКА НА КАСАТА": показва салдото по книгата и наличното по фискалния апарат
    /// (+ неотчетен кочан от други работни места), приема преброената сума и показва разликите.
    /// При разлика изисква причина.
    /// </summary>
    public sealed class CashReconcileWindow : Window
    {
        private readonly TextBox _count = new TextBox { FontSize = 20, Padding = new Thickness(6), TextAlignment = TextAlignment.Right };
        private readonly ComboBox _reason;
        private readonly TextBlock _contrast = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontWeight = FontWeights.SemiBold };
        private readonly TextBlock _error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        /// <summary>
        /// Book balance in cents, passed as the first argument to CashSync.Close.
        /// </summary>
        private readonly long _book;
        private readonly long? _device;         // касата по фискалния апарат
        private readonly long _kochanPending;   // кочан на други работни места, не е още във фискалния
        private readonly ISettingsRepository _settings;  // запомняме въведената причина, за да не се пише всеки път

        /// <summary>
        /// Meaningful only after TryClose succeeds; it stays 0 after a cancel.
        /// </summary>
        public long CountedCents { get; private set; }
        public string Reason => (_reason.Text ?? "").Trim();

        public CashReconcileWindow(long bookCents, long? deviceCents, long kochanPendingCents, ISettingsRepository settings)
        {
            _book = bookCents;
            _device = deviceCents;
            _kochanPending = kochanPendingCents;
            _settings = settings;

            Title = "Сверка на касата";
            Width = 500;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 14;
            try { Background = (Brush)Application.Current.FindResource("BrushBgAlt"); } catch { }

            _reason = CashReasons.Box(settings);

            var panel = new StackPanel { Margin = new Thickness(16) };

            var bookLine = new TextBlock
            {
                Text = "По книгата (кочан): " + Fmt.Money(bookCents),
                FontWeight = FontWeights.SemiBold
            };
            panel.Children.Add(bookLine);

            var deviceLine = new TextBlock
            {
                Text = "В касата (фискален апарат): " + (deviceCents.HasValue ? Fmt.Money(deviceCents.Value) : "неизвестно при затворена смяна")
                       + (kochanPendingCents > 0 ? "   (включва " + Fmt.Money(kochanPendingCents) + " неотчетени плащания по друг работен плот)" : ""),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(deviceLine);

            var prompt = new TextBlock { Text = "Преброй парите на ТВОЯ брой — в картони връща лево. Критерият е какво имаш в шепата, не какво показва апаратът.", Margin = new Thickness(0, 12, 0, 4) };
            panel.Children.Add(prompt);
            panel.Children.Add(_count);

            panel.Children.Add(new TextBlock { Text = "Причина за разлика (Спорни разлики):", Margin = new Thickness(0, 8, 0, 4) });
            panel.Children.Add(_reason);

            panel.Children.Add(_contrast);
            panel.Children.Add(_error);

            var ok = new Button { Content = "   ВЪВЕДИ В КОЧАНА   ", MinWidth = 150, MinHeight = 38, IsDefault = true };
            ok.Click += (_, __) => TryClose();
            var cancel = new Button { Content = "ОТКАЗ", MinWidth = 100, MinHeight = 38, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                       HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(ok);
            row.Children.Add(cancel);
            panel.Children.Add(row);

            Content = panel;
            // The count starts empty, so the first Recalc shows the prompt to enter it.
            _count.TextChanged += (_, __) => Recalc();
            Recalc();
            Loaded += (_, __) => _count.Focus();
        }

        private bool TryParse(out long countedCents, out CashClosing plan)
        {
            // Outputs are reset first, so a failed parse returns 0 and null.
            countedCents = 0; plan = null;
            if (!Calc.TryParse(_count.Text, out var amt) || amt < 0) return false;
            countedCents = (long)decimal.Round(amt * 100m);
            // The device side is the device cash plus pending payments, for example 10000 + 2500 =
            // 12500 cents. When the device figure is unknown, the book balance is passed as the
            // device side.
            var deviceCents = _device.HasValue ? (_device.Value + _kochanPending) : _book;
            // The counted amount is passed as both of the last two arguments.
            plan = CashSync.Close(_book, deviceCents, countedCents, countedCents);
            return true;
        }

        private void Recalc()
        {
            if (!TryParse(out _, out var plan)) { _contrast.Text = "Въведи броя." ; return;    }
            var parts = new System.Collections.Generic.List<string>();
            // The sign picks the suffix: a negative book difference is marked as without cover,
            // and a positive one as needing cover.
            if (plan.BookDiffCents != 0)
                parts.Add("Разлика по кочана: " + Fmt.MoneySigned(plan.BookDiffCents) + (plan.BookDiffCents < 0 ? " (без покритие)" : " (нужно покритие)") + " — отива към Спорни разлики.");
            // The device line shows the plan's device difference minus its book difference, so 300
            // and 100 give 200. It is shown only when the device figure is known.
            var devDiff = plan.DeviceDiffCents - plan.BookDiffCents;
            if (_device.HasValue && devDiff != 0)
                parts.Add("Разлика с фискалния: " + Fmt.MoneySigned(devDiff) + " — ще се маркира като отразена с коригиращи вносове.");
            // With no difference lines the drawer is reported exact. Otherwise the lines are
            // joined one per row.
            _contrast.Text = parts.Count == 0 ? "Касата е точна — без разлика." : "  " + string.Join("\n", parts);
        }

        private void TryClose()
        {
            if (!TryParse(out var counted, out var plan)) { _error.Text = "Въведи броя на касата."; _count.Focus(); return; }
            // A difference on either side needs a reason. The device side counts only when the
            // device figure is known, and here the plan's DeviceDiffCents is tested directly
            // rather than the net value Recalc displays.
            var mismatch = plan.BookDiffCents != 0 || (_device.HasValue && plan.DeviceDiffCents != 0);
            if (mismatch && Reason.Length == 0) { _error.Text = "Има разлика с фискалния апарат — напиши причината (Спорни разлики), иначе няма да има вина."; _reason.Focus(); return; }
            // Only a reason given for an actual mismatch is saved to the shared list.
            if (mismatch) CashReasons.Remember(_settings, Reason);
            CountedCents = counted;
            DialogResult = true;
        }
    }
}
