/*
 * Runs one card purchase on a payment terminal inside a modal window and exposes the outcome as
 * Result. Loading the window starts the transaction on a worker thread. Progress text from the
 * terminal is posted back to the UI thread, and Finish turns the completed task into Result and
 * the final screen. While _operating is true the window refuses to close and its button asks the
 * terminal to cancel; after that the button closes it. When the terminal's answer is unknown, the
 * terminal's last transaction is checked before the outcome is reported.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Devices;

namespace Torvetia;

public class CardPaymentWindow : Window
{
    private readonly IPaymentTerminal _terminal;
    private readonly long _amount;
    /// <summary>
    /// Given an RRN, returns whether it already belongs to a known sale; DoTransaction uses it so
    /// an approved terminal record is adopted only once.
    /// </summary>
    private readonly Func<string, bool> _rrnKnown;
    public CardResult Result { get; private set; }

    private readonly TextBlock _titleTxt = new() { FontSize = 24, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4), MinHeight = 64 };
    private readonly TextBlock _infoTxt = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
    private readonly Button _okBtn = new() { Content = StringTable.CachedString130(), MinWidth = 120, MinHeight = 40 };
    /// <summary>
    /// True from construction until Finish has a result; it decides both whether closing is blocked
    /// and what the button does.
    /// </summary>
    private bool _operating = true;

    public CardPaymentWindow(IPaymentTerminal terminal, long amountCents, Func<string, bool> rrnKnown)
    {
        _terminal = terminal;
        _amount = amountCents;
        _rrnKnown = rrnKnown;
        Title = StringTable.CachedString131();
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = StringTable.CachedString131(), FontSize = 16, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = Money(amountCents) + StringTable.CachedString132(), FontSize = 40, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 0) });
        root.Children.Add(_titleTxt);
        root.Children.Add(_infoTxt);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        _okBtn.Click += (_, _) => CloseOrCancel();
        row.Children.Add(_okBtn);
        root.Children.Add(row);
        Content = root;
        // Cancelling Closing while a transaction runs keeps the window open until an outcome
        // exists. Finish clears _operating before setting DialogResult, so that close goes
        // through.
        Closing += (_, e) => { if (_operating) { e.Cancel = true; } };
        // Starting on Loaded means the transaction begins only once the window is displayed.
        Loaded += (_, _) => StartTransaction();
    }

    private void CloseOrCancel()
    {
        // During a transaction the button does not close the window. It is disabled and a cancel
        // request goes to the terminal off the UI thread. The running Purchase still ends in
        // Finish, which re-enables the button.
        if (!_operating) { Close(); return; }
        _okBtn.IsEnabled = false;
        _infoTxt.Text = StringTable.CachedString133();
        _ = Task.Run(() => _terminal.Cancel());
    }

    private void StartTransaction()
    {
        SetStatus(StringTable.CachedString134());
        // ContinueWith runs Finish for both a normal and a faulted task on a pool thread, which is
        // why Finish posts its UI changes to the dispatcher.
        Task.Run(DoTransaction).ContinueWith(t => Finish(t));
    }

    private CardResult DoTransaction()
    {
        var st = _terminal.ReadState();
        // An offline terminal is reported as declined without attempting a purchase, with the
        // terminal's error inside the message.
        if (!st.Online)
        {
            return CardResult.Declined(StringTable.CachedString135() + st.Error + StringTable.CachedString136(), StringTable.CachedString137());
        }
        // A hanging transaction only changes the status text; the purchase is still attempted.
        if (st.HangingTransaction)
        {
            SetStatus(StringTable.CachedString138());
        }

        // The callback passes each terminal status message through to the title text while
        // Purchase blocks this worker thread.
        var result = _terminal.Purchase(_amount, text => SetStatus(text));
        if (result.Outcome != PaymentState.Unknown)
        {
            return result;
        }

        // Outcome unknown (e.g. the connection timed out) - the terminal may still process the
        // card and settle the transaction, so look for it before reporting a failure; otherwise
        // the sale and the terminal's record would not match.
        SetStatus(StringTable.CachedString139());
        try
        {
            var last = _terminal.LastTransaction();
            // The last transaction is adopted only if it is approved, for exactly this amount, and
            // has a non-empty RRN that the delegate does not know yet. For example, a 1250-cent
            // sale that timed out adopts an approved 1250-cent record with a new RRN, but not one
            // whose RRN an earlier sale already recorded.
            if (last != null && last.Approved && last.AmountCents == _amount
                && !string.IsNullOrEmpty(last.Rrn) && !_rrnKnown(last.Rrn))
            {
                last.ResultText = StringTable.CachedString140() + result.ResultText + StringTable.CachedString23();
                return last;
            }
            // A matching decline may be an earlier attempt at the same amount, so it is only noted
            // and the outcome stays Unknown.
            if (last != null && !last.Approved && last.AmountCents == _amount)
            {
                result.ResultText += StringTable.CachedString141() + last.ResultText;
            }
        }
        catch (Exception ex)
        {
            // A failing lookup leaves the outcome Unknown and appends the error text to the
            // message.
            result.ResultText += StringTable.CachedString142() + ex.Message;
        }
        return result;
    }

    private void Finish(Task<CardResult> task)
    {
        // A faulted task becomes an Unknown result that carries the innermost exception message.
        Result = task.IsFaulted ? CardResult.Unknown(StringTable.CachedString152() + task.Exception.GetBaseException().Message) : task.Result;
        _operating = false;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _okBtn.IsEnabled = true;
            _okBtn.Content = StringTable.CachedString143();
            // Approved sets DialogResult to true, which closes the dialog. Declined and unknown
            // outcomes stay open until the button is pressed.
            if (Result.Approved)
            {
                _titleTxt.Text = StringTable.CachedString144();
                _titleTxt.Foreground = Brushes.ForestGreen;
                DialogResult = true;
            }
            else if (Result.Outcome == PaymentState.Declined)
            {
                _titleTxt.Text = StringTable.CachedString145() + (Result.ResultText ?? StringTable.CachedString146());
                _titleTxt.Foreground = Brushes.Firebrick;
                _infoTxt.Text = StringTable.CachedString147();
            }
            else
            {
                _titleTxt.Text = StringTable.CachedString148();
                _titleTxt.Foreground = Brushes.DarkOrange;
                _infoTxt.Text = Result.ResultText + StringTable.CachedString149();
            }
        }));
    }

    /// <summary>
    /// Divides as decimal so cents keep exact fractions, e.g. 1250 becomes 12.50 before the format
    /// and culture from the string table are applied.
    /// </summary>
    private static string Money(long cents) => (cents / 100m).ToString(StringTable.CachedString150(), CultureInfo.GetCultureInfo(StringTable.CachedString151()));

    /// <summary>
    /// Posts the text to the UI thread, so DoTransaction and the terminal callback can call it from
    /// the worker thread.
    /// </summary>
    private void SetStatus(string text) => Dispatcher.BeginInvoke(new Action(() => _titleTxt.Text = text));
}
