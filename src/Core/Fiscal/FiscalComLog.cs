using System;
using System.IO;
using Torvetia.Core.Services;

namespace Torvetia.Fiscal
{
    /// <summary>The log of what goes to and comes from the device, one line per frame.</summary>
    public sealed class FiscalComLog
    {
        private static readonly object Gate = new object();
        private readonly string path;

        public FiscalComLog(string path) { this.path = path; }

        public static string DefaultPath() => Path.Combine(AppPaths.LogDir, "fiscal-com.log");

        public void Write(string line)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
                }
                catch (IOException) { }   // a log that cannot be written never stops the device
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
