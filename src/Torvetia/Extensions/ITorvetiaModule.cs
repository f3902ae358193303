/*
 * Defines the contracts for pluggable modules: each module has a key and a name and is initialized
 * with a context. Optional interfaces let it react to resolved sales, and check storno lines and
 * act after a storno sale is created.
 */
namespace Torvetia.Extensions;

public interface ITorvetiaModule
{
    string Key { get; }
    string Name { get; }
    void Initialize(ModuleContext ctx);
}

public interface ISaleResolutionExtension
{
    void OnSaleResolved(long saleId, bool issued, int? operatorUserId);
}

public interface IStornoExtension
{
    string? ValidateLine(long originalSaleId, Core.Models.StornoLine original, Core.Models.StornoRequestLine line);
    void AfterStorno(long originalSaleId, Core.Models.StornoRequestLine line, long stornoSaleId);
}
