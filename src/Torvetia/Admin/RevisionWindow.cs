/*
 * Lets a user count stock in an editable grid as a new revision, or view a posted revision
 * read-only. Lines come from the grid's entry row, the locator (F4), item creation or the load-all
 * button, and each line carries the stock at the revision moment taken from
 * StockRepository.StockOf. Every change to the lines, and every committed cell, recalculates the
 * summary, which also restarts a one-second timer that writes a draft. Save validates and confirms
 * the lines, posts them through SaveRevision, reloads the stored document and switches the window
 * into view mode through ShowDoc. Almost every action first checks openedDoc: null means a new
 * revision is being edited, non-null means a saved document is shown.
 */
using App.Printing;
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Data;
using Torvetia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CoreModels = Torvetia.Core.Models;

namespace Torvetia.Admin
{
    /// <summary>
    /// Window built entirely in code, with no markup: a top bar with date and note, the grid in the
    /// middle, and status, summary and buttons at the bottom.
    /// </summary>
    public sealed class RevisionWindow : Window
    {
        private readonly StockRepository stockRepository;
        private readonly AdminRepository adminRepository;
        private readonly ISettingsRepository settingsRepository;
        private readonly User currentUser;
        /// <summary>
        /// Null while a new revision is being edited. It is set by the constructor for an existing
        /// document, or after a successful save, and from then on the editing paths return early.
        /// </summary>
        private StockDoc openedDoc;

        /// <summary>
        /// Backing list of the grid. Besides item lines it can hold the placeholder row managed by
        /// entry, so most counts and loops skip IsPlaceholder lines.
        /// </summary>
        private readonly ObservableCollection<EditLine> editLines = new ObservableCollection<EditLine>();
        private readonly DataGrid grid = ControlFactory.CreateDataGrid(true);
        private readonly TextBox noteBox = new TextBox { Padding = new Thickness(4) };
        private readonly TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly TextBlock summaryText = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Turns typing in the grid's new-line row into events (Picked, NotFound, Locator,
        /// EditItem), all wired in the constructor.
        /// </summary>
        private readonly GridItemEntry entry;
        private readonly Button saveButton, printButton, loadAllButton;
        private readonly IItemRepository itemRepository;
        private readonly SmartDateBox dateBox;
        /// <summary>
        /// Index of the counted-quantity column, used to start editing right after an item is
        /// added. BuildColumns recomputes it because the optional barcode and group columns come
        /// before it: without them it is 4 (code, name, unit, stock), and with both it becomes 6.
        /// </summary>
        private int qtyColumnIndex = 4;
        /// <summary>
        /// True only for a shown document that has correction lines. It adds the history column in
        /// BuildColumns and the corrected-sum part of the status text.
        /// </summary>
        private bool hasCorrections;
        private Button closeButton;
        /// <summary>
        /// Keys of the optional columns, read from settings and persisted by ChooseColumns. A
        /// non-empty set also makes CreateLine look up a barcode and a group name for each line.
        /// </summary>
        private HashSet<string> extraColumns;
        /// <summary>
        /// Created lazily by ScheduleDraftSave and stopped on its first tick, so it works as a
        /// one-shot debounce.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer draftTimer;

        /// <summary>Момент ревизии: для прошедшего дня — начало этого дня (UTC); для сегодняшнего — null, текущие остатки.
        /// Используется и для показа «на начала ревизии», и для сохранения.</summary>
        private DateTime? StockMoment
        {
            get
            {
                // When no date is selected, today is used. Only the date part is compared, so any
                // time today falls into the null branch.
                DateTime d = (dateBox.SelectedDate == null ? DateTime.Today : dateBox.SelectedDate.Value).Date;
                // Selecting yesterday gives yesterday's midnight converted to UTC, so stocks are
                // taken before that day's movements. Today, or a date after today, gives null.
                return d < DateTime.Today ? (DateTime?)d.ToUniversalTime() : null;
            }
        }

        /// <param name="existing">null — новая ревизия; иначе открыть существующую ревизию только для чтения.</param>
        public RevisionWindow(StockRepository stock, IItemRepository items, AdminRepository admin, Torvetia.Core.Abstractions.ISettingsRepository settings, CoreModels.User user, StockDoc existing)
        {
            // openedDoc must be assigned before entry is created, because the CanAdd lambda below
            // reads it.
            stockRepository = stock; itemRepository = items; adminRepository = admin; settingsRepository = settings; currentUser = user; openedDoc = existing;
            Title = existing == null ? StringTable.NewRevisionTitle() : StringTable.RevisionTitlePrefix() + existing.DocNo;
            Width = 960; Height = 640; MinWidth = 760; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new System.Windows.Media.FontFamily(StringTable.CachedString174()); FontSize = 14;
            // FindResource throws when the key is missing. The exception is swallowed, so the
            // window keeps its default background.
            try { Background = (System.Windows.Media.Brush)Application.Current.FindResource(StringTable.StringAt527()); } catch (Exception) { }
            // CanAdd is a lambda over openedDoc, so it reflects the current value. After a save it
            // no longer allows adding lines.
            entry = new GridItemEntry(grid, editLines, items) { CanAdd = () => openedDoc == null };
            entry.Picked += AddItem;
            entry.NotFound += CreateItem;
            entry.Locator += OpenLocator;
            PreviewKeyDown += OnWindowPreviewKeyDown;
            entry.EditItem += EditLineItem;
            DockPanel root = new DockPanel { Margin = new Thickness(12) };
            DockPanel top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The date box is built by BackdateHelper from the user and the settings. RestoreDraft
            // later respects its IsEnabled and DisplayDateStart.
            dateBox = BackdateHelper.CreateDateBox(user, settings);
            dateBox.SelectedDateChanged += OnDateChanged;
            noteBox.TextChanged += OnNoteChanged;
            TextBlock dateLabel = ControlFactory.CreateTextBlock(StringTable.DateLabel()); DockPanel.SetDock(dateLabel, Dock.Left); top.Children.Add(dateLabel);
            DockPanel.SetDock(dateBox, Dock.Left); top.Children.Add(dateBox);
            TextBlock noteLabel = ControlFactory.CreateTextBlock(StringTable.NoteCaption()); DockPanel.SetDock(noteLabel, Dock.Left); top.Children.Add(noteLabel);
            Button columnsButton = ControlFactory.CreateButton(StringTable.ColumnsButton(), OnColumnsClick, false); DockPanel.SetDock(columnsButton, Dock.Right); top.Children.Add(columnsButton);
            top.Children.Add(noteBox); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);

            // The stored column choice must be parsed before BuildColumns, which reads
            // extraColumns.
            extraColumns = ExtraColumns.Parse(settings.Get(StringTable.CachedString17(), StringTable.ExtraColumnsKey(), StringTable.CachedString19()));
            BuildColumns(); grid.ItemsSource = editLines;
            grid.PreviewKeyDown += OnGridPreviewKeyDown;
            grid.CellEditEnding += OnCellEditEnding;
            // Every insert or removal in editLines recalculates the summary, and through it
            // schedules a draft save.
            editLines.CollectionChanged += OnLinesChanged;

            DockPanel bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            WrapPanel buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            loadAllButton = ControlFactory.CreateButton(StringTable.LoadAllButton(), OnLoadAllClick, false);
            saveButton = ControlFactory.CreateButton(StringTable.SaveButton(), OnSaveClick, true);
            printButton = ControlFactory.CreateButton(StringTable.PrintButton(), OnPrintClick, false);
            buttons.Children.Add(loadAllButton); buttons.Children.Add(printButton); buttons.Children.Add(saveButton);
            closeButton = ControlFactory.CreateButton(existing == null ? StringTable.CachedString130() : StringTable.CachedString143(), OnCloseClick, false);
            buttons.Children.Add(closeButton);
            DockPanel.SetDock(buttons, Dock.Right);
            bottom.Children.Add(buttons);
            bottom.Children.Add(summaryText);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            // Added after the bottom panel, so the status line sits just above the buttons.
            DockPanel.SetDock(statusText, Dock.Bottom);
            root.Children.Add(statusText);
            // A new revision starts with the placeholder row and an entry hint. For an existing
            // document, ShowDoc removes the placeholder and replaces the status anyway.
            if (existing == null)
            {
                entry.EnsurePlaceholder();
                statusText.Text = StringTable.EntryHint();
            }
            // The grid is the last child, so the DockPanel gives it all the remaining space.
            root.Children.Add(grid);
            Content = root;
            // Printing is offered only for a saved document. New revisions hide the button until
            // ShowDoc shows it after a save.
            if (existing != null) ShowDoc(existing); else printButton.Visibility = Visibility.Collapsed;
            // Draft restore runs after the first render rather than in the constructor, and
            // OnContentRendered limits it to new revisions.
            ContentRendered += OnContentRendered;
            Closing += OnClosing;
        }

        // --- Просмотр существующей ревизии ------------------------------------------------------------------------------------

        private void ShowDoc(StockDoc doc)
        {
            // Also called from Save with the freshly stored document, so it must turn the whole
            // window read-only: note, date, grid and editing buttons.
            openedDoc = doc;
            if (closeButton != null) closeButton.Content = StringTable.StringAt666();
            entry.RemovePlaceholder();
            noteBox.Text = doc.Note ?? StringTable.CachedString19();
            noteBox.IsReadOnly = true;
            dateBox.SelectedDate = doc.Local.Date;
            dateBox.IsEnabled = false;
            editLines.Clear();
            // Correction lines are not shown as rows. They are grouped by item and joined into one
            // text per item. Each part is a sign, the formatted quantity, a separator and the
            // correction's note, and a plus sign is added only for positive quantities, e.g. for
            // +2 but not for -1.
            Dictionary<int, string> dict = doc.Lines.Where(l => l.IsCorrection).GroupBy(l => l.ItemId).ToDictionary(g => g.Key, g => string.Join(StringTable.CorrectionsSeparator(), g.Select(l => (l.SignedQty > 0 ? StringTable.PlusSign() : StringTable.CachedString19()) + Fmt.Qty(l.SignedQty) + StringTable.CachedString254() + l.Note)));
            // Each non-correction line becomes a row with its stock before, its counted quantity
            // and the joined corrections of the same item. A null StockBefore is shown as 0.
            foreach (StockDocLine l in doc.Lines.Where(l => !l.IsCorrection))
                editLines.Add(new EditLine { ItemId = l.ItemId, Code = l.Code, Name = l.Name, Unit = l.Unit, Stock = l.StockBefore ?? 0, QtyText = l.CountedQty.HasValue ? Fmt.Qty(l.CountedQty.Value) : StringTable.CachedString19(), UnitCostCents = l.UnitCostCents, Note = l.Note ?? StringTable.CachedString19(), Corrections = dict.TryGetValue(l.ItemId, out string cs) ? cs : StringTable.CachedString19() });
            // Must be set before BuildColumns so the history column is added when corrections
            // exist.
            hasCorrections = dict.Count > 0;
            BuildColumns();
            grid.IsReadOnly = true;
            saveButton.Visibility = Visibility.Collapsed;
            loadAllButton.Visibility = Visibility.Collapsed;
            printButton.Visibility = Visibility.Visible;
            UpdateSummary();
            // A backdated document shows its operation date in one format and its entry time,
            // converted to local time, in another. EnteredUtc.Value is read only in that branch.
            // The signed sum is appended only when there are corrections.
            statusText.Text = StringTable.PostedByPrefix() + doc.UserName + StringTable.CachedString251() + (!doc.IsBackdated ? doc.Local.ToString(StringTable.CachedString7()) : StringTable.BackdatedPrefix() + doc.Local.ToString(StringTable.CachedString11()) + StringTable.EnteredPrefix() + doc.EnteredUtc.Value.ToLocalTime().ToString(StringTable.CachedString7())) + (hasCorrections ? StringTable.CorrectedPrefix() + Fmt.MoneySigned(doc.SignedCents) : StringTable.CachedString19());
            // An annulled document gets a suffix in the title, and its note (or a default text) is
            // put before the status, which is shown in red.
            if (doc.IsAnnulled)
            {
                Title = StringTable.RevisionTitlePrefix() + doc.DocNo + StringTable.AnnulledSuffix();
                statusText.Text = (string.IsNullOrWhiteSpace(doc.Note) ? StringTable.DocAnnulled() : doc.Note.Trim()) + StringTable.StatusSeparator() + statusText.Text;
                statusText.Foreground = System.Windows.Media.Brushes.Firebrick;
            }
        }

        /// <summary>Подтягивает остатки «на начала ревизии» для строк с позицией (по выбранному моменту).</summary>
        private void RefreshStocks()
        {
            // A shown document keeps the stocks stored with it; only a new revision is refreshed.
            if (openedDoc != null) return;
            // Placeholder rows and lines without an item are skipped, and all stocks are read in
            // one StockOf call for the current StockMoment.
            List<EditLine> lines = editLines.Where(l => !l.IsPlaceholder && l.ItemId != 0).ToList();
            if (lines.Count == 0) return;
            System.Collections.Generic.IDictionary<int, decimal> stocks = stockRepository.StockOf(lines.Select(l => l.ItemId), StockMoment);
            foreach (EditLine l in lines)
            {
                // An item missing from the result counts as stock 0.
                l.Stock = stocks.TryGetValue(l.ItemId, out decimal s) ? s : 0;
                l.Refresh();
            }
            UpdateSummary();
        }

        private void AddItem(CoreModels.Item item)
        {
            if (openedDoc != null) return;
            // An item already in the revision is not added a second time. Only a status message
            // points to it.
            if (editLines.Any(l => l.ItemId == item.Id))
            {
                statusText.Text = StringTable.StringAt481() + item.Name + StringTable.AlreadyInRevisionSuffix();
                return;
            }
            // Uses the same StockMoment as the rest of the lines, so all stocks refer to one
            // moment. A missing entry gives 0.
            decimal stock = stockRepository.StockOf(new[] { item.Id }, StockMoment).TryGetValue(item.Id, out decimal s) ? s : 0;
            EditLine line = CreateLine(item, stock);
            // Inserted at the position reported by entry, so new lines land where the entry row
            // expects them.
            editLines.Insert(entry.InsertIndex, line);
            grid.SelectedItem = line;
            grid.ScrollIntoView(line);
            // Deferred at Background priority so the grid has generated the new row before the
            // quantity cell is made current and editing begins.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                grid.CurrentCell = new DataGridCellInfo(line, grid.Columns[qtyColumnIndex]);
                grid.BeginEdit();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void BuildColumns()
        {
            // Rebuilt from scratch on every call (column choice, shown document). The order of the
            // Add calls fixes where the quantity column ends up.
            grid.Columns.Clear();
            grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.CodeHeader(), StringTable.CodeBinding(), 80, false, true, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.NameHeader(), StringTable.StringAt576(), 0, false, false, null));
            // Barcode and group, if chosen, go right after the name.
            ExtraColumns.AddTo(grid, extraColumns, new[] { StringTable.BarcodeColumn(), StringTable.GroupColumn() });
            grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.UnitHeader(), StringTable.UnitBinding(), 60, false, true, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.StockHeader(), StringTable.StockBinding(), 100, true, true, null));
            // Taken before the quantity column is added, so it equals that column's index.
            qtyColumnIndex = grid.Columns.Count;
            grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.QtyHeader(), StringTable.StringAt471(), 100, true, false, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.DiffHeader(), StringTable.DiffBinding(), 90, true, true, null));
            // Cost, if chosen, goes after the difference column.
            ExtraColumns.AddTo(grid, extraColumns, new[] { StringTable.CostColumn() });
            grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.CorrectionsHeader(), StringTable.CorrectionsBinding(), 100, true, true, null));
            grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.NoteCaption(), StringTable.NoteBinding(), 160, false, false, null));
            // The history column holds the joined correction texts and exists only when the shown
            // document has corrections.
            if (hasCorrections) grid.Columns.Add(ControlFactory.CreateTextColumn(StringTable.HistoryHeader(), StringTable.HistoryBinding(), 280, false, true, null));
        }

        private void ChooseColumns()
        {
            // Only when Choose returns true is the new set stored in settings and the grid
            // rebuilt.
            if (ExtraColumns.Choose(this, extraColumns, new[] { StringTable.BarcodeColumn(), StringTable.GroupColumn(), StringTable.CostColumn() }))
            {
                settingsRepository.Set(StringTable.CachedString17(), StringTable.ExtraColumnsKey(), ExtraColumns.Join(extraColumns));
                BuildColumns();
            }
        }

        /// <summary>Строка с остатком «на начала ревизии» (общий код для окна и черновика).</summary>
        private EditLine CreateLine(CoreModels.Item item, decimal stock)
        {
            // Both UnitCostCents and CurrentCostCents start from the item's current cost, and
            // QtyText starts as CachedString19.
            EditLine line = new EditLine { ItemId = item.Id, Code = item.Code, Name = item.Name, Unit = item.Unit, Stock = stock, QtyText = StringTable.CachedString19(), UnitCostCents = item.CostCents, CurrentCostCents = item.CostCents };
            // Barcode and group lookups cost repository calls for each line, so they run only when
            // some extra column is enabled.
            if (extraColumns.Count > 0)
            {
                // Takes the item's first barcode. Any failure falls back to CachedString19 instead
                // of stopping the line from being added.
                try { line.Barcode = adminRepository.Barcodes(item.Id).Select(b => b.Barcode).FirstOrDefault() ?? StringTable.CachedString19(); } catch (Exception) { line.Barcode = StringTable.CachedString19(); }
                // Reads the group list from Groups(1) for each line and matches it on GroupId.
                // When no group matches, the line gets CachedString19.
                CoreModels.Group g = adminRepository.Groups(1).FirstOrDefault(x => x.Id == item.GroupId);
                line.GroupName = g != null ? g.Name : StringTable.CachedString19();
            }
            return line;
        }

        private void LoadAllMaterials()
        {
            // Searches with CachedString19 and a limit of 100000, and keeps items whose ItemType
            // is 0 and that are not already lines. A repeated click therefore adds only the items
            // still missing.
            List<CoreModels.Item> materials = itemRepository.Search(StringTable.CachedString19(), 100000).Where(h => h.ItemType == 0 && !editLines.Any(l => l.ItemId == h.Id)).ToList();
            if (materials.Count == 0) { statusText.Text = StringTable.NoItemsToLoad(); return; }
            // Nothing is added unless the user confirms the count with OK.
            if (MessageBox.Show(this, StringTable.LoadAllQuestionPrefix() + materials.Count + StringTable.LoadAllQuestionSuffix(), StringTable.DialogTitle(), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // One StockOf call covers all new items at the revision moment.
            System.Collections.Generic.IDictionary<int, decimal> stocks = stockRepository.StockOf(materials.Select(h => h.Id), StockMoment);
            foreach (CoreModels.Item item in materials)
                editLines.Insert(entry.InsertIndex, CreateLine(item, stocks.TryGetValue(item.Id, out decimal s) ? s : 0));
        }

        private void UpdateSummary()
        {
            // Every summary refresh also restarts the draft timer, so any path that changes lines
            // ends in a draft save.
            ScheduleDraftSave();
            // Filled means a non-placeholder line whose QtyText parses into Qty.
            List<EditLine> filled = editLines.Where(l => !l.IsPlaceholder && l.Qty.HasValue).ToList();
            int changed = filled.Count(l => l.Diff.HasValue && l.Diff.Value != 0);
            // Each line's money difference is Diff times unit cost in cents, rounded away from
            // zero per line before summing. E.g. Diff -1.5 at 333 cents gives -499.5, which
            // becomes -500.
            long sum = filled.Sum(l => l.Diff.HasValue ? (long)Math.Round(l.Diff.Value * l.UnitCostCents, MidpointRounding.AwayFromZero) : 0);
            // Shows filled lines out of all item lines, how many of them differ from stock, and
            // the signed money sum.
            summaryText.Text = StringTable.FilledPrefix() + filled.Count + StringTable.StringAt700() + editLines.Count(l => !l.IsPlaceholder) + StringTable.DifferencesPrefix() + changed + StringTable.SumPrefix() + Fmt.MoneySigned(sum);
        }

        private void Save()
        {
            if (openedDoc != null) return;
            // Commits a pending cell edit so the last typed quantity reaches QtyText before lines
            // are collected.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Only lines with some quantity text are posted. Lines left without a quantity are
            // dropped from the revision.
            List<EditLine> lines = editLines.Where(l => !string.IsNullOrWhiteSpace(l.QtyText)).ToList();
            if (lines.Count == 0) { statusText.Text = StringTable.NothingToSave(); return; }
            // A quantity that does not parse, or is negative, blocks the whole save and selects
            // that line. Zero is accepted.
            EditLine invalid = lines.FirstOrDefault(l => !l.Qty.HasValue || l.Qty.Value < 0);
            if (invalid != null) { statusText.Text = StringTable.InvalidQtyPrefix() + invalid.Name + StringTable.InvalidQtySuffix(); grid.SelectedItem = invalid; return; }
            int differences = lines.Count(l => l.Diff.HasValue && l.Diff.Value != 0);
            if (MessageBox.Show(this, StringTable.ConfirmSavePrefix() + lines.Count + StringTable.ConfirmSaveMiddle() + differences + StringTable.ConfirmSaveSuffix(), StringTable.DialogTitle(), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // Only the item, counted quantity and note of each line are sent. Stock and cost shown
            // in the grid are not part of the document.
            StockDoc doc = new StockDoc { Note = noteBox.Text };
            foreach (EditLine l in lines)
                doc.Lines.Add(new StockDocLine { ItemId = l.ItemId, CountedQty = l.Qty.Value, Note = l.Note });
            // BackdateHelper may refuse the save for the chosen date and items. On success it
            // provides the operation time in UTC and the save options.
            if (!BackdateHelper.TryValidateStockSave(this, stockRepository, settingsRepository, currentUser, doc.Lines.Select(l => l.ItemId), dateBox.SelectedDate, StringTable.RevisionNumberCaption(), out DateTime? operationUtc, out StockSaveOptions options, out string error)) { statusText.Text = error; return; }
            doc.OperationUtc = operationUtc;
            try
            {
                // SaveRevision returns the document number, which is used to reload the stored
                // document so the view shows what was actually saved.
                string num = stockRepository.SaveRevision(doc, currentUser.Id, options);
                StockDoc saved = stockRepository.Doc(2, num);
                openedDoc = saved; Title = StringTable.RevisionTitlePrefix() + num;
                // The draft is deleted only after the save succeeded.
                Torvetia.Services.Drafts.Delete(StringTable.DraftKey());
                // ShowDoc rewrites statusText, so the saved message is put in front of its text
                // afterwards, together with the doc's SaveNote when one is set.
                ShowDoc(saved);
                statusText.Text = StringTable.SavedPrefix() + num + (string.IsNullOrEmpty(doc.SaveNote) ? StringTable.CachedString19() : StringTable.CachedString254() + doc.SaveNote) + StringTable.SavedSeparator() + statusText.Text;
            }
            catch (Exception ex) { statusText.Text = StringTable.NotSavedPrefix() + ex.Message; }
        }

        /// <summary>
        /// Each call restarts the one-second timer, so a draft is written only after a second
        /// without further changes. The IsLoaded check skips changes made while the window is still
        /// being built.
        /// </summary>
        private void ScheduleDraftSave() { if (openedDoc == null && IsLoaded) { if (draftTimer == null) { draftTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; draftTimer.Tick += OnDraftTimerTick; } draftTimer.Stop(); draftTimer.Start(); } }

        /// <param name="immediate">true — запись сейчас (закрытие окна), false — по таймеру, если черновики включены.</param>
        private void SaveDraft(bool immediate)
        {
            if (openedDoc != null) return;
            // Timer-driven saves respect the drafts setting. The immediate save from closing
            // writes even when drafts are disabled.
            if (!immediate && !Torvetia.Services.Drafts.Enabled(settingsRepository)) return;
            // Lines need an item but not a quantity, so items without a typed count are kept in
            // the draft too.
            List<EditLine> filled = editLines.Where(l => !l.IsPlaceholder && l.ItemId != 0).ToList();
            // With no item lines left, any previous draft is removed instead of writing an empty
            // one.
            if (filled.Count == 0) { Torvetia.Services.Drafts.Delete(StringTable.DraftKey()); return; }
            try
            {
                DraftDoc draft = new DraftDoc { Note = noteBox.Text, OpDate = Torvetia.Services.Drafts.OpDateOf(dateBox.SelectedDate) };
                // Quantities are stored as typed text and stocks are not stored. RestoreDraft
                // recomputes the stocks for the restored date.
                foreach (EditLine l in filled) draft.Lines.Add(new DraftLine { ItemId = l.ItemId, Code = l.Code, Name = l.Name, QtyText = l.QtyText, Note = l.Note });
                Torvetia.Services.Drafts.Save(StringTable.DraftKey(), draft);
            }
            catch (Exception ex) { statusText.Text = StringTable.DraftNotSavedPrefix() + ex.Message; }
        }

        private void RestoreDraft()
        {
            if (openedDoc != null || !Torvetia.Services.Drafts.Enabled(settingsRepository)) return;
            DraftDoc draft = Torvetia.Services.Drafts.Load(StringTable.DraftKey());
            if (draft == null || draft.Lines.Count == 0) return;
            // When Drafts.Ask is true the user is asked, and declining deletes the draft. When it
            // is false the draft is restored without a question.
            if (Torvetia.Services.Drafts.Ask(settingsRepository) && MessageBox.Show(this, StringTable.DraftFoundPrefix() + draft.SavedAtLocal.ToString(StringTable.StringAt395()) + StringTable.DraftFoundMiddle() + ControlFactory.FormatCount(draft.Lines.Count) + StringTable.DraftFoundSuffix(), StringTable.DialogTitle(), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes) { Torvetia.Services.Drafts.Delete(StringTable.DraftKey()); return; }
            noteBox.Text = draft.Note ?? StringTable.CachedString19();
            DateTime? opDate = Torvetia.Services.Drafts.ParseOpDate(draft.OpDate);
            // The saved date is applied only if the date box is enabled and the date is not
            // earlier than its DisplayDateStart. This fires OnDateChanged while no item lines
            // exist yet, so RefreshStocks does nothing then.
            if (opDate.HasValue && dateBox.IsEnabled && (!dateBox.DisplayDateStart.HasValue || opDate.Value >= dateBox.DisplayDateStart.Value)) dateBox.SelectedDate = opDate.Value;
            // Stocks are read after the date is restored, so they match the restored StockMoment.
            System.Collections.Generic.IDictionary<int, decimal> stocks = stockRepository.StockOf(draft.Lines.Select(l => l.ItemId), StockMoment);
            int gone = 0;
            foreach (DraftLine l in draft.Lines)
            {
                // Each item is re-read. Items that no longer exist are counted as gone and
                // skipped.
                CoreModels.Item item = adminRepository.GetItem(l.ItemId);
                if (item == null) { gone++; continue; }
                EditLine line = CreateLine(item, stocks.TryGetValue(item.Id, out decimal s) ? s : 0);
                line.QtyText = l.QtyText ?? StringTable.CachedString19();
                line.Note = l.Note ?? StringTable.CachedString19();
                // Each insert raises CollectionChanged and so recalculates the summary.
                editLines.Insert(entry.InsertIndex, line);
            }
            UpdateSummary();
            // Reports how many lines were restored and, if any, how many were skipped.
            statusText.Text = StringTable.DraftRestoredPrefix() + draft.SavedAtLocal.ToString(StringTable.StringAt395()) + StringTable.CachedString35() + (draft.Lines.Count - gone) + StringTable.StringAt720() + (gone > 0 ? StringTable.CachedString251() + gone + StringTable.SkippedSuffix() : StringTable.CachedString19()) + StringTable.CachedString236();
        }

        /// <summary>Открыть позицию строки на редактирование и обновить строку по сохранённой позиции.</summary>
        private void EditLineItem(EditLine line)
        {
            // Rows without an item, including the placeholder, cannot be edited this way.
            if (line == null || line.ItemId == 0) return;
            CoreModels.Item item = adminRepository.GetItem(line.ItemId);
            if (item == null) return;
            ItemEditWindow w = new ItemEditWindow(adminRepository, currentUser, item) { Owner = this };
            if (w.ShowDialog() != true) return;
            // The item is re-read after the dialog. The dialog's SavedItem is used only if the
            // repository returns null.
            CoreModels.Item changed = adminRepository.GetItem(line.ItemId) ?? w.SavedItem;
            if (changed == null) return;
            // Code, name, unit and cost are refreshed, while stock and counted quantity stay. The
            // summary sum changes with the new cost.
            line.Code = changed.Code; line.Name = changed.Name; line.Unit = changed.Unit; line.UnitCostCents = changed.CostCents; line.Refresh();
            UpdateSummary();
            statusText.Text = StringTable.ItemSavedPrefix() + changed.Name + StringTable.ItemSavedSuffix();
        }

        private void OpenLocator()
        {
            if (openedDoc != null) return;
            // The typed text is read before CancelEntry is called and passed to the locator as its
            // starting search.
            string typed = entry.Text;
            entry.CancelEntry();
            LocatorWindow w = new LocatorWindow((text, limit) => itemRepository.Search(text, limit), false, typed) { Owner = this };
            // On cancel, focus returns to the entry row.
            if (w.ShowDialog() != true || w.Selected == null) { entry.FocusNew(true); return; }
            // Items whose ItemType is not 0 are rejected with a status message.
            if (w.Selected.ItemType != 0) { statusText.Text = StringTable.OnlyMaterials(); entry.FocusNew(true); return; }
            AddItem(w.Selected);
        }

        private void CreateItem(string name)
        {
            if (openedDoc != null) return;
            // The unmatched text is prefilled into the new item dialog.
            ItemEditWindow w = new ItemEditWindow(adminRepository, currentUser, null) { Owner = this, Prefill = name };
            // A cancelled dialog, or an item without an Id, returns focus to the entry row.
            if (w.ShowDialog() != true || w.SavedItem == null || w.SavedItem.Id == 0) { entry.FocusNew(true); return; }
            // The item is re-read to get its stored values, with the dialog's copy as fallback.
            // AddItem then puts it into the grid.
            CoreModels.Item item = adminRepository.GetItem(w.SavedItem.Id) ?? w.SavedItem;
            AddItem(item);
            statusText.Text = StringTable.ItemCreatedPrefix() + item.Name + StringTable.ItemCreatedSuffix();
        }

        private void Print()
        {
            // Only a saved document can be printed.
            if (openedDoc != null) DocumentPrinter.PrintSignedStockDoc(openedDoc, settingsRepository, currentUser, this);
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F4 opens the locator from anywhere in the window, but only for a new revision.
            if (e.Key == Key.F4 && openedDoc == null) { OpenLocator(); e.Handled = true; }
        }

        /// <summary>
        /// A new date changes StockMoment, so line stocks are refreshed.
        /// </summary>
        private void OnDateChanged(object sender, EventArgs e) { RefreshStocks(); ScheduleDraftSave(); }

        private void OnNoteChanged(object sender, TextChangedEventArgs e) { ScheduleDraftSave(); }

        private void OnColumnsClick(object sender, RoutedEventArgs e) { ChooseColumns(); }

        private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // entry gets the first chance at every key. If it handles the key, the grid handlers
            // below do nothing.
            if (entry.HandleKey(e)) return;
            EditLine cur = (grid.CurrentItem ?? grid.SelectedItem) as EditLine;
            // The placeholder row counts as no current row.
            if (cur != null && cur.IsPlaceholder) cur = null;
            // Delete outside cell editing removes every line with a selected cell, or else the
            // current line. Placeholder rows are never removed.
            if (e.Key == Key.Delete && openedDoc == null && !DataGridExtensions.IsEditingCell(grid))
            {
                List<EditLine> selected = grid.SelectedCells.Select(c => c.Item).OfType<EditLine>().Where(l => !l.IsPlaceholder).Distinct().ToList();
                if (selected.Count == 0 && cur != null) selected.Add(cur);
                if (selected.Count == 0) return;
                foreach (EditLine l in selected) editLines.Remove(l);
                UpdateSummary();
                e.Handled = true;
                return;
            }
            // Up and Down while editing commit the cell and continue editing the same column in
            // the neighbouring row.
            if ((e.Key == Key.Up || e.Key == Key.Down) && cur != null && DataGridExtensions.IsEditingCell(grid))
            {
                e.Handled = true;
                DataGridColumn col = grid.CurrentCell.Column;
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                int target = editLines.IndexOf(cur) + (e.Key == Key.Down ? 1 : -1);
                // At the first or last row the edit is committed but the cell does not move.
                if (col == null || target < 0 || target >= editLines.Count) return;
                // Moving onto the placeholder hands focus to the entry row.
                if (editLines[target].IsPlaceholder) { entry.FocusNew(false); return; }
                grid.SelectedItem = editLines[target];
                grid.CurrentCell = new DataGridCellInfo(editLines[target], col);
                grid.ScrollIntoView(editLines[target]);
                Dispatcher.BeginInvoke(new Action(() => grid.BeginEdit()), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            // Влево/вправо по колонкам строки.
            if ((e.Key == Key.Left || e.Key == Key.Right) && cur != null && DataGridExtensions.IsEditingCell(grid))
            {
                // Стрелка внутри текста редактируемой ячейки двигает курсор; на соседнюю колонку — только с края.
                if (Keyboard.FocusedElement is TextBox tb && tb.Text.Length > 0 && tb.SelectionLength != tb.Text.Length
                    && (e.Key == Key.Left ? tb.CaretIndex > 0 : tb.CaretIndex < tb.Text.Length)) return;
                // Neighbours are found by DisplayIndex, so the movement follows the columns as the
                // user has reordered them.
                DataGridColumn col = grid.CurrentCell.Column;
                if (col == null) return;
                DataGridColumn other = e.Key == Key.Right
                    ? grid.Columns.Where(x => x.DisplayIndex > col.DisplayIndex).OrderBy(x => x.DisplayIndex).FirstOrDefault()
                    : grid.Columns.Where(x => x.DisplayIndex < col.DisplayIndex).OrderByDescending(x => x.DisplayIndex).FirstOrDefault();
                if (other == null) return;
                e.Handled = true;
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CurrentCell = new DataGridCellInfo(cur, other);
                // A read-only column becomes current but is not put into edit mode.
                if (!other.IsReadOnly) Dispatcher.BeginInvoke(new Action(() => grid.BeginEdit()), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            // Enter commits the cell and edits the next editable column to the right. After the
            // last editable column it commits the row and moves to the entry row.
            if (e.Key == Key.Return && openedDoc == null && cur != null)
            {
                e.Handled = true;
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                // With no current column, start is -1, so the first editable column is chosen.
                int start = grid.CurrentCell.Column != null ? grid.CurrentCell.Column.DisplayIndex : -1;
                DataGridColumn next = grid.Columns.Where(col => !col.IsReadOnly && col.DisplayIndex > start).OrderBy(col => col.DisplayIndex).FirstOrDefault();
                if (next != null)
                {
                    grid.CurrentCell = new DataGridCellInfo(cur, next);
                    Dispatcher.BeginInvoke(new Action(() => grid.BeginEdit()), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                {
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                    UpdateSummary();
                    entry.FocusNew(true);
                }
            }
        }

        /// <summary>
        /// CellEditEnding fires before the value is written to the line, so the recalculation is
        /// queued to run afterwards.
        /// </summary>
        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e) { Dispatcher.BeginInvoke(new Action(() => UpdateSummary())); }

        private void OnLinesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { UpdateSummary(); }

        private void OnLoadAllClick(object sender, RoutedEventArgs e) { LoadAllMaterials(); }

        private void OnSaveClick(object sender, RoutedEventArgs e) { Save(); }

        private void OnPrintClick(object sender, RoutedEventArgs e) { Print(); }

        private void OnCloseClick(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Runs only for a new revision: the draft is offered first, then focus goes to the entry
        /// row.
        /// </summary>
        private void OnContentRendered(object sender, EventArgs e) { if (openedDoc == null) { RestoreDraft(); entry.FocusNew(true); } }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (openedDoc != null) return;
            // filled counts lines with quantity text. all counts every item line.
            int filled = editLines.Count(l => !l.IsPlaceholder && !string.IsNullOrWhiteSpace(l.QtyText));
            int all = editLines.Count(l => !l.IsPlaceholder);
            // With no item lines, any draft is removed and the window closes without a question.
            if (all == 0) { Torvetia.Services.Drafts.Delete(StringTable.DraftKey()); return; }
            if (!Torvetia.Services.Drafts.Enabled(settingsRepository))
            {
                // With drafts disabled, the user is asked only when quantities were typed, with No
                // as default. Any answer but Yes keeps the window open, and lines without
                // quantities are discarded silently.
                if (filled > 0 && MessageBox.Show(this, StringTable.UnsavedLinesPrefix() + filled + StringTable.ConfirmCloseSuffix(), StringTable.DialogTitle(), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) e.Cancel = true;
                return;
            }
            // With drafts enabled, Yes writes the draft immediately, No deletes it, and Cancel
            // keeps the window open.
            MessageBoxResult r = MessageBox.Show(this, StringTable.UnsavedLinesPrefix() + ControlFactory.FormatCount(all) + StringTable.CachedString251() + filled + StringTable.SaveDraftQuestionSuffix(), StringTable.DialogTitle(), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (r == MessageBoxResult.Yes) SaveDraft(true); else Torvetia.Services.Drafts.Delete(StringTable.DraftKey());
        }

        private void OnDraftTimerTick(object sender, EventArgs e)
        {
            // Stopped first so the timer fires once per burst of changes until ScheduleDraftSave
            // starts it again.
            draftTimer.Stop();
            SaveDraft(false);
        }
    }
}
