/*
 * Dialog for a sale to a credit partner that splits the amount due into a part paid now and a part
 * taken on credit. The constructor builds the layout in code, fills the paid-now box with the
 * given amount clamped to the due range, and recomputes the credit and resulting balance on every
 * keystroke. Save validates the same parsed value, lets the caller veto the credit through a
 * callback, and only then fills the public results and closes with true.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using App.Printing;
using App.Resources;
using Torvetia.Core.Services;

namespace Torvetia.Admin
{
    /// <summary>Credit partner: part paid now, the rest on credit.</summary>
    public sealed class CreditSaleWindow : Window
    {
        private readonly long dueCents;
        private readonly long balanceCents;
        /// <summary>
        /// Caller's veto: it gets the credit in cents and returns a message to refuse, or null to
        /// accept; a null callback accepts every credit.
        /// </summary>
        private readonly Func<long, string> refuse;

        public long NowCents { get; private set; }
        /// <summary>
        /// Cash is checked by default and the card button appears only when card is enabled, so
        /// this stays false unless card was shown and chosen.
        /// </summary>
        public bool NowByCard => cbCard.IsChecked == true;
        public long CreditCents { get; private set; }
        /// <summary>
        /// The partner's existing balance plus this sale's credit; it is meaningful only after a
        /// successful Save sets CreditCents.
        /// </summary>
        public long BalanceAfterCents => balanceCents + CreditCents;

        private readonly TextBox txtNow = new TextBox { FontSize = 22, Padding = new Thickness(6), TextAlignment = TextAlignment.Right, Width = 150 };
        private readonly RadioButton cbCash = new RadioButton
        {
            Content = StringTable.SD(),
            IsChecked = true,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            GroupName = StringTable.Sd()
        };
        private readonly RadioButton cbCard = new RadioButton
        {
            Content = StringTable.SE(),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            GroupName = StringTable.Sd()
        };
        private readonly TextBlock lblCredit = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 0)
        };
        private readonly TextBlock lblAfter = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
        private readonly TextBlock lblError = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public CreditSaleWindow(string partnerName, long dueCents, long givenCents, long balanceCents, string terms, bool cardEnabled, Func<long, string> refuse)
        {
            this.dueCents = dueCents;
            this.balanceCents = balanceCents;
            this.refuse = refuse;
            Title = StringTable.Se() + partnerName;
            Width = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new System.Windows.Media.FontFamily(StringTable.CachedString174());
            FontSize = 14;
            // If the resource lookup fails, the exception is swallowed and the window keeps its
            // default background.
            try { Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(StringTable.StringAt527()); }
            catch (Exception) { }

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = partnerName, FontSize = 18, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock
            {
                Text = StringTable.SF() + Fmt.Money(balanceCents) + (string.IsNullOrEmpty(terms) ? StringTable.CachedString19() : StringTable.Sf() + terms),
                Foreground = Brushes.DimGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 10)
            });
            panel.Children.Add(new TextBlock { Text = StringTable.SG() + Fmt.Money(dueCents), FontWeight = FontWeights.SemiBold });

            var nowRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            nowRow.Children.Add(new TextBlock { Text = StringTable.Sg(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            nowRow.Children.Add(txtNow);
            nowRow.Children.Add(cbCash);
            if (cardEnabled)
            {
                nowRow.Children.Add(cbCard);
            }
            panel.Children.Add(nowRow);

            panel.Children.Add(lblCredit);
            panel.Children.Add(lblAfter);
            panel.Children.Add(new TextBlock
            {
                Text = StringTable.SH(),
                Foreground = Brushes.DimGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
            panel.Children.Add(lblError);

            var btnSave = new Button { Content = StringTable.Sh(), MinWidth = 200, MinHeight = 40, IsDefault = true };
            var btnCancel = new Button { Content = StringTable.StringAt637(), MinWidth = 110, MinHeight = 40, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            btnSave.Click += Save;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            buttons.Children.Add(btnSave);
            buttons.Children.Add(btnCancel);
            panel.Children.Add(buttons);
            Content = panel;

            // The starting amount is the given amount kept within 0..due: with due 12000, given
            // 15000 shows 12000 (zero credit), and given -100 shows 0.
            txtNow.Text = Fmt.MoneyPlain(Math.Max(0, Math.Min(givenCents, dueCents)));
            txtNow.TextChanged += (s, e) => Recompute();
            Recompute();
            Loaded += (s, e) => { txtNow.Focus(); txtNow.SelectAll(); };
        }

        /// <summary>
        /// Blank input counts as paying nothing. Unparsable input, a negative value or one above
        /// the amount due gives null, and both Recompute and Save treat null as invalid.
        /// </summary>
        private long? TypedCents()
        {
            if (string.IsNullOrWhiteSpace(txtNow.Text))
            {
                return 0;
            }
            var cents = ControlFactory.ParseCents(txtNow.Text);
            if (cents == null || cents < 0 || cents > dueCents)
            {
                return null;
            }
            return cents;
        }

        /// <summary>
        /// Also clears any earlier Save error on each change. With due 12000, now 5000 and balance
        /// 30000, it shows a credit of 7000 and a balance after of 37000.
        /// </summary>
        private void Recompute()
        {
            var now = this.TypedCents();
            lblError.Text = StringTable.CachedString19();
            if (now == null)
            {
                lblCredit.Text = StringTable.SI();
                lblAfter.Text = StringTable.Si() + Fmt.Money(dueCents) + StringTable.CachedString224();
                return;
            }
            long credit = dueCents - now.Value;
            lblCredit.Text = StringTable.SJ() + Fmt.Money(credit);
            lblAfter.Text = StringTable.Sj() + Fmt.Money(balanceCents + credit);
        }

        private void Save(object sender, RoutedEventArgs e)
        {
            var now = this.TypedCents();
            if (now == null)
            {
                lblError.Text = StringTable.SK() + Fmt.Money(dueCents) + StringTable.CachedString224();
                txtNow.Focus();
                txtNow.SelectAll();
                return;
            }
            long credit = dueCents - now.Value;
            // Paying the whole amount leaves no credit, so the dialog refuses it as a credit sale.
            if (credit <= 0)
            {
                lblError.Text = StringTable.Sk();
                return;
            }
            // The veto runs last, after the local checks, and its message is shown as is, keeping
            // the dialog open.
            string reason = refuse == null ? null : refuse(credit);
            if (reason != null)
            {
                lblError.Text = reason;
                return;
            }
            NowCents = now.Value;
            CreditCents = credit;
            // Setting DialogResult closes the window; the Cancel button closes it without setting
            // the results, which keep their defaults.
            DialogResult = true;
        }
    }
}
