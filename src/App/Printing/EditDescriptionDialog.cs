/*
 * Provides two invoice helpers: a modal dialog that edits an invoice's free-text description, and
 * a routine that annuls an invoice after a role check and a prompt for a message. The caller shows
 * DescriptionDialog, checks that ShowDialog returned true and then reads Value. TryAnnul does the
 * whole annulment itself and returns true only when the repository call succeeds. Its caller uses
 * that result to decide whether to refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torvetia.Admin;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;

namespace App.Printing
{
    /// <summary>Корекция на основанието на фактура — свободен текст.</summary>
    internal sealed class DescriptionDialog : Window
    {
        /// <summary>
        /// The box is multi-line and wraps, and MaxLength caps input at 1000 characters. It grows
        /// to 10 visible lines and then scrolls.
        /// </summary>
        private readonly TextBox _box = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinLines = 5, MaxLines = 10, MaxLength = 1000, Padding = new Thickness(6), FontSize = 15,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        public DescriptionDialog(IssuedInvoice inv)
        {
            Title = "Основание — фактура " + inv.DocNo;
            Width = 620;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Montserrat");
            FontSize = 14;
            // If the "BgFrame" resource is missing, FindResource throws; the catch keeps the
            // default background and the dialog still opens.
            try { Background = (Brush)Application.Current.FindResource("BgFrame"); } catch (Exception) { }
            // A null description is shown as an empty box, so Value is never null after the dialog
            // is shown.
            _box.Text = inv.Description ?? "";

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock
            {
                Text = inv.RecipientName + "  •  " + Fmt.Money(inv.TotalCents) +
                       "\r\nОснованието е само свободният текст (до един ред).",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(_box);

            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // Setting DialogResult to true closes the modal window and makes ShowDialog return
            // true, which is the only path the caller treats as a save.
            buttons.Children.Add(ControlFactory.CreateButton("Запиши", (s, e) => { DialogResult = true; }, true));
            var cancel = ControlFactory.CreateButton("Отказ", (s, e) => Close(), false);
            // IsCancel lets Escape close the dialog too. Closing without setting DialogResult
            // makes ShowDialog return false.
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            Content = panel;
            // Focus waits for Loaded because the box is not yet in a live window inside the
            // constructor. The caret goes to the end so typing extends the existing text.
            Loaded += (s, e) => { _box.Focus(); _box.CaretIndex = _box.Text.Length; };
        }

        public string Value => _box.Text;
    }

    /// <summary>Анулиране на фактура — само за администратори, със задължително съобщение.</summary>
    internal static class InvoiceAnnulment
    {
        public static bool TryAnnul(Window owner, InvoiceRepository repo, Torvetia.Core.Models.User user, IssuedInvoice inv)
        {
            // The check relies on the numeric order of UserRole. Supervisor and every role above
            // it may annul; lower roles get an information box and false.
            if (user.Role < UserRole.Supervisor)
            {
                MessageBox.Show(owner, "Анулирането е само за администратори.", "Фактури", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            var dlg = new TextPromptWindow("Анулиране на фактура " + inv.DocNo, "Съобщение (задължително):", null) { Owner = owner };
            // Returns false when ShowDialog returns false or null, so nothing is written if the
            // prompt is dismissed.
            if (dlg.ShowDialog() != true) return false;
            try
            {
                // The prompt's text is stored as the annulment message, together with the acting
                // user's id.
                repo.Annul(inv.Id, dlg.Value, user.Id);
                return true;
            }
            catch (Exception ex)
            {
                // Any repository exception is shown as a warning and turned into false, so the
                // caller neither reloads nor reports success.
                MessageBox.Show(owner, ex.Message, "Фактури", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
    }
}
