/*
 * A WPF window that lists unresolved sales from UnknownSaleRepository and lets the operator settle
 * each one against the fiscal device: check all, cancel an open receipt, mark a sale as issued
 * with a typed receipt number, or annul it in one of two modes. Check results are cached by sale
 * Id in tsifik and survive list reloads, so row text and button states follow the last check until
 * the sale is settled and its entry removed. The otvoreniik flag, refreshed from the device status
 * on load, after checking and after cancelling, gates the buttons. Each action ends by reloading
 * through Zaredi or re-evaluating through PokaziOperatsii, and reports in infok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Resources;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Fiscal;
using Torvetia.Services;

namespace Torvetia.Admin
{
    public sealed class UnknownSalesWindow : Window
    {
        /// <summary>
        /// Pairs a sale with the status text shown in its row; new instances are built on every
        /// reload.
        /// </summary>
        private sealed class SaleRow
        {
            public UnknownSale Sale { get; set; }
            public string Text { get; set; }
        }

        private readonly Db db;
        /// <summary>
        /// Called through DevGet on each action, so a device is created per use and a throwing
        /// factory yields null.
        /// </summary>
        private readonly Func<IFiscalDevice> factory;
        private readonly User user;
        private readonly ListView lvk = new ListView { MinHeight = 200 };
        private readonly TextBlock infok = new TextBlock
        { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8), FontSize = 13.5 };
        private readonly Button bifik, nullifik, closefik, clevefik;
        /// <summary>
        /// Last check outcome per sale Id; entries are dropped when a sale is closed or annulled,
        /// and rewritten to NotIssued after a successful cancel.
        /// </summary>
        private readonly Dictionary<long, UnknownCheck> tsifik = new Dictionary<long, UnknownCheck>();
        /// <summary>
        /// True only when a status read succeeded and reported an open receipt; a missing device or
        /// any exception leaves it false.
        /// </summary>
        private bool otvoreniik;

        public UnknownSalesWindow(Db db, Func<IFiscalDevice> device, User user)
        {
            this.db = db; this.factory = device; this.user = user;
            Title = StringTable.StringAt508(); Width = 760; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new DockPanel { Margin = new Thickness(14) };
            var info = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
                Text = StringTable.aeG()
            };
            DockPanel.SetDock(info, Dock.Top);
            root.Children.Add(info);

            var bar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            bar.Children.Add(Make(StringTable.aeg(), (o, e) => CheckAll()));
            // Kept in a field, like the other three action buttons, so PokaziOperatsii can enable
            // and disable it.
            nullifik = Make(StringTable.aeH(), (o, e) => CancelOpenReceipt());
            bar.Children.Add(nullifik);
            bifik = Make(StringTable.aeh(), (o, e) => MarkIssued());
            clevefik = Make(StringTable.aeI(), (o, e) => Annul(true));
            closefik = Make(StringTable.aei(), (o, e) => Annul(false));
            bar.Children.Add(bifik); bar.Children.Add(clevefik); bar.Children.Add(closefik);
            bar.Children.Add(Make(StringTable.CachedString143(), (o, e) => Close()));
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar);

            // DockPanel docks children in order, so the bar added first sits at the very bottom
            // and this text block sits just above it.
            DockPanel.SetDock(infok, Dock.Bottom);
            root.Children.Add(infok);

            var grid = new GridView();
            grid.Columns.Add(Col(StringTable.NZ(), StringTable.aeJ(), 60));
            grid.Columns.Add(Col(StringTable.nb(), StringTable.aej(), 130, StringTable.aeK()));
            grid.Columns.Add(Col(StringTable.VU(), StringTable.aek(), 80, null, sotuwki: true));
            grid.Columns.Add(Col(StringTable.VT(), StringTable.aeL(), 110));
            grid.Columns.Add(Col(StringTable.ael(), StringTable.hR(), 330));
            lvk.View = grid; lvk.SelectionChanged += (o, e) => PokaziOperatsii();
            // Added last so it fills the remaining space.
            root.Children.Add(lvk);
            Content = root;
            // Runs before the device status is read, while otvoreniik is still false; the Loaded
            // handler then reads the status and re-evaluates the buttons.
            Zaredi();
            // Set after Zaredi, so the open-receipt message replaces the text Zaredi wrote.
            Loaded += (o, e) => { VokliStatusa(DevGet()); PokaziOperatsii(); if (otvoreniik) infok.Text = StringTable.aFB(); };
        }

        private void VokliStatusa(IFiscalDevice dev)
        {
            try
            {
                var status = dev != null ? dev.ReadStatus() : null;
                otvoreniik = status != null && status.ReceiptOpen;
            }
            catch (Exception) { otvoreniik = false; }
        }

        private static Button Make(string text, RoutedEventHandler h)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), MinWidth = 120, MinHeight = 34 };
            b.Click += h;
            return b;
        }

        private static GridViewColumn Col(string h, string path, double w, string fmt = null, bool sotuwki = false)
        {
            var b = new System.Windows.Data.Binding(path);
            if (fmt != null) b.StringFormat = fmt;
            if (sotuwki) b.Converter = new MoneyConverter();
            return new GridViewColumn { Header = h, Width = w, DisplayMemberBinding = b };
        }

        private sealed class MoneyConverter : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// Only long values go through Fmt.Money; anything else is shown unchanged.
            /// </summary>
            public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c)
            { return v is long xq ? Fmt.Money(xq) : v; }
            public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c)
            { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Keeps the selection by sale Id across the reload; if that sale is gone, the first row is
        /// selected, and with no rows nothing is. Row text comes from the cached check if one
        /// exists, otherwise from whether the sale has a Unp.
        /// </summary>
        private void Zaredi()
        {
            var selected = Selected;
            var repo = new UnknownSaleRepository(db);
            var rows = repo.List(2).Select(s => new SaleRow
            {
                Sale = s,
                Text = tsifik.TryGetValue(s.Id, out var r) ? r.Text
                       : (string.IsNullOrEmpty(s.Unp) ? StringTable.StringAt3898() : StringTable.StringAt3897())
            }).ToList();
            lvk.ItemsSource = rows;
            lvk.SelectedItem = rows.FirstOrDefault(r => Equals(r.Sale.Id, selected?.Sale.Id))
                               ?? rows.FirstOrDefault();
            // Overwrites any earlier message, which is why callers set their own result text after
            // calling this.
            infok.Text = rows.Count == 0 ? StringTable.aeM() : StringTable.CachedString19();
            PokaziOperatsii();
        }

        private SaleRow Selected => lvk.SelectedItem as SaleRow;

        /// <summary>
        /// Mark issued needs a selection whose last check is missing or CannotTell. Both annul
        /// buttons need a selection, no open receipt, and a result other than Issued or
        /// OpenReceipt. Example: a NotIssued sale while a receipt is open gives cancel enabled,
        /// mark issued disabled, annul disabled.
        /// </summary>
        private void PokaziOperatsii()
        {
            var s = Selected;
            UnknownCheck r = null;
            if (s != null) tsifik.TryGetValue(s.Sale.Id, out r);
            bifik.IsEnabled = s != null && (r == null || r.Outcome == UnknownOutcome.CannotTell);
            nullifik.IsEnabled = otvoreniik;
            closefik.IsEnabled = clevefik.IsEnabled = s != null && !otvoreniik &&
                (r == null || r.Outcome != UnknownOutcome.Issued && r.Outcome != UnknownOutcome.OpenReceipt);
        }

        private IFiscalDevice DevGet()
        { try { return factory(); } catch (Exception) { return null; } }

        /// <summary>
        /// The sale with the highest Id is checked with the third argument true. Each Issued result
        /// is closed at once with the device document's data. An exception stops the loop, but
        /// results already stored in tsifik remain.
        /// </summary>
        private void CheckAll()
        {
            var dev = DevGet();
            int prov = 0;
            string greshka = null;
            Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                VokliStatusa(dev);
                var lose = new UnknownSaleRepository(db).List(2);
                // The 0 fallback is never compared, because the loop does not run on an empty
                // list.
                long najnov = lose.Count > 0 ? lose.Max(s => s.Id) : 0L;
                foreach (var s in lose)
                {
                    var r = UnknownSales.Check(dev, s, s.Id == najnov);
                    tsifik[s.Id] = r;
                    if (r.Outcome == UnknownOutcome.Issued)
                    {
                        UnknownSales.CloseIssued(db, dev, s, r.Doc.ReceiptNo, r.Doc.Time, r.Doc.FiscalMemoryNo, r.Doc.Unp,
                            StringTable.aem() + r.Doc.ReceiptNo, user.Id);
                        prov++;
                    }
                }
            }
            catch (Exception ex) { greshka = StringTable.aeN() + ex.Message; }
            finally { Cursor = null; }
            // Outside the try so the list refreshes even after a failure; the count and then the
            // error are written afterwards, so an error message wins.
            Zaredi();
            if (prov > 0) infok.Text = StringTable.aen() + prov + StringTable.CachedString224();
            if (greshka != null) infok.Text = greshka;
        }

        /// <summary>
        /// Asks for confirmation first; if no device is available or the cancel throws, it reports
        /// and returns without touching the cached results.
        /// </summary>
        private void CancelOpenReceipt()
        {
            if (!Potv(StringTable.aeO())) return;
            var dev = DevGet();
            try
            {
                if (dev == null) throw new InvalidOperationException(StringTable.aeo());
                dev.CancelReceipt();
            }
            catch (Exception ex) { infok.Text = StringTable.aeP() + ex.Message + StringTable.aep(); return; }

            VokliStatusa(dev);
            // Every sale last seen with an open receipt becomes NotIssued once the cancel has
            // succeeded.
            foreach (long id in tsifik.Where(kp => kp.Value.Outcome == UnknownOutcome.OpenReceipt).Select(kp => kp.Key).ToList())
                tsifik[id] = new UnknownCheck { Outcome = UnknownOutcome.NotIssued, Text = StringTable.aeQ() };
            var lose = lvk.ItemsSource as IEnumerable<SaleRow>;
            // Uses the rows already displayed rather than re-querying; the newest sale gets
            // NotIssued only if it has no cached result and no receipt is open after the re-read.
            if (!otvoreniik && lose != null && lose.Any())
            {
                long najnov = lose.Max(s => s.Sale.Id);
                if (!tsifik.ContainsKey(najnov)) tsifik[najnov] = new UnknownCheck { Outcome = UnknownOutcome.NotIssued, Text = StringTable.aeQ() };
            }
            PokaziOperatsii();
            infok.Text = otvoreniik ? StringTable.aeR()
                                     : StringTable.aeq();
        }

        private bool Potv(string zapitvane)
        {
            return MessageBox.Show(this, zapitvane,
                       StringTable.aer(), MessageBoxButton.YesNo, MessageBoxImage.Question)
                   == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Takes a receipt number from a prompt; it must parse as a long greater than zero, so 0,
        /// negatives and non-numbers are rejected before the confirmation.
        /// </summary>
        private void MarkIssued()
        {
            var s = Selected;
            if (s == null) return;
            var prompt = new TextPromptWindow(StringTable.aeS(), StringTable.aes(), null) { Owner = this };
            if (!prompt.ShowDialog().GetValueOrDefault()) return;
            if (!long.TryParse((prompt.Value ?? StringTable.CachedString19()).Trim(), out long nomer) || nomer <= 0L)
            {
                infok.Text = StringTable.aeT();
                return;
            }
            if (!Potv(StringTable.aet() + s.Sale.SaleNo + StringTable.aeU() + nomer + StringTable.aeu())) return;
            try
            {
                // Unlike CheckAll, time and fiscal memory number are passed as null and the sale's
                // own Unp is reused; DevGet may return null here.
                UnknownSales.CloseIssued(db, DevGet(), s.Sale, nomer, null, null, s.Sale.Unp,
                    StringTable.aeV() + user.DisplayName + StringTable.aev() + nomer, user.Id);
                // Removed before the reload so the row text falls back to the default.
                tsifik.Remove(s.Sale.Id);
                Zaredi();
                // s still holds the previous row object, so SaleNo stays readable after the
                // reload.
                infok.Text = StringTable.aet() + s.Sale.SaleNo + StringTable.aeW() + nomer + StringTable.CachedString224();
            }
            catch (Exception ex) { infok.Text = StringTable.Un() + ex.Message; }
        }

        /// <summary>
        /// otk selects the annul mode: the clevefik button passes true and closefik passes false.
        /// </summary>
        private void Annul(bool otk)
        {
            var s = Selected;
            if (s == null) return;
            // True only when the last check for this sale returned NotIssued; it picks the
            // confirmation suffix and the note text passed to UnknownSales.Annul.
            bool ne = tsifik.TryGetValue(s.Sale.Id, out var chk) && chk.Outcome == UnknownOutcome.NotIssued;
            string naq = ne ? StringTable.CachedString19() : StringTable.aew();
            string bo = otk ? StringTable.aet() + s.Sale.SaleNo + StringTable.aex() : StringTable.aet() + s.Sale.SaleNo + StringTable.aeX();
            if (!Potv(bo + naq)) return;
            try
            {
                UnknownSales.Annul(db, s.Sale,
                    (otk ? StringTable.aey() : StringTable.aeY()) + StringTable.StringAt700() + user.DisplayName + (ne ? StringTable.aez() : StringTable.aeZ()), user.Id, otk);
                tsifik.Remove(s.Sale.Id);
                Zaredi();
                infok.Text = otk ? StringTable.aFa() : StringTable.aet() + s.Sale.SaleNo + StringTable.aFA();
            }
            catch (Exception ex) { infok.Text = StringTable.Un() + ex.Message; }
        }
    }
}
