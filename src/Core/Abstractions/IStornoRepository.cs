using System;
using System.Collections.Generic;
using Torvetia.Core.Models;

namespace Torvetia.Core.Abstractions
{
    public interface IStornoRepository
    {
        // Приключените продажби от since насам; userId null — на всички оператори; filter — № на бележка, УНП, код или име на артикул.
        IReadOnlyList<StornoReceipt> Receipts(DateTime since, int? userId, string filter, int limit);

        // Продажбата с тази бележка от тази фискална памет; day — само датата на устройството.
        StornoReceipt FindByFiscal(string fiscalMemoryNo, long receiptNo, DateTime? day);

        // Редовете на продажбата с върнатото по тях от приключени сторна.
        IReadOnlyList<StornoLine> Lines(long saleId);

        long Insert(Sale storno);

        // Сторното не е издадено: устройството го отказа или бележката е анулирана.
        void MarkFailed(long stornoId, string message);

        // Стоката по приключеното сторно се отчита според StornoStock.
        void CommitStock(long stornoId);

        // Приключени сторна по външна бележка (без продажба при нас).
        int ExternalStornoCount(string fiscalMemoryNo, long receiptNo);
    }
}
