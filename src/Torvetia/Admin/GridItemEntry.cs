using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using App.Printing;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Admin
{
    /// <summary>
    /// Въвеждане на артикул в таблица с редове EditLine: последният ред е празна заглушка, в първата ѝ редактируема
    /// колона се набира код, баркод или част от името. Enter търси: един намерен артикул — Picked; няколко — Locator
    /// (набраното е в Text); нито един — NotFound с набраното. Esc изчиства набраното; двоен клик на ред — EditItem.
    /// </summary>
    internal sealed class GridItemEntry
    {
        private readonly DataGrid grid;
        private readonly ObservableCollection<EditLine> lines;
        private readonly IItemRepository items;
        private EditLine placeholder;

        /// <summary>Дали още се добавят редове; без това заглушката не се показва.</summary>
        public Func<bool> CanAdd { get; set; } = () => true;

        public event Action<Item> Picked;
        public event Action<string> NotFound;
        public event Action Locator;
        public event Action<EditLine> EditItem;

        public GridItemEntry(DataGrid grid, ObservableCollection<EditLine> lines, IItemRepository items)
        {
            this.grid = grid; this.lines = lines; this.items = items;
            grid.MouseDoubleClick += (s, e) =>
            {
                if (grid.CurrentItem is EditLine l && !l.IsPlaceholder && !grid.IsEditingCell()) EditItem?.Invoke(l);
            };
        }

        /// <summary>Мястото на нов ред: точно над заглушката (без нея — в края).</summary>
        public int InsertIndex
        {
            get { int i = placeholder == null ? -1 : lines.IndexOf(placeholder); return i < 0 ? lines.Count : i; }
        }

        private DataGridColumn EntryColumn => grid.Columns.Where(c => !c.IsReadOnly).OrderBy(c => c.DisplayIndex).FirstOrDefault();

        private bool Editing => placeholder != null && grid.CurrentItem == placeholder && grid.IsEditingCell();

        /// <summary>Набраното в заглушката (и докато клетката ѝ още се редактира).</summary>
        public string Text => (Editing && Keyboard.FocusedElement is TextBox tb ? tb.Text : placeholder?.Name) ?? "";

        public void EnsurePlaceholder()
        {
            if (placeholder != null || !CanAdd()) return;
            placeholder = new EditLine { IsPlaceholder = true, Name = "", QtyText = "" };
            lines.Add(placeholder);
        }

        public void RemovePlaceholder()
        {
            if (placeholder == null) return;
            if (Editing) grid.CancelEdit();
            lines.Remove(placeholder);
            placeholder = null;
        }

        /// <summary>Отказва набраното.</summary>
        public void CancelEntry()
        {
            if (placeholder == null) return;
            if (Editing) grid.CancelEdit();
            placeholder.Name = "";
        }

        /// <summary>Фокус в клетката за въвеждане на заглушката; clear — и изчиства набраното.</summary>
        public void FocusNew(bool clear)
        {
            EnsurePlaceholder();
            var column = EntryColumn;
            if (placeholder == null || column == null) return;
            if (clear) CancelEntry();
            var target = placeholder;
            // After the layout, so that the row of a line added just now exists.
            grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (placeholder != target) return;
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                grid.Focus();
                grid.SelectedItem = target;
                grid.ScrollIntoView(target);
                grid.CurrentCell = new DataGridCellInfo(target, column);
                grid.BeginEdit();
            }), DispatcherPriority.Background);
        }

        /// <summary>Клавишите на заглушката (Enter, Esc); true — клавишът е поет.</summary>
        public bool HandleKey(KeyEventArgs e)
        {
            if (placeholder == null || grid.CurrentItem != placeholder) return false;
            if (e.Key == Key.Escape && Text.Length > 0) { CancelEntry(); FocusNew(false); e.Handled = true; return true; }
            if (e.Key != Key.Return) return false;
            e.Handled = true;
            string text = Text.Trim();
            CancelEntry();
            if (text.Length == 0 || !CanAdd()) return true;
            var hit = items.FindByCode(text);
            if (hit == null)
            {
                var found = items.FindByBarcode(text);
                if (found.Count == 0) found = items.Search(text, 2);
                if (found.Count > 1)
                {
                    // The locator takes the typed text from Text.
                    placeholder.Name = text;
                    Locator?.Invoke();
                    return true;
                }
                hit = found.FirstOrDefault();
            }
            if (hit != null) Picked?.Invoke(hit);
            else NotFound?.Invoke(text);
            return true;
        }
    }
}
