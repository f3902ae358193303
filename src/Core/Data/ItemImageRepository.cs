/*
 * Stores one image per item in item_images and maps item codes and names to item ids. Set deletes
 * the row or upserts it by item_id. Get reads one image, and All reads every image joined to its
 * item code. KeyMaps builds case-insensitive dictionaries in which the lowest id wins.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace Torvetia.Data
{
    /// <summary>Картинките на артикулите (миниатюри), по една на артикул.</summary>
    public sealed class ItemImageRepository
    {
        /// <summary>
        /// Also used by ItemRepository.GetItemImages, which leaves Code null.
        /// </summary>
        public sealed class Row
        {
            public int ItemId { get; set; }
            public string Code { get; set; }
            public byte[] Image { get; set; }
        }

        private sealed class Key
        {
            public int Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
        }

        public Db Db { get; }

        public ItemImageRepository(Db db)
        {
            Db = db;
        }

        public List<Row> All()
        {
            // The inner JOIN drops images whose item row is missing; rows are sorted by item code.
            using (IDbConnection c = Db.Open())
                return c.Query<Row>("SELECT m.item_id AS ItemId, i.code AS Code, m.image AS Image FROM item_images m " +
                                    "JOIN items i ON i.id = m.item_id ORDER BY i.code").ToList();
        }

        /// <summary>Артикулите по код и по наименование (без значение от главни букви); при еднакви имена — по-старият.</summary>
        public void KeyMaps(out Dictionary<string, int> byCode, out Dictionary<string, int> byName)
        {
            // Both maps use ordinal, case-insensitive keys.
            byCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (IDbConnection c = Db.Open())
            {
                // Rows come in id order and the first key wins, so on a duplicate code or name
                // (trimmed, case ignored) the lowest id stays. Blank codes and names are skipped.
                foreach (var k in c.Query<Key>("SELECT id AS Id, code AS Code, name AS Name FROM items ORDER BY id"))
                {
                    var code = (k.Code ?? "").Trim();
                    var name = (k.Name ?? "").Trim();
                    if (code.Length > 0 && !byCode.ContainsKey(code)) byCode[code] = k.Id;
                    if (name.Length > 0 && !byName.ContainsKey(name)) byName[name] = k.Id;
                }
            }
        }

        public byte[] Get(int itemId)
        {
            // Returns null when the item has no image.
            using (IDbConnection c = Db.Open())
                return c.QueryFirstOrDefault<byte[]>("SELECT image FROM item_images WHERE item_id = @itemId", new { itemId });
        }

        // Празна картинка (null) маха записаната.
        public void Set(int itemId, byte[] image, int userId)
        {
            using (IDbConnection c = Db.Open())
            {
                // An empty array is treated like null. On a conflict on item_id, the image, user
                // and time are replaced.
                if (image == null || image.Length == 0)
                    c.Execute("DELETE FROM item_images WHERE item_id = @itemId", new { itemId });
                else
                    c.Execute("INSERT INTO item_images (item_id, image, user_id, changed_utc) VALUES (@itemId, @image, @userId, @utc) " +
                              "ON CONFLICT (item_id) DO UPDATE SET image = excluded.image, user_id = excluded.user_id, changed_utc = excluded.changed_utc",
                        new { itemId, image, userId, utc = DateTime.UtcNow.ToString("o") });
            }
        }
    }
}
