/*
 * Builds an admin window with three tabs: printers, print tasks that tie a document to a printer,
 * and the print job log. Each tab is a read-only grid over a button bar. Buttons and double-clicks
 * open modal dialogs or call PrintService, and each save, delete or reprint goes straight through
 * printService.Repo. Afterwards Reload queries printers, tasks and jobs again and rebinds all
 * three grids, so rows are never edited in place. The constructor builds the tabs, which add the
 * grid columns, before its first Reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Torvetia.Core.Services.Printing;
using Torvetia.Core.Services.Reports;
using Torvetia.Data;
using Torvetia.Services.Printing;

namespace Torvetia.Admin
{
    /// <summary>
    /// Печатающие устройства, матрица печати «печатный документ × принтер»
    /// и журнал заданий печати. Правки сразу сохраняются в БД.
    /// </summary>
    public sealed class PrintingWindow : Window
    {
        private readonly PrintService printService;
        private readonly ReportRepository reportRepository;
        /// <summary>
        /// The grids are created once, as fields, so the tab builders can add columns and Reload
        /// can later swap ItemsSource on the same instances.
        /// </summary>
        private readonly DataGrid printersGrid = MakeGrid();
        private readonly DataGrid tasksGrid = MakeGrid();
        private readonly DataGrid jobsGrid = MakeGrid();
        /// <summary>
        /// Shared status line for success and error messages from every tab; its margin is replaced
        /// in the constructor.
        /// </summary>
        private readonly TextBlock statusText = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };

        /// <summary>
        /// lookups is only handed on to PrintTaskEditWindow when a task is added or edited.
        /// </summary>
        public PrintingWindow(PrintService svc, ReportRepository lookups)
        {
            printService = svc;
            reportRepository = lookups;
            Title = StringTable.Ys();
            Width = 980;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(StringTable.CachedString174());
            FontSize = 14;
            // FindResource throws when the key is missing; the empty catch then leaves the default
            // background.
            try
            {
                Background = (Brush)Application.Current.FindResource(StringTable.StringAt527());
            }
            catch (Exception)
            {
            }

            var tabs = new TabControl { Margin = new Thickness(10) };
            tabs.Items.Add(new TabItem { Header = StringTable.YT(), Content = BuildPrintersTab() });
            tabs.Items.Add(new TabItem { Header = StringTable.Yt(), Content = BuildTasksTab() });
            tabs.Items.Add(new TabItem { Header = StringTable.YU(), Content = BuildJobsTab() });

            var dock = new DockPanel();
            var intro = new TextBlock
            {
                Margin = new Thickness(12, 10, 12, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Text = StringTable.Yu(),
            };
            // DockPanel fills the remaining space with its last child, so the intro and status
            // line must be docked and added before the tabs.
            DockPanel.SetDock(intro, Dock.Top);
            dock.Children.Add(intro);
            DockPanel.SetDock(statusText, Dock.Bottom);
            statusText.Margin = new Thickness(12, 0, 12, 10);
            dock.Children.Add(statusText);
            dock.Children.Add(tabs);
            Content = dock;

            // Runs after the tabs exist, so the grids already have their columns when rows arrive.
            Reload();
        }

        /// <summary>
        /// Columns are declared by hand and rows are read-only with single selection, so
        /// SelectedItem is always one row object or null.
        /// </summary>
        private static DataGrid MakeGrid()
        {
            return new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = Brushes.Gainsboro,
                Margin = new Thickness(0, 0, 0, 6),
            };
        }

        /// <summary>
        /// A positive width gives a fixed pixel column; zero or less gives a 1* star column. In the
        /// printers tab the widths 200, 0, 60, 160, 70 leave the second column to take whatever
        /// width remains.
        /// </summary>
        private static DataGridTextColumn Column(string title, string path, double width)
        {
            var header = new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(path) };
            header.Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star);
            return header;
        }

        /// <summary>
        /// A null handler is allowed so a caller can attach its own Click handler later.
        /// </summary>
        private static Button MakeButton(string text, RoutedEventHandler handler)
        {
            Button button;
            button = new Button();
            button.Content = text;
            button.Padding = new Thickness(12, 4, 12, 4);
            button.Margin = new Thickness(0, 0, 8, 0);
            button.MinHeight = 32;
            if (handler != null)
            {
                button.Click += handler;
            }
            return button;
        }

        /// <summary>
        /// The bar is docked to the bottom first and the grid added last, so the grid stretches
        /// over the rest of the panel.
        /// </summary>
        private UIElement WithButtons(DataGrid content, params Button[] buttons)
        {
            DataGrid grid;
            DockPanel dockPanel;
            WrapPanel bar;
            grid = content;
            dockPanel = new DockPanel();
            dockPanel.Margin = new Thickness(8);
            bar = new WrapPanel();
            bar.Margin = new Thickness(0, 6, 0, 0);
            foreach (Button button in buttons)
            {
                bar.Children.Add(button);
            }
            DockPanel.SetDock(bar, Dock.Bottom);
            dockPanel.Children.Add(bar);
            dockPanel.Children.Add(grid);
            return dockPanel;
        }

        private UIElement BuildPrintersTab()
        {
            // Binding paths refer to properties of PrinterRow, the item type Reload puts in this
            // grid.
            printersGrid.Columns.Add(Column(StringTable.tI(), StringTable.StringAt576(), 200));
            printersGrid.Columns.Add(Column(StringTable.Tt(), StringTable.YV(), 0));
            printersGrid.Columns.Add(Column(StringTable.Yv(), StringTable.YW(), 60));
            printersGrid.Columns.Add(Column(StringTable.Yw(), StringTable.YX(), 160));
            printersGrid.Columns.Add(Column(StringTable.Yx(), StringTable.YY(), 70));
            // When no row is selected, SelectedPrinter is null and the double-click opens the add
            // dialog.
            printersGrid.MouseDoubleClick += OnPrinterDoubleClick;

            return WithButtons(
                printersGrid,
                MakeButton(StringTable.Yy(), OnAddPrinter),
                MakeButton(StringTable.YZ(), OnEditPrinter),
                MakeButton(StringTable.Yz(), OnTestPrinter),
                MakeButton(StringTable.nR(), OnDeletePrinter));
        }

        /// <summary>
        /// Unwraps the display row to the stored PrinterDef, or null when nothing is selected.
        /// </summary>
        private PrinterDef SelectedPrinter
        {
            get
            {
                var item = printersGrid.SelectedItem as PrinterRow;
                return item == null ? null : item.Printer2;
            }
        }

        /// <summary>Добавить (<paramref name="printer"/> = <c>null</c>) или править принтер.</summary>
        private void EditPrinter(PrinterDef printer)
        {
            // When editing, the printer itself is left out of the candidate list; when adding
            // (null), every printer is offered.
            var backups = printService.Repo.Printers()
                .Where(p => printer == null || p.Id != printer.Id)
                .ToList();
            var w = new PrinterDialog(printer, backups) { Owner = this };
            // ShowDialog returns a nullable bool, so both false and null count as cancel and
            // nothing is saved.
            if (!w.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            // The result is saved and the grids reloaded before the status message, so the message
            // describes the refreshed list.
            printService.Repo.SavePrinter(w.Result);
            Reload();
            statusText.Text = StringTable.yA() + w.Result.Name + StringTable.ya();
        }

        private void TestPrinter()
        {
            var p = SelectedPrinter;
            if (p == null)
            {
                statusText.Text = StringTable.yB();
                return;
            }
            // Test runs synchronously on the UI thread; the wait cursor shows while it blocks. A
            // null result means success, and any other value is appended to the error text.
            this.Cursor = Cursors.Wait;
            var err = printService.Test(p);
            this.Cursor = null;
            statusText.Text = err == null ? StringTable.yC() + p.Name + StringTable.yc() : StringTable.yb() + err;
        }

        private void DeletePrinter()
        {
            var p = SelectedPrinter;
            if (p == null)
            {
                return;
            }
            // Only an explicit Yes deletes; closing the box or choosing No returns with no change.
            if (MessageBox.Show(this, StringTable.yD() + p.Name + StringTable.yd(), StringTable.uK(),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            printService.Repo.DeletePrinter(p.Id);
            // Tasks whose PrinterId no longer matches a printer show the fallback printer text
            // after this reload.
            Reload();
        }

        private UIElement BuildTasksTab()
        {
            // Binding paths refer to properties of TaskRow.
            tasksGrid.Columns.Add(Column(StringTable.tI(), StringTable.StringAt576(), 180));
            tasksGrid.Columns.Add(Column(StringTable.yE(), StringTable.ye(), 170));
            tasksGrid.Columns.Add(Column(StringTable.yF(), StringTable.SR(), 150));
            tasksGrid.Columns.Add(Column(StringTable.yf(), StringTable.yG(), 150));
            tasksGrid.Columns.Add(Column(StringTable.yg(), StringTable.yH(), 0));
            tasksGrid.Columns.Add(Column(StringTable.yh(), StringTable.yI(), 60));
            tasksGrid.Columns.Add(Column(StringTable.tG(), StringTable.YY(), 70));
            tasksGrid.MouseDoubleClick += OnTaskDoubleClick;

            return WithButtons(
                tasksGrid,
                MakeButton(StringTable.yi(), OnAddTask),
                MakeButton(StringTable.YZ(), OnEditTask),
                MakeButton(StringTable.nR(), OnDeleteTask));
        }

        private PrintTaskDef SelectedTask
        {
            get
            {
                var item = tasksGrid.SelectedItem as TaskRow;
                return item == null ? null : item.Task;
            }
        }

        /// <summary>Добавить (<paramref name="task"/> = <c>null</c>) или править связку.</summary>
        private void EditTask(PrintTaskDef task)
        {
            var printers = printService.Repo.Printers();
            // A task needs a printer to point at, so with no printers the dialog is not opened and
            // only a status message is shown.
            if (printers.Count == 0)
            {
                statusText.Text = StringTable.yJ();
                return;
            }
            var w = new PrintTaskEditWindow(task, printers.ToList(), reportRepository) { Owner = this };
            if (!w.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            printService.Repo.SaveTask(w.Result);
            Reload();
            statusText.Text = StringTable.yj() + w.Result.Name + StringTable.yK();
        }

        private void DeleteTask()
        {
            var t = SelectedTask;
            if (t == null)
            {
                return;
            }
            if (MessageBox.Show(this, StringTable.yk() + t.Name + StringTable.OJ(), StringTable.uK(),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // After deletion the grids are rebuilt; no status message is set on this path.
            printService.Repo.DeleteTask(t.Id);
            Reload();
        }

        private UIElement BuildJobsTab()
        {
            // Job rows are PrintJob objects bound directly, with no wrapper class.
            jobsGrid.Columns.Add(Column(StringTable.yF(), StringTable.yL(), 120));
            jobsGrid.Columns.Add(Column(StringTable.yl(), StringTable.yM(), 0));
            jobsGrid.Columns.Add(Column(StringTable.yf(), StringTable.ym(), 140));
            jobsGrid.Columns.Add(Column(StringTable.yN(), StringTable.yn(), 140));
            jobsGrid.Columns.Add(Column(StringTable.uW(), StringTable.uw(), 110));
            jobsGrid.Columns.Add(Column(StringTable.yO(), StringTable.yo(), 220));

            // Created without a handler because the local function that opens the menu needs this
            // variable to exist first.
            var reprintOnCarbon = MakeButton(StringTable.yP(), null);
            reprintOnCarbon.Click += showReprintMenu;

            return WithButtons(
                jobsGrid,
                MakeButton(StringTable.yp(), (sender, args) => Reprint(null)),
                reprintOnCarbon,
                MakeButton(StringTable.yQ(), (sender, args) => Reload()));

            // Local function capturing the button so the menu can be placed against it.
            void showReprintMenu(object sender, RoutedEventArgs e)
            {
                ShowMenu(reprintOnCarbon);
            }
        }

        /// <summary>
        /// Переотправка выбранного задания: на исходный принтер или на указанный.
        /// </summary>
        private void Reprint(int? printerId)
        {
            var j = jobsGrid.SelectedItem as PrintJob;
            if (j == null)
            {
                statusText.Text = StringTable.yq();
                return;
            }
            this.Cursor = Cursors.Wait;
            var err = printService.Reprint(j.Id, printerId);
            this.Cursor = null;
            Reload();
            statusText.Text = err == null ? StringTable.yR() : StringTable.VE() + err;
        }

        private void ShowMenu(FrameworkElement target)
        {
            // A new menu is built on every click, so it reflects the current printer list.
            var menu = new ContextMenu
            {
                PlacementTarget = target,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            };
            // Only active printers are listed; with none active, the menu opens empty.
            foreach (var p in printService.Repo.Printers().Where(printer => printer.IsActive))
            {
                // Each menu item's click handler captures its own printer id.
                var id = p.Id;
                var item = new MenuItem { Header = p.Name };
                item.Click += (sender, args) => Reprint(id);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Rebuilds every grid from the repository; because each ItemsSource is a new list, the
        /// current selection is lost.
        /// </summary>
        private void Reload()
        {
            var printers = printService.Repo.Printers();
            // Dictionary keyed by printer Id, used to turn backup and task printer ids into
            // display names.
            var names = printers.ToDictionary(p => p.Id);

            printersGrid.ItemsSource = printers.Select(p =>
            {
                var row = new PrinterRow { Printer2 = p };
                // For example, a printer whose BackupPrinterId is 7 shows printer 7's Name if that
                // id is in the dictionary; a null or unknown id shows the fallback string.
                row.BackupName = p.BackupPrinterId != null && names.ContainsKey(p.BackupPrinterId.Value)
                    ? names[p.BackupPrinterId.Value].Name : StringTable.StringAt382();
                return row;
            }).ToList();
            // A task's PrinterId missing from the dictionary shows a separate fallback string.
            tasksGrid.ItemsSource = printService.Repo.Tasks().Select(t => new TaskRow
            {
                Task = t,
                Printer = names.ContainsKey(t.PrinterId) ? names[t.PrinterId].Name : StringTable.CachedString38(),
            }).ToList();
            // The argument 200 is passed to Repo.Jobs as given, and the result is bound without
            // wrapping.
            jobsGrid.ItemsSource = printService.Repo.Jobs(200);
        }

        private void OnPrinterDoubleClick(object sender, MouseButtonEventArgs args)
        {
            EditPrinter(SelectedPrinter);
        }

        /// <summary>
        /// Passing null makes EditPrinter open the dialog for a new printer.
        /// </summary>
        private void OnAddPrinter(object sender, RoutedEventArgs args)
        {
            EditPrinter(null);
        }

        private void OnEditPrinter(object sender, RoutedEventArgs args)
        {
            EditPrinter(SelectedPrinter);
        }

        private void OnTestPrinter(object sender, RoutedEventArgs args)
        {
            TestPrinter();
        }

        private void OnDeletePrinter(object sender, RoutedEventArgs args)
        {
            DeletePrinter();
        }

        private void OnTaskDoubleClick(object sender, MouseButtonEventArgs args)
        {
            EditTask(SelectedTask);
        }

        private void OnAddTask(object sender, RoutedEventArgs args)
        {
            // Passing null makes EditTask open the dialog for a new task.
            EditTask(null);
        }

        private void OnEditTask(object sender, RoutedEventArgs args)
        {
            EditTask(SelectedTask);
        }

        private void OnDeleteTask(object sender, RoutedEventArgs args)
        {
            DeleteTask();
        }

        /// <summary>
        /// Display wrapper over a PrinterDef. BackupName is filled in by Reload because it depends
        /// on the other printers.
        /// </summary>
        private sealed class PrinterRow
        {
            public PrinterDef Printer2;
            private string backupName;

            public string Name { get { return this.Printer2.Name; } }

            public string Where { get { return this.Printer2.Where; } }

            public int Columns { get { return this.Printer2.Columns; } }

            public string BackupName
            {
                get { return backupName; }
                set { backupName = value; }
            }

            /// <summary>
            /// Maps the IsActive flag to one of two display strings.
            /// </summary>
            public string ActiveText { get { return this.Printer2.IsActive ? StringTable.CachedString262() : StringTable.CachedString261(); } }
        }

        /// <summary>
        /// Display wrapper over a PrintTaskDef. Printer holds the resolved printer name, set by
        /// Reload.
        /// </summary>
        private sealed class TaskRow
        {
            public PrintTaskDef Task;
            private string printer;

            public string Name { get { return this.Task.Name; } }

            /// <summary>
            /// The document name comes from the static PrintTaskDef.DocName, given the task's
            /// Document value.
            /// </summary>
            public string Doc { get { return PrintTaskDef.DocName(this.Task.Document); } }

            public string When
            {
                get
                {
                    // Event values 0 and 2 have their own labels; any other value, such as 1 or 5,
                    // falls to the default label.
                    switch (this.Task.Event)
                    {
                        case 0: return StringTable.Zm();
                        case 2: return StringTable.StringAt3865();
                        default: return StringTable.Zn();
                    }
                }
            }

            public string Printer
            {
                get { return printer; }
                set { printer = value; }
            }

            public string Condition
            {
                get
                {
                    // Describe turns the task's Rows into text; a null or empty result is replaced
                    // by a fallback string.
                    var result = ReportSqlBuilder.Describe(this.Task.Rows);
                    return string.IsNullOrEmpty(result) ? StringTable.StringAt3866() : result;
                }
            }

            public int Copies { get { return this.Task.Copies; } }

            public string ActiveText { get { return this.Task.IsActive ? StringTable.CachedString262() : StringTable.CachedString261(); } }
        }
    }
}
