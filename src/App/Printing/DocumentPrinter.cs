/*
 * Builds the placeholder values for a stock document and sends them, with one dictionary per line,
 * to the HTML template renderer and printer. Both public methods start from the shared Header map
 * and add their own totals. They then render the receipt or the inventory template with the same
 * rows marker. Any failure while building, loading, rendering or printing is caught and shown as a
 * warning over the owner window, so callers never receive an exception from printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Services;

namespace App.Printing;

/// <summary>
/// Печать складских документов по HTML-шаблону.
/// </summary>
internal static class DocumentPrinter
{
    /// <summary>
    /// Fields common to both templates. A null document user, note or partner falls back to the
    /// current user's display name, an empty string or the no-partner text. The firm name comes
    /// from settings, with the owner name as the default. The print time is taken when this method
    /// is called, not from the document.
    /// </summary>
    private static Dictionary<string, string> Header(
        StockDoc doc, ISettingsRepository settings, User user)
        => new()
        {
            [Tpl.DocNo] = doc.DocNo,
            [Tpl.Local] = doc.Local.ToString(Tpl.DateFormat),
            [Tpl.Firm] = settings.Get(Sk.Section, Sk.Firm, Strings.OwnerName),
            [Tpl.User] = doc.UserName ?? user.DisplayName,
            [Tpl.Note] = doc.Note ?? Strings.Empty,
            [Tpl.Partner] = doc.PartnerName ?? Strings.PartnerNone,
            [Tpl.ExtDoc] = doc.ExtDocText,
            [Tpl.Cur] = Fmt.CurrencySymbol,
            [Tpl.Now] = DateTime.Now.ToString(Tpl.DateFormat)
        };

    /// <summary>Печать складского документа.</summary>
    public static void PrintStockDoc(StockDoc doc, ISettingsRepository settings, User user, Window owner)
    {
        try
        {
            var data = Header(doc, settings, user);
            data[Tpl.Total] = Fmt.MoneyPlain(doc.TotalCents);
            data[Tpl.PaidAmt] = Fmt.MoneyPlain(doc.PaidCents);
            data[Tpl.DueAmt] = Fmt.MoneyPlain(doc.DueCents);
            var rows = new List<IDictionary<string, string>>();
            int n = 0;
            // Row numbers start at 1 because n is pre-incremented, and they follow the order of
            // doc.Lines.
            foreach (var l in doc.Lines)
                rows.Add(new Dictionary<string, string>
                {
                    [Tpl.RowN] = (++n).ToString(),
                    [Tpl.Code] = l.Code,
                    [Tpl.Name] = l.Name,
                    [Tpl.Qty] = Fmt.Qty(l.Qty),
                    [Tpl.Unit] = l.Unit ?? Strings.Empty,
                    [Tpl.Price] = Fmt.MoneyPlain(l.UnitCostCents),
                    [Tpl.Sum] = Fmt.MoneyPlain(l.TotalCents),
                    [Tpl.LineNote] = l.Note ?? Strings.Empty
                });
            HtmlPrinter.Print(TemplateResolver.Render(
                TemplateResolver.Load(TemplateKind.Document, DocTemplates.Receipt),
                data, Tpl.DocRowsMarker, rows), true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Strings.PrintFail + ex.Message, Strings.AppTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Печать инвентаризации. Корректирующие строки не выводятся отдельно, а попадают в причину своей позиции.</summary>
    public static void PrintSignedStockDoc(StockDoc doc, ISettingsRepository settings, User user, Window owner)
    {
        try
        {
            var data = Header(doc, settings, user);
            data[Tpl.SignedAmt] = Fmt.MoneySigned(doc.SignedCents);
            // Correction lines are left out of the printed rows and of both counts. They reappear
            // only inside the note of the line with the same ItemId.
            var lines = doc.Lines.Where(l => !l.IsCorrection).ToList();
            data[Tpl.LinesCount] = lines.Count.ToString();
            // A line counts as having a difference when its Sign is non-zero.
            data[Tpl.WithDiff] = lines.Count(l => l.Sign != 0).ToString();
            var rows = new List<IDictionary<string, string>>();
            int n = 0;
            foreach (var l in lines)
            {
                // Each matching correction becomes the prefix, a plus sign only for positive
                // quantities, the quantity, a colon and its note. Several corrections are joined
                // with the row separator, and none gives an empty string.
                var corr = string.Join(Strings.RowSep,
                    doc.Lines.Where(x => x.IsCorrection && x.ItemId == l.ItemId)
                        .Select(x => Strings.CorrRefPre
                            + (x.SignedQty > 0m ? Strings.PlusSign : Strings.Empty) + Fmt.Qty(x.SignedQty)
                            + Strings.Colon + x.Note));
                // The sum rounds quantity times unit cost away from zero, so 1.5 × 333 = 499.5
                // gives 500 and −499.5 gives −500. Missing before and counted quantities print as
                // 0. The note keeps only non-empty parts, so a line without its own note shows no
                // leading separator.
                rows.Add(new Dictionary<string, string>
                {
                    [Tpl.RowN] = (++n).ToString(),
                    [Tpl.Code] = l.Code,
                    [Tpl.Name] = l.Name,
                    [Tpl.Unit] = l.Unit ?? Strings.Empty,
                    [Tpl.Before] = Fmt.Qty(l.StockBefore ?? 0m),
                    [Tpl.Counted] = Fmt.Qty(l.CountedQty ?? 0m),
                    [Tpl.Diff] = (l.SignedQty > 0 ? Strings.PlusSign : Strings.Empty) + Fmt.Qty(l.SignedQty),
                    [Tpl.Sum] = Fmt.MoneySigned(
                        (long)System.Math.Round(l.SignedQty * l.UnitCostCents, System.MidpointRounding.AwayFromZero)),
                    [Tpl.LineNote] = string.Join(Strings.RowSep,
                        new[] { l.Note ?? Strings.Empty, corr }.Where(v => v.Length > 0))
                });
            }

            HtmlPrinter.Print(TemplateResolver.Render(
                TemplateResolver.Load(TemplateKind.Document, DocTemplates.Inventory),
                data, Tpl.DocRowsMarker, rows), true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Strings.PrintFail + ex.Message, Strings.AppTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
