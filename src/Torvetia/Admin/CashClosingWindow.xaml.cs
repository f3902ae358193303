/*
 * Shows the end-of-shift cash dialog. It displays the book balance, and the fiscal device figure
 * when that differs, and takes an editable counted amount, a reason picker and the amount moved to
 * reserve. Both amount boxes call Refresh on every change, which shows what stays in the drawer
 * after the reserve is taken out. TryClose checks the inputs in a fixed order. It stores a new
 * reason through CashReasons only when the count differs from the book, and only then sets
 * CountedCents, ReserveCents and DialogResult. Callers should read the two properties only after
 * ShowDialog returns true, because they stay 0 otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;

namespace Torvetia.Admin
{
    /// <summary>Преброяване при ЗАТВАРЯНЕ на смяната: какво има в касата И колко от него се прехвърля
    /// в резерв.</summary>
    public sealed class CashClosingWindow : Window
    {
        private readonly TextBox _count   = new TextBox { FontSize = 20, Padding = new Thickness(6), TextAlignment = TextAlignment.Right };
        private readonly TextBox _reserve = new TextBox { FontSize = 20, Padding = new Thickness(6), TextAlignment = TextAlignment.Right };
        private readonly TextBlock _rest = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) };
        private readonly TextBlock _err = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly ComboBox _reason;
        /// <summary>
        /// Book balance in cents. TryClose compares the rounded count with it to decide whether a
        /// reason is required.
        /// </summary>
        private readonly long _book;
        private readonly ISettingsRepository _settings;

        /// <summary>
        /// Set only by a successful TryClose, so after a cancel both properties keep their default
        /// of 0.
        /// </summary>
        public long   CountedCents { get; private set; }
        public long   ReserveCents { get; private set; }
        /// <summary>
        /// Reads the text of the editable combo, so a typed reason counts as well as a picked one.
        /// Null becomes empty and surrounding whitespace is trimmed, so a blank entry fails the
        /// Length check.
        /// </summary>
        public string Reason       => (_reason.Text ?? "").Trim();

        public CashClosingWindow(long bookCents, long? deviceCashCents, long lastReserveCents, ISettingsRepository settings)
        {
            _book = bookCents;
            _settings = settings;
            Title  = "Затваряне на смяната";
            Width  = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 14;
            // If the shared brush cannot be looked up, the exception is swallowed and the window
            // keeps its default background.
            try { Background = (Brush)Application.Current.FindResource("BrushBgAlt"); } catch { }

            _reason = CashReasons.Box(settings);
            _count.Text = Fmt.MoneyPlain(bookCents);
            // The proposed reserve is the previous reserve capped by the book balance and never
            // below zero. A last reserve of 20000 with a book of 15000 gives 15000, and a book of
            // -500 gives 0.
            _reserve.Text = Fmt.MoneyPlain(Math.Min(lastReserveCents, Math.Max(0, bookCents)));

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "В касата по книга: " + Fmt.Money(bookCents)
                     + (deviceCashCents.HasValue && deviceCashCents.Value != bookCents
                        ? " (фискалният апарат показва " + Fmt.Money(deviceCashCents.Value) + ")" : ""),
                TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold
            });
            panel.Children.Add(new TextBlock { Text = "Какво има в касата (лв.)", Margin = new Thickness(0, 10, 0, 4) });
            panel.Children.Add(_count);
            panel.Children.Add(new TextBlock { Text = "Причина за разлика:", Margin = new Thickness(0, 8, 0, 4) });
            panel.Children.Add(_reason);
            panel.Children.Add(new TextBlock { Text = "Колко от това се прехвърля в резерв (лв.)", Margin = new Thickness(0, 10, 0, 4) });
            panel.Children.Add(_reserve);
            panel.Children.Add(_rest);
            panel.Children.Add(new TextBlock
            {
                Text = "Това преброяване е на ТВОЯ брой — критерият е какво имаш в шепата, не какво показва апаратът. " +
                       "Ако се различава, между двата броя е влязъл пропусната продажба (бакшиш, цяла сметка, касова разлика). " +
                       "Резервът също се брои — той седи на рафта и ти го броиш с останалото, не го налучкваш.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 0)
            });
            panel.Children.Add(_err);

            var ok = new Button { Content = "   ПОТВЪРДИ И ЗАТВОРИ СМЯНАТА   ", MinWidth = 240, MinHeight = 38, IsDefault = true };
            ok.Click += (_, __) => TryClose();
            var cancel = new Button { Content = "ОТКАЗ", MinWidth = 90, MinHeight = 38, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                       HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(ok);
            row.Children.Add(cancel);
            panel.Children.Add(row);

            Content = panel;
            // Both boxes recompute the remainder on every keystroke. The call below fills it for
            // the prefilled values before the window is shown.
            _count.TextChanged += (_, __) => Refresh();
            _reserve.TextChanged += (_, __) => Refresh();
            Refresh();
            // Selecting all lets the operator replace the prefilled book amount just by typing.
            Loaded += (_, __) => { _count.Focus(); _count.SelectAll(); };
        }

        private void Refresh()
        {
            // The remainder is count minus reserve, converted to cents with decimal.Round
            // (banker's rounding) and floored at zero. For example, 250.00 and 100.50 give 14950
            // cents. If either box fails to parse, the line is cleared.
            if (Calc.TryParse(_count.Text, out var c) && Calc.TryParse(_reserve.Text, out var r))
                _rest.Text = "Остава в касата: " + Fmt.Money(Math.Max(0, (long)decimal.Round((c - r) * 100m)));
            else
                _rest.Text = "";
        }

        private void TryClose()
        {
            // The checks run in this order: count, reserve, reserve within count, then reason. The
            // first one that fails writes its message, focuses the control concerned and leaves
            // the window open.
            if (!Calc.TryParse(_count.Text, out var c) || c < 0)
            {
                _err.Text = "Въведи броя на касата.";
                _count.Focus();
                return;
            }
            if (!Calc.TryParse(_reserve.Text, out var r) || r < 0)
            {
                _err.Text = "Въведи сумата за преброяване на резерва — нула, ако не се прехвърля.";
                _reserve.Focus();
                return;
            }
            // Both amounts are compared in whole cents after banker's rounding, so 10.005 becomes
            // 1000 and equals 10.00.
            var counted = (long)decimal.Round(c * 100m);
            var reserve = (long)decimal.Round(r * 100m);
            // The reserve is limited by the counted cash, not by the book balance.
            if (reserve > counted)
            {
                _err.Text = "Резервът не може да е повече от това, което има в касата.";
                _reserve.Focus();
                return;
            }
            if (counted != _book && Reason.Length == 0)
            {
                _err.Text = "Сумата се различава от книгата — напиши причината, иначе разликата ще има вината.";
                _reason.Focus();
                return;
            }
            // Only a reason given for a real difference is added to the shared list. The
            // properties are set before DialogResult so they are ready when ShowDialog returns.
            if (counted != _book) CashReasons.Remember(_settings, Reason);
            CountedCents = counted;
            ReserveCents = reserve;
            DialogResult = true;
        }
    }
}
