/*
 * Drives PrintService end to end against two ESC/POS printers reached over TCP: a kitchen printer
 * out of paper and its backup. A KitchenSend task routes the order to the kitchen printer, and the
 * service falls back to the backup, stores the job and raises Failed. Reprint then resends the
 * stored ticket, or records the failure when no printer answers. Tickets are checked as their raw
 * bytes mapped one-to-one onto text.
 */
using System;
using System.Linq;
using System.Text;
using Dapper;
using Torvetia.Core.Services.Printing;
using Torvetia.Data;
using Torvetia.Devices;
using Torvetia.Services.Printing;
using Torvetia.Stubs;
using Xunit;

namespace Torvetia.Tests;

// KitchenSend is used because a closed sale prints only under a licence.
public class PrintServiceTests
{
    /// <summary>
    /// Code page 28591 (ISO-8859-1) maps each byte to the character of the same value, so ticket
    /// bytes can be searched as a string.
    /// </summary>
    private static string Text(byte[] ticket) => Encoding.GetEncoding(28591).GetString(ticket);
    /// <summary>
    /// Encodes expected text with the printer's Mik charset, so it can be found inside the ticket
    /// bytes.
    /// </summary>
    private static string Mik(string s) => Encoding.GetEncoding(28591).GetString(EscPosCharset.Encode(s, EscPosCharset.Mik));

    [Fact]
    public void OrderIsPrintedAsAJob_OnTheBackupWhenThePaperIsOut_AndReprintRepeatsIt()
    {
        using var root = new TempRoot();
        using var kitchen = new EscPosPrinterStandIn { PaperOut = true };
        using var spare = new EscPosPrinterStandIn();
        var db = new Db();
        new MigrationRunner(db).Run();
        var svc = new PrintService(db);
        // The backup is saved first, so its Id exists for the kitchen printer's BackupPrinterId.
        var b = new PrinterDef { Name = "Резервен", Kind = (int)PrinterKind.EscposTcp, Host = "127.0.0.1", TcpPort = spare.Port, Charset = EscPosCharset.Mik };
        svc.Repo.SavePrinter(b);
        var k = new PrinterDef { Name = "Кухня", Kind = (int)PrinterKind.EscposTcp, Host = "127.0.0.1", TcpPort = kitchen.Port, Charset = EscPosCharset.Mik, BackupPrinterId = b.Id };
        svc.Repo.SavePrinter(k);
        svc.Repo.SaveTask(new PrintTaskDef { Name = "Кухня", Event = (int)PrintEvent.KitchenSend, Document = (int)PrintDocumentKind.KitchenDish, PrinterId = k.Id });
        // The message raised by Failed is captured so it can be checked for the backup's name.
        string failed = null;
        svc.Failed += m => failed = m;

        svc.OnKitchenSend(new PrintSale { Place = "Маса 2", Time = DateTime.Now, Lines = { new PrintSaleLine { Name = "Супа", Qty = 2 } } });
        // The kitchen printer has no paper, so the single ticket arrives at the backup with a
        // header naming the printer it replaces.
        var first = Text(Assert.Single(spare.Tickets(1)));
        Assert.Contains(Mik("РЕЗЕРВ вместо принтера \"Кухня\""), first);
        Assert.Contains(Mik("2 x Супа"), first);
        // Tickets begin with ESC @ to initialise and end with the GS V cut command.
        Assert.True(first.StartsWith("\x1B@") && first.EndsWith("\x1D\x56\x42\0"));
        // the job is stored and the message raised after the ticket has gone
        Assert.True(System.Threading.SpinWait.SpinUntil(() => failed != null, 5000));
        var job = Assert.Single(svc.Repo.Jobs(10));
        // The job records the backup as the printer that printed it and the paper-out reason as
        // its error.
        Assert.Equal((PrintJobStatus.PrintedOnBackup, (int?)b.Id), (job.Status, job.PrinterId));
        Assert.Contains("нет бумаги", job.Error);
        Assert.Contains("Резервен", failed);

        // the stored copy goes again to the printer that printed it, now without the backup header
        Assert.Null(svc.Reprint(job.Id, null));
        var again = Text(spare.Tickets(2)[1]);
        Assert.Contains(Mik("2 x Супа"), again);
        Assert.DoesNotContain(Mik("РЕЗЕРВ"), again);

        // with both printers down the job fails and keeps no printer
        spare.Dispose();
        // Sending to the kitchen printer now fails on it and on its disposed backup. An error is
        // returned, and the job is marked Failed with no printer.
        Assert.NotNull(svc.Reprint(job.Id, k.Id));
        job = svc.Repo.Job(job.Id);
        Assert.Equal((PrintJobStatus.Failed, (int?)null), (job.Status, job.PrinterId));
        // With no recorded printer and none given, Reprint reports that no printer was found.
        Assert.Equal("принтер не найден", svc.Reprint(job.Id, null));
    }
}
