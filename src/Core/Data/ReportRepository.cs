/*
 * Reads report definitions and changes who may run them. It also offers two static helpers:
 * Allowed checks a user against a report's minimum role, and Descendants expands a group into its
 * whole subtree from a child-to-parent map such as PrintingRepository.Groups returns.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Справките и правата за тях.</summary>
    public sealed class ReportRepository
    {
        public Db Db { get; }

        public ReportRepository(Db db)
        {
            Db = db;
        }

        public List<ReportDef> All()
        {
            using (var c = Db.Open())
                return c.Query<ReportDef>("SELECT id AS Id, name AS Name, category AS Category, description AS Description, tier AS Tier, " +
                                          "sort_order AS SortOrder, min_role AS MinRole, own_only AS OwnOnly, sql AS Sql FROM reports ORDER BY category, sort_order, name").ToList();
        }

        /// <summary>
        /// A null user is refused. Roles compare as numbers, so MinRole 2 admits roles 2 and above.
        /// </summary>
        public static bool Allowed(ReportDef report, User user) => user != null && user.Role >= report.MinRole;

        public void SetRights(int id, int minRole, bool ownOnly)
        {
            using (var c = Db.Open())
                c.Execute("UPDATE reports SET min_role = @minRole, own_only = @ownOnly WHERE id = @id", new { id, minRole, ownOnly });
        }

        /// <summary>Групата и всички под нея; groups — родителят на всяка група.</summary>
        public static IEnumerable<int> Descendants(IDictionary<int, int?> groups, int groupId)
        {
            var found = new HashSet<int> { groupId };
            // Passes over the map repeat until one pass adds nothing, and found.Add returning
            // false for known groups stops cycles from looping. With 2→1 and 3→2, groupId 1 gives
            // {1, 2, 3}.
            for (bool more = true; more;)
            {
                more = false;
                foreach (var g in groups)
                    if (g.Value.HasValue && found.Contains(g.Value.Value) && found.Add(g.Key)) more = true;
            }
            return found;
        }
    }
}
