/*
 * Reads items for the sale screen, with the VAT letter and rate joined from vat_groups, plus the
 * active groups and tile images. Every item read goes through Query, which puts the shared Select
 * in front of the given clause and registers uc on the connection so that clauses can compare
 * Cyrillic without regard to case. The selling lookups return active items only; GetById returns
 * inactive ones too.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Номенклатурата за продажбата: артикулите с групата им по ДДС, групите и картинките на плочките.</summary>
    public sealed class ItemRepository : IItemRepository
    {
        /// <summary>
        /// The LEFT JOIN keeps items without a matching VAT group, with VatLetter and
        /// VatRatePercent null. Callers append their WHERE clause, which is why the trailing space
        /// is needed.
        /// </summary>
        private const string Select =
            "SELECT i.id AS Id, i.code AS Code, i.name AS Name, i.print_name AS PrintName, i.group_id AS GroupId, " +
            "i.vat_group_id AS VatGroupId, v.letter AS VatLetter, v.rate_percent AS VatRatePercent, i.price_micro AS PriceMicro, " +
            "i.cost_cents AS CostCents, i.unit AS Unit, i.weigh_on_scale AS WeighOnScale, i.item_type AS ItemType, " +
            "i.pricing_json AS PricingJson, i.is_active AS IsActive " +
            "FROM items i LEFT JOIN vat_groups v ON v.id = i.vat_group_id ";

        public Db Db { get; }

        public ItemRepository(Db db)
        {
            Db = db;
        }

        private List<Item> Query(string where, object args = null)
        {
            using (IDbConnection c = Db.Open())
            {
                // upper() на SQLite познава само латиница; така търсенето не зависи от главни букви и на кирилица.
                ((SqliteConnection)c).CreateFunction("uc", (string s) => s?.ToUpperInvariant());
                return c.Query<Item>(Select + where, args).ToList();
            }
        }

        // И неактивен: редовете на поръчка и чернова пазят артикула по id.
        public Item GetById(int id) => Query("WHERE i.id = @id", new { id }).FirstOrDefault();

        /// <summary>
        /// The code is trimmed and compared with NOCASE, which folds ASCII letters only. Returns
        /// null when no active item has the code.
        /// </summary>
        public Item FindByCode(string code)
            => Query("WHERE i.is_active = 1 AND i.code = @code COLLATE NOCASE", new { code = (code ?? "").Trim() }).FirstOrDefault();

        /// <summary>
        /// The barcode is trimmed and matched exactly. Several items may share one barcode; all of
        /// them come back in id order.
        /// </summary>
        public IReadOnlyList<Item> FindByBarcode(string barcode)
            => Query("WHERE i.is_active = 1 AND i.id IN (SELECT item_id FROM item_barcodes WHERE barcode = @barcode) ORDER BY i.id",
                new { barcode = (barcode ?? "").Trim() });

        /// <summary>
        /// t is upper-cased for substring matching on name and code, while barcodes compare with
        /// the trimmed term as typed. An empty term lists all active items up to limit. With the
        /// term "ab1", an item coded "ab1" comes first, then other hits ordered by name.
        /// </summary>
        public IReadOnlyList<Item> Search(string term, int limit)
        {
            var t = (term ?? "").Trim().ToUpperInvariant();
            return Query("WHERE i.is_active = 1 AND (@t = '' OR instr(uc(i.name), @t) > 0 OR instr(uc(i.code), @t) > 0 " +
                         "OR i.id IN (SELECT item_id FROM item_barcodes WHERE barcode = @term)) " +
                         "ORDER BY uc(i.code) = @t DESC, i.name LIMIT @limit", new { t, term = (term ?? "").Trim(), limit });
        }

        /// <summary>
        /// A null groupId lists the active items of every group.
        /// </summary>
        public List<Item> GetTileItems(int? groupId = null)
            => Query("WHERE i.is_active = 1 AND (@groupId IS NULL OR i.group_id = @groupId) ORDER BY i.code", new { groupId });

        /// <summary>
        /// Only active groups, sorted by name.
        /// </summary>
        public IReadOnlyList<Group> GetGroups()
        {
            using (IDbConnection c = Db.Open())
                return c.Query<Group>("SELECT id AS Id, name AS Name, parent_id AS ParentId, is_active AS IsActive " +
                                      "FROM item_groups WHERE is_active = 1 ORDER BY name").ToList();
        }

        /// <summary>
        /// A single query with the ids expanded; items without an image are absent from the
        /// dictionary.
        /// </summary>
        public IDictionary<int, byte[]> GetItemImages(IEnumerable<int> itemIds)
        {
            using (IDbConnection c = Db.Open())
                return c.Query<ItemImageRepository.Row>("SELECT item_id AS ItemId, image AS Image FROM item_images WHERE item_id IN @ids",
                    new { ids = itemIds.ToList() }).ToDictionary(r => r.ItemId, r => r.Image);
        }
    }
}
