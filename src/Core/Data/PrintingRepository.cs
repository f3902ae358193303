/*
 * Persists printer definitions, print tasks and the print job log, and answers two lookups: the
 * item group tree and an item's first barcode. Printers and tasks follow the same pattern: an Id
 * of 0 inserts and writes the new row id back, and any other Id updates. A task's row layout is
 * stored as JSON text in rows_json, converted by ToJson and FromJson through the private
 * TaskRecord shape. AddJob adds jobs as queued, and UpdateJob later records their result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Dapper;
using Torvetia.Core.Services.Printing;

namespace Torvetia.Data
{
    /// <summary>Принтерите, заданията за печат и журналът на изпратените задания.</summary>
    public sealed class PrintingRepository
    {
        /// <summary>
        /// The column lists are aliased to property names so Dapper can fill PrinterDef and
        /// PrintJob directly.
        /// </summary>
        private const string PrinterColumns = "id AS Id, name AS Name, kind AS Kind, port AS Port, baud AS Baud, host AS Host, " +
            "tcp_port AS TcpPort, win_name AS WinName, columns AS Columns, code_page_cmd AS CodePageCmd, charset AS Charset, " +
            "cut AS Cut, is_active AS IsActive, note AS Note, backup_printer_id AS BackupPrinterId";
        private const string JobColumns = "id AS Id, created_utc AS CreatedUtc, task_id AS TaskId, printer_id AS PrinterId, " +
            "sale_id AS SaleId, title AS Title, payload AS Payload, status AS Status, error AS Error";

        public Db Db { get; }

        public PrintingRepository(Db db)
        {
            Db = db;
        }

        /// <summary>
        /// Row shape of print_tasks with the rows still as JSON text. Tasks turns each record into
        /// a PrintTaskDef.
        /// </summary>
        private sealed class TaskRecord
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int Event { get; set; }
            public int Document { get; set; }
            public int PrinterId { get; set; }
            public string RowsJson { get; set; }
            public int Copies { get; set; }
            public bool IsActive { get; set; }
        }

        public List<PrinterDef> Printers()
        {
            using (IDbConnection c = Db.Open())
                return c.Query<PrinterDef>("SELECT " + PrinterColumns + " FROM printers ORDER BY name, id").ToList();
        }

        public void SavePrinter(PrinterDef p)
        {
            using (IDbConnection c = Db.Open())
            {
                // An Id of 0 inserts and stores the new row id in p.Id. Any other value updates
                // that row, and an Id with no matching row changes nothing.
                if (p.Id == 0)
                    p.Id = c.ExecuteScalar<int>(
                        "INSERT INTO printers (name, kind, port, baud, host, tcp_port, win_name, columns, code_page_cmd, charset, cut, is_active, note, backup_printer_id) " +
                        "VALUES (@Name, @Kind, @Port, @Baud, @Host, @TcpPort, @WinName, @Columns, @CodePageCmd, @Charset, @Cut, @IsActive, @Note, @BackupPrinterId); " +
                        "SELECT last_insert_rowid()", p);
                else
                    c.Execute("UPDATE printers SET name = @Name, kind = @Kind, port = @Port, baud = @Baud, host = @Host, tcp_port = @TcpPort, " +
                              "win_name = @WinName, columns = @Columns, code_page_cmd = @CodePageCmd, charset = @Charset, cut = @Cut, " +
                              "is_active = @IsActive, note = @Note, backup_printer_id = @BackupPrinterId WHERE id = @Id", p);
            }
        }

        public void DeletePrinter(int id)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("DELETE FROM printers WHERE id = @id", new { id });
        }

        public List<PrintTaskDef> Tasks()
        {
            using (IDbConnection c = Db.Open())
                return c.Query<TaskRecord>("SELECT id AS Id, name AS Name, event AS Event, document AS Document, printer_id AS PrinterId, " +
                                           "rows_json AS RowsJson, copies AS Copies, is_active AS IsActive FROM print_tasks ORDER BY name, id")
                    .Select(t => new PrintTaskDef
                    {
                        Id = t.Id, Name = t.Name, Event = t.Event, Document = t.Document, PrinterId = t.PrinterId,
                        Rows = FromJson(t.RowsJson), Copies = t.Copies, IsActive = t.IsActive,
                    }).ToList();
        }

        public void SaveTask(PrintTaskDef t)
        {
            // A null Rows list is saved as an empty JSON array, so Tasks later reads it back as an
            // empty list rather than null.
            var args = new { t.Id, t.Name, t.Event, t.Document, t.PrinterId, RowsJson = ToJson(t.Rows ?? new List<PrintTaskRow>()), t.Copies, t.IsActive };
            using (IDbConnection c = Db.Open())
            {
                if (t.Id == 0)
                    t.Id = c.ExecuteScalar<int>("INSERT INTO print_tasks (name, event, document, printer_id, rows_json, copies, is_active) " +
                                                "VALUES (@Name, @Event, @Document, @PrinterId, @RowsJson, @Copies, @IsActive); SELECT last_insert_rowid()", args);
                else
                    c.Execute("UPDATE print_tasks SET name = @Name, event = @Event, document = @Document, printer_id = @PrinterId, " +
                              "rows_json = @RowsJson, copies = @Copies, is_active = @IsActive WHERE id = @Id", args);
            }
        }

        public void DeleteTask(int id)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("DELETE FROM print_tasks WHERE id = @id", new { id });
        }

        /// <summary>Записва заданието (още непечатано) и връща номера му.</summary>
        public long AddJob(PrintJob j)
        {
            // The stored status is always Queued, whatever j.Status holds, and a null payload is
            // stored as an empty string. The creation time is UTC in yyyy-MM-dd HH:mm:ss form, not
            // round-trip ISO. The new id is set on j and also returned.
            using (IDbConnection c = Db.Open())
                return j.Id = c.ExecuteScalar<long>(
                    "INSERT INTO print_jobs (created_utc, task_id, printer_id, sale_id, title, payload, status) " +
                    "VALUES (@utc, @TaskId, @PrinterId, @SaleId, @Title, @Payload, @Status); SELECT last_insert_rowid()",
                    new { utc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), j.TaskId, j.PrinterId, j.SaleId, j.Title, Payload = j.Payload ?? "", Status = (int)PrintJobStatus.Queued });
        }

        public PrintJob Job(long id)
        {
            // Returns null when no job has this id.
            using (IDbConnection c = Db.Open())
                return c.QueryFirstOrDefault<PrintJob>("SELECT " + JobColumns + " FROM print_jobs WHERE id = @id", new { id });
        }

        /// <summary>Последните <paramref name="max"/> задания, най-новите отгоре.</summary>
        public List<PrintJob> Jobs(int max)
        {
            // Jobs come newest first by id. max is passed to SQLite LIMIT, where a negative value
            // means no limit.
            using (IDbConnection c = Db.Open())
                return c.Query<PrintJob>("SELECT " + JobColumns + " FROM print_jobs ORDER BY id DESC LIMIT @max", new { max }).ToList();
        }

        /// <summary>Резултатът от печата: състояние, принтерът, който го отпечата (null — никой), и грешката.</summary>
        public void UpdateJob(long id, PrintJobStatus status, int? printerId, string error)
        {
            // printer_id is overwritten with the printer that actually printed, or with null. The
            // job therefore keeps the last reported printer, not the one AddJob stored.
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE print_jobs SET status = @status, printer_id = @printerId, error = @error WHERE id = @id",
                    new { id, status = (int)status, printerId, error });
        }

        /// <summary>Групите на артикулите: номер → номер на родителя (null за горните).</summary>
        public Dictionary<int, int?> Groups()
        {
            // Columns map to the value tuple by position, and ToDictionary throws if an id appears
            // twice. The result has the shape that ReportRepository.Descendants takes.
            using (IDbConnection c = Db.Open())
                return c.Query<(int Id, int? ParentId)>("SELECT id, parent_id FROM item_groups").ToDictionary(g => g.Id, g => g.ParentId);
        }

        /// <summary>Първият записан баркод на артикула, или null.</summary>
        public string FirstBarcode(int itemId)
        {
            // The barcode with the lowest id wins, so the first one recorded is returned.
            using (IDbConnection c = Db.Open())
                return c.QueryFirstOrDefault<string>("SELECT barcode FROM item_barcodes WHERE item_id = @itemId ORDER BY id LIMIT 1", new { itemId });
        }

        private static string ToJson(List<PrintTaskRow> rows)
        {
            using (var ms = new MemoryStream())
            {
                // The serializer writes UTF-8 JSON bytes into the stream, which are then decoded
                // to a string for the text column.
                new DataContractJsonSerializer(typeof(List<PrintTaskRow>)).WriteObject(ms, rows);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static List<PrintTaskRow> FromJson(string json)
        {
            // Null or empty text yields an empty list instead of being passed to the serializer.
            if (string.IsNullOrEmpty(json)) return new List<PrintTaskRow>();
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (List<PrintTaskRow>)new DataContractJsonSerializer(typeof(List<PrintTaskRow>)).ReadObject(ms);
        }
    }
}
