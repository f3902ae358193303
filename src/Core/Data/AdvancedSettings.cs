/*
 * Describes the expert settings. Each AdvSetting carries a scope and key, a kind, a default, and
 * rules for turning a stored string into the editor's form (Normalize) and validating an edited
 * value (Check). AdvGroup bundles settings under a title with optional presets, and AdvProfiles
 * stores a group's presets as text in a single setting. AdvancedCatalog builds the fixed list of
 * three groups once, when the type is first used, and finds settings by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvetia.Core.Models;
using Torvetia.Fiscal;

namespace Torvetia.Data
{
    /// <summary>Разширените настройки (за специалисти): паролата, която ги отключва.</summary>
    public static class AdvancedSettings
    {
        public const string Password = "8789";

        /// <summary>
        /// Null counts as empty and surrounding whitespace is ignored; the rest must match exactly.
        /// </summary>
        public static bool CheckPassword(string password) => (password ?? "").Trim() == Password;
    }

    /// <summary>
    /// Chooses the branch taken in DefaultLabel, Normalize and Check. Text gets only the Upper and
    /// MaxLength handling.
    /// </summary>
    public enum AdvKind { Text, Int, Bool, Choice }

    /// <summary>
    /// Value is what gets stored; Label is what the user sees.
    /// </summary>
    public sealed class AdvOption
    {
        public string Value { get; set; }
        public string Label { get; set; }
    }

    /// <summary>Една настройка в списъка на администрацията: раздел, ключ, вид, стойност по подразбиране.</summary>
    public sealed class AdvSetting
    {
        public string Scope { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Help { get; set; }
        public AdvKind Kind { get; set; }
        /// <summary>
        /// Empty unless set. For Bool it is always either On or Off.
        /// </summary>
        public string Default { get; set; } = "";
        /// <summary>
        /// Needed for Choice settings: DefaultLabel, Normalize and Check all dereference it for
        /// Choice, so a Choice without options throws.
        /// </summary>
        public List<AdvOption> Options { get; set; }
        /// <summary>
        /// The stored text for true and false. A setting may use its own pair, as in "fptr" and "".
        /// </summary>
        public string On { get; set; } = "1";
        public string Off { get; set; } = "0";
        /// <summary>
        /// 0 means no length limit, since Check tests only values above 0. The Int helper sets 6.
        /// </summary>
        public int MaxLength { get; set; }
        /// <summary>
        /// Makes Normalize upper-case values of kinds other than Bool and Choice.
        /// </summary>
        public bool Upper { get; set; }
        public int Min { get; set; }
        /// <summary>
        /// int.MaxValue means there is no upper bound, and the error text then reads "from Min
        /// upwards".
        /// </summary>
        public int Max { get; set; } = int.MaxValue;

        // Модулът, без който настройката не се показва (null = винаги).
        public string Module { get; set; }

        // Настройките на раздела на работното място важат за тази каса.
        public bool IsWorkstation => Scope == SettingsKeys.Point;

        /// <summary>
        /// For example, a Bool with Default "1" and On "1" shows "включено". A Choice default that
        /// matches no option is shown raw, and an empty default shows "(празно)".
        /// </summary>
        public string DefaultLabel
        {
            get
            {
                switch (Kind)
                {
                    case AdvKind.Bool: return Default == On ? "включено" : "изключено";
                    case AdvKind.Choice: return Options.FirstOrDefault(o => o.Value == Default)?.Label ?? Default;
                    default: return string.IsNullOrEmpty(Default) ? "(празно)" : Default;
                }
            }
        }

        /// <summary>Съхранената стойност във вида на редактора: "true"/"1" → On, малки/главни букви в избор и т.н.</summary>
        public string Normalize(string value)
        {
            // A missing stored value falls back to the default.
            if (value == null) return Default;
            value = value.Trim();
            switch (Kind)
            {
                case AdvKind.Bool:
                    // Evaluated as value == On, or (value != Off and ParseBool), so an exact On or
                    // Off wins. Any other text goes to SettingsRepository.ParseBool, with the
                    // setting's own default as fallback.
                    return value == On || value != Off && SettingsRepository.ParseBool(value, Default == On) ? On : Off;
                case AdvKind.Choice:
                    // A case-insensitive match returns the option's own spelling. An unknown value
                    // is returned unchanged and left for Check to reject.
                    return Options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase))?.Value ?? value;
            }
            // Text and Int values are trimmed and upper-cased only when Upper is set.
            return Upper ? value.ToUpperInvariant() : value;
        }

        /// <summary>null, ако стойността е допустима; иначе текстът на грешката.</summary>
        public string Check(string value, IDictionary<string, string> values)
        {
            // For example, with Min 1 and Max 100, "0" fails with "from 1 to 100". Text that is
            // not an integer fails the same way.
            if (Kind == AdvKind.Int && (!int.TryParse(value, out var n) || n < Min || n > Max))
                return "„" + Title + "“: цяло число" + (Max == int.MaxValue ? " от " + Min + " нагоре." : " от " + Min + " до " + Max + ".");
            // The comparison is exact and case-sensitive, so the value should be normalised first.
            if (Kind == AdvKind.Choice && Options.All(o => o.Value != value))
                return "„" + Title + "“: изберете стойност от списъка.";
            // Applies to every kind, and null counts as length 0.
            if (MaxLength > 0 && (value ?? "").Length > MaxLength)
                return "„" + Title + "“: най-много " + MaxLength + " знака.";
            return null;
        }
    }

    /// <summary>Готов набор от стойности (вграден или запазен от потребителя профил).</summary>
    public sealed class AdvPreset
    {
        public string Title { get; set; }
        public string Help { get; set; }
        /// <summary>
        /// Read-only property, but the dictionary itself is filled in place; the key is a setting
        /// key.
        /// </summary>
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
    }

    public sealed class AdvGroup
    {
        public string Title { get; set; }
        public string Note { get; set; }

        // Ключ, под който се пазят профилите на групата (null = без профили).
        public string ProfilesKey { get; set; }
        /// <summary>
        /// Filled only by AdvancedCatalog.Build. Presets stay empty there.
        /// </summary>
        public List<AdvSetting> Settings { get; } = new List<AdvSetting>();
        public List<AdvPreset> Presets { get; } = new List<AdvPreset>();
    }

    /// <summary>Профилите на група, записани в една настройка: "[Име]" и след него редове "ключ=стойност".</summary>
    public static class AdvProfiles
    {
        public static List<AdvPreset> Parse(string text)
        {
            // For example, "[Summer]\nA=1\nB=x=y" gives one preset named Summer with A = "1" and B
            // = "x=y".
            var list = new List<AdvPreset>();
            AdvPreset current = null;
            // CR and LF both split lines and empty lines are dropped. Lines are not trimmed, so a
            // header with trailing spaces is not recognised.
            foreach (var line in (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A "[...]" line starts a new preset. Key lines before the first header, or with
                // '=' at position 0, are ignored.
                if (line.StartsWith("[") && line.EndsWith("]"))
                    list.Add(current = new AdvPreset { Title = line.Substring(1, line.Length - 2) });
                else if (current != null && line.IndexOf('=') > 0)
                    current.Values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            return list;
        }

        /// <summary>
        /// Writes each preset as its header line followed by key=value lines, all ending in "\n",
        /// which Parse reads back.
        /// </summary>
        public static string Serialize(IEnumerable<AdvPreset> presets)
        {
            var sb = new StringBuilder();
            foreach (var p in presets)
            {
                // The title is written as given. Callers should pass it through Clean, or a
                // bracket or line break in it would break Parse.
                sb.Append('[').Append(p.Title).Append("]\n");
                // Values go through Clean, which removes brackets and line breaks and trims, so
                // leading or trailing spaces in a value do not survive the round trip. Keys are
                // written unchanged.
                foreach (var v in p.Values) sb.Append(v.Key).Append('=').Append(Clean(v.Value)).Append('\n');
            }
            return sb.ToString();
        }

        // Без знаците, които разделят записа.
        public static string Clean(string name)
            => new string((name ?? "").Where(c => c != '[' && c != ']' && c != '\r' && c != '\n').ToArray()).Trim();
    }

    /// <summary>Настройките, които програмата чете и които се редактират само от „Разширени“.</summary>
    public static class AdvancedCatalog
    {
        /// <summary>
        /// Built once, when the type is first used. Later edits to the returned groups' lists would
        /// be seen by every caller.
        /// </summary>
        public static IReadOnlyList<AdvGroup> Groups { get; } = Build();

        /// <summary>
        /// Flattened in group order, then in the order settings were added.
        /// </summary>
        public static IEnumerable<AdvSetting> All => Groups.SelectMany(g => g.Settings);

        /// <summary>
        /// Matches on Key only and ignores Scope, so if two scopes used the same key, the earlier
        /// entry would win.
        /// </summary>
        public static AdvSetting Find(string key) => All.FirstOrDefault(s => s.Key == key);

        /// <summary>
        /// Default becomes onValue or offValue, depending on on.
        /// </summary>
        private static AdvSetting Bool(string scope, string key, string title, bool on, string onValue = "1", string offValue = "0")
            => new AdvSetting { Scope = scope, Key = key, Title = title, Kind = AdvKind.Bool, On = onValue, Off = offValue, Default = on ? onValue : offValue };

        /// <summary>
        /// The default number is stored as text, with a 6-character limit on the edited value.
        /// </summary>
        private static AdvSetting Int(string scope, string key, string title, int value, int min, int max = int.MaxValue)
            => new AdvSetting { Scope = scope, Key = key, Title = title, Kind = AdvKind.Int, Default = value.ToString(), Min = min, Max = max, MaxLength = 6 };

        /// <summary>
        /// Sale scope, off by default, stored with SettingsKeys.On and SettingsKeys.Off.
        /// </summary>
        private static AdvSetting OnOff(string key, string title)
            => Bool(SettingsKeys.Sale, key, title, false, SettingsKeys.On, SettingsKeys.Off);

        /// <summary>
        /// Returns the groups in a fixed order: sale, point, office.
        /// </summary>
        private static List<AdvGroup> Build()
        {
            // ProfilesKey set, so this group's presets can be saved.
            var sale = new AdvGroup { Title = "Продажба", ProfilesKey = "sale" };
            sale.Settings.Add(Bool(SettingsKeys.Sale, SettingsKeys.LookingForSmthg, "Без продажба на артикул с нулева или отрицателна цена", true));
            sale.Settings.Add(Bool(SettingsKeys.Sale, SettingsKeys.LookingOn1from, "Артикул без наличност спира плащането (вместо да се махне от бележката)", true));
            sale.Settings.Add(Bool(SettingsKeys.Sale, SettingsKeys.AutoSumClick, "Еднакви артикули се сумират в един ред", false));
            sale.Settings.Add(Bool(SettingsKeys.Sale, SettingsKeys.ShowStockColumn, "Наличност в редовете на бележката", false));
            sale.Settings.Add(Bool(SettingsKeys.Sale, SettingsKeys.ShowColumnHeaders, "Предупреждение при продажба над наличността", false));
            sale.Settings.Add(Bool(SettingsKeys.Sale, SettingsKeys.CancelAsOperationReturn, "Еднакви редове се сливат в един върху касовата бележка", false));
            // A three-way Choice; the last option's stored value is the literal "auto".
            sale.Settings.Add(new AdvSetting
            {
                Scope = SettingsKeys.Sale, Key = SettingsKeys.ItemTypeMode, Title = "Бутон „Продажба на кредит“", Kind = AdvKind.Choice, Default = SettingsKeys.Off,
                Options = new List<AdvOption>
                {
                    new AdvOption { Value = SettingsKeys.Off, Label = "скрит" },
                    new AdvOption { Value = SettingsKeys.On, Label = "винаги" },
                    new AdvOption { Value = "auto", Label = "за управител и администратор" },
                },
            });
            sale.Settings.Add(Bool(SettingsKeys.Sale, SettingsKeys.RulesEnabled, "Ценови правила", true));
            sale.Settings.Add(Bool(SettingsKeys.Sale, SettingsKeys.RulesCombine, "Ценовите правила се съчетават", false));
            // Defaults and option values are enum member names taken with nameof, so the stored
            // text is the enum name.
            sale.Settings.Add(new AdvSetting
            {
                Scope = SettingsKeys.Sale, Key = SettingsKeys.RulesPreview, Title = "Преглед на ценовите правила преди плащане", Kind = AdvKind.Choice, Default = nameof(RulesPreviewMode.Off),
                Options = new List<AdvOption>
                {
                    new AdvOption { Value = nameof(RulesPreviewMode.Off), Label = "няма" },
                    new AdvOption { Value = nameof(RulesPreviewMode.On), Label = "бутон" },
                    new AdvOption { Value = nameof(RulesPreviewMode.Auto), Label = "сам при всяко плащане" },
                },
            });
            // Default 100, minimum 1, no upper bound.
            sale.Settings.Add(Int(SettingsKeys.Sale, SettingsKeys.MaxInlineQty, "Най-голямо количество, въведено пред кода", 100, 1));
            sale.Settings.Add(OnOff(SettingsKeys.AfterPickPanelMode, "При отваряне на плащането платеното е равно на дължимото"));
            sale.Settings.Add(OnOff(SettingsKeys.UnpFixedMode, "Един и същ код в УНП за всички оператори"));
            sale.Settings.Add(OnOff(SettingsKeys.RestaurantMode, "Ресторант (маси)"));
            // A group is a display grouping only: this setting sits under Sale but uses its own
            // scope and its own on and off strings.
            sale.Settings.Add(Bool(SettingsKeys.Office, SettingsKeys.PremiumReports, "Разширени справки (с модула им)", false, SettingsKeys.FlagOn, SettingsKeys.FlagOff));
            // Range 1 to 255, default 22.
            sale.Settings.Add(Int(SettingsKeys.Sale, SettingKeys.FiscalMaxItemNameChars, "Знаци от името на артикула върху касовата бележка", 22, 1, 255));
            sale.Settings.Add(new AdvSetting
            {
                Scope = SettingsKeys.Sale, Key = SettingsKeys.FiscalLineName, Title = "Името на реда върху касовата бележка", Kind = AdvKind.Choice, Default = nameof(FiscalLineNameMode.Name),
                Options = new List<AdvOption>
                {
                    new AdvOption { Value = nameof(FiscalLineNameMode.Name), Label = "името на артикула" },
                    new AdvOption { Value = nameof(FiscalLineNameMode.Print), Label = "името за печат" },
                    new AdvOption { Value = nameof(FiscalLineNameMode.Group), Label = "името на групата" },
                    new AdvOption { Value = nameof(FiscalLineNameMode.GroupTop), Label = "името на главната група" },
                },
            });
            // Scope, key and values are literal strings here rather than constants; the stored
            // value is the option string itself, and the first option is the default.
            sale.Settings.Add(new AdvSetting
            {
                Scope = "SELL", Key = "SELL_NO_FISCAL", Title = "Без достъпно фискално устройство", Kind = AdvKind.Choice, Default = "VSICHKI",
                Options = new List<AdvOption>
                {
                    new AdvOption { Value = "VSICHKI", Label = "издаването се блокира" },
                    new AdvOption { Value = "PAYLOAD", Label = "продажбата продължава в демо режим" },
                },
            });

            // Has a Note and a ProfilesKey, so it shows its note and can hold saved profiles.
            var point = new AdvGroup { Title = "Работно място", Note = "Важат за тази каса.", ProfilesKey = "point" };
            point.Settings.Add(Bool(SettingsKeys.Point, SettingsKeys.TouchMode, "Сензорен екран", false));
            point.Settings.Add(Bool(SettingsKeys.Point, SettingsKeys.Contrast, "Висок контраст", false));
            // Range 0 to 8, default 0.
            point.Settings.Add(Int(SettingsKeys.Point, SettingsKeys.TileColumns, "Колони с плочки (0 = според екрана)", 0, 0, 8));
            point.Settings.Add(Bool(SettingsKeys.Point, SettingsKeys.QuickPay, "Бързо плащане", false));
            point.Settings.Add(Bool(SettingsKeys.Point, SettingsKeys.ShowAllGroup, "Група „Всички“", true));
            // Stores SettingsKeys.FiscalModeOff, not SettingsKeys.Off, when switched off.
            point.Settings.Add(Bool(SettingsKeys.Point, SettingsKeys.FiscalMode, "Фискален режим: устройството се проверява преди продажба", false, SettingsKeys.On, SettingsKeys.FiscalModeOff));
            point.Settings.Add(Bool(SettingsKeys.Point, SettingsKeys.PinLogin, "Вход с ПИН", false, SettingsKeys.FlagOn, SettingsKeys.FlagOff));
            point.Settings.Add(Bool(SettingsKeys.Point, SettingsKeys.CustomerScreen, "Клиентски екран на втория монитор", false, SettingsKeys.FlagOn, SettingsKeys.FlagOff));
            // Плащането с карта през фискалното устройство иска вида „fptr“ на устройството.
            point.Settings.Add(Bool("device", "type", "Фискалното устройство приема и плащания с карта", false, "fptr", ""));
            // At most 4 characters, upper-cased by Normalize.
            point.Settings.Add(new AdvSetting
            {
                Scope = SettingsKeys.Point, Key = SettingsKeys.UnpFixedCode, Title = "Код в УНП при един и същ код", Kind = AdvKind.Text,
                Default = SettingsKeys.UnpFixedCodeDefault, MaxLength = 4, Upper = true,
            });

            // No ProfilesKey, so this group has no saved profiles.
            var office = new AdvGroup { Title = "Документи и доставки" };
            office.Settings.Add(new AdvSetting { Scope = Sk.Section, Key = Sk.Firm, Title = "Фирма в документите", Kind = AdvKind.Text });
            // ProfitDefault must be an integer string; otherwise int.Parse throws while the
            // catalog is built.
            office.Settings.Add(Int(SettingKeys.Station, SettingKeys.ProfitPct, "Надценка при преоценка на доставка, %", int.Parse(SettingKeys.ProfitDefault), 0));
            office.Settings.Add(Bool(Sk.Purchases, Sk.OfferLinkOnSave, "При запис на доставка се предлага свързване с плащане", true));
            office.Settings.Add(Int(Sk.Purchases, Sk.BackdateDays, "Дни назад за складов документ на касиер", 0, 0));
            // The default is "0", and the chosen option's Value string is what gets stored.
            office.Settings.Add(new AdvSetting
            {
                Scope = Sk.Purchases, Key = Sk.SpayDefaultSource, Title = "Плащане към доставчик по подразбиране", Kind = AdvKind.Choice, Default = "0",
                Options = new List<AdvOption>
                {
                    new AdvOption { Value = "0", Label = "в брой" },
                    new AdvOption { Value = "5", Label = "смесено" },
                    new AdvOption { Value = "2", Label = "с карта" },
                    new AdvOption { Value = "1", Label = "по банка" },
                },
            });
            office.Settings.Add(Bool(SettingKeys.OpenPrintName, Defaults.OpenPrintName, "Името на касиера върху сторно бележката", true));
            office.Settings.Add(Bool(SettingKeys.OperatorPrefix, "Users.AutoOperatorNo", "Новите потребители получават следващия свободен номер на оператор", true));

            // Only these three groups make up Groups and All.
            return new List<AdvGroup> { sale, point, office };
        }
    }
}
