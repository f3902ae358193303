using System.Collections.Generic;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Fiscal;
using Torvetia.ViewModels;

namespace Torvetia.Extensions;

/// <summary>
/// Stable API a sale extension works through.
/// </summary>
public interface ISaleHost
{
    /// <summary>
    /// These are the live sale lines. Extensions see the same list the sale screen shows.
    /// </summary>
    IList<SaleLineVm> Lines { get; }
    User Operator { get; }
    IFiscalDevice Fiscal { get; }
    ISettingsRepository Settings { get; }
    IItemRepository Items { get; }

    /// <summary>
    /// Amounts here are in whole cents (long). AddItem price overrides are in micro units, so
    /// converting between them needs explicit scaling.
    /// </summary>
    long TotalCents { get; }
    /// <summary>
    /// This is the amount still owed. Unlike TotalCents, it is what remains after payments counted
    /// so far.
    /// </summary>
    long DueCents { get; }
    bool PayVisible { get; }

    /// <summary>
    /// This shows a short, non-blocking message to the operator.
    /// </summary>
    void Toast(string text);

    /// <summary>Add an item exactly like interactive scanning does.</summary>
    void AddItem(Item item, decimal qty, long? priceOverrideMicro, bool qtyGiven, SaleLineTag tag);

    /// <summary>
    /// preview is passed through unchanged to the host's pay view.
    /// </summary>
    void OpenPay(bool preview);
    void FocusSale();
    /// <summary>
    /// An extension calls this after its PrepaidCents or PrepaidPayments change, so the host can
    /// recompute what is due.
    /// </summary>
    void PrepaidChanged();
    /// <summary>
    /// An extension calls this after an overlay opens or closes, so the host re-reads
    /// IsOverlayOpen.
    /// </summary>
    void OverlayChanged();
}

/// <summary>
/// Sale extension contract.
/// </summary>
public interface ISaleExtension
{
    /// <summary>
    /// The host is handed in once here. Other members may use ISaleHost only after Attach has been
    /// called.
    /// </summary>
    void Attach(ISaleHost host);

    /// <summary>Called when app settings change so the extension re-reads its own keys.</summary>
    void ReloadSettings();

    /// <summary>Line types the extension owns.</summary>
    bool Handles(int itemType);

    /// <summary>Hosted in the overlay area above the sale grid.</summary>
    System.Windows.FrameworkElement? CreateOverlay();

    /// <summary>Hosted in the prepaid slot of the paying view.</summary>
    System.Windows.FrameworkElement? CreatePaymentPanel();

    /// <summary>
    /// The host reads this to tell whether an extension overlay is currently showing. CloseOverlays
    /// should leave it false.
    /// </summary>
    bool IsOverlayOpen { get; }
    void CloseOverlays();

    /// <summary>
    /// Central barcode intake, before normal item search.
    /// </summary>
    bool TryHandleScan(string input);

    /// <summary>Refuse an item being added, null = allowed.</summary>
    string? CheckAdd(Item item, decimal qty, SaleLineTag tag);

    /// <summary>Refuse a quantity change on an extension line, null = allowed.</summary>
    string? CheckQty(SaleLineVm line, decimal newQty);

    /// <summary>Prepaid amount (0 if none).</summary>
    long PrepaidCents { get; }
    /// <summary>
    /// These are the payments that make up PrepaidCents. Their sum is expected to match that
    /// amount, and the sequence is empty when it is 0.
    /// </summary>
    IEnumerable<SalePayment> PrepaidPayments();

    /// <summary>Pay view was opened.</summary>
    void OnPayOpened();

    /// <summary>A sale row was inserted.</summary>
    void OnSaleInserted(long saleId);

    /// <summary>Called before the fiscal payments are committed.</summary>
    void BeforeFiscalPayments(IFiscalDevice fiscal);

    /// <summary>Fiscal receipt closed.</summary>
    void AfterFiscalClosed(IFiscalDevice fiscal);

    /// <summary>Manual receipt finished.</summary>
    void AfterManualReceipt(long saleId);

    /// <summary>Sale cleared.</summary>
    void OnSaleCleared();

}
