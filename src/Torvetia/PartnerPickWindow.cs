/*
 * Builds, entirely in code, a modal picker for choosing a counterparty. The search box drives a
 * live query against the admin repository, and the first 200 matches fill the list. Enter,
 * double-click or the OK button close the dialog with the chosen partner. After ShowDialog returns
 * true, the caller reads Selected and Cleared: Cleared marks an explicit removal of the current
 * partner, while creating a partner opens the edit window and returns the new record. Touch mode
 * only enlarges fonts, buttons and list padding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Resources;
using Torvetia.Admin;
using Torvetia.Core.Models;
using Torvetia.Data;

namespace Torvetia
{
    public sealed class PartnerPickWindow : Window
    {
        private readonly AdminRepository _admin;
        private readonly User _user;
        private readonly TextBox _search = new() { FontSize = 18, Margin = new Thickness(0, 0, 0, 8), MinHeight = 40 };
        private readonly ListBox _list = new() { FontSize = 15 };
        private readonly TextBlock _status = new() { Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 6, 0, 0) };

        public Partner? Selected { get; private set; }
        /// <summary>
        /// True only after OnClear. It lets the caller tell an explicit removal apart from other
        /// outcomes, since Selected is null after a clear as well as after a cancel.
        /// </summary>
        public bool Cleared { get; private set; }

        public PartnerPickWindow(AdminRepository admin, User user, Partner? current, bool touch)
        {
            _admin = admin; _user = user;
            Title = StringTable.StringAt545();
            Width = 640; Height = 560; MinWidth = 480; MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new System.Windows.Media.FontFamily(StringTable.CachedString174());
            FontSize = 14;
            if (touch) { _list.FontSize = 18; _search.FontSize = 20; }

            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // current
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // status
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // buttons

            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = current != null ? StringTable.StringAt547() + current.Name : StringTable.StringAt546(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            // Every keystroke runs Filter, so each edit of the search text queries the repository
            // again.
            _search.TextChanged += (_, _) => Filter();
            // PreviewKeyDown lets OnKey see arrow and Enter keys before the TextBox handles them,
            // so the user can move the list selection without leaving the search box.
            _search.PreviewKeyDown += OnKey;
            head.Children.Add(_search);
            Grid.SetRow(head, 0); root.Children.Add(head);

            _list.MouseDoubleClick += (_, _) => Pick();
            _list.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { Pick(); e.Handled = true; } };
            // Touch/tablet: larger list items.
            if (touch) _list.ItemContainerStyle = new Style(typeof(ListBoxItem)) { Setters = { new Setter(Control.PaddingProperty, new Thickness(8, 10, 8, 10)) } };
            Grid.SetRow(_list, 1); root.Children.Add(_list);

            Grid.SetRow(_status, 2); root.Children.Add(_status);

            var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
            // IsCancel makes Escape close the dialog with DialogResult false.
            var cancel = MkBtn(StringTable.CachedString130(), (_, _) => DialogResult = false, touch); cancel.IsCancel = true;
            var ok = MkBtn(StringTable.StringAt548(), (_, _) => Pick(), touch); ok.Background = (System.Windows.Media.Brush)Application.Current.FindResource(StringTable.StringAt418()); ok.Foreground = System.Windows.Media.Brushes.White; ok.BorderThickness = new Thickness(0);
            // Both buttons are docked right, so Cancel ends up rightmost with OK to its left. The
            // create and clear buttons take the default left dock, and with LastChildFill off the
            // last one does not stretch.
            DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(ok, Dock.Right);
            bar.Children.Add(cancel); bar.Children.Add(ok);
            bar.Children.Add(MkBtn(StringTable.StringAt549(), (_, _) => OnCreate(), touch));
            // The clear button exists only when a partner is already set, so Cleared can become
            // true only in that case.
            if (current != null) bar.Children.Add(MkBtn(StringTable.StringAt550(), (_, _) => OnClear(), touch));
            Grid.SetRow(bar, 3); root.Children.Add(bar);
            Content = root;
            // Once the window has loaded, the initial empty-text query runs and focus moves to the
            // search box so typing can start at once.
            Loaded += (_, _) => { Filter(); _search.Focus(); };
        }

        private static Button MkBtn(string text, RoutedEventHandler click, bool touch)
        {
            var b = new Button { Content = text, MinWidth = 120, MinHeight = touch ? 48 : 36, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
            b.Click += click;
            return b;
        }

        private void Filter()
        {
            var q = _search.Text.Trim();
            IReadOnlyList<Partner> rows;
            try
            {
                rows = _admin.Partners(q);
            }
            catch (Exception ex)
            {
                // On failure, only the error text changes; the list keeps whatever the previous
                // successful query put there.
                _status.Text = StringTable.StringAt551() + ex.Message;
                return;
            }
            // Only the first 200 rows are listed, while the status still reports the full count.
            // For example, 350 matches give 200 items, a count of 350 and the over-200 suffix.
            _list.ItemsSource = rows.Take(200).Select(p => new PartnerListItem { Partner = p }).ToList();
            // Preselecting the first row lets Enter pick the top match directly.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            _status.Text = rows.Count == 0
                ? (q.Length == 0 ? StringTable.StringAt556() : StringTable.StringAt555())
                : rows.Count + (rows.Count == 1 ? StringTable.StringAt553() : StringTable.StringAt552()) + (rows.Count > 200 ? StringTable.StringAt554() : StringTable.CachedString19());
        }

        private void Pick()
        {
            // With nothing selected, a status message is shown and the dialog stays open.
            if (_list.SelectedItem is not PartnerListItem it) { _status.Text = StringTable.StringAt557(); return; }
            Selected = it.Partner;
            DialogResult = true;
        }

        /// <summary>Создать с нуля: просто создать контрагента с именем из поиска и подставить его.</summary>
        private void OnCreate()
        {
            var p = new Partner { Name = _search.Text.Trim() };
            var w = new PartnerEditWindow(_admin, _user, p) { Owner = this };
            // The new partner is accepted only when the edit dialog returned true and p.Id has
            // become positive. Otherwise the list is queried again with the current search text.
            if (w.ShowDialog() == true && p.Id > 0) { Selected = p; DialogResult = true; } else Filter();
        }

        private void OnClear()
        {
            Cleared = true;
            Selected = null;
            DialogResult = true;
        }

        private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Down and Up are clamped to the list bounds. From SelectedIndex -1 (nothing
            // selected), Down moves to 0, and Up also lands on 0 because Math.Max(-2, 0) is 0.
            if (e.Key == System.Windows.Input.Key.Down && _list.Items.Count > 0) { _list.SelectedIndex = Math.Min(_list.SelectedIndex + 1, _list.Items.Count - 1); _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Up && _list.Items.Count > 0) { _list.SelectedIndex = Math.Max(_list.SelectedIndex - 1, 0); _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Return) { Pick(); e.Handled = true; }
        }

        private sealed class PartnerListItem
        {
            public Partner Partner;

            /// <summary>
            /// The ListBox has no item template, so it shows this text for each row: an optional
            /// code prefix and the name, then EIK, city and phone after a separator. Each of the
            /// last three is skipped when empty.
            /// </summary>
            public override string ToString()
            {
                var extra = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(Partner.Eik)) extra.Add(StringTable.EikPrefix() + Partner.Eik);
                if (!string.IsNullOrEmpty(Partner.City)) extra.Add(Partner.City);
                if (!string.IsNullOrEmpty(Partner.Phone)) extra.Add(Partner.Phone);
                return (string.IsNullOrEmpty(Partner.Code) ? StringTable.CachedString19() : Partner.Code + StringTable.CachedString323()) + Partner.Name
                     + (extra.Count > 0 ? StringTable.DetailsSeparator() + string.Join(StringTable.CachedString251(), extra) : StringTable.CachedString19());
            }
        }
    }
}
