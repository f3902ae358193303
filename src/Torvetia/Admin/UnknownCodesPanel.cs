/*
 * Manages barcode-style codes the repository reports as unknown: one grid lists pending codes and
 * another lists ignored ones. A pending code can be attached to an existing item through
 * ItemPickerWindow, turned into a new item through ItemEditWindow, ignored, or deleted after
 * confirmation. An ignored code can be restored. Each action reads the grid selection, calls one
 * UnknownCodeRepository method with the current user's id, and then reloads both grids with
 * Refresh. Reloads also happen each time the panel becomes visible. Failures appear in the status
 * line, except attach failures, which use a message box.
 */
using App.Printing;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Data;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Torvetia.Admin;

public sealed class UnknownCodesPanel : UserControl
{
    private readonly AdminRepository adminRepository;
    private readonly User currentUser;
    private readonly UnknownCodeRepository unknownCodes;
    private readonly DataGrid pendingGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column, FontSize = 14 };
    private readonly DataGrid ignoredGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column, FontSize = 14 };
    private readonly TextBlock pendingHeader = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBlock ignoredHeader = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) };
    private readonly TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public UnknownCodesPanel(Db db, AdminRepository admin, User user)
    {
        adminRepository = admin;
        currentUser = user;
        // The panel builds its own code repository from the given Db. AdminRepository is only
        // handed on to the picker and editor windows.
        unknownCodes = new UnknownCodeRepository(db);

        Grid root = new Grid { Margin = new Thickness(8) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The two star rows split the leftover height 3:2 between the pending and ignored grids.
        // For example, 500 px becomes 300 and 200.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        root.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 0, 0, 8),
            Text = StringTable.aEq()
        });

        Grid.SetRow(pendingHeader, 1);
        root.Children.Add(pendingHeader);
        pendingGrid.Columns.Add(CreateColumn(StringTable.na(), StringTable.tY(), 180, true));
        pendingGrid.Columns.Add(CreateColumn(StringTable.sn(), StringTable.aER(), 160));
        pendingGrid.Columns.Add(CreateColumn(StringTable.aEr(), StringTable.aES(), 70));
        pendingGrid.Columns.Add(CreateColumn(StringTable.aEs(), StringTable.aET(), 100));
        pendingGrid.Columns.Add(CreateColumn(StringTable.adJ(), StringTable.aEt(), 120));
        // Width 0 makes this the star column that takes the remaining grid width.
        pendingGrid.Columns.Add(CreateColumn(StringTable.aEU(), StringTable.aEu(), 0));
        Grid.SetRow(pendingGrid, 2);
        root.Children.Add(pendingGrid);

        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(CreateButton(StringTable.aEV(), AttachSelected, StringTable.aEv()));
        actions.Children.Add(CreateButton(StringTable.aEW(), CreateItemForSelected, StringTable.aEw()));
        actions.Children.Add(CreateButton(StringTable.aEX(), IgnoreSelected, StringTable.aEx()));
        actions.Children.Add(CreateButton(StringTable.nR(), DeleteSelected, StringTable.aEY()));
        actions.Children.Add(CreateButton(StringTable.aaa(), Refresh, null));
        Grid.SetRow(actions, 3);
        root.Children.Add(actions);

        Grid.SetRow(ignoredHeader, 4);
        root.Children.Add(ignoredHeader);
        ignoredGrid.Columns.Add(CreateColumn(StringTable.na(), StringTable.tY(), 220, true));
        ignoredGrid.Columns.Add(CreateColumn(StringTable.yF(), StringTable.Vs(), 130));
        ignoredGrid.Columns.Add(CreateColumn(StringTable.adJ(), StringTable.ux(), 140));
        ignoredGrid.Columns.Add(CreateColumn(StringTable.Zg(), StringTable.aAC(), 0));
        Grid.SetRow(ignoredGrid, 5);
        root.Children.Add(ignoredGrid);

        StackPanel restoreRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        restoreRow.Children.Add(CreateButton(StringTable.aEy(), UnignoreSelected, StringTable.aEZ()));
        restoreRow.Children.Add(statusText);
        Grid.SetRow(restoreRow, 6);
        root.Children.Add(restoreRow);

        Content = root;
        pendingGrid.MouseDoubleClick += OnPendingDoubleClick;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    /// <summary>
    /// Builds a read-only text column bound to a property path of the row object. A width of zero
    /// or less becomes a 1* star width, and a positive width is fixed in pixels.
    /// </summary>
    private static DataGridTextColumn CreateColumn(string header, string bindingPath, double width, bool monospace = false)
    {
        DataGridTextColumn column = new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(bindingPath),
            Width = width <= 0
                ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : new DataGridLength(width)
        };
        if (monospace)
        {
            column.FontFamily = new FontFamily(StringTable.CachedString353());
        }

        return column;
    }

    /// <summary>
    /// The click handler discards the event arguments and calls the action. A null tooltip, as for
    /// the refresh button, shows none.
    /// </summary>
    private static Button CreateButton(string text, Action onClick, string toolTip)
    {
        Button b = new Button { Content = text, MinHeight = 34, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 0), ToolTip = toolTip };
        b.Click += (sender, args) => onClick();
        return b;
    }

    public void Refresh()
    {
        // The status line is reset first, so a stale message from an earlier action disappears on
        // every reload.
        statusText.Text = StringTable.CachedString19();
        try
        {
            IReadOnlyList<UnknownCode> pending = unknownCodes.Pending();
            pendingGrid.ItemsSource = pending;
            // A count of zero shows a separate text, and otherwise the count is appended to the
            // header.
            pendingHeader.Text = pending.Count == 0 ? StringTable.aeA() : StringTable.aEz() + pending.Count;
            // If Pending throws, this line is skipped and the ignored grid keeps its previous rows
            // while the error shows below.
            IReadOnlyList<IgnoredCode> ignored = unknownCodes.Ignored();
            ignoredGrid.ItemsSource = ignored;
            ignoredHeader.Text = ignored.Count == 0 ? StringTable.aeB() : StringTable.aea() + ignored.Count;
        }
        catch (Exception e)
        {
            statusText.Text = e.Message;
        }
    }

    /// <summary>
    /// Returns null despite the non-null type when no row is selected, after writing a hint to the
    /// status line. Every caller must check for null.
    /// </summary>
    private UnknownCode SelectedPending()
    {
        UnknownCode? code = pendingGrid.SelectedItem as UnknownCode;
        if (code == null)
        {
            statusText.Text = StringTable.aeb();
        }

        return code!;
    }

    private void AttachSelected()
    {
        UnknownCode code = SelectedPending();
        if (code == null)
        {
            return;
        }

        // Parametric codes get a different prompt around the code text.
        ItemPickerWindow picker = new(adminRepository, code.Parametric ? StringTable.aec() + code.Code + StringTable.aeD() : StringTable.aeC() + code.Code + StringTable.OJ())
        {
            Owner = Window.GetWindow(this)
        };
        // Cancelling, or a zero id, leaves the code pending and skips the reload.
        if (picker.ShowDialog() != true || picker.ItemId == 0)
        {
            return;
        }

        try
        {
            // The parametric flag is passed along, so attaching keeps the code's kind.
            unknownCodes.Attach(code.Code, code.Parametric, picker.ItemId, currentUser.Id);
        }
        catch (Exception e)
        {
            // On failure the grids are not reloaded, so the selection stays for another try.
            MessageBox.Show(Window.GetWindow(this), e.Message, StringTable.aed(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Refresh();
    }

    private void CreateItemForSelected()
    {
        UnknownCode code = SelectedPending();
        if (code == null)
        {
            return;
        }

        ItemEditWindow editor = new(adminRepository, currentUser, null) { Owner = Window.GetWindow(this) };
        // Only parametric codes are prefilled into the editor, and other codes open an empty
        // editor.
        if (code.Parametric)
        {
            editor.PrefillCode = code.Code;
        }

        // Only an item actually saved with a nonzero id is recorded against the code.
        if (editor.ShowDialog() != true || editor.SavedItem == null || editor.SavedItem.Id == 0)
        {
            return;
        }

        try
        {
            unknownCodes.MarkNewItem(code.Code, code.Parametric, editor.SavedItem.Id, currentUser.Id);
        }
        catch (Exception e)
        {
            // Refresh runs before the message is set, because Refresh clears the status line and
            // would erase the error.
            Refresh();
            statusText.Text = e.Message;
            return;
        }

        Refresh();
    }

    private void IgnoreSelected()
    {
        UnknownCode code = SelectedPending();
        if (code == null)
        {
            return;
        }

        try
        {
            unknownCodes.Ignore(code.Code, currentUser.Id);
        }
        catch (Exception e)
        {
            Refresh();
            statusText.Text = e.Message;
            return;
        }

        Refresh();
    }

    private void DeleteSelected()
    {
        UnknownCode code = SelectedPending();
        if (code == null)
        {
            return;
        }

        // No is the default result, so pressing Enter does not delete; only an explicit Yes
        // continues.
        if (MessageBox.Show(Window.GetWindow(this), StringTable.Oi() + code.Code + StringTable.aeE(), StringTable.hr(), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            unknownCodes.Delete(code.Code, currentUser.Id);
        }
        catch (Exception e)
        {
            Refresh();
            statusText.Text = e.Message;
            return;
        }

        Refresh();
    }

    private void UnignoreSelected()
    {
        // Reads the ignored grid directly, since SelectedPending only looks at pending codes.
        IgnoredCode? code = ignoredGrid.SelectedItem as IgnoredCode;
        if (code == null)
        {
            statusText.Text = StringTable.aee();
            return;
        }

        try
        {
            unknownCodes.Unignore(code.Code, currentUser.Id);
        }
        catch (Exception e)
        {
            Refresh();
            statusText.Text = e.Message;
            return;
        }

        Refresh();
    }

    /// <summary>
    /// Double-click is a shortcut for attaching. With no row selected it only shows the selection
    /// hint.
    /// </summary>
    private void OnPendingDoubleClick(object sender, MouseButtonEventArgs e) => AttachSelected();

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The constructor loads nothing, so data first appears when the panel becomes visible, and
        // it reloads each time it is shown again. Hiding it does nothing.
        if (IsVisible)
        {
            Refresh();
        }
    }
}
