/*
 * A maximized table picker that shows tables hall by hall and returns the clicked table through
 * Selected with DialogResult true. Reload fetches every TableState from the repository and
 * rebuilds the hall tabs and the cards for the selected hall. It runs on load, on each tick of a
 * 20-second timer, on a hall tab click and after a move or merge from a busy card's context menu.
 * Busy cards show sum, waiter, elapsed time and unsent count. Their menu moves the order to a free
 * table or merges it with another busy table's order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Resources;
using Torvetia.Core.Services.Licensing;
using Torvetia.Data;

namespace Torvetia
{
    // Схема столов по залам: занятые выделены цветом и показывают сумму, официанта, время
    // и неотправленные позиции; клик выбирает стол, контекстное меню занятого стола
    // переносит заказ на свободный стол или объединяет его с заказом другого стола.
    public sealed class TablesWindow : Window
    {
        private readonly Torvetia.Data.RestaurantRepository repository;
        private readonly WrapPanel hallTabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        private readonly WrapPanel tablesPanel = new WrapPanel();
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 8, 0, 0), Foreground = Brushes.DimGray };
        /// <summary>
        /// Keeps the view in step with outside changes; started on Loaded and stopped on Closed.
        /// </summary>
        private readonly DispatcherTimer refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Null until the first Reload picks a hall; kept across reloads while that hall still has
        /// tables.
        /// </summary>
        private int? selectedHallId;
        /// <summary>
        /// Snapshot from the last Reload; context menus read it when they are built, so their
        /// target lists reflect that moment.
        /// </summary>
        private IReadOnlyList<Torvetia.Data.TableState> tables = new List<Torvetia.Data.TableState>();
        public Torvetia.Data.TableState Selected { get; private set; }

        public TablesWindow(Torvetia.Data.RestaurantRepository repo)
        {
            repository = repo;
            Title = StringTable.Hw();
            WindowState = WindowState.Maximized;
            FontFamily = new FontFamily(StringTable.CachedString174());
            FontSize = 16;
            // FindResource throws when the key is missing; the catch keeps the default background.
            try { Background = (Brush)Application.Current.FindResource(StringTable.StringAt527()); } catch (Exception) { }

            var root = new DockPanel { Margin = new Thickness(16) };
            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var closeButton = new Button
            {
                Content = StringTable.HX(), Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0), MinHeight = 48
            };
            closeButton.Click += new RoutedEventHandler(OnCloseClick);
            DockPanel.SetDock(closeButton, Dock.Right);
            bar.Children.Add(closeButton);
            bar.Children.Add(new TextBlock { Text = StringTable.Hx(), FontSize = 26, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            DockPanel.SetDock(hallTabs, Dock.Top);
            root.Children.Add(hallTabs);
            DockPanel.SetDock(statusText, Dock.Bottom);
            root.Children.Add(statusText);
            root.Children.Add(new ScrollViewer { Content = tablesPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            refreshTimer.Tick += new EventHandler(OnTimerTick);
            // The first Reload runs before the timer starts, so the window fills without waiting
            // 20 seconds.
            Loaded += (d, e) => { Reload(); refreshTimer.Start(); };
            Closed += (d, e) => refreshTimer.Stop();
            KeyDown += new KeyEventHandler(OnKeyDown);
        }

        private void Reload()
        {
            tables = repository.States();

            // Вкладки залов: по одной на каждый зал, в котором есть столы.
            var halls = tables.GroupBy(t => t.HallId).Select(g => new HallEntry<int, string>(g.Key, g.First().HallName)).ToList();
            // With no tables at all, the cards are cleared and a message shown, and the method
            // returns before it touches the tabs.
            if (halls.Count == 0)
            {
                tablesPanel.Children.Clear();
                statusText.Text = StringTable.HY();
                return;
            }
            // Falls back to the first hall when nothing is selected yet or the selected hall is
            // absent from the new data.
            if (!selectedHallId.HasValue || halls.All(h => h.Id != selectedHallId.Value)) selectedHallId = halls[0].Id;

            hallTabs.Children.Clear();
            foreach (var hall in halls)
            {
                var busy = tables.Count(t => t.HallId == hall.Id && t.Busy);
                var button = new ToggleButton
                {
                    Content = hall.Name + (busy > 0 ? StringTable.CachedString22() + busy + StringTable.CachedString23() : StringTable.CachedString19()),
                    IsChecked = hall.Id == selectedHallId, MinHeight = 44,
                    Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 0, 8, 0), FontSize = 16
                };
                // Copied into a local so that each tab's handler captures its own hall id.
                var hallId = hall.Id;
                // A tab click queries the repository again and redraws the tabs, so only the
                // clicked tab is checked.
                button.Click += (sender, args) => { selectedHallId = hallId; Reload(); };
                hallTabs.Children.Add(button);
            }

            tablesPanel.Children.Clear();
            foreach (var table in tables.Where(t => t.HallId == selectedHallId)) tablesPanel.Children.Add(CreateTableCard(table));

            var busyCount = tables.Count(t => t.Busy);
            // Busy and total counts here cover every hall, not only the selected one.
            statusText.Text = busyCount + StringTable.Hy() + tables.Count + StringTable.HZ();
        }

        private FrameworkElement CreateTableCard(Torvetia.Data.TableState table)
        {
            var busyBg = FindBrush(StringTable.StringAt441(), Brushes.SteelBlue);
            var button = new Button
            {
                Width = 170, Height = 120, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch
            };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = table.Name, FontSize = 22, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center });

            if (table.Busy)
            {
                button.Background = busyBg;
                button.Foreground = Brushes.White;
                // SumCents is divided as a decimal, so 12345 becomes 123.45 before it is formatted
                // with the invariant culture.
                panel.Children.Add(new TextBlock { Text = (table.SumCents / 100m).ToString(StringTable.CachedString150(), CultureInfo.InvariantCulture) + StringTable.CachedString132(), FontSize = 18, TextAlignment = TextAlignment.Center });
                panel.Children.Add(new TextBlock { Text = table.Waiter + StringTable.StringAt649() + FormatElapsed(table.OpenedUtc), FontSize = 13, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                if (table.Unsent > 0) panel.Children.Add(new TextBlock { Text = table.Unsent + StringTable.Hz(), FontSize = 13, TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold });
                // Only busy tables get a context menu; a free table can only be selected.
                button.ContextMenu = CreateContextMenu(table);
            }
            else
            {
                panel.Children.Add(new TextBlock { Text = StringTable.hA() + table.Seats + StringTable.ha(), FontSize = 13, Foreground = Brushes.DimGray, TextAlignment = TextAlignment.Center });
            }

            button.Content = panel;
            // A free or a busy table can be picked; setting DialogResult closes the dialog, and
            // the caller then reads Selected.
            button.Click += (sender, args) => { Selected = table; DialogResult = true; };
            return button;
        }

        private ContextMenu CreateContextMenu(Torvetia.Data.TableState table)
        {
            var menu = new ContextMenu();

            var move = new MenuItem { Header = StringTable.hB() };
            // Move targets are the free tables of all halls; the item is disabled when none is
            // free.
            foreach (var free in tables.Where(t => !t.Busy))
            {
                var targetTableId = free.TableId;
                var item = new MenuItem { Header = free.HallName + StringTable.StringAt649() + free.Name };
                item.Click += (sender, args) =>
                {
                    // Relies on a busy table carrying an OrderId. A null result from MoveOrder
                    // leads to a fixed confirmation with the table name, and any other string is
                    // shown as it is.
                    var msg = repository.MoveOrder(table.OrderId.Value, targetTableId);
                    statusText.Text = msg ?? table.Name + StringTable.agG();
                    Reload();
                };
                move.Items.Add(item);
            }
            if (move.Items.Count == 0) move.IsEnabled = false;

            var merge = new MenuItem { Header = StringTable.hb() };
            // Merge targets are all other busy tables in any hall.
            foreach (var target in tables.Where(t => t.Busy && t.TableId != table.TableId))
            {
                var targetOrderId = target.OrderId.Value;
                var item = new MenuItem { Header = target.HallName + StringTable.StringAt649() + target.Name };
                item.Click += (sender, args) =>
                {
                    // Nothing is merged unless the user answers Yes.
                    if (MessageBox.Show(this, StringTable.agg() + table.Name + StringTable.agH() + target.Name + StringTable.agh(),
                            StringTable.agI(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    // The return value is not checked; the confirmation text is set in any case.
                    repository.MergeOrders(table.OrderId.Value, targetOrderId);
                    statusText.Text = table.Name + StringTable.agi() + target.Name + StringTable.CachedString224();
                    Reload();
                };
                merge.Items.Add(item);
            }
            if (merge.Items.Count == 0) merge.IsEnabled = false;

            menu.Items.Add(move);
            menu.Items.Add(merge);
            return menu;
        }

        private static string FormatElapsed(string openedUtc)
        {
            var opened = LicenseState.ParseTime(openedUtc);
            // A time that cannot be parsed gives a fixed text instead of an elapsed value.
            if (!opened.HasValue) return StringTable.CachedString19();
            // A negative difference, such as an opening time in the future, clamps to zero; the
            // cast drops partial minutes.
            var minutes = (int)Math.Max(0d, (DateTime.UtcNow - opened.Value).TotalMinutes);
            // Example: 135 minutes gives 2 and 15 joined by the hour and minute texts, and 45
            // minutes gives 45 with only the minute text.
            return minutes >= 60 ? minutes / 60 + StringTable.hC() + minutes % 60 + StringTable.hc() : minutes + StringTable.hc();
        }

        private static Brush FindBrush(string key, Brush fallback)
        {
            // Returns the fallback brush when FindResource throws on a missing key.
            try { return (Brush)Application.Current.FindResource(key); } catch (Exception) { return fallback; }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Selected = null;
            DialogResult = false;
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            Reload();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the dialog as cancelled, like the close button.
            if (e.Key == Key.Escape) DialogResult = false;
        }
    }
}
