using System.Windows.Controls;

namespace App.Printing;

/// <summary>Расширения DataGrid.</summary>
internal static class DataGridExtensions
{
    /// <summary>True, если текущая ячейка грида сейчас в режиме редактирования.</summary>
    public static bool IsEditingCell(this DataGrid grid)
    {
        // True only when both a column and an item are current and the cell hosting the content
        // reports IsEditing.
        var ci = grid.CurrentCell;
        if (ci.Column is null || ci.Item is null) return false;
        var content = ci.Column.GetCellContent(ci.Item);
        return content?.Parent is DataGridCell cell && cell.IsEditing;
    }
}
