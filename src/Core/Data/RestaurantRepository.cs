/*
 * Keeps halls, dining tables and the orders placed on tables. A table's open order is the
 * lowest-id order on it without closed_utc, and OpenOrderOf and the States query both choose it
 * that way. Order lines are saved as the screen shows them and marked when sent. Once sent, a line
 * is cancelled rather than deleted, and only live lines (those without cancelled_utc) count in
 * sums and listings. An order ends through CloseOrder, which links a sale, through DropIfEmpty, or
 * by MergeOrders into another order. MoveOrder only changes the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Data
{
    /// <summary>
    /// A dining hall. IsActive starts true for a new object.
    /// </summary>
    public sealed class Hall
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// A table in a hall. HallId links it to its Hall, and IsActive starts true.
    /// </summary>
    public sealed class DiningTable
    {
        public int Id { get; set; }
        public int HallId { get; set; }
        public string Name { get; set; }
        public int Seats { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>Двойка за показване: id и име.</summary>
    public sealed class HallEntry<TId, TName>
    {
        public TId Id { get; }
        public TName Name { get; }

        public HallEntry(TId id, TName name)
        {
            Id = id;
            Name = name;
        }
    }

    /// <summary>Масата на схемата: свободна или с отворената си поръчка.</summary>
    public sealed class TableState
    {
        public int TableId { get; set; }
        public int HallId { get; set; }
        public string HallName { get; set; }
        public string Name { get; set; }
        public int Seats { get; set; }
        public long? OrderId { get; set; }
        /// <summary>
        /// A table counts as busy exactly when the query found an open order for it.
        /// </summary>
        public bool Busy => OrderId != null;
        /// <summary>
        /// States fills this from the live lines. It stays 0 for a free table, as does Unsent.
        /// </summary>
        public long SumCents { get; set; }
        public string Waiter { get; set; }
        /// <summary>Както е записано (ISO, UTC).</summary>
        public string OpenedUtc { get; set; }
        /// <summary>Редове, още непратени в кухнята.</summary>
        public int Unsent { get; set; }
    }

    /// <summary>Залите, масите и поръчките на масите (ресторантски режим). Отказаните редове остават за отчет.</summary>
    public sealed class RestaurantRepository
    {
        // Живите редове на поръчка: без отказаните.
        private const string LiveLines = "SELECT id AS Id, item_id AS ItemId, qty AS Qty, unit_price_micro AS UnitPriceMicro, note AS Note, " +
                                         "seat_no AS SeatNo, sent_utc AS SentUtc FROM table_order_lines WHERE order_id = @orderId AND cancelled_utc IS NULL ";

        public Db Db { get; }

        public RestaurantRepository(Db db)
        {
            Db = db;
        }

        private static string Now => DateTime.UtcNow.ToString("o");

        public List<Hall> Halls(bool activeOnly)
        {
            // With activeOnly false, the first condition is true for every row, so all halls come
            // back. With activeOnly true, only active halls come back.
            using (IDbConnection c = Db.Open())
                return c.Query<Hall>("SELECT id AS Id, name AS Name, sort_order AS SortOrder, is_active AS IsActive FROM halls " +
                                     "WHERE @activeOnly = 0 OR is_active = 1 ORDER BY sort_order, id", new { activeOnly }).ToList();
        }

        public List<DiningTable> Tables(bool activeOnly)
        {
            using (IDbConnection c = Db.Open())
                return c.Query<DiningTable>("SELECT id AS Id, hall_id AS HallId, name AS Name, seats AS Seats, sort_order AS SortOrder, " +
                                            "is_active AS IsActive FROM dining_tables WHERE @activeOnly = 0 OR is_active = 1 ORDER BY hall_id, sort_order, id",
                    new { activeOnly }).ToList();
        }

        public int SaveHall(Hall h)
        {
            using (IDbConnection c = Db.Open())
            {
                // For a new hall the inserted row id is returned, but h.Id is not updated, so the
                // caller must use the return value.
                if (h.Id == 0)
                    return c.ExecuteScalar<int>("INSERT INTO halls (name, sort_order, is_active) VALUES (@Name, @SortOrder, @IsActive); SELECT last_insert_rowid();", h);
                c.Execute("UPDATE halls SET name = @Name, sort_order = @SortOrder, is_active = @IsActive WHERE id = @Id", h);
                return h.Id;
            }
        }

        public int SaveTable(DiningTable t)
        {
            using (IDbConnection c = Db.Open())
            {
                // As with SaveHall, a new table's id is available only through the return value.
                if (t.Id == 0)
                    return c.ExecuteScalar<int>("INSERT INTO dining_tables (hall_id, name, seats, sort_order, is_active) " +
                                                "VALUES (@HallId, @Name, @Seats, @SortOrder, @IsActive); SELECT last_insert_rowid();", t);
                c.Execute("UPDATE dining_tables SET hall_id = @HallId, name = @Name, seats = @Seats, sort_order = @SortOrder, is_active = @IsActive WHERE id = @Id", t);
                return t.Id;
            }
        }

        public bool HasOpenOrder(int tableId)
        {
            using (IDbConnection c = Db.Open())
                return OpenOrderOf(c, tableId) != null;
        }

        /// <summary>
        /// Takes the open order with the lowest id, or returns null when the table has none.
        /// </summary>
        private static long? OpenOrderOf(IDbConnection c, int tableId)
            => c.ExecuteScalar<long?>("SELECT id FROM table_orders WHERE table_id = @tableId AND closed_utc IS NULL ORDER BY id LIMIT 1", new { tableId });

        /// <summary>Активните маси на активните зали, със сумата, сервитьора и непратените редове на отворената поръчка.</summary>
        public IReadOnlyList<TableState> States()
        {
            using (IDbConnection c = Db.Open())
            {
                // Inactive tables and tables in inactive halls are left out. The MIN(id) subquery
                // picks the same open order as OpenOrderOf, and a free table keeps OrderId null.
                var states = c.Query<TableState>(
                    "SELECT t.id AS TableId, t.hall_id AS HallId, h.name AS HallName, t.name AS Name, t.seats AS Seats, o.id AS OrderId, " +
                    "u.display_name AS Waiter, o.opened_utc AS OpenedUtc FROM dining_tables t JOIN halls h ON h.id = t.hall_id " +
                    "LEFT JOIN table_orders o ON o.id = (SELECT MIN(id) FROM table_orders WHERE table_id = t.id AND closed_utc IS NULL) " +
                    "LEFT JOIN users u ON u.id = o.user_id WHERE t.is_active = 1 AND h.is_active = 1 ORDER BY h.sort_order, h.id, t.sort_order, t.id").ToList();
                // Each busy table costs one extra query. The sum adds Micro.LineCents for each
                // live line, and Unsent counts the live lines not yet sent.
                foreach (var s in states.Where(x => x.OrderId != null))
                {
                    var lines = c.Query<TableOrderLine>(LiveLines, new { orderId = s.OrderId }).ToList();
                    s.SumCents = lines.Sum(l => Micro.LineCents(l.Qty, l.UnitPriceMicro));
                    s.Unsent = lines.Count(l => l.SentUtc == null);
                }
                return states;
            }
        }

        /// <summary>Отворената поръчка на масата или нова.</summary>
        public long OpenOrder(int tableId, int userId)
        {
            // An existing open order is reused. Only when there is none is a new one inserted for
            // this user.
            using (IDbConnection c = Db.Open())
                return OpenOrderOf(c, tableId) ?? c.ExecuteScalar<long>("INSERT INTO table_orders (table_id, user_id, opened_utc) " +
                                                                         "VALUES (@tableId, @userId, @utc); SELECT last_insert_rowid();", new { tableId, userId, utc = Now });
        }

        public List<TableOrderLine> Lines(long orderId)
        {
            // LiveLines ends with a space so the ordering can be appended. Lines come back in
            // their saved screen position, then by id.
            using (IDbConnection c = Db.Open())
                return c.Query<TableOrderLine>(LiveLines + "ORDER BY position, id", new { orderId }).ToList();
        }

        /// <summary>Редовете на поръчката, както са на екрана: новите получават id, махнатите непратени се трият, редът се пази.</summary>
        public void SaveLines(long orderId, List<TableOrderLine> lines, int userId)
        {
            using (IDbConnection c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Lines with an Id already exist in the table. Rows of this order that are missing
                // from the list are deleted only if never sent and not cancelled, so sent lines
                // survive even when taken off the screen. With no kept ids, Dapper's empty list
                // expansion makes NOT IN match every row, which deletes all unsent live lines.
                var keep = lines.Where(l => l.Id != 0).Select(l => l.Id).ToList();
                c.Execute("DELETE FROM table_order_lines WHERE order_id = @orderId AND cancelled_utc IS NULL AND sent_utc IS NULL AND id NOT IN @keep",
                    new { orderId, keep }, tx);
                // Each line's position is its index in the list, so saving rewrites the order. New
                // lines get their row id written back to Id.
                for (int i = 0; i < lines.Count; i++)
                {
                    var l = lines[i];
                    var args = new { orderId, position = i, l.Id, l.ItemId, l.Qty, l.UnitPriceMicro, l.Note, l.SeatNo };
                    if (l.Id == 0)
                        l.Id = c.ExecuteScalar<long>("INSERT INTO table_order_lines (order_id, position, item_id, qty, unit_price_micro, note, seat_no) " +
                                                     "VALUES (@orderId, @position, @ItemId, @Qty, @UnitPriceMicro, @Note, @SeatNo); SELECT last_insert_rowid();", args, tx);
                    else
                        c.Execute("UPDATE table_order_lines SET position = @position, qty = @Qty, unit_price_micro = @UnitPriceMicro, " +
                                  "note = @Note, seat_no = @SeatNo WHERE id = @Id", args, tx);
                }
                tx.Commit();
            }
        }

        public void MarkSent(IEnumerable<long> lineIds)
        {
            // Only lines without sent_utc are stamped, so sending again keeps the first send time.
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE table_order_lines SET sent_utc = @utc WHERE id IN @ids AND sent_utc IS NULL", new { ids = lineIds.ToList(), utc = Now });
        }

        /// <summary>Отказ на пратен ред: остава записан с кой и защо.</summary>
        public void CancelLine(long lineId, int userId, string reason)
        {
            // The line stays in the table. Setting cancelled_utc drops it from LiveLines, the sums
            // and Unsent.
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE table_order_lines SET cancelled_utc = @utc, cancelled_by = @userId, cancel_reason = @reason WHERE id = @lineId",
                    new { lineId, userId, reason, utc = Now });
        }

        /// <summary>Поръчка без живи редове се маха; ако има отказани, се затваря без продажба.</summary>
        public void DropIfEmpty(long orderId)
        {
            // The first statement deletes the order only if it has no lines at all. An order with
            // only cancelled lines survives that step, and the second statement closes it without
            // a sale id. If one live line remains, neither statement changes anything.
            using (IDbConnection c = Db.Open())
                c.Execute("DELETE FROM table_orders WHERE id = @orderId AND NOT EXISTS (SELECT 1 FROM table_order_lines WHERE order_id = @orderId); " +
                          "UPDATE table_orders SET closed_utc = @utc WHERE id = @orderId AND closed_utc IS NULL AND NOT EXISTS " +
                          "(SELECT 1 FROM table_order_lines WHERE order_id = @orderId AND cancelled_utc IS NULL)", new { orderId, utc = Now });
        }

        public void CloseOrder(long orderId, long saleId)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE table_orders SET closed_utc = @utc, sale_id = @saleId WHERE id = @orderId", new { orderId, saleId, utc = Now });
        }

        /// <summary>Премества поръчката на свободна маса; null — преместена, иначе защо не.</summary>
        public string MoveOrder(long orderId, int tableId)
        {
            using (IDbConnection c = Db.Open())
            {
                // The target table is checked first, so an order cannot land on a table that
                // already has one. In that case the message text is the result.
                if (OpenOrderOf(c, tableId) != null) return "Масата вече е заета.";
                c.Execute("UPDATE table_orders SET table_id = @tableId WHERE id = @orderId AND closed_utc IS NULL", new { orderId, tableId });
                return null;
            }
        }

        /// <summary>Редовете на поръчката отиват след тези на целевата; тя самата се затваря.</summary>
        public void MergeOrders(long orderId, long intoOrderId)
        {
            if (orderId == intoOrderId) return;
            using (IDbConnection c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Source lines are shifted past the target's last position. With target positions
                // 0 to 2, after is 3 and source position 0 becomes 3. An empty target gives after
                // 0.
                int after = c.ExecuteScalar<int>("SELECT COALESCE(MAX(position), -1) + 1 FROM table_order_lines WHERE order_id = @intoOrderId", new { intoOrderId }, tx);
                // All source lines move, cancelled and sent ones included, and then the source
                // order is closed without a sale. Merging an order into itself returns early,
                // since this step would otherwise close that order.
                c.Execute("UPDATE table_order_lines SET order_id = @intoOrderId, position = position + @after WHERE order_id = @orderId; " +
                          "UPDATE table_orders SET closed_utc = @utc WHERE id = @orderId", new { orderId, intoOrderId, after, utc = Now }, tx);
                tx.Commit();
            }
        }
    }
}
