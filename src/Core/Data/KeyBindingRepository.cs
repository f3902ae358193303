using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Клавишите на действията от екрана за продажба: по една комбинация на действие.</summary>
    public sealed class KeyBindingRepository : IKeyBindingRepository
    {
        public Db Db { get; }

        public KeyBindingRepository(Db db)
        {
            Db = db;
        }

        public IReadOnlyList<KeyBinding> GetAll()
        {
            using (IDbConnection c = Db.Open())
                return c.Query<KeyBinding>("SELECT action AS Action, gesture AS Gesture FROM key_bindings ORDER BY action").ToList();
        }

        /// <summary>Комбинацията минава на действието: друго действие, което я е държало (без оглед на регистъра), остава без клавиш.</summary>
        public void Set(string action, string gesture)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("DELETE FROM key_bindings WHERE gesture = @gesture COLLATE NOCASE AND action <> @action; " +
                          "INSERT INTO key_bindings (action, gesture) VALUES (@action, @gesture) " +
                          "ON CONFLICT (action) DO UPDATE SET gesture = excluded.gesture", new { action, gesture });
        }
    }
}
