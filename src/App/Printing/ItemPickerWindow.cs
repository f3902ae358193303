/*
 * Shows a modal dialog where the user searches items and picks one. Every edit of the search box
 * reloads the list with up to 80 active matches from the repository. Enter, the OK button or a
 * double-click on the list confirms the choice, and the Down arrow moves from the search box into
 * the list. On confirmation the chosen id goes into ItemId and the dialog closes with a true
 * result, so callers read ItemId only after ShowDialog returns true.
 */
using App.Resources;
using Torvetia.Data;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace App.Printing;

/// <summary>
/// Поиск и выбор номенклатурной позиции.
/// </summary>
internal sealed class ItemPickerWindow : Window
{
    private readonly AdminRepository adminRepository;
    private readonly TextBox searchBox = new TextBox { FontSize = 15, Padding = new Thickness(4) };
    private readonly ListBox resultsList = new ListBox { Height = 260, FontSize = 14 };

    /// <summary>
    /// Stays 0 unless a confirmation succeeds, and callers treat 0 as no choice.
    /// </summary>
    public int ItemId { get; private set; }

    public ItemPickerWindow(AdminRepository admin, string prompt)
    {
        adminRepository = admin;
        Title = StringTable.aeF();
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = new FontFamily(StringTable.CachedString174());
        FontSize = 15;
        // FindResource throws if the key is missing, so the window cannot open without this
        // application resource.
        Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(StringTable.StringAt527());

        StackPanel panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = prompt,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(searchBox);
        panel.Children.Add(resultsList);

        // IsDefault lets Enter in the search box confirm. IsCancel on the other button closes the
        // dialog with a false result without needing a handler.
        Button ok = new Button
        {
            Content = StringTable.aef(),
            MinHeight = 40,
            IsDefault = true,
            Margin = new Thickness(0, 10, 6, 0)
        };
        Button cancel = new Button
        {
            Content = StringTable.StringAt637(),
            MinHeight = 40,
            IsCancel = true,
            Margin = new Thickness(6, 10, 0, 0)
        };
        System.Windows.Controls.Primitives.UniformGrid actions = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        actions.Children.Add(ok);
        actions.Children.Add(cancel);
        panel.Children.Add(actions);
        Content = panel;

        searchBox.TextChanged += OnSearchTextChanged;
        searchBox.PreviewKeyDown += OnSearchKeyDown;
        resultsList.MouseDoubleClick += OnResultsDoubleClick;
        ok.Click += OnOkClick;
        Loaded += OnLoaded;
    }

    private void LoadItems()
    {
        // The text is trimmed, so surrounding spaces don't change the query. Inactive rows are
        // dropped before Take, so up to 80 active rows are listed. ToList materializes them, and
        // each row becomes an id plus one display string.
        resultsList.ItemsSource = adminRepository.Items(searchBox.Text.Trim()).Where(row => row.IsActive).Take(80)
            .Select(row => new ItemOption { Id = row.Id, Text = row.Code + StringTable.CachedString323() + row.Name + StringTable.CachedString314() + row.PriceText + StringTable.CachedString132() }).ToList();
        resultsList.DisplayMemberPath = StringTable.hR();
    }

    private void ConfirmSelection()
    {
        // With no selection but exactly one result, that result is used. For example, a search
        // that narrows to one row can be confirmed with Enter. With 0 or 2+ results and no
        // selection, the dialog stays open.
        ItemOption? option = resultsList.SelectedItem as ItemOption ?? (resultsList.Items.Count == 1 ? resultsList.Items[0] as ItemOption : null);
        if (option == null)
        {
            return;
        }

        ItemId = option.Id;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e) => LoadItems();

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Selects the first row and moves focus to the list. Handled stops the TextBox from also
        // processing the key.
        if (e.Key == Key.Down && resultsList.Items.Count > 0)
        {
            resultsList.SelectedIndex = 0;
            resultsList.Focus();
            e.Handled = true;
        }
    }

    private void OnResultsDoubleClick(object sender, MouseButtonEventArgs e) => ConfirmSelection();

    private void OnOkClick(object sender, RoutedEventArgs e) => ConfirmSelection();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // TextChanged does not fire for the initial empty text, so the first list is loaded here.
        LoadItems();
        searchBox.Focus();
    }

    private sealed class ItemOption
    {
        public int Id { get; set; }

        public string Text { get; set; }
    }
}
