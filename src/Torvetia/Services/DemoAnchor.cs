using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Torvetia.Core.Services;

namespace Torvetia.Services
{
    /// <summary>
    /// The 60-day demo clock's single source of truth.
    ///
    /// Every value is kept in a <see cref="SplitStore"/>, which holds it in two halves; a date
    /// is read from both halves and the earlier one wins.
    ///
    /// Also stores:
    /// • <c>last_seen</c> — high-water observed clock.
    /// • <c>last_contact_utc</c> — last contact with the licence server.
    /// • <c>grace_until</c> — end of the grace window.
    /// • <c>used_vouchers</c> — consumed voucher indexes (each voucher is one-shot).
    /// </summary>
    public static class DemoAnchor
    {
        public const int DemoDays = 60;

        /// <summary>
        /// The first argument names the store and the third is passed as its secret; both are kept
        /// as they stand so values written earlier can still be read.
        /// </summary>
        private static readonly SplitStore Store = new SplitStore(
            "DemoAnchor.v1",
            System.IO.Path.Combine(AppPaths.DataRoot, "demo.dat"),
            "SPLIT_STORE_SECRET_PLACEHOLDER");

        private static DateTime? _memoStart;

        /// <summary>UTC start of the 60-day demo; created on first read.</summary>
        public static DateTime StartUtc
        {
            get
            {
                // The start is memoised per process, so the store is read and rewritten only on
                // the first access.
                if (_memoStart.HasValue)
                    return _memoStart.Value;

                var existing = ReadDate("start");
                var ts = existing ?? DateTime.UtcNow;
                // The start is written back even when one was found, so a value present in only
                // one half is restored to both.
                Store.Write("start", ToIso(ts));
                _memoStart = ts;
                return ts;
            }
        }

        public static DateTime ExpiryUtc => StartUtc.AddDays(DemoDays);

        /// <summary>
        /// One-time install migration: if an older <c>demo_start</c> (from pre-anchor versions)
        /// is found, treat it as the demo start instead of "now". Pass it only if earlier than
        /// the existing anchor — never extends a demo.
        /// </summary>
        public static bool Adopt(DateTime earlierStartUtc)
        {
            // Only an earlier start is adopted, so a later value can never lengthen the demo.
            if (earlierStartUtc >= StartUtc) return false;
            // Dates before 2026-01-01 are refused, so a reset or garbled old clock cannot end the
            // demo at once.
            if (earlierStartUtc < new DateTime(2026, 1, 1)) return false;

            Store.Write("start", ToIso(earlierStartUtc));
            _memoStart = earlierStartUtc;
            return true;
        }

        public static string LastSeenIso
        {
            get
            {
                var d = ReadDate("last_seen");
                return d.HasValue ? ToIso(d.Value) : null;
            }
            set { if (value != null) Store.Write("last_seen", value); }
        }

        public static DateTime? LastContactUtc
        {
            get => ReadDate("last_contact_utc");
            set { if (value.HasValue) Store.Write("last_contact_utc", ToIso(value.Value)); }
        }

        public static DateTime? GraceUntilUtc
        {
            get => ReadDate("grace_until");
            set { if (value.HasValue) Store.Write("grace_until", ToIso(value.Value)); }
        }

        public static HashSet<int> UsedVoucherIndexes
        {
            get
            {
                var set = new HashSet<int>();
                // Both halves are read and their indexes merged, so a voucher recorded in either
                // half counts as used.
                Store.Read("used_vouchers", out var mcLat, out var s1);
                foreach (var raw in new[] { mcLat, s1 })
                {
                    if (string.IsNullOrEmpty(raw)) continue;
                    foreach (var part in raw.Split(','))
                        if (int.TryParse(part, out var n)) set.Add(n);
                }
                return set;
            }
        }

        public static void MarkVoucherUsed(int index)
        {
            // A read-modify-write with no lock; two callers racing here can lose one index.
            var set = UsedVoucherIndexes;
            set.Add(index);
            // The list is sorted so the stored text is stable, e.g. {7, 2, 5} is written as
            // "2,5,7".
            var sorted = new List<int>(set);
            sorted.Sort();
            Store.Write("used_vouchers", string.Join(",", sorted));
        }

        private static string ToIso(DateTime dt)
            => dt.ToString("o", CultureInfo.InvariantCulture);

        /// <summary>Reads both halves of a date; the earlier one wins.</summary>
        private static DateTime? ReadDate(string key)
        {
            Store.Read(key, out var first, out var second);
            var a = ParseDateTime(first);
            var b = ParseDateTime(second);
            if (a.HasValue && b.HasValue)
                return a.Value < b.Value ? a : b;
            return a ?? b;
        }

        private static DateTime? ParseDateTime(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // A string with no zone is taken as UTC and one with a zone is converted to UTC, so
            // both compare on the same scale.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d
                : (DateTime?)null;
        }
    }
}
