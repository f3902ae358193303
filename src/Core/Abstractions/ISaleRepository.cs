using Torvetia.Core.Models;
using Torvetia.Fiscal;

namespace Torvetia.Core.Abstractions
{
    public interface ISaleRepository
    {
        long NextSaleNo();

        // Продажбата с редовете и плащанията; връща id, а плащанията получават своите.
        long Insert(Sale sale);

        // receiptNo и deviceSerial null оставят записаните.
        void UpdateStatus(long saleId, int status, long? receiptNo, string deviceSerial);

        void SetUnp(long saleId, string unp);

        void SaveFiscalReceipt(FiscalReceipt receipt);
    }
}
