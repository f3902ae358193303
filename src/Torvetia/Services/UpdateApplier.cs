/*
 * Hands an update package to a separate updater process and collects the result that process
 * leaves behind. ApplyAndRestart copies the updater executable from the application folder into a
 * fresh temporary folder, clears any old result file, logs the command line and starts the copy
 * with the package path, application folder, current process id, entry assembly path and database
 * path as arguments. TakeLastResult later reads and deletes the result file, so each result is
 * reported once. Both ApplyAndRestart and Log write under the data and log roots from AppPaths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using App.Resources;
using Torvetia.Core.Services;
using Torvetia.Data;

namespace Torvetia.Services
{
    public static class UpdateApplier
    {
        public const string UpdaterName = "Torvetia.Update.exe";

        public static string ResultFile { get { return System.IO.Path.Combine(Torvetia.Core.Services.AppPaths.DataRoot, StringTable.StringAt1235()); } }

        public static string LogFile { get { return System.IO.Path.Combine(Torvetia.Core.Services.AppPaths.LogDir, StringTable.StringAt1236()); } }

        /// <summary>Hands the downloaded and verified file over to the updater and stops the app.</summary>
        public static void ApplyAndRestart(string verifiedZipPath)
        {
            // The trailing backslash is trimmed so that the folder path passed in the argument
            // string does not end in one.
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            string self = System.Reflection.Assembly.GetEntryAssembly().Location;
            string src = System.IO.Path.Combine(dir, StringTable.StringAt1129());
            // Checked before anything is created or deleted, so a missing updater leaves no
            // temporary folder and keeps the old result file.
            if (!File.Exists(src))
                throw new InvalidOperationException(StringTable.StringAt1237());

            // The updater runs from a temporary copy so that it can replace its own files.
            string workDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), StringTable.StringAt1238() + Guid.NewGuid().ToString(StringTable.StringAt853()));
            // A new GUID-named folder per run means the copy never clashes with one left from an
            // earlier attempt.
            Directory.CreateDirectory(workDir);
            string updater = System.IO.Path.Combine(workDir, StringTable.StringAt1129());
            File.Copy(src, updater, true);

            // Removing the old result first means whatever TakeLastResult finds afterwards was
            // written by this run; a failed delete is ignored.
            try { File.Delete(ResultFile); } catch (Exception) { }

            string args =
                StringTable.StringAt1239() + verifiedZipPath +
                StringTable.StringAt1240() + dir +
                StringTable.StringAt1134() + Process.GetCurrentProcess().Id +
                StringTable.StringAt1241() + self +
                StringTable.StringAt1242() + Db.DefaultPath() + StringTable.StringAt506();

            Log(StringTable.StringAt1243() + System.IO.Path.GetFileName(verifiedZipPath) + StringTable.StringAt621() + dir + StringTable.StringAt1244() + updater + StringTable.CachedString211() + args);

            var psi = new ProcessStartInfo
            {
                FileName = updater,
                Arguments = args,
                UseShellExecute = true,
                WorkingDirectory = workDir
            };
            // Only starts the process; nothing here waits for it or ends the current process.
            Process.Start(psi);
        }

        /// <summary>The result the updater left from the last run, or null if there is none.</summary>
        public static string TakeLastResult()
        {
            try
            {
                // Returns null when the file is missing, empty or only whitespace, or when reading
                // or deleting throws.
                if (!File.Exists(ResultFile)) return null;
                string r = File.ReadAllText(ResultFile).Trim();
                // Deleted right after reading, so a second call returns null.
                File.Delete(ResultFile);
                return r.Length == 0 ? null : r;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Appends one timestamped line per call, creating the log folder first; any failure is
        /// swallowed so logging never interrupts an update.
        /// </summary>
        private static void Log(string s)
        {
            try
            {
                Directory.CreateDirectory(Torvetia.Core.Services.AppPaths.LogDir);
                File.AppendAllText(LogFile, DateTime.Now.ToString(StringTable.CachedString125()) + StringTable.CachedString211() + s + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
