using System.Collections.Generic;
using Torvetia.Core.Models;

namespace Torvetia.Core.Abstractions
{
    public interface IPriceRuleRepository
    {
        // Активните редове с условията им, по приоритет.
        IReadOnlyList<PriceRule> GetActive();
    }
}
