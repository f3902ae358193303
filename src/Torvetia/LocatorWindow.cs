/*
 * Dialog that looks up items through a caller-supplied search function and returns the chosen item
 * together with a positive quantity. Typing restarts a 150 ms one-shot timer whose tick runs
 * Refresh, which asks for up to Limit rows, fills the list and selects the first row. Arrow and
 * page keys in the search box move the list selection without leaving the box. Enter in the search
 * box, list or quantity box, a double click and the OK button all go through Choose, which sets
 * Selected, Qty and DialogResult only after the quantity parses as a positive number.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia;

// Търсене на артикул: списъкът се обновява при писане (150 мс забавяне),
// стрелки + Enter избират артикула, после и количество.
public partial class LocatorWindow : Window
{
    /// <summary>
    /// Called with the current search text and Limit; an exception it throws is shown in the status
    /// line instead of propagating.
    /// </summary>
    private readonly Func<string, int, IReadOnlyList<Item>> _search;
    /// <summary>
    /// Debounce timer: its Tick handler stops it, so each start yields at most one Refresh.
    /// </summary>
    private readonly DispatcherTimer _timer = new();
    private decimal _qty = 1m;
    /// <summary>
    /// Row cap passed to the search; a result count that reaches it is reported as possibly
    /// truncated.
    /// </summary>
    private const int Limit = 300;

    public Item? Selected { get; private set; }
    public decimal Qty { get => _qty; private set => _qty = value; }
    public double RowHeight => _rowHeight;
    private readonly double _rowHeight;

    public LocatorWindow(Func<string, int, IReadOnlyList<Item>> search, bool touch, string? initialTerm)
    {
        // Assigned before InitializeComponent; RowHeight raises no change notification, so this
        // value is fixed for the window's lifetime.
        _rowHeight = touch ? 52 : 34;
        InitializeComponent();
        _search = search;
        _timer.Interval = TimeSpan.FromMilliseconds(150);
        _timer.Tick += (_, _) => { _timer.Stop(); Refresh(); };
        searchBox.Text = initialTerm ?? string.Empty;
        // Fills the list for the initial term at once instead of waiting for the timer.
        Refresh();
        Loaded += (_, _) => { searchBox.Focus(); searchBox.SelectAll(); };
    }

    private void Refresh()
    {
        IReadOnlyList<Item> rows;
        // On failure the previous ItemsSource and selection are left in place.
        try { rows = _search(searchBox.Text, Limit); }
        catch (Exception ex) { statusText.Text = "Грешка: " + ex.Message; return; }
        resultsList.ItemsSource = rows;
        // With Limit 300, exactly 300 rows shows the "refine the search" message, while 299 rows
        // shows the count.
        statusText.Text = rows.Count >= Limit
            ? "Уточнете търсенето — " + Limit : rows.Count + " артикула";
        // Selecting row 0 means an immediate Enter chooses the first match.
        if (rows.Count > 0)
        {
            resultsList.SelectedIndex = 0;
            resultsList.ScrollIntoView(rows[0]);
        }
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        // Stop then Start restarts the interval, so the search runs only 150 ms after the last
        // change.
        _timer.Stop();
        _timer.Start();
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Page keys jump ten rows; marking the key as handled keeps the text box from also acting
        // on it.
        if (e.Key == Key.Down) { Move(1); e.Handled = true; }
        else if (e.Key == Key.Up) { Move(-1); e.Handled = true; }
        else if (e.Key == Key.Next) { Move(10); e.Handled = true; }
        else if (e.Key == Key.Prior) { Move(-10); e.Handled = true; }
        else if (e.Key == Key.Return)
        {
            // A search still waiting on the timer runs now, so Enter picks from the typed term.
            if (_timer.IsEnabled) { _timer.Stop(); Refresh(); }
            Choose();
            e.Handled = true;
        }
    }

    private void Move(int delta)
    {
        int n = resultsList.Items.Count;
        if (n == 0)
            return;
        // Clamped to the list: with 5 rows and index 3, delta 10 gives 4; with no selection (-1)
        // and delta 1 it gives 0.
        int next = Math.Max(0, Math.Min(n - 1, resultsList.SelectedIndex + delta));
        resultsList.SelectedIndex = next;
        resultsList.ScrollIntoView(resultsList.Items[next]);
    }

    private void OnGridKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) { Choose(); e.Handled = true; }
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e) => Choose();

    private void OnOkClick(object sender, RoutedEventArgs e) => Choose();

    private void OnQtyKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) { Choose(); e.Handled = true; }
    }

    private void Choose()
    {
        // Without a selected row nothing happens and the dialog stays open.
        Item? row = resultsList.SelectedItem as Item;
        if (row is null)
            return;
        // Input such as "0" or "abc" fails here; focus returns to the quantity box with its text
        // selected and the dialog stays open.
        if (!Calc.TryParse(qtyBox.Text, out decimal q) || q <= 0)
        {
            qtyBox.Focus();
            qtyBox.SelectAll();
            return;
        }
        Selected = row;
        Qty = q;
        // Closes the dialog; callers read Selected and Qty afterwards.
        DialogResult = true;
    }
}
