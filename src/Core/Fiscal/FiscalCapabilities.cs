using System;

namespace Torvetia.Fiscal
{
    /// <summary>What a device can do and how wide it prints.</summary>
    public sealed class FiscalCapabilities
    {
        /// <summary>Characters per printed line.</summary>
        public int Columns { get; set; } = 32;

        /// <summary>The width was read from the device (not a model default).</summary>
        public bool ColumnsFromDevice { get; set; }

        /// <summary>The width is fixed from the settings: the device's own value no longer replaces it.</summary>
        public bool ColumnsLocked { get; set; }

        public int ItemNameMax { get; set; } = 22;
        public int FreeTextMax { get; set; } = 30;
        public bool CanReadSubtotal { get; set; }
        public bool SupportsServiceSlip { get; set; }
        public bool SupportsCreditPayment { get; set; }
        public FiscalRounding LineRounding { get; set; } = FiscalRounding.HalfUp;

        public void ApplyColumns(int columns, bool fromDevice)
        {
            if (ColumnsLocked || columns <= 0) return;
            Columns = columns;
            ColumnsFromDevice = fromDevice;
        }

        /// <summary>The item name as the device prints it: trimmed and cut to its limit.</summary>
        public static string ItemName(string name, int max)
        {
            name = (name ?? "").Trim();
            return max > 0 && name.Length > max ? name.Substring(0, max).TrimEnd() : name;
        }
    }

    /// <summary>How a device rounds a line's price × quantity to cents.</summary>
    public enum FiscalRounding
    {
        HalfUp,
        HalfEven,
        Down,
    }

    /// <summary>
    /// Finds a device's line rounding from what a few test sales added to the subtotal.
    /// </summary>
    public static class FiscalRoundingProbe
    {
        public sealed class Case
        {
            public Case(long priceCents, decimal qty) { PriceCents = priceCents; Qty = qty; }
            public long PriceCents { get; }
            public decimal Qty { get; }
        }

        /// <summary>0.25 × 0.5 = 0.125 tells half-up from the other two; 0.33 × 0.3 = 0.099 tells cutting off.</summary>
        public static readonly Case[] Cases = { new Case(25, 0.5m), new Case(33, 0.3m) };

        /// <summary>The one rule that gives every increment, or null when none or several do.</summary>
        public static FiscalRounding? Detect(long[] increments)
        {
            FiscalRounding? found = null;
            foreach (FiscalRounding rule in Enum.GetValues(typeof(FiscalRounding)))
            {
                bool fits = increments.Length == Cases.Length;
                for (int i = 0; fits && i < Cases.Length; i++)
                    fits = Round(Cases[i].PriceCents * Cases[i].Qty, rule) == increments[i];
                if (!fits) continue;
                if (found != null) return null;
                found = rule;
            }
            return found;
        }

        public static string Name(FiscalRounding rule)
        {
            switch (rule)
            {
                case FiscalRounding.HalfEven: return "половината към четно";
                case FiscalRounding.Down: return "отрязване";
                default: return "половината нагоре";
            }
        }

        /// <summary>Cents (with fractions) rounded to whole cents by the rule.</summary>
        public static long Round(decimal cents, FiscalRounding rule)
        {
            switch (rule)
            {
                case FiscalRounding.HalfEven: return (long)Math.Round(cents, MidpointRounding.ToEven);
                case FiscalRounding.Down: return (long)decimal.Truncate(cents);
                default: return (long)Math.Round(cents, MidpointRounding.AwayFromZero);
            }
        }
    }
}
