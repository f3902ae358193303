using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using App.Resources;
using Torvetia.Core.Services;

namespace Torvetia.Services
{
    /// <summary>
    /// Режим за дебъг: по-подробен лог + запис на всяко първокласно изключение
    /// с част от stack trace. Регистриран на FirstChanceException — сработва и при
    /// хванати изключения; не променя нищо в текущото поведение. Активира се с
    /// аргумент --debug при стартиране; в папката на програмата се създава пряк път
    /// за старт в този режим. Записват се и отворените прозорци и кликовете по
    /// бутони и менюта.
    /// </summary>
    public static class DebugMode
    {
        /// <summary>Пази от повторно влизане, ако самото записване хвърли.</summary>
        [ThreadStatic] private static bool _handling;

        public const string ShortcutName = "Сметалото — дебъг.lnk";

        /// <summary>Създава прекия път и при --debug включва режима.</summary>
        public static void Start(string[] args)
        {
            // The shortcut is created on every start, even when debug mode is off.
            EnsureShortcut();
            if (Array.IndexOf(args ?? new string[0], "--debug") < 0) return;
            DebugLog.Enabled = true;
            DebugLog.Write("debug", "старт OS=" + Environment.OSVersion.VersionString
                + " 64bit=" + Environment.Is64BitProcess + " data=" + AppPaths.DataRoot + " app=" + AppPaths.AppDir);
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                // Logging can itself throw and raise another first-chance exception; the
                // per-thread flag stops that recursion.
                if (_handling) return;
                _handling = true;
                try
                {
                    string what = "";
                    for (Exception ex = e.Exception; ex != null; ex = ex.InnerException)
                        what += (what.Length > 0 ? " / " : "") + ex.GetType().Name + ": " + ex.Message;
                    var st = (Environment.StackTrace ?? "").Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    // Пропускат се първите 3 реда (самият обработчик); пишат се до 15 следващи.
                    int from = Math.Min(3, st.Length);
                    // On a short trace, take drops to 0 rather than going negative.
                    int take = Math.Min(15, st.Length - from);
                    DebugLog.Write("exception", what + Environment.NewLine + string.Join(Environment.NewLine, st, from, take));
                }
                catch (Exception) { /* общо взето не чупи нищо */ }
                finally { _handling = false; }
            };
            // Регистриране на отворени прозорци и кликове по бутони и елементи от менюта —
            // чисто писане към лога, никаква намеса в ничия обработка.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, ev) =>
            {
                var w = s as Window;
                if (w != null) DebugLog.Write("window-opened", w.GetType().Name + " \"" + w.Title + "\"");
            }), true);
            EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler((s, ev) =>
                DebugLog.Write("click", Tag(s as FrameworkElement, (s as System.Windows.Controls.ContentControl != null ? ((System.Windows.Controls.ContentControl)s).Content : null)))), true);
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.MenuItem), System.Windows.Controls.MenuItem.ClickEvent, new RoutedEventHandler((s, ev) =>
                DebugLog.Write("menu-click", Tag(s as FrameworkElement, (s as System.Windows.Controls.MenuItem != null ? ((System.Windows.Controls.MenuItem)s).Header : null)))), true);
        }

        /// <summary>Идентификатор на кликнатия елемент: текст + Name + тип + тип на прозореца-родител.</summary>
        private static string Tag(FrameworkElement el, object fallback)
        {
            try
            {
                if (el == null) return "(?)";
                string text = fallback as string;
                if (text == null && fallback is System.Windows.Controls.TextBlock)
                    text = ((System.Windows.Controls.TextBlock)fallback).Text;
                var win = Window.GetWindow(el);
                return StringTable.StringAt481() + text + StringTable.CachedString238()
                    + (string.IsNullOrEmpty(el.Name) ? "" : StringTable.CachedString35() + el.Name + StringTable.CachedString23())
                    + StringTable.StringAt649() + el.GetType().Name
                    + (win != null ? " → " + win.GetType().Name : "");
            }
            catch (Exception) { return "(?)"; }
        }

        /// <summary>
        /// Създава в папката на програмата пряк път за --debug (ако го няма) чрез
        /// WScript.Shell. Тихо, ако нещо липсва.
        /// </summary>
        private static void EnsureShortcut()
        {
            try
            {
                string exe = System.Reflection.Assembly.GetEntryAssembly().Location;
                string dir = Path.GetDirectoryName(exe);
                string lnk = Path.Combine(dir, ShortcutName);
                // An existing shortcut is kept as it is, so any edits made by hand survive.
                if (File.Exists(lnk)) return;                       // вече има — не пипаме
                Type shellT = Type.GetTypeFromProgID("WScript.Shell");
                if (shellT == null) return;
                object shell = Activator.CreateInstance(shellT);
                try
                {
                    object sc = shellT.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                    Type scT = sc.GetType();
                    scT.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
                    scT.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "--debug" });
                    scT.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { dir });
                    scT.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Сметалото в режим за дебъг" });
                    scT.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
                    // The COM objects are released explicitly, so the WScript.Shell instance is
                    // not left alive until finalization.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(sc);
                }
                finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(shell); }
            }
            catch (Exception) { /* никак не чупи нищо */ }
        }
    }
}
