/*
 * Keeps settings in a tab-separated text file while the database cannot be used, and later hands
 * them to a real settings repository. Every Get and Set reloads the whole file through Load, and
 * Set writes all of it back through Save, so nothing is held in memory between calls. Keys are
 * (scope, key) tuples, which compare by value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>
    /// Настройки, записани, докато базата не може да се отвори (прозорецът за възстановяване):
    /// пазят се във файл в папката с данни и се прехвърлят в базата при следващото стартиране.
    /// </summary>
    public sealed class PendingSettings : ISettingsRepository
    {
        public static string FilePath => Path.Combine(AppPaths.DataRoot, "pending-settings.txt");

        private static Dictionary<Tuple<string, string>, string> Load()
        {
            var map = new Dictionary<Tuple<string, string>, string>();
            if (!File.Exists(FilePath)) return map;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                var p = line.Split('\t');
                // A line that does not split into exactly three fields is skipped. Escape keeps
                // tabs out of the fields, so a line written by Save always splits into three.
                if (p.Length == 3) map[Tuple.Create(Unescape(p[0]), Unescape(p[1]))] = Unescape(p[2]);
            }
            return map;
        }

        private static void Save(Dictionary<Tuple<string, string>, string> map)
        {
            Directory.CreateDirectory(AppPaths.DataRoot);
            File.WriteAllLines(FilePath, map.Select(e => Escape(e.Key.Item1) + "\t" + Escape(e.Key.Item2) + "\t" + Escape(e.Value)), Encoding.UTF8);
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added for tab, CR and LF are not
        /// doubled again. A tab becomes a backslash followed by t, and a real backslash becomes
        /// two.
        /// </summary>
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A lone trailing backslash is kept. A backslash before any other character yields
                // that character, so a doubled backslash becomes one.
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                var c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
            }
            return sb.ToString();
        }

        public string Get(string scope, string key, string defaultValue)
            => Load().TryGetValue(Tuple.Create(scope, key), out var v) ? v : defaultValue;

        public bool GetBool(string scope, string key, bool defaultValue) => SettingsRepository.ParseBool(Get(scope, key, null), defaultValue);

        public void Set(string scope, string key, string value)
        {
            var map = Load();
            if (value == null) map.Remove(Tuple.Create(scope, key));
            else map[Tuple.Create(scope, key)] = value;
            Save(map);
        }

        /// <summary>Прехвърля чакащите настройки в target и изтрива файла; връща броя им.</summary>
        public static int ApplyTo(ISettingsRepository target)
        {
            var map = Load();
            foreach (var e in map) target.Set(e.Key.Item1, e.Key.Item2, e.Value);
            // The file is deleted only after every target.Set call has returned, so a failure
            // leaves the file in place to be applied later.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            return map.Count;
        }
    }
}
