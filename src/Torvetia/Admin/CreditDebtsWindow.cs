/*
 * Lets an operator pay off a debtor's credit sales. The left grid lists the partners that
 * CreditRepository reports. Selecting one loads that partner's open debts into the right grid,
 * with every row ticked. The amount box is filled with the sum of the ticked balances unless the
 * operator has typed an amount, and each change rebuilds a repayment plan through
 * CreditRepository.Plan to preview it. Repaying runs the plan in a fixed order: first a cash-in on
 * the fiscal device with an optional printed slip, then the repayment record in the repository.
 * The window then reloads and keeps the same partner selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;

namespace Torvetia.Admin
{
    /// <summary>Окно погашения долгов дебиторов.</summary>
    public sealed class CreditDebtsWindow : Window
    {
        private readonly Db db;
        private readonly CreditRepository credit;
        private readonly ISettingsRepository settings;
        private readonly Torvetia.Core.Models.User user;
        /// <summary>
        /// The device is a factory, not an instance, so the device is only looked up when a
        /// repayment is made. It may be null, in which case Repay reports that no device is
        /// available.
        /// </summary>
        private readonly Func<IFiscalDevice> device;

        // сумма введена вручную — не перезаписывать её суммой выбранных долгов
        private bool manual;

        private readonly DataGrid partners = ControlFactory.CreateDataGrid(false);
        private readonly DataGrid debts = ControlFactory.CreateDataGrid(true);
        private readonly TextBox amountBox = new TextBox
        {
            FontSize = 22,
            Padding = new Thickness(6),
            TextAlignment = TextAlignment.Right,
            Width = 150,
        };
        private readonly TextBlock plan = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 0),
        };
        private readonly TextBlock status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        /// <summary>
        /// This is the list currently bound to the debts grid, and Chosen and Fill read it.
        /// LoadDebts replaces it with fresh rows and does not modify it in place.
        /// </summary>
        private List<DebtRow> debtRows = new List<DebtRow>();

        /// <summary>
        /// When partnerId matches a listed partner, that partner is preselected; otherwise the
        /// first partner is selected.
        /// </summary>
        public CreditDebtsWindow(Db db, ISettingsRepository settings, Torvetia.Core.Models.User user,
            Func<IFiscalDevice> device, int? partnerId = null)
        {
            this.db = db;
            credit = new CreditRepository(db);
            this.settings = settings;
            this.user = user;
            this.device = device;

            Title = StringTable.CreditDebtsTitle();
            Width = 980;
            Height = 600;
            MinWidth = 760;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(StringTable.CachedString174());
            FontSize = 14;
            // FindResource throws if the key is missing, so the window then keeps its default
            // background.
            try { Background = (Brush)Application.Current.FindResource(StringTable.StringAt527()); }
            catch (Exception) { }

            partners.Columns.Add(ControlFactory.CreateTextColumn(StringTable.PartnerHeader(), StringTable.StringAt576(), 0, false, true, null));
            partners.Columns.Add(ControlFactory.CreateTextColumn(StringTable.DueHeader(), StringTable.DuePath(), 90, true, true, null));
            partners.Columns.Add(ControlFactory.CreateTextColumn(StringTable.SalesHeader(), StringTable.SalesPath(), 60, true, true, null));
            partners.Columns.Add(ControlFactory.CreateTextColumn(StringTable.OldestHeader(), StringTable.OldestPath(), 90, false, true, null));
            // Single selection keeps Current to one partner, and every plan and repayment is built
            // for that partner alone.
            partners.SelectionMode = DataGridSelectionMode.Single;
            partners.SelectionChanged += OnPartnerChanged;

            debts.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = StringTable.PayHeader(),
                Width = new DataGridLength(36),
                Binding = new System.Windows.Data.Binding(StringTable.SelectedPath())
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                },
            });
            debts.Columns.Add(ControlFactory.CreateTextColumn(StringTable.StringAt697(), StringTable.ReceiptPath(), 80, false, true, null));
            debts.Columns.Add(ControlFactory.CreateTextColumn(StringTable.WhenHeader(), StringTable.WhenPath(), 140, false, true, null));
            debts.Columns.Add(ControlFactory.CreateTextColumn(StringTable.CreditHeader(), StringTable.CreditPath(), 90, true, true, null));
            debts.Columns.Add(ControlFactory.CreateTextColumn(StringTable.PaidHeader(), StringTable.PaidPath(), 90, true, true, null));
            debts.Columns.Add(ControlFactory.CreateTextColumn(StringTable.RemainingHeader(), StringTable.DuePath(), 90, true, true, null));

            var grid = new Grid { Margin = new Thickness(12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var left = new DockPanel();
            var lLabel = new TextBlock
            {
                Text = StringTable.DebtorsLabel(),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            DockPanel.SetDock(lLabel, Dock.Top);
            left.Children.Add(lLabel);
            left.Children.Add(partners);
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            var right = new DockPanel();
            var rLabel = new TextBlock
            {
                Text = StringTable.DebtsLabel(),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            DockPanel.SetDock(rLabel, Dock.Top);
            right.Children.Add(rLabel);

            var repay = new StackPanel();
            var amount = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            amount.Children.Add(new TextBlock
            {
                Text = StringTable.AmountLabel(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
            amount.Children.Add(amountBox);
            var allBtn = ControlFactory.CreateButton(StringTable.AllButton(), OnAll, false);
            allBtn.Margin = new Thickness(10, 0, 0, 0);
            amount.Children.Add(allBtn);
            repay.Children.Add(amount);
            repay.Children.Add(plan);
            repay.Children.Add(status);
            var bottom = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            bottom.Children.Add(ControlFactory.CreateButton(StringTable.RepayButton(), OnRepay, true));
            bottom.Children.Add(ControlFactory.CreateButton(StringTable.CachedString143(), OnClose, false));
            repay.Children.Add(bottom);
            // Docking the repay panel at the bottom before adding the debts grid lets the grid, as
            // the last child, fill the space that is left.
            DockPanel.SetDock(repay, Dock.Bottom);

            right.Children.Add(repay);
            right.Children.Add(debts);
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            Content = grid;

            // The handler is attached after the layout is built, so it is not triggered while the
            // controls are being created.
            amountBox.TextChanged += OnAmountTyped;
            Reload(partnerId);
        }

        /// <summary>
        /// This is null when the partner list is empty or nothing is selected, and Plan and Recalc
        /// check for that case.
        /// </summary>
        private PartnerRow Current => partners.SelectedItem as PartnerRow;

        /// <summary>
        /// Setting SelectedItem raises SelectionChanged, which calls LoadDebts. Because the rows
        /// are new objects, a reload with partners present re-selects and reloads the debts.
        /// </summary>
        private void Reload(int? pick = null)
        {
            var rows = credit.Partners().Select(p => new PartnerRow { P = p }).ToList();
            partners.ItemsSource = rows;
            // When pick is null or no longer in the list (for example, after its debt is fully
            // paid), the selection falls back to the first row.
            var hit = pick == null ? null : rows.FirstOrDefault(r => r.P.PartnerId == pick.Value);
            partners.SelectedItem = hit ?? rows.FirstOrDefault();
            // When no partners remain, the selection change has already emptied the debts through
            // LoadDebts. This block then overwrites the plan text with the no-debtors message.
            if (rows.Count == 0)
            {
                debts.ItemsSource = null;
                debtRows = new List<DebtRow>();
                amountBox.Text = StringTable.CachedString19();
                plan.Text = StringTable.NoDebtorsText();
            }
        }

        /// <summary>
        /// This runs on every partner selection change. With no partner it yields an empty list, so
        /// Plan later reports that nothing was chosen.
        /// </summary>
        private void LoadDebts()
        {
            var c = Current;
            debtRows = c == null
                ? new List<DebtRow>()
                : credit.Debts(c.P.PartnerId, true).Select(d => new DebtRow { D = d }).ToList();
            // Each new row reports its checkbox changes to Checked, so ticking or unticking a debt
            // refreshes the amount and plan.
            foreach (var r in debtRows) r.PropertyChanged += Checked;
            debts.ItemsSource = debtRows;
            // Switching partner drops any amount typed for the previous partner.
            manual = false;
            Fill();
        }

        /// <summary>
        /// This is re-evaluated on each access, so it reflects the checkbox states at the moment
        /// Plan or Fill runs.
        /// </summary>
        private List<DebtRow> Chosen => debtRows.Where(r => r.Selected).ToList();

        /// <summary>
        /// When the amount was not typed by hand, it becomes the sum of DueCents over the ticked
        /// rows. For example, balances of 120.00 and 80.00 give 200.00. Setting the text also
        /// raises OnAmountTyped.
        /// </summary>
        private void Fill()
        {
            if (!manual)
                amountBox.Text = Fmt.MoneyPlain(Chosen.Sum(r => r.D.DueCents));
            Recalc();
        }

        /// <summary>
        /// The checks run in order: partner, at least one ticked debt, then a positive parsed
        /// amount. The first failure sets message and returns null, and a repository exception is
        /// turned into its message.
        /// </summary>
        private CreditRepayPlan Plan(out string message)
        {
            message = null;
            var partner = Current;
            if (partner == null) { message = StringTable.NoPartnerMessage(); return null; }
            var pick = Chosen;
            if (pick.Count == 0) { message = StringTable.NoDebtsMessage(); return null; }
            // An amount that does not parse gives null, and zero or a negative amount is also
            // rejected here.
            var cents = ControlFactory.ParseCents(amountBox.Text);
            if (cents == null || cents.Value <= 0) { message = StringTable.BadAmountMessage(); return null; }
            // Only the sale ids of the ticked debts are passed. How the amount is spread across
            // them is decided by CreditRepository.Plan.
            try { return credit.Plan(partner.P.PartnerId, cents.Value, pick.Select(r => r.D.SaleId).ToList()); }
            catch (Exception ex) { message = ex.Message; return null; }
        }

        /// <summary>
        /// Rebuilds the preview text after any change to the partner, the ticks or the amount.
        /// </summary>
        private void Recalc()
        {
            string message;
            var p = Plan(out message);
            // Firebrick marks a failure message from Repay, so any edit after a failure clears it.
            // A green success message stays until the next attempt.
            if (status.Foreground == Brushes.Firebrick) status.Text = StringTable.CachedString19();
            if (p == null)
            {
                // With no partner at all, the plan area shows fixed text instead of a validation
                // message.
                this.plan.Text = Current == null ? StringTable.CachedString19() : message;
                return;
            }
            // Each part shows its receipt and the amount applied to it, with a partial marker when
            // that amount is below the debt's balance. The total and the partner balance after
            // payment follow.
            this.plan.Text = StringTable.PlanPrefix() + string.Join(StringTable.PlanSeparator(), p.Parts.Select(x =>
                     x.Debt.ReceiptText + StringTable.CachedString254()
                     + Fmt.Money(x.Cents)
                     + (x.Cents < x.Debt.DueCents ? StringTable.PartialSuffix() : StringTable.CachedString19())))
                 + StringTable.PlanTotalPrefix() + Fmt.Money(p.AmountCents)
                 + StringTable.PlanBalancePrefix() + Fmt.Money(p.BalanceAfter) + StringTable.CachedString224();
        }

        /// <summary>Приходно-кассовый ордер под рулон КСА.</summary>
        public static List<string> RepaySlip(string partner, CreditRepayPlan plan, int width)
        {
            // Right-aligns a money value in a line of the given width. If the label does not fit,
            // it is cut to width − sum length − 1. For example, with width 30, a 7-character sum
            // and a 25-character label, 25+1+7=33 > 30, so the label is cut to 22 characters and
            // padded with 1 space.
            Func<string, long, string> row = (left, cents) =>
            {
                var sum = Fmt.MoneyPlain(cents);
                // Math.Max stops the Substring length from going negative when the sum alone is
                // nearly as wide as the line.
                if (left.Length + 1 + sum.Length > width)
                    left = left.Substring(0, Math.Max(0, width - sum.Length - 1));
                return left + new string(' ', width - left.Length - sum.Length) + sum;
            };
            var lines = new List<string> {StringTable.SlipTitle(), StringTable.SlipPartnerPrefix() + partner};
            foreach (var part in plan.Parts)
            {
                // Debts with a receipt number are labelled by it; the others are labelled by their
                // sale number.
                var nr = part.Debt.ReceiptNo.HasValue
                    ? StringTable.ReceiptPrefix() + part.Debt.ReceiptNo.Value
                    : StringTable.SalePrefix() + part.Debt.SaleNo;
                lines.Add(row(nr + StringTable.CachedString39() + part.Debt.Local.ToString(StringTable.SlipDateFormat()), part.Cents));
                // A partial payment adds a line with what stays owed. For example, a balance of
                // 500.00 paid with 200.00 prints 300.00 remaining.
                if (part.Cents < part.Debt.DueCents)
                    lines.Add(row(StringTable.SlipRemainingPrefix() + nr.ToLower(), part.Debt.DueCents - part.Cents));
            }
            lines.Add(row(StringTable.SlipTotalLabel(), plan.AmountCents));
            lines.Add(row(StringTable.SlipBalanceLabel(), plan.BalanceAfter));
            return lines;
        }

        /// <summary>
        /// The device step and the repository step are separate. A failure at the device stops the
        /// repayment before anything is recorded, and a failure in CreditRepository.Repay happens
        /// after the cash has already gone through the device.
        /// </summary>
        private void Repay()
        {
            // Everything written to status before success counts as an error, so Recalc will clear
            // it on the next edit.
            status.Foreground = Brushes.Firebrick;
            string message;
            var plan = this.Plan(out message);
            if (plan == null)
            {
                status.Text = message;
                return;
            }
            var partner = Current.P;
            // These receipt references are reused in the device comment, the repayment note and
            // the success text.
            var slip = string.Join(StringTable.CachedString251(), plan.Parts.Select(p => p.Debt.ReceiptNo.HasValue
                ? p.Debt.ReceiptNo.Value.ToString()
                : StringTable.StringAt3826() + p.Debt.SaleNo));
            var comment = StringTable.CashCommentPrefix() + partner.Name + StringTable.CashCommentReceipts() + slip + StringTable.CashCommentBalance() + Fmt.MoneyPlain(plan.BalanceAfter);

            try
            {
                // Any failure from here to the cash-in, including a missing device, lands in the
                // catch below, and no repayment is recorded.
                var dev = device != null ? device() : null;
                if (dev == null)
                    throw new InvalidOperationException(StringTable.NoDeviceMessage());
                // The slip width is the smaller of the device's free-text limit and its column
                // count. For example, 40 and 32 give 32; a result under 24, such as 20, is
                // replaced by 30. With no capabilities reported, 30 is used.
                var width = dev.Capabilities != null
                    ? Math.Min(dev.Capabilities.FreeTextMax, dev.Capabilities.Columns)
                    : 30;
                var slipLines = RepaySlip(partner.Name, plan, width < 24 ? 30 : width);
                // CashFlowUi.Check runs before the cash-in, so an exception from it stops the
                // repayment before any cash is registered.
                CashFlowUi.Check(this, dev, new CashBookRepository(db), new KochanRepository(db), settings, user,
                    StringTable.CashCheckPrefix() + partner.Name + StringTable.CashCheckAmount() + Fmt.Money(plan.AmountCents));
                // Devices that accept text get the amount together with the partner and receipt
                // comment; other devices get a plain service cash-in of the amount.
                if (dev is IServiceCashText text) text.ServiceCash(plan.AmountCents, comment);
                else dev.ServiceCashIn(plan.AmountCents);
                // приходно-кассовый ордер под рулон КСА; квитанция не должна срывать проведение
                if (dev.Capabilities != null && dev.Capabilities.SupportsServiceSlip)
                {
                    try { dev.PrintServiceSlip(slipLines, null); }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, StringTable.CashErrorPrefix() + ex.Message + StringTable.CashErrorSuffix(),
                    StringTable.WarningCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This runs only after the device accepted the cash-in.
            try { credit.Repay(partner.PartnerId, plan, user.Id, StringTable.RepayNotePrefix() + partner.Name + StringTable.RepayNoteReceipts() + slip, null); }
            catch (Exception ex)
            {
                // The amount is repeated here because by this point the device has already taken
                // it, even though the repayment was not recorded.
                MessageBox.Show(this, StringTable.RepayErrorPrefix() + ex.Message + StringTable.RepayErrorAmount() + Fmt.Money(plan.AmountCents) + StringTable.RepayErrorSuffix(),
                    StringTable.WarningCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The success text is built from the plan that was just carried out, before Reload
            // replaces the rows.
            var done = partner.Name + StringTable.DonePaid() + Fmt.Money(plan.AmountCents) + StringTable.DoneReceipts() + slip + StringTable.DoneBalance() + Fmt.Money(plan.BalanceAfter)
                + StringTable.CachedString224();
            // Reload triggers Recalc while the status is still Firebrick, which clears it. That is
            // why the green text is set only after Reload.
            Reload(partner.PartnerId);
            status.Foreground = Brushes.SeaGreen;
            status.Text = done;
        }

        private void OnPartnerChanged(object sender, SelectionChangedEventArgs e) { LoadDebts(); }
        /// <summary>
        /// Puts the amount back to the sum of the ticked debts, discarding a typed value.
        /// </summary>
        private void OnAll(object sender, RoutedEventArgs e) { manual = false; Fill(); }
        private void OnRepay(object sender, RoutedEventArgs e) { Repay(); }
        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
        /// <summary>
        /// Changes made in code, such as Fill setting the text, also arrive here. They only
        /// recalculate and do not set manual unless focus is inside the box.
        /// </summary>
        private void OnAmountTyped(object sender, TextChangedEventArgs e)
        {
            // Only edits made while the box has keyboard focus count as a hand-typed amount.
            if (amountBox.IsKeyboardFocusWithin) manual = true;
            Recalc();
        }
        /// <summary>
        /// Any property change on a debt row, including a checkbox toggle, discards a typed amount
        /// and recomputes from the ticks.
        /// </summary>
        private void Checked(object sender, PropertyChangedEventArgs e) { manual = false; Fill(); }

        /// <summary>Строка дебитора.</summary>
        public sealed class PartnerRow
        {
            public CreditPartner P;

            public string Name { get { return P.Name; } }

            public string Due { get { return Fmt.Money(P.DueCents); } }

            public long Sales { get { return P.Sales; } }

            /// <summary>
            /// OldestUtc is read as UTC in the invariant culture and shown in local time. A missing
            /// or unparsable value shows fixed text instead.
            /// </summary>
            public string Oldest
            {
                get
                {
                    DateTime t;
                    return DateTime.TryParse(P.OldestUtc, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)
                        ? t.ToLocalTime().ToString(StringTable.CachedString11())
                        : StringTable.CachedString19();
                }
            }
        }

        /// <summary>Строка долга: выбор для оплаты.</summary>
        public sealed class DebtRow : INotifyPropertyChanged
        {
            public CreditDebt D;

            /// <summary>
            /// Starting as true means every debt of a newly chosen partner is ticked, so the
            /// default amount is the partner's full balance.
            /// </summary>
            private bool selected = true;

            public bool Selected
            {
                get { return selected; }
                // The event is raised on every set, even when the value is the same, and the
                // window answers each one by refilling.
                set { selected = value; var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(StringTable.SelectedPath())); }
            }

            public string Receipt { get { return D.ReceiptNo == null ? StringTable.StringAt382() : D.ReceiptNo.Value.ToString(); } }
            public string When { get { return D.Local.ToString(StringTable.CachedString7()); } }
            public string Credit { get { return Fmt.MoneyPlain(D.CreditCents); } }
            /// <summary>
            /// A debt with nothing paid yet shows fixed text instead of a zero amount.
            /// </summary>
            public string Paid { get { return D.PaidCents == 0 ? StringTable.CachedString19() : Fmt.MoneyPlain(D.PaidCents); } }
            public string Due { get { return Fmt.MoneyPlain(D.DueCents); } }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
