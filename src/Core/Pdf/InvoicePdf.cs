/*
 * Builds an issued invoice as a PdfTable and passes it to PdfTableReport.Render for an A4 PDF.
 * Table puts the date, issuer, recipient and payment into sub-lines, along with the basis and the
 * annulment reason when present. It then adds one numbered row for each line of every sale on the
 * invoice, followed by net and VAT rows, with the amount due as the table's totals.
 */
using System;
using System.Linq;
using Torvetia.Core.Models;
using Torvetia.Core.Services;

namespace Torvetia.Core.Pdf
{
    /// <summary>Издадената фактура като PDF (A4): доставчик и получател, редовете на продажбите ѝ, данъчна основа, ДДС и сума.</summary>
    public static class InvoicePdf
    {
        /// <summary>printLayout — за печат на хартия (с места за подписи); иначе за изпращане по имейл.</summary>
        public static byte[] Render(IssuedInvoice inv, bool printLayout, DateTime now) => PdfTableReport.Render(Table(inv, printLayout, now));

        internal static PdfTable Table(IssuedInvoice inv, bool printLayout, DateTime now)
        {
            // Without an issuer, the issuer fields print empty instead of failing.
            var firm = inv.Issuer ?? new InvoiceIssuer();
            var t = new PdfTable
            {
                Title = "ФАКТУРА № " + inv.DocNo + (inv.Annulled ? " — АНУЛИРАНА" : ""),
                Headers = new[] { "№", "Артикул", "Кол.", "Ед. цена, " + Fmt.CurrencySymbol, "ДДС", "Сума, " + Fmt.CurrencySymbol },
                Numeric = new[] { true, false, true, true, false, true },
                Footer = (printLayout ? "Получател: ..............................     Съставил: ..............................     " : "")
                         + "Съставена " + now.ToString("dd.MM.yyyy HH:mm"),
            };
            t.SubLines.Add("Дата: " + inv.DocDate.ToString("dd.MM.yyyy") + (string.IsNullOrEmpty(firm.Place) ? "" : "    Място на сделката: " + firm.Place));
            t.SubLines.Add("Доставчик: " + Join(firm.Name, "ЕИК " + firm.Eik, firm.VatRegistered ? "ДДС № " + firm.VatNo : null, firm.City, firm.Address, string.IsNullOrEmpty(firm.Mol) ? null : "МОЛ " + firm.Mol));
            t.SubLines.Add("Получател: " + Join(inv.RecipientName, "ЕИК " + inv.RecipientEik));
            // The bank and IBAN are added only when PayMethod is 2.
            t.SubLines.Add("Плащане: " + inv.PayMethodText + (inv.PayMethod == 2 ? "  " + Join(firm.Bank, string.IsNullOrEmpty(firm.Iban) ? null : "IBAN " + firm.Iban) : ""));
            if (!string.IsNullOrWhiteSpace(inv.Description)) t.SubLines.Add("Основание: " + inv.Description.Trim());
            if (inv.Annulled) t.SubLines.Add("Анулирана: " + inv.AnnulReason);
            int n = 0;
            // Numbering runs across all the sales: two lines from the first sale and one from the
            // second give rows 1, 2 and 3.
            foreach (var l in inv.Sales.SelectMany(s => s.Lines))
                t.Rows.Add(new[] { (++n).ToString(), l.ItemName, Fmt.Qty(l.Qty), Fmt.PricePlain(l.UnitPriceMicro), l.VatLetter + " " + l.VatRatePercent.ToString("0.##") + " %", Fmt.MoneyPlain(l.TotalCents) });
            // Net and VAT are ordinary rows under the lines; only the amount due goes into Totals.
            t.Rows.Add(new[] { "", "Данъчна основа", "", "", "", Fmt.MoneyPlain(inv.NetCents) });
            t.Rows.Add(new[] { "", "ДДС", "", "", "", Fmt.MoneyPlain(inv.VatCents) });
            t.Totals = new[] { "", "Сума за плащане", "", "", "", Fmt.MoneyPlain(inv.TotalCents) };
            return t;
        }

        /// <summary>
        /// Skips null or blank parts, so, for example, the VAT number is left out for an issuer not
        /// registered for VAT.
        /// </summary>
        private static string Join(params string[] parts) => string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }
}
