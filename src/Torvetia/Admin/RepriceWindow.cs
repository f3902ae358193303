/*
 * Lets the user set a new unit cost for every line of one or more stock documents and compares the
 * resulting total with an invoice amount. The constructor flattens the documents into Line rows
 * bound to a grid, and each cost edit raises change notifications that make UpdateStatus recompute
 * the status bar. Save refuses to close while any row lacks a parseable price. Otherwise it fills
 * Changes with the new cents for each row whose price differs, keyed by document number and line
 * id, and returns true only if something changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Admin;

/// <summary>
/// Редактирование цены по документу: меняем себестоимость единицы по позициям
/// и сверяем получившийся итог с суммой накладной.
/// </summary>
public sealed class RepriceWindow : Window
{
    /// <summary>
    /// Invoice amount in cents that the edited total is compared against; fixed for the window's
    /// lifetime.
    /// </summary>
    private readonly long invoiceCents;
    /// <summary>
    /// Read by the caller after a true DialogResult: new unit cost in cents per (document number,
    /// line id), for changed lines only.
    /// </summary>
    public Dictionary<Tuple<string, long>, long> Changes { get; private set; } = new();
    private readonly ObservableCollection<Line> lines = new();
    private readonly TextBlock status = new()
    {
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 6, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    public RepriceWindow(IEnumerable<StockDoc> docs, long invoiceCents, string invoiceText)
    {
        this.invoiceCents = invoiceCents;
        Title = StringTable.RepriceTitle() + invoiceText;
        Width = 860; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily(StringTable.CachedString174());
        FontSize = 14;

        // One row per document line; the editable cost text starts as the formatted current cost.
        foreach (var doc in docs)
            foreach (var l in doc.Lines)
                lines.Add(new Line
                {
                    DocNo = doc.DocNo, MoveId = l.Id, Code = l.Code, Name = l.Name,
                    Qty = l.Qty, OldCents = l.UnitCostCents,
                    CostText = Fmt.MoneyPlain(l.UnitCostCents),
                });

        var grid = ControlFactory.CreateDataGrid(true);
        grid.Columns.Add(ControlFactory.CreateTextColumn("Документ", "DocNo", 80, false, true, null));
        grid.Columns.Add(ControlFactory.CreateTextColumn("Код", "Code", 80, false, true, null));
        grid.Columns.Add(ControlFactory.CreateTextColumn("Товар", "Name", 0, false, true, null));
        grid.Columns.Add(ControlFactory.CreateTextColumn("Кол-во", "QtyText", 90, true, true, null));
        grid.Columns.Add(ControlFactory.CreateTextColumn("Было", "OldText", 90, true, true, null));
        grid.Columns.Add(ControlFactory.CreateTextColumn("Новая цена, ₽", "CostText", 120, true, false, null));
        grid.Columns.Add(ControlFactory.CreateTextColumn("Сумма", "TotalText", 100, true, true, null));
        grid.ItemsSource = lines;
        // CellEditEnding fires before the edited value reaches the row, so the status refresh is
        // queued on the dispatcher to run after the commit.
        grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke((Action)UpdateStatus);
        // Rows are only created above, so subscribing once here covers every row; any cost change
        // then refreshes the status.
        foreach (var l in lines) l.PropertyChanged += (_, _) => UpdateStatus();

        var root = new DockPanel { Margin = new Thickness(12) };
        var hint = new TextBlock
        {
            Text = StringTable.RepriceHint(),
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        var bottom = new StackPanel();
        bottom.Children.Add(status);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(ControlFactory.CreateButton("Сохранить", OkBtn_Click, true));
        buttons.Children.Add(ControlFactory.CreateButton("Отмена", (_, _) => DialogResult = false, false));
        bottom.Children.Add(buttons);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        root.Children.Add(grid);
        Content = root;

        UpdateStatus();
    }

    private void UpdateStatus()
    {
        long total = lines.Sum(l => l.TotalCents);
        // A positive delta means the lines total less than the invoice, e.g. invoice 10000 and
        // total 9950 leave +50 cents to place.
        long delta = invoiceCents - total;
        status.Text = StringTable.RepriceStatusTotal() + Fmt.Money(total) + StringTable.RepriceStatusInvoice() + Fmt.Money(invoiceCents) + StringTable.RepriceStatusDelta()
                      + Fmt.MoneySigned(delta) + (delta == 0 ? StringTable.RepriceStatusBalanced() : StringTable.CachedString19());
        // Green only on an exact cent match; a difference of either sign is orange.
        status.Foreground = delta == 0 ? Brushes.SeaGreen : Brushes.DarkOrange;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // A row whose cost text yields no cents blocks saving; its name is shown in red and the
        // window stays open.
        var bad = lines.FirstOrDefault(l => l.NewCents is null);
        if (bad is not null)
        {
            status.Text = StringTable.RepriceMissingPricePrefix() + bad.Name + StringTable.RepriceMissingPriceSuffix();
            status.Foreground = Brushes.Firebrick;
            return;
        }
        // Only rows whose parsed cost differs from the original are recorded; the check above
        // guarantees NewCents has a value here.
        foreach (var l in lines.Where(l => l.NewCents!.Value != l.OldCents))
            Changes[Tuple.Create(l.DocNo, l.MoveId)] = l.NewCents!.Value;
        // With nothing changed the dialog closes as cancelled, so a true result always carries at
        // least one change.
        if (Changes.Count == 0) { DialogResult = false; return; }
        DialogResult = true;
    }

    /// <summary>Строка документа с пересчётом итогов налету.</summary>
    public sealed class Line : INotifyPropertyChanged
    {
        public string DocNo { get; set; } = "";
        public long MoveId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Qty { get; set; }
        public long OldCents { get; set; }
        public string QtyText => Fmt.Qty(Qty);
        public string OldText => Fmt.MoneyPlain(OldCents);

        private string cost = "";
        public string CostText
        {
            get => cost;
            // TotalText depends on the cost, so it is announced too, which refreshes the Sum
            // column.
            set { cost = value; Notify("CostText"); Notify("TotalText"); }
        }

        public long? NewCents => ControlFactory.ParseCents(cost);
        /// <summary>
        /// Without a parseable new cost the row keeps counting at its old cost; rounding is half
        /// away from zero, e.g. quantity 1.5 at 333 cents gives 499.5, which becomes 500.
        /// </summary>
        public long TotalCents => (long)Math.Round(Qty * (NewCents ?? OldCents), MidpointRounding.AwayFromZero);
        public string TotalText => Fmt.MoneyPlain(TotalCents);

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
