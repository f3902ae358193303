/*
 * Provides a quantity entry dialog that opens with the current quantity, written in the invariant
 * culture, focused and fully selected. Accept sets Qty and DialogResult true only for text that
 * Calc.TryParse reads as a positive number. The on-screen keypad edits the text through
 * OnKeypadClick, where _firstKey makes the first key press replace the shown value. Reading the
 * optional ScaleReader, by button or F9, fills in the weight and re-arms that flag.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torvetia.Core.Services;

namespace Torvetia
{
    /// <summary>Малко прозорче за въвеждане на количество. При достъпни везни —
    /// и бутон «Вземи теглото» (или F9), което вчитва текущото показание.</summary>
    public partial class QtyWindow : Window
    {
        public decimal Qty { get; private set; }

        private readonly ScaleReader _readScale;

        /// <summary>
        /// Without a readScale delegate the scale button stays hidden and F9 is ignored.
        /// </summary>
        public QtyWindow(decimal current, ScaleReader readScale = null)
        {
            InitializeComponent();
            _readScale = readScale;
            if (readScale != null) readScaleButton.Visibility = Visibility.Visible;

            amountBox.Text = current.ToString(Format.QtyFormat, CultureInfo.InvariantCulture);
            Loaded += (_, _) => { amountBox.Focus(); amountBox.SelectAll(); };
            PreviewKeyDown += (_, e) =>
            {
                // PreviewKeyDown runs on the window before the text box sees the key; marking it
                // handled keeps F9 from reaching the box.
                if (e.Key == Key.F9 && _readScale != null) { TakeScale(this, null); e.Handled = true; }
            };
        }

        private void TakeScale(object sender, RoutedEventArgs e)
        {
            var weight = _readScale(out string error);
            // On a null weight the reader's error text is shown and the current amount is left
            // unchanged.
            if (weight == null)
            {
                MessageBox.Show(this, error, Strings.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                amountBox.Focus();
                return;
            }
            // Re-arming the flag makes the next keypad press replace the weight instead of
            // appending to it.
            _firstKey = true;
            amountBox.Text = weight.Value.ToString(Format.QtyInputFormat, CultureInfo.InvariantCulture);
            amountBox.Focus();
            amountBox.SelectAll();
        }

        /// <summary>Чете текущото показание на везните (null, ако везните не са достъпни).</summary>
        public delegate decimal? ScaleReader(out string error);

        private bool _firstKey = true; // първият цифров бутон «започва» все едно полето се изтрива

        private void OnKeypadClick(object sender, RoutedEventArgs e)
        {
            var k = ((Button)sender).Content.ToString();
            // For example, with "1" shown, a first press of "5" gives "5", not "15". A first ⌫
            // empties the field.
            string cur = _firstKey ? "" : amountBox.Text;
            _firstKey = false;

            // Backspace on an empty value stays empty. A comma is added only once, and a leading
            // comma becomes "0,". Digits stop once the text reaches 8 characters.
            if (k == "⌫") cur = cur.Length > 0 ? cur.Substring(0, cur.Length - 1) : "";
            else if (k == ",")
            {
                if (!cur.Contains(",")) cur = (cur.Length == 0 ? "0" : cur) + ",";
            }
            else if (cur.Length < 8) cur += k;

            amountBox.Text = cur;
            amountBox.CaretIndex = cur.Length;
        }

        private void OnTextKey(object sender, KeyEventArgs e)
        {
            // Enter in the box accepts the same way as the OK button.
            if (e.Key == Key.Return) Accept(sender, null);
        }

        private void Accept(object sender, RoutedEventArgs e)
        {
            // Zero, negative or unparsable input leaves the dialog open with no message.
            if (Calc.TryParse(amountBox.Text, out decimal q) && q > 0)
            {
                Qty = q;
                DialogResult = true;
            }
        }
    }
}
