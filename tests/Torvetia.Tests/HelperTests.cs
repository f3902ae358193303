/*
 * Pins down the helpers for money, prices and quantities, and the unit and text normalisers. Money
 * is held in cents and prices in millionths of a euro (Micro). The tests check that what Fmt
 * writes parses back through Calc to the same value. Fmt's decimal settings are static, so the
 * test that changes them puts them back.
 */
using Torvetia.Core.Services;
using Xunit;

namespace Torvetia.Tests;

public class HelperTests
{
    [Fact]
    public void Fmt_WritesMoneyPriceAndQty_InTheSetDecimals()
    {
        // PriceDecimals and QtyDecimals are static and shared by every caller. The finally block
        // restores 2 and 3, so later formatting sees the values the first assertions here rely on.
        try
        {
            Assert.Equal("1234,56 €", Fmt.Money(123456));
            Assert.Equal("-0,05", Fmt.MoneyPlain(-5));
            Assert.Equal("+2,50 €", Fmt.MoneySigned(250));
            Assert.Equal("-2,50 €", Fmt.MoneySigned(-250));
            // With 2 price decimals, 1234500 millionths (1.2345) shows as 1,23.
            Assert.Equal("3,00", Fmt.PricePlain(3000000));
            Assert.Equal("1,23", Fmt.PricePlain(1234500));
            Fmt.PriceDecimals = 4;
            Assert.Equal("1,2345 €", Fmt.Price(1234500));
            // PriceEdit shows all six stored decimals even while PriceDecimals is 4.
            Assert.Equal("1,234567", Fmt.PriceEdit(1234567));
            // Trailing zeros are dropped with three quantity decimals: 1.5 shows as 1,5 and 2 as
            // 2.
            Assert.Equal("1,5", Fmt.Qty(1.5m));
            Assert.Equal("2", Fmt.Qty(2m));
            Fmt.QtyDecimals = 0;
            // With no quantity decimals, 1.5 is shown rounded to 2.
            Assert.Equal("2", Fmt.Qty(1.5m));
        }
        finally { Fmt.PriceDecimals = 2; Fmt.QtyDecimals = 3; }
    }

    [Fact]
    public void Calc_ReadsCommaOrDot_AndWhatFmtWrites()
    {
        // Comma and dot both act as the decimal separator, and leading, trailing and grouping
        // spaces are ignored, so " 1 234.5 " reads as 1234.5.
        Assert.True(Calc.TryParse("12,50", out var a) && a == 12.50m);
        Assert.True(Calc.TryParse(" 1 234.5 ", out var b) && b == 1234.5m);
        Assert.True(Calc.TryParse("-3", out var c) && c == -3m);
        // Round trips: MoneyPlain(-123456) reads back as -1234.56, and PriceEdit's text reads back
        // to the same millionths.
        Assert.True(Calc.TryParse(Fmt.MoneyPlain(-123456), out var d) && d == -1234.56m);
        Assert.True(Calc.TryParse(Fmt.PriceEdit(1234567), out var e) && Micro.FromEuro(e) == 1234567);
        // Empty text, a second separator and trailing letters are each rejected.
        Assert.False(Calc.TryParse("", out _));
        Assert.False(Calc.TryParse("1,2,3", out _));
        Assert.False(Calc.TryParse("12 лв", out _));
    }

    [Fact]
    public void Micro_LineAmountsRoundHalfAwayFromZero_AndOnlySixDecimalsAreKept()
    {
        // LineCents multiplies quantity by unit price and rounds half away from zero. So 0.5 x 1
        // cent gives 1, -0.5 gives -1, and 1.234 x 2.99 = 3.68966 gives 369.
        Assert.Equal(1, Micro.LineCents(0.5m, Micro.FromCents(1)));
        Assert.Equal(-1, Micro.LineCents(-0.5m, Micro.FromCents(1)));
        Assert.Equal(369, Micro.LineCents(1.234m, Micro.FromEuro(2.99m)));
        // 1.005 euro is 100.5 cents, which rounds up to 101.
        Assert.Equal(101, Micro.ToCents(Micro.FromEuro(1.005m)));
        // A seventh decimal makes a value unrepresentable, and so does a size of 10^13.
        Assert.True(Micro.IsRepresentable(1.123456m));
        Assert.False(Micro.IsRepresentable(1.1234567m));
        Assert.False(Micro.IsRepresentable(10000000000000m));
    }

    [Fact]
    public void PriceMath_SplitsVatBothWays()
    {
        // NetCents divides the gross by 1 + rate. So 999 / 1.09 = 916.5 rounds to 917, and 1 cent
        // at 20% still gives 1.
        Assert.Equal(100, PriceMath.NetCents(120, 20));
        Assert.Equal(120, PriceMath.GrossCents(100, 20));
        Assert.Equal(917, PriceMath.NetCents(999, 9));
        Assert.Equal(1, PriceMath.NetCents(1, 20));
    }

    [Fact]
    public void PriceMath_MarkupAndThePriceForIt()
    {
        // Markup is (price - cost) / cost in percent: cost 300 and price 399 give 33. A zero cost
        // gives null instead of a division.
        Assert.Equal(50m, PriceMath.Markup(100, Micro.FromCents(150)));
        Assert.Equal(33m, PriceMath.Markup(300, Micro.FromCents(399)));
        Assert.Null(PriceMath.Markup(0, Micro.FromCents(150)));
        // PriceMicroForMarkup goes the other way: 333 x 1.10 = 366.3 cents becomes 366.
        Assert.Equal(Micro.FromCents(399), PriceMath.PriceMicroForMarkup(300, 33m));
        Assert.Equal(Micro.FromCents(366), PriceMath.PriceMicroForMarkup(333, 10m));
    }

    [Fact]
    public void Units_KnownSpellingsMeetOnOneName()
    {
        // Normalize trims and ignores case, so spellings such as " kg " and "PCS" meet on one
        // name.
        Assert.Equal(Units.Kg, Units.Normalize(" kg "));
        Assert.Equal("бр.", Units.Normalize("PCS"));
        Assert.Equal("л", Units.Normalize(" л"));
        Assert.True(Units.IsWeight("кг.") && Units.IsWeight("kg"));
        Assert.False(Units.IsWeight("бр"));
        Assert.True(Units.IsCountable("бр"));
        // Among these units only the piece unit counts as countable; weight, litre and null do
        // not.
        Assert.False(Units.IsCountable("кг") || Units.IsCountable(null) || Units.IsCountable("л"));
    }

    [Fact]
    public void TextSafety_KeepsOnlyWhatTheFiscalDevicePrints()
    {
        const string raw = "Кафе\u200B  «Арабика»\tcafé";
        // CleanName drops the zero-width space and the é, turns the tab into a space and squeezes
        // repeated spaces, while keeping « » and №.
        Assert.Equal("Кафе «Арабика» caf", TextSafety.CleanName(raw));
        Assert.True(TextSafety.NeedsCleaning(raw));
        Assert.False(TextSafety.NeedsCleaning("Хляб №1 - 500 г "));
        // Visible writes an invisible character as its [U+XXXX] code.
        Assert.Equal("a[U+200B]b", TextSafety.Visible("a\u200Bb"));
    }
}
