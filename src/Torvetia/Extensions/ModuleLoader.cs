/*
 * Loads each module listed in Known from the application folder. A missing file is skipped
 * silently; one refused by ModuleGate or failing to load is recorded in Report and the log; a
 * passing one is created, initialized with the shared context and registered with Modules. Report
 * grows across calls and is never cleared here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Torvetia.Services;

namespace Torvetia.Extensions
{
    /// <summary>Зарежда само разрешените модули от папката на приложението.</summary>
    public static class ModuleLoader
    {
        /// <summary>
        /// Maps a dll file name, matched case-insensitively, to the module key the gate and licence
        /// must name.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Known =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { { "Torvetia.Nelms.dll", "Nelms" } };

        public static readonly List<string> Report = new List<string>();

        public static void LoadAll(ModuleContext ctx)
        {
            foreach (var kv in Known)
            {
                string path = Path.Combine(ctx.AppDir, kv.Key);
                if (!File.Exists(path)) continue;

                string why;
                // The gate runs before Assembly.LoadFrom, so a refused dll is never loaded into
                // the process.
                if (!ModuleGate.Allowed(kv.Value, path, out why))
                {
                    Report.Add(kv.Key + " — спрян: " + why);
                    LicenseManager.Log("Модул спрян: " + kv.Key + " — " + why);
                    continue;
                }

                try
                {
                    var asm = Assembly.LoadFrom(path);
                    Type t = null;
                    // The first concrete type implementing ITorvetiaModule wins; the order of any
                    // further ones is not controlled here.
                    foreach (var x in asm.GetTypes())
                        if (typeof(ITorvetiaModule).IsAssignableFrom(x) && !x.IsAbstract && !x.IsInterface) { t = x; break; }
                    if (t == null) { Report.Add(kv.Key + " — няма ITorvetiaModule"); continue; }

                    // Needs a parameterless constructor; Initialize runs before Register, so a
                    // module that throws there is reported as an error and not registered.
                    var m = (ITorvetiaModule)Activator.CreateInstance(t);
                    m.Initialize(ctx);
                    Modules.Register(m);
                    Report.Add(m.Name + " — зареден");
                }
                catch (ReflectionTypeLoadException rtle) when (rtle.LoaderExceptions.Length > 0)
                {
                    // Only the first loader exception is reported; the filter sends an empty set
                    // to the general handler.
                    Report.Add(kv.Key + " — грешка: " + rtle.LoaderExceptions[0].Message);
                    LicenseManager.Log("Модул грешка: " + kv.Key + "\r\n" + rtle.LoaderExceptions[0]);
                }
                catch (Exception e)
                {
                    Report.Add(kv.Key + " — грешка: " + e.Message);
                    LicenseManager.Log("Модул грешка: " + kv.Key + "\r\n" + e);
                }
            }
        }
    }
}
