/*
 * Allows only one process per data folder by holding a named mutex derived from a hash of that
 * folder's path. A later process either waits for the mutex or brings the running window forward
 * and reports false. Acquire builds the name and keeps the mutex in a static field, so its handle
 * stays open for the process's lifetime.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SM = App.Resources.StringTable;

namespace Torvetia.Services
{
    public static class SingleInstance
    {
        public const string RestartArg = "--restart";
        private static Mutex mutex;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        public static bool Acquire(string dataRoot, bool restarting)
        {
            // Trimming the trailing backslash and lowercasing make C:\Data\ and c:\data give the
            // same key, and so the same mutex.
            var key = (dataRoot ?? SM.CachedString19()).TrimEnd('\\').ToLowerInvariant();
            key = Hash(key);
            // If neither name can be created, Acquire returns true and the process runs without
            // the single-instance check.
            mutex = TryCreate(SM.La() + key)
                 ?? TryCreate(SM.LB() + key);
            if (mutex == null) return true;

            // A restart waits up to 30 s for the old process to let go, while a normal start
            // checks without waiting. If no window can be activated, it waits another 15 s before
            // giving up.
            if (Wait(restarting ? 30000 : 0)) return true;

            if (TryActivateExisting()) return false;

            if (Wait(15000)) return true;

            TryActivateExisting();
            return false;
        }

        private static Mutex TryCreate(string name)
        {
            try { return new Mutex(false, name); }
            catch (Exception) { return null; }
        }

        private static bool Wait(int ms)
        {
            try { return mutex.WaitOne(ms); }
            catch (AbandonedMutexException) { return true; }
        }

        private static bool TryActivateExisting()
        {
            try
            {
                var cur = Process.GetCurrentProcess();
                foreach (var p in Process.GetProcessesByName(cur.ProcessName))
                {
                    if (p.Id == cur.Id) continue;
                    var hwnd = p.MainWindowHandle;
                    if (hwnd == IntPtr.Zero) continue;
                    // The value 9 restores a minimized window before it is brought to the front;
                    // the first other process that has a main window is the one used.
                    if (IsIconic(hwnd)) ShowWindow(hwnd, 9);
                    SetForegroundWindow(hwnd);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>Skraten SHA256 na patekata за ime на mutexot.</summary>
        private static string Hash(string s)
        {
            using (var sha = SHA256.Create())
            {
                // Only the first 8 bytes of the SHA-256 digest are used, each formatted with a
                // string-table format.
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(b[i].ToString(SM.Lb()));
                return sb.ToString();
            }
        }
    }
}
