using System;
using System.IO;

namespace Torvetia.Core.Services
{
    /// <summary>Подробният лог на режима за дебъг (--debug): log\debug.log в папката с данни.
    /// Изключен не пише нищо; грешка при писане не се предава нататък.</summary>
    public static class DebugLog
    {
        private static readonly object Sync = new object();

        public static bool Enabled { get; set; }

        private static string FilePath => Path.Combine(AppPaths.LogDir, "debug.log");

        public static void Write(string area, string text)
        {
            if (!Enabled) return;
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(AppPaths.LogDir);
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + area + "] " + text + Environment.NewLine);
                }
            }
            catch (Exception) { /* лог — не чупи нищо */ }
        }
    }
}
