using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Torvetia.Services
{
    /// <summary>Поле само за число: цифри, една десетична запетая или точка и, ако е разрешен, минус отпред.
    /// SetDecimal отбелязва полето; Register (веднъж при старт) закача проверката за всички такива полета.</summary>
    public static class NumericInput
    {
        /// <summary>null — обикновено поле; false — число без минус; true — число и с минус.</summary>
        private static readonly DependencyProperty DecimalProperty =
            DependencyProperty.RegisterAttached("Decimal", typeof(bool?), typeof(NumericInput));

        private static bool _registered;

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewTextInputEvent,
                new TextCompositionEventHandler((s, e) => { if (!Accepts((TextBox)s, e.Text)) e.Handled = true; }));
            EventManager.RegisterClassHandler(typeof(TextBox), DataObject.PastingEvent,
                new DataObjectPastingEventHandler((s, e) =>
                {
                    if (!Accepts((TextBox)s, e.DataObject.GetData(DataFormats.UnicodeText) as string ?? "")) e.CancelCommand();
                }));
        }

        public static void SetDecimal(TextBox box, bool allowMinus = false) => box.SetValue(DecimalProperty, allowMinus);

        /// <summary>Текстът след вмъкването на typed на мястото на селекцията още е (част от) число.</summary>
        private static bool Accepts(TextBox box, string typed)
        {
            var mode = (bool?)box.GetValue(DecimalProperty);
            if (mode == null) return true;
            string text = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, typed);
            return Regex.IsMatch(text, mode.Value ? @"^-?\d*([.,]\d*)?$" : @"^\d*([.,]\d*)?$");
        }
    }
}
