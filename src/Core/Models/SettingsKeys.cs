namespace Torvetia.Core.Models
{
    /// <summary>Разделите и ключовете на настройките на екрана за продажба и стойностите им.</summary>
    public static class SettingsKeys
    {
        // Раздели: продажбата и работното място (касата). Работното място е разделът на устройствата, под който
        // програмата пише и подредбата на плочките; тя го подава при старта, както и ключа на подредбата.
        public const string Sale = "Sale";
        public static string Point = "Point";

        public const string On = "on";
        public const string Off = "off";

        public const string LookingForSmthg = "LookingForSmthg";
        public const string LookingOn1from = "LookingOn1from";
        public const string AutoSumClick = "AutoSumClick";
        public const string CancelAsOperationReturn = "CancelAsOperationReturn";
        public const string ShowStockColumn = "ShowStockColumn";
        public const string ShowColumnHeaders = "ShowColumnHeaders";
        public const string ItemTypeMode = "ItemTypeMode";
        public const string RulesEnabled = "RulesEnabled";
        public const string RulesCombine = "RulesCombine";
        public const string RulesPreview = "RulesPreview";
        public const string PriceSearch = "PriceSearch";
        public const string PriceSearchOff = Off;
        public const string MaxInlineQty = "MaxInlineQty";
        public const string UnpFixedMode = "UnpFixedMode";
        public const string UnpFixedModeOn = On;
        public const string UnpFixedModeOff = Off;
        public const string UnpFixedCode = "UnpFixedCode";
        public const string UnpFixedCodeDefault = "0000";
        public const string AfterPickPanelMode = "AfterPickPanelMode";
        public const string AfterPickPanelOn = On;
        public const string AfterPickPanelOff = Off;
        public const string RestaurantMode = "RestaurantMode";
        public const string FiscalLineName = "FiscalLineName";
        public const string FiscalLineNameDefault = "name";

        public const string FiscalMode = "FiscalMode";
        public const string FiscalModeOff = Off;
        // Моделът на картовия терминал, както го пише панелът на устройствата.
        public static string FiscalDevice => Torvetia.Devices.DeviceCatalog.TerminalKey + Torvetia.Devices.DeviceCatalog.ModelSuffix;

        // Подават се от програмата при старта: разделът на администрацията, ключовете на разширените справки и на
        // клиентския екран, и стойностите „включено“/„изключено“, с които ги сравняват.
        public static string Office = "Office";
        public static string PremiumReports = "PremiumReports";
        public static string CustomerScreen = "CustomerScreen";
        public static string PinLogin = "PinLogin";
        public static string FlagOn = On;
        public static string FlagOff = Off;
        public const string LabelPrinter = "LabelPrinter";
        public const string TouchMode = "TouchMode";
        public const string GroupsPosition = "GroupsPosition";
        public const string GroupSize = "GroupSize";
        public const string TileSize = "TileSize";
        public const string Contrast = "Contrast";
        public const string TileColumns = "TileColumns";
        public const string TileMode = "TileMode";
        public const string Paging = "Paging";
        public static string TileSort = "TileSort";
        public const string QuickPay = "QuickPay";
        public const string ShowAllGroup = "ShowAllGroup";
    }

    public static class SettingKeys
    {
        // Раздел на Users.AutoOperatorNo (UserEditWindow).
        public const string OperatorPrefix = "Users";

        public const string Station = "Station";
        public const string ProfitPct = "ProfitPct";
        public const string ProfitDefault = "20";

        // Раздел на Defaults.OpenPrintName: името на касиера върху сторно бележката.
        public const string OpenPrintName = "Storno";

        // Четат се без раздел (SettingsRepository.Get(key, default)): от раздела на продажбата.
        public const string FiscalLineNameMode = SettingsKeys.FiscalLineName;
        public const string FiscalMaxItemNameChars = "FiscalMaxItemNameChars";
    }

    public static class Defaults
    {
        public const string OpenPrintName = "PrintCashierName";
    }

    public static class Sk
    {
        public const string Section = "Documents";
        public const string Firm = "FirmName";

        public const string Purchases = "Purchases";
        public const string SpayDefaultSource = "SupplierPayDefaultSource";
        public const string OfferLinkOnSave = "OfferLinkOnSave";
        // Дни назад за складов документ на касиер (BackdateHelper).
        public const string BackdateDays = "BackdateDays";
    }
}
