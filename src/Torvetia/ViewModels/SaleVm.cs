/*
 * Supports the sale screen with several small pieces. Methods turn an on-screen sale line into
 * price-rule, print, fiscal and table-order records. String constants hold the screen-layout
 * setting values. A natural comparer orders codes with numbers inside them. SaleLineVm works out
 * gross, discount and total for each line on every read, and its setters call the Set and Raise
 * methods of ViewModelBase, so bound totals and display texts refresh only when a value actually
 * changes. RelayCommand runs the commands the views bind to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Printing;
using Torvetia.Fiscal;
using Torvetia.Extensions;

namespace Torvetia.ViewModels
{
    public partial class SaleViewModel : ViewModelBase, ISaleHost
    {
        /// <summary>Редът, по който работят правилата на цените; Tag носи реда на екрана.</summary>
        private static PriceRuleLine ToPriceRuleLine(SaleLineVm l)
        {
            // GrossCents is quantity times unit price with no discount taken off, so the rules
            // always see the undiscounted amount.
            return new PriceRuleLine { Tag = l, ItemId = l.Item.Id, GroupId = l.Item.GroupId, Qty = l.Qty, GrossCents = l.GrossCents, VatRatePercent = l.Item.VatRatePercent };
        }

        /// <summary>Числовият код; нечисловите кодове отиват след тях.</summary>
        private static long ParseItemCode(Item i)
        {
            long n;
            // NumberStyles.None accepts only digits, with no sign, spaces or separators. For
            // example, "0042" gives 42, but "-5", " 42", "12A", null and anything too large for a
            // long give long.MaxValue, which sorts after every numeric code.
            return long.TryParse(i.Code, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : long.MaxValue;
        }

        private static string CodeOrEmpty(Item i)
        {
            // A null code becomes "", so callers can use it as a sort key without checking for
            // null.
            return i.Code ?? "";
        }
    }

    /// <summary>Превръщанията на редовете и плащанията, които продажбата подава на LINQ.</summary>
    public sealed class DelegateCache
    {
        /// <summary>
        /// The methods keep no state, so one shared instance is enough.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        public IEnumerable<SalePayment> PrepaidPayments(ISaleExtension e) { return e.PrepaidPayments(); }
        public long PaymentCents(SalePayment p) { return p.AmountCents; }
        /// <summary>
        /// These three methods return the same AmountCents field.
        /// </summary>
        public long PaymentAmountCents(SalePayment p) { return p.AmountCents; }
        public long PaymentAmountInCents(SalePayment p) { return p.AmountCents; }
        public int PaymentKind(SalePayment p) { return p.Kind; }
        /// <summary>
        /// This is true only when Kind equals the Voucher member of PaymentKind cast to int.
        /// </summary>
        public bool IsKindTwoPayment(SalePayment p) { return p.Kind == (int)Torvetia.Core.Models.PaymentKind.Voucher; }

        public FiscalPrintLines.Line ToFiscalLine(SaleLine l)
        {
            // The discount is passed separately from the unit price, so the fiscal line carries
            // the gross price and the discount as two values.
            return new FiscalPrintLines.Line(l.FiscalName, l.VatLetter, l.UnitPriceMicro, l.Qty, l.DiscountCents);
        }

        public PrintSaleLine ToPrintLine(SaleLineVm l)
        {
            // It uses the item's plain Name, not DisplayName, so the sent marker and tag suffix
            // are left out and the note travels in its own field. TotalCents is the amount after
            // the line discount.
            return new PrintSaleLine { ItemId = l.Item.Id, GroupId = l.Item.GroupId, Name = l.Item.Name, Qty = l.Qty, UnitPriceMicro = l.UnitPriceMicro, TotalCents = l.TotalCents, Note = l.LineNote };
        }
        /// <summary>
        /// Receipt and kitchen lines are both built by the same mapping.
        /// </summary>
        public PrintSaleLine ToReceiptLine(SaleLineVm l) { return ToPrintLine(l); }
        public PrintSaleLine ToKitchenPrintLine(SaleLineVm l) { return ToPrintLine(l); }

        public TableOrderLine ToTableOrderLine(SaleLineVm l)
        {
            // Only the unit price is carried over, and none of the discount or price-rule fields
            // go into the order line.
            return new TableOrderLine { Id = l.OrderLineId, ItemId = l.Item.Id, Qty = l.Qty, UnitPriceMicro = l.UnitPriceMicro, Note = l.LineNote, SeatNo = l.SeatNo };
        }

        /// <summary>
        /// This picks lines not yet sent whose quantity is zero or negative.
        /// </summary>
        public bool IsUnsentNonPositive(SaleLineVm l) { return !l.Sent && l.Qty <= 0; }
        public bool IsNotSent(SaleLineVm l) { return !l.Sent; }
        public bool IsNotSentLine(SaleLineVm l) { return !l.Sent; }
        public long OrderLineIdOf(SaleLineVm l) { return l.OrderLineId; }
        /// <summary>
        /// A null Tag counts as having no reason.
        /// </summary>
        public bool HasParkReason(SaleLineVm l) { return l.Tag != null && !string.IsNullOrEmpty(l.Tag.NoParkReason); }
    }

    /// <summary>Стойностите на настройките за вида на екрана за продажба.</summary>
    public static class GroupsPositions
    {
        public const string Left = "left";
        public const string Right = "right";
    }

    public static class GroupsSizes
    {
        public const string Small = "small";
        public const string Normal = "normal";
        public const string Big = "big";
    }

    public static class TileModes
    {
        public const string Full = "full";
        public const string NameOnly = "name";
    }

    public static class PagingModes
    {
        public const string On = "on";
        public const string TouchOnly = "touch";
    }

    // The values that ToggleTileSort stores.
    public static class TileSorts
    {
        /// <summary>
        /// These values come from the string table, not from literals. ByTouch stores the same
        /// value as a false setting and ByName the same value as a true one.
        /// </summary>
        public static string ByTouch => global::App.Resources.StringTable.SettingFalse();
        public static string ByName => global::App.Resources.StringTable.SettingTrue();
    }

    /// <summary>Ключовете на четките в ресурсите на приложението (App.xaml).</summary>
    public static class StructThemeKeys
    {
        /// <summary>
        /// The values are resource keys that differ from the constant names, for example TextMuted
        /// looks up "InkSoft".
        /// </summary>
        public const string TextMuted = "InkSoft";
        public const string AccentOrange = "Accent";
    }

    public static class FormTexts
    {
        public const string KitchenTitle = "Кочан";
        /// <summary>Действието, чиято клавиша избира контрагент.</summary>
        public static string NoPartner { get { return global::App.Resources.StringTable.ActionPartner(); } }
    }

    /// <summary>Един ред от продажбата.</summary>
    public class SaleLineVm : ViewModelBase
    {
        /// <summary>
        /// Item, UnitPriceMicro, ShowShortCode, OrderLineId, SeatNo and Tag assign their fields
        /// directly and raise no PropertyChanged, so bindings do not refresh when only these
        /// change.
        /// </summary>
        private decimal _qty;
        private bool _marked;
        private Item _item;
        private long _unitPriceMicro;
        private bool _shortCode;
        private long _orderLineId;
        private bool _sent;
        private string _lineNote;
        private int? _seatNo;
        private SaleLineTag _tag;

        public Item Item
        {
            get { return _item; }
            set { _item = value; }
        }

        public long UnitPriceMicro
        {
            get { return _unitPriceMicro; }
            set { _unitPriceMicro = value; }
        }

        public bool ShowShortCode
        {
            get { return _shortCode; }
            set { _shortCode = value; }
        }

        /// <summary>Id на реда в изнесена касова поръчка.</summary>
        public long OrderLineId
        {
            get { return _orderLineId; }
            set { _orderLineId = value; }
        }

        /// <summary>Реда е изпратен към кухнята — не се трие и не се добавя към при нова поръчка.</summary>
        public bool Sent
        {
            get { return _sent; }
            set
            {
                // Set returns false when the value is unchanged, so DisplayName is raised only on
                // a real change.
                if (Set(ref _sent, value))
                {
                    Raise("DisplayName");
                }
            }
        }

        /// <summary>Свободен текст към реда (напр. "без лук").</summary>
        public string LineNote
        {
            get { return _lineNote; }
            set
            {
                if (Set(ref _lineNote, value))
                {
                    Raise("DisplayName");
                }
            }
        }

        public int? SeatNo
        {
            get { return _seatNo; }
            set { _seatNo = value; }
        }

        public SaleLineTag Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public string StockText
        {
            get { return _stockText; }
            set { Set(ref _stockText, value); }
        }
        private string _stockText;

        public bool StockNegative
        {
            get { return _stockNegative; }
            set { Set(ref _stockNegative, value); }
        }
        private bool _stockNegative;

        public decimal Qty
        {
            get { return _qty; }
            set
            {
                // A change in quantity also moves the gross and the total, so those dependent
                // properties are raised here.
                if (Set(ref _qty, value))
                {
                    Raise("GrossCents");
                    Raise("TotalText");
                    Raise("TotalCents");
                }
            }
        }

        public bool IsMarked
        {
            get { return _marked; }
            set { Set(ref _marked, value); }
        }

        /// <summary>
        /// This is worked out from Qty and UnitPriceMicro on each read, and nothing is cached.
        /// </summary>
        public long GrossCents { get { return Micro.LineCents(Qty, UnitPriceMicro); } }

        public long DiscountCents
        {
            get { return _discountCents; }
            set
            {
                // A change in discount alters the total and both discount display values.
                if (Set(ref _discountCents, value))
                {
                    Raise("TotalText");
                    Raise("TotalCents");
                    Raise("HasDiscount");
                    Raise("DiscountText");
                }
            }
        }
        private long _discountCents;

        public int? PriceRuleId { get; set; }
        public decimal ManualDiscountPct { get; set; }
        public string ManualDiscountBy { get; set; }
        public string PriceRuleName
        {
            get { return _priceRuleName; }
            // Only DiscountText shows the rule name, so only it is refreshed.
            set { if (Set(ref _priceRuleName, value)) Raise("DiscountText"); }
        }
        private string _priceRuleName;

        /// <summary>
        /// A zero or negative discount counts as no discount.
        /// </summary>
        public bool HasDiscount { get { return DiscountCents > 0; } }
        public string DiscountText
        {
            get
            {
                // For example, a discount of 150 under rule "Promo" gives "−" + Money.Text(150) +
                // " · Promo". A null rule name leaves just the trailing separator.
                if (DiscountCents <= 0) return "";
                return "−" + Money.Text(DiscountCents) + " · " + PriceRuleName;
            }
        }

        /// <summary>
        /// This is not clamped, so a discount larger than the gross gives a negative total.
        /// </summary>
        public long TotalCents { get { return GrossCents - DiscountCents; } }

        public string DisplayName
        {
            get
            {
                // Item must not be null. The parts are added in a fixed order: code and name, then
                // the sent marker as a prefix, then the trimmed note, then the tag suffix. For
                // example, code "12", name "Coffee", sent, note " no sugar " gives "● 12 · Coffee
                // — no sugar".
                string n = ShowShortCode ? Item.Code + " · " + Item.Name : Item.Name;
                if (Sent) n = "● " + n;
                if (!string.IsNullOrWhiteSpace(LineNote)) n = n + " — " + LineNote.Trim();
                if (Tag != null && !string.IsNullOrEmpty(Tag.DisplaySuffix))
                    n = n + " — " + Tag.DisplaySuffix;
                return n;
            }
        }

        public string VatText
        {
            // The cast to int drops any fractional part of the rate, so 9.5 would show as 9.
            get { return Item.VatLetter + ((int)Item.VatRatePercent).ToString() + " %"; }
        }

        public string QtyPriceText
        {
            get { return Fmt.Qty(Qty) + " / " + Fmt.Price(UnitPriceMicro); }
        }
        public string QtyText { get { return Fmt.Qty(Qty); } }
        public string PriceText { get { return "Цена: " + Fmt.Price(UnitPriceMicro); } }
        public string TotalText { get { return Money.Text(TotalCents); } }
    }

    /// <summary>Плочка за бърз достъп до група на касата.</summary>
    public class GroupTile : ViewModelBase
    {
        private readonly Group _group;
        private readonly int _childCount;
        private bool _current;

        /// <summary>
        /// A childCount of 0, the default, means no subgroups, and then HasChildren is false and
        /// ChildCountText is empty.
        /// </summary>
        public GroupTile(Group g, int childCount = 0)
        {
            _group = g;
            _childCount = childCount;
        }

        public Group Group
        {
            get { return _group; }
        }

        public string Name
        {
            get { return _group.Name; }
        }

        public int ChildCount
        {
            get { return _childCount; }
        }

        public bool HasChildren
        {
            get { return _childCount > 0; }
        }

        public string ChildCountText
        {
            get { return _childCount > 0 ? (_childCount.ToString() + " подгрупи") : ""; }
        }

        public bool IsCurrent
        {
            get { return _current; }
            set { Set(ref _current, value); }
        }
    }

    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();

        public int Compare(string a, string b)
        {
            // Null is treated as "", so null and "" compare equal.
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // When both positions hold a digit, each side's whole run of digits is read and
                // the two runs are compared as numbers.
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int i0 = i, j0 = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are removed, so "007" and "7" count as equal, and the
                    // comparison carries on after both runs.
                    string na = a.Substring(i0, i - i0).TrimStart('0');
                    string nb = b.Substring(j0, j - j0).TrimStart('0');
                    // After trimming, the longer run is the larger number and equal lengths are
                    // compared digit by digit. No parsing is done, so long runs cannot overflow.
                    // For example, "file9" against "file10" compares "9" with "10", and the
                    // shorter run sorts first.
                    int c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    // Characters that are not digits are compared one at a time, using the current
                    // culture and ignoring case.
                    int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // Once either string runs out, the one with more characters left sorts later, so "a"
            // comes before "a1". "a07" and "a7" end up equal.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }

    public sealed class SaleClosedEventArgs : EventArgs
    {
        public long TotalCents { get; set; }
        public bool Cash { get; set; }
        public long ChangeCents { get; set; }
    }

    public static class Money
    {
        public static string Text(long cents)
        {
            return Fmt.Money(cents);
        }
    }

    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Raise([CallerMemberName] string name = null)
        {
            // The handler is copied to a local first, so a subscriber removed between the check
            // and the call cannot cause a null call.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null)
            {
                h(this, new PropertyChangedEventArgs(name));
            }
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // The static Equals handles nulls, and an unchanged value returns false so callers can
            // skip the notifications that depend on it.
            if (Equals(field, value)) return false;
            field = value;
            // CallerMemberName fills in the name of the property whose setter called Set.
            Raise(name);
            return true;
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Subscriptions are passed on to WPF's CommandManager.RequerySuggested, which asks
            // again whenever WPF judges that input may have changed. No method here raises the
            // event by hand.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // A null predicate means the command can always run.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            // Execute does not check CanExecute first, so a direct call runs the action
            // regardless.
            _execute(parameter);
        }
    }
}
