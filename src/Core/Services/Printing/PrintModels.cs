using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Torvetia.Core.Services.Printing
{
    /// <summary>Как е свързан принтерът; числото е и индексът в диалога за принтер.</summary>
    public enum PrinterKind
    {
        /// <summary>ESC/POS на COM порт.</summary>
        Escpos = 0,
        /// <summary>ESC/POS по мрежата (TCP, обикновено порт 9100).</summary>
        EscposTcp = 1,
        /// <summary>Принтер в Windows, който приема ESC/POS байтовете както са (RAW).</summary>
        WindowsRaw = 2,
        /// <summary>Принтер в Windows с драйвер: текстът се рисува (A4, етикети).</summary>
        WindowsGdi = 3,
    }

    /// <summary>Кога се печата задание.</summary>
    public enum PrintEvent
    {
        SaleClosed = 0,
        KitchenSend = 1,
    }

    /// <summary>Какъв документ строи заданието.</summary>
    public enum PrintDocumentKind
    {
        /// <summary>Сметка с цените (нефискална).</summary>
        Receipt = 0,
        /// <summary>Поръчка за кухнята/бара: количество и име, без цени.</summary>
        KitchenDish = 1,
        /// <summary>Етикет за всеки ред: име, цена, баркод.</summary>
        Label = 2,
    }

    public enum PrintJobStatus
    {
        Queued = 0,
        Printed = 1,
        PrintedOnBackup = 2,
        Failed = 3,
    }

    /// <summary>Принтер (кухня, бар, етикети, сметки).</summary>
    public sealed class PrinterDef
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary><see cref="PrinterKind"/> като число.</summary>
        public int Kind { get; set; }
        public string Port { get; set; }
        public int Baud { get; set; } = 115200;
        public string Host { get; set; }
        public int TcpPort { get; set; } = 9100;
        public string WinName { get; set; }
        public int Columns { get; set; } = 42;
        /// <summary>n за ESC t n; null — командата не се праща.</summary>
        public int? CodePageCmd { get; set; }
        public string Charset { get; set; }
        public bool Cut { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public string Note { get; set; }
        public int? BackupPrinterId { get; set; }

        /// <summary>Къде е принтерът, за таблицата.</summary>
        public string Where
        {
            get
            {
                switch (Kind)
                {
                    case (int)PrinterKind.Escpos: return Port + " · " + Baud;
                    case (int)PrinterKind.EscposTcp: return Host + ":" + TcpPort;
                    default: return WinName;
                }
            }
        }
    }

    /// <summary>Условие на задание: ред от група (с подгрупите ѝ) или точно един артикул.</summary>
    public sealed class PrintTaskRow
    {
        /// <summary>true — артикул с Id, false — група с Id и подгрупите ѝ.</summary>
        public bool IsItem { get; set; }
        public int Id { get; set; }
        /// <summary>Изключва редовете, които отговарят на условието.</summary>
        public bool Exclude { get; set; }
    }

    /// <summary>Задание за печат: документ × принтер × събитие, с условие кои редове влизат.</summary>
    public sealed class PrintTaskDef
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary><see cref="PrintEvent"/> като число.</summary>
        public int Event { get; set; }
        /// <summary><see cref="PrintDocumentKind"/> като число.</summary>
        public int Document { get; set; }
        public int PrinterId { get; set; }
        public List<PrintTaskRow> Rows { get; set; } = new List<PrintTaskRow>();
        public int Copies { get; set; } = 1;
        public bool IsActive { get; set; } = true;

        public static string DocName(int document)
        {
            switch (document)
            {
                case (int)PrintDocumentKind.Receipt: return "Сметка";
                case (int)PrintDocumentKind.KitchenDish: return "Поръчка за кухнята";
                case (int)PrintDocumentKind.Label: return "Етикет";
                default: return "Документ " + document;
            }
        }
    }

    /// <summary>Изпратено задание: готовите редове (JSON) и какво стана с тях.</summary>
    public sealed class PrintJob
    {
        public long Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public int? TaskId { get; set; }
        public int? PrinterId { get; set; }
        public long? SaleId { get; set; }
        public string Title { get; set; }
        public string Payload { get; set; }
        public PrintJobStatus Status { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Продажба или поръчка, от която се строят документите.</summary>
    public sealed class PrintSale
    {
        public long SaleId { get; set; }
        public long SaleNo { get; set; }
        public long? ReceiptNo { get; set; }
        public DateTime Time { get; set; }
        public string Operator { get; set; }
        public string Partner { get; set; }
        /// <summary>Маса/място; null извън ресторанта.</summary>
        public string Place { get; set; }
        public string Note { get; set; }
        public List<PrintSaleLine> Lines { get; set; } = new List<PrintSaleLine>();
    }

    public sealed class PrintSaleLine
    {
        public int? ItemId { get; set; }
        public int? GroupId { get; set; }
        public string Name { get; set; }
        public decimal Qty { get; set; }
        public long UnitPriceMicro { get; set; }
        public long TotalCents { get; set; }
        public string Note { get; set; }
        public string Barcode { get; set; }
    }

    /// <summary>Ред на печатния документ.</summary>
    public sealed class PrintLine
    {
        public string Text { get; set; }
        public bool Bold { get; set; }
        public bool Center { get; set; }
        public bool Big { get; set; }
        /// <summary>Text се печата и като линеен баркод.</summary>
        public bool Barcode { get; set; }
        /// <summary>Text се печата като QR код.</summary>
        public bool Qr { get; set; }
        public bool CutAfter { get; set; }

        public static PrintLine T(string text) => new PrintLine { Text = text };

        public static string ToJson(List<PrintLine> lines)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<PrintLine>)).WriteObject(ms, lines);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static List<PrintLine> FromJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return new List<PrintLine>();
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (List<PrintLine>)new DataContractJsonSerializer(typeof(List<PrintLine>)).ReadObject(ms);
        }
    }
}
