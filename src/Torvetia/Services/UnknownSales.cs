using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Torvetia.Data;
using Torvetia.Extensions;
using Torvetia.Fiscal;

namespace Torvetia.Services
{
    public static class UnknownSales
    {
        /// <summary>
        /// A journal document time earlier than the sale's open time minus ten minutes ends the
        /// backward scan; with a sale opened 14:30 the cutoff is 14:20, so clock drift between till
        /// and device of up to ten minutes still counts as "after the sale".
        /// </summary>
        private static readonly TimeSpan Grace = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Caps the backward walk through the journal: at most this many documents before the
        /// newest are read before the answer becomes CannotTell.
        /// </summary>
        private const int MaxScan = 30;

        /// <summary>When non-null, the lines of an annulled sale that the next sale repeats.</summary>
        public static System.Collections.Generic.List<UnknownSaleRepository.LineRow> PendingRepeat;

        /// <summary>
        /// Null becomes the table's string before trimming, so a null UNP never throws here;
        /// comparison ignores case and surrounding blanks.
        /// </summary>
        private static string Up(string s) => (s ?? StringTable.CachedString19()).Trim().ToUpperInvariant();

        /// <summary>
        /// Determines whether the lost sale actually became a receipt
        /// </summary>
        /// <param name="dev">The fiscal device.</param>
        /// <param name="newest">Pass true only when the sale is the most recent one that
        /// needs resolving; only then an open receipt on the device is taken into account.</param>
        public static UnknownCheck Check(IFiscalDevice dev, UnknownSale s, bool newest = true)
        {
            // Without a device nothing can be read, so the sale stays unresolved rather than being
            // guessed either way.
            if (dev == null) return new UnknownCheck { Outcome = UnknownOutcome.CannotTell, Text = StringTable.StringAt1213() };

            // An open receipt on the device settles the answer (only for the newest sale).
            if (newest)
            {
                // A failed status read is not fatal; the journal is still consulted below.
                try
                {
                    var st = dev.ReadStatus();
                    if (st != null && st.ReceiptOpen)
                        return new UnknownCheck
                        {
                            Outcome = UnknownOutcome.OpenReceipt,
                            Text = StringTable.StringAt1214() + (string.IsNullOrEmpty(st.OpenReceiptKind) ? StringTable.CachedString19() : StringTable.CachedString35() + st.OpenReceiptKind + StringTable.CachedString23()) + StringTable.StringAt1215()
                        };
                }
                catch (Exception) { /* the status read failed — go on */ }
            }

            // Lower bound of the scan window; any document older than this cannot belong to the
            // sale.
            var since = s.OpenedLocal - Grace;

            KlenDocument d;
            // Reading the newest journal document is the starting point; a read failure leaves the
            // sale unresolved and shows the device's message.
            try { d = dev.ReadKlenLastDocument(); }
            catch (Exception ex)
            {
                return new UnknownCheck { Outcome = UnknownOutcome.CannotTell, Text = StringTable.StringAt1216() + ex.Message };
            }
            if (d == null)
                return new UnknownCheck { Outcome = UnknownOutcome.CannotTell, Text = StringTable.StringAt1217() };

            // The UNP is what ties a journal document to this sale; without it only the newest
            // document's time can be judged.
            bool haveUnp = !string.IsNullOrWhiteSpace(s.Unp);

            // Walks backward from the newest journal document, one receipt number at a time, until
            // a match, the time window, the cap or the start of the journal ends it.
            for (int step = 0; ; step++)
            {
                // A UNP match settles which document belongs to the sale, so it is tested before
                // the time cutoff.
                if (haveUnp && Up(d.Unp) == Up(s.Unp))
                {
                    // A matching document that is not type 1 is not treated as a receipt for the
                    // sale, so the operator has to decide.
                    if (d.DocType != KlenDocument.Receipt)
                        return new UnknownCheck
                        {
                            Outcome = UnknownOutcome.CannotTell,
                            Text = StringTable.StringAt713() + d.ReceiptNo + StringTable.StringAt1218()
                        };
                    return new UnknownCheck { Outcome = UnknownOutcome.Issued, Doc = d, Text = StringTable.StringAt1219() + d.ReceiptNo + StringTable.StringAt700() + d.Time.ToString(StringTable.CachedString7()) };
                }

                // Step 0 means even the newest document predates the window, so the sale cannot
                // have been printed; later steps report how many documents were passed.
                if (d.Time < since)
                    return new UnknownCheck
                    {
                        Outcome = UnknownOutcome.NotIssued,
                        Text = step == 0
                            ? StringTable.StringAt1222() + d.ReceiptNo + StringTable.CachedString251() + d.Time.ToString(StringTable.StringAt395()) + StringTable.StringAt1223()
                            : StringTable.StringAt1220() + step + StringTable.StringAt1221()
                    };

                // Without a UNP a recent document cannot be told apart from another sale's, so the
                // scan stops here instead of going further back.
                if (!haveUnp)
                    return new UnknownCheck { Outcome = UnknownOutcome.CannotTell, Text = StringTable.StringAt1224() };

                // Checked after the match and time tests, so the document read at step MaxScan is
                // still compared before giving up.
                if (step >= MaxScan)
                    return new UnknownCheck { Outcome = UnknownOutcome.CannotTell, Text = StringTable.StringAt1225() + MaxScan + StringTable.StringAt1226() };

                // Receipt numbers are taken as consecutive; reaching 0 means the start of the
                // journal was passed without a match.
                long n = d.ReceiptNo - 1;
                if (n <= 0)
                    return new UnknownCheck { Outcome = UnknownOutcome.NotIssued, Text = StringTable.StringAt1227() };
                try { d = dev.ReadKlenDocument(n); }
                catch (Exception ex)
                {
                    return new UnknownCheck { Outcome = UnknownOutcome.CannotTell, Text = StringTable.StringAt713() + n + StringTable.StringAt1228() + ex.Message + StringTable.StringAt1229() };
                }
            }
        }

        /// <summary>Closes a sale as issued, with the document that the device gave us.</summary>
        public static void CloseIssued(Db db, IFiscalDevice dev, UnknownSale s, long receiptNo,
            DateTime? deviceTime, string fm, string unp, string how, int? byUserId)
        {
            // Device details are best effort; a missing or failing device leaves them null and the
            // sale is still closed.
            string model = null, fiscalSerial = null;
            try
            {
                var info = dev == null ? null : dev.GetInfo();
                if (info != null)
                {
                    model = info.Model;
                    fiscalSerial = info.SerialNumber;
                    // An explicit fiscal memory number from the caller wins over the one the
                    // device reports.
                    if (fm == null) fm = info.FiscalMemoryNumber;
                }
            }
            catch (Exception) { }

            new UnknownSaleRepository(db).CloseIssued(s.Id, receiptNo, deviceTime, model, fiscalSerial, fm, unp, how, byUserId);
            // Resolution modules are told only after the database row is closed, with true for
            // issued.
            foreach (var m in Modules.Resolution) m.OnSaleResolved(s.Id, true, byUserId);
        }

        /// <summary>Marks the lost sale as not issued; if asked, keeps its lines to be repeated in the next sale.
        /// </summary>
        public static void Annul(Db db, UnknownSale s, string how, int? byUserId, bool repeat)
        {
            var repo = new UnknownSaleRepository(db);
            repo.MarkNotIssued(s.Id, how, byUserId);
            foreach (var m in Modules.Resolution) m.OnSaleResolved(s.Id, false, byUserId);
            // Lines are read after the sale is marked, and replace any earlier pending repeat.
            if (repeat) PendingRepeat = repo.Lines(s.Id);
        }

        /// <summary>At startup, resolves as many sales as it can on its own. Returns a note for the operator, or null.
        /// </summary>
        public static string AutoResolve(Db db, IFiscalDevice dev)
        {
            var repo = new UnknownSaleRepository(db);
            // Only the newest sale in the list may use an open receipt on the device, since an
            // open receipt can belong only to the last sale.
            var list = repo.List(2);
            if (list.Count == 0) return null;

            int issued = 0;
            long newestId = list.Max(x => x.Id);
            foreach (var s in list)
            {
                var check = Check(dev, s, s.Id == newestId);
                if (check.Outcome == UnknownOutcome.Issued)
                {
                    try
                    {
                        // A failure closing one sale leaves it open and moves on; it is counted in
                        // the open total and retried on the next start.
                        CloseIssued(db, dev, s, check.Doc.ReceiptNo, check.Doc.Time, check.Doc.FiscalMemoryNo, check.Doc.Unp,
                            StringTable.StringAt1230() + check.Doc.ReceiptNo, null);
                        issued++;
                    }
                    catch (Exception) { /* we will try the next time around */ }
                }
            }
            int open = list.Count - issued;
            // Returns the table's string for each part that is zero, so with nothing issued and
            // nothing open both parts collapse to that string.
            return (issued > 0 ? StringTable.StringAt1231() + issued + StringTable.StringAt1232() : StringTable.CachedString19())
                 + (open > 0 ? StringTable.StringAt1233() + open + StringTable.StringAt1234() : StringTable.CachedString19());
        }
    }
}
