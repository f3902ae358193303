/*
 * Modal prompt that shows a count given by the caller and offers two buttons: the first sets
 * DialogResult to true, the second to false.
 */
using System.Windows;
using System.Windows.Controls;
using Torvetia;
using S = App.Resources.StringTable;

namespace Torvetia;

public sealed class UnknownCodesReminder : Window
{
    public UnknownCodesReminder(int count)
    {
        Title = S.hr();
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = new System.Windows.Media.FontFamily(S.CachedString174());
        FontSize = 15;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource(S.StringAt527());

        var stack = new StackPanel { Margin = new Thickness(20), Width = 420 };
        stack.Children.Add(new TextBlock
        {
            Text = count == 1
                    ? S.hs()
                    : count + S.hS(),
            FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = S.hT(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12),
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(S.StringAt415())
        });

        var go = new Button { Content = S.ht(), MinHeight = 44, Margin = new Thickness(0, 0, 6, 0) };
        var later = new Button
        {
            Content = S.hU(), MinHeight = 44, IsDefault = true, IsCancel = true,
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = S.hu(),
        };
        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        row.Children.Add(go);
        row.Children.Add(later);
        stack.Children.Add(row);

        Content = stack;

        // Setting DialogResult closes the window when it was opened with ShowDialog.
        go.Click += (_, _) => { DialogResult = true; };
        later.Click += (_, _) => { DialogResult = false; };
        // Initial focus goes to the false-result button, matching its default role.
        this.Loaded += (_, _) => later.Focus();
    }
}
