/*
 * A modal WPF dialog that lists payments as checkboxes and returns the ids of the ones the user
 * ticks. The constructor builds the whole layout at once. Each checkbox's Tag holds its payment
 * id. The confirm button reads those ids back into Selected, and the cancel button closes with a
 * false dialog result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;


namespace Torvetia.Admin
{
    public sealed class LinkPaymentsWindow : Window
    {
        /// <summary>
        /// Stays an empty list unless the confirm button is pressed, so callers should read it only
        /// after ShowDialog returns true.
        /// </summary>
        public List<long> Selected { get; private set; } = new();

        /// <summary>
        /// Builds one label line from the free amount, local date, partner name (with a fixed
        /// fallback when null) and the source name of the method. A trimmed note in guillemets is
        /// appended only when the note is not blank. SupplierPayWindow reuses it so both link lists
        /// look alike.
        /// </summary>
        public static string Text(PartnerPayment payment)
            => Fmt.MoneyPlain(payment.FreeCents) + " · " + payment.Local.ToString("d.MM.yyyy") + " · " + (payment.PartnerName ?? "Гw11") + " · "
             + PartnerPayment.SourceName(payment.Method) + (string.IsNullOrWhiteSpace(payment.Note) ? "" : " · «" + payment.Note.Trim() + "»");

        /// <summary>
        /// Kept in the same order as the payments passed in, so Selected lists ids in that order
        /// too.
        /// </summary>
        private readonly List<CheckBox> checks = new();
        public LinkPaymentsWindow(string question, IEnumerable<PartnerPayment> open, int? partnerId)
        {
            Title = "Электронные лphot4";
            SizeToContent = SizeToContent.Height; Width = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
            FontFamily = new FontFamily("Euclid Circular A,Segoe UI");
            FontSize = 14;

            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            foreach (var payment in open)
            {
                // A payment is pre-ticked only when a partner id is given and it equals the
                // payment's partner; with a null partnerId nothing starts ticked.
                var box = new CheckBox { Content = Text(payment), Tag = payment.Id, IsChecked = partnerId.HasValue && payment.PartnerId == partnerId };
                box.Margin = new Thickness(0, 3, 0, 3);
                checks.Add(box); root.Children.Add(box);
            }
            root.Children.Add(new TextBlock { Text = "Yotmение лgа carumоза; ccentральто On Swords хst - в кёe «дaless self».", Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            // Selected is rebuilt from the checkboxes' Tag values at click time, so ticks changed
            // before confirming are what count.
            buttons.Children.Add(ControlFactory.CreateButton("Cvenzan", (_, __) => { Selected = checks.Where(c => c.IsChecked == true).Select(c => (long)c.Tag).ToList(); DialogResult = true; }, true));
            buttons.Children.Add(ControlFactory.CreateButton("Peron36nе", (_, __) => { DialogResult = false; }, false));
            root.Children.Add(buttons);
            Content = root;
        }
    }
}
