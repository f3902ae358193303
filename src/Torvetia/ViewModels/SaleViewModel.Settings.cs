/*
 * Sale-screen settings and state for the view model: fiscal device status, the operator lock
 * screen with its PIN pad, key bindings, sale options and the tile and group layout.
 * ReloadSaleSettings reads the settings repository into private fields, SaleOptions and layout
 * properties, then raises change notifications so bound views redraw. The layout properties are
 * all computed from a few stored settings (TouchMode, GroupSize, TileSize, TileColumns,
 * TileNameOnly, TilePagingMode). RaiseLayoutChanged re-raises all of them after a reload.
 * EnsureFiscalDevice runs before fiscal work: it swaps placeholder devices for real ones, probes
 * the device and retries once with a fresh one before warning the operator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;
using Torvetia.Data;
using Torvetia.Devices;
using Torvetia.Fiscal;

namespace Torvetia.ViewModels
{
    public partial class SaleViewModel : ViewModelBase, Torvetia.Extensions.ISaleHost
    {
        /// <summary>Подключает модули продажи и перечитывает их настройки.</summary>
        public void AttachModules()
        {
            // Every module is attached first and only then told to reload settings, so each
            // module's ReloadSettings runs after all modules have been attached to this host.
            foreach (Torvetia.Extensions.ISaleExtension x in Torvetia.Extensions.Modules.Sale)
                x.Attach(this);
            foreach (Torvetia.Extensions.ISaleExtension x in Torvetia.Extensions.Modules.Sale)
                x.ReloadSettings();
        }

        /// <summary>
        /// Status line for the fiscal device, written by InitDeviceText and by the failure path of
        /// EnsureFiscalDevice.
        /// </summary>
        public string DeviceText { get => deviceTextValue; set => Set(ref deviceTextValue, value); }

        public bool DeviceOk { get => deviceOkValue; set => Set(ref deviceOkValue, value); }

        /// <summary>Новое фискальное устройство.</summary>
        public void SetFiscalDevice(IFiscalDevice device)
        {
            // The old device is disposed before the replacement is stored, and a failure while
            // disposing it is ignored so the swap still happens.
            try { fiscalDevice?.Dispose(); } catch (Exception) { }
            fiscalDevice = device;
            // Probes the new device at once so the status line and DeviceOk match it.
            InitDeviceText();
        }

        private bool EnsureFiscalDevice()
        {
            // With the point's fiscal mode off (compared ignoring case), no device is needed and
            // the check always passes.
            if (string.Equals(settingsRepository.Get(SettingsKeys.Point, SettingsKeys.FiscalMode, SettingsKeys.FiscalModeOff), SettingsKeys.FiscalModeOff, StringComparison.OrdinalIgnoreCase))
                return true;

            bool block = Services.FiscalFactory.BlockWithoutDevice(settingsRepository);

            // An unavailable or demo placeholder is replaced by a fresh device from the factory
            // whenever one can be made. A fresh object that is itself a placeholder is disposed
            // and the current placeholder is kept.
            if (fiscalDevice is Torvetia.Fiscal.UnavailableFiscalDevice || fiscalDevice is DemoFiscalDevice)
            {
                var fresh = Services.FiscalFactory.Create(settingsRepository, false, true);
                if (fresh is Torvetia.Fiscal.UnavailableFiscalDevice || fresh is DemoFiscalDevice)
                {
                    try { fresh.Dispose(); } catch (Exception) { }
                }
                else
                {
                    SetFiscalDevice(fresh);
                }
            }

            // When the settings do not require a device, the sale goes on without probing it.
            if (!block) return true;
            try
            {
                fiscalDevice.GetInfo();
                // A successful probe after an earlier failure refreshes the status text back to
                // ready.
                if (!DeviceOk) InitDeviceText();
                return true;
            }
            catch (Exception ex)
            {
                // кэшированный объект мог стать протухшим — пересоздать из настроек и попробовать ещё раз
                DebugLog.Write("Sale", "Оффлайн: проверка кэшированного объекта упала: " + ex.Message + " — пересоздаю и пробую ещё раз.");
                try
                {
                    try { fiscalDevice?.Dispose(); } catch (Exception) { }
                    // Second attempt: a device rebuilt from the current settings is probed once
                    // more. Success restores the status line and passes the check.
                    fiscalDevice = Services.FiscalFactory.Create(settingsRepository, false, true);
                    fiscalDevice.GetInfo();
                    DebugLog.Write("Sale", "Оффлайн-связь восстановлена после пересоздания.");
                    InitDeviceText();
                    return true;
                }
                catch (Exception ex2)
                {
                    // The later failure replaces the first, so the message below shows the error
                    // from the rebuilt device.
                    ex = ex2;
                    DebugLog.Write("Sale", "Оффлайн: после пересоздания тоже упало, показываю сообщение. " + ex2.Message);
                }
                DeviceText = "Касса не отвечает";
                DeviceOk = false;
                // Without Kochan the operator only gets an OK warning. Otherwise a Yes/No question
                // defaults to No, and only Yes calls RequestKochan. Either way the check fails and
                // the caller must not go on.
                if (Kochan == null)
                {
                    MessageBox.Show("На кассовом аппарате закончилась бумага или закрылась крышка.\n\nПОДКЛЮЧИТЬ КОЧАН нет ни в лицензии, ни в настройках кассы, ни в настройках связи с сервером.\nПолностью перезапустите программу.\n\n(" + ex.Message + ")", FormTexts.KitchenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                if (MessageBox.Show("На кассовом аппарате закончилась бумага или закрылась крышка.\n\nВы можете запросить распечатку и продолжить работу на время, пока сервер не получит данные.\nЗапросить кочан?\n\n(" + ex.Message + ")", FormTexts.KitchenTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                    RequestKochan();
                return false;
            }
        }

        /// <summary>
        /// Asks the device for its info. The serial number part is left out when empty, and any
        /// exception marks the device as not responding.
        /// </summary>
        public void InitDeviceText()
        {
            try
            {
                var info = fiscalDevice.GetInfo();
                DeviceText = "ККТ: " + info.Model + (string.IsNullOrEmpty(info.SerialNumber) ? "" : "  № " + info.SerialNumber) + " — готова";
                DeviceOk = true;
            }
            catch (Exception) { DeviceText = "Касса не отвечает"; DeviceOk = false; }
        }

        // --- экран блокировки оператора --------------------------------------------------
        public User CurrentOperator => currentUser;
        public IFiscalDevice FiscalDevice => fiscalDevice;
        public Partner Partner => selectedPartner;
        public bool HasPartner => selectedPartner != null;
        public string OperatorName => currentUser == null ? "" : currentUser.DisplayName;
        /// <summary>
        /// ResolveKeyLabel is applied to the no-partner text, which is why ReloadBindings also
        /// raises PartnerText.
        /// </summary>
        public string PartnerText => selectedPartner == null ? "(" + ResolveKeyLabel(FormTexts.NoPartner) + ")" : "Искали: " + selectedPartner.Name;

        /// <summary>
        /// Changing the partner refreshes the partner bindings and then recalculates the check,
        /// because price rules can depend on the partner.
        /// </summary>
        public void SetPartner(Partner p)
        {
            selectedPartner = p;
            Raise(nameof(PartnerText));
            Raise(nameof(Partner));
            Recalc();
        }

        public string OperatorText => "Текущий оператор — " + currentUser.DisplayName + " (№" + currentUser.OperatorNo + ")";

        public bool LockVisible { get => lockVisible; set => Set(ref lockVisible, value); }

        /// <summary>
        /// One dot per entered digit, so the pad shows how many digits were typed but not which.
        /// </summary>
        public string PinDots => new string('●', pinBuffer.Length);

        public RelayCommand PinDigitCommand => pinDigitCommand;

        /// <summary>
        /// Locking always starts with an empty buffer, so digits typed in an earlier attempt are
        /// never carried over.
        /// </summary>
        public void Lock()
        {
            pinBuffer = "";
            Raise(nameof(PinDots));
            LockVisible = true;
        }

        /// <summary>
        /// Key "C" clears the buffer, "✕" submits it, and any other key is treated as a digit.
        /// </summary>
        private void HandlePinInput(string key)
        {
            if (key == "C") { pinBuffer = ""; Raise(nameof(PinDots)); return; }
            if (key == "✕") { SubmitPin(); return; }
            PinKey(key);
        }

        /// <summary>Цифра с цифровой панели, не больше шести знаков.</summary>
        public void PinKey(string digit)
        {
            // Digits past the sixth are dropped; the notification is raised anyway.
            if (pinBuffer.Length < 6) pinBuffer += digit;
            Raise(nameof(PinDots));
        }

        public void PinBackspace()
        {
            if (pinBuffer.Length > 0) pinBuffer = pinBuffer.Substring(0, pinBuffer.Length - 1);
            Raise(nameof(PinDots));
        }

        /// <summary>Подтвердить PIN.</summary>
        public void PinEnter() => SubmitPin();

        private void SubmitPin()
        {
            var pin = pinBuffer;
            var u = userRepository.FindByPin(pin);
            // The buffer is cleared before the result is checked, so a failed attempt also starts
            // over from empty.
            pinBuffer = "";
            Raise(nameof(PinDots));
            if (u == null)
            {
                // PinInUse(pin, 0) decides which of the two failure messages the operator sees.
                PublishToast(userRepository.PinInUse(pin, 0) ? "Этот PIN уже занят." : "Неверный пароль.");
                return;
            }
            TakeOver(u);
        }

        /// <summary>Снять блокировку выбранным и уже проверенным оператором.</summary>
        public bool TakeOver(User user)
        {
            // Only works while the lock screen is shown; a null user or an unlocked screen returns
            // false and changes nothing.
            if (user == null || !LockVisible) return false;
            // Computed before the switch so RefreshAndNotify knows whether a different operator
            // took over. No current operator counts as a change.
            bool changed = currentUser == null || currentUser.Id != user.Id;
            // TrySwitchOperator may refuse; then the screen stays locked and the current operator
            // is kept.
            if (!TrySwitchOperator(user)) return false;
            currentUser = user;
            Raise(nameof(OperatorName));
            LockVisible = false;
            PublishToast("Вход выполнен: " + user.DisplayName);
            // Focus goes back to the sale view before the refresh.
            focusSaleHandler?.Invoke(this, EventArgs.Empty);
            RefreshAndNotify(changed);
            return true;
        }

        // --- комбинации клавиш продажи ----------------------------------------------------
        /// <summary>Перечитывает клавиатурные комбинации продажи.</summary>
        public void ReloadBindings()
        {
            // ToDictionary would throw on a gesture shared by two actions (ignoring case); the
            // repository's save leaves one action on each gesture and stores no unbound action.
            bindingsByKey = keyBindingRepository.GetAll().ToDictionary(b => b.Gesture, b => b.Action, StringComparer.OrdinalIgnoreCase);
            // These texts include key labels, so every one is raised again after the gesture map
            // changes.
            Raise(nameof(PartnerText));
            Raise(nameof(PayKeyText));
            Raise(nameof(MarkDeleteKeyText));
            Raise(nameof(DeliveryKeyText));
            Raise(nameof(ScanHelp));
            Raise(nameof(SearchKeyText));
            Raise(nameof(PayCardKeyText));
            Raise(nameof(LockKeyText));
        }

        // --- настройки продажи ---
        public Func<int, decimal> StockLookup { get => stockLookup; set => stockLookup = value; }
        /// <summary>Вызывается непосредственно перед пробитием чека.</summary>
        public Action BeforeFiscalCash { get => beforeFiscalCashAction; set => beforeFiscalCashAction = value; }
        public bool ShowStockColumn => showStockColumn;

        public void ReloadSaleSettings()
        {
            // Each flag is read with its own default, used when the setting is missing.
            rejectNonPositivePrice = settingsRepository.GetBool(SettingsKeys.Sale, SettingsKeys.LookingForSmthg, true);
            stockBlocksPayment = settingsRepository.GetBool(SettingsKeys.Sale, SettingsKeys.LookingOn1from, true);
            mergeSameItems = settingsRepository.GetBool(SettingsKeys.Sale, SettingsKeys.AutoSumClick, false);
            mergeFiscalLines = settingsRepository.GetBool(SettingsKeys.Sale, SettingsKeys.CancelAsOperationReturn, false);
            showStockColumn = settingsRepository.GetBool(SettingsKeys.Sale, SettingsKeys.ShowStockColumn, false);
            warnOverStock = settingsRepository.GetBool(SettingsKeys.Sale, SettingsKeys.ShowColumnHeaders, false);
            Raise(nameof(ShowStockColumn));

            // Credit mode is kept as the raw setting string; CreditVisible is raised so the view
            // re-reads it.
            creditMode = settingsRepository.Get(SettingsKeys.Sale, SettingsKeys.ItemTypeMode, SettingsKeys.Off);
            Raise(nameof(CreditVisible));
            rulesEnabled = settingsRepository.GetBool(SettingsKeys.Sale, SettingsKeys.RulesEnabled, true);
            combineRules = settingsRepository.GetBool(SettingsKeys.Sale, SettingsKeys.RulesCombine, false);

            // Assigning through the property raises the touch-dependent size notifications only
            // when the value really changes.
            TouchMode = settingsRepository.GetBool(SettingsKeys.Point, SettingsKeys.TouchMode, false);
            var driver = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.FiscalDevice, FiscalDevices.None);
            // Reset first so a driver that was removed or is not implemented leaves card payment
            // disabled.
            cardTerminal = null;
            // cardTerminal is set only when the configured driver is an implemented model in the
            // card terminal group. Otherwise it stays null.
            foreach (var g in DeviceCatalog.Groups)
                if (g.Key == DeviceCatalog.TerminalKey)
                    foreach (var m in g.Models)
                        if (m.Key == driver && m.Implemented) cardTerminal = m.Key;
            // Card availability changes the number of payment buttons, so both are raised
            // together.
            Raise(nameof(CardEnabled));
            Raise(nameof(PayButtonColumns));
            labelPrinter = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.LabelPrinter, FiscalDevices.None);
            GroupsPosition = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.GroupsPosition, GroupsPositions.Left);
            GroupSize = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.GroupSize, GroupsSizes.Normal);
            TileSize = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.TileSize, GroupsSizes.Normal);
            Contrast = settingsRepository.GetBool(SettingsKeys.Point, SettingsKeys.Contrast, false);
            // Accepts 0 to 8; a non-number or out-of-range value gives 0, meaning width-based
            // columns. For example "3" gives 3, while "9" and "abc" both give 0.
            TileColumns = int.TryParse(settingsRepository.Get(SettingsKeys.Point, SettingsKeys.TileColumns, "0"), out var tc) && tc >= 0 && tc <= 8 ? tc : 0;
            TileNameOnly = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.TileMode, TileModes.Full) == TileModes.NameOnly;
            TilePagingMode = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.Paging, PagingModes.TouchOnly);
            TileSortByName = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.TileSort, TileSorts.ByTouch) == TileSorts.ByName;
            QuickPay = settingsRepository.GetBool(SettingsKeys.Point, SettingsKeys.QuickPay, false);
            Raise(nameof(QuickPay));
            var showAll = settingsRepository.GetBool(SettingsKeys.Point, SettingsKeys.ShowAllGroup, true);
            // Top groups are rebuilt only when the all-group option really changed and groups are
            // already loaded.
            if (showAll != ShowAllGroup) { ShowAllGroup = showAll; if (Groups != null) RebuildTopGroups(); }
            Raise(nameof(GroupsPanelWidth));
            Raise(nameof(TileWidth));
            // Raised after all layout settings are stored, so the views read a consistent set.
            RaiseLayoutChanged();
            SaleOptions.PriceSearch = SaleOptions.ParsePriceSearch(settingsRepository.Get(SettingsKeys.Sale, SettingsKeys.PriceSearch, SettingsKeys.PriceSearchOff));
            // A non-number or a value below 1 falls back to 100. The same limit goes to
            // SaleOptions and to the input resolver so both parse quantities alike.
            if (!int.TryParse(settingsRepository.Get(SettingsKeys.Sale, SettingsKeys.MaxInlineQty, "100"), out var inlineMax) || inlineMax < 1) inlineMax = 100;
            SaleOptions.MaxInlineQty = inlineMax;
            saleInputResolver.MaxInlineQty = inlineMax;
            SaleOptions.UnpFixedMode = settingsRepository.Get(SettingsKeys.Sale, SettingsKeys.UnpFixedMode, SettingsKeys.UnpFixedModeOff) == SettingsKeys.UnpFixedModeOn;
            SaleOptions.UnpFixedCode = settingsRepository.Get(SettingsKeys.Point, SettingsKeys.UnpFixedCode, SettingsKeys.UnpFixedCodeDefault);
            SaleOptions.RulesPreview = SaleOptions.ParseRulesPreview(settingsRepository.Get(SettingsKeys.Sale, SettingsKeys.RulesPreview, SettingsKeys.Off));
            exactOnOpen = settingsRepository.Get(SettingsKeys.Sale, SettingsKeys.AfterPickPanelMode, SettingsKeys.AfterPickPanelOff) == SettingsKeys.AfterPickPanelOn;
            // Modules reload here, after price search, inline quantity and the related options are
            // set. RestaurantMode and the fiscal line name are assigned below, so they still hold
            // their old values when the modules read settings.
            foreach (var x in Extensions.Modules.Sale) x.ReloadSettings();
            // Restaurant mode needs both the setting on and a loaded RestaurantHub repository.
            RestaurantMode = settingsRepository.Get(SettingsKeys.Sale, SettingsKeys.RestaurantMode, SettingsKeys.Off) == SettingsKeys.On && Services.RestaurantHub.Repo != null;
            Raise(nameof(RestaurantMode));
            SaleOptions.FiscalLineName = SaleOptions.ParseFiscalLineName(settingsRepository.Get(SettingsKeys.Sale, SettingsKeys.FiscalLineName, SettingsKeys.FiscalLineNameDefault));
            try
            {
                // A missing repository or a failed load leaves an empty rule list, so the check is
                // computed without rules.
                priceRules = priceRuleRepository == null ? new List<PriceRule>() : priceRuleRepository.GetActive();
            }
            catch (Exception)
            {
                priceRules = new List<PriceRule>();
            }
            // When LicenseGate reports frozen, only the first active rule is kept.
            if (LicenseGate.IsFrozen && priceRules.Count > 1)
                priceRules = priceRules.Take(1).ToList();
            // Recalculates the open check with the new options and rules.
            Recalc();
        }

        /// <summary>Подгружает группы и плитки.</summary>
        public void ReloadCatalog()
        {
            // Remembers the shown group by id (-1 when none), because the group objects are
            // replaced below.
            var current = CurrentGroup?.Id ?? -1;
            // Cached images are dropped, so tiles reload their images for the new catalog.
            imageCache.Clear();
            Groups.Clear(); foreach (var g in itemRepository.GetGroups()) Groups.Add(g);
            RebuildTopGroups();
            // No previous group with ShowAllGroup on selects the all group. Otherwise the same id
            // is looked up again, and then the first real top group is used.
            var next = current == -1 && ShowAllGroup ? allGroup : Groups.FirstOrDefault(g => g.Id == current);
            next = next ?? TopGroups.Select(t => t.Group).FirstOrDefault(g => g != null && g != allGroup);
            // With no group to show, sub-groups and tiles are emptied and CurrentGroup is raised
            // so the view clears.
            if (next != null) ShowGroup(next);
            else { SubGroups.Clear(); GroupItems.Clear(); Raise(nameof(CurrentGroup)); }
        }

        // --- режим тач / обычный (из настроек точки) -------------------------------------
        public bool TouchMode
        {
            get => touchMode;
            set
            {
                // Dependent sizes are raised only when Set reports a change.
                if (Set(ref touchMode, value))
                {
                    Raise(nameof(TileWidth));
                    Raise(nameof(TileHeight)); Raise(nameof(TileImageHeight)); Raise(nameof(TileBoxHeight));
                    Raise(nameof(LineFontSize)); Raise(nameof(LinePadding));
                    Raise(nameof(GroupFontSize)); Raise(nameof(GroupButtonHeight)); Raise(nameof(TilePaging)); Raise(nameof(TileFixedHeight));
                }
            }
        }

        private string groupsPositionValue;
        public string GroupsPosition { get => groupsPositionValue; private set => groupsPositionValue = value; }
        public string GroupSize { get => groupSizeValue; private set => groupSizeValue = value; }
        public string TileSize { get => tileSize; private set => tileSize = value; }
        public bool Contrast { get => contrastValue; private set => contrastValue = value; }
        // 0 — по ширине панели; 2–8 — фиксированное число колонок
        public int TileColumns { get => tileColumns; private set => tileColumns = value; }
        public bool TileColumnsFixed => TileColumns > 0;
        public bool TileNameOnly { get => tileNameOnly; private set => tileNameOnly = value; }
        public bool TileShowDetails => !TileNameOnly;
        public string TilePagingMode { get => tilePagingMode; private set => tilePagingMode = value; }
        /// <summary>
        /// Paging is on when the mode is On, or when it is TouchOnly and the point runs in touch
        /// mode.
        /// </summary>
        public bool TilePaging => TilePagingMode == PagingModes.On || (TilePagingMode == PagingModes.TouchOnly && TouchMode);

        /// <summary>
        /// Small scales sizes by 0.8 and Big by 1.35; any other value, including Normal, keeps 1.0.
        /// </summary>
        private static double SizeScale(string size) => size == GroupsSizes.Small ? 0.8 : size == GroupsSizes.Big ? 1.35 : 1.0;

        /// <summary>
        /// Left and right panels span all three grid rows in column 0 or 2. Any other position puts
        /// the panel in row 0 across all three columns.
        /// </summary>
        public bool GroupsOnSide => GroupsPosition == GroupsPositions.Left || GroupsPosition == GroupsPositions.Right;
        public int GroupsGridRow => 0;
        public int GroupsGridRowSpan => GroupsOnSide ? 3 : 1;
        public int GroupsGridColumn => GroupsPosition == GroupsPositions.Right ? 2 : 0;
        public int GroupsGridColumnSpan => GroupsOnSide ? 1 : 3;

        /// <summary>Ширина панели групп сбоку.</summary>
        public double GroupsPanelWidth => GroupsOnSide ? System.Math.Round(170 * SizeScale(GroupSize)) : double.NaN;

        public double GroupFontSize => System.Math.Round((TouchMode ? 16 : 14) * SizeScale(GroupSize));
        public double TileBaseWidth => System.Math.Round((TouchMode ? 150 : 130) * SizeScale(TileSize));
        // при фиксированном числе колонок ширину плитки задаёт сетка; при авто — считаем по ширине панели
        public double TileWidth => TileColumns > 0 ? double.NaN : (double.IsNaN(autoTileWidth) ? TileBaseWidth : autoTileWidth);
        /// <summary>Ширина плитки из доступной ширины панели: сколько помещается базовых плиток,
        /// остальное делим между ними. При фиксированных колонках или узкой панели — TileBaseWidth.</summary>
        public void SetTileAvailableWidth(double w)
        {
            tileAvailableWidth = w;
            double nw = double.NaN;
            // Auto width needs width-based columns and more than 50 units of space. Otherwise the
            // result stays NaN and TileWidth falls back to TileBaseWidth.
            if (TileColumns <= 0 && w > 50)
            {
                // Each tile takes its base width plus 8 for spacing. Example with touch off and
                // Normal size (base 130) and w = 600: cols = floor(600.5 / 138) = 4, width =
                // max(130, floor(600 / 4 − 8)) = 142.
                var cols = System.Math.Max(1, (int)System.Math.Floor((w + 0.5) / (TileBaseWidth + 8)));
                nw = System.Math.Max(TileBaseWidth, System.Math.Floor(w / cols - 8));
            }
            // double.Equals treats NaN as equal to NaN, so repeated NaN results raise nothing.
            if (nw.Equals(autoTileWidth)) return;
            autoTileWidth = nw;
            Raise(nameof(TileWidth));
        }
        public double TileHeight => System.Math.Round((TouchMode ? 150 : 76) * SizeScale(TileSize));
        /// <summary>
        /// Big tiles scale the image by 2.2 instead of 1.35, so with touch off a Big image is 40 ×
        /// 2.2 = 88 high.
        /// </summary>
        public double TileImageHeight => System.Math.Round((TouchMode ? 80 : 40) * (TileSize == GroupsSizes.Big ? 2.2 : SizeScale(TileSize)));
        public double TileFontSize => System.Math.Round(14 * SizeScale(TileSize) * (TileNameOnly ? 1.25 : 1));
        public double TileCodeFontSize => System.Math.Round(12 * SizeScale(TileSize));
        public double TileBoxHeight
        {
            get
            {
                // Space for three name lines plus padding; full tiles also add the image, code and
                // price lines. Example, name-only tile with touch off and Normal size: font
                // Round(17.5) = 18, h = 12 + 18 × 1.35 × 3 = 84.9, and max with TileHeight 76
                // rounds to 85.
                var h = 12 + TileFontSize * 1.35 * 3 + (TileNameOnly ? 0 : TileImageHeight + 4 + TileCodeFontSize * 1.4 + TilePriceFontSize * 1.4);
                return System.Math.Round(System.Math.Max(TileHeight, h));
            }
        }
        // постраничный вывод: высота ячейки строго по её содержимому
        public double TileFixedHeight => TilePaging ? TileBoxHeight : double.NaN;

        // при постраничном выводе имя ограничено тремя строками
        public double TileNameMaxHeight => TilePaging ? System.Math.Round(TileFontSize * 1.35 * 3) : double.PositiveInfinity;

        public double TilePriceFontSize => System.Math.Round(15 * SizeScale(TileSize));
        public double GroupButtonHeight => System.Math.Round((TouchMode ? 58 : 44) * SizeScale(GroupSize));

        /// <summary>
        /// Gives null when there is no running Application or the resource is missing or is not a
        /// brush.
        /// </summary>
        private static System.Windows.Media.Brush FindBrush(string key)
            => System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush;

        /// <summary>
        /// Contrast mode uses fixed colours; otherwise the brushes come from theme resources.
        /// </summary>
        public System.Windows.Media.Brush TileCodeBrush => Contrast
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 196, 208))  // серый #B8C4D0 — фиксированный
            : FindBrush(StructThemeKeys.TextMuted);
        public System.Windows.Media.Brush TilePriceBrush => Contrast ? System.Windows.Media.Brushes.White : FindBrush(StructThemeKeys.AccentOrange);
        public System.Windows.Media.Brush TileDimBrush => Contrast
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(213, 222, 232))  // серо-голубой #D5DEE8 — фиксированный
            : FindBrush(StructThemeKeys.TextMuted);

        private void RaiseLayoutChanged()
        {
            foreach (var p in new[] { nameof(GroupsPosition), nameof(GroupSize), nameof(TileSize), nameof(Contrast), nameof(TileColumns), nameof(TilePagingMode),
                nameof(TileWidth), nameof(TileColumnsFixed), nameof(TileNameOnly),
                nameof(TileHeight), nameof(TileImageHeight), nameof(TileFontSize), nameof(TileCodeFontSize),
                nameof(TileBoxHeight), nameof(TileFixedHeight), nameof(TileNameMaxHeight), nameof(TilePriceFontSize),
                nameof(TileCodeBrush), nameof(TilePriceBrush), nameof(TileDimBrush), nameof(TilePaging),
                nameof(GroupsOnSide), nameof(GroupsGridRow), nameof(GroupsGridRowSpan), nameof(GroupsGridColumn), nameof(GroupsGridColumnSpan), nameof(GroupsPanelWidth),
                nameof(GroupFontSize), nameof(GroupButtonHeight), nameof(TileShowDetails)}) Raise(p);
            // Tile width is recomputed from the last known width, because TileColumns or TileSize
            // may have changed.
            SetTileAvailableWidth(tileAvailableWidth); // пересчитать ширину плиток под новый TileColumns
        }

        public double LineFontSize => TouchMode ? 20 : 17;
        public double LinePadding => TouchMode ? 12 : 6;
        public long DiscountTotalCents
        {
            get => discountCents;
            private set
            {
                // The discount line visibility and text are raised only when the amount changes.
                if (Set(ref discountCents, value))
                {
                    Raise(nameof(DiscountVisible));
                    Raise(nameof(DiscountSummaryText));
                }
            }
        }
        public bool DiscountVisible => DiscountTotalCents > 0;
        /// <summary>
        /// Empty when there is no discount. Otherwise the amount, the currency text and
        /// appliedRulesText, followed by a closing bracket.
        /// </summary>
        public string DiscountSummaryText => DiscountTotalCents <= 0 ? "" : "Итого скидка: " + Money.Text(DiscountTotalCents) + LangKit.SpaceRub + appliedRulesText + ")";
        /// <summary>Сумма без учёта акций.</summary>
        public long GrossTotalCents => Lines.Sum(l => l.Item.Price * (long)l.Qty);
        public bool RulesPreviewButtonVisible => SaleOptions.RulesPreview != RulesPreviewMode.Off;
        public bool RulesPreviewAuto => SaleOptions.RulesPreview == RulesPreviewMode.Auto;
        /// <summary>Были ли применены правила цены к чеку.</summary>
        public bool RulesTouched => priceRuleResult.AppliedRuleNames.Count > 0 || priceRuleResult.Blocked;
        public bool RulesEnabled => rulesEnabled;
        public bool RulesCombine => combineRules;
        public PriceRuleResult LastRuleResult => priceRuleResult;

        /// <summary>Имя строки для фискальной ленты: по настройке — имя группы (или корневой группы),
        /// имя для печати либо наименование товара.</summary>
        public string FiscalNameFor(Item item)
        {
            // Group modes use the item's group name, and GroupTop climbs to the root group first.
            if (SaleOptions.FiscalLineName == FiscalLineNameMode.Group || SaleOptions.FiscalLineName == FiscalLineNameMode.GroupTop)
            {
                var grp = item == null ? null : Groups.FirstOrDefault(g => g.Id == item.GroupId);
                if (grp != null)
                {
                    if (SaleOptions.FiscalLineName == FiscalLineNameMode.GroupTop)
                    {
                        // The climb stops at a root, at a parent missing from Groups, or after 20
                        // steps, so a cycle of parents cannot loop forever.
                        for (int guard = 0; grp.ParentId != null && guard < 20; guard++)
                        {
                            var parent = Groups.FirstOrDefault(g => g.Id == grp.ParentId);
                            if (parent == null) break;
                            grp = parent;
                        }
                    }
                    // A group with a blank name falls through to the item-based names below.
                    if (grp != null && !string.IsNullOrWhiteSpace(grp.Name)) return grp.Name.Trim();
                }
            }
            // Print mode uses PrintName when it is not blank; every other case uses the item name,
            // and a null item gives an empty string.
            return SaleOptions.FiscalLineName == FiscalLineNameMode.Print && item != null && !string.IsNullOrWhiteSpace(item.PrintName) ? item.PrintName.Trim() : (item == null ? "" : item.Name);
        }

        /// <summary>Имя сущности условия правила цены по виду условия.</summary>
        string DescribeRuleTerm(int kind, int? id)
        {
            // A rule term with no id matches anything, so the generic text is returned.
            if (id == null) return LangKit.WhateverEx;
            switch ((PriceRuleTermKind)kind)
            {
                case PriceRuleTermKind.Item:
                case PriceRuleTermKind.DocContainsItem:
                {
                    // Items are named only from lines in the current check; an item not in the
                    // check is shown as a label plus its id.
                    var line = Lines.FirstOrDefault(l => l.Item.Id == id.Value);
                    return line == null ? LangKit.SubtitleArticleType + id.Value : line.Item.Name;
                }
                case PriceRuleTermKind.ItemGroup:
                case PriceRuleTermKind.DocContainsGroup:
                {
                    var grp = Groups.FirstOrDefault(g => g.Id == id.Value);
                    return grp == null ? LangKit.ArticleGroup1 + id.Value : grp.Name;
                }
                case PriceRuleTermKind.Partner:
                    // Partner and user names are known only when the id matches the selected
                    // partner or the current operator; otherwise a label plus the id is shown.
                    return selectedPartner != null && selectedPartner.Id == id.Value ? selectedPartner.Name : LangKit.WhereTakeAPartner + id.Value;
                case PriceRuleTermKind.User:
                    return currentUser != null && currentUser.Id == id.Value ? currentUser.DisplayName : "User № " + id.Value;
                default:
                    return LangKit.TermNo + id.Value;
            }
        }
    }
}
