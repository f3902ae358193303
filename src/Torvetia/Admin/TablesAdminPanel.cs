/*
 * Edits halls and the dining tables in them in two side-by-side grids, and writes every row back
 * to the repository on Save. Reload pulls both lists from the repository and points the hall grid,
 * the table grid and the table grid's hall drop-down at them, so the drop-down offers the same
 * hall objects the left grid edits. Rows added here exist only in memory, with an Id of 0, until
 * Save stores halls before tables and copies each returned id onto its row. Tables can be added
 * singly or in a batch whose numbering continues from the chosen hall's highest numeric table
 * name.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Resources;
using Torvetia.Data;

namespace Torvetia.Admin;

/// <summary>
/// Администрирование зала — залы и столы.
/// Удаления нет: залы и столы только выключаются.
/// Столы можно создавать пачкой, переименование дошлифовывают по одному.
/// </summary>
public sealed class TablesAdminPanel : DockPanel
{
    private readonly RestaurantRepository repo;
    /// <summary>
    /// Both collections are created by Reload, which the constructor calls, and replaced on every
    /// reload; the button handlers read these fields at click time, so they always see the current
    /// lists.
    /// </summary>
    private ObservableCollection<Hall> halls = null!;
    private ObservableCollection<DiningTable> tables = null!;
    private readonly DataGrid hallGrid = CreateGrid();
    private readonly DataGrid tableGrid = CreateGrid();
    private readonly TextBlock status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Kept as a field because Reload has to re-point its item list at each new halls collection.
    /// </summary>
    private readonly DataGridComboBoxColumn hallColumn = new()
        {
            Header = StringTable.HallHeader(), SelectedValuePath = StringTable.HallIdPath(), DisplayMemberPath = StringTable.StringAt576(),
            Width = new DataGridLength(160),
        };

    public TablesAdminPanel(RestaurantRepository repo)
    {
        this.repo = repo;
        Margin = new Thickness(8);
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            Foreground = Brushes.DimGray,
            Text = StringTable.TablesHint() };
        DockPanel.SetDock(hint, Dock.Top); Children.Add(hint);
        // The status line at the bottom carries all feedback: validation failures, batch counts,
        // the save result and errors.
        DockPanel.SetDock(status, Dock.Bottom); Children.Add(status);

        hallGrid.Columns.Add(new DataGridTextColumn { Header = StringTable.HallHeader(), Binding = new System.Windows.Data.Binding(StringTable.StringAt576()), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        hallGrid.Columns.Add(new DataGridTextColumn { Header = StringTable.SecondColumnHeader(), Binding = new System.Windows.Data.Binding(StringTable.SecondColumnPath()), Width = new DataGridLength(80) });
        hallGrid.Columns.Add(new DataGridCheckBoxColumn { Header = StringTable.CheckColumnHeader(), Binding = new System.Windows.Data.Binding(StringTable.CheckColumnPath()), Width = new DataGridLength(70) });

        hallColumn.SelectedValueBinding = new System.Windows.Data.Binding(StringTable.TableHallPath());
        tableGrid.Columns.Add(hallColumn);
        tableGrid.Columns.Add(new DataGridTextColumn { Header = StringTable.TableNameHeader(), Binding = new System.Windows.Data.Binding(StringTable.StringAt576()), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        tableGrid.Columns.Add(new DataGridTextColumn { Header = StringTable.TableThirdColumnHeader(), Binding = new System.Windows.Data.Binding(StringTable.TableThirdColumnPath()), Width = new DataGridLength(70) });
        tableGrid.Columns.Add(new DataGridTextColumn { Header = StringTable.SecondColumnHeader(), Binding = new System.Windows.Data.Binding(StringTable.SecondColumnPath()), Width = new DataGridLength(80) });
        tableGrid.Columns.Add(new DataGridCheckBoxColumn { Header = StringTable.CheckColumnHeader(), Binding = new System.Windows.Data.Binding(StringTable.CheckColumnPath()), Width = new DataGridLength(70) });

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        var hallPanel = CreatePanel(StringTable.HallsPanelTitle(), hallGrid,
            CreateButton(StringTable.AddHallButton(), (_, _) => halls.Add(new Hall { Name = StringTable.NewHallName(), SortOrder = halls.Count + 1 })));
        var tablePanel = CreatePanel(StringTable.TablesPanelTitle(), tableGrid,
            CreateButton(StringTable.AddTableButton(), (_, _) => AddTables(1)),
            CreateButton(StringTable.AddTablesButton(), (_, _) => AskTableCount()),
            CreateButton(StringTable.StringAt480(), (_, _) => Save()));
        Grid.SetColumn(tablePanel, 1); tablePanel.Margin = new Thickness(12, 0, 0, 0);
        body.Children.Add(hallPanel); body.Children.Add(tablePanel);
        Children.Add(body);
        Reload();
    }

    /// <summary>
    /// Shared by both grids: rows are never added or deleted through the grid itself, only through
    /// the panel's buttons.
    /// </summary>
    private static DataGrid CreateGrid() => new()
    {
        AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column, MinHeight = 200,
    };

    private static Button CreateButton(string label, RoutedEventHandler h)
    {
        var b = new Button { Content = label, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 6, 6, 0), MinHeight = 30 };
        b.Click += h; return b;
    }

    private static DockPanel CreatePanel(string title, DataGrid grid, params Button[] buttons)
    {
        var p = new DockPanel();
        var t = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(t, Dock.Top); p.Children.Add(t);
        var buttonBar = new WrapPanel();
        foreach (var b in buttons) buttonBar.Children.Add(b);
        DockPanel.SetDock(buttonBar, Dock.Bottom); p.Children.Add(buttonBar);
        p.Children.Add(grid);
        return p;
    }

    private void Reload()
    {
        // Re-reads both lists, dropping any unsaved in-memory edits, and rebinds all three
        // controls to the new collections.
        halls = new ObservableCollection<Hall>(repo.Halls(false));
        tables = new ObservableCollection<DiningTable>(repo.Tables(false));
        hallGrid.ItemsSource = halls;
        tableGrid.ItemsSource = tables;
        hallColumn.ItemsSource = halls;
    }

    /// <summary>Выбранный в сетке залов зал; если ничего не выбрано — первый активный.</summary>
    private int? SelectedHallId()
    {
        // A grid selection wins even if that hall is inactive; the first active hall is only the
        // fallback.
        var chosen = hallGrid.SelectedItem as Hall ?? halls.FirstOrDefault(h => h.IsActive);
        if (chosen is null) { status.Text = StringTable.NoHallStatus(); return null; }
        // Id 0 marks a hall added here but not yet stored; tables are refused until Save gives it
        // an id.
        if (chosen.Id == 0) { status.Text = StringTable.UnsavedHallStatus(); return null; }
        return chosen.Id;
    }

    private void AddTables(int count)
    {
        var hallId = SelectedHallId();
        if (hallId is null) return;
        // Продолжаем существующую последовательность номеров зала, а не с нуля.
        int next = tables.Where(t => t.HallId == hallId.Value)
            .Select(t => int.TryParse(t.Name, out var n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;
        // Names that are not numbers count as 0. In a hall with tables "1", "2" and "VIP", the
        // next number is 3, so adding three tables creates 3, 4 and 5, each with 4 seats and a
        // matching sort order. An empty hall starts at 1.
        for (int i = 0; i < count; i++)
            tables.Add(new DiningTable { HallId = hallId.Value, Name = (next + i).ToString(), Seats = 4, SortOrder = next + i });
        // Reports how many tables were added, with the singular or plural wording.
        status.Text = count.ToString() + (count == 1 ? StringTable.TablesAddedSingular() : StringTable.TablesAddedPlural()) + StringTable.TablesAddedSuffix();
    }

    private void AskTableCount()
    {
        var win = new Window
        {
            Title = StringTable.TableCountTitle(), Width = 360, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this), FontSize = 14,
        };
        var p = new StackPanel { Margin = new Thickness(14) };
        p.Children.Add(new TextBlock { Text = StringTable.TableCountPrompt() });
        var box = new TextBox { Text = StringTable.TableCountDefault(), Margin = new Thickness(0, 6, 0, 10) };
        p.Children.Add(box);
        var ok = new Button { Content = StringTable.TableCountConfirm(), IsDefault = true, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => win.DialogResult = true;
        p.Children.Add(ok);
        win.Content = p;
        // Input is trimmed and must be a whole number from 1 to 100; anything else, or closing the
        // dialog without OK, adds nothing.
        if (win.ShowDialog() == true && int.TryParse(box.Text.Trim(), out var n) && n is > 0 and <= 100)
            AddTables(n);
    }

    private void Save()
    {
        try
        {
            // Commits any cell still being edited, so its value reaches the bound object before it
            // is validated and saved.
            hallGrid.CommitEdit(DataGridEditingUnit.Row, true);
            tableGrid.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (var h in halls)
            {
                // Validation stops at the first blank name. Rows earlier in the loop, and all
                // halls when a table fails, have already been written.
                if (string.IsNullOrWhiteSpace(h.Name)) { status.Text = StringTable.EmptyHallNameStatus(); return; }
                // Halls are stored before tables and each returned id is copied onto its row.
                h.Id = repo.SaveHall(h);
            }
            foreach (var t in tables)
            {
                if (string.IsNullOrWhiteSpace(t.Name)) { status.Text = StringTable.EmptyTableNameStatus(); return; }
                // Не даём выключить стол, пока по нему есть открытый заказ.
                if (!t.IsActive && t.Id != 0 && repo.HasOpenOrder(t.Id))
                { status.Text = StringTable.OpenOrderPrefix() + t.Name + StringTable.OpenOrderSuffix(); t.IsActive = true; return; }
                // Reached only after both checks pass; the returned id is copied back onto the row
                // as for halls.
                t.Id = repo.SaveTable(t);
            }
            // The lists are re-read only after every row is stored, so the grids then show what
            // the repository holds.
            Reload();
            status.Text = StringTable.SavedStatus();
        }
        catch (Exception ex) { status.Text = StringTable.ErrorPrefix() + ex.Message; }
    }
}
