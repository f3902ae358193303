/*
 * Fills a read-only preview of what the price rules did to the current sale, taking everything
 * from the sale view model and its last rule result. The preview shows a summary of the rule
 * settings, gross and discount per line, totals, the trace for each rule, messages and any block.
 * The constructor does all the work, and OnApprove only closes the dialog with true.
 */
using System.Linq;
using System.Windows;
using App.Resources;
using Torvetia.Core.Services;
using Torvetia.ViewModels;

namespace Torvetia;

/// <summary>Предпросмотр «Что дадут правила цен» перед сохранением чека. forPayment=true — кнопка «Оплатить» (одобрить и продолжить в диалог оплаты), false — только просмотр.</summary>
public partial class PriceRulePreviewWindow : Window
{
    public PriceRulePreviewWindow(SaleViewModel vm, bool forPayment)
    {
        InitializeComponent();

        var res = vm.LastRuleResult;
        // When rules are disabled, the summary is just the disabled notice. Otherwise it joins the
        // combine mode, the partner name or its absence, and the operator name.
        SummaryText.Text = !vm.RulesEnabled ? StringTable.StringAt564()
            : StringTable.StringAt558() + (vm.RulesCombine ? StringTable.StringAt560() : StringTable.StringAt559())
            + (vm.HasPartner ? StringTable.StringAt562() + vm.Partner.Name : StringTable.StringAt561()) + StringTable.StringAt563() + vm.OperatorName;

        LinesList.ItemsSource = vm.Lines.Select(l => new PreviewLineRow
        {
            Name = l.Item.Name,
            QtyText = Fmt.Qty(l.Qty),
            GrossText = Fmt.Money(l.GrossCents),
            DiscountText = l.DiscountCents > 0 ? StringTable.DiscountPrefix() + Fmt.Money(l.DiscountCents) : StringTable.CachedString19(),
            RuleName = l.PriceRuleName ?? StringTable.CachedString19()
        }).ToList();

        // Gross is summed from the lines, but the discount comes from the rule result. So the net
        // is gross minus res.DiscountCents: for example, 10000 gross with a 1500 discount shows
        // 8500 cents.
        var gross = vm.Lines.Sum(l2 => l2.GrossCents);
        TotalsText.Text = StringTable.StringAt565() + Fmt.Money(gross) + StringTable.StringAt566() + Fmt.Money(res.DiscountCents) + StringTable.StringAt567() + Fmt.Money(gross - res.DiscountCents);

        var trace = res.Trace.Select(t => new RuleTraceRow
        {
            Name = t.Rule.Name,
            Action = PriceRuleEngine.DescribeAction(t.Rule),
            Status = t.Status ?? StringTable.CachedString19(),
            Applied = t.Applied
        }).ToList();
        TracesList.ItemsSource = trace;
        // The empty-trace notice and the trace list are set so that exactly one of them is
        // visible.
        NoTracesText.Visibility = trace.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TracesList.Visibility = trace.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        if (res.Messages.Count > 0) { MessagesText.Text = StringTable.StringAt568() + string.Join(StringTable.StringAt569(), res.Messages); MessagesText.Visibility = Visibility.Visible; }
        if (res.Blocked) { BlockedText.Text = StringTable.StringAt570() + res.BlockReason; BlockedText.Visibility = Visibility.Visible; }

        // The pay button appears only in payment mode and only when no rule blocked the sale, so
        // that path is hidden for a blocked result.
        PayButton.Visibility = forPayment && !res.Blocked ? Visibility.Visible : Visibility.Collapsed;
        // In view-only mode, Enter activates the OK button.
        if (!forPayment) OkButton.IsDefault = true;
    }

    private void OnApprove(object? sender, RoutedEventArgs e) => DialogResult = true;

    private class PreviewLineRow
    {
        public string Name { get; set; }
        public string QtyText { get; set; }
        public string GrossText { get; set; }
        public string DiscountText { get; set; }
        public string RuleName { get; set; }
    }

    private class RuleTraceRow
    {
        public string Name { get; set; }
        public string Action { get; set; }
        public string Status { get; set; }
        public bool Applied { get; set; }
    }
}
