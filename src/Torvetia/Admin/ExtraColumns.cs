/*
 * Describes the optional journal columns as one fixed table and keeps the user's choice as a set
 * of keys. Parse reads that set from a comma-separated settings string and Join writes it back.
 * AddTo reads the set when a grid is built, and Choose edits the same set in place through a modal
 * dialog. The caller owns the HashSet and passes it to these methods.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Printing;
using App.Resources;

namespace Torvetia.Admin;

/// <summary>Дополнительные колонки журналов и окно их выбора.</summary>
public static class ExtraColumns
{
    /// <summary>
    /// Key is what Parse, Join, AddTo and Choose compare and what settings store; the other fields
    /// are used only to build the grid column or the checkbox label.
    /// </summary>
    public sealed class Def
    {
        public string Key, Header, Path;
        public double Width;
        public bool Right;
    }
    /// <summary>Все доступные дополнительные колонки журналов.</summary>
    public static readonly Def[] All =
    {
        new Def { Key = "supplier",     Header = "Поставщик",       Path = "Supplier",     Width = 130 },
        new Def { Key = "client",       Header = "Покупатель",      Path = "Client",       Width = 130 },
        new Def { Key = "cost",         Header = "Себест.",  Path = nameof(EditLine.CostText), Width = 90, Right = true },
        new Def { Key = "vatSum",       Header = "Сумма НДС",      Path = nameof(EditLine.VatAmountText),    Width = 110, Right = true },
    };
    /// <summary>Ключи из настроек → множество.</summary>
    public static HashSet<string> Parse(string csv) => new((csv ?? StringTable.CachedString19()).Split(new[] { ',' }, global::System.StringSplitOptions.RemoveEmptyEntries).Select(static c => c.Trim()));
    /// <summary>
    /// Only keys found in All survive, in All's order, so for the set {"vatSum", "x", "supplier"}
    /// the result holds supplier then vatSum, and "x" is dropped.
    /// </summary>
    public static string Join(HashSet<string> keys) => string.Join(StringTable.IX(), All.Where(c => keys.Contains(c.Key)).Select(static c => c.Key));
    /// <summary>Добавляет выбранные допколонки, разрешённые в fromKeys, — в порядке All.</summary>
    public static void AddTo(DataGrid grid, HashSet<string> keys, params string[] fromKeys)
    {
        // A column is added only when it is both chosen and allowed here; the order comes from
        // All, not from fromKeys.
        foreach (var c in All) if (keys.Contains(c.Key) && fromKeys.Contains(c.Key))
            grid.Columns.Add(ControlFactory.CreateTextColumn(c.Header, c.Path, c.Width, c.Right, true, null));
    }

    /// <summary>Диалог выбора: чек-бокс на каждую разрешённую допколонку; OK заменяет набор в переданном HashSet.</summary>
    public static bool Choose(Window owner, HashSet<string> keys, params string[] allowed)
    {
        var w = new Window { Title = "Колонки разработки", Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, FontFamily = new(StringTable.CachedString174()), FontSize = 14 };
        // If the resource lookup throws, the window keeps its default background.
        try { w.Background = (System.Windows.Media.Brush)Application.Current.FindResource(StringTable.StringAt527()); } catch (global::System.Exception) { }
        var p = new StackPanel { Margin = new Thickness(16) };
        p.Children.Add(new TextBlock { Text = "Доп. колонки", Margin = new Thickness(0, 0, 0, 8) });
        var boxes = new List<CheckBox>();
        foreach (var c in All.Where(c => allowed.Contains(c.Key)))
        {
            var box = new CheckBox { Content = c.Header, Tag = c.Key, IsChecked = keys.Contains(c.Key), Margin = new Thickness(0, 4, 0, 4) };
            boxes.Add(box); p.Children.Add(box);
        }
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        // Only the "Готово" handler sets this; closing any other way returns false and leaves keys
        // untouched.
        bool ok = false;
        row.Children.Add(ControlFactory.CreateButton("Готово", (_, _) => { ok = true; w.Close(); }, true));
        row.Children.Add(ControlFactory.CreateButton("Закрыть", (_, _) => w.Close(), false));
        p.Children.Add(row);
        w.Content = p;
        w.ShowDialog();
        if (!ok) return false;
        // The set is rebuilt from the checkboxes alone, so a previously chosen key outside allowed
        // is removed; for example, keys {supplier, cost} with only cost allowed become {cost}.
        keys.Clear();
        foreach (var b in boxes) if (b.IsChecked == true) keys.Add((string)b.Tag);
        return true;
    }
}
