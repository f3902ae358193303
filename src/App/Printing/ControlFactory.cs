using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Torvetia.Core.Services;

namespace App.Printing;

/// <summary>Бутони, надписи и таблици на прозорците, които се строят в код, и четене на числата в тях.</summary>
internal static class ControlFactory
{
    /// <summary>Главният бутон е удебелен; Enter и Esc остават за прозореца.</summary>
    public static Button CreateButton(string text, RoutedEventHandler click, bool primary)
    {
        var b = new Button
        {
            Content = text, MinWidth = 90, MinHeight = 32,
            Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0)
        };
        if (primary) b.FontWeight = FontWeights.SemiBold;
        b.Click += click;
        return b;
    }

    public static TextBlock CreateTextBlock(string text)
        => new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };

    /// <summary>Без автоматични колони и без добавяне или триене на редове; editable = клетките се редактират.</summary>
    public static DataGrid CreateDataGrid(bool editable)
        => new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = !editable,
            CanUserAddRows = false, CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        };

    /// <summary>width 0 — колоната заема остатъка; format — StringFormat на връзката (напр. дата).</summary>
    public static DataGridTextColumn CreateTextColumn(string header, string path, double width, bool right, bool readOnly, string format)
    {
        var c = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { StringFormat = format },
            IsReadOnly = readOnly,
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star)
        };
        if (right)
        {
            c.ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
            c.EditingElementStyle = new Style(typeof(TextBox)) { Setters = { new Setter(TextBox.TextAlignmentProperty, TextAlignment.Right) } };
        }
        return c;
    }

    /// <summary>Сума в центове от набран текст („12,345“ → 1235); празно или неразчетено — null.</summary>
    public static long? ParseCents(string text)
        => Calc.TryParse(text, out var d) ? (long)Math.Round(d * 100m, MidpointRounding.AwayFromZero) : (long?)null;

    public static decimal? TryParseDecimal(string text) => Calc.TryParse(text, out var d) ? d : (decimal?)null;

    /// <summary>Брой с интервал между хилядите: „1 250“.</summary>
    public static string FormatCount(int count)
        => count.ToString("#,0", new NumberFormatInfo { NumberGroupSeparator = " " });
}
