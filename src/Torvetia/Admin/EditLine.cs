using App.Printing;
using App.Resources;
using Torvetia.Core.Services;

namespace Torvetia.Admin;

/// <summary>Редактируемая строка (отгрузка/приём): количество и цена вводятся строкой, себестоимость хранится канонически (с НДС или без), цена может предлагаться по правилу. «Изменена» — кол-во/себестоимость/примечание/цена отличаются от исходных.</summary>
public sealed class EditLine : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    string _code, _name, _qtyText = StringTable.CachedString70(), _note = StringTable.CachedString19();
    string _rawCost = StringTable.CachedString19(), _ownCost, _rawPrice = StringTable.CachedString19(), _rawMarkup = StringTable.CachedString19();
    bool _userPrice, _userMarkup, _priceManual, _applyPrice = true;
    /// <summary>Канон себестоимости: true — с НДС, false — без.</summary>
    public static bool CostBasisWithVat = true;
    /// <summary>Основной столбец себестоимости и сумма строки показываются с НДС.</summary>
    public static bool ShowWithVat = true;
    /// <summary>Рассылает PropertyChanged всем перечисленным свойствам.</summary>
    void Notify(params string[] names)
    {
        var h = PropertyChanged; if (h == null) return;
        foreach (var n in names) h(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
    /// <summary>Id строки move_item/receive_item; 0 для свежедобавленной.</summary>
    public int ItemId { get; set; }
    /// <summary>Служебная строка-заглушка: суммы и остаток не показываются.</summary>
    public bool IsPlaceholder { get; set; }
    public long MoveId { get; set; }
    /// <summary>Кол-во при загрузке строки (для «изменена»).</summary>
    public decimal OrigQty { get; set; }
    /// <summary>Себестоимость при загрузке (для «изменена»).</summary>
    public long OrigCostCents { get; set; }
    /// <summary>Примечание при загрузке (для «изменена»).</summary>
    public string OrigNote { get; set; }
    /// <summary>Строка тронута: кол-во, себестоимость, примечание ИЛИ цена. Свежедобавленные (MoveId == 0) не считаются.</summary>
    public bool IsModified
        => MoveId != 0 && (Qty != OrigQty || CostCents != OrigCostCents
            || (Note ?? "").Trim() != (OrigNote ?? "").Trim() || PriceChanged);
    public string Code { get => _code; set { _code = value; Notify(StringTable.tY()); } }
    public string Name { get => _name; set { _name = value; Notify(StringTable.StringAt576()); } }
    public string Unit { get; set; }
    public string Barcode { get; set; }
    /// <summary>Применённые поправки к цене (текст, если есть).</summary>
    public string Corrections { get; set; }
    public string GroupName { get; set; }
    /// <summary>Буква ставки НДС, как в базе.</summary>
    public string VatLetter { get; set; }
    public decimal VatRate { get; set; }
    /// <summary>Остаток на складе на дату документа (для приёмки и ревизии).</summary>
    public decimal Stock { get; set; }
    /// <summary>Себестоимость сейчас — колонка «Себест. сейчас».</summary>
    public long CurrentCostCents { get; set; }
    public long OrigPriceMicro { get; set; }
    /// <summary>Количество как набрано — не схлопывается в decimal посреди набора.</summary>
    public string QtyText { get => _qtyText; set { _qtyText = value; Notify(nameof(QtyText), nameof(Qty), nameof(TotalText), nameof(Diff), nameof(DiffText), nameof(DiffValueText)); } }
    public decimal? Qty => ControlFactory.TryParseDecimal(_qtyText);
    /// <summary>Примечание к строке.</summary>
    public string Note { get => _note; set { _note = value; Notify(nameof(Note)); } }
    /// <summary>Себестоимость за ед. в центах; null = пусто/не разобрано. Хранится КАНОНИЧЕСКИ (с или без НДС — см. CostBasisWithVat); для текста столбцов — CostText/CostNetText/CostGrossText.</summary>
    public long? CostCents { get; private set; }
    /// <summary>
    /// Derived from the canonical cost: when the canon is gross, the net value is computed from it;
    /// when the canon is net, it is returned unchanged. Null cost gives null.
    /// </summary>
    public long? CostNetCents  => CostCents is { } c ? CostBasisWithVat ? PriceMath.NetCents(c, VatRate) : c : null;
    /// <summary>
    /// Mirror of CostNetCents: the gross value is computed only when the canon is net.
    /// </summary>
    public long? CostGrossCents => CostCents is { } c ? CostBasisWithVat ? c : PriceMath.GrossCents(c, VatRate) : null;
    /// <summary>Установка канонической себестоимости без ввода оператора.</summary>
    public void InitCost(long canonicalCents) { CostCents = canonicalCents; _rawCost = StringTable.CachedString19(); _ownCost = null; NotifyCost(); }
    /// <summary>
    /// Each cost column writes through this method. A value typed in a column whose VAT basis
    /// differs from the canon is converted into the canon. The raw text and its column are kept so
    /// that the same column shows exactly what was typed.
    /// </summary>
    void SetCost(string v, string own, bool withVat)
    {
        _rawCost = v ?? StringTable.CachedString19(); _ownCost = own;
        var c = ControlFactory.ParseCents(v);
        // Unparsable or empty input clears the cost. The raw text stays, so the typing column
        // still shows it.
        if (c == null) { CostCents = null; NotifyCost(); return; }
        // Three cases: same basis is stored as typed; gross input with a net canon is stored as
        // net; net input with a gross canon is stored as gross.
        CostCents = withVat == CostBasisWithVat ? c : withVat ? PriceMath.NetCents(c.Value, VatRate) : PriceMath.GrossCents(c.Value, VatRate);
        NotifyCost();
    }
    /// <summary>Текст столбца себестоимости; если ввод был в этом столбце — возвращает его как есть (round-trip без потерь).</summary>
    string GetCost(string ownRaw, bool withVat) => _ownCost == ownRaw ? _rawCost
        : CostCents is null ? (_ownCost != null ? StringTable.CachedString19() : _rawCost)
        : Torvetia.Core.Services.Fmt.MoneyPlain(withVat ? CostGrossCents!.Value : CostNetCents!.Value);
    /// <summary>Основной столбец — в показываемом виде (ShowWithVat).</summary>
    public string CostText { get => GetCost("Себест.", ShowWithVat); set => SetCost(value, "Себест.", ShowWithVat); }
    public string CostNetText { get => GetCost("Себест. сыр.", false); set => SetCost(value, "Себест. сыр.", false); }
    public string CostGrossText { get => GetCost("Себест. вал.", true); set => SetCost(value, "Себест. вал.", true); }
    /// <summary>
    /// Every cost change must also refresh the total and the dependent columns, otherwise the
    /// totals show stale values.
    /// </summary>
    void NotifyCost() => Notify(nameof(CostText), nameof(CostNetText), nameof(CostGrossText), nameof(TotalText), StringTable.aAa(), StringTable.aAf());
    /// <summary>Переуведомляет столбцы себестоимости и суммы.</summary>
    public void NotifyBasis() => NotifyCost();
    /// <summary>Буква и ставка НДС.</summary>
    public string VatText => !string.IsNullOrEmpty(VatLetter) ? VatLetter + " " + VatRate.ToString(StringTable.tm(), System.Globalization.CultureInfo.InvariantCulture) + " %" : StringTable.CachedString19();
    /// <summary>Сумма НДС (центы) = qty × (гросс − нетто).</summary>
    public long VatCents => Qty is { } q && CostCents is not null
        ? (long)System.Math.Round(q * (decimal)(CostGrossCents!.Value - CostNetCents!.Value), System.MidpointRounding.AwayFromZero) : 0;
    public string VatAmountText => Qty is not { } q || CostCents is null ? StringTable.CachedString19() : Torvetia.Core.Services.Fmt.MoneyPlain(VatCents);
    /// <summary>Сумма строки по учётной себестоимости (Qty × CostCents).</summary>
    public long TotalCents => Qty is { } q && CostCents is not null ? (long)System.Math.Round(q * (decimal)CostCents.Value, System.MidpointRounding.AwayFromZero) : 0;
    /// <summary>Сумма строки в показываемом виде: с НДС или без (ShowWithVat).</summary>
    public long ShownTotalCents => Qty is { } q && CostCents is not null ? (long)System.Math.Round(q * (decimal)(ShowWithVat ? CostGrossCents! : CostNetCents!).Value, System.MidpointRounding.AwayFromZero) : 0;
    /// <summary>
    /// Placeholder lines show empty text. A missing quantity or cost shows a separate text, so a
    /// blank is not mistaken for a zero total.
    /// </summary>
    public string TotalText => IsPlaceholder ? StringTable.CachedString19() : Qty is not { } q ? StringTable.CachedString38() : CostCents is null ? StringTable.CachedString38() : Torvetia.Core.Services.Fmt.MoneyPlain(ShownTotalCents);

    /// <summary>Продажная цена (micro); null — ввод не разобран.</summary>
    public long? PriceMicro { get; private set; }
    /// <summary>
    /// Loading a price resets the original and current values together. PriceChanged is therefore
    /// false, and ApplyPrice reports false until a proposal exists.
    /// </summary>
    public void InitPrice(long micro) { OrigPriceMicro = micro; PriceMicro = micro; _rawPrice = _rawMarkup = StringTable.CachedString19(); _userPrice = _userMarkup = false; NotifyPrice(); }
    public bool PriceValid => PriceMicro is not null;
    public bool PriceChanged => PriceMicro is { } p && p != OrigPriceMicro;
    /// <summary>Цена как набрана; пусто → как в документе.</summary>
    public string PriceText { get => _userPrice ? _rawPrice : PriceMicro is { } p ? Torvetia.Core.Services.Fmt.PricePlain(p) : _rawPrice;
        // Typing a price discards any typed markup. Only one of the two inputs is authoritative at
        // a time.
        set { _rawPrice = value ?? StringTable.CachedString19(); _userPrice = true; _userMarkup = false;
            // Any non-blank input marks the price as manual. Propose() and ApplyPrice then stop
            // overwriting the price.
            _priceManual = !string.IsNullOrWhiteSpace(_rawPrice);
            // A blank entry reverts to the original price. A negative, unparsable or
            // unrepresentable entry sets null, which makes PriceValid false.
            PriceMicro = string.IsNullOrWhiteSpace(_rawPrice) ? OrigPriceMicro
                : Calc.TryParse(_rawPrice, out var d) && d >= 0 && Micro.IsRepresentable(d) ? Micro.FromEuro(d)
                : (long?)null; NotifyPrice(); } }
    /// <summary>Наценка % от себестоимости (гросс). null — нет цены/себестоимости.</summary>
    public decimal? Markup => PriceMicro is not { } p || CostGrossCents is not { } c ? null : PriceMath.Markup(c, p);
    /// <summary>Текст столбца %: набранное или пересчитанное от цены; пусто, когда нет цены/себестоимости.</summary>
    public string MarkupText { get => _userMarkup ? _rawMarkup : Markup is { } m ? m.ToString(StringTable.tm(), System.Globalization.CultureInfo.InvariantCulture) : StringTable.CachedString19();
        // Typing a markup discards any typed price, the same as in the PriceText setter.
        set { _rawMarkup = value ?? StringTable.CachedString19(); _userMarkup = true; _userPrice = false;
            _priceManual = !string.IsNullOrWhiteSpace(_rawMarkup);
            // A markup is turned into a price only when the gross cost is positive. If the cost is
            // zero or missing, or the markup does not parse, the previous price is kept instead of
            // being set to null.
            PriceMicro = string.IsNullOrWhiteSpace(_rawMarkup) ? OrigPriceMicro
                : Calc.TryParse(_rawMarkup, out var m) && CostGrossCents is { } c && c > 0
                    ? PriceMath.PriceMicroForMarkup(c, m) : PriceMicro; NotifyPrice(); } }
    void NotifyPrice() => Notify(StringTable.UA(), StringTable.aAf(), StringTable.aAg(), StringTable.aAH());
    /// <summary>Текущая себестоимость для отображения на карточке.</summary>
    public string CurrentCostText => Fmt.MoneyPlain(CurrentCostCents);
    /// <summary>Правило ценообразования товара (null — не задано, цена не предлагается).</summary>
    public PricingRule Rule { get; set; }
    /// <summary>Предложенная цена (micro); null — правило не даёт значения.</summary>
    public long? ProposedMicro { get; private set; }
    /// <summary>Оператор вводил цену/наценку вручную.</summary>
    public bool PriceManual => _priceManual;
    /// <summary>Пересчитать предложение по текущей себестоимости и правилу; без ручного ввода и не для ручного правила — подставить его в цену по «сохранить цену».</summary>
    public bool Propose()
    {
        ProposedMicro = null;
        // A proposal needs an enabled rule and a known cost. Otherwise the proposal stays null and
        // the price is left untouched.
        if (Rule is { Enabled: true } && CostGrossCents is not null)
            ProposedMicro = Pricing.Propose(Rule, CostGrossCents.Value, VatRate, OrigPriceMicro);
        // A proposal never overrides manual input. The rule's Apply value compared here also
        // suppresses auto-application, and its proposal is only shown (see ProposalText).
        if (ProposedMicro is not null && !_priceManual && Rule!.Apply != StringTable.Yi())
            PriceMicro = _applyPrice ? ProposedMicro : OrigPriceMicro;
        NotifyPrice(); return ProposedMicro is not null;
    }
    /// <summary>«Сохранить цену за этим товаром» — переключатель обоих направлений. Без предложения или при ручном вводе показывает, изменена ли цена;
    /// выключение без предложения сбрасывает ручной ввод к исходной цене.</summary>
    public bool ApplyPrice
    {
        // Without a proposal, or after manual input, the checkbox reflects whether the price
        // differs from the original, not the stored toggle.
        get => ProposedMicro is null || _priceManual ? PriceChanged : _applyPrice;
        set
        {
            _applyPrice = value;
            // With an active proposal, the toggle switches between the proposal and the original
            // price.
            if (ProposedMicro is not null && !_priceManual) PriceMicro = value ? ProposedMicro : OrigPriceMicro;
            else if (!value) { PriceMicro = OrigPriceMicro; _priceManual = false; _rawPrice = StringTable.CachedString19(); _rawMarkup = StringTable.CachedString19(); }
            NotifyPrice();
        }
    }
    /// <summary>Подпись на карточке: «3,00 → 3,99» или пусто.</summary>
    public string ProposalText => ProposedMicro is not { } p ? StringTable.CachedString19()
        : Fmt.PricePlain(OrigPriceMicro) + " → " + Fmt.PricePlain(p) + (Rule is { } r && r.Apply == StringTable.Yi() ? " (вручную)" : StringTable.CachedString19());
    /// <summary>Фиксация ввода себестоимости/цены/наценки: сбрасывает флаги ручного ввода и обновляет столбцы.</summary>
    public void EndEdit()
    {
        // Nothing was edited in a column, so the raw texts are already consistent and
        // notifications are skipped.
        if (_ownCost == null && !_userPrice && !_userMarkup) return;
        // Clearing the ownership flags makes every column reformat from the canonical values.
        // _priceManual stays set, so a manual price remains protected from proposals.
        _ownCost = null; _userPrice = false; _userMarkup = false;
        NotifyCost(); NotifyPrice();
    }

    /// <summary>Остаток на дату (приёмка/ревизия).</summary>
    public string StockText  => IsPlaceholder ? StringTable.CachedString19() : Fmt.Qty(Stock);
    /// <summary>Разница: факт(qty) − система(stock).</summary>
    public decimal? Diff    => Qty is not { } q ? null : q - Stock;
    /// <summary>
    /// Positive differences get an explicit plus sign. Negative ones carry their own minus from
    /// formatting.
    /// </summary>
    public string   DiffText => IsPlaceholder ? StringTable.CachedString19() : Diff is not { } d ? StringTable.CachedString38() : (d > 0 ? "+" : "") + Fmt.Qty(d);
    /// <summary>Себестоимость единицы — для денежной стоимости излишка/недостачи.</summary>
    public long UnitCostCents { get; set; }
    /// <summary>Денежное значение разницы: (факт − система) × себестоимость.</summary>
    public string DiffValueText => Diff is not { } d ? StringTable.CachedString19() : Fmt.MoneySigned((long)System.Math.Round(d * UnitCostCents, System.MidpointRounding.AwayFromZero));
    /// <summary>Обновляет остаток и разницу после пересчёта.</summary>
    public void Refresh() => Notify(nameof(StockText), nameof(DiffText), nameof(DiffValueText));
}
