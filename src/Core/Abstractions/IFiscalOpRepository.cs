/*
 * Stores fiscal operations: Insert returns the new id, and Update rewrites an existing one.
 */
using Torvetia.Core.Models;

namespace Torvetia.Core.Abstractions
{
    public interface IFiscalOpRepository
    {
        long Insert(FiscalOp op);

        void Update(FiscalOp op);
    }
}
