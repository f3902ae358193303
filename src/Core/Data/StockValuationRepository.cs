using System;
using System.Data;
using Dapper;

namespace Torvetia.Data
{
    /// <summary>Дневната оценка на склада: себестойността на всеки активен артикул към деня, по която се оценява наличността със задна дата.</summary>
    public sealed class StockValuationRepository
    {
        public Db Db { get; }

        public StockValuationRepository(Db db)
        {
            Db = db;
        }

        /// <summary>Оценява деня, ако е включено и още не е оценен (force — наново); връща колко артикула е оценил.</summary>
        public int RunDue(bool enabled, bool force, DateTime day)
        {
            if (!enabled && !force) return 0;
            var d = day.ToString("yyyy-MM-dd");
            using (IDbConnection c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                if (!force && c.ExecuteScalar<int>("SELECT COUNT(*) FROM stock_valuations WHERE day = @d", new { d }, tx) > 0) return 0;
                c.Execute("DELETE FROM stock_valuations WHERE day = @d", new { d }, tx);
                int n = c.Execute("INSERT INTO stock_valuations (day, item_id, cost_cents) SELECT @d, id, cost_cents FROM items WHERE is_active = 1", new { d }, tx);
                tx.Commit();
                return n;
            }
        }
    }
}
