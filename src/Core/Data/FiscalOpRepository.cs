/*
 * Keeps the log of fiscal operations in the fiscal_ops table. Insert adds a row and returns its
 * new rowid, and Update later rewrites the outcome fields of that same row by its Id. Each call
 * opens and disposes its own connection from Db.
 */
using System.Data;
using Dapper;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Дневникът на фискалните операции.</summary>
    public sealed class FiscalOpRepository : IFiscalOpRepository
    {
        public Db Db { get; }

        public FiscalOpRepository(Db db)
        {
            Db = db;
        }

        public long Insert(FiscalOp op)
        {
            // Utc is stored as round-trip "o" text. The trailing SELECT last_insert_rowid() runs
            // on the same connection, so ExecuteScalar returns the id of the row just inserted.
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>(
                    "INSERT INTO fiscal_ops (utc, kind, sale_id, status, receipt_no, device_serial, error_info, detail_json) " +
                    "VALUES (@utc, @Kind, @SaleId, @Status, @ReceiptNo, @DeviceSerial, @ErrorInfo, @DetailJson); SELECT last_insert_rowid();",
                    new { utc = op.Utc.ToString("o"), op.Kind, op.SaleId, op.Status, op.ReceiptNo, op.DeviceSerial, op.ErrorInfo, op.DetailJson });
        }

        public void Update(FiscalOp op)
        {
            // Only the outcome columns change; utc, kind and sale_id keep their inserted values.
            // op.Id must be the id returned by Insert: when no row matches, nothing is updated and
            // nothing is reported.
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE fiscal_ops SET status = @Status, receipt_no = @ReceiptNo, device_serial = @DeviceSerial, " +
                          "error_info = @ErrorInfo, detail_json = @DetailJson WHERE id = @Id", op);
        }
    }
}
