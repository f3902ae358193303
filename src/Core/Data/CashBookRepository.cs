/*
 * Appends one row per cash movement and reports the balance as the sum of all rows, so the sign of
 * each stored amount decides whether it raises or lowers the balance.
 */
using System.Data;
using Dapper;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Касовата книга: всяко движение на пари е ред; наличността е сборът им.</summary>
    public sealed class CashBookRepository : ICashBookRepository
    {
        public Db Db { get; }

        public CashBookRepository(Db db)
        {
            Db = db;
        }

        public long Add(CashBookEntry e)
        {
            // Utc is stored as a round-trip "o" string, and last_insert_rowid runs on the same
            // connection so it returns the new row's id.
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>(
                    "INSERT INTO cash_book (utc, device_id, operator_user_id, kind, amount_cents, sale_id, fiscal_op_id, note) " +
                    "VALUES (@utc, @DeviceId, @OperatorUserId, @Kind, @AmountCents, @SaleId, @FiscalOpId, @Note); SELECT last_insert_rowid();",
                    new { utc = e.Utc.ToString("o"), e.DeviceId, e.OperatorUserId, e.Kind, e.AmountCents, e.SaleId, e.FiscalOpId, e.Note });
        }

        public long BalanceCents()
        {
            // COALESCE makes an empty cash book return 0 rather than null.
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>("SELECT COALESCE(SUM(amount_cents), 0) FROM cash_book");
        }
    }
}
