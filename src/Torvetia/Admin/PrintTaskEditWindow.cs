using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Printing;
using Torvetia.Core.Services.Printing;
using Torvetia.Data;

namespace Torvetia.Admin
{
    /// <summary>Задание за печат: име, кога, какъв документ, на кой принтер, колко копия и кои редове
    /// (артикули и групи, с изключенията). null — ново задание; Result е заданието за запис.</summary>
    internal sealed class PrintTaskEditWindow : PromptWindow
    {
        private readonly TextBox _name = new TextBox { Padding = new Thickness(4) };
        private readonly ComboBox _event = new ComboBox();
        private readonly ComboBox _document = new ComboBox();
        private readonly ComboBox _printer = new ComboBox { DisplayMemberPath = "Name" };
        private readonly TextBox _copies = new TextBox { Padding = new Thickness(4), Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly CheckBox _active = new CheckBox { Content = "Активно", Margin = new Thickness(0, 8, 0, 0) };
        private readonly TaskRowsEditor _rows;

        public PrintTaskDef Result { get; private set; }

        public PrintTaskEditWindow(PrintTaskDef task, List<PrinterDef> printers, ReportRepository lookups) : base(task == null ? "Ново задание за печат" : "Задание: " + task.Name, 560)
        {
            // When editing, Result is the caller's own task object. OK overwrites its fields in
            // place, and cancel leaves it as it was.
            Result = task ?? new PrintTaskDef { Name = "Ново задание" };
            _rows = new TaskRowsEditor(new AdminRepository(lookups.Db), Result.Rows);
            Line("Име");
            Body.Children.Add(_name);
            Line("Кога");
            _event.Items.Add("При приключване на продажбата");
            _event.Items.Add("При изпращане към кухнята");
            Body.Children.Add(_event);
            Line("Документ");
            // The Document field is saved as the combo index, so these kinds must be listed in
            // their numeric order, 0 to 2.
            foreach (int kind in new[] { (int)PrintDocumentKind.Receipt, (int)PrintDocumentKind.KitchenDish, (int)PrintDocumentKind.Label })
                _document.Items.Add(PrintTaskDef.DocName(kind));
            Body.Children.Add(_document);
            Line("Принтер");
            _printer.ItemsSource = printers;
            Body.Children.Add(_printer);
            Line("Копия");
            Body.Children.Add(_copies);
            Body.Children.Add(_active);
            Line("Редове (без условие — всички)");
            Body.Children.Add(_rows);

            _name.Text = Result.Name;
            // Any event other than KitchenSend shows as sale closed, and saving then stores
            // SaleClosed.
            _event.SelectedIndex = Result.Event == (int)PrintEvent.KitchenSend ? 1 : 0;
            // A stored document outside 0 to 2 shows as the first kind and is saved as that kind.
            _document.SelectedIndex = Result.Document >= 0 && Result.Document <= 2 ? Result.Document : 0;
            // If the task's printer is gone, the first printer is preselected. With an empty list
            // nothing is selected, and OK is refused.
            _printer.SelectedItem = printers.FirstOrDefault(p => p.Id == Result.PrinterId) ?? printers.FirstOrDefault();
            _copies.Text = Result.Copies.ToString();
            _active.IsChecked = Result.IsActive;
            Buttons(() =>
            {
                // Copies must be a whole number of 1 or more. Text that is not an integer, zero or
                // a negative number keeps the dialog open.
                if (_name.Text.Trim().Length == 0 || _printer.SelectedItem is not PrinterDef printer || !int.TryParse(_copies.Text, out var copies) || copies < 1)
                {
                    Error.Text = "Попълнете име, принтер и брой копия (1 или повече).";
                    return false;
                }
                Result.Name = _name.Text.Trim();
                Result.Event = _event.SelectedIndex == 1 ? (int)PrintEvent.KitchenSend : (int)PrintEvent.SaleClosed;
                Result.Document = _document.SelectedIndex;
                Result.PrinterId = printer.Id;
                Result.Copies = copies;
                Result.IsActive = _active.IsChecked == true;
                // The rows are the editor's copies, so row changes reach the task only through
                // this assignment.
                Result.Rows = _rows.Rows;
                return true;
            });
            Loaded += (_, _) => _name.Focus();
        }
    }

    /// <summary>Редовете на условие (PrintTaskRow): артикули и групи с подгрупите им, някои — изключени.
    /// Същото условие ползва и справката.</summary>
    internal sealed class TaskRowsEditor : DockPanel
    {
        private readonly AdminRepository _repo;
        private readonly ListBox _list = new ListBox { Height = 120 };

        public TaskRowsEditor(AdminRepository repo, IEnumerable<PrintTaskRow> rows)
        {
            _repo = repo;
            var bar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            bar.Children.Add(ControlFactory.CreateButton("+ Артикул", (_, _) =>
            {
                var pick = new ItemPickerWindow(_repo, "Артикул за условието") { Owner = Window.GetWindow(this) };
                // An ItemId of 0 is treated as no item picked.
                if (pick.ShowDialog() == true && pick.ItemId != 0) Add(new PrintTaskRow { IsItem = true, Id = pick.ItemId });
            }, false));
            bar.Children.Add(ControlFactory.CreateButton("+ Група", (_, _) =>
            {
                var g = GroupsPanel.PickGroup(Window.GetWindow(this), _repo, 1, "Група за условието (с подгрупите ѝ)");
                if (g != null) Add(new PrintTaskRow { IsItem = false, Id = g.Id });
            }, false));
            bar.Children.Add(ControlFactory.CreateButton("Без / със", (_, _) =>
            {
                if (_list.SelectedItem is not ListBoxItem item) return;
                var row = (PrintTaskRow)item.Tag;
                // The toggle changes the row object itself. Content holds a text snapshot, so it
                // is rebuilt here to show the change.
                row.Exclude = !row.Exclude;
                item.Content = Text(row);
            }, false));
            bar.Children.Add(ControlFactory.CreateButton("Махни", (_, _) => _list.Items.Remove(_list.SelectedItem), false));
            SetDock(bar, Dock.Bottom);
            Children.Add(bar);
            Children.Add(_list);
            // Rows are copied so that toggling or removing on a cancelled dialog never touches the
            // task's own list.
            foreach (var r in rows ?? Enumerable.Empty<PrintTaskRow>())
                Add(new PrintTaskRow { IsItem = r.IsItem, Id = r.Id, Exclude = r.Exclude });
        }

        /// <summary>
        /// The order of the returned rows follows the list box, which keeps the order rows were
        /// added in.
        /// </summary>
        public List<PrintTaskRow> Rows => _list.Items.Cast<ListBoxItem>().Select(i => (PrintTaskRow)i.Tag).ToList();

        private void Add(PrintTaskRow row) => _list.Items.Add(new ListBoxItem { Content = Text(row), Tag = row });

        private string Text(PrintTaskRow row)
        {
            string what;
            if (row.IsItem)
            {
                var item = _repo.GetItem(row.Id);
                what = item != null ? "Артикул " + item.Code + " " + item.Name : "Артикул #" + row.Id;
            }
            else
            {
                // Only groups from Groups(1) are searched. An id not found there shows as "#" plus
                // the id.
                var group = _repo.Groups(1).FirstOrDefault(g => g.Id == row.Id);
                what = "Група " + (group != null ? group.Name : "#" + row.Id) + " с подгрупите";
            }
            return (row.Exclude ? "без: " : "") + what;
        }
    }
}
