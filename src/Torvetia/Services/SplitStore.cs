/*
 * Keeps each named string twice, under a per-user registry key and as a line in a text file,
 * together with a mark computed from the salt and the value. The mark goes into both layers under
 * the name plus a resource suffix. On reading, each layer's value is checked against the mark
 * stored in the other layer, and the two results are then combined into one value or null. Every
 * registry and file error is swallowed: reads yield null, and writes skip that layer.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using App.Resources;

namespace Torvetia.Services
{
    /// <summary>
    /// Дублиран запис (регистър + файл) с контролен печат.
    /// Стойността от единия пласт се приема само ако печатът от другия пласт съвпада.
    /// Ако и двата пласта дават стойност, те трябва да са равни, иначе → null.
    /// </summary>
    public sealed class SplitStore
    {
        private const string MarkName = "Mark";

        private readonly string registryPath;
        private readonly string filePath;
        /// <summary>
        /// Prepended to every value before hashing, so stores with different salts produce
        /// different marks for the same value.
        /// </summary>
        private readonly string salt;

        public SplitStore(string regPath, string filePath, string salt)
        {
            registryPath = regPath;
            this.filePath = filePath;
            this.salt = salt;
        }

        /// <summary>Чете стойността от всеки пласт, проверена с печата от другия пласт.</summary>
        public void Read(string name, out string fromRegistry, out string fromFile)
        {
            // The check is crossed: the registry value is verified against the file's mark and the
            // file value against the registry's mark. A value changed in one layer without a
            // matching mark in the other therefore yields null for that layer.
            fromRegistry = Verify(ReadRegistry(name), ReadFile(name + StringTable.LE()));
            fromFile = Verify(ReadFile(name), ReadRegistry(name + StringTable.LE()));
        }

        /// <summary>Дефинитивната стойност или null.</summary>
        public string Read(string name)
        {
            Read(name, out string regValue, out string fileValue);
            // Two verified values must match exactly; a single verified value is returned alone,
            // so losing one layer entirely still gives the value.
            if (regValue != null && fileValue != null)
            {
                if (!string.Equals(regValue, fileValue, StringComparison.Ordinal))
                    return null;
                return regValue;
            }

            return regValue ?? fileValue;
        }

        public void Write(string name, string val)
        {
            // One mark is computed and written to both layers, registry first; each write swallows
            // its own errors, so later writes still run after an earlier one fails.
            string mark = ComputeMark(val);
            WriteRegistry(name, val);
            WriteRegistry(name + StringTable.LE(), mark);
            WriteFile(name, val);
            WriteFile(name + StringTable.LE(), mark);
        }

        // стойност с валиден печат → подрязаната стойност, иначе null
        private string Verify(string value, string mark)
        {
            // A missing or empty value or mark yields null. The stored mark is trimmed and
            // compared without regard to case, and the value is trimmed both when hashed and when
            // returned, so surrounding whitespace does not break the check.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(mark))
                return null;
            if (!string.Equals(ComputeMark(value), mark.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            return value.Trim();
        }

        private string ComputeMark(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(salt + StringTable.CachedString172() + (value ?? StringTable.CachedString19()).Trim()));
                StringBuilder sb = new StringBuilder();
                // Only the first 12 of the 32 SHA-256 bytes form the mark, each formatted with the
                // resource format string.
                for (int i = 0; i < 12; i++)
                    sb.Append(hash[i].ToString(StringTable.Lb()));
                return sb.ToString();
            }
        }

        private string ReadRegistry(string name)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(registryPath))
                {
                    // A missing key, a non-string value or any access error reads as null.
                    return rk != null ? (rk.GetValue(name) as string) : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void WriteRegistry(string name, string value)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    if (rk != null)
                        rk.SetValue(name, value);
                }
            }
            catch (Exception) { }
        }

        private string ReadFile(string name)
        {
            try
            {
                if (!File.Exists(filePath))
                    return null;
                foreach (string str in File.ReadAllLines(filePath))
                {
                    // The first line that starts with the name followed by the separator is used;
                    // the value is the rest of that line after the name and one more character.
                    if (str.StartsWith(name + StringTable.Le()))
                        return str.Substring(name.Length + 1);
                }
            }
            catch (Exception) { }
            return null;
        }

        private void WriteFile(string name, string value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // The whole file is rewritten: matching lines are replaced, blank lines are
                // dropped, other lines keep their order, and the entry is appended if no line
                // matched.
                string[] lines = File.Exists(filePath) ? File.ReadAllLines(filePath) : new string[0];
                StringBuilder sb = new StringBuilder();
                bool found = false;
                foreach (string str in lines)
                {
                    if (str.StartsWith(name + StringTable.Le()))
                    {
                        sb.AppendLine(name + StringTable.Le() + value);
                        found = true;
                    }
                    else if (str.Length > 0)
                    {
                        sb.AppendLine(str);
                    }
                }

                if (!found)
                    sb.AppendLine(name + StringTable.Le() + value);
                File.WriteAllText(filePath, sb.ToString());
            }
            catch (Exception) { }
        }
    }
}
