/*
 * Checks the sale screen's line view model: how quantity, discount and totals relate, which change
 * notifications fire, and how the display name is built. It also checks how DelegateCache maps a
 * line to a kitchen print line, a table-order line and the unsent-non-positive test.
 */
using System.Collections.Generic;
using Torvetia.Core.Models;
using Torvetia.Extensions;
using Torvetia.ViewModels;
using Xunit;

namespace Torvetia.Tests;

public class SaleScreenTests
{
    /// <summary>
    /// Item 7 in group 3 at 2,99 a unit. The mapping test checks these ids.
    /// </summary>
    private static SaleLineVm Line(decimal qty) => new SaleLineVm
    {
        Item = new Item { Id = 7, GroupId = 3, Code = "07", Name = "Сирене", PriceMicro = 2990000 },
        UnitPriceMicro = 2990000,
        Qty = qty,
    };

    [Fact]
    public void SaleLine_QtyChangeKeepsTheDiscount_AndRaisesTheTotals()
    {
        var line = Line(1.5m);
        line.DiscountCents = 50;
        // 1,5 × 2,99 = 4,485, held as 449 cents. The 50 discount leaves 399.
        Assert.Equal(449, line.GrossCents);
        Assert.Equal(399, line.TotalCents);

        var raised = new List<string>();
        line.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // The 50 discount is kept: 2 × 2,99 = 598, less 50 is 548.
        line.Qty = 2m;
        Assert.Equal(598, line.GrossCents);
        Assert.Equal(548, line.TotalCents);
        Assert.Contains("TotalCents", raised);
        Assert.Contains("TotalText", raised);

        line.Sent = true;
        line.LineNote = "  без лук ";
        line.Tag = new SaleLineTag { DisplaySuffix = "ваучер" };
        // Sent adds the leading mark and the note is trimmed. Name, note and tag suffix are joined
        // with long dashes.
        Assert.Equal("● Сирене — без лук — ваучер", line.DisplayName);
    }

    [Fact]
    public void SaleLine_GoesToPrintersAndTableOrder_WithItsItemGroupAndOrderLine()
    {
        var line = Line(2m);
        line.OrderLineId = 41;
        line.LineNote = "горещо";

        // The print line carries 598, the total with no discount set.
        var print = DelegateCache.Instance.ToKitchenPrintLine(line);
        Assert.Equal(7, print.ItemId);
        Assert.Equal(3, print.GroupId);
        Assert.Equal(598, print.TotalCents);
        Assert.Equal("горещо", print.Note);

        var order = DelegateCache.Instance.ToTableOrderLine(line);
        Assert.Equal(41, order.Id);
        Assert.Equal(7, order.ItemId);
        Assert.Equal(2m, order.Qty);

        Assert.False(DelegateCache.Instance.IsUnsentNonPositive(line));
        line.Qty = 0m;
        // An unsent line at quantity 0 is caught. Sent stays unset on this line.
        Assert.True(DelegateCache.Instance.IsUnsentNonPositive(line));
    }
}
