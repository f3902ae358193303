using Torvetia.Core.Models;

namespace Torvetia.Core.Abstractions
{
    public interface ICashBookRepository
    {
        long Add(CashBookEntry entry);

        // Сумата на всички редове: колко пари трябва да има в касата.
        long BalanceCents();
    }
}
