using System;
using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;
using Torvetia.Core.Services.Printing;
using Torvetia.Data;
using Torvetia.Devices;
using App.Printing;
using System.IO;

namespace Torvetia.Services.Printing;

/// <summary>Диспетчер заданий печати: по событиям продажи собирает документы, сохраняет задания и печатает их в фоне.
/// При ошибке задание уходит на резервный принтер, а если и он не справился — в лог и сообщение.</summary>
public sealed class PrintService
{
    /// <summary>Текущий зарегистрированный диспетчер печати; нужен, чтобы печатать из других окон без передачи
    /// диспетчера во все конструкторы/Open-методы.</summary>
    public static PrintService? Current { get; set; }

    /// <summary>Сообщение о неудачной печати — для тоста в основном окне.</summary>
    public event Action<string>? Failed;

    public PrintingRepository Repo { get; }

    public PrintService(Db db) => Repo = new PrintingRepository(db);

    /// <summary>Печатает документы по заданиям события закрытия продажи. На фоне — окно продажи закрывается сразу.</summary>
    public void OnSaleClosed(PrintSale sale) => Dispatch(sale, PrintEvent.SaleClosed, null);

    /// <summary>Печатает заказ на кухню по заданиям события KitchenSend.</summary>
    public void OnKitchenSend(PrintSale order) => Dispatch(order, PrintEvent.KitchenSend, null);

    /// <summary>Печатает заказ на кухню о том, что блюдо отменено/удалено: тот же документ, подписанный причиной.</summary>
    public void OnCancel(PrintSale order, string reason) => Dispatch(order, PrintEvent.KitchenSend, reason ?? "");

    private void Dispatch(PrintSale? sale, PrintEvent ev, string? cancel)
    {
        // An empty or null sale prints nothing and creates no jobs.
        if (sale is null || sale.Lines.Count == 0) return;
        // Everything after this point runs on a pool thread, so callers return at once and any
        // errors surface only through Log or Failed.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // при замороженной лицензии печатаются только задания кухни
                if (ev != PrintEvent.KitchenSend && LicenseGate.IsFrozen) { Log("кухонный чек пропущен: нет общей лицензии"); return; }
                var tasks = Repo.Tasks().Where(t => t.IsActive && t.Event == (int)ev).ToList();
                // A cancellation keeps only KitchenDish documents, so receipts and labels are not
                // reprinted for a cancelled dish.
                if (cancel != null) // отмена — только кухонный документ по блюду
                    tasks = tasks.Where(t => t.Document == (int)PrintDocumentKind.KitchenDish).ToList();
                if (tasks.Count == 0) return;
                var printers = Repo.Printers().ToDictionary(p => p.Id);
                var groups = Repo.Groups();
                foreach (var t in tasks)
                {
                    // A task pointing at a missing or inactive printer is skipped silently with no
                    // job saved.
                    if (!printers.TryGetValue(t.PrinterId, out var pr) || !pr.IsActive) continue;
                    var lines = PrintDocuments.Match(sale, t.Rows, i => ReportRepository.Descendants(groups, i));
                    // Labels need a barcode; lines without one take the item's first stored
                    // barcode.
                    if (t.Document == (int)PrintDocumentKind.Label)
                        foreach (var l in lines.Where(l => l.ItemId.HasValue && string.IsNullOrEmpty(l.Barcode)))
                            l.Barcode = Repo.FirstBarcode(l.ItemId!.Value);
                    List<PrintLine>? doc = cancel != null ? PrintDocuments.Cancel(t, sale, lines, pr.Columns, cancel) : PrintDocuments.Build(t, sale, lines, pr.Columns);
                    // A null document means the builder found nothing to print for this task, so
                    // no job is saved.
                    if (doc is null) continue;
                    // печатаем нужное число копий задания; каждая — отдельное задание диспетчера со своим резервом
                    for (var copy = 0; copy < Math.Max(1, Math.Min(5, t.Copies)); copy++)
                    {
                        // The job is stored before printing, so it exists for reprinting even if
                        // sending fails.
                        var jobId = Repo.AddJob(new PrintJob
                        {
                            TaskId = t.Id,
                            PrinterId = pr.Id,
                            SaleId = sale.SaleId > 0 ? sale.SaleId : null,
                            Title = (cancel != null ? "ОТМЕНЕНО: " : "") + t.Name + " №" + (sale.Place ?? "Сделка №" + sale.SaleNo),
                            Payload = PrintLine.ToJson(doc),
                        });
                        TryPrint(jobId, pr, printers);
                    }
                }
            }
            catch (Exception ex) { Log("задания по событию: " + ex.Message); }
        });
    }

    /// <summary>Повторить печать задания (кнопка «Печать повторно») той же копией, что ушла в очередь.
    /// Возвращает текст ошибки или null, когда ушло.</summary>
    public string? Reprint(long jobId, int? printerId)
    {
        var job = Repo.Job(jobId); if (job is null) return "задание не найдено";
        var printers = Repo.Printers().ToDictionary(p => p.Id);
        // A job without a printer falls back to id 0, which normally misses the dictionary and
        // returns "printer not found".
        var target = printerId ?? job.PrinterId ?? 0;
        // An inactive printer is still used here, unlike in Dispatch, so a manual reprint can
        // target any configured printer.
        if (!printers.TryGetValue(target, out var pr)) return "принтер не найден";
        return TryPrint(jobId, pr, printers);
    }

    /// <summary>Тестовая печать с параметрами из формы (без сохранения).</summary>
    public string? Test(PrinterDef p)
    {
        var doc = new List<PrintLine>
        {
            new() { Text = "ТЕСТ ПЕЧАТИ", Bold = true, Center = true, Big = true },
            new() { Text = p.Name, Center = true },
            PrintLine.T(new string('-', Math.Max(16, p.Columns))),
            PrintLine.T("Если эти строки напечатались и резчик отработал — связь и кодировка в порядке."),
            PrintLine.T("Кириллица: абвгдеёжзийклмнопрстуфхцчшщъыьэюя ABCabc 0123456789"),
            PrintLine.T(new string('.', p.Columns)),
            PrintLine.T("Кодировка: CP866, " + p.Columns + " симв."),
            new() { Text = "ТЕСТ-КОД", Barcode = true, Center = true },
            new() { Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), Center = true, CutAfter = true },
        };
        try { Send(p, doc); return null; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Печатает лист для проверки кодировки (см. <see cref="EscPosCharset.Sheet"/>) на принтер <paramref name="p"/>:
    /// ESC/POS-принтеру байты уходят напрямую, Windows-принтеру — как есть через спулер. Возвращает текст ошибки или null.</summary>
    public static string? CodePageSheet(PrinterDef p)
    {
        try
        {
            // The sheet bytes skip the renderer and code page settings, so what is printed shows
            // the printer's own charset handling.
            var bytes = EscPosCharset.Sheet(p.Name, p.Cut);
            switch (p.Kind)
            {
                case (int)PrinterKind.Escpos:
                case (int)PrinterKind.EscposTcp:
                    using (var esc = p.Kind == (int)PrinterKind.EscposTcp
                        ? EscPosPrinter.Tcp(p.Host, p.TcpPort)
                        : EscPosPrinter.Serial(p.Port, p.Baud))
                        esc.Send(bytes);
                    break;
                case (int)PrinterKind.WindowsRaw:
                    RawPrinter.Send(p.WinName, bytes, "Torvetia-кодовая");
                    break;
                default:
                    return "эту печать пока не поддерживаем";
            }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Имена активных кухонных заданий, по которым отправка заказа на кухню печатает хоть один документ.</summary>
    public IList<string> SendTargets(PrintSale order)
    {
        try
        {
            var groups = Repo.Groups();
            // Distinct merges tasks that share a name, so each kitchen appears once in the list.
            return Repo.Tasks().Where(t => t.IsActive && t.Event == (int)PrintEvent.KitchenSend && t.Document == (int)PrintDocumentKind.KitchenDish)
                .Where(t => PrintDocuments.Match(order, t.Rows, i => ReportRepository.Descendants(groups, i)).Count > 0)
                .Select(t => t.Name).Distinct().ToList();
        }
        catch (Exception) { return new List<string>(); }
    }

    /// <summary>Печатает готовый документ (уже собранные строки) на принтер <paramref name="printerId"/>.
    /// Задание сохраняется так же, как у диспетчера событий, и печатается с тем же резервом. Печатает асинхронно;
    /// пустой документ игнорируется, ошибка уходит в лог и сообщение.</summary>
    public void PrintNow(int printerId, string title, List<PrintLine> doc, long? saleId)
    {
        // Null or empty documents are dropped before any job is stored.
        if (doc is null || doc.Count == 0) return;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var printers = Repo.Printers().ToDictionary(p => p.Id);
                if (!printers.TryGetValue(printerId, out var pr) || !pr.IsActive)
                {
                    Notify("Задание \"" + title + "\": принтер не настроен/выключен");
                    return;
                }
                var jobId = Repo.AddJob(new PrintJob { PrinterId = pr.Id, SaleId = saleId, Title = title, Payload = PrintLine.ToJson(doc) });
                TryPrint(jobId, pr, printers);
            }
            catch (Exception ex) { Notify("Задание \"" + title + "\": " + ex.Message); }
        });
    }

    /// <summary>Печатает сохранённое задание; <paramref name="printers"/> — id→принтер для поиска резерва. Сохраняет результат,
    /// при ошибке — резервный принтер, иначе лог и сообщение. Возвращает текст ошибки или null, когда ушло.</summary>
    private string? TryPrint(long jobId, PrinterDef p, IDictionary<int, PrinterDef> printers)
    {
        // The payload is read back from storage instead of using the caller's lines, so Reprint
        // and first print send exactly the same content.
        var job = Repo.Job(jobId)!;
        var lines = PrintLine.FromJson(job.Payload);
        string? primaryErr;
        try { Send(p, lines); Repo.UpdateJob(jobId, PrintJobStatus.Printed, p.Id, null); primaryErr = null; }
        catch (Exception ex)
        {
            primaryErr = p.Name + ": " + ex.Message;
            // Only one backup step is tried; the backup's own backup is not followed, and a
            // printer that lists itself as backup is ignored.
            if (p.BackupPrinterId is int bid && printers.TryGetValue(bid, out var backup) && backup.IsActive && backup.Id != p.Id)
            {
                try
                {
                    // The header line tells kitchen staff which printer this copy replaces.
                    var doc = new List<PrintLine> { new() { Text = "РЕЗЕРВ вместо принтера \"" + p.Name + "\"", Center = true } };
                    doc.AddRange(lines);
                    Send(backup, doc);
                    // The job records the printer that actually printed and keeps the primary
                    // error for the log.
                    Repo.UpdateJob(jobId, PrintJobStatus.PrintedOnBackup, backup.Id, primaryErr);
                    Notify("Задание \"" + job.Title + "\": " + primaryErr + "; распечатано на резервном \"" + backup.Name + "\"");
                    return null;
                }
                catch (Exception ex2) { primaryErr += "; резерв \"" + backup.Name + "\": " + ex2.Message; }
            }
            // The printer is cleared on failure; Reprint then needs an explicit printerId.
            Repo.UpdateJob(jobId, PrintJobStatus.Failed, null, primaryErr);
            Notify("Печать не прошла: \"" + job.Title + "\": " + primaryErr + ".");
            return primaryErr;
        }
        // Only reached on success, where primaryErr is null.
        return primaryErr;
    }

    private void Notify(string msg) { Log(msg); Failed?.Invoke(msg); }

    private static void Send(PrinterDef p, IList<PrintLine> doc)
    {
        switch (p.Kind)
        {
            case (int)PrinterKind.Escpos:
            case (int)PrinterKind.EscposTcp:
                {
                    using var esc = p.Kind == (int)PrinterKind.EscposTcp
                        ? EscPosPrinter.Tcp(p.Host, p.TcpPort)
                        : EscPosPrinter.Serial(p.Port, p.Baud);
                    // датчик бумаги: без ответа статуса (старый принтер) — печатаем как раньше, не блокируем
                    var st = esc.PaperStatus(800);
                    // Throwing here sends the job on to the backup printer.
                    if (st is not null && st.PaperOut)
                        throw new InvalidOperationException("нет бумаги");
                    esc.Send(EscPosRender.Render(ToEsc(doc), p.CodePageCmd, p.Charset, p.Cut));
                    break;
                }
            case (int)PrinterKind.WindowsRaw:
                // Windows printers get the same ESC/POS bytes through the spooler, so the driver
                // must accept raw data.
                RawPrinter.Send(p.WinName, EscPosRender.Render(ToEsc(doc), p.CodePageCmd, p.Charset, p.Cut), "Torvetia");
                break;
            default:
                // Any other kind, including unknown values, is treated as a label printer.
                LabelPrinter.PrintLines(p.WinName, doc, p.Columns);
                break;
        }
    }

    private static List<EscPosLine> ToEsc(IList<PrintLine> doc) =>
        doc.Select(d => new EscPosLine { Text = d.Text, Bold = d.Bold, Center = d.Center, Big = d.Big, Barcode = d.Barcode, CutAfter = d.CutAfter, Qr = d.Qr }).ToList();

    /// <summary>
    /// Static and exception-free, so it can be called from catch blocks and background threads
    /// without further handling.
    /// </summary>
    public static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogDir);
            File.AppendAllText(Path.Combine(AppPaths.LogDir, "print.log"),
                DateTime.Now.ToString("dd.MM HH:mm:ss") + "  " + msg + Environment.NewLine);
        }
        catch (Exception) { /* лог — best effort */ }
    }
}
