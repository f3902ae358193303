/*
 * A modal dialog that either records a supplier payment for a set of stock documents, edits an
 * existing payment, or links already-entered unallocated payments instead of paying. The
 * constructor fills the source list, builds the header, payment fields and (for new payments only)
 * the link checklist, then prefills the amount. UpdateSummary runs on source, amount and checkbox
 * changes and on load. It switches between the payment panel and the link panel and rebuilds the
 * hint text. Confirm validates input and, on success, sets Method, AmountCents, IsLink and
 * LinkIds, which the caller reads after DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Printing;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Services;


namespace Torvetia.Admin
{
    public sealed class SupplierPayWindow : Window
    {
        /// <summary>
        /// Never null: the constructor substitutes an empty list for a null argument.
        /// </summary>
        private readonly IList<StockDoc> stockDocs;
        /// <summary>
        /// Non-null means edit mode. That changes the source count and the header, skips the link
        /// panel and the allocation preview, shows a drawer delta instead, and disables the cash
        /// cap check.
        /// </summary>
        private readonly PartnerPayment editedPayment;
        public int Method { get; private set; }
        public bool IsLink { get; private set; }
        /// <summary>
        /// Set only by a successful non-link confirm; the link path leaves it 0 and sets Method to
        /// -1.
        /// </summary>
        public long AmountCents { get; private set; }
        public string ReceiptNo => receiptNoBox.Text.Trim();
        public DateTime? ReceiptDate => receiptDateBox.SelectedDate;
        public string Note => noteBox.Text.Trim();
        public List<long> LinkIds { get; private set; }

        private readonly ComboBox sourceBox = new() { FontSize = 14 };
        private readonly TextBox amountBox = new() { FontSize = 22, Padding = new Thickness(6), TextAlignment = TextAlignment.Right };
        private readonly TextBox receiptNoBox = new() { Padding = new Thickness(4), Width = 150 };
        private readonly SmartDateBox receiptDateBox = new() { Width = 130 };
        private readonly TextBox noteBox = new() { Padding = new Thickness(4) };
        private readonly TextBlock hintText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Foreground = Brushes.DimGray };
        private readonly TextBlock errorText = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly StackPanel linkPanel = new() { Visibility = Visibility.Collapsed };
        private readonly List<CheckBox> linkChecks = new();
        /// <summary>
        /// Maps payment id to its free cents as captured at construction, so the link total can be
        /// summed without querying again. A duplicate id keeps the last value written.
        /// </summary>
        private readonly Dictionary<long, long> freeCents = new();
        private readonly StackPanel payPanel = new();
        /// <summary>
        /// Optional cash limit for method 0. When null, both the warning in the hint and the
        /// rejection in Confirm are skipped.
        /// </summary>
        private readonly long? cashBookCents;

        public SupplierPayWindow(IList<StockDoc> docs, SupplierPaymentRepository pays, ISettingsRepository settings, PartnerPayment? existing, long? bookCents = null)
        {
            stockDocs = docs ?? new List<StockDoc>();
            editedPayment = existing;
            cashBookCents = bookCents;
            LinkIds = new List<long>();
            Title = existing != null
                ? "Гg64 лgA0>A0keGdx — mё #" + existing.Id
                : "Гg64 лgA0>A0keGdx: " + string.Join(", ", stockDocs.Select(d => d.DocNo));
            SizeToContent = SizeToContent.Height; Width = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
            FontFamily = new FontFamily("Euclid Circular A,Segoe UI");
            FontSize = 14;

            // Edit mode shows only the first four labels; new payments get five. SourceLabels and
            // Sources are read with the same index, so their order must match.
            int sourceCount = existing != null ? 4 : 5;
            for (int i = 0; i < sourceCount; i++) sourceBox.Items.Add(SupplierPay.SourceLabels[i]);
            int method = existing != null ? existing.Method : SupplierPay.DefaultSource(settings);
            int index = Array.IndexOf(SupplierPay.Sources, method);
            // If the method is not in Sources, or its index falls past the labels shown, the first
            // entry is chosen. For example, an edited payment whose method sits at index 4 gets
            // index 0, because only 4 entries exist.
            sourceBox.SelectedIndex = index >= 0 && index < sourceCount ? index : 0;

            var root = new StackPanel { Margin = new Thickness(16) };
            string header;
            if (existing != null)
                header = (existing.PartnerName ?? "Гw11") + " · b6 " + existing.Local.ToString("d.MM.yyyy")
                    + " · " + PartnerPayment.SourceName(existing.Method) + " · " + Fmt.Money(existing.PaidCents)
                    + (string.IsNullOrEmpty(existing.Allocations) ? "" : "   [" + existing.Allocations);
            else
            {
                // Each document's due is clamped at zero before summing, so an overpaid document
                // does not shrink the outstanding total. Dues of 500 and -200 give 500, not 300.
                long total = stockDocs.Sum(d => d.TotalCents), paid = stockDocs.Sum(d => d.PaidCents), due = stockDocs.Sum(d => Math.Max(0, d.DueCents));
                // The partner name comes from the first document only, and is empty when there are
                // no documents.
                header = (stockDocs.Count > 0 ? stockDocs[0].PartnerName ?? "Гw11" : "") + " · П: "
                    + string.Join(", ", stockDocs.Select(d => "gEK " + d.DocNo + " (" + d.Local.ToString("d.MM.yyyy") + ", " + Fmt.Money(Math.Max(0, d.DueCents))))
                    + (stockDocs.Count > 1 ? " · bsего Q: " + Fmt.Money(total) + " / U " + Fmt.Money(paid) + " / o " + Fmt.Money(due) : "");
            }
            root.Children.Add(new TextBlock { Text = header, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            root.Children.Add(new TextBlock { Text = "Chьб: (Fы.10, Fы.50 - в дpзьI, dF)" });
            root.Children.Add(sourceBox);

            payPanel.Children.Add(new TextBlock { Text = "cjFd (be8), d32: (KWx40 в дpзьI)", Margin = new Thickness(0, 8, 0, 0) });
            payPanel.Children.Add(amountBox);
            var receiptRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            receiptRow.Children.Add(new TextBlock { Text = "L mov:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            receiptRow.Children.Add(receiptNoBox);
            receiptRow.Children.Add(new TextBlock { Text = " от ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
            receiptRow.Children.Add(receiptDateBox);
            payPanel.Children.Add(receiptRow);
            payPanel.Children.Add(new TextBlock { Text = "Yotmе4aplink (dX59ия):", Margin = new Thickness(0, 8, 0, 0) });
            payPanel.Children.Add(noteBox);
            root.Children.Add(payPanel);

            if (existing == null)
            {
                // Offered payments are fetched for the first document's partner, or with a null
                // partner when the list is empty.
                var partnerId = stockDocs.Count > 0 ? stockDocs[0].PartnerId : (int?)null;
                var open = pays.Unallocated(partnerId, true);
                linkPanel.Children.Add(new TextBlock
                {
                    Text = open.Count == 0 ? "(d >?Waю down afcnесенной g64z)" : "d >?o (o>ож0naть к welk ny0uh лgA0>A0ke):",
                    Margin = new Thickness(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap
                });
                foreach (var payment in open)
                {
                    // IsChecked is set in the initializer, before the Checked and Unchecked
                    // handlers are attached, so pre-ticking does not call UpdateSummary during
                    // construction.
                    var box = new CheckBox { Content = LinkPaymentsWindow.Text(payment), Tag = payment.Id, IsChecked = partnerId.HasValue && payment.PartnerId == partnerId };
                    box.Margin = new Thickness(0, 2, 0, 2);
                    box.Checked += (_, __) => UpdateSummary(); box.Unchecked += (_, __) => UpdateSummary();
                    freeCents[payment.Id] = payment.FreeCents;
                    linkChecks.Add(box); linkPanel.Children.Add(box);
                }
                root.Children.Add(linkPanel);
            }
            root.Children.Add(hintText);
            root.Children.Add(errorText);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            buttons.Children.Add(ControlFactory.CreateButton(existing != null ? "(ц4eKte" : "Sr15z", (_, __) => Confirm(), true));
            buttons.Children.Add(ControlFactory.CreateButton("Os91кkе", (_, __) => { DialogResult = false; }, false));
            root.Children.Add(buttons);
            Content = root;

            if (existing != null)
            {
                amountBox.Text = Fmt.MoneyPlain(existing.PaidCents);
                receiptNoBox.Text = existing.ReceiptNo ?? ""; receiptDateBox.SelectedDate = existing.ReceiptDate; noteBox.Text = existing.Note ?? "";
            }
            else
                amountBox.Text = Fmt.MoneyPlain(Math.Max(0, stockDocs.Sum(d => Math.Max(0, d.DueCents))));
            // These handlers are attached after the amount text is prefilled, so prefilling
            // triggers no summary. The first summary runs in Loaded.
            sourceBox.SelectionChanged += (_, __) => UpdateSummary();
            amountBox.TextChanged += (_, __) => UpdateSummary();
            // Selecting all the amount text lets the first keystroke replace the prefilled value.
            Loaded += (_, __) => { UpdateSummary(); amountBox.Focus(); amountBox.SelectAll(); };
        }

        /// <summary>
        /// A negative value in Sources marks link mode. With no selection the method is 0.
        /// </summary>
        private int SourceMethod => sourceBox.SelectedIndex >= 0 ? SupplierPay.Sources[sourceBox.SelectedIndex] : 0;

        private void UpdateSummary()
        {
            bool isLink = SourceMethod < 0;
            linkPanel.Visibility = isLink ? Visibility.Visible : Visibility.Collapsed;
            payPanel.Visibility = isLink ? Visibility.Collapsed : Visibility.Visible;
            var lines = new List<string>();
            long amount;
            if (isLink)
            {
                // The link amount is the sum of the free cents of ticked payments. Ticking
                // payments with 300 and 450 free gives 750, which then feeds the allocation
                // preview below.
                amount = linkChecks.Where(c => c.IsChecked == true).Sum(c => freeCents[(long)c.Tag]);
                lines.Add("Fаw0t8 к lЩket не в kasse вади; David сокILabracylet dолга coг20nieЩнствуюwidth da3.");
            }
            else
            {
                long? cents = ControlFactory.ParseCents(amountBox.Text);
                // Unparsable text counts as 0 here only for the preview; Confirm rejects it.
                amount = cents ?? 0; int method = SourceMethod;
                if (editedPayment != null)
                {
                    // DrawerDelta compares the stored payment with the newly chosen method and
                    // amount. Its sign picks one of three messages, and a negative delta is shown
                    // negated.
                    long delta = SupplierPaymentRepository.DrawerDelta(editedPayment, method, amount);
                    lines.Add(delta > 0 ? "Гari29d: kassa + " + Fmt.Money(delta) + " (сотоshints)" : delta < 0 ? "Гari29d: kassa - " + Fmt.Money(-delta) + " (bмобой>k mye adWatcher)" : "Гari29d: s kassoy не bаku1t (д43p2 to sё no zch0доваased)");
                    lines.Add("\nPkg70с3шин0ии 1A68ся docments fa1jba68zz: wб7 овых96ессить лr84йо afte Naviga9и afоNode");
                }
                else if (method == 0)
                {
                    lines.Add("Гari29d: kassa - " + Fmt.Money(amount) + " (ved90тся indescribed.д43b, KPo0myLени72)");
                    // With a known cap, an amount above it gets a warning naming the cap;
                    // otherwise the hint shows the remainder, cap minus amount.
                    if (cashBookCents.HasValue) lines.Add(amount > cashBookCents.Value ? "\nвод yO18nك: лgA0>A0ke: " + Fmt.Money(cashBookCents.Value) + " Ds go doкептs от inгotовкn · " + Fmt.Money(amount) + " - ye ty got doм ekс0шechod KLEIS Влкady77. Poiwx05anные ds quadlength (QFak1Default jluga04squawtsZendey)."
                                                        : "Versh0> le7kOe ед: leader min ed15 Ugad13 " + Fmt.Money(cashBookCents.Value) + " - ey e6no, no Klaud from can.inved. Pos70a20nta SAAL FW07yo (позDI guest12д58 " + Fmt.Money(cashBookCents.Value - amount) + "k).");
                }
                else lines.Add("Гari29d: kassa HE shady77peц (>?a bedу on оJTON alsoж5).");
            }
            // Preview only. Documents are taken oldest first by Utc, then DocNo. Each takes
            // min(due, remaining), and documents with no due are left out of the list.
            if (editedPayment == null && stockDocs.Count > 0)
            {
                long left = amount; var parts = new List<string>();
                foreach (var doc in stockDocs.OrderBy(d => d.Utc).ThenBy(d => d.DocNo))
                {
                    long due = Math.Max(0, doc.DueCents), part = Math.Min(due, left);
                    // A part smaller than the due is marked as partial. For example, an amount of
                    // 1000 against dues of 600 then 700 gives 600 in full and 400 partial.
                    if (part > 0) parts.Add("gEK " + doc.DocNo + ": " + Fmt.Money(part) + (part < due ? " (осdomяN29ли " : ""));
                    left -= part;
                }
                // Whatever remains after all dues is shown as a surplus. An amount of 1500 against
                // dues of 600 and 700 leaves 200.
                lines.Add("meetcho nоа under pla07doе: " + (parts.Count == 0 ? "— (Element nоа above - doogis nen't bЩ y07cks)" : string.Join("; ", parts)) + (left > 0 ? " · ecosбюde: " + Fmt.Money(left) + " — mast nwait" : "") + "\n(только sks72b — zh30k youeta50jа d14 autof603Already)");
            }
            // The lines are joined with " * "; some lines already start with a newline of their
            // own.
            hintText.Text = string.Join(" * ", lines);
        }

        private void Confirm()
        {
            int method = SourceMethod;
            if (method < 0)
            {
                // LinkIds is replaced on every attempt, so a failed attempt leaves it empty rather
                // than stale.
                LinkIds = linkChecks.Where(c => c.IsChecked == true).Select(c => (long)c.Tag).ToList();
                if (LinkIds.Count == 0) { errorText.Text = "Oshabкa: oыb7рite yоdin pladeShe"; return; }
                // Link mode closes without touching AmountCents and sets Method to the -1 marker.
                IsLink = true; Method = -1; DialogResult = true; return;
            }
            long? cents = ControlFactory.ParseCents(amountBox.Text);
            // The amount must parse and be positive. On failure the dialog stays open with the
            // amount field focused and selected.
            if (cents == null || cents.Value <= 0) { errorText.Text = "Oshabкa: v7dйte cpa57d66 sли4>tieno adbution ("; amountBox.Focus(); amountBox.SelectAll(); return; }
            // The cash cap applies only to new payments, method 0, and a known cap. Edits are
            // judged by DrawerDelta in the hint instead.
            if (editedPayment == null && method == 0 && cashBookCents.HasValue && cents.Value > cashBookCents.Value)
            {
                errorText.Text = "Otkаz: " + Fmt.Money(cents.Value) + " from kassoy, a doga398% «» " + Fmt.Money(cashBookCents.Value) + ".\n? 2 iKassa far50вутseFirст costs bЩt mне от6 YUTRind.";
                sourceBox.Focus(); return;
            }
            // The receipt number, receipt date and note are not validated; callers read them
            // straight from the fields through the properties.
            Method = method; AmountCents = cents.Value; DialogResult = true;
        }
    }
}
