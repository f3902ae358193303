/*
 * Drives the sale screen's receipt and its catalog tiles. Typed or scanned input goes through
 * SubmitInput to AddItem, which checks the item against scale weight, unit rules, the frozen
 * catalog and sale extensions before it adds a line or merges into one. Every change to the lines
 * ends in Recalc, which rebuilds rule discounts, lets per-line manual discounts override them,
 * raises the totals and schedules a draft save. Key gestures are mapped through bindingsByKey to
 * actions, and most actions are held back while an overlay is open. The tile area walks the group
 * tree by parent id, gathers the items of a group's whole subtree, sorts them and pages them,
 * fetching images only for the page shown.
 */
using App.Resources;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;
using Torvetia.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Torvetia.ViewModels
{
    public partial class SaleViewModel : ViewModelBase, ISaleHost
    {
        /// <summary>
        /// Group whose tiles are shown; it is set through CurrentGroup so that change notification
        /// is raised.
        /// </summary>
        private Group currentGroup;

        // ---- Пересчет скидок и правил ----
        public void Recalc()
        {
            // With the stock column shown, every distinct item on the receipt gets its stock text
            // refreshed first, without warnings; duplicates by Id are collapsed so each item is
            // looked up once.
            if (showStockColumn)
                foreach (var item in Lines.Select(l => l.Item).GroupBy(i => i.Id).Select(g => g.First()).ToList())
                    UpdateStockText(item, false);

            // Each rule line keeps its SaleLineVm in Tag, and the loop below uses that to copy the
            // engine's per-line results back.
            var ruleLines = Lines.Select(l => ToPriceRuleLine(l)).ToList();
            PriceRuleResult result;
            // With rulesEnabled off, an empty result is used, so rule discounts, applied
            // names, messages and blocking are all cleared.
            if (!rulesEnabled)
            {
                result = new PriceRuleResult();
            }
            else
            {
                // Rules are evaluated against local time, the cashier, the partner and its group
                // (both null without a partner), and whether rules combine.
                var context = new PriceRuleContext
                {
                    NowLocal = DateTime.Now,
                    UserId = currentUser.Id,
                    Combine = combineRules,
                };
                context.PartnerId = selectedPartner == null ? (int?)null : selectedPartner.Id;
                context.PartnerGroupId = selectedPartner == null ? (int?)null : selectedPartner.GroupId;
                context.RefName = DescribeRuleTerm;
                result = PriceRuleEngine.Apply(priceRules, ruleLines, context);
            }
            // Stored even when rules are off, so it always matches the discounts last written to
            // the lines.
            priceRuleResult = result;

            // Rule results are written to every line first. A line whose manual percent is later
            // removed therefore falls back to the rule discount on the next Recalc.
            foreach (var ruleLine in ruleLines)
            {
                var line = (SaleLineVm)ruleLine.Tag;
                line.DiscountCents = ruleLine.DiscountCents;
                line.PriceRuleId = ruleLine.PriceRuleId;
                line.PriceRuleName = ruleLine.PriceRuleName;
            }

            // ручная скидка строки перекрывает скидку по правилам
            bool manual = false;
            foreach (var line in Lines)
            {
                if (line.ManualDiscountPct <= 0m) continue;
                manual = true;
                // The manual percent is taken off the gross, rounded half away from zero and
                // capped at the gross. For example, 1999 cents at 15% gives 299.85, stored as 300.
                // A percent above 100 still yields at most 1999.
                line.DiscountCents = Math.Min(line.GrossCents,
                    (long)Math.Round(line.GrossCents * line.ManualDiscountPct / 100m, MidpointRounding.AwayFromZero));
                line.PriceRuleId = null;
                line.PriceRuleName = ManualDiscountName(line.ManualDiscountPct, line.ManualDiscountBy);
            }

            // The applied names are the engine's rule names, plus one manual-discount entry when
            // any line has a manual percent.
            appliedRulesText = string.Join(StringTable.CachedString251(),
                result.AppliedRuleNames.Concat(manual ? new[] { StringTable.ManualDiscountRuleName() } : new string[0]));
            isBlocked = result.Blocked;
            blockReason = result.BlockReason;
            // With a manual discount the total is summed from the lines, which mixes manual and
            // rule discounts line by line. Otherwise the engine's own total is used.
            DiscountTotalCents = manual ? Lines.Sum(l => l.DiscountCents) : result.DiscountCents;
            Raise(StringTable.RecalcProperty1());
            Raise(StringTable.RecalcProperty2());
            Raise(StringTable.RecalcProperty3());
            Raise(StringTable.RecalcProperty4());

            // The combined text of the messages and the block reason acts as a key. Toasts go out
            // only when it differs from the previous one, so repeated Recalc calls in the same
            // state do not repeat them.
            string message = string.Join(StringTable.CachedString172(), result.Messages)
                + (result.Blocked ? StringTable.BlockReasonSeparator() + result.BlockReason : StringTable.CachedString19());
            if (message != lastMessageText)
            {
                lastMessageText = message;
                foreach (var text in result.Messages)
                    PublishToast(text);
                if (result.Blocked)
                    PublishToast(StringTable.BlockReasonPrefix() + result.BlockReason);
            }
            // Every recalculation, including those caused by adding, changing or removing lines,
            // ends by scheduling a draft save.
            ScheduleDraftSave();
        }

        // ---- Горячие клавиши ----
        /// <summary>Клавиша, назначенная действию; пусто - не назначена.</summary>
        private string ResolveKeyLabel(string action)
        {
            // Reverse lookup in bindingsByKey that returns the first key bound to the action. With
            // no binding, FirstOrDefault yields a pair whose Key is null, and the StringTable
            // fallback is used instead.
            return bindingsByKey.FirstOrDefault(p => p.Value == action).Key ?? StringTable.CachedString19();
        }

        /// <summary>
        /// Like the other key hints, this text is rebuilt on every read from the current bindings.
        /// </summary>
        public string SearchKeyText
            { get { return StringTable.SearchKeyPrefix() + ResolveKeyLabel(StringTable.ActionSearch()) + StringTable.CachedString23(); } }

        public string MarkDeleteKeyText
            { get { return StringTable.MarkDeleteKeyPrefix() + ResolveKeyLabel(StringTable.ActionMarkDelete()) + StringTable.CachedString23(); } }

        public string DeliveryKeyText
        {
            get
            {
                string key = ResolveKeyLabel(StringTable.ActionDelivery());
                // When the resolved label has zero length, a separate text replaces the prefixed
                // hint.
                if (key.Length != 0)
                    return StringTable.DeliveryKeyPrefix() + key + StringTable.CachedString23();
                return StringTable.DeliveryKeyNone();
            }
        }

        /// <summary>
        /// Only a signed-in user whose Role is 5 or higher can deliver; with no user the result is
        /// false.
        /// </summary>
        public bool CanDeliver { get { return currentUser != null && currentUser.Role >= 5; } }

        public string PayKeyText
            { get { return StringTable.PayKeyPrefix() + ResolveKeyLabel(StringTable.ActionPay()) + StringTable.CachedString23(); } }

        public string PayCardKeyText
            { get { return StringTable.PayCardKeyPrefix() + ResolveKeyLabel(StringTable.ActionPayCard()) + StringTable.CachedString23(); } }

        public string LockKeyText
            { get { return StringTable.LockKeyPrefix() + ResolveKeyLabel(StringTable.ActionLock()) + StringTable.CachedString23(); } }

        public string ScanPlaceholder { get { return StringTable.ScanPlaceholderText(); } }

        public string ScanHelp
        {
            get
            {
                return StringTable.ScanHelpStart() + ResolveKeyLabel(StringTable.ActionPick()) + StringTable.ScanHelpMiddle()
                    + ResolveKeyLabel(StringTable.ActionSearch()) + StringTable.ScanHelpEnd();
            }
        }

        /// <summary>
        /// Maps a key gesture through bindingsByKey to an action. It returns true for a known bound
        /// action even when an open overlay holds that action back, so the caller treats the key as
        /// consumed. Unbound gestures, null actions and unknown actions return false.
        /// </summary>
        public bool HandleGesture(string gesture)
        {
            string action;
            if (!bindingsByKey.TryGetValue(gesture, out action)) return false;
            if (action == null) return false;

            // Pick, search, partner and delivery act only when no overlay is open. All but pick
            // also hide the suggestions, and each handler may be null.
            if (action == StringTable.ActionPick())
            {
                if (!AnyOverlay) focusSaleHandler?.Invoke(this, EventArgs.Empty);
                return true;
            }
            if (action == StringTable.ActionSearch())
            {
                if (!AnyOverlay)
                {
                    HideSuggestions();
                    searchHandler?.Invoke(this, EventArgs.Empty);
                }
                return true;
            }
            if (action == StringTable.ActionPartner())
            {
                if (!AnyOverlay)
                {
                    HideSuggestions();
                    partnerHandler?.Invoke(this, EventArgs.Empty);
                }
                return true;
            }
            if (action == StringTable.ActionDelivery())
            {
                if (!AnyOverlay)
                {
                    HideSuggestions();
                    deliveryHandler?.Invoke(this, EventArgs.Empty);
                }
                return true;
            }
            if (action == StringTable.ActionMarkDelete())
            {
                if (!AnyOverlay) MarkOrDelete();
                return true;
            }
            if (action == StringTable.ActionPay())
            {
                // Inside the pay panel this key pays cash for the exact amount, and SetExact must
                // run before FinishCash. Outside the panel, the panel is opened unless another
                // overlay is up.
                if (PayVisible)
                {
                    SetExact();
                    FinishCash();
                }
                else if (!AnyOverlay)
                {
                    OpenPay(true);
                }
                return true;
            }
            if (action == StringTable.ActionPayCard())
            {
                // Card pay finishes only in an open pay panel with card enabled. Otherwise it
                // opens the panel, but only for a non-empty receipt. With the panel open and card
                // disabled, the key does nothing.
                if (PayVisible && CardEnabled) FinishCard();
                else if (!AnyOverlay && Lines.Count > 0) OpenPay(true);
                return true;
            }
            if (action == StringTable.ActionLock())
            {
                if (!AnyOverlay) Lock();
                return true;
            }
            return false;
        }

        public bool AnyOverlay
        {
            get
            {
                // Any of the three own panels counts as an overlay. Failing that, each sale
                // extension is asked whether it has one open.
                if (!PayVisible && !LockVisible && !DupVisible)
                    return Torvetia.Extensions.Modules.Sale.Any(ss => ss.IsOverlayOpen);
                return true;
            }
        }

        // ---- Строки корзины ----
        public ObservableCollection<SaleLineVm> Lines { get { return lines; } }

        public SaleLineVm SelectedLine
        {
            get { return selectedLine; }
            set
            {
                // Selecting a different line clears the mark on every other line, so a mark set by
                // MarkOrDelete lasts only while its line stays selected.
                if (Set(ref selectedLine, value, StringTable.PropSelectedLine()))
                    foreach (var line in Lines)
                        if (!ReferenceEquals(line, value)) line.IsMarked = false;
            }
        }

        public bool ShowShortCode { get { return shortCodeEnabled; } }

        /// <summary>
        /// Recomputed from the lines on each read; nothing is cached.
        /// </summary>
        public long TotalCents => Lines.Sum(l => l.TotalCents);

        public string TotalText { get { return Money.Text(TotalCents); } }

        // ---- Плитки ----
        public ObservableCollection<Group> Groups { get { return groupList; } }

        public Group CurrentGroup
        {
            get { return currentGroup; }
            set { Set(ref currentGroup, value, StringTable.PropCurrentGroup()); }
        }

        public ObservableCollection<Item> GroupItems { get { return groupItems; } }

        public RelayCommand AddItemCommand { get { return addItemRelay; } }
        public RelayCommand SelectGroupCommand { get { return selectGroupCommand; } }

        /// <summary>Верхние плитки - группы верхнего уровня; при включенной настройке
        /// первая плитка - «Все».</summary>
        public ObservableCollection<GroupTile> TopGroups { get { return topGroupTiles; } }

        /// <summary>Подгруппы выбранной верхней плитки.</summary>
        public ObservableCollection<GroupTile> SubGroups { get { return subGroupTiles; } }

        /// <summary>Есть ли подгруппы у выбранной группы.</summary>
        public bool HasSubGroups { get { return SubGroups.Count > 0; } }

        /// <summary>
        /// Rebuilds the top row from Groups. Each tile's number is its subtree size minus one,
        /// which is the count of groups below it: a root with two children and one grandchild shows
        /// 3.
        /// </summary>
        private void RebuildTopGroups()
        {
            // Ids present in Groups. A group whose parent is missing from them is treated as top
            // level.
            var known = new HashSet<int>(Groups.Select(g => g.Id));
            TopGroups.Clear();
            // The All tile wraps allGroup with a count of 0.
            if (ShowAllGroup)
                TopGroups.Add(new GroupTile(allGroup, 0));
            // Верхний ряд плиток = группы без родителя в дереве
            foreach (var top in Groups.Where(g => g.ParentId == null || !known.Contains(g.ParentId.Value)))
                TopGroups.Add(new GroupTile(top, CollectSubtree(top).Count - 1));
        }

        /// <summary>Группа верхнего уровня (плитки), к которой принадлежит данная:
        /// поднимается по parent_id.</summary>
        private Group FindRootGroup(Group group)
        {
            // Built from Groups on each call. Group ids must be unique here, as ToDictionary
            // throws on a repeated key.
            var byId = Groups.ToDictionary(g => g.Id);
            Group current = group;
            // Climbs at most 20 parents, so a cycle in parent ids still ends the walk. It also
            // stops at a parent id not present in Groups, leaving that group as its own root.
            for (int steps = 0; steps < 20 && current.ParentId.HasValue && byId.ContainsKey(current.ParentId.Value); steps++)
                current = byId[current.ParentId.Value];
            return current;
        }

        /// <summary>Выбранная группа и все ее группы ниже по дереву (по parent_id) - плитка
        /// показывает товары всех этих групп.</summary>
        private List<Group> CollectSubtree(Group root)
        {
            // Breadth-first: the list grows while it is scanned, so the result is the root, then
            // its children, then grandchildren. The loop ends when a pass adds nothing new.
            var result = new List<Group> { root };
            for (int i = 0; i < result.Count; i++)
            {
                int parentId = result[i].Id;
                // Защита от циклов в дереве: уже добавленные группы не добавляются повторно.
                result.AddRange(Groups.Where(g => g.ParentId == parentId && !result.Contains(g)));
            }
            return result;
        }

        /// <summary>
        /// Selects the group, highlights its root among the top tiles, lists every group under that
        /// root as subgroup tiles, then loads and sorts the items of the chosen group's subtree.
        /// </summary>
        private void ShowGroup(Group group)
        {
            CurrentGroup = group;
            var top = FindRootGroup(group);
            foreach (var t in TopGroups) t.IsCurrent = t.Group.Id == top.Id;
            SubGroups.Clear();
            // Subgroup tiles are the root's whole subtree flattened, not only its direct children.
            // The chosen group's tile is marked current.
            foreach (var sub in CollectSubtree(top).Skip(1))
                SubGroups.Add(new GroupTile(sub, 0) { IsCurrent = sub.Id == group.Id });
            Raise(StringTable.PropHasSubGroups());
            // Items from each group of the subtree are collected with one GetTileItems call per
            // group.
            var tileItems = new List<Item>();
            if (group.Id == -1)
            {
                // Служебная группа - все товары каталога
                tileItems.AddRange(itemRepository.GetTileItems(null));
            }
            else
            {
                // Плитки = товары всей группы и ее дочерних групп
                foreach (var sub in CollectSubtree(group))
                    tileItems.AddRange(itemRepository.GetTileItems(sub.Id));
            }
            // The sorted full list is kept in filteredItems, and paging and re-sorting work on it
            // without querying again. Display restarts at the first page.
            filteredItems = LocalSort(tileItems).ToList();
            tilePage = 0;
            RefreshTilePage();
        }

        public bool ShowAllGroup
        {
            get { return showAllGroup; }
            private set { showAllGroup = value; }
        }

        /// <summary>
        /// Ceiling division with at least one page: 25 items at 10 per page gives (25 + 9) / 10 =
        /// 3, and no items still give 1. A size of 0 means no paging, shown as a single page.
        /// </summary>
        public int TilePageCount
        {
            get
            {
                if (tilePageSize <= 0) return 1;
                return Math.Max(1, (filteredItems.Count + tilePageSize - 1) / tilePageSize);
            }
        }

        /// <summary>
        /// The page number is shown one-based.
        /// </summary>
        public string TilePageText
            { get { return (tilePage + 1).ToString() + StringTable.CachedString39() + TilePageCount.ToString(); } }
        public bool TileHasPrev { get { return tilePage > 0; } }
        public bool TileHasNext { get { return tilePage + 1 < TilePageCount; } }

        /// <summary>
        /// Negative sizes become 0, which shows every item on one page. The new page is the one
        /// holding the first item of the old page: page 2 at size 10 starts at item 20, and at size
        /// 8 item 20 lands on page 20 / 8 = 2.
        /// </summary>
        public void SetTilePageSize(int size)
        {
            if (size < 0) size = 0;
            if (size == tilePageSize) return;
            int firstItem = tilePage * tilePageSize;
            tilePageSize = size;
            tilePage = size > 0 ? firstItem / size : 0;
            RefreshTilePage();
        }

        /// <summary>
        /// Each moves only when a page exists in that direction, so pressing again at an end does
        /// nothing.
        /// </summary>
        public void TilePrev() { if (TileHasPrev) { tilePage--; RefreshTilePage(); } }
        public void TileNext() { if (TileHasNext) { tilePage++; RefreshTilePage(); } }

        private void RefreshTilePage()
        {
            // Clamps the index after the item list or the page size changed: with fewer items it
            // drops to the last page, and it never goes below 0.
            if (tilePage >= TilePageCount) tilePage = TilePageCount - 1;
            if (tilePage < 0) tilePage = 0;
            // Without paging, the page is the whole filtered list.
            var page = tilePageSize > 0
                ? filteredItems.Skip(tilePage * tilePageSize).Take(tilePageSize).ToList()
                : filteredItems;
            // Картинки плиток - отдельным запросом по странице
            var pageIds = page.Where(HasNoImage).Select(i => i.Id).ToList();
            // Images for page items matching HasNoImage are fetched in one call. If that call
            // throws, each of those ids is cached as null, and ids absent from the result are
            // cached as null too.
            if (pageIds.Count > 0)
            {
                IDictionary<int, byte[]> images;
                try { images = itemRepository.GetItemImages(pageIds); }
                catch (Exception) { images = new Dictionary<int, byte[]>(); }
                foreach (var id in pageIds)
                    imageCache[id] = images.TryGetValue(id, out var png) ? png : null;
            }
            // Only items still without an image take a cached one; an existing Image is never
            // replaced.
            foreach (var item in page)
                if (item.Image == null && imageCache.TryGetValue(item.Id, out var cached))
                    item.Image = cached;
            // GroupItems is refilled in place so bound views see the change, and the page
            // properties are raised afterwards.
            GroupItems.Clear();
            foreach (var it in page) GroupItems.Add(it);
            Raise(StringTable.TilePageProperty1());
            Raise(StringTable.TilePageProperty2());
            Raise(StringTable.TilePageProperty3());
            Raise(StringTable.TilePageProperty4());
        }

        /// <summary>
        /// By name, items use natural ordering. Otherwise they order by ParseItemCode, with ties
        /// broken by CodeOrEmpty compared ordinally and ignoring case.
        /// </summary>
        private IEnumerable<Item> LocalSort(IEnumerable<Item> items)
        {
            if (TileSortByName) return items.OrderBy(i => i.Name, NaturalComparer.Instance);
            return items.OrderBy(i => ParseItemCode(i)).ThenBy(i => CodeOrEmpty(i), StringComparer.OrdinalIgnoreCase);
        }

        public bool TileSortByName
        {
            get { return tileSortByName; }
            private set { tileSortByName = value; }
        }

        public string TileSortText
            { get { return TileSortByName ? StringTable.TileSortByNameText() : StringTable.TileSortDefaultText(); } }

        /// <summary>
        /// Flips the sort and stores it in settings. It then re-sorts the items already loaded and
        /// returns to the first page.
        /// </summary>
        public void ToggleTileSort()
        {
            TileSortByName = !TileSortByName;
            // тот же ключ, что в настройках
            settingsRepository.Set(StringTable.CachedString17(), StringTable.TileSortSettingKey(), TileSortByName ? StringTable.SettingTrue() : StringTable.SettingFalse());
            Raise(StringTable.PropTileSortByName());
            Raise(StringTable.PropTileSortText());
            filteredItems = LocalSort(filteredItems).ToList();
            tilePage = 0;
            RefreshTilePage();
        }

        // ---- Ввод ----
        public void SubmitInput(string input)
        {
            // The resolver decides whether the input names one item, several candidates or
            // nothing.
            var r = saleInputResolver.Resolve(input);
            switch (r.Kind)
            {
                // A single match is added with the resolved quantity, the price override and the
                // given flag, and without a tag.
                case ResolveKind.Single: AddItem(r.Item, r.Qty, r.PriceOverrideMicro, r.QtyGiven, null); break;
                case ResolveKind.Multiple:
                    // Several matches open the duplicate chooser at its first choice. The quantity
                    // and the given flag are kept in dupQuantity and dupIsManual for when a choice
                    // is made.
                    DupChoices.Clear();
                    foreach (var c in r.Choices) DupChoices.Add(c);
                    DupIndex = 0;
                    dupQuantity = r.Qty; dupIsManual = r.QtyGiven; DupVisible = true;
                    break;
                // Extensions are asked in turn, and the first TryHandleScan that returns true
                // stops the search. Failing that, the toast shows when there is no handler, the
                // input is not Latin, or the handler returns false.
                default:
                    // ни одно расширение не перехватило код
                    if (!Torvetia.Extensions.Modules.Sale.Any(ss => ss.TryHandleScan(input)))
                    {
                        // Code falls back to the trimmed input when the resolver found no article
                        // code, and Parametric records which case applied. Context carries the
                        // line count and the total text.
                        var handler = UnknownCodeHandler;
                        if (handler == null || !IsLatinInput(input)
                            || !handler(new UnknownCodeRequest
                            {
                                Input = input.Trim(),
                                Code = r.UnknownArticleCode ?? input.Trim(),
                                Parametric = r.UnknownArticleCode != null,
                                Context = Lines.Count.ToString() + StringTable.StringAt3584() + TotalText,
                            }))
                            PublishToast(StringTable.StringAt3585() + input + StringTable.CachedString238());
                    }
                    break;
            }
        }

        /// <summary>
        /// Обработчик кода, которого нет в базе. true - код обработан.
        /// </summary>
        public Func<UnknownCodeRequest, bool> UnknownCodeHandler { get; set; }

        /// <summary>Код без пробелов и без кириллицы.</summary>
        private static bool IsLatinInput(string input)
        {
            // Null, empty or whitespace-only input is never Latin. Whitespace inside the trimmed
            // text fails the test, so a code with a space in the middle is rejected.
            if (string.IsNullOrWhiteSpace(input)) return false;
            string s = input.Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c) || (c >= 0x0400 && c <= 0x04FF)) return false;
            }
            return true;
        }

        /// <summary>
        /// Every refusal below returns with a toast before the receipt changes, so lines and totals
        /// stay as they were. Order matters: the scale is read before the countable-unit check, and
        /// the frozen catalog may replace the item before extensions and price are checked.
        /// </summary>
        public void AddItem(Item item, decimal qty, long? priceOverrideMicro, bool qtyGiven = false, SaleLineTag tag = null)
        {
            // Весовой товар без заданного количества - вес с весов
            if (item.WeighOnScale && !qtyGiven && qty == 1m && !priceOverrideMicro.HasValue)
            {
                string why;
                var w = ReadWeightWithWait(out why);
                if (!w.HasValue) PublishToast(StringTable.StringAt481() + item.Name + StringTable.ScaleErrorSeparator() + why + StringTable.StringAt3586());
                qty = w ?? 0m;
            }
            // Дробное количество не принимается штучным товаром
            if (Torvetia.Core.Services.Units.IsCountable(item.Unit)
                && qty != Math.Truncate(qty))
            {
                // A countable unit refuses a fractional quantity such as 1.5, while 0 and whole
                // numbers pass. Weighed and other items get different messages, and either way
                // nothing is added.
                if (item.WeighOnScale) PublishToast(StringTable.StringAt481() + item.Name + StringTable.StringAt3587());
                else PublishToast(StringTable.StringAt481() + item.Name + StringTable.StringAt3588());
                return;
            }

            if (FrozenCatalog.Current != null)
            {
                string blocked;
                // Apply may return a changed item, or null with the reason in blocked. While a
                // frozen catalog is active, price overrides and non-positive prices are refused
                // outright.
                item = FrozenCatalog.Current.Apply(item, out blocked);
                if (item == null) { PublishToast(blocked); return; }
                if (priceOverrideMicro.HasValue) { PublishToast(StringTable.StringAt3589()); return; }
                if (item.PriceMicro <= 0) { PublishToast(StringTable.StringAt481() + item.Name + StringTable.StringAt3590()); return; }
            }
            // Some module must sell the item type. Then each sale extension may veto, and the
            // first veto stops the add.
            if (!Torvetia.Extensions.Modules.SellsItemType(item.ItemType)) { PublishToast(StringTable.StringAt481() + item.Name + StringTable.StringAt3591()); return; }
            foreach (var ss in Torvetia.Extensions.Modules.Sale)
            {
                var denied = ss.CheckAdd(item, qty, tag);
                if (denied != null) { PublishToast(denied); return; }
            }
            // An override replaces the item's price both for the new line and for matching when
            // merging.
            long price = priceOverrideMicro ?? item.PriceMicro;
            // Zero or negative prices are rejected only when rejectNonPositivePrice is set.
            if (price <= 0 && rejectNonPositivePrice)
            {
                PublishToast(StringTable.StringAt481() + item.Name + StringTable.StringAt3592());
                return;
            }

            // A quantity of 0 never merges. Otherwise, with merging on and no tag, the item joins
            // the first line with the same item id and unit price that is not sent and has no tag.
            // A line at another price stays separate.
            SaleLineVm line = null;
            // тег (услуга из модуля) никогда не склеивается с товаром-двойником
            if (qty != 0 && mergeSameItems && tag == null)
                line = Lines.FirstOrDefault(l => l.Item.Id == item.Id && l.UnitPriceMicro == price && !l.Sent && l.Tag == null);
            if (line != null)
            {
                // Merging adds to the existing quantity: two scans of 1 give one line of 2.
                line.Qty += qty;
            }
            else
            {
                line = new SaleLineVm { Item = item, UnitPriceMicro = price, ShowShortCode = ShowShortCode, Qty = qty, Tag = tag };
                Lines.Add(line);
            }
            // The added or merged line becomes selected, which also clears marks on the other
            // lines. Stock is then refreshed with a warning and totals are recalculated.
            SelectedLine = line;
            UpdateStockText(item, true);
            Recalc();
        }

        /// <summary>
        /// Остаток товара минус количество в строках корзины: текст остатка в строках
        /// и предупреждение при уходе в минус.
        /// </summary>
        private void UpdateStockText(Item item, bool warn)
        {
            // Only items with ItemType 0 are tracked, and only when a stock lookup is set and the
            // stock column or the over-stock warning is on. A throwing lookup leaves stock texts
            // unchanged.
            if (item == null || item.ItemType != 0 || StockLookup == null
                || (!showStockColumn && !warnOverStock)) return;
            decimal stock;
            try { stock = StockLookup(item.Id); }
            catch (Exception) { return; }
            // Remaining stock counts every receipt line for the item, so all of them get the same
            // text. For example, stock 5 with lines of 3 and 4 gives -2 on both, and each is
            // flagged negative.
            var lines = Lines.Where(l => l.Item.Id == item.Id).ToList();
            decimal remaining = stock - lines.Sum(l => l.Qty);
            foreach (var l in lines)
            {
                // Without the stock column the text is set to null, but the negative flag is still
                // updated.
                l.StockText = showStockColumn ? StringTable.StringAt3593() + remaining.ToString(StringTable.CachedString325(), CultureInfo.InvariantCulture) : null;
                l.StockNegative = remaining < 0m;
            }
            // The warning needs the caller's request, the setting, and a remaining quantity below
            // zero.
            if (warn && warnOverStock && remaining < 0m)
                PublishToast(StringTable.StringAt481() + item.Name + StringTable.StringAt3594() + stock.ToString(StringTable.CachedString325(), CultureInfo.InvariantCulture) + StringTable.StringAt3595());
        }

        /// <summary>Новое количество выбранной строки.</summary>
        public void SetQtyForLine(SaleLineVm line, decimal qty)
        {
            // A null line is ignored. Otherwise the line is selected first so that SetQty applies
            // to it.
            if (line == null) return;
            SelectedLine = line;
            SetQty(qty);
        }

        public void SetQty(decimal qty)
        {
            if (SelectedLine == null) { PublishToast(StringTable.StringAt524()); return; }
            // Zero or negative quantities are dropped without any message.
            if (qty <= 0) return;
            // фиксированное количество услуги
            if (SelectedLine.Tag != null && SelectedLine.Tag.QtyFixedOne && qty != 1m)
            {
                // A tagged service fixed at one unit refuses any other quantity.
                PublishToast(StringTable.StringAt3596() + SelectedLine.Tag.DisplaySuffix + StringTable.CachedString236());
                return;
            }
            // Sent lines cannot be changed here, and the message names the key bound to mark or
            // delete.
            if (SelectedLine.Sent) { PublishToast(StringTable.StringAt3597() + ResolveKeyLabel(StringTable.ActionMarkDelete()) + StringTable.CachedString236()); return; }
            if (Torvetia.Core.Services.Units.IsCountable(SelectedLine.Item.Unit) && qty != Math.Truncate(qty))
            { PublishToast(StringTable.StringAt481() + SelectedLine.Item.Name + StringTable.StringAt3588()); return; }
            // Extensions may veto the new quantity, and the first refusal stops before the line
            // changes.
            foreach (var ss in Torvetia.Extensions.Modules.Sale)
            {
                var denied = ss.CheckQty(SelectedLine, qty);
                if (denied != null) { PublishToast(denied); return; }
            }
            // The quantity is replaced, not added to. Stock is rechecked with a warning, then
            // totals are recalculated.
            SelectedLine.Qty = qty;
            UpdateStockText(SelectedLine.Item, true);
            Recalc();
        }

        /// <summary>Первое нажатие отмечает строку, второе - удаляет ее.
        /// Для проведенной строки - запрос отмены.</summary>
        public void MarkOrDelete()
        {
            if (Lines.Count == 0) { PublishToast(StringTable.StringAt525()); return; }
            // With no selection, the last line is used.
            if (SelectedLine == null) SelectedLine = Lines[Lines.Count - 1];
            // A sent line is never removed here. It is passed to cancelSentHandler, if one is set.
            if (SelectedLine.Sent)
            {
                var handler = cancelSentHandler;
                if (handler != null) handler(this, SelectedLine);
                return;
            }
            // A second press on a marked line removes it and refreshes stock text for any
            // remaining lines of that item without a warning. It then selects the new last line,
            // or none, and recalculates.
            if (SelectedLine.IsMarked)
            {
                var removed = SelectedLine.Item;
                Lines.Remove(SelectedLine);
                UpdateStockText(removed, false);
                SelectedLine = Lines.Count > 0 ? Lines[Lines.Count - 1] : null;
                Recalc();
            }
            else
            {
                // A first press only marks the line and shows which key deletes it. Moving the
                // selection clears the mark.
                SelectedLine.IsMarked = true;
                PublishToast(StringTable.StringAt3598() + ResolveKeyLabel(StringTable.ActionMarkDelete()) + StringTable.StringAt3599());
            }
        }
    }
}
