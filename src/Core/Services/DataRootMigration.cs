using System;
using System.IO;

namespace Torvetia.Core.Services
{
    /// <summary>
    /// Пренася данните от старата папка ProgramData\Torvetia в новата ProgramData\Zalvavia\Torvetia,
    /// докато старата е активна (AppPaths.LegacyIsActive). Файловете се копират; ако всички
    /// оригинали се изтрият — Moved, ако някой остане (зает, без права или вече го има в новата) —
    /// Collected. И в двата случая в старата папка остава бележката AppPaths.MovedMarkerName.
    /// </summary>
    public static class DataRootMigration
    {
        public enum Outcome { None, Moved, Collected, Failed }

        public sealed class Result
        {
            public Outcome Outcome { get; set; }
        }

        public static Result Run()
        {
            var legacy = AppPaths.LegacyDataRoot;
            var target = AppPaths.NewDataRoot;
            if (AppPaths.DataDirOverride != null || !AppPaths.LegacyIsActive(legacy, target)) return new Result { Outcome = Outcome.None };
            try
            {
                bool allMoved = true;
                foreach (var file in Directory.GetFiles(legacy, "*", SearchOption.AllDirectories))
                {
                    var dest = Path.Combine(target, file.Substring(legacy.Length).TrimStart('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // A file already in the new folder is left where both stand.
                    if (File.Exists(dest)) { allMoved = false; continue; }
                    File.Copy(file, dest);
                    try { File.Delete(file); }
                    catch (Exception) { allMoved = false; }
                }
                File.WriteAllText(Path.Combine(legacy, AppPaths.MovedMarkerName), "Данните са преместени в " + target + Environment.NewLine);
                AppPaths.ResetDataRoot();
                return new Result { Outcome = allMoved ? Outcome.Moved : Outcome.Collected };
            }
            catch (Exception)
            {
                return new Result { Outcome = Outcome.Failed };
            }
        }
    }
}
