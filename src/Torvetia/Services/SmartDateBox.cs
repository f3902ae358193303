/*
 * A WPF date input made of a text box and a calendar button in a two-column grid, with a popup
 * calendar shown below the control. Typed text becomes a date only when Commit runs, which happens
 * on Enter and on losing focus. Key presses and calendar clicks set the date at once through
 * SetSelectedDate, which stores the date, rewrites the text and raises SelectedDateChanged. The
 * static Parse accepts compact digit forms and separated forms, and commit, stepping, opening the
 * calendar and live border highlighting all use it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using App.Resources;

namespace Torvetia.Services
{
    /// <summary>
    /// Поле за дата с „умен" текстов въвод и бутон за календар.
    /// Стрелки горе/долу и +/- сменят датата с ден, PageUp/PageDown — с месец, F4 отваря календара.
    /// За разлика от стандартния WPF DatePicker неразпознат текст не променя датата.
    /// </summary>
    public sealed class SmartDateBox : Grid
    {
        private const string DateFormat = "dd.MM.yyyy";
        /// <summary>
        /// Any of these characters sends Parse down the split path; consecutive separators count as
        /// one because empty parts are dropped.
        /// </summary>
        private static readonly char[] Separators = { '.', ',', '/', ' ', '-' };
        /// <summary>
        /// Border colour that UpdateRangeHighlight uses when a date lies outside DisplayDateStart
        /// or DisplayDateEnd.
        /// </summary>
        private static readonly Brush OutOfRangeBrush = new SolidColorBrush(Color.FromRgb(192, 57, 43));

        private readonly TextBox textBox = new TextBox { Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center };
        private readonly Button calendarButton = new Button { Content = StringTable.LC(), Focusable = false, Padding = new Thickness(3, 0, 3, 0), MinWidth = 26, Margin = new Thickness(2, 0, 0, 0), FontFamily = new FontFamily(StringTable.Lc()), ToolTip = StringTable.LD() };
        private readonly Popup popup = new Popup { Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = false };
        private readonly System.Windows.Controls.Calendar calendar = new System.Windows.Controls.Calendar { SelectionMode = CalendarSelectionMode.SingleDate };

        /// <summary>
        /// The committed date, date-only when set through SelectedDate or Parse; the text box may
        /// meanwhile hold different, uncommitted text.
        /// </summary>
        private DateTime? selectedDate;
        private DateTime? displayDateStart;
        private DateTime? displayDateEnd;
        /// <summary>
        /// Captured on the first highlight call, so the text box's default border can be restored
        /// after an out-of-range highlight.
        /// </summary>
        private Brush normalBorderBrush;
        /// <summary>
        /// True only while ShowDate writes the text, so TextBoxTextChanged does not re-parse text
        /// the control itself produced.
        /// </summary>
        private bool updatingText;
        private bool allowEmpty = true;

        public SmartDateBox()
        {
            // Column 0 stretches to hold the text box, and column 1 sizes itself to the calendar
            // button.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(textBox, 0);
            Grid.SetColumn(calendarButton, 1);
            Children.Add(textBox);
            Children.Add(calendarButton);

            popup.Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = calendar
            };
            // The popup is a child of the grid but is placed below the whole control, not just
            // below the text box.
            popup.PlacementTarget = this;
            Children.Add(popup);

            ToolTip = StringTable.Ld();

            textBox.PreviewTextInput += TextBoxPreviewTextInput;
            textBox.PreviewKeyDown += TextBoxPreviewKeyDown;
            textBox.LostKeyboardFocus += TextBoxLostKeyboardFocus;
            textBox.TextChanged += TextBoxTextChanged;
            calendarButton.Click += CalendarButtonClick;
            calendar.SelectedDatesChanged += CalendarSelectedDatesChanged;
            // Calendar остава с прихванатата мишка след клик върху датата; освобождаваме я,
            // за да не „краде" следващия клик (следващият DatePicker в колоната да го получи).
            calendar.PreviewMouseUp += (sender, e) =>
            {
                if (Mouse.Captured is CalendarItem)
                    Mouse.Capture(null);
            };
            popup.Opened += PopupOpened;

            MinWidth = 120;
        }

        /// <summary>Избраната дата (без час); null при празно поле.</summary>
        public DateTime? SelectedDate
        {
            get { return selectedDate; }
            // Strips the time part and always rewrites the text; the change event is raised only
            // when the value actually differs.
            set { SetSelectedDate(value != null ? (DateTime?)value.Value.Date : null, true); }
        }

        /// <summary>Възниква при промяна на избраната дата.</summary>
        public event EventHandler SelectedDateChanged;

        public DateTime? DisplayDateStart
        {
            get { return displayDateStart; }
            // The calendar gets the same limit, and the current date is checked again so the red
            // border appears or disappears at once.
            set { displayDateStart = value; calendar.DisplayDateStart = value; UpdateRangeHighlight(selectedDate); }
        }

        public DateTime? DisplayDateEnd
        {
            get { return displayDateEnd; }
            set { displayDateEnd = value; calendar.DisplayDateEnd = value; UpdateRangeHighlight(selectedDate); }
        }

        /// <summary>При празно поле: true = датата става null; false = връща последната дата.</summary>
        public bool AllowEmpty
        {
            get { return allowEmpty; }
            set { allowEmpty = value; }
        }

        public string Text { get { return textBox.Text; } }
        /// <summary>
        /// Hides the element's own Focus, so a caller focusing this control lands in the text box.
        /// </summary>
        public new bool Focus() { return textBox.Focus(); }

        /// <summary>Приема въведения текст; при неразпознат текст връща последната дата.</summary>
        public void Commit()
        {
            // Empty text clears the date only if AllowEmpty is set or there was no date to
            // restore; otherwise the last date is shown again. Unparseable text is likewise
            // replaced by the last date, and no event is raised.
            string s = textBox.Text.Trim();
            if (s.Length == 0)
            {
                if (AllowEmpty || selectedDate == null)
                    SetSelectedDate((DateTime?)null, true);
                else
                    ShowDate(selectedDate);
                return;
            }

            DateTime? parsed = Parse(s);
            if (parsed != null)
                SetSelectedDate(parsed, true);
            else
                ShowDate(selectedDate);
        }

        private void SetSelectedDate(DateTime? date, bool updateText)
        {
            // Compared before assignment so the event fires only on a real change, for example not
            // when Commit re-parses the date already shown.
            bool changed = date != selectedDate;
            selectedDate = date;
            if (updateText)
                ShowDate(date);
            // The highlight is refreshed even when the date did not change, because the text may
            // have shown another date just before.
            UpdateRangeHighlight(date);
            EventHandler handler = SelectedDateChanged;
            if (changed && handler != null)
                handler(this, EventArgs.Empty);
        }

        private void ShowDate(DateTime? date)
        {
            // Setting Text raises TextChanged synchronously, so the flag is set first and cleared
            // in finally; a failure then cannot leave it set and block later highlighting.
            updatingText = true;
            try
            {
                textBox.Text = date != null ? date.Value.ToString(StringTable.CachedString11(), CultureInfo.InvariantCulture) : StringTable.CachedString19();
                // The caret moves to the end so further typing appends to the date.
                textBox.CaretIndex = textBox.Text.Length;
            }
            finally
            {
                updatingText = false;
            }
        }

        private void UpdateRangeHighlight(DateTime? date)
        {
            if (normalBorderBrush == null)
                normalBorderBrush = textBox.BorderBrush;
            // Null never counts as out of range, and bounds are compared by their Date. Example:
            // with DisplayDateEnd at 31.12 15:00, the date 31.12 is in range and 01.01 of the next
            // year is not.
            bool outOfRange = date != null && ((displayDateStart != null && date.Value < displayDateStart.Value.Date) || (displayDateEnd != null && date.Value > displayDateEnd.Value.Date));
            textBox.BorderBrush = outOfRange ? OutOfRangeBrush : normalBorderBrush;
            textBox.BorderThickness = outOfRange ? new Thickness(2) : new Thickness(1);
        }

        // дата += days дни, += months месеца, ограничена в обхвата
        private void StepDate(int days, int months)
        {
            // Stepping starts from the text if it parses, so it continues from a typed but
            // uncommitted date; otherwise from the committed date, otherwise from today.
            DateTime d = Parse(textBox.Text) ?? selectedDate ?? DateTime.Today;
            // Days are added before months, and AddMonths clamps to the month's last day, so 31
            // January plus one month gives the last day of February.
            DateTime stepped = d.AddDays(days).AddMonths(months);
            // The result is clamped to the end bound first and then to the start bound, so if the
            // start lay after the end the start would be used.
            if (displayDateEnd != null && stepped > displayDateEnd.Value.Date)
                stepped = displayDateEnd.Value.Date;
            if (displayDateStart != null && stepped < displayDateStart.Value.Date)
                stepped = displayDateStart.Value.Date;
            SetSelectedDate(stepped, true);
            // Selecting the whole text lets the next typed digits replace the stepped date.
            textBox.SelectAll();
        }

        private void TextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed characters equal to these two resource strings step the date by one day and
            // are swallowed, so they never reach the text.
            if (e.Text == StringTable.hz())
            {
                e.Handled = true;
                StepDate(1, 0);
            }
            else if (e.Text == StringTable.CachedString252())
            {
                e.Handled = true;
                StepDate(-1, 0);
            }
        }

        private void TextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Arrow keys and the numpad plus and minus keys step by one day, the page keys by one
            // month, and F4 opens the calendar; each is marked handled so the text box does not
            // act on it as well.
            switch (e.Key)
            {
                case Key.Add: e.Handled = true; StepDate(1, 0); break;
                case Key.Subtract: e.Handled = true; StepDate(-1, 0); break;
                case Key.Up: e.Handled = true; StepDate(1, 0); break;
                case Key.Down: e.Handled = true; StepDate(-1, 0); break;
                case Key.PageUp: e.Handled = true; StepDate(0, 1); break;
                case Key.PageDown: e.Handled = true; StepDate(0, -1); break;
                case Key.F4: e.Handled = true; OpenCalendar(); break;
                // Enter commits and then moves focus onward; the focus loss that follows commits
                // the same text again, which changes nothing and raises no event.
                case Key.Return:
                    Commit();
                    e.Handled = true;
                    textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    break;
                // Escape first closes an open calendar and otherwise reverts edited text; when
                // neither applies the key is left unhandled, so it keeps routing to outer
                // elements.
                case Key.Escape:
                    string selectedText = selectedDate != null ? selectedDate.Value.ToString(StringTable.CachedString11(), CultureInfo.InvariantCulture) : StringTable.CachedString19();
                    if (popup.IsOpen)
                    {
                        popup.IsOpen = false;
                        e.Handled = true;
                    }
                    else if (textBox.Text != selectedText)
                    {
                        ShowDate(selectedDate);
                        UpdateRangeHighlight(selectedDate);
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void OpenCalendar()
        {
            // A disabled or read-only box does not open the calendar.
            if (!IsEnabled || textBox.IsReadOnly)
                return;
            DateTime date = Parse(textBox.Text) ?? selectedDate ?? DateTime.Today;
            // The selection is cleared and set again while the popup is still closed, so
            // CalendarSelectedDatesChanged ignores both changes; DisplayDate makes the calendar
            // show that date's month.
            calendar.SelectedDate = null;
            calendar.DisplayDate = date;
            calendar.SelectedDate = date;
            popup.IsOpen = true;
        }

        /// <summary>Свободен разбор: 17 → ден от текущия месец; 1705 → dd.MM от текущата година; 170524 и 17052024 → dd.MM.yy(yy); разделители . , / интервал -; приема и yyyy.MM.dd.</summary>
        public static DateTime? Parse(string s)
        {
            // A null input is treated like empty text and returns null.
            s = (s ?? StringTable.CachedString19()).Trim();
            if (s.Length == 0)
                return null;
            DateTime today = DateTime.Today;
            int day;
            int month;
            int year;
            // Text containing any separator is split into one to three numbers; text with no
            // separator must be digits only and is split by its length.
            if (s.IndexOfAny(SmartDateBox.Separators) >= 0)
            {
                string[] parts = s.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 1 || parts.Length > 3)
                    return null;
                int[] numbers = new int[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    // NumberStyles.None rejects signs, spaces and group separators, so each part
                    // must be plain digits.
                    if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                        return null;
                }
                // A four-digit first part among three parts means year-first order. Otherwise the
                // parts are day, month and year, with month and year taken from today when
                // missing, so 17.5 gives 17 May of the current year.
                if (parts.Length == 3 && parts[0].Length == 4)
                {
                    year = numbers[0];
                    month = numbers[1];
                    day = numbers[2];
                }
                else
                {
                    day = numbers[0];
                    month = parts.Length > 1 ? numbers[1] : today.Month;
                    year = parts.Length > 2 ? numbers[2] : today.Year;
                }
            }
            else
            {
                string text = s;
                for (int j = 0; j < text.Length; j++)
                {
                    char c = text[j];
                    if (c < '0' || c > '9')
                        return null;
                }
                int length = s.Length;
                // Traced by length: 7 gives the 7th of this month, 105 gives 1 May, 1705 gives 17
                // May, 10524 gives 1 May 2024, and both 170524 and 17052024 give 17 May 2024;
                // length 7 or more than 8 is rejected.
                if (length <= 2)
                {
                    day = ParseDigits(s, 0, length);
                    month = today.Month;
                    year = today.Year;
                }
                else if (length == 3)
                {
                    day = ParseDigits(s, 0, 1);
                    month = ParseDigits(s, 1, 2);
                    year = today.Year;
                }
                else if (length == 4)
                {
                    day = ParseDigits(s, 0, 2);
                    month = ParseDigits(s, 2, 2);
                    year = today.Year;
                }
                else if (length == 5)
                {
                    day = ParseDigits(s, 0, 1);
                    month = ParseDigits(s, 1, 2);
                    year = ParseDigits(s, 3, 2);
                }
                else if (length == 6 || length == 8)
                {
                    day = ParseDigits(s, 0, 2);
                    month = ParseDigits(s, 2, 2);
                    year = ParseDigits(s, 4, length - 4);
                }
                else
                {
                    return null;
                }
            }
            // Years below 100 are placed in the 2000s, so 24 becomes 2024 and 5 becomes 2005.
            if (year < 100)
                year += 2000;
            // Year and month are checked before DaysInMonth is called, so invalid values return
            // null instead of throwing; 31.04 and 29.02 of a non-leap year are rejected.
            if (year < 1900 || year > 2100 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
                return null;
            return new DateTime(year, month, day);
        }

        private static int ParseDigits(string s, int idx, int len)
        {
            // Callers pass only digit substrings of at most eight characters, so the result always
            // fits in an int.
            return int.Parse(s.Substring(idx, len), CultureInfo.InvariantCulture);
        }

        private void TextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) { Commit(); }
        /// <summary>
        /// The border follows the text as it is typed while the date itself changes only on commit;
        /// unparseable text shows the normal border.
        /// </summary>
        private void TextBoxTextChanged(object sender, TextChangedEventArgs e) { if (!updatingText) UpdateRangeHighlight(Parse(textBox.Text)); }
        private void CalendarButtonClick(object sender, RoutedEventArgs e) { OpenCalendar(); }

        private void CalendarSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made while the popup is closed, as in OpenCalendar, and ignores a
            // cleared selection.
            if (!popup.IsOpen || calendar.SelectedDate == null)
                return;
            SetSelectedDate(calendar.SelectedDate.Value.Date, true);
            popup.IsOpen = false;
            // Focus returns to the text box so keyboard stepping can continue after picking a
            // date.
            textBox.Focus();
        }

        /// <summary>
        /// Focusing the calendar lets the keyboard drive it straight after F4.
        /// </summary>
        private void PopupOpened(object sender, EventArgs e) { calendar.Focus(); }
    }
}
