/*
 * Validates and carries out the return of a sale by printing a fiscal storno receipt on a device
 * obtained from a factory delegate, then records the result locally. Validate checks the request
 * shape, the quantities still returnable on linked original lines, and the extension modules'
 * vetoes, then applies the rules for partial refunds and cash refunds. Execute runs Validate first
 * and saves the storno sale and a pending fiscal operation before touching the device. The part of
 * the return covered by the original's unpaid amount is paid into the device first, then the
 * receipt is printed. On failure, a receipt known not to have been printed is handled apart from
 * one whose device outcome is unknown; on success the operation, sale status, fiscal receipt
 * record, credit repayment, cash book, stock and extension hooks are updated in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;
using Torvetia.Core.Services;
using Torvetia.Fiscal;

namespace Torvetia.Services
{
    /// <summary>
    ///   Storno - the service returning a sale (full or partial) with a fiscal storno receipt.
    /// </summary>
    public class StornoService
    {
        /// <summary>
        /// Invoked once per Execute call, so the device is resolved when the return runs, not when
        /// the service is built.
        /// </summary>
        private readonly Func<IFiscalDevice> fiscalDevice;
        private readonly IStornoRepository stornoRepo;
        private readonly ISaleRepository saleRepo;
        private readonly IFiscalOpRepository fiscalOpRepo;
        private readonly ICashBookRepository cashBookRepo;
        private readonly ISettingsRepository settingsRepo;

        /// <summary>
        /// Only stores the dependencies; none is checked for null here.
        /// </summary>
        public StornoService(Func<IFiscalDevice> fiscal, IStornoRepository stornos, ISaleRepository sales,
            IFiscalOpRepository fiscalOps, ICashBookRepository cashBook, ISettingsRepository settings)
        {
            fiscalDevice = fiscal;
            stornoRepo = stornos;
            saleRepo = sales;
            fiscalOpRepo = fiscalOps;
            cashBookRepo = cashBook;
            settingsRepo = settings;
        }

        /// <summary>
        /// Given the original sale id, returns its unpaid cents; while null, the credit part of
        /// every return is 0.
        /// </summary>
        public Func<long, long> CreditOutstanding { get; set; }
        /// <summary>
        /// Called after the receipt closes with the original sale id, the credit cents, the
        /// operator id and a note; Execute refuses a return with a positive credit part while this
        /// is null.
        /// </summary>
        public Action<long, long, int, string> CreditFormalRepay { get; set; }
        /// <summary>
        /// Optional; its name only goes into the cash-in slip and the repayment note, and
        /// exceptions from it are swallowed.
        /// </summary>
        public Func<long, string> PartnerNameOfSale { get; set; }

        /// <summary>The part of the return that is covered by the unpaid part of the original sale.</summary>
        public long CreditBackFor(StornoRequest req) => CreditPart(req, req.Lines.Sum(l => l.TotalCents));

        private long CreditPart(StornoRequest req, long retLineSum)
        {
            if (req.Original == null || CreditOutstanding == null || retLineSum <= 0) return 0;
            try
            {
                // cannot return from the 'in' more than the outstanding unpaid part of the original
                return Math.Max(0, Math.Min(retLineSum, CreditOutstanding(req.Original.SaleId)));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns null when the request may be executed, otherwise the message of the first failed
        /// check; checks run in order, so later ones can rely on earlier ones (for example
        /// OrigReceiptNo.Value and OrigDeviceTime.Value below).
        /// </summary>
        public string Validate(StornoRequest req)
        {
            if (req.Lines.Count == 0) return "No items to return.";
            if (req.Lines.Any(l => l.Qty <= 0)) return "Invalid quantity.";
            if (req.Lines.Sum(l => l.TotalCents) <= 0) return "The amount for return is 0.";
            if (req.OrigReceiptNo == null || req.OrigReceiptNo <= 0)
                return "Specify the number of the original receipt.";
            if (req.OrigDeviceTime == null) return "  .";
            if (string.IsNullOrWhiteSpace(req.OrigFiscalMemoryNo))
                return "ФМ number of the original check is missing.";

            // With a linked original, every returned line must point at an original line by
            // OrigLineId and stay within its RemainingQty.
            if (req.Original != null)
            {
                // ToDictionary throws if the repository yields two lines with the same LineId.
                var origLines = stornoRepo.Lines(req.Original.SaleId)
                    .ToDictionary(l => l.LineId);
                foreach (var l in req.Lines)
                {
                    if (l.OrigLineId == null || !origLines.TryGetValue(l.OrigLineId.Value, out var o))
                        return "Returned line «" + l.ItemName + "» is not in original the receipt.";
                    if (l.Qty > o.RemainingQty)
                        return "«" + l.ItemName + "»: available for return " + Fmt.Qty(o.RemainingQty) + ".";
                    // Each storno extension module may veto the line; the first non-null message
                    // is returned.
                    foreach (var ext in Extensions.Modules.Storno)
                    {
                        var evErr = ext.ValidateLine(req.Original.SaleId, o, l);
                        if (evErr != null) return evErr;
                    }
                    // Item type 0 skips the module check; any other type needs a module that sells
                    // it.
                    if (o.ItemType != 0 && !Extensions.Modules.SellsItemType(o.ItemType))
                        return "«" + l.ItemName + "»: - - of this type while the service is not active.";
                }
            }
            else if (stornoRepo.FindByFiscal(req.OrigFiscalMemoryNo, req.OrigReceiptNo.Value,
                         req.OrigDeviceTime) != null)
            {
                // Reached only without a linked original, when a storno is already found for the
                // same fiscal memory number, receipt number and device time.
                return "The receipt → " + req.OrigReceiptNo +
                       " has already been returned once - partial return by same line tracking (Source Existing).";
            }

            // Kept separate because the Refund branch reduces it by the credit part.
            long retLineSum = req.Lines.Sum(l => l.TotalCents);
            if (req.Type == StornoType.PartialRefund)
            {
                // every line of the original that still has a quantity must be returned in full
                if (req.Original != null)
                {
                    // Request lines without OrigLineId are ignored here; two lines on the same
                    // original line make ToDictionary throw.
                    var ret = req.Lines.Where(l => l.OrigLineId != null)
                        .ToDictionary(l => l.OrigLineId.Value, l => l.Qty);
                    foreach (var o in stornoRepo.Lines(req.Original.SaleId))
                    {
                        // Fully returned original lines need nothing more.
                        if (o.RemainingQty <= 0) continue;
                        // An original line missing from the request leaves left at 0, so any
                        // remaining quantity fails the next check.
                        ret.TryGetValue(o.LineId, out var left);
                        if (left < o.RemainingQty) return "For substitute refund, return all the remaining amount of the purchased goods.";
                    }
                }
                // allowed within the current month, or for the previous month up to the 7th
                var origDay = req.OrigDeviceTime.Value.Date;
                // Example: today 5 March, so mStart is 1 March; an original on 20 Feb passes
                // because the day is at most 7, on 10 March it fails, an original on 31 Jan always
                // fails, and any March original passes.
                var mStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                if (origDay < mStart && (origDay < mStart.AddMonths(-1) || DateTime.Today.Day > 7))
                    return "Exchange/evaluty — up to 7 in the calendar month. Use a manual correction.";
            }
            else if (req.Type == StornoType.Refund)
            {
                // the money must exist in the cash-box
                long pool = 0;
                // A failing balance query leaves pool at 0, so any positive cash-out is then
                // refused.
                try { pool = cashBookRepo.BalanceCents(); } catch { }
                // The credit part never leaves the cash-box. Example: return 10000 with credit
                // 4000 needs only 6000 in the pool.
                retLineSum -= CreditPart(req, retLineSum);
                if (retLineSum > pool)
                    return "Not enough money in the cash-box pool: " + Fmt.Money(pool) + ", return = " + Fmt.Money(retLineSum) + ".";
            }
            return null;
        }

        /// <summary>
        /// Ok is set only when the storno receipt closed on the device; Message carries either the
        /// error or the summary, and RefundCents is the cash actually paid out.
        /// </summary>
        public class Result
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
            public long? ReceiptNo { get; set; }
            public long RefundCents { get; set; }
        }

        /// Execute a return.
        public Result Execute(StornoRequest req, User operatorUser)
        {
            var err = Validate(req);
            if (err != null) return new Result { Message = err };

            // A missing device and the UnavailableFiscalDevice placeholder are both treated as not
            // configured.
            var fiscalDev = fiscalDevice();
            if (fiscalDev == null || fiscalDev is UnavailableFiscalDevice)
                return new Result { Message = "The fiscal device is not configured." };

            long retSum = req.Lines.Sum(l => l.TotalCents);
            // the unpaid part of the original is taken in first; only the rest leaves the cash-box
            long creditBack = CreditPart(req, retSum);
            // Example: retSum 10000 with creditBack 4000 gives refundCents 6000.
            long refundCents = retSum - creditBack;
            if (creditBack > 0 && CreditFormalRepay == null)
                return new Result { Message = "The return is for a protected amount " +
                    Fmt.Money(creditBack) + " — the cash-box return service is not connected." };

            // The storno is a sale with negated totals; StornoOfSaleId stays null when no original
            // sale is linked.
            var storno = new Sale
            {
                SaleNo = saleRepo.NextSaleNo(),
                OperatorUserId = operatorUser.Id,
                OpenedUtc = DateTime.UtcNow,
                Status = 1,
                TotalCents = -retSum,
                CurrencyId = 1,
                Kind = 1,
                StornoOfSaleId = req.Original?.SaleId,
                StornoType = (int)req.Type,
                StornoReason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim(),
                StornoStock = (int)req.Stock,
                AuthorizedByUserId = req.AuthorizedByUserId,
                OrigReceiptNo = req.OrigReceiptNo,
                OrigDocNo = req.OrigDocNo,
                OrigDeviceTime = req.OrigDeviceTime,
                OrigFiscalMemoryNo = req.OrigFiscalMemoryNo,
                OrigUnp = req.OrigUnp
            };
            foreach (var l in req.Lines)
            {
                // Undiscounted amount for the returned quantity; the stored discount is its
                // difference from TotalCents, negated. Example: 1200 undiscounted and 1000
                // returned give DiscountCents -200.
                long origLine = Micro.LineCents(l.Qty, l.UnitPriceMicro);
                storno.Lines.Add(new SaleLine
                {
                    ItemId = l.ItemId,
                    ItemCode = l.ItemCode,
                    ItemName = l.ItemName,
                    FiscalName = l.PrintedName,
                    VatLetter = l.VatLetter,
                    VatRatePercent = l.VatRatePercent,
                    UnitPriceMicro = l.UnitPriceMicro,
                    Qty = -l.Qty,
                    TotalCents = -l.TotalCents,
                    StornoOfLineId = l.OrigLineId,
                    DiscountCents = -(origLine - l.TotalCents),
                    PriceRuleId = l.PriceRuleId,
                    PriceRuleName = l.PriceRuleName
                });
            }
            // Header discount is the sum of the negative line discounts.
            storno.DiscountCents = storno.Lines.Sum(l => l.DiscountCents);
            // One payment of kind 0 covers the whole negative sum, including the credit part.
            storno.Payments.Add(new SalePayment
            {
                Kind = 0,
                AmountCents = -retSum
            });

            // Saved before the device is used, so every attempt leaves a record that the failure
            // or success paths later update by stornoId.
            long stornoId = stornoRepo.Insert(storno);
            // Starts as Pending; the id assigned on insert is written back so later updates hit
            // the same row.
            var op = new FiscalOp
            {
                Utc = DateTime.UtcNow,
                Kind = 8,
                SaleId = stornoId,
                Status = FiscalOpStatus.Pending
            };
            op.Id = fiscalOpRepo.Insert(op);

            // Decides in the catch block whether a cancel must be attempted on the device.
            bool openedFiscal = false;
            FiscalDeviceInfo dev = null;
            FiscalReceiptResult fres = null;

            StornoDocument creditDoc = null;
            // Set only after the service cash-in succeeded, so the failure path knows whether it
            // must be reversed.
            bool creditDone = false;
            string creditPartner = null;
            if (creditBack > 0 && PartnerNameOfSale != null)
            {
                try { creditPartner = PartnerNameOfSale(req.Original.SaleId); } catch { }
            }

            try
            {
                // Device info is read first; its serial is used for the UNP and for every record
                // below.
                dev = fiscalDev.GetInfo();
                // The credit part is paid into the device before the receipt, so the receipt can
                // pay out the whole retSum in cash while the drawer's net loss is only
                // refundCents.
                if (creditBack > 0)
                {
                    if (fiscalDev is IServiceCashText)
                        ((IServiceCashText)fiscalDev).ServiceCash(creditBack, "return#" + req.OrigReceiptNo);
                    else
                        fiscalDev.ServiceCashIn(creditBack);
                    creditDone = true;
                    TryPrintSlip(fiscalDev, StornoService.FormalInLines(req.OrigReceiptNo, creditPartner, creditBack, refundCents));
                }
                creditDoc = new StornoDocument
                {
                    Type = req.Type,
                    OrigDocNo = req.OrigReceiptNo.Value,
                    OrigDateTime = req.OrigDeviceTime.Value,
                    OrigFiscalMemoryNo = req.OrigFiscalMemoryNo,
                    OrigUnp = req.OrigUnp,
                    Reason = storno.StornoReason
                };
                // In fixed mode one configured code is used; otherwise the operator's UnpCode, or
                // their id formatted when it is empty.
                string unpCode;
                if (!SaleOptions.UnpFixedMode)
                    unpCode = string.IsNullOrEmpty(operatorUser.UnpCode)
                        ? operatorUser.Id.ToString(global::App.Resources.StringTable.CachedString295())
                        : operatorUser.UnpCode;
                else
                    unpCode = SaleOptions.UnpFixedCode;
                // The new UNP comes from a counter keyed by device serial and code.
                creditDoc.NewUnp = UnpCounter.Next(dev.SerialNumber, unpCode, settingsRepo);
                fiscalDev.OpenStornoReceipt(0, null, creditDoc);
                // Set only after the open call returned, so a failure inside it counts as not
                // opened.
                openedFiscal = true;

                if (settingsRepo.GetBool(SettingKeys.OpenPrintName, Defaults.OpenPrintName, true))
                    fiscalDev.AddNonFiscalText("Cashier " + operatorUser.DisplayName);

                // Each line is printed with the undiscounted amount's difference from the returned
                // total as its discount.
                foreach (var l in req.Lines)
                {
                    long origLine = Micro.LineCents(l.Qty, l.UnitPriceMicro);
                    // A null VAT letter falls back to the standard 20 percent letter; only its
                    // first character is sent.
                    fiscalDev.AddSaleLine(
                        string.IsNullOrEmpty(l.PrintedName) ? l.ItemName : l.PrintedName,
                        (l.VatLetter ?? Vat.Standard20)[0],
                        l.UnitPriceMicro, l.Qty, origLine - l.TotalCents);
                }
                // A single cash payment for the full sum, matching the payment saved with the
                // storno sale.
                fiscalDev.Payment(PaymentKind.Cash, retSum);
                fres = fiscalDev.CloseReceipt();
            }
            catch (Exception ex)
            {
                bool cancelled = false;
                if (openedFiscal)
                {
                    // A failed cancel leaves cancelled false, which sends the flow to the
                    // unknown-outcome branch below.
                    try { fiscalDev.CancelReceipt(); cancelled = true; } catch { }
                }
                // The receipt is known not to exist when it was never opened and the error is a
                // protocol error, or when the cancel succeeded; only then is the credit cash-in
                // reversed.
                if ((!openedFiscal && ex is FiscalProtocolException) || cancelled)
                {
                    string tail = "";
                    if (creditDone)
                    {
                        try
                        {
                            // Reverses the earlier cash-in by the same route: a negative service
                            // amount, or a cash-out.
                            if (fiscalDev is IServiceCashText)
                                ((IServiceCashText)fiscalDev).ServiceCash(-creditBack, "irreturn#" + req.OrigReceiptNo);
                            else
                                fiscalDev.ServiceCashOut(creditBack);
                            TryPrintSlip(fiscalDev, new System.Collections.Generic.List<string>
                            {
                                "ПАРИЧЕН АКТ",
                                "Check #" + req.OrigReceiptNo,
                                "СТОРНО неуспешно — файдата върната / the cash-box return cancelled",
                                "After the service the amount is " + Fmt.MoneyPlain(creditBack)
                            });
                            tail = "  The cash-box got the amount of " + Fmt.Money(creditBack) + " back.";
                        }
                        catch (Exception ex2)
                        {
                            // When the reversal fails, the message asks for manual action and the
                            // failure is logged with the storno id.
                            tail = "  The device returned the cash-box amount of " + Fmt.Money(creditBack) +
                                   " — now ReverseCash from the cash-box manually: " + ex2.Message + ".";
                            LicenseManager.Log("storno #" + stornoId + ": compensation " + creditBack + " ServiceCashOut failed — " + ex2.Message);
                        }
                    }
                    // The operation is marked Cancelled and the storno sale failed, both with the
                    // exception text.
                    op.Status = FiscalOpStatus.Cancelled;
                    op.ErrorInfo = ex.Message;
                    fiscalOpRepo.Update(op);
                    stornoRepo.MarkFailed(stornoId, ex.Message + tail);
                    return new Result { Message = "The storno check is not closed: " + ex.Message + tail };
                }
                // Otherwise the device state is unknown: the operation is Failed, the sale is set
                // Cancelled with the serial when known, and the credit cash-in is left as is.
                op.Status = FiscalOpStatus.Failed;
                op.ErrorInfo = ex.Message;
                fiscalOpRepo.Update(op);
                saleRepo.UpdateStatus(stornoId, SaleStatus.Cancelled, null, dev != null ? dev.SerialNumber : null);
                return new Result
                {
                    Message =
                        "STORNO - the result on the device is unknown — cancel the check manually on the device " +
                        "(or erase the device end-of-day instead) and PRINT FROM THE DEVICE Z: " + ex.Message +
                        "  After Z — AutoSync/«Fix incomplete operations»."
                };
            }

            // Past this point the receipt is closed on the device, so local errors are only
            // appended to the message and Ok stays true.
            string localError = null;
            try
            {
                op.Status = FiscalOpStatus.Done;
                op.ReceiptNo = fres.ReceiptNo;
                op.DeviceSerial = dev.SerialNumber;
                fiscalOpRepo.Update(op);

                saleRepo.UpdateStatus(stornoId, SaleStatus.Closed, fres.ReceiptNo, dev.SerialNumber);
                try
                {
                    // Errors saving the receipt record are swallowed; the UNP falls back from the
                    // device's value to the new one, then to the original's.
                    saleRepo.SaveFiscalReceipt(new FiscalReceipt
                    {
                        SaleId = stornoId,
                        FiscalOpId = op.Id,
                        Utc = DateTime.UtcNow,
                        Kind = 1,
                        DeviceModel = dev.Model,
                        DeviceSerial = dev.SerialNumber,
                        FiscalMemoryNo = dev.FiscalMemoryNumber,
                        Unp = fres.Unp ?? creditDoc.NewUnp ?? creditDoc.OrigUnp,
                        ReceiptNo = fres.ReceiptNo,
                        GlobalDocNo = fres.GlobalDocNo,
                        DeviceTime = fres.DeviceTime == default(DateTime) ? (DateTime?)null : fres.DeviceTime,
                        OperatorNo = fres.OperatorNo,
                        TillNo = fres.TillNo,
                        TotalCents = -retSum,
                        CashCents = -retSum,
                        RawOpen = fres.RawOpen,
                        RawClose = fres.RawClose
                    });
                }
                catch { }

                // Reached only after a closed receipt, so the unpaid part is repaid only when the
                // device took the return.
                if (creditBack > 0) CreditFormalRepay?.Invoke(req.Original.SaleId, creditBack, operatorUser.Id,
                    "refund check #" + storno.OrigReceiptNo + (creditPartner != null ? "; " + creditPartner : "") + ".");
                // The cash book records the full negative sum, while the credit part was paid in
                // through the device earlier.
                cashBookRepo.Add(new CashBookEntry
                {
                    Utc = DateTime.UtcNow,
                    DeviceId = 1,
                    OperatorUserId = operatorUser.Id,
                    Kind = 1,
                    AmountCents = -retSum,
                    SaleId = stornoId,
                    FiscalOpId = op.Id,
                    Note = storno.OrigReceiptNo == null ? "Return." : "Return для чека #" + storno.OrigReceiptNo
                });

                // Stock is committed only after the receipt closed; extension hooks then run for
                // typed lines when an original is linked.
                stornoRepo.CommitStock(stornoId);
                if (req.Original != null)
                    foreach (var l in req.Lines.Where(l => l.ItemType != 0))
                        foreach (var ext in Extensions.Modules.Storno)
                            ext.AfterStorno(req.Original.SaleId, l, stornoId);
            }
            catch (Exception ex)
            {
                // The receipt is closed on the device — only the local write failed
                localError = "  Local write error: " + ex.Message + ".";
                LicenseManager.Log("storno #" + stornoId + ": local postprocess error — " + ex.Message);
            }

            // Example: creditBack 4000 and refund 6000 mention both amounts; creditBack 4000 and
            // refund 0 end with the compensation only; creditBack 0 always states the cash-box
            // return.
            return new Result
            {
                Ok = true,
                ReceiptNo = fres.ReceiptNo,
                RefundCents = refundCents,
                Message = "Storno check № " + fres.ReceiptNo + ";" +
                          (creditBack > 0 ? " compensation for the return of the protected amount " + Fmt.Money(creditBack) + ";" : "") +
                          (refundCents > 0 || creditBack == 0 ? " return to the cash-box " + Fmt.Money(refundCents) + "." : ".") + localError
            };
        }

        /// <summary>The lines of the cash-in slip printed before the storno receipt.</summary>
        public static System.Collections.Generic.List<string> FormalInLines(long? receiptNo, string partner, long unpaidCents,
            long cashBackCents)
        {
            // The check line gets the receipt number and trimmed partner only when present.
            var lines = new System.Collections.Generic.List<string>
            {
                "ПАРИЧЕН АКТ",
                "Paid-in",
                "Return по старата фактура / the old invoice",
                "Check" + (receiptNo.HasValue ? " #" + receiptNo.Value : "") + (string.IsNullOrWhiteSpace(partner) ? "" : " · " + partner.Trim())
            };
            // Amount lines appear only when positive. Example: unpaid 4000 and cash back 0 give
            // the unpaid and covered lines with no paid-out line.
            if (unpaidCents > 0)
            {
                lines.Add("Unpaid part: " + Fmt.MoneyPlain(unpaidCents));
                lines.Add("Covered by the return");
            }
            if (cashBackCents > 0)
                lines.Add("Paid out: " + Fmt.MoneyPlain(cashBackCents));
            return lines;
        }

        // Prints a service slip when the device supports it; errors are only logged
        private static void TryPrintSlip(IFiscalDevice dev, System.Collections.Generic.List<string> lines)
        {
            // Prints only when the device reports slip support; any exception is logged and never
            // stops the caller.
            try { if (dev.Capabilities != null && dev.Capabilities.SupportsServiceSlip) dev.PrintServiceSlip(lines, null); }
            catch (Exception ex) { LicenseManager.Log("ServiceSlip: " + ex.Message); }
        }
    }

    /// <summary>
    /// Groups an outcome, a device document and a text.
    /// </summary>
    public sealed class UnknownCheck
    {
        public UnknownOutcome Outcome;
        public KlenDocument Doc;
        public string Text;
    }
}
