/*
 * Gives the administration screens access to items, groups, partners, VAT groups, users, the cash
 * book and item import, using Dapper over SQLite. Each public method opens its own connection.
 * Each write runs in a transaction that also adds an audit_log row before the commit, so a change
 * and its audit row are saved or lost together. Searches use Open(), which registers uc() for
 * Unicode upper-casing. Import runs in three steps: MarkLoaderRows fills PrevCodes from stored
 * source keys, PlanRenames picks which old codes to take over, and ImportItems applies every row
 * in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>Ред от списъка с артикули в администрацията.</summary>
    public sealed class ItemRow
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string PrintName { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Raw stored price; PriceText is the only place it is formatted.
        /// </summary>
        public long PriceMicro { get; set; }
        /// <summary>
        /// Computed from PriceMicro on every read, so it is display-only and never bound back.
        /// </summary>
        public string PriceText => Fmt.PricePlain(PriceMicro);
        public bool IsActive { get; set; }
    }

    /// <summary>Номенклатурата, контрагентите, групите и касовата книга, както ги управлява администрацията.</summary>
    public sealed class AdminRepository
    {
        /// <summary>Ред от файла за внос на артикули (ItemImportWindow).</summary>
        public sealed class ImportRow
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string PrintName { get; set; }
            /// <summary>Само името за печат на съществуващ артикул.</summary>
            public bool PrintNameOnly { get; set; }
            public string Group { get; set; }
            public string Unit { get; set; }
            /// <summary>
            /// Trimmed and matched case-insensitively against vat_groups.letter in ImportItems. If
            /// a new item has no match, it gets the VAT group with the lowest id.
            /// </summary>
            public string VatLetter { get; set; }
            public long PriceMicro { get; set; }
            /// <summary>
            /// Starts empty so the import loops never meet null. ImportItems skips empty strings
            /// and any barcode already present on some item.
            /// </summary>
            public List<string> Barcodes { get; set; } = new List<string>();
            /// <summary>Предишните кодове на артикула (преименуване).</summary>
            public List<string> PrevCodes { get; set; } = new List<string>();
            /// <summary>Ключът на артикула в сървъра за каталога.</summary>
            public string SourceKey { get; set; }
            public string ImageFile { get; set; }
            /// <summary>
            /// When not null, ImportItems writes it with INSERT OR REPLACE, so it overwrites the
            /// item's current image.
            /// </summary>
            public byte[] Image { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Result of SuggestItemCode: the proposed code plus a note for the user explaining how it
        /// was chosen.
        /// </summary>
        public sealed class CodeSuggestion
        {
            public string Code { get; set; }
            public string Note { get; set; }
        }

        /// <summary>
        /// Id is the item_barcodes row id, which DeleteBarcode expects; it is not the item id.
        /// </summary>
        public sealed class ItemBarcode
        {
            public int Id { get; set; }
            public string Barcode { get; set; }
        }

        public Db Db { get; }

        /// <summary>
        /// Keeps only the Db reference and holds no connection; every method opens and disposes its
        /// own.
        /// </summary>
        public AdminRepository(Db db)
        {
            Db = db;
        }

        /// <summary>
        /// The cast requires Db.Open() to return a SqliteConnection, otherwise it throws
        /// InvalidCastException. uc() exists only on connections opened here, so any SQL that calls
        /// uc() must go through this method.
        /// </summary>
        private IDbConnection Open()
        {
            var c = Db.Open();
            // upper() на SQLite познава само латиница.
            ((SqliteConnection)c).CreateFunction("uc", (string s) => s?.ToUpperInvariant());
            return c;
        }

        /// <summary>
        /// The time stamp is UTC in round-trip "o" format. Passing the caller's tx places the row
        /// inside that transaction, so a rollback removes it too.
        /// </summary>
        private static void Audit(IDbConnection c, IDbTransaction tx, int userId, string area, string action, string text)
            => c.Execute("INSERT INTO audit_log (utc, user_id, area, action, text) VALUES (@utc, @userId, @area, @action, @text)",
                new { utc = DateTime.UtcNow.ToString("o"), userId, area, action, text }, tx);

        /// <summary>
        /// Uses no transaction (tx is null), so the row is written at once, on its own.
        /// </summary>
        public void AuditNote(int userId, string area, string action, string text)
        {
            using (var c = Db.Open()) Audit(c, null, userId, area, action, text);
        }

        // --- Артикули ---

        public List<ItemRow> Items(string search)
        {
            // The search text is upper-cased to match uc(name) and uc(code); for example "мляко"
            // becomes "МЛЯКО" and finds "Мляко 1л". An empty search makes @t = '' true, so every
            // item is returned. The barcode test uses the trimmed text without upper-casing and
            // needs an exact match.
            var t = (search ?? "").Trim().ToUpperInvariant();
            // Open() rather than Db.Open(), because the query calls uc().
            using (var c = Open())
                return c.Query<ItemRow>("SELECT id AS Id, code AS Code, name AS Name, print_name AS PrintName, unit AS Unit, " +
                                        "price_micro AS PriceMicro, is_active AS IsActive FROM items WHERE @t = '' OR instr(uc(name), @t) > 0 " +
                                        "OR instr(uc(code), @t) > 0 OR id IN (SELECT item_id FROM item_barcodes WHERE barcode = @b) ORDER BY code",
                    new { t, b = (search ?? "").Trim() }).ToList();
        }

        /// <summary>
        /// Delegates to ItemRepository on the same Db, so the admin screen loads the full Item the
        /// same way it does elsewhere.
        /// </summary>
        public Item GetItem(int id) => new ItemRepository(Db).GetById(id);

        /// <summary>
        /// Id 0 inserts a new row and writes the new id back into the given item. Any other Id
        /// overwrites every listed column of that row.
        /// </summary>
        public int SaveItem(Item item, int userId)
        {
            // Built before the insert, so its Id is the old value. That does no harm, because the
            // INSERT does not use @Id.
            var args = new
            {
                item.Id, item.Code, item.Name, item.PrintName, item.GroupId, item.VatGroupId, item.PriceMicro, item.CostCents,
                item.Unit, item.WeighOnScale, item.ItemType, item.PricingJson, item.IsActive,
            };
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                if (item.Id == 0)
                    item.Id = c.ExecuteScalar<int>(
                        "INSERT INTO items (code, name, print_name, group_id, vat_group_id, price_micro, cost_cents, unit, weigh_on_scale, item_type, " +
                        "pricing_json, is_active) VALUES (@Code, @Name, @PrintName, @GroupId, @VatGroupId, @PriceMicro, @CostCents, @Unit, " +
                        "@WeighOnScale, @ItemType, @PricingJson, @IsActive); SELECT last_insert_rowid();", args, tx);
                else
                    c.Execute("UPDATE items SET code = @Code, name = @Name, print_name = @PrintName, group_id = @GroupId, vat_group_id = @VatGroupId, " +
                              "price_micro = @PriceMicro, cost_cents = @CostCents, unit = @Unit, weigh_on_scale = @WeighOnScale, item_type = @ItemType, " +
                              "pricing_json = @PricingJson, is_active = @IsActive WHERE id = @Id", args, tx);
                // Written in the same transaction, so a failed save leaves no audit row.
                Audit(c, tx, userId, "Артикули", "Запис", item.Code + " " + item.Name + " " + Fmt.Price(item.PriceMicro));
                tx.Commit();
            }
            // Returns the new id after an insert, or the unchanged id after an update.
            return item.Id;
        }

        /// <summary>Следващият свободен числов код след най-големия в групата (или във всички, ако групата е празна).</summary>
        public CodeSuggestion SuggestItemCode(int groupId)
        {
            // Reads every code, including inactive items, so the suggestion never repeats a code
            // that is already in use.
            List<string> group, all;
            using (var c = Db.Open())
            {
                all = c.Query<string>("SELECT code FROM items").ToList();
                group = c.Query<string>("SELECT code FROM items WHERE group_id = @groupId", new { groupId }).ToList();
            }
            // NumberStyles.None accepts digits only, so codes such as "A7", "-5" or " 12" count as
            // 0. DefaultIfEmpty makes an empty list yield 0 instead of throwing.
            Func<IEnumerable<string>, long> top = codes => codes.Select(x => long.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .DefaultIfEmpty(0).Max();
            // If the group has codes, next is its highest number plus one, so group codes 98, 105
            // and "A7" give 106. If the group has codes but none are numeric, next is 1. If the
            // group is empty, next is the highest number across all items plus one.
            long last = top(group), next = (group.Count > 0 ? last : top(all)) + 1;
            // Compares case-insensitively against every code. If 106 already belongs to another
            // group, the loop moves on to 107.
            var used = new HashSet<string>(all, StringComparer.OrdinalIgnoreCase);
            while (used.Contains(next.ToString(CultureInfo.InvariantCulture))) next++;
            // The note depends on whether the group had a numeric code above 0.
            return new CodeSuggestion
            {
                Code = next.ToString(CultureInfo.InvariantCulture),
                Note = last > 0 ? "Следващият след " + last + " в групата" : "Групата няма числови кодове — следващият свободен",
            };
        }

        /// <summary>
        /// Ordered by id, so the rows come back in the order they were added.
        /// </summary>
        public List<ItemBarcode> Barcodes(int itemId)
        {
            using (var c = Db.Open())
                return c.Query<ItemBarcode>("SELECT id AS Id, barcode AS Barcode FROM item_barcodes WHERE item_id = @itemId ORDER BY id",
                    new { itemId }).ToList();
        }

        /// <summary>Баркод на друг артикул не се добавя (изключение).</summary>
        public void AddBarcode(int itemId, string barcode, int kind, int userId)
        {
            // A null or blank barcode is rejected before any connection is opened.
            var b = (barcode ?? "").Trim();
            if (b.Length == 0) throw new ArgumentException("Празен баркод.");
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Run inside the transaction and excludes this item, so the insert is blocked only
                // when another item already owns the barcode.
                var other = c.QueryFirstOrDefault<string>("SELECT i.code FROM item_barcodes b JOIN items i ON i.id = b.item_id " +
                                                          "WHERE b.barcode = @b AND b.item_id <> @itemId", new { b, itemId }, tx);
                // Throwing leaves the transaction uncommitted, and disposing it writes nothing.
                if (other != null) throw new InvalidOperationException("Баркодът е на артикул " + other + ".");
                c.Execute("INSERT INTO item_barcodes (item_id, barcode) VALUES (@itemId, @b)", new { itemId, b }, tx);
                Audit(c, tx, userId, "Артикули", "Баркод", itemId + ": +" + b);
                tx.Commit();
            }
        }

        /// <summary>
        /// Reads the row first only to build the audit text. An unknown id deletes nothing and
        /// writes no audit row, but still commits.
        /// </summary>
        public void DeleteBarcode(int id, int userId)
        {
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // A nullable tuple, so a missing row yields null rather than a default tuple with
                // ItemId 0.
                var b = c.QueryFirstOrDefault<(int ItemId, string Barcode)?>("SELECT item_id, barcode FROM item_barcodes WHERE id = @id", new { id }, tx);
                c.Execute("DELETE FROM item_barcodes WHERE id = @id", new { id }, tx);
                if (b != null) Audit(c, tx, userId, "Артикули", "Баркод", b.Value.ItemId + ": -" + b.Value.Barcode);
                tx.Commit();
            }
        }

        /// <summary>
        /// Includes inactive items. ImportItems passes this list to PlanRenames as the set of codes
        /// that already exist.
        /// </summary>
        public List<string> AllItemCodes()
        {
            using (var c = Db.Open()) return c.Query<string>("SELECT code FROM items").ToList();
        }

        // --- Групи ---

        /// <summary>Групите от вида: 2 — на контрагентите, иначе на артикулите.</summary>
        public List<Group> Groups(int? kind = null)
        {
            // Kind 2 reads partner_groups; any other value, including null, reads item_groups. The
            // table name comes only from these two literals.
            using (var c = Db.Open())
                return c.Query<Group>("SELECT id AS Id, name AS Name, parent_id AS ParentId, is_active AS IsActive FROM " +
                                      (kind == 2 ? "partner_groups" : "item_groups") + " ORDER BY name").ToList();
        }

        /// <summary>Мести артикулите (вид 1) или контрагентите (вид 2) в групата.</summary>
        public void SetMembersGroup(int kind, IEnumerable<int> ids, int groupId, int userId)
        {
            // Materialised once so the IN list and the count in the audit text come from the same
            // ids.
            var list = ids.ToList();
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Dapper expands IN @list into one parameter per id. Kind 2 moves partners; any
                // other kind moves items.
                c.Execute(kind == 2 ? "UPDATE partners SET group_id = @groupId WHERE id IN @list" : "UPDATE items SET group_id = @groupId WHERE id IN @list",
                    new { groupId, list }, tx);
                Audit(c, tx, userId, "Групи", "Преместване", list.Count + " в група " + groupId);
                tx.Commit();
            }
        }

        /// <summary>Записва групата от вида (2 — на контрагентите); Id 0 — нова. Групата не може да отиде
        /// под себе си или под своя подгрупа.</summary>
        public int SaveGroup(int kind, Group g, int userId)
        {
            // The same kind rule as Groups: 2 means partner groups, anything else means item
            // groups.
            var table = kind == 2 ? "partner_groups" : "item_groups";
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Only an existing group that gets a parent can form a cycle; a new group has no
                // subgroups yet.
                if (g.Id != 0 && g.ParentId.HasValue)
                {
                    // Loads the whole table as id → parent inside the transaction, so the check
                    // sees the same data as the write that follows.
                    var tree = c.Query<(int Id, int? ParentId)>("SELECT id, parent_id FROM " + table, transaction: tx).ToDictionary(x => x.Id, x => x.ParentId);
                    // If the requested parent is among the ids ReportRepository.Descendants
                    // returns for this group, the save is refused before anything is written.
                    if (ReportRepository.Descendants(tree, g.Id).Contains(g.ParentId.Value))
                        throw new InvalidOperationException("Групата не може да е под себе си или под своя подгрупа.");
                }
                // The Group itself serves as the parameter object, and a new id is written back
                // into g.Id.
                if (g.Id == 0)
                    g.Id = c.ExecuteScalar<int>("INSERT INTO " + table + " (name, parent_id, is_active) VALUES (@Name, @ParentId, @IsActive); SELECT last_insert_rowid();", g, tx);
                else
                    c.Execute("UPDATE " + table + " SET name = @Name, parent_id = @ParentId, is_active = @IsActive WHERE id = @Id", g, tx);
                Audit(c, tx, userId, "Групи", "Запис", g.Id + " " + g.Name);
                tx.Commit();
            }
            return g.Id;
        }

        // --- Контрагенти ---

        public List<Partner> Partners(string search)
        {
            // Same pattern as Items. EIK and phone are searched with the upper-cased text but
            // without uc(), so "0888" finds any phone number containing it. There is no barcode
            // search.
            var t = (search ?? "").Trim().ToUpperInvariant();
            // Open() because the query calls uc().
            using (var c = Open())
                return c.Query<Partner>("SELECT id AS Id, code AS Code, name AS Name, eik AS Eik, city AS City, phone AS Phone, email AS Email, " +
                                        "group_id AS GroupId FROM partners WHERE @t = '' OR instr(uc(name), @t) > 0 OR instr(uc(code), @t) > 0 " +
                                        "OR instr(eik, @t) > 0 OR instr(phone, @t) > 0 ORDER BY name", new { t }).ToList();
        }

        /// <summary>
        /// Same insert-or-update pattern as SaveItem: Id 0 inserts and writes the new id back into
        /// p.
        /// </summary>
        public int SavePartner(Partner p, int userId)
        {
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                if (p.Id == 0)
                    p.Id = c.ExecuteScalar<int>("INSERT INTO partners (code, name, eik, city, phone, email, group_id) VALUES (@Code, @Name, @Eik, " +
                                                "@City, @Phone, @Email, @GroupId); SELECT last_insert_rowid();", p, tx);
                else
                    c.Execute("UPDATE partners SET code = @Code, name = @Name, eik = @Eik, city = @City, phone = @Phone, email = @Email, " +
                              "group_id = @GroupId WHERE id = @Id", p, tx);
                Audit(c, tx, userId, "Контрагенти", "Запис", p.Id + " " + p.Name);
                tx.Commit();
            }
            return p.Id;
        }

        // --- ДДС, потребители, каса ---

        public List<VatGroup> VatGroups()
        {
            // Ordered by letter, not by id.
            using (var c = Db.Open())
                return c.Query<VatGroup>("SELECT id AS Id, letter AS Letter, rate_percent AS RatePercent FROM vat_groups ORDER BY letter").ToList();
        }

        /// <summary>
        /// Returns exactly the same list as VatGroups.
        /// </summary>
        public List<VatGroup> VatGroupsAll() => VatGroups();

        public int SaveVatGroup(VatGroup v, int userId)
        {
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                if (v.Id == 0)
                    v.Id = c.ExecuteScalar<int>("INSERT INTO vat_groups (letter, rate_percent) VALUES (@Letter, @RatePercent); SELECT last_insert_rowid();", v, tx);
                else
                    c.Execute("UPDATE vat_groups SET letter = @Letter, rate_percent = @RatePercent WHERE id = @Id", v, tx);
                // The audit text records the letter and the rate as saved.
                Audit(c, tx, userId, "ДДС", "Запис", v.Letter + " " + v.RatePercent);
                tx.Commit();
            }
            return v.Id;
        }

        public List<User> Users()
        {
            // There is no WHERE clause, so inactive users and users hidden on login are included.
            using (var c = Db.Open())
                return c.Query<User>("SELECT id AS Id, user_name AS UserName, display_name AS DisplayName, role AS Role, level AS Level, " +
                                     "operator_no AS OperatorNo, unp_code AS UnpCode, is_active AS IsActive, hide_on_login AS HideOnLogin " +
                                     "FROM users ORDER BY display_name").ToList();
        }

        /// <summary>
        /// The utc columns are compared as text. Converting local bounds to the same round-trip UTC
        /// format keeps text order equal to time order.
        /// </summary>
        private static string Iso(DateTime local) => local.ToUniversalTime().ToString("o");

        /// <summary>Редовете на касовата книга между двата местни момента.</summary>
        public List<CashBookRow> CashBook(DateTime from, DateTime to)
        {
            // Both bounds are inclusive. Sorting by utc and then id keeps rows with the same time
            // stamp in insert order.
            using (var c = Db.Open())
                return c.Query<(long Id, string Utc, int Kind, long Amount, string Note)>(
                        "SELECT id, utc, kind, amount_cents, note FROM cash_book WHERE utc >= @from AND utc <= @to ORDER BY utc, id",
                        new { from = Iso(from), to = Iso(to) })
                    .Select(r => new CashBookRow
                    {
                        Id = r.Id, Kind = r.Kind, AmountCents = r.Amount, Note = r.Note,
                        TimeText = DateTime.Parse(r.Utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                    }).ToList();
        }

        /// <summary>Приключените днес продажби: сума и брой.</summary>
        public void TodayStats(out long salesCents, out int count)
        {
            using (var c = Db.Open())
            {
                // Counts rows with kind 0 and status 2 closed in the half-open local day from
                // today to tomorrow, converted to UTC. COALESCE makes the sum 0 when there are no
                // rows.
                var r = c.QuerySingle<(long Sum, int Count)>(
                    "SELECT COALESCE(SUM(total_cents), 0), COUNT(*) FROM sales WHERE kind = 0 AND status = 2 AND closed_utc >= @from AND closed_utc < @to",
                    new { from = Iso(DateTime.Today), to = Iso(DateTime.Today.AddDays(1)) });
                salesCents = r.Sum;
                count = r.Count;
            }
        }

        // --- Внос на артикули ---

        /// <summary>Редовете от сървъра за каталога: артикул със същия ключ, но с друг код, е предишният код на реда.</summary>
        public void MarkLoaderRows(List<ImportRow> rows)
        {
            using (var c = Db.Open())
            {
                // Maps each stored source key to a code. If several items share a key, the first
                // row returned wins, and there is no ORDER BY to fix which one that is.
                var byKey = c.Query<(string Key, string Code)>("SELECT source_key, code FROM items WHERE source_key IS NOT NULL AND source_key <> ''")
                    .GroupBy(k => k.Key).ToDictionary(g => g.Key, g => g.First().Code);
                // Adds the stored code when the keys match, the code differs case-insensitively
                // and the code is not listed yet. For example, a row with key K and code 200,
                // where the database has K → 150, gets 150 in PrevCodes.
                foreach (var r in rows)
                    if (!string.IsNullOrEmpty(r.SourceKey) && byKey.TryGetValue(r.SourceKey, out var code)
                        && !string.Equals(code, r.Code, StringComparison.OrdinalIgnoreCase) && !r.PrevCodes.Contains(code, StringComparer.OrdinalIgnoreCase))
                        r.PrevCodes.Add(code);
            }
        }

        /// <summary>Редовете, чийто код още го няма, а някой от предишните им кодове е в базата: преименуване от него.</summary>
        public static List<KeyValuePair<ImportRow, string>> PlanRenames(List<ImportRow> rows, IEnumerable<string> codes)
        {
            // Static and free of database access; the caller supplies the current codes.
            var existing = new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
            // An old code that is still some other row's code in the file is never renamed away,
            // because that row will update it under its own code.
            var inFile = new HashSet<string>(rows.Select(r => r.Code ?? ""), StringComparer.OrdinalIgnoreCase);
            // Each old code goes to one row at most. Rows are taken in file order, so with
            // database {150} and rows 200 and 201 both listing 150, only 200 takes over 150 and
            // 201 becomes a new item.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var plan = new List<KeyValuePair<ImportRow, string>>();
            // Only rows with a code that is new to the database take part; print-name-only rows
            // never rename.
            foreach (var r in rows.Where(r => !r.PrintNameOnly && !string.IsNullOrEmpty(r.Code) && !existing.Contains(r.Code)))
            {
                var old = r.PrevCodes.FirstOrDefault(p => existing.Contains(p) && !inFile.Contains(p) && !taken.Contains(p));
                if (old == null) continue;
                taken.Add(old);
                plan.Add(new KeyValuePair<ImportRow, string>(r, old));
            }
            return plan;
        }

        /// <summary>Записва редовете: нов код — нов артикул, познат или преименуван — промяна. Връща (нови, променени).</summary>
        public KeyValuePair<int, int> ImportItems(List<ImportRow> rows, int userId)
        {
            // The plan uses codes read on a separate connection before the transaction starts. The
            // dictionary is keyed by row reference, because ImportRow has no equality of its own.
            var renames = PlanRenames(rows, AllItemCodes()).ToDictionary(p => p.Key, p => p.Value);
            int added = 0, changed = 0;
            using (var c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Ordered by id, so the fallback VAT group for new items is the one with the
                // lowest id.
                var vat = c.Query<VatGroup>("SELECT id AS Id, letter AS Letter FROM vat_groups ORDER BY id", transaction: tx).ToList();
                foreach (var r in rows)
                {
                    // A renamed row is looked up by its old code, any other row by its own code,
                    // case-insensitively. A null result means the row becomes a new item.
                    int? id = c.QueryFirstOrDefault<int?>("SELECT id FROM items WHERE code = @code COLLATE NOCASE",
                        new { code = renames.TryGetValue(r, out var old) ? old : r.Code }, tx);
                    // Such rows change only print_name. An unknown code is skipped without being
                    // counted.
                    if (r.PrintNameOnly)
                    {
                        if (id == null) continue;
                        c.Execute("UPDATE items SET print_name = @PrintName WHERE id = @id", new { r.PrintName, id }, tx);
                        changed++;
                        continue;
                    }
                    int? groupId = null;
                    // Groups are matched by exact name. A missing group is created inside the
                    // transaction, so later rows with the same group name find it.
                    if (!string.IsNullOrWhiteSpace(r.Group))
                        groupId = c.QueryFirstOrDefault<int?>("SELECT id FROM item_groups WHERE name = @Group", r, tx)
                                  ?? c.ExecuteScalar<int>("INSERT INTO item_groups (name) VALUES (@Group); SELECT last_insert_rowid();", r, tx);
                    int? vatId = vat.FirstOrDefault(v => string.Equals(v.Letter, (r.VatLetter ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Id;
                    // A VAT letter that matches nothing gives a new item the first VAT id, or 0
                    // when there are no VAT groups, and gives an existing item null so it keeps
                    // its current group. A blank unit or an empty source key becomes null.
                    var args = new
                    {
                        id, r.Code, r.Name, r.PrintName, groupId, vatId = vatId ?? (id == null ? vat.Select(v => v.Id).FirstOrDefault() : (int?)null),
                        r.PriceMicro, unit = string.IsNullOrWhiteSpace(r.Unit) ? null : Units.Normalize(r.Unit), key = string.IsNullOrEmpty(r.SourceKey) ? null : r.SourceKey,
                    };
                    if (id == null)
                    {
                        // A row without a group stores group_id 0.
                        id = c.ExecuteScalar<int>("INSERT INTO items (code, name, print_name, group_id, vat_group_id, price_micro, unit, source_key) " +
                                                  "VALUES (@Code, @Name, @PrintName, COALESCE(@groupId, 0), @vatId, @PriceMicro, @unit, @key); " +
                                                  "SELECT last_insert_rowid();", args, tx);
                        added++;
                    }
                    else
                    {
                        // Setting code = @Code is what carries out a planned rename. Name and
                        // price are always overwritten, while a null print name, group, VAT group,
                        // unit or key keeps the stored value.
                        c.Execute("UPDATE items SET code = @Code, name = @Name, print_name = COALESCE(@PrintName, print_name), " +
                                  "group_id = COALESCE(@groupId, group_id), vat_group_id = COALESCE(@vatId, vat_group_id), price_micro = @PriceMicro, " +
                                  "unit = COALESCE(@unit, unit), source_key = COALESCE(@key, source_key) WHERE id = @id", args, tx);
                        changed++;
                    }
                    // A barcode already on any item is skipped silently, whereas AddBarcode throws
                    // in that case.
                    foreach (var b in r.Barcodes.Where(b => b.Length > 0))
                        c.Execute("INSERT INTO item_barcodes (item_id, barcode) SELECT @id, @b WHERE NOT EXISTS (SELECT 1 FROM item_barcodes WHERE barcode = @b)",
                            new { id, b }, tx);
                    if (r.Image != null)
                        c.Execute("INSERT OR REPLACE INTO item_images (item_id, image, user_id, changed_utc) VALUES (@id, @Image, @userId, @utc)",
                            new { id, r.Image, userId, utc = DateTime.UtcNow.ToString("o") }, tx);
                }
                // A single audit row for the whole import, carrying the two counts.
                Audit(c, tx, userId, "Артикули", "Внос", "нови " + added + ", променени " + changed);
                tx.Commit();
            }
            // Key is the number of items added and Value the number changed.
            return new KeyValuePair<int, int>(added, changed);
        }
    }
}
