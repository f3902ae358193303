/*
 * Holds the shared list of cash-movement reasons and a general cash-count dialog. CashReasons
 * keeps the reasons as one '|'-separated setting and loads them into an editable ComboBox. It
 * appends a new reason only if it is non-empty, contains no '|' and is not already present,
 * ignoring case. The cash windows in this document call Box when they are built and Remember on a
 * confirmed difference. CashCountWindow builds its header with AddHeader, takes one counted amount
 * and requires a reason when that amount differs from the book. HeaderText renders the same header
 * as plain text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;

namespace Torvetia.Admin
{
    /// <summary>Причини за движения в касата: списък, разделен с „|", в настройките под CashBook.Reasons, за да се
    /// избират с едно кликване и сметките по причина да са сравними.</summary>
    public static class CashReasons
    {
        /// <summary>
        /// The list is read and written under this key together with the Section constant. Default
        /// is returned while nothing is stored yet.
        /// </summary>
        public const string Key = "CashBook.Reasons";
        public const string Default = "Начално салдо|Инкасо|Зареждане с монети|Изравняване след сверка|Липса при броене|Излишък при броене|Плащане на доставчик";
        private const string Section = "<unreadable>";

        /// <summary>
        /// Splits on '|' and drops empty pieces, so 'A||B' yields two items. The pieces are not
        /// trimmed.
        /// </summary>
        public static System.Collections.Generic.List<string> Load(ISettingsRepository settings)
            => System.Linq.Enumerable.ToList(settings.Get(Section, Key, Default).Split(new[] { '|' },
                System.StringSplitOptions.RemoveEmptyEntries));

        /// <summary>Запомня нова причина.</summary>
        public static void Remember(ISettingsRepository settings, string reason)
        {
            // Null is treated as empty, and surrounding spaces are removed before the checks and
            // before storing.
            reason = (reason ?? "").Trim();
            if (reason.Length == 0 || reason.Contains("|")) return;     // '|' е разделителят — не го допускаме
            var list = Load(settings);
            // Uses a case-insensitive ordinal match, so with 'Инкасо' stored, 'инкасо' is not
            // added again.
            if (System.Linq.Enumerable.Any(list, x => string.Equals(x, reason, System.StringComparison.OrdinalIgnoreCase))) return;
            // The whole list is rewritten with the new reason at the end, so 'A|B' plus 'C'
            // becomes 'A|B|C'. If the list was empty, the value starts with '|', and
            // RemoveEmptyEntries in Load drops that empty piece.
            settings.Set(Section, Key, string.Join("|", list) + "|" + reason);
        }

        /// <summary>Редактируем ComboBox със запомнените причини.</summary>
        public static System.Windows.Controls.ComboBox Box(ISettingsRepository settings)
        {
            // The box is editable, so the operator can type a reason not yet in the list. The
            // windows read it back through Text.
            var cb = new System.Windows.Controls.ComboBox { IsEditable = true, FontSize = 14 };
            foreach (var r in Load(settings)) cb.Items.Add(r);
            return cb;
        }
    }

    /// <summary>Прозорец за броене на касата. <para>
    /// Ако въведената сума се различава от салдото в книгата и причината е празна, прозорецът НЕ се затваря
    /// (DialogResult=true не се задава) и фокусът отива на причината.</para></summary>
    public sealed class CashCountWindow : Window
    {
        /// <summary>
        /// Appended at the very end of the text that HeaderText returns.
        /// </summary>
        private const string HeaderTail = "<unreadable>";

        private readonly TextBox  _count = new TextBox { FontSize = 22, Padding = new Thickness(6), TextAlignment = TextAlignment.Right };
        private readonly ComboBox _reason;
        private readonly TextBlock _err = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly long _book;
        private readonly ISettingsRepository _settings;

        /// <summary>
        /// Set only when TryClose accepts the count, so it stays 0 after a cancel.
        /// </summary>
        public long    CountedCents { get; private set; }
        public string  Reason       => (_reason.Text ?? "").Trim();

        // ---- показателите горе: какво отчитат фискалният апарат и книгата ----
        /// <summary>Показателите горе — какво отчита фискалният апарат и какво книгата.</summary>
        public static void AddHeader(System.Windows.Controls.Panel p, string action, long? deviceCents, long bookCents)
        {
            // A blank action adds no payment line. Otherwise the action is trimmed and shown
            // first.
            if (!string.IsNullOrWhiteSpace(action))
                p.Children.Add(new System.Windows.Controls.TextBlock { Text = "За плащане: " + action.Trim(),
                    FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 0, 0, 8) });
            // A null device amount is shown as unknown while the shift is closed, and that wording
            // takes the place of the amount.
            p.Children.Add(Row("Фискален апарат:", deviceCents == null ? "неизвестно при затворена смяна" : Fmt.Money(deviceCents.Value)));
            p.Children.Add(Row("Книгата:", Fmt.Money(bookCents)));
        }
        /// <summary>
        /// Two runs in one TextBlock: the label plus two spaces in normal weight, then the value in
        /// semibold.
        /// </summary>
        private static System.Windows.Controls.TextBlock Row(string k, string v) =>
            new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, 0, 0, 2),
                Inlines = { new Run(k + "  "), new Run(v) { FontWeight = System.Windows.FontWeights.SemiBold } }};

        /// <summary>Текстовият вариант на същите показатели.</summary>
        public static string HeaderText(string action, long? deviceCents, long bookCents) =>
            (string.IsNullOrWhiteSpace(action) ? "" : "За плащане: " + action.Trim() + "\n") +
            "Фискален апарат: " + (deviceCents == null ? "неизвестно при затворена смяна" : Fmt.Money(deviceCents.Value)) +
            "\nКнигата: " + Fmt.Money(bookCents) + HeaderTail;

        /// <summary>
        /// Here deviceCents is a non-nullable long, so from this constructor the header always
        /// shows a device amount. Nothing is recalculated while typing; all checking happens in
        /// TryClose.
        /// </summary>
        public CashCountWindow(string title, string action, long deviceCents, long bookCents, string explanation,
                               bool mustCount, ISettingsRepository settings)
        {
            _book = bookCents;
            _settings = settings;
            Title  = title;
            Width  = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 14;
            try { Background = (Brush)Application.Current.FindResource("BrushBgAlt"); } catch { }

            _reason = CashReasons.Box(settings);
            // With mustCount the box starts empty, so the operator has to type a count. Otherwise
            // it is prefilled with the book balance.
            _count.Text = mustCount ? "" : Fmt.MoneyPlain(bookCents);

            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            AddHeader(panel, action, deviceCents, bookCents);

            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = explanation,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });

            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Брой в касата (лв.)", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(_count);

            // The label shows the book amount that a differing count is measured against.
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Причина (в книгата): " + Fmt.Money(bookCents) + ".",
                Margin = new Thickness(0, 10, 0, 4) });
            panel.Children.Add(_reason);

            panel.Children.Add(_err);

            var ok = new System.Windows.Controls.Button { Content = "   ПОТВЪРДИ   ", MinWidth = 200, MinHeight = 38, IsDefault = true };
            ok.Click += (_, __) => TryClose();
            var cancel = new System.Windows.Controls.Button { Content = "ОТКАЗ", MinWidth = 90, MinHeight = 38, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };

            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                       HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(ok);
            row.Children.Add(cancel);
            panel.Children.Add(row);

            Content = panel;
            // Focusing and selecting all lets typing replace a prefilled amount at once.
            Loaded += (_, __) => { _count.Focus(); _count.SelectAll(); };
        }

        private void TryClose()
        {
            // An amount that fails to parse or is negative keeps the window open, with a message
            // and focus on the count.
            if (!Calc.TryParse(_count.Text, out var amt) || amt < 0)
            {
                _err.Text = "Въведи броя на касата.";
                _count.Focus();
                return;
            }
            // Converted to cents with banker's rounding, so 5.125 becomes 512 and 5.135 becomes
            // 514.
            var counted = (long)decimal.Round(amt * 100m);
            // When the count equals the book, the reason may stay empty and is neither required
            // nor stored.
            if (counted != _book && Reason.Length == 0)
            {
                _err.Text = "Сумата се различава от книгата — напиши причината, иначе разликата ще има вината.";
                _reason.Focus();
                return;
            }
            if (counted != _book) CashReasons.Remember(_settings, Reason);
            CountedCents = counted;
            // Closes a window opened with ShowDialog and makes that call return true. Escape
            // through the IsCancel button instead returns false and leaves CountedCents at 0.
            DialogResult = true;
        }
    }
}
