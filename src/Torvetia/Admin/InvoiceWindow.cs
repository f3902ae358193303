/*
 * Links a supplier invoice to a set of checked delivery documents and compares the invoice's
 * declared paid amount with the sum of those deliveries. The constructor loads any saved invoice,
 * builds the layout and calls Reload, which fills the shared `all` list and the `checks`
 * checkboxes. SelectedDocs reads both of these, and UpdateBalance recomputes the difference
 * whenever a box or the amount text changes. Save, Reprice and PayNow each end by calling Reload
 * with the doc numbers they handled, then UpdateBalance, so the same deliveries stay checked
 * against fresh data. `invoiceId` stays null until the first Save stores the returned id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using App.Printing;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;

namespace Torvetia.Admin;

/// <summary>
/// Фактура на доставчик върху отметнатите доставки: номер, дата и платена сума, сравнение със
/// сбора на доставките, осчетоводяване, плащане и анулиране.
/// </summary>
public sealed class InvoiceWindow : Window
{
    /// <summary>
    /// Set to true after any successful save, reprice, payment or annulment, and never reset, so
    /// the owner can read it after the window closes.
    /// </summary>
    public bool Changed { get; private set; }

    private readonly StockRepository stock; private readonly ISettingsRepository settings;
    private readonly User user; private readonly Func<IFiscalDevice?> device;
    /// <summary>
    /// Null for a new invoice; Save stores the repository's returned id here, so later saves update
    /// the same invoice and PayNow stops saving first.
    /// </summary>
    private readonly int partnerId; private long? invoiceId;

    private readonly TextBox docNoBox = new() { Width = 160, Padding = new Thickness(4) };
    private readonly SmartDateBox docDate = new() { Width = 130, AllowEmpty = false };
    private readonly TextBox amountBox = new() { Width = 130, Padding = new Thickness(4), TextAlignment = TextAlignment.Right };
    private readonly TextBlock balance = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock status = new() { Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel docList = new();
    /// <summary>
    /// Rebuilt together with docList's children in Reload; each box's Tag holds the delivery DocNo
    /// that SelectedDocs reads back.
    /// </summary>
    private readonly List<CheckBox> checks = new();
    /// <summary>
    /// Kept as a field because UpdateBalance enables it only when there is a difference to book.
    /// </summary>
    private readonly Button repriceButton;

    // Доставките на доставчика и отметнатите от други доставчици; в списъка остават последните 200.
    private List<StockDoc> all = new();

    public InvoiceWindow(StockRepository stock, ISettingsRepository settings, User user,
        Func<IFiscalDevice?> device, int partnerId, string partnerName,
        IEnumerable<string> selected, long? invoiceId)
    {
        this.stock = stock; this.settings = settings; this.user = user; this.device = device;
        this.partnerId = partnerId; this.invoiceId = invoiceId;

        Title = "Фактура · " + partnerName;
        Width = 720; Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily(Theme.FontFamily); FontSize = 14;
        // If the theme key is missing, FindResource throws; the window then keeps its default
        // background.
        try { Background = (Brush)Application.Current.FindResource(Theme.BgKey); } catch { }

        // `selected` may be null; a saved invoice's own delivery numbers are added to it, so they
        // appear checked even when the caller passed none.
        var checkedDocNos = new HashSet<string>(selected ?? Array.Empty<string>());
        var invoice = invoiceId is { } id ? stock.Invoice(id) : null;
        if (invoice is not null)
        {
            foreach (var d in invoice.DeliveryDocNos) checkedDocNos.Add(d);
            docNoBox.Text = invoice.DocNo;
            docDate.SelectedDate = invoice.DocDate;
            // Written in plain money form, which UpdateBalance and Save parse back with
            // ParseCents.
            amountBox.Text = Fmt.MoneyPlain(invoice.DeclaredCents);
        }
        else docDate.SelectedDate = DateTime.Today;

        var root = new DockPanel { Margin = new Thickness(12) };
        var header = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(L("Фактура №")); header.Children.Add(docNoBox);
        header.Children.Add(L("   дата")); header.Children.Add(docDate);
        header.Children.Add(L("   платена")); header.Children.Add(amountBox);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var hint = new TextBlock
        {
            Text = "Отмежни мястата които доставчикът е платил с този чек; ала. и «Осчетоводи» ще ги изравнят със сумата на фактурата.",
            Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        var footer = new StackPanel();
        footer.Children.Add(balance);
        footer.Children.Add(status);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(ControlFactory.CreateButton("💾 Запиши", (_, _) => Save(), true));
        repriceButton = ControlFactory.CreateButton("Осчетоводи", (_, _) => Reprice(), false); buttons.Children.Add(repriceButton);
        buttons.Children.Add(ControlFactory.CreateButton("Плати", (_, _) => PayNow(), false));
        var annul = ControlFactory.CreateButton("Анулирай", (_, _) => Annul(), false);
        annul.ToolTip = "Анулирането е писмено основание. С документа отиват и начислението, и платеното – на нито една страна не остава сума. Чековите плащания по фактурата остават непроменени – те са реални операции.";
        buttons.Children.Add(annul);
        buttons.Children.Add(ControlFactory.CreateButton("Затвори", (_, _) => Close(), false));
        footer.Children.Add(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        root.Children.Add(new ScrollViewer { Content = docList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Must run before the default amount below, because SelectedDocs depends on the checkboxes
        // that Reload creates.
        Reload(checkedDocNos);

        // Без записана сума началната е сборът на отметнатите доставки.
        if (string.IsNullOrWhiteSpace(amountBox.Text))
            amountBox.Text = Fmt.MoneyPlain(SelectedDocs.Sum(d => d.TotalCents));
        // The handler is attached after the default amount is set, so the explicit call on the
        // next line draws the first balance.
        amountBox.TextChanged += (_, _) => UpdateBalance();
        UpdateBalance();
    }

    // Анулиране на записана фактура с писмено основание; чековите плащания остават непроменени.
    private void Annul()
    {
        // An unsaved invoice has no id and nothing stored to annul.
        if (invoiceId is not { } id)
        {
            status.Text = "Тази фактура още не е записана – само затвори прозореца.";
            return;
        }

        var inv = stock.Invoice(id);
        // A missing invoice and an already annulled one get the same message.
        if (inv is null || inv.IsAnnulled) { status.Text = "Фактурата е вече анулирана."; return; }

        var dlg = new ReasonDialog("Анулирай фактура №" + inv.DocNo,
            $"Фактура №{inv.DocNo} · {inv.DocDate:dd.MM.yyyy} · {inv.PartnerName ?? "без контрагент"}, " +
            $"{Fmt.Money(inv.DeclaredCents)} с о-ция(и) №{string.Join(", ", inv.DeliveryDocNos)}.\n\n" +
            "С документа отиват и начислението, и платеното – на нито една страна не остава сума.\n" +
            "Чековите плащания по фактурата остават непроменени – те са реални операции.", null, null) { Owner = this };
        // Cancelling the reason dialog leaves the invoice untouched.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // On success the window closes; on an exception it stays open and shows the message in
            // `status`.
            var result = stock.AnnulSupplierInvoice(inv.Id, dlg.Reason, user.Id);
            Changed = true;
            MessageBox.Show(this, result, "Анулиране", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception e) { status.Text = "Анулирането не мина: " + e.Message; }
    }

    // Отметнатите доставки, в реда на списъка.
    private List<StockDoc> SelectedDocs
    {
        get
        {
            // The result keeps the order of `all`, oldest to newest, and ignores the order in
            // which boxes were clicked.
            var ids = new HashSet<string>(checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!));
            return all.Where(d => ids.Contains(d.DocNo)).ToList();
        }
    }

    private void Reload(HashSet<string> checkedDocNos)
    {
        // Every delivery of this partner, paid or unpaid.
        all = stock.DeliveriesOf(partnerId, unpaidOnly: false).ToList();
        var have = new HashSet<string>(all.Select(d => d.DocNo));
        // Adds checked deliveries that are listed under other partners; have.Add returns false for
        // numbers already present, so each DocNo appears once.
        foreach (var d in stock.DeliveriesOf(null, unpaidOnly: false).Where(d => checkedDocNos.Contains(d.DocNo) && have.Add(d.DocNo))) all.Add(d);
        // Последните 200 по време, подредени от старите към новите.
        all = all.OrderByDescending(d => d.Utc).Take(200).OrderBy(d => d.Utc).ToList();

        docList.Children.Clear();
        checks.Clear();
        foreach (var d in all)
        {
            // Marks deliveries already tied to a document other than this invoice and shows that
            // invoice's text.
            var mark = d.DocumentId is null || d.DocumentId == invoiceId ? "" : $" · от фактура {d.InvoiceText}";
            var cb = new CheckBox
            {
                Content = $"№{d.DocNo} · {d.Local:dd.MM.yyyy} · {(string.IsNullOrEmpty(d.ExtDocText) ? "без документ" : d.ExtDocText)} · {Fmt.Money(d.TotalCents)}{mark}",
                Tag = d.DocNo,
                IsChecked = checkedDocNos.Contains(d.DocNo),
                Margin = new Thickness(0, 3, 0, 3),
            };
            // Checking and unchecking both recompute the balance and the Reprice button state.
            cb.Checked += (_, _) => UpdateBalance();
            cb.Unchecked += (_, _) => UpdateBalance();
            checks.Add(cb);
            docList.Children.Add(cb);
        }
    }

    private void UpdateBalance()
    {
        // Example: a declared 12000 cents against checked totals of 5000 + 6500 gives a difference
        // of +500, shown in orange, with Reprice enabled.
        long sum = SelectedDocs.Sum(d => d.TotalCents);
        var declared = ControlFactory.ParseCents(amountBox.Text);
        // An unparsable amount returns before the button state is touched, so Reprice keeps its
        // previous enabled state.
        if (declared is null) { balance.Text = "Невалидна сума."; balance.Foreground = Brushes.Firebrick; return; }
        var diff = declared.Value - sum;
        balance.Text = $"Платено в брой {Fmt.Money(declared.Value)} − мястата {Fmt.Money(sum)} = остатък {Fmt.MoneySigned(diff)}" + (diff == 0 ? " · изравнено" : " · мястата не съвпадат с отбитото");
        balance.Foreground = diff == 0 ? Brushes.SeaGreen : Brushes.DarkOrange;
        repriceButton.IsEnabled = diff != 0 && SelectedDocs.Count > 0;
    }

    private bool Save()
    {
        var declared = ControlFactory.ParseCents(amountBox.Text);
        // Checks run in this order: doc number, then amount, then at least one delivery; a false
        // return also stops PayNow.
        if (string.IsNullOrWhiteSpace(docNoBox.Text)) { status.Text = "Номерът на фактурата е задължителен."; docNoBox.Focus(); return false; }
        if (declared is null) { status.Text = "Платена сума ≥ 0."; amountBox.Focus(); return false; }
        var stayIds = SelectedDocs.Select(d => d.DocNo).ToList();
        if (stayIds.Count == 0) { status.Text = "Отбележи поне едно място."; return false; }

        try
        {
            // An empty date falls back to today.
            invoiceId = stock.SaveInvoice(invoiceId, partnerId, docNoBox.Text, docDate.SelectedDate ?? DateTime.Today, declared.Value, stayIds, user.Id);
            Changed = true;
            // Re-reads the deliveries so the marks reflect the saved links while the same numbers
            // stay checked.
            Reload(new HashSet<string>(stayIds));
            UpdateBalance();
            status.Text = $"Фактура №{docNoBox.Text.Trim()} записана върху мястата № {string.Join(", ", stayIds)}.";
            return true;
        }
        catch (Exception e) { status.Text = "Грешка: " + e.Message; return false; }
    }

    // «Осчетоводи»: преоценява отметнатите доставки според платената сума на фактурата.
    private void Reprice()
    {
        var declared = ControlFactory.ParseCents(amountBox.Text);
        // Nothing happens for an invalid amount; the balance line already shows the error.
        if (declared is null) return;
        if (string.IsNullOrWhiteSpace(docNoBox.Text)) { status.Text = "Първо дай номер на фактурата, за да стои в документите."; docNoBox.Focus(); return; }

        // Loads each selected delivery again by its number and drops any the repository doesn't
        // return.
        var toFix = SelectedDocs.Select(d => stock.Doc(0, d.DocNo)).Where(d => d is not null).ToList();

        var dlg = new RepriceWindow(toFix, declared.Value, "№" + docNoBox.Text.Trim()) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The profit setting is read once and used for every delivery in this run.
            var profit = settings.Get(SettingKeys.Station, SettingKeys.ProfitPct, SettingKeys.ProfitDefault);
            var done = new List<string>();
            // Changes are grouped by the first key part, which serves as the delivery number; each
            // group becomes one RepriceDelivery call with its own map from the second key part to
            // the new value.
            foreach (var g in dlg.Changes.GroupBy(c => c.Key.Item1))
            {
                done.Add("№" + g.Key + " – " + stock.RepriceDelivery(g.Key, g.ToDictionary(c => c.Key.Item2, c => c.Value),
                    "№" + docNoBox.Text.Trim(), user.Id, profit));
            }

            Changed = true;
            // Reload uses the numbers of the deliveries handed to the dialog, including any it
            // left unchanged.
            Reload(new HashSet<string>(toFix.Select(d => d.DocNo)));
            UpdateBalance();
            status.Text = string.Join("; ", done);
        }
        catch (Exception e) { status.Text = "Грешка: " + e.Message; }
    }

    // Плаща отметнатите места; незаписана фактура първо се записва.
    private void PayNow()
    {
        var selected = SelectedDocs;
        if (selected.Count == 0) { status.Text = "Отбележи поне едно място."; return; }
        // A new invoice is saved first and nothing is paid if validation fails; an invoice that is
        // already saved is paid as stored, without writing header edits.
        if (invoiceId is null && !Save()) return;

        // Each delivery is re-read through OpenDoc before payment; only a true result updates the
        // window.
        if (SupplierPay.Pay(this, stock, device, settings, user, selected.Select(OpenDoc).ToList()))
        {
            Changed = true;
            // `selected` was captured before any Save, so its numbers, not the rebuilt list,
            // decide what stays checked.
            Reload(new HashSet<string>(selected.Select(d => d.DocNo)));
            UpdateBalance();
            status.Text = "Платено. Преди изпращане на кутията проверете изходящите фактури с обороти между вашите фирми.";
        }
    }

    /// <summary>
    /// Uses the list's copy when the lookup by number returns null.
    /// </summary>
    private StockDoc OpenDoc(StockDoc d) => stock.Doc(0, d.DocNo) ?? d;

    private static TextBlock L(string s) => ControlFactory.CreateTextBlock(s);
}
