using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Services;

namespace Torvetia.Services
{
    /// <summary>One line of a working draft (the original line id plus the catalogue code).</summary>
    [DataContract]
    public sealed class DraftLine
    {
        [DataMember] public int ItemId;
        [DataMember] public string Code;
        [DataMember] public string Name;
        [DataMember] public string QtyText;
        [DataMember] public long? CostCents;
        [DataMember] public long? PriceMicro;
        [DataMember] public string Note;
        [DataMember] public decimal? DiscountPct;
        [DataMember] public string DiscountBy;
        [DataMember] public int? SeatNo;
    }

    /// <summary>One working draft document.</summary>
    [DataContract]
    public sealed class DraftDoc
    {
        [DataMember] public string Kind;
        /// <summary>
        /// Round-trip UTC text sorts in time order as plain text, which SaleDrafts relies on.
        /// </summary>
        [DataMember] public string SavedAt;  // UTC, round-trip — the "by age" order
        [DataMember] public string Note;
        [DataMember] public int? PartnerId;
        [DataMember] public string PartnerName;
        [DataMember] public int? ExtKind;
        [DataMember] public string ExtNo;
        [DataMember] public string ExtDate;

        /// <summary>
        /// Null means today, so reopening a draft on a later day never keeps a date nobody chose.
        /// </summary>
        [DataMember] public string OpDate;        // yyyy-MM-dd asked back-date, else null
        [DataMember] public string OperatorName;
        [DataMember] public int? OperatorId;

        [DataMember] public List<DraftLine> Lines = new List<DraftLine>();

        public DateTime SavedAtLocal
        {
            get
            {
                DateTime t;
                // An unreadable or missing SavedAt gives DateTime.MinValue, which shows up as the
                // oldest draft.
                return DateTime.TryParse(SavedAt ?? "", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)
                    ? t.ToLocalTime() : DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// Working drafts — unfinished documents saved on disk, one JSON file per kind.
    /// </summary>
    public static class Drafts
    {
        public const string Delivery = "delivery";
        public const string Revision = "revision";

        /// <summary>
        /// Sale kinds look like "sale_" + machine tag + "_u" + user id, e.g. "sale_TILL-1_u3".
        /// </summary>
        private const string KindPrefix = "sale_";
        private const string UserSep = "_u";

        /// <summary>The sale draft's kind for this machine and user.</summary>
        public static string SaleFor(int userId)
            => KindPrefix + MachineTag + UserSep + userId.ToString(CultureInfo.InvariantCulture);

        private static string MachineTag
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                var name = Environment.MachineName ?? "";
                for (int i = 0; i < name.Length; i++)
                {
                    var c = name[i];
                    // Every other character becomes '_', so the tag is safe in a file name and in
                    // a GetFiles pattern.
                    sb.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
                }
                // An empty machine name still gives the tag "X" and never an empty segment.
                return sb.Length > 0 ? sb.ToString() : "X";
            }
        }

        /// <summary>Every sale draft of this machine with content, oldest first.</summary>
        public static List<DraftDoc> SaleDrafts()
        {
            var list = new List<DraftDoc>();
            try
            {
                if (!Directory.Exists(Dir)) return list;
                // The pattern also matches other machine tags that begin with this one, e.g.
                // "TILL" matches "TILL2".
                foreach (var f in Directory.GetFiles(Dir, KindPrefix + MachineTag + "*.json"))
                {
                    var kind = Path.GetFileNameWithoutExtension(f);
                    var d = Load(kind);
                    // Drafts with no lines are skipped, so an empty saved draft is never offered.
                    if (d == null || d.Lines.Count == 0) continue;
                    // Kind is taken from the file name, not the stored text, so a renamed file
                    // still maps back to its own path.
                    d.Kind = kind;
                    list.Add(d);
                }
            }
            catch { }
            // Ordinal order of the round-trip text puts the oldest first; a null SavedAt sorts
            // first.
            return list.OrderBy(x => x.SavedAt).ToList();
        }

        /// <summary>
        /// An asked back-date as a draft token, null for today — so «днес» never leaves a stale
        /// back-date behind (each draft carries its own date).
        /// </summary>
        public static string OpDateOf(DateTime? picked)
            => picked.HasValue && picked.Value.Date < DateTime.Today
                ? picked.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

        /// <summary>A draft's back-date; null when absent or unreadable.</summary>
        public static DateTime? ParseOpDate(string s)
        {
            if (!DateTime.TryParseExact(s ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d)) return null;
            // Only the date is kept; a day that does not exist, such as 2025-02-30, fails parsing
            // and gives null.
            return d.Date;
        }

        public static string Dir => Path.Combine(AppPaths.DataRoot, "Drafts");

        // One file per kind — saving replaces the previous text.
        private static string PathOf(string kind) => Path.Combine(Dir, kind + ".json");

        /// <summary>The drafts switch of this device; on by default.</summary>
        public static bool Enabled(ISettingsRepository s)
            => s == null || s.GetBool("DEVICE", "ENABLED", true);

        /// <summary>The «ask at login» switch; on by default.</summary>
        public static bool Ask(ISettingsRepository s)
            => s == null || s.GetBool("DEVICE", "ASK", true);

        public static bool Exists(string kind) => File.Exists(PathOf(kind));

        /// <summary>Saves the draft — over the previous one. Throws when the file cannot be written.</summary>
        public static void Save(string kind, DraftDoc doc)
        {
            doc.Kind = kind;
            // A round-trip UTC stamp, so string order equals time order in SaleDrafts.
            doc.SavedAt = DateTime.UtcNow.ToString("o");
            Directory.CreateDirectory(Dir);
            var path = PathOf(kind);
            // Atomic replace — a crash mid-save must not leave a truncated file.
            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(DraftDoc)).WriteObject(fs, doc);
            // File.Replace needs an existing target; the first save moves the temp file in place
            // instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>The saved draft, or null when there is none / it cannot be read (a corrupt file is removed and reported as none).</summary>
        public static DraftDoc Load(string kind)
        {
            var path = PathOf(kind);
            if (!File.Exists(path)) return null;
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var doc = new DataContractJsonSerializer(typeof(DraftDoc)).ReadObject(fs) as DraftDoc;
                    // Deserialisation skips field initialisers, so a file without Lines would
                    // leave it null.
                    if (doc != null && doc.Lines == null) doc.Lines = new List<DraftLine>();
                    return doc;
                }
            }
            catch
            {
                // A file that cannot be read is deleted, so the same broken draft is not offered
                // again.
                try { File.Delete(path); } catch { }
                return null;
            }
        }

        public static void Delete(string kind)
        {
            try
            {
                var path = PathOf(kind);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
