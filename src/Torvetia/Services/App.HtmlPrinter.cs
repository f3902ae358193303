using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using App.Resources;

namespace Torvetia.Services;

/// <summary>
/// Печать HTML через встроенный WebBrowser. На время печати колонтитулы в настройках
/// страницы Internet Explorer (Software\Microsoft\Internet Explorer\PageSetup)
/// подменяются, после печати прежние значения возвращаются.
/// </summary>
public static class HtmlPrinter
{
    /// <param name="showDialog">
    /// true - ShowPrintDialog (выбор принтера и параметров печати);
    /// false - Print напрямую, без диалога.
    /// </param>
    public static void Print(string html, bool showDialog = true)
    {
        var path = Path.Combine(Path.GetTempPath(), StringTable.Ja() + Guid.NewGuid().ToString(StringTable.Ik()) + StringTable.JB());
        // The UTF-8 byte order mark lets the browser control detect the encoding of non-ASCII
        // text.
        File.WriteAllText(path, InjectPrintScript(html), new System.Text.UTF8Encoding(true));
        using var wb = new System.Windows.Forms.WebBrowser { ScriptErrorsSuppressed = true };
        var ready = false;
        wb.DocumentCompleted += (_, _) => ready = true;
        wb.Navigate(path);
        // Messages are pumped for up to 15 seconds while the page loads; if loading never
        // completes, printing goes ahead anyway.
        var until = DateTime.Now.AddSeconds(15);
        while (!ready && DateTime.Now < until)
        {
            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
        // The header and footer are overridden only after the page loads and are restored in
        // finally, even if printing throws.
        var setup = PageSetupScope.OverridePageSetup();
        try
        {
            // ExecWB print (6) with the dialog (1) or without (2), and PRINT_WAITFORCOMPLETION
            // (2), so the job is spooled before the settings, file and control go; a cancelled
            // dialog is ignored, as ShowPrintDialog does.
            try { wb.ActiveXInstance.GetType().InvokeMember("ExecWB", System.Reflection.BindingFlags.InvokeMethod, null, wb.ActiveXInstance, new object[] { 6, showDialog ? 1 : 2, (short)2 }); }
            catch (System.Reflection.TargetInvocationException) { }
        }
        finally
        {
            setup.RestorePageSetup();
            // Failure to delete is ignored, so the temporary file may stay in the temp folder.
            try { File.Delete(path); } catch { }
        }
    }

    internal static string InjectPrintScript(string html)
    {
        // Empty input, or HTML that already contains the marker, is returned unchanged, so
        // repeated calls do not inject twice.
        if (string.IsNullOrEmpty(html) || html.IndexOf(StringTable.Jb(), StringComparison.OrdinalIgnoreCase) >= 0)
            return html;
        var m = Regex.Match(html, StringTable.JC(), RegexOptions.IgnoreCase);
        // Insertion goes after the first match; if neither pattern matches, the whole document is
        // wrapped instead.
        if (m.Success) return html.Insert(m.Index + m.Length, StringTable.Jc());
        m = Regex.Match(html, StringTable.JD(), RegexOptions.IgnoreCase);
        if (m.Success) return html.Insert(m.Index + m.Length, StringTable.Jd());
        return StringTable.JE() + html + StringTable.Je();
    }

    /// <summary>
    /// Подменяет в реестре колонтитулы страницы и запоминает прежние значения;
    /// RestorePageSetup возвращает их. Только на время печати.
    /// </summary>
    private sealed class PageSetupScope
    {
        private const string Key = "Software\\Microsoft\\Internet Explorer\\PageSetup";
        private object? _header, _footer;
        private bool _wrote;

        public static PageSetupScope OverridePageSetup()
        {
            var state = new PageSetupScope();
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(StringTable.StringAt3771());
                if (k is null) return state;
                state._header = k.GetValue(StringTable.StringAt3772());
                state._footer = k.GetValue(StringTable.StringAt3773());
                k.SetValue(StringTable.StringAt3772(), StringTable.CachedString19());
                k.SetValue(StringTable.StringAt3773(), StringTable.CachedString19());
                state._wrote = true;
            }
            catch
            {
            }
            return state;
        }

        public void RestorePageSetup()
        {
            if (!_wrote) return;
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(StringTable.StringAt3771(), true);
                if (k is null) return;
                // A value that did not exist before is deleted rather than left as the blank
                // override.
                if (_header is null) k.DeleteValue(StringTable.StringAt3772(), false);
                else k.SetValue(StringTable.StringAt3772(), _header);
                if (_footer is null) k.DeleteValue(StringTable.StringAt3773(), false);
                else k.SetValue(StringTable.StringAt3773(), _footer);
            }
            catch
            {
            }
        }
    }
}
