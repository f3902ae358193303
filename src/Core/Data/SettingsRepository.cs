/*
 * Reads and writes text settings in the settings table, keyed by scope and key, with one
 * connection per call. A missing row stands for the caller's default, and booleans are parsed from
 * the stored text by ParseBool.
 */
using System;
using System.Data;
using Dapper;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Настройките в базата: стойност по (раздел, ключ).</summary>
    public sealed class SettingsRepository : ISettingsRepository
    {
        public Db Db { get; }

        public SettingsRepository(Db db)
        {
            Db = db;
        }

        public string Get(string scope, string key, string defaultValue)
        {
            // A missing row and a NULL value both give defaultValue.
            using (IDbConnection c = Db.Open())
                return c.QueryFirstOrDefault<string>("SELECT value FROM settings WHERE scope = @scope AND key = @key", new { scope, key }) ?? defaultValue;
        }

        // Без раздел: настройка на продажбата.
        public string Get(string key, string defaultValue) => Get(SettingsKeys.Sale, key, defaultValue);

        /// <summary>
        /// Get is called with a null default, so a missing setting reaches ParseBool as null and
        /// yields defaultValue.
        /// </summary>
        public bool GetBool(string scope, string key, bool defaultValue) => ParseBool(Get(scope, key, null), defaultValue);

        // null изтрива настройката: следващото четене дава стойността по подразбиране.
        public void Set(string scope, string key, string value)
        {
            // The upsert overwrites an existing (scope, key) row in place with excluded.value, the
            // value the insert tried to write.
            using (IDbConnection c = Db.Open())
            {
                if (value == null)
                    c.Execute("DELETE FROM settings WHERE scope = @scope AND key = @key", new { scope, key });
                else
                    c.Execute("INSERT INTO settings (scope, key, value) VALUES (@scope, @key, @value) " +
                              "ON CONFLICT (scope, key) DO UPDATE SET value = excluded.value", new { scope, key, value });
            }
        }

        public static bool ParseBool(string value, bool defaultValue)
        {
            // Case and surrounding spaces are ignored: " ON " gives true, while null or "yes"
            // gives defaultValue.
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "1": case "true": case "on": return true;
                case "0": case "false": case "off": return false;
                default: return defaultValue;
            }
        }
    }
}
