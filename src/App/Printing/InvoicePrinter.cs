using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Torvetia.Core.Models;
using Torvetia.Core.Pdf;

namespace App.Printing;

/// <summary>
/// Печат на издадена фактура: PDF-ът ѝ за печат се отваря в програмата за PDF, откъдето се печата.
/// </summary>
internal static class InvoicePrinter
{
    public static void PrintInvoice(IssuedInvoice inv, Window owner)
    {
        try
        {
            // A folder of its own each time, so a copy still open in the viewer does not block the next one.
            var dir = Path.Combine(Path.GetTempPath(), "Torvetia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "Фактура_" + inv.DocNo + ".pdf");
            File.WriteAllBytes(path, InvoicePdf.Render(inv, true, DateTime.Now));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Strings.PrintFail + ex.Message, Strings.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
