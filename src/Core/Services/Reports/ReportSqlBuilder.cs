using System;
using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Services.Printing;

namespace Torvetia.Core.Services.Reports
{
    /// <summary>Заявката на справка за периода и условието ѝ. В заявката @from и @to са границите на периода
    /// (UTC, както се пазят времената), @user — операторът (NULL — всички), а {items} става условие върху
    /// l.item_id: артикулите и групите (с подгрупите им) от редовете, без изключените. Без редове — всички.</summary>
    public static class ReportSqlBuilder
    {
        public const string ItemsToken = "{items}";

        /// <param name="from">Началото на периода (местно време).</param>
        /// <param name="to">Краят на периода, без него (местно време).</param>
        public static string Build(string sql, DateTime from, DateTime to, int? userId, IList<PrintTaskRow> rows, out Dictionary<string, object> args)
        {
            args = new Dictionary<string, object>
            {
                ["from"] = from.ToUniversalTime().ToString("o"),
                ["to"] = to.ToUniversalTime().ToString("o"),
                ["user"] = userId,
            };
            var include = (rows ?? new List<PrintTaskRow>()).Where(r => !r.Exclude).ToList();
            var exclude = (rows ?? new List<PrintTaskRow>()).Where(r => r.Exclude).ToList();
            var condition = (include.Count == 0 ? "1 = 1" : Any(include, "i", args)) + (exclude.Count == 0 ? "" : " AND NOT " + Any(exclude, "x", args));
            return sql.Replace(ItemsToken, "(" + condition + ")");
        }

        /// <summary>Редът е от някой от артикулите или от група с подгрупите ѝ.</summary>
        private static string Any(List<PrintTaskRow> rows, string prefix, Dictionary<string, object> args)
        {
            var parts = new List<string>();
            for (int n = 0; n < rows.Count; n++)
            {
                string name = prefix + n;
                args[name] = rows[n].Id;
                parts.Add(rows[n].IsItem
                    ? "l.item_id = @" + name
                    : "l.item_id IN (SELECT id FROM items WHERE group_id IN (WITH RECURSIVE g(id) AS (SELECT @" + name +
                      " UNION SELECT ig.id FROM item_groups ig JOIN g ON ig.parent_id = g.id) SELECT id FROM g))");
            }
            return "(" + string.Join(" OR ", parts) + ")";
        }

        /// <summary>Условието с думи: „артикул #5, група #2 с подгрупите; без артикул #7“; без редове — празно.</summary>
        public static string Describe(IEnumerable<PrintTaskRow> rows)
        {
            var list = (rows ?? Enumerable.Empty<PrintTaskRow>()).ToList();
            string Text(PrintTaskRow r) => r.IsItem ? "артикул #" + r.Id : "група #" + r.Id + " с подгрупите";
            var include = string.Join(", ", list.Where(r => !r.Exclude).Select(Text));
            var exclude = string.Join(", ", list.Where(r => r.Exclude).Select(Text));
            return include + (exclude.Length == 0 ? "" : (include.Length == 0 ? "" : "; ") + "без " + exclude);
        }
    }
}
