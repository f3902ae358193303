/*
 * A WPF admin panel that lists goods from a repository, suggests or keeps a PLU number for each,
 * and lets the user tick rows to send to a scale. On a worker task it writes each ticked row's
 * name lines, numeric code and price through an ElicomPluProgrammer, or reads back one PLU, or
 * only queries the scale's info. Every device command first passes NeedLan, which rejects other
 * scale models and saves the toolbar settings. While a command runs, Busy disables the registered
 * device buttons and the grid. All UI updates from the worker go through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Devices;

namespace Torvetia.Admin
{
    /// <summary>
    /// Вкладка «PLU на весах Elicom».
    /// Выбранные в колонке «Послать» товары записываются в таблицу PLU весов — название, цифровой код и цена.
    /// </summary>
    public sealed class ScalePluPanel : DockPanel
    {
        // --- строка таблицы -------------------------------------------------------------------

        public sealed class Row : INotifyPropertyChanged
        {
            /// <summary>
            /// Code, Name, Price and Unit read straight from this record. Program writes a newly
            /// chosen PLU back into Record.Plu after the repository accepts it.
            /// </summary>
            public ScalePluRow Record;

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// The handler is copied to a local first, so an unsubscribe between the null check and
            /// the call cannot cause a null invocation.
            /// </summary>
            private void Raise(string p) { var h = PropertyChanged; if (h != null) h.Invoke(this, new PropertyChangedEventArgs(p)); }

            private bool _send;
            /// <summary>
            /// The setter raises on every assignment, even an unchanged value. The checkbox column
            /// writes here, and so do the Queue methods and Program.
            /// </summary>
            public bool Send { get { return _send; } set { _send = value; Raise("Send"); } }

            private string _plu;
            /// <summary>
            /// This is free text typed in the grid and is only checked as a number when Program or
            /// ReadBack runs.
            /// </summary>
            public string PluText { get { return _plu; } set { _plu = value; Raise("PluText"); } }

            public string Code { get { return Record.Code; } }
            public string Name { get { return Record.Name; } }
            /// <summary>
            /// Formatted from the record's integer cents on every read, so a changed PriceCents
            /// shows after the next refresh.
            /// </summary>
            public string Price { get { return Fmt.MoneyPlain(Record.PriceCents); } }
            public string Unit { get { return Record.Unit; } }

            private string _state;
            public string State { get { return _state; } set { _state = value; Raise("State"); } }
        }

        private readonly ScalePluRepository _repo;
        private readonly AdminRepository    _adminRepo;
        private readonly ISettingsRepository _settings;
        private readonly User                _me;

        private readonly DataGrid _grid = ControlFactory.CreateDataGrid(true);

        private readonly TextBox  _scaleNo = new TextBox { Width = 50, Padding = new Thickness(4), ToolTip = StringTable.StringAt2661() };
        private readonly ComboBox _encoding = new ComboBox { Width = 90 };
        private readonly ComboBox _priceMode = new ComboBox { Width = 100, ToolTip = StringTable.StringAt2662() };
        private readonly CheckBox _sentToo = new CheckBox { Content = StringTable.StringAt2663(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };

        private readonly TextBox _filter = new TextBox { Width = 160, Padding = new Thickness(4) };
        private readonly TextBlock _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly TextBlock _hexLog = new TextBlock { FontFamily = new System.Windows.Media.FontFamily(StringTable.CachedString353()), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray };

        /// <summary>
        /// Buttons registered through A. Busy toggles only these, so the selection buttons and the
        /// filter stay enabled during device work.
        /// </summary>
        private readonly List<Button> _busy = new List<Button>();

        /// <summary>
        /// LoadRows replaces the whole list. The Queue methods, Program and ReadBack all work on
        /// whatever list is current.
        /// </summary>
        private List<Row> _rows = new List<Row>();

        public ScalePluPanel(Db db, AdminRepository admin, ISettingsRepository settings, User user)
        {
            _repo      = new ScalePluRepository(db);
            _adminRepo = admin;
            _settings  = settings;
            _me        = user;

            Margin = new Thickness(12);

            var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 0, 0, 8) };
            intro.Text = StringTable.StringAt2664();
            DockPanel.SetDock(intro, Dock.Top);
            Children.Add(intro);

            foreach (var e in new[] { StringTable.CachedString92(), StringTable.StringAt2665() }) _encoding.Items.Add(e);
            foreach (var m in new[] { StringTable.StringAt2666(), StringTable.StringAt2667() }) _priceMode.Items.Add(m);

            // These three reads use the same keys that SaveSettings writes. Index 1 is chosen only
            // on an exact match with the alternative value; any other stored text falls back to
            // index 0.
            _scaleNo.Text      = settings.Get(StringTable.CachedString17(), StringTable.StringAt2656(), StringTable.CachedString69());
            _encoding.SelectedIndex = settings.Get(StringTable.CachedString17(), StringTable.StringAt2668(), StringTable.CachedString92()) == StringTable.StringAt2669() ? 1 : 0;
            _priceMode.SelectedIndex = settings.Get(StringTable.CachedString17(), StringTable.StringAt2670(), StringTable.StringAt2671()) == StringTable.StringAt2672() ? 1 : 0;

            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Only the three device buttons go through A. They are the ones disabled while a scale
            // command is in progress.
            bar.Children.Add(A(ControlFactory.CreateButton(StringTable.StringAt2673(), (_, __) => Program(), true)));
            bar.Children.Add(A(ControlFactory.CreateButton(StringTable.StringAt2674(), (_, __) => TestConnection(), false)));
            bar.Children.Add(A(ControlFactory.CreateButton(StringTable.StringAt2675(), (_, __) => ReadBack(), false)));
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.StringAt2676()));
            bar.Children.Add(_scaleNo);
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.StringAt2677()));
            bar.Children.Add(_encoding);
            bar.Children.Add(ControlFactory.CreateTextBlock(StringTable.StringAt2079()));
            bar.Children.Add(_priceMode);
            DockPanel.SetDock(bar, Dock.Top);
            Children.Add(bar);

            var sel = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            sel.Children.Add(ControlFactory.CreateButton(StringTable.StringAt2678(), (_, __) => QueueEditedOnly(), false));
            sel.Children.Add(ControlFactory.CreateButton(StringTable.StringAt2679(), (_, __) => QueueAll(), false));
            sel.Children.Add(ControlFactory.CreateButton(StringTable.StringAt2680(), (_, __) => QueueNone(), false));
            sel.Children.Add(ControlFactory.CreateTextBlock(StringTable.StringAt2681()));
            sel.Children.Add(_filter);
            sel.Children.Add(_sentToo);
            DockPanel.SetDock(sel, Dock.Top);
            Children.Add(sel);

            // The filter is applied only when Return is pressed, not on every keystroke.
            _filter.KeyDown += (_, k) => { if (k.Key == Key.Return) LoadRows(); };
            _sentToo.Checked += (_, __) => LoadRows();
            _sentToo.Unchecked += (_, __) => LoadRows();

            // The bottom-docked blocks are added before the grid so that the grid, as the last
            // child, fills the remaining space. The hex log is docked first, so it sits below
            // _info.
            DockPanel.SetDock(_hexLog, Dock.Bottom);
            Children.Add(_hexLog);
            DockPanel.SetDock(_info, Dock.Bottom);
            Children.Add(_info);

            // With the PropertyChanged trigger, a click updates Row.Send at once rather than when
            // the row edit commits.
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = StringTable.StringAt1902(), Binding = new System.Windows.Data.Binding(StringTable.StringAt2682()) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(40) });
            _grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.StringAt2683(), StringTable.StringAt2684(), 110, true, false, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.StringAt1405(), StringTable.StringAt2076(), 80, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.StringAt2372(), StringTable.StringAt576(), 0, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.StringAt2079(), StringTable.StringAt2685(), 80, true, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.StringAt2246(), StringTable.StringAt2247(), 60, false, true, null));
            _grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.StringAt2176(), StringTable.StringAt2686(), 190, false, true, null));
            Children.Add(_grid);

            LoadRows();
        }

        /// <summary>
        /// Registers a button for enable/disable in Busy and returns it unchanged, so it can wrap
        /// the creation call inline.
        /// </summary>
        private Button A(Button b) { _busy.Add(b); return b; }

        // --- грид -----------------------------------------------------------------------------

        private void LoadRows()
        {
            // Any repository error leaves the previous _rows in place and shows the message in
            // _info.
            try
            {
                // This set starts with the PLUs the repository reports as taken. HashSet.Add
                // doubles as the reservation test, so suggestions made for earlier rows in this
                // load count as taken too.
                var usedPlu = new HashSet<int>(_repo.UsedPlus());
                // The first argument is true unless the "sent too" box is ticked; an indeterminate
                // check state also gives true.
                _rows = _repo.Rows(_sentToo.IsChecked != true, _filter.Text).Select(q => new Row { Record = q }).ToList();
                foreach (var r in _rows)
                {
                    if (r.Record.Plu.HasValue) r.PluText = r.Record.Plu.Value.ToString();
                    else
                    {
                        // Прямой код ввода — цифровой код товара, если не занят; иначе первый свободный номер.
                        int n;
                        // NumberStyles.None accepts plain digits only. For example, code "0042"
                        // gives 42, which is kept if free. Codes such as "12A", "0", "10000" or an
                        // already reserved number fall through to a scan from 1 upward for the
                        // first free value.
                        if (!int.TryParse(r.Record.Code, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 1 || n > 9999 || !usedPlu.Add(n))
                        { n = 1; while (!usedPlu.Add(n)) n++; }
                        // A suggested number lives only in PluText until Program stores it.
                        r.PluText = n.ToString();
                    }
                    r.State = StateOf(r.Record);
                    // Rows are pre-ticked only when they already have a PLU and the record is not
                    // up to date.
                    r.Send  = r.Record.Plu.HasValue && !r.Record.UpToDate;
                }
                _grid.ItemsSource = _rows;
                // The summary shows three counts: rows loaded, rows with a send time, and rows
                // currently ticked.
                _info.Text = StringTable.StringAt2687() + _rows.Count + StringTable.StringAt2688() + _rows.Count(q => q.Record.SentUtc != null) + StringTable.StringAt2689() + _rows.Count(q => q.Send) + StringTable.CachedString224();
            }
            catch (Exception ex) { _info.Text = StringTable.StringAt551() + ex.Message; }
        }

        /// <summary>
        /// There are four outcomes: never sent with a PLU, never sent without one, sent and up to
        /// date, and sent with changes. The last two carry the send time in local time.
        /// </summary>
        private static string StateOf(ScalePluRow r)
        {
            if (r.SentUtc == null)  return r.Plu.HasValue ? StringTable.StringAt2690() : StringTable.CachedString19();
            DateTime u;
            // SentUtc is stored as text and parsed invariantly as UTC. Text that does not parse
            // shows the fallback string instead of a time.
            string t = DateTime.TryParse(r.SentUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out u) ? u.ToLocalTime().ToString(StringTable.StringAt395()) : StringTable.CachedString19();
            return r.UpToDate ? StringTable.StringAt2692() + t : StringTable.StringAt2691() + t;
        }

        /// <summary>
        /// Ticks every row whose record is not up to date and unticks all others.
        /// </summary>
        private void QueueEditedOnly() { foreach (var r in _rows) r.Send = !r.Record.UpToDate; }

        private void QueueAll() { foreach (var r in _rows) r.Send = true; }

        private void QueueNone() { foreach (var r in _rows) r.Send = false; }

        /// <summary>
        /// Passed as a delegate to ScaleConfig.From, so the config reads its keys from the same
        /// settings section as this panel.
        /// </summary>
        private string ReadSetting(string key, string fallback)
        {
            return _settings.Get(StringTable.CachedString17(), key, fallback);
        }

        private ScaleConfig Config()
        {
            var cfg = ScaleConfig.From(ReadSetting);
            // The scale number comes from the text box, not from settings. Text outside 0–255 or
            // non-numeric, for example "256", becomes 0.
            byte n; cfg.ScaleNo = byte.TryParse(_scaleNo.Text.Trim(), out n) ? n : (byte)0;
            return cfg;
        }

        private void SaveSettings()
        {
            // This writes the parsed number, so invalid text in the box is stored as 0.
            _settings.Set(StringTable.CachedString17(), StringTable.StringAt2656(), Config().ScaleNo.ToString());
            _settings.Set(StringTable.CachedString17(), StringTable.StringAt2668(), _encoding.SelectedIndex == 1 ? StringTable.StringAt2669() : StringTable.CachedString92());
            _settings.Set(StringTable.CachedString17(), StringTable.StringAt2670(), _priceMode.SelectedIndex == 1 ? StringTable.StringAt2672() : StringTable.StringAt2671());
        }

        // --- команды с весов ------------------------------------------------------------------

        private bool NeedLan(out ScaleConfig cfg)
        {
            // Only the one model value allowed here proceeds. Settings are saved only after that
            // check passes, and before any device I/O.
            cfg = Config();
            if (cfg.Model != StringTable.StringAt2693()) { _info.Text = StringTable.StringAt2694(); return false; }
            SaveSettings();
            return true;
        }

        private void Busy(bool on)
        {
            // Disables or re-enables the registered buttons and the grid together, so rows cannot
            // be edited while a worker reads them.
            foreach (var b in _busy) b.IsEnabled = !on;
            _grid.IsEnabled = !on;
        }

        private void ShowLast(ElicomPluProgrammer p)
        {
            // Shows the last request and reply frames in hex; a missing reply gets the placeholder
            // text instead.
            _hexLog.Text = StringTable.StringAt2650() + ElicomFrame.Hex(p.LastSent) + StringTable.StringAt2651() + (p.LastReceived == null ? StringTable.StringAt2652() : ElicomFrame.Hex(p.LastReceived));
        }

        /// <summary>Проверка связи и паспорт весов (INF) — без записи во флеш.</summary>
        private void TestConnection()
        {
            ScaleConfig cfg;
            // Device I/O runs on a thread-pool task. Every control update is marshalled back with
            // Dispatcher.Invoke.
            if (!NeedLan(out cfg)) return;
            Busy(true);
            _info.Text = StringTable.StringAt2695();
            Task.Run(() =>
            {
                // ShowLast is called inside the using block so the programmer's last frames are
                // read before it is disposed.
                using (var p = new ElicomPluProgrammer(cfg.Link(), cfg.ScaleNo))
                {
                    try
                    {
                        var info = p.ReadInfo();
                        Dispatcher.Invoke(() =>
                        {
                            // NewFormat is compared with true, so a null value reads the same as
                            // false.
                            _info.Text = StringTable.StringAt3867() + info.Version + StringTable.StringAt3868() + info.MaxPlu
                                + StringTable.StringAt3869() + (p.NewFormat == true ? StringTable.StringAt2417() : StringTable.StringAt3870()) + StringTable.StringAt3871();
                            ShowLast(p);
                        });
                    }
                    catch (Exception ex) { Dispatcher.Invoke(() => { _info.Text = StringTable.StringAt3872() + ex.Message; ShowLast(p); }); }
                }
                // Runs after the using block. A failure in ReadInfo is caught above, so the
                // buttons are re-enabled in that case too.
                Dispatcher.Invoke(() => Busy(false));
            });
        }

        /// <summary>Делит название на две строки: первая до cap0 символов, вторая до cap1.</summary>
        public static string[] SplitName(string name, int cap0 = 31, int cap1 = 31)
        {
            // A null name becomes the fallback string before trimming.
            name = (name ?? StringTable.CachedString19()).Trim();
            if (name.Length <= cap0) return new[] { name, StringTable.CachedString19() };
            // A non-positive cap1 means one line only, hard-cut at cap0.
            if (cap1 <= 0) return new[] { name.Substring(0, cap0).TrimEnd(), StringTable.CachedString19() };
            // The search runs backward from index cap0, which exists because the name is longer
            // than cap0 here. Example with cap0 = 31: a space at index 20 gives line one of 20
            // characters and the rest on line two.
            int cut = name.LastIndexOf(' ', cap0);
            // A space before cap0/3 (10 for 31), or no space at all (-1), would make line one too
            // short, so the name is cut hard at cap0 instead.
            if (cut < cap0 / 3) cut = cap0;
            var a = name.Substring(0, cut).Trim();
            var b = name.Substring(cut).Trim();
            // Line two is the remainder trimmed and then cut to cap1 characters; anything beyond
            // that is dropped.
            return new[] { a, b.Length > cap1 ? b.Substring(0, cap1) : b };
        }

        /// <summary>Передаёт выбранные товары: две строки названия, цифровой код и цена.</summary>
        private void Program()
        {
            // Commits any cell still being edited, so a PLU typed but not yet committed is in
            // PluText before validation.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            ScaleConfig cfg;
            if (!NeedLan(out cfg)) return;

            var chosen = _rows.Where(r => r.Send).ToList();
            if (chosen.Count == 0) { _info.Text = StringTable.StringAt2696(); return; }

            // Проверка номеров PLU до связи с весами.
            var plus = new Dictionary<int, Row>();
            // Each ticked row needs a PLU from 1 to 65535. Uniqueness is checked only among the
            // ticked rows. The first invalid row is selected and the run stops before any device
            // contact.
            foreach (var r in chosen)
            {
                int plu;
                if (!int.TryParse((r.PluText ?? StringTable.CachedString19()).Trim(), out plu) || plu < 1 || plu > 65535)
                { _info.Text = StringTable.StringAt481() + r.Name + StringTable.StringAt2697(); _grid.SelectedItem = r; return; }
                if (plus.ContainsKey(plu)) { _info.Text = StringTable.StringAt2698() + plu + StringTable.StringAt2699() + plus[plu].Name + StringTable.StringAt2700() + r.Name + StringTable.StringAt724(); return; }
                plus[plu] = r;
            }
            try
            {
                // Changed PLUs are stored before connecting. A repository error aborts with
                // nothing sent, and the updated Record.Plu guarantees Plu.Value below.
                foreach (var kv in plus)
                    if (kv.Value.Record.Plu != kv.Key) { _repo.SetPlu(kv.Value.Record.ItemId, kv.Key); kv.Value.Record.Plu = kv.Key; }
            }
            catch (Exception ex) { _info.Text = ex.Message; return; }

            // Combo selections are read here on the UI thread because WPF controls cannot be read
            // from the worker task.
            string enc = _encoding.SelectedIndex == 1 ? StringTable.StringAt2669() : StringTable.CachedString92();
            string priceCodec = _priceMode.SelectedIndex == 1 ? StringTable.StringAt2672() : StringTable.StringAt2671();

            Busy(true);
            _info.Text = StringTable.StringAt2701() + chosen.Count + StringTable.StringAt2702();
            Task.Run(() =>
            {
                int sent = 0;
                string failure = null;
                bool entered = false;
                using (var p = new ElicomPluProgrammer(cfg.Link(), cfg.ScaleNo))
                    try
                    {
                        var fw = p.ReadInfo();
                        // A MaxPlu of 0 skips the limit check. Example: with MaxPlu 3000, a row
                        // with PLU 4000 throws here, before programming mode is entered.
                        var over = chosen.FirstOrDefault(q => q.Record.Plu.Value > fw.MaxPlu && fw.MaxPlu > 0);
                        if (over != null)
                            throw new InvalidOperationException(StringTable.StringAt3873() + fw.MaxPlu + StringTable.StringAt3874()
                                + over.Name + StringTable.StringAt3875() + over.Record.Plu);
                        // entered is set only after EnterProgramming returns, so the finally block
                        // exits programming mode only when it was actually entered.
                        p.EnterProgramming(); entered = true;

                        // Text capacities are queried once for the first chosen row's PLU and
                        // applied to every row.
                        int max = chosen[0].Record.Plu.Value;
                        int cap0 = p.TextCapacity(max, 0);
                        int cap1 = p.TextCapacity(max, 1);
                        // A non-positive first-line capacity falls back to 31. A non-positive cap1
                        // makes SplitName return a single line.
                        if (cap0 <= 0) cap0 = 31;
                        foreach (var r in chosen)
                        {
                            int plu = r.Record.Plu.Value;
                            var lines = SplitName(r.Record.Name, cap0, cap1);
                            p.WriteText(plu, 0, EscPosCharset.Encode(lines[0], enc));
                            // The second text line is written only when the split produced a
                            // non-empty remainder.
                            if (lines[1].Length > 0) p.WriteText(plu, 1, EscPosCharset.Encode(lines[1], enc));
                            var code = (r.Record.Code ?? StringTable.CachedString19()).Trim();
                            // Only one to eight ASCII digits qualify. For example, "00123456" is
                            // written, while "123456789" or "12-3" is skipped.
                            if (code.Length > 0 && code.Length <= 8 && code.All(ch => ch >= '0' && ch <= '9'))
                                p.WriteText(plu, 5, Encoding.ASCII.GetBytes(code));       // строка 6 — цифровой код
                            p.WritePrice(plu, ElicomPrice.Encode(r.Record.PriceCents, priceCodec));
                            // Each row is marked sent right after its own price write. A failure
                            // mid-run leaves earlier rows marked and later rows untouched,
                            // matching the sent count.
                            _repo.MarkSent(r.Record.ItemId, r.Record.Name, r.Record.PriceCents);
                            // done is a per-iteration copy of the counter for the UI closure.
                            int done = ++sent;
                            Dispatcher.Invoke(() =>
                            {
                                _info.Text = StringTable.StringAt3882() + done + StringTable.StringAt700() + chosen.Count + StringTable.StringAt601();
                                r.State = StringTable.StringAt3883(); r.Send = false;
                            });
                        }
                    }
                    catch (Exception ex) { failure = ex.Message; }
                    finally
                    {
                        if (entered)                                     // весы не должны остаться в режиме записи
                            try { p.ExitProgramming(); } catch (Exception ex) { failure = (failure == null ? StringTable.CachedString19() : failure + StringTable.StringAt1922()) + StringTable.StringAt3876() + ex.Message; }
                        // Exceptions from the dispatcher call are swallowed so the cleanup path
                        // itself cannot throw.
                        try { Dispatcher.Invoke(() => ShowLast(p)); } catch { }
                    }
                try
                {
                    // The audit records how many of the chosen rows were sent. It runs after
                    // device work, whatever the outcome.
                    _adminRepo.AuditNote(_me.Id, StringTable.StringAt3877(), StringTable.StringAt2682(),
                        StringTable.StringAt3878() + sent + StringTable.StringAt3879() + chosen.Count + StringTable.StringAt1672());
                }
                catch { /* аудит не должен ронять перевыгрузку на весы */ }
                // Re-enables the controls and reports either full success or the partial count
                // together with the failure text.
                Dispatcher.Invoke(() =>
                {
                    Busy(false);
                    _info.Text = failure == null ? StringTable.StringAt3304() + sent + StringTable.StringAt3881()
                        : StringTable.StringAt3880() + sent + StringTable.StringAt700() + chosen.Count + StringTable.CachedString182() + failure;
                });
            });
        }

        /// <summary>«Прочитать»: PLU позиции весов — записанная цена, название и раскладка.</summary>
        private void ReadBack()
        {
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            ScaleConfig cfg;
            if (!NeedLan(out cfg)) return;
            // The target row is the current cell's row, then the selected row, then the first
            // loaded row. Its PLU only has to be a number of at least 1.
            var row = (_grid.CurrentItem as Row) ?? (_grid.SelectedItem as Row) ?? _rows.FirstOrDefault();
            int plu;
            if (row == null || !int.TryParse((row.PluText ?? StringTable.CachedString19()).Trim(), out plu) || plu < 1) { _info.Text = StringTable.StringAt2703(); return; }
            // The charset is read on the UI thread because the worker cannot read the combo box.
            string enc = _encoding.SelectedIndex == 1 ? StringTable.StringAt2669() : StringTable.CachedString92();

            Busy(true);
            _info.Text = StringTable.StringAt2704() + plu + StringTable.StringAt601();
            Task.Run(() =>
            {
                using (var p = new ElicomPluProgrammer(cfg.Link(), cfg.ScaleNo))
                {
                    string info;
                    try
                    {
                        var price = p.ReadPrice(plu);
                        var text = p.ReadText(plu, 0);
                        // Цена — последние три байта ответа.
                        var tail = price.Length >= 3 ? price.Skip(price.Length - 3).ToArray() : price;
                        info = StringTable.StringAt3884() + plu + StringTable.StringAt3885() + ElicomPrice.Describe(tail)
                            + StringTable.StringAt3886() + DecodeText(text, enc) + StringTable.StringAt3887()
                            + ElicomFrame.Hex(price) + StringTable.StringAt3888() + ElicomFrame.Hex(text);
                    }
                    catch (Exception ex) { info = StringTable.StringAt3889() + ex.Message; }
                    // One UI call sets the result, shows the frames and releases Busy, all while
                    // the programmer is still undisposed.
                    Dispatcher.Invoke(() => { _info.Text = info; ShowLast(p); Busy(false); });
                }
            });
        }

        private static string DecodeText(byte[] raw, string charset)
        {
            // TextOf extracts the text body from the raw reply. An empty body returns the fallback
            // string.
            byte[] body = ElicomPluProgrammer.TextOf(raw);
            if (body.Length == 0) return StringTable.CachedString19();
            if (charset == StringTable.StringAt2669())
            {
                var sb = new StringBuilder();
                foreach (byte b in body)
                {
                    char ch;
                    // The alternative charset maps 128–191 onto the 64 code points U+0410–U+044F
                    // (0x80 becomes А, 0xBF becomes я). Printable ASCII passes through unchanged,
                    // and any other byte shows as a middle dot.
                    if (b >= 128 && b <= 191) ch = (char)(1040 + (b - 128));
                    else if (b >= 32 && b < 128) ch = (char)b;
                    else ch = '\u00B7';
                    sb.Append(ch);
                }
                return sb.ToString().TrimEnd();
            }
            // Otherwise the body is decoded as Windows code page 1251, with trailing NUL and space
            // bytes trimmed.
            return Encoding.GetEncoding(1251).GetString(body).TrimEnd('\0', ' ');
        }
    }
}
