/*
 * Builds a fixed-width dialog for starting an earlier saved version. The constructor compares the
 * database schema of the version's copy with that of the live database, loads the receipts issued
 * after the version was created, shows both as text, and enables the two start modes from those
 * results. Clicking start runs Go. Depending on the mode and the receipts, Go may demand an admin
 * login and save the receipt list, then asks for a Yes/No confirmation, calls
 * PreviousVersions.Start and shuts the application down. The constructor's text and Go's checks
 * both read _receipts, where null is shown as unknown and treated as possibly non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torvetia;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Services;

namespace App.Printing
{
    /// <summary>Прозорец за връщане към по-ранна версия: показва кога е направена, съвпада ли схемата на базата
    /// ѝ с текущата и колко касови бележки са издадени след това, и я стартира в избрания режим.</summary>
    internal class PreviousVersionsWindow : Window
    {
        private readonly PreviousVersions.Info _info;
        private readonly IUserRepository _users;
        /// <summary>
        /// Has three states that both the text and Go branch on: null when ReceiptsAfter returns
        /// null, empty, or holding the receipts to report.
        /// </summary>
        private readonly List<PreviousVersions.ReceiptAfter> _receipts;

        /// <summary>
        /// Both radio buttons have no GroupName and share the same StackPanel parent, so WPF makes
        /// them mutually exclusive.
        /// </summary>
        private readonly RadioButton _modeMemoryLoss = new()
        {
            Content = Strings.UModeMemoryLoss,
            Margin = new Thickness(0, 4, 0, 0)
        };

        private readonly RadioButton _modeMemoryKeep = new()
        {
            Content = Strings.UModeMemoryKeep,
            Margin = new Thickness(0, 4, 0, 0)
        };

        public PreviousVersionsWindow(PreviousVersions.Info info, IUserRepository users)
        {
            _info = info;
            _users = users;
            Title = Strings.UTitle;
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(Strings.FontSans);
            FontSize = 14;
            Background = B(Strings.Bg);

            var savedSchema = PreviousVersions.SchemaOf(info.DbCopy);
            var liveSchema = PreviousVersions.SchemaOf(Db.DefaultPath());
            // True only when both schemas are known and equal, so a missing value on either side
            // disables the memory-loss mode below.
            var structuralMatch = savedSchema.HasValue && liveSchema.HasValue && savedSchema.Value == liveSchema.Value;

            // Касовите бележки, издадени след като е запазена версията.
            _receipts = PreviousVersions.ReceiptsAfter(info.CreatedUtc);

            var stack = new StackPanel { Margin = new Thickness(20) };
            stack.Children.Add(new TextBlock { Text = Strings.UTitleLabel + info.Version, FontSize = 18, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(Hint(Strings.UMadeOn + info.CreatedUtc.ToLocalTime().ToString(Strings.Date), true));

            string status;
            // With both schemas known, the text shows the live schema on a match, or both schemas
            // on a mismatch; if either is unknown, only UNoDb is shown.
            if (savedSchema.HasValue && liveSchema.HasValue)
            {
                status = structuralMatch
                    ? Strings.UMatch + liveSchema.Value + Strings.UMatchEnd
                    : Strings.UMismatch1 + savedSchema.Value + Strings.UMismatch2 + liveSchema.Value + Strings.UMismatch3;
            }
            else
            {
                status = Strings.UNoDb;
            }
            stack.Children.Add(Hint(status, false));
            // For example, with two receipts of 1250 and 300 cents, this shows count 2 with the
            // plural word, and Fmt.Money(1550). It also shows the number of the last receipt in
            // the list, or the short placeholder if that receipt has no number.
            var receiptsLine = _receipts == null
                ? Strings.UReceiptsUnknown
                : _receipts.Count == 0
                    ? Strings.UReceiptsNone
                    : Strings.UReceiptsList1 + _receipts.Count + (_receipts.Count == 1 ? Strings.UReceiptsCarry : Strings.UReceiptsCarries)
                      + Strings.UReceiptsMoney + Fmt.Money(_receipts.Sum(r => r.TotalCents))
                      + Strings.UReceiptsLast + (_receipts.Last().ReceiptNo.HasValue ? _receipts.Last().ReceiptNo.ToString() : Strings.QMissingShort) + Strings.UReceiptsEnd;
            var receiptHint = Hint(receiptsLine, false);
            // The line is coloured with the Brand brush only when there are known receipts after
            // the version.
            if (_receipts != null && _receipts.Count > 0) receiptHint.Foreground = B(Strings.Brand);
            stack.Children.Add(receiptHint);

            // For example, with mismatched schemas but an existing copy, only the memory-keep mode
            // is enabled and checked. With no copy and no schema match, neither mode is enabled or
            // checked.
            _modeMemoryLoss.IsEnabled = structuralMatch;
            _modeMemoryKeep.IsEnabled = info.HasDb;
            if (structuralMatch) _modeMemoryLoss.IsChecked = true;
            else if (info.HasDb) _modeMemoryKeep.IsChecked = true;

            stack.Children.Add(new TextBlock { Text = Strings.UChooseLabel, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
            stack.Children.Add(_modeMemoryLoss);
            stack.Children.Add(_modeMemoryKeep);
            stack.Children.Add(Hint(Strings.UMoveInto + PreviousVersions.DiscardedRoot + Strings.URollback, true));

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Start is disabled when neither mode could be enabled, so Go is reachable only with a
            // mode available.
            var ok = new Button
            {
                Content = Strings.UStart,
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 8, 0),
                Background = B(Strings.Brand),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                IsEnabled = _modeMemoryLoss.IsEnabled || _modeMemoryKeep.IsEnabled
            };
            // IsCancel lets Esc close the dialog without starting anything.
            var cancel = new Button { Content = Strings.UCancel, Padding = new Thickness(14, 8, 14, 8), IsCancel = true };
            ok.Click += (_, _) => Go();
            actions.Children.Add(ok);
            actions.Children.Add(cancel);
            stack.Children.Add(actions);

            Content = stack;
        }

        /// <summary>Стартира избраната версия. При тръгване от копието ѝ на базата, когато след него има (или може
        /// да има) издадени бележки, първо се иска вход и списъкът с бележките се записва.</summary>
        private void Go()
        {
            var keepMemory = _modeMemoryKeep.IsChecked == true;
            // Returns when nothing is checked, which happens when both modes stayed disabled.
            if (!keepMemory && _modeMemoryLoss.IsChecked != true) return;

            // Без текуща база и без сведения за бележките няма какво да се пази.
            bool noLiveData = _receipts == null && !PreviousVersions.SchemaOf(Db.DefaultPath()).HasValue;
            // Login and saving apply only to the memory-keep mode, and only when there is a live
            // database or known receipt information.
            if (keepMemory && !noLiveData)
            {
                // A null list counts as possibly having receipts, so login is required even though
                // nothing can be saved.
                if (_receipts == null || _receipts.Count > 0)
                {
                    if (new AdminLoginWindow(_users, false) { Owner = this, Title = Strings.ULoginTitle }.ShowDialog() != true)
                        return;

                    // Only a known, non-empty list is saved. If saving fails, the start is
                    // abandoned before the confirmation.
                    if (_receipts != null && _receipts.Count > 0)
                    {
                        string savedReceipts;
                        try
                        {
                            savedReceipts = PreviousVersions.SaveReceiptsList(_info, _receipts);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, Strings.UReceiptsSaveFail + ex.Message, Strings.UTitle);
                            return;
                        }

                        MessageBox.Show(this,
                            Strings.UReceiptsSaved1 + _receipts.Count + Strings.UReceiptsSaved2 + savedReceipts + Strings.UReceiptsSaved3,
                            Strings.UTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }

            // No is the default answer, so Enter alone does not start the version. The memory-keep
            // mode adds UConfirmKept to the prompt.
            if (MessageBox.Show(this,
                    Strings.UConfirmStart1 + _info.Version + (keepMemory ? Strings.UConfirmKept : "")
                    + Strings.UDialogAnswerWarningEnd,
                    Strings.UTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            try
            {
                // If Start throws, the message is shown and the dialog stays open; the shutdown
                // below runs only after a successful Start.
                PreviousVersions.Start(_info, keepMemory);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Strings.UStartFail + ex.Message, Strings.UTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Small hints use 12.5 pt and the InkSoft brush; normal ones use 14 pt with the inherited
        /// colour.
        /// </summary>
        private static TextBlock Hint(string text, bool small)
        {
            var t = new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                FontSize = small ? 12.5 : 14
            };
            if (small) t.Foreground = B(Strings.InkSoft);
            return t;
        }

        /// <summary>
        /// Looks up an application resource by key; WPF's FindResource throws if the key is absent.
        /// </summary>
        private static Brush B(string key) => (Brush)Application.Current.FindResource(key);
    }
}
