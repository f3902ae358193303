/*
 * Seeds a fixed sample catalog of six items in two groups, meant only for an empty database.
 * IsEmpty counts items and groups together. Apply inserts everything in one transaction, reusing a
 * group found by name or creating it, and looks up each VAT group by its letter.
 */
using System.Data;
using Dapper;
using Torvetia.Data;

namespace Torvetia.Core.Services
{
    /// <summary>Примерният каталог на демото: няколко групи и артикули, само в празна база.</summary>
    public static class DemoContent
    {
        /// <summary>
        /// Each tuple holds group name, item code, item name, price in euros, unit and VAT group
        /// letter.
        /// </summary>
        private static readonly (string Group, string Code, string Name, decimal Price, string Unit, string Vat)[] Items =
        {
            ("Напитки", "1", "Кафе", 1.20m, "бр.", "Б"),
            ("Напитки", "2", "Минерална вода 0,5 л", 0.90m, "бр.", "Б"),
            ("Напитки", "3", "Портокалов сок", 1.80m, "бр.", "Б"),
            ("Храни", "10", "Хляб", 1.10m, "бр.", "Б"),
            ("Храни", "11", "Сирене", 9.50m, "кг", "Б"),
            ("Храни", "12", "Ябълки", 2.40m, "кг", "Б"),
        };

        /// <summary>В базата няма нито артикул, нито група.</summary>
        public static bool IsEmpty(Db db)
        {
            // The sum of the two counts is zero only when both tables are empty.
            using (IDbConnection c = db.Open())
                return c.ExecuteScalar<long>("SELECT (SELECT COUNT(*) FROM items) + (SELECT COUNT(*) FROM item_groups)") == 0;
        }

        /// <summary>Добавя примерния каталог; връща броя на артикулите. userId: кой го добавя (каталогът не пази автор).</summary>
        public static int Apply(Db db, int userId)
        {
            using (IDbConnection c = db.Open())
            using (IDbTransaction tx = c.BeginTransaction())
            {
                foreach (var it in Items)
                {
                    // The first item of a group inserts it and takes its id from
                    // last_insert_rowid; later items of the same group find it on the same
                    // connection and transaction, so each group is created once.
                    long groupId = c.ExecuteScalar<long?>("SELECT id FROM item_groups WHERE name = @Group", new { it.Group }, tx)
                        ?? c.ExecuteScalar<long>("INSERT INTO item_groups (name) VALUES (@Group); SELECT last_insert_rowid();", new { it.Group }, tx);
                    // The VAT subquery yields NULL when no group has that letter. The price is
                    // stored through Micro.FromEuro and the scale flag is derived from the unit
                    // text.
                    c.Execute("INSERT INTO items (code, name, group_id, vat_group_id, price_micro, unit, weigh_on_scale) " +
                              "VALUES (@Code, @Name, @groupId, (SELECT id FROM vat_groups WHERE letter = @Vat), @price, @Unit, @weigh)",
                        new { it.Code, it.Name, groupId, it.Vat, price = Micro.FromEuro(it.Price), it.Unit, weigh = Units.IsWeight(it.Unit) }, tx);
                }
                // Nothing is committed unless all six inserts succeed.
                tx.Commit();
            }
            // The count of the sample table is returned, not a count of affected rows.
            return Items.Length;
        }
    }
}
