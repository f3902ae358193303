/*
 * Shows a modal dialog with a question and one checkbox per stock document, all checked at first.
 * Pressing the confirm button copies the DocNo of every checked box into Selected and sets
 * DialogResult to true. Cancel sets DialogResult to false and leaves Selected empty. Callers read
 * Selected only after the dialog returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Admin
{
    public sealed class PickDeliveriesWindow : Window
    {
        /// <summary>
        /// Starts empty and is replaced as a whole on confirm, never appended to, so a cancelled
        /// dialog leaves it empty.
        /// </summary>
        public List<string> Selected { get; private set; } = new List<string>();

        /// <summary>
        /// Boxes are kept in the order the docs were enumerated, and each box's Tag carries its
        /// DocNo for the confirm handler.
        /// </summary>
        private readonly List<CheckBox> _boxes = new List<CheckBox>();

        public PickDeliveriesWindow(string question, IEnumerable<StockDoc> docs)
        {
            Title = "Ввод";
            SizeToContent = SizeToContent.Height;
            Width = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FontFamily = new FontFamily(StringTable.CachedString174());
            FontSize = 14;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = question,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // The docs are enumerated once. An empty sequence yields no boxes, and confirming then
            // gives an empty Selected.
            foreach (var d in docs)
            {
                // Every box starts checked, so confirming without touching anything selects all
                // documents.
                var cb = new CheckBox
                {
                    Content = $"№{d.DocNo}  от {d.Local:dd.MM.yyyy}  «{d.ExtDocText}»  — {Fmt.Money(d.DueCents)}",
                    Tag = d.DocNo,
                    IsChecked = true,
                    Margin = new Thickness(0, 3, 0, 3)
                };
                _boxes.Add(cb);
                panel.Children.Add(cb);
            }

            panel.Children.Add(new TextBlock
            {
                Text = "Снимите галочки с тех, что НЕ приняты на счёт — они распределяются по другим.",
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 8, 0, 0)
            });

            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            buttons.Children.Add(ControlFactory.CreateButton("Ввести", (s, e) =>
            {
                // IsChecked is a nullable bool, so comparing with true leaves out both unchecked
                // and indeterminate boxes. Setting DialogResult closes the window shown with
                // ShowDialog.
                Selected = _boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
                DialogResult = true;
            }, true));
            buttons.Children.Add(ControlFactory.CreateButton("Отмена", (s, e) => DialogResult = false, false));
            panel.Children.Add(buttons);

            Content = panel;
        }
    }
}
