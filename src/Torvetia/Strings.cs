/// <summary>Текстовете на прозорците и съобщенията, които не идват от таблицата с низове.
/// В глобалното пространство, защото го четат и App.Printing, и Torvetia.*.</summary>
internal static class Strings
{
    // ---- общи ----
    public const string AppTitle = "Сметалото";
    /// <summary>
    /// Every member here is a compile-time const, so its value is copied into each assembly that
    /// reads it when that assembly is built; any other assembly that reads it keeps showing the old
    /// text until it is rebuilt too.
    /// </summary>
    public const string Title = "Количество";
    public const string Empty = "";
    /// <summary>
    /// Colon carries its own trailing space, so the value written after it needs none; the same
    /// holds for every constant below that starts or ends with a space, and trimming one would glue
    /// two words together.
    /// </summary>
    public const string Colon = ": ";
    public const string PlusSign = "+";
    public const string FontSans = "Segoe UI";
    /// <summary>
    /// A .NET custom date format: two-digit day and month, four-digit year, then 24-hour hours and
    /// minutes (MM is the month, mm the minutes). The ':' is the culture's time separator, not a
    /// literal, so the output follows the culture used to format it; the dots are copied as
    /// written.
    /// </summary>
    public const string Date = "dd.MM.yyyy HH:mm";
    public const string QMissingShort = "?";
    // ключове на четките в ресурсите на приложението
    public const string Bg = "Bg";
    /// <summary>
    /// The value, not the constant's name, is what gets looked up, so renaming a constant is
    /// harmless while changing its text breaks the lookup.
    /// </summary>
    public const string Brand = "Brand";
    public const string InkSoft = "InkSoft";

    // ---- печат на складски документи ----
    public const string OwnerName = "Фирма";
    public const string PartnerNone = "—";
    /// <summary>
    /// CorrRefPre ends in a space, so a reference written straight after it stays a separate word.
    /// </summary>
    public const string CorrRefPre = "корекция ";
    public const string RowSep = "; ";
    /// <summary>
    /// PrintFail ends with a colon and a space, so a reason appended after it reads as one line.
    /// </summary>
    public const string PrintFail = "Документът не се отпечата: ";

    // ---- отчети ----
    public const string AppTotal = "Общо";
    /// <summary>
    /// ReportResultString1, 5 and 9 open a line. ReportResultString10 and 11 carry the same labels
    /// behind a leading " · " separator for use after other text on that line, so using the wrong
    /// variant doubles the separator or leaves it out.
    /// </summary>
    public const string ReportResultString1 = "Период: ";
    public const string ReportResultString5 = "Изготвен: ";
    public const string ReportResultString9 = "Филтър: ";
    public const string ReportResultString10 = " · Филтър: ";
    public const string ReportResultString11 = " · Изготвен: ";
    /// <summary>
    /// Marks a cut-off list with an ellipsis and a note that more rows exist; ReportResultString15
    /// is the bare ellipsis.
    /// </summary>
    public const string ReportResultString12 = "… (има още редове)";
    public const string ReportResultString13 = "  ";
    /// <summary>
    /// Unlike AppTotal, this "Общо " has a trailing space, so a label or value can follow it
    /// directly.
    /// </summary>
    public const string ReportResultString14 = "Общо ";
    public const string ReportResultString15 = "…";

    // ---- продажба ----
    public const string SaleEmpty = "Бележката е празна.";
    public const string SaleGivenTooLow = "Дадената сума е по-малка от дължимата.";
    public const string SalePostpaidNoCredit = "Докато се работи с кочан, продажба на кредит не може.";
    public const string SaleCreditNeedsDevice = "Фискалното устройство не поддържа плащане на кредит.";
    public const string SaleCreditNoRemainder = "Няма остатък за плащане на кредит.";
    public const string SaleCreditCancelled = "Не е избран клиент — продажбата на кредит е отказана.";
    public const string SaleCardNeedsFiscal = "Картата през фискалното устройство иска тип на устройството „фискален принтер“.";
    public const string SaleNotChargedChosen = "Картата не е таксувана — бележката остава отворена.";
    public const string SaleScaleNeedsPlatform = "Няма настроена везна.";
    /// <summary>
    /// The three seconds exist only in this text; nothing in this class ties them to a timeout.
    /// </summary>
    public const string SaleScaleNoWeight = "Везната не показа тегло за 3 секунди.";
    public const string SaleScaleReadFailed = "Грешка при четене на везната: ";
    /// <summary>
    /// ScaleNotConfigured has the same text as SaleScaleNeedsPlatform, and ScaleReadFailed the same
    /// as SaleScaleReadFailed. They are separate constants, so editing one pair member leaves the
    /// other unchanged.
    /// </summary>
    public const string ScaleNotConfigured = "Няма настроена везна.";
    public const string ScaleNoWeight = "На везната няма тегло.";
    public const string ScaleReadFailed = "Грешка при четене на везната: ";

    // ---- плащане към доставчик ----
    public const string SpayCash = "В брой от касата";
    public const string SpayMix = "Смесено";
    public const string SpayCard = "С карта";
    public const string SpayBank = "По банка";
    public const string SpayOther = "Друго";
    public const string Purchases = "Разход към доставчик";
    public const string PurchasesTitle = "Покупки";
    public const string OfferLinkTitle = "Свързване на плащания";
    public const string NoPartner = "без доставчик";
    /// <summary>
    /// DocsJoin separates several document references written into one string.
    /// </summary>
    public const string DocsJoin = ", ";
    /// <summary>
    /// AndMark starts with " — ", so it continues an earlier sentence rather than standing alone;
    /// it tells the user to correct the cash drawer by hand.
    /// </summary>
    public const string AndMark = " — коригирайте касата ръчно.";
    public const string FErrNoDevice = "Няма връзка с фискалното устройство.";
    /// <summary>
    /// Both words are lowercase, so they fit in the middle of a sentence.
    /// </summary>
    public const string SignExpense = "разход";
    public const string SignInc = "приход";
    public const string PayOnePer = "Едно плащане е към един доставчик — изберете доставки само от него.";
    /// <summary>
    /// PayTextPre, PayTextPost and PayAmtPart are pieces of one phrase, each carrying its own
    /// spaces, with a value placed between each pair.
    /// </summary>
    public const string PayTextPre = "плащане към ";
    public const string PayTextPost = " по ";
    public const string PayAmtPart = ": ";
    public const string PayDrawerSuffix = " от касата";
    public const string PayDrawerActionSuffix = " (от касата)";
    public const string PayDrawerFail = "Касата не отчете ";
    /// <summary>
    /// PayDrawerHint begins with a newline, so when appended after the drawer failure text it
    /// starts its own line, saying nothing was saved.
    /// </summary>
    public const string PayDrawerHint = "\nНищо не е записано.";
    public const string PayNotePre = "Плащане към ";
    public const string PayNotePost = " по ";
    public const string PayCheckNoPart = ", разходен документ № ";
    public const string PayLinkedOk = "Свързани плащания за ";
    public const string PayLinkedCur = ".";
    /// <summary>
    /// PayOverPre, PayOverMid, PayOverFreeMid and PayOverPost are four pieces of one overpayment
    /// message: the amount paid, the part going to deliveries, the part left free, then a closing
    /// phrase about later deliveries.
    /// </summary>
    public const string PayOverPre = "Платени са ";
    public const string PayOverMid = "; към доставките отиват ";
    public const string PayOverFreeMid = ", свободни остават ";
    public const string PayOverPost = " — за следващи доставки.";
    public const string PaySaveFail = "Плащането не се записа: ";
    /// <summary>
    /// Starts on a new line with a capitalised warning; PayCashTakenPost completes it by asking for
    /// the money to be put back by hand.
    /// </summary>
    public const string PayCashTakenPre = "\nВНИМАНИЕ: от касата вече са изведени ";
    public const string PayCashTakenPost = " — върнете ги ръчно.";
    public const string PayAskLinkPre = "Доставка ";
    public const string PayAskLinkMid = " за ";
    public const string PayAskLinkPost = ". Да се свържат ли с нея свободни плащания към доставчика?";
    public const string PayLinkedDocPre = "Към доставка ";
    public const string PayLinkedDocMid = " са свързани ";
    public const string PayLinkedDocPost = ".";
    public const string PayLinkFail = "Свързването не успя: ";
    public const string PayEditOldVersion = "Това плащане е заменено или е сторно — променя се само последният му вариант.";
    public const string PayEditNoRight = "Нямате право да променяте това плащане.";
    public const string PayEditLogPre = "Корекция на плащане № ";
    public const string PayEditSaveFail = "Корекцията не се записа: ";
    /// <summary>
    /// Starts on a new line; PayEditDrawerSuffixPost is the " от " that sits between the two values
    /// it joins.
    /// </summary>
    public const string PayEditDrawerSuffixPre = "\nКасата вече отчете ";
    public const string PayEditDrawerSuffixPost = " от ";
    public const string PaySelOnlyExpense = "Изберете разходен ред от касата (продажба или разход).";
    public const string PayExpLinkedNoFreePre = "Този разход вече е разпределен изцяло: ";
    public const string PayPickSupplier = "Изберете доставчик";
    public const string PayNoPostedDeliveriesPre = "Доставчикът ";
    public const string PayNoPostedDeliveriesPost = " няма доставки — разходът се записва като свободно плащане към него.";
    public const string PayPickHdrPre = "Разход ";
    /// <summary>
    /// The same " от " text as PayEditDrawerSuffixPost, but a separate constant.
    /// </summary>
    public const string PayCashExpSep = " от ";
    public const string PayPickHdrMid = " към ";
    public const string PayPickHdrPost = " — изберете доставките, които плаща:";
    public const string PayLinkedRowPre = "Свързани ";
    public const string PayLinkedRowMid = " към ";
    public const string PayLinkedRowPost = ".";
    public const string PayLinkRowFail = "Свързването не успя: ";

    // ---- възстановяване, когато базата не се отваря ----
    public const string RTitle = "Възстановяване на базата";
    public const string RHead = "Базата данни не може да се отвори";
    public const string RBase = "База: ";
    /// <summary>
    /// RPath and RLog each begin with a newline, so each starts its own line after RBase and its
    /// value.
    /// </summary>
    public const string RPath = "\nДвигател: ";
    public const string RLog = "\nЛог: ";
    /// <summary>
    /// A bare file name with no folder part.
    /// </summary>
    public const string RLogFile = "crash.log";
    /// <summary>
    /// The section numbers live only in the titles' text; R5Title shows "4.", so the number on
    /// screen does not follow the constant names, and reordering sections means editing these
    /// prefixes.
    /// </summary>
    public const string R1Title = "1. Връщане от резервно копие";
    public const string R1Text = "Изберете копие — програмата ще се пусне наново и ще върне базата от него.";
    public const string RRestore = "Върни от копието";
    public const string RFolder = "Папката с копията";
    public const string RNoCopies = "Няма резервни копия в ";
    public const string RNote = "върнато от прозореца за възстановяване";
    public const string RError = "Връщането не успя: ";
    public const string R2Title = "2. Друга база";
    public const string R2Text = "Повредената база се премества при копията и програмата тръгва с празна; или посочете друг файл, или върнете пътя по подразбиране.";
    public const string RFresh = "Започни с празна база";
    public const string RConfirmFresh = "Базата ще се премести в папката с резервните копия и програмата ще започне с празна база. Продължаване?";
    /// <summary>
    /// RQPrefix, RQFormat and RQExt together read as a file name: a prefix, a timestamp and the
    /// extension.
    /// </summary>
    public const string RQPrefix = "повредена-";
    /// <summary>
    /// It has no ':' or '/', so unlike Date it gives the same characters in every culture, and all
    /// of them are allowed in Windows file names. With the year first and fixed widths, names in
    /// this format sort by time as plain text.
    /// </summary>
    public const string RQFormat = "yyyyMMdd-HHmmss";
    public const string RQExt = ".db";
    public const string RMoveError = "Базата не може да се премести: ";
    public const string RBrowse = "Избери файл…";
    public const string RPickTitle = "Файл на базата данни";
    /// <summary>
    /// A file dialog filter made of label and pattern pairs split by '|': here *.db files, then all
    /// files. A filter with an unpaired part is rejected by the dialog.
    /// </summary>
    public const string RPickFilter = "База данни (*.db)|*.db|Всички файлове (*.*)|*.*";
    public const string RFromCfg = "Пътят по подразбиране";
    public const string R3Title = "3. Касов апарат";
    public const string R3Text = "Настройките на фискалното устройство се отварят и без база.";
    public const string RFiscal = "Настройки на касовия апарат";
    public const string RFiscalError = "Настройките на касовия апарат не се отвориха: ";
    public const string R5Title = "4. За програмата";
    public const string R5Text = "Версия, папки с данни и логове, обновления.";
    public const string RAbout = "За програмата";
    public const string RAboutError = "Прозорецът „За програмата“ не се отвори: ";
    public const string RExit = "Изход";
    public const string RCopy = "Копирай грешката";
    public const string RCopied = "Грешката е копирана.";
    public const string RHint = "Изпратете грешката на поддръжката, ако не помогне нищо от горното.";
    /// <summary>
    /// RRelaunch ends with ": " and RRelaunchEnd starts with ". ", so a reason fits between them
    /// and the sentence then asks for a manual start.
    /// </summary>
    public const string RRelaunch = "Програмата не се пусна наново: ";
    public const string RRelaunchEnd = ". Пуснете я ръчно.";

    // ---- връщане към предишна версия ----
    public const string UTitle = "Предишна версия";
    public const string UTitleLabel = "Версия ";
    public const string UMadeOn = "Запазена на ";
    /// <summary>
    /// UMatch opens a parenthesis that only UMatchEnd closes; the schema value goes between them.
    /// </summary>
    public const string UMatch = "Базата ѝ е със същата схема като текущата (";
    public const string UMatchEnd = ").";
    /// <summary>
    /// UMismatch1, 2 and 3 frame two schema values, the version's first and then the current
    /// base's.
    /// </summary>
    public const string UMismatch1 = "Схемата е друга: на версията ";
    public const string UMismatch2 = ", на текущата база ";
    public const string UMismatch3 = ".";
    public const string UNoDb = "Схемата на базата не е известна.";
    public const string UReceiptsUnknown = "Не се знае колко касови бележки са издадени след тази версия.";
    public const string UReceiptsNone = "След тази версия няма издадени касови бележки.";
    public const string UReceiptsList1 = "След тази версия са издадени ";
    /// <summary>
    /// Singular and plural forms of "receipt", each with a leading space so it follows a count
    /// directly.
    /// </summary>
    public const string UReceiptsCarry = " касова бележка";
    public const string UReceiptsCarries = " касови бележки";
    public const string UReceiptsMoney = " за ";
    public const string UReceiptsLast = ", последната с № ";
    public const string UReceiptsEnd = ".";
    public const string UChooseLabel = "Как да тръгне:";
    public const string UModeMemoryLoss = "С текущата база (копието на версията не се ползва)";
    public const string UModeMemoryKeep = "С нейното копие на базата (по-новите данни се отделят)";
    /// <summary>
    /// URollback begins with " — ", so it continues UMoveInto after the folder name.
    /// </summary>
    public const string UMoveInto = "Каквото не се ползва, се премества в ";
    public const string URollback = " — оттам може да се върне.";
    public const string UStart = "Стартирай";
    public const string UCancel = "Отказ";
    public const string ULoginTitle = "Вход за връщане към предишна версия";
    public const string UReceiptsSaveFail = "Списъкът с бележките не се записа: ";
    /// <summary>
    /// UReceiptsSaved1, 2 and 3 wrap a count and then a path, and the last asks for the receipts to
    /// be entered again.
    /// </summary>
    public const string UReceiptsSaved1 = "Списъкът с ";
    public const string UReceiptsSaved2 = " касови бележки е записан в ";
    public const string UReceiptsSaved3 = ". Въведете ги отново след старта.";
    public const string UConfirmStart1 = "Да тръгне ли версия ";
    public const string UConfirmKept = " с нейното копие на базата";
    /// <summary>
    /// Starts with "?", closing the question that UConfirmStart1 and, optionally, UConfirmKept
    /// begin, then warns that this program will close.
    /// </summary>
    public const string UDialogAnswerWarningEnd = "? Тази програма ще се затвори.";
    public const string UStartFail = "Версията не тръгна: ";
}
