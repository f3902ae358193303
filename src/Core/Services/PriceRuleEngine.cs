/*
 * Applies configurable price rules to the lines of a receipt. Apply clears each line's outputs,
 * then walks the rules by descending Priority and ascending Id; Refusal decides whether a rule
 * fits the moment, the people and the lines, and an accepted rule either adds a message, blocks
 * the sale, or has Discount spread cents over the matched lines through Give. Lines are changed in
 * place and carry their running DiscountCents from rule to rule, so later rules only get what
 * earlier ones left. Every rule gets a trace entry with its status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torvetia.Core.Models;

namespace Torvetia.Core.Services
{
    /// <summary>Ред от бележката, както го вижда PriceRuleEngine; Tag носи реда на екрана.</summary>
    public sealed class PriceRuleLine
    {
        /// <summary>
        /// The engine never reads Tag; it travels with the line so the caller can map results back
        /// to its rows.
        /// </summary>
        public object Tag { get; set; }
        public int ItemId { get; set; }
        public int? GroupId { get; set; }
        public decimal Qty { get; set; }
        public long GrossCents { get; set; }
        public decimal VatRatePercent { get; set; }
        /// <summary>Изход: отстъпката по правилата и правилото, което я дава.</summary>
        public long DiscountCents { get; set; }
        /// <summary>
        /// PriceRuleId keeps the first rule that discounted the line, while PriceRuleName collects
        /// every such rule joined with " + ".
        /// </summary>
        public int? PriceRuleId { get; set; }
        public string PriceRuleName { get; set; }
    }

    /// <summary>Кой, кога и за кого продава; RefName дава името на обекта от условие (вид, id).</summary>
    public sealed class PriceRuleContext
    {
        /// <summary>
        /// All date, weekday and hour checks read this value, not the system clock.
        /// </summary>
        public DateTime NowLocal { get; set; }
        public int UserId { get; set; }
        public int? PartnerId { get; set; }
        public int? PartnerGroupId { get; set; }
        /// <summary>Без него отстъпките от няколко реда не се трупат върху един ред на бележката.</summary>
        public bool Combine { get; set; }
        /// <summary>
        /// Called with the term kind as an int and the term's TargetId; without it DescribeTerm
        /// prints the raw id.
        /// </summary>
        public Func<int, int?, string> RefName { get; set; }
    }

    /// <summary>Какво е станало с един ценови ред при прилагането.</summary>
    public sealed class PriceRuleTrace
    {
        public PriceRule Rule { get; set; }
        public string Status { get; set; }
        public bool Applied { get; set; }
    }

    public sealed class PriceRuleResult
    {
        public long DiscountCents { get; set; }
        public List<string> AppliedRuleNames { get; } = new List<string>();
        public List<string> Messages { get; } = new List<string>();
        public bool Blocked { get; set; }
        public string BlockReason { get; set; }
        public List<PriceRuleTrace> Trace { get; } = new List<PriceRuleTrace>();
    }

    /// <summary>Прилага ценовите редове към бележката: по приоритет, с условията, изключенията, периода, часовете и дните им.</summary>
    public static class PriceRuleEngine
    {
        public static PriceRuleResult Apply(IEnumerable<PriceRule> rules, IList<PriceRuleLine> lines, PriceRuleContext context)
        {
            var result = new PriceRuleResult();
            // The reset means discounts left on the same line objects by an earlier run are
            // neither subtracted from Left nor summed again at the end.
            foreach (var l in lines) { l.DiscountCents = 0; l.PriceRuleId = null; l.PriceRuleName = null; }
            bool stopped = false;
            foreach (var rule in rules.OrderByDescending(r => r.Priority).ThenBy(r => r.Id))
            {
                var trace = new PriceRuleTrace { Rule = rule };
                result.Trace.Add(trace);
                List<PriceRuleLine> matched = null;
                // After a StopFurther rule has applied, the remaining rules are still traced but
                // not evaluated.
                trace.Status = stopped ? "спрян от предходен ред" : Refusal(rule, lines, context, out matched);
                // A null status means the rule applies, and only then is matched non-empty.
                if (trace.Status != null) continue;
                // Messages and blocks count as applied and can stop further rules; with several
                // blocking rules, BlockReason keeps the last one's text.
                if (rule.ActionKind == 3) { result.Messages.Add(rule.ActionText); trace.Status = "съобщение"; }
                else if (rule.ActionKind == 4) { result.Blocked = true; result.BlockReason = rule.ActionText; trace.Status = "блокира продажбата"; }
                else
                {
                    // Without Combine, lines already discounted by an earlier rule are left out,
                    // so each line gets at most one rule.
                    long given = Discount(rule, context.Combine ? matched : matched.Where(l => l.PriceRuleId == null).ToList());
                    // A rule that gives nothing is not counted as applied and does not trigger
                    // StopFurther.
                    if (given <= 0) { trace.Status = "без отстъпка"; continue; }
                    trace.Status = "отстъпка " + Fmt.Money(given);
                }
                trace.Applied = true;
                result.AppliedRuleNames.Add(rule.Name);
                stopped = rule.StopFurther;
            }
            // The total is summed from the lines, so it includes every rule's share.
            result.DiscountCents = lines.Sum(l => l.DiscountCents);
            return result;
        }

        /// <summary>Защо редът не се прилага (null — прилага се); matched — засегнатите редове на бележката.</summary>
        private static string Refusal(PriceRule rule, IList<PriceRuleLine> lines, PriceRuleContext ctx, out List<PriceRuleLine> matched)
        {
            matched = null;
            var now = ctx.NowLocal;
            if (!rule.IsActive) return "неактивен";
            // Dates are compared by calendar day, so ValidTo covers its whole day; a missing or
            // unparsable date leaves that side open.
            if (Date(rule.ValidFrom) is DateTime from && now.Date < from || Date(rule.ValidTo) is DateTime to && now.Date > to) return "извън периода";
            // Bit 0 is Monday up to bit 6 for Sunday: Sunday (0) maps to (0+6)%7 = 6, Monday (1)
            // to 0. A mask of 31 allows Monday to Friday; a mask of 0 refuses every day.
            if ((rule.DaysOfWeek & 1 << ((int)now.DayOfWeek + 6) % 7) == 0) return "друг ден от седмицата";
            // Both times must parse to form a window; if either is missing there is no hour limit.
            if (Time(rule.TimeFrom) is TimeSpan tFrom && Time(rule.TimeTo) is TimeSpan tTo)
            {
                // TimeTo is exclusive: with 09:00–17:00, 17:00 is outside; with 22:00–02:00, 23:30
                // and 01:00 pass while 02:00 and 12:00 fail. Equal times refuse every moment.
                var t = now.TimeOfDay;
                // Интервал през полунощ (22:00–02:00) обхваща двата края на денонощието.
                if (tFrom <= tTo ? t < tFrom || t >= tTo : t < tFrom && t >= tTo) return "извън часовете";
            }
            // Условията на документа: от всеки вид поне едно; всяко изключение спира реда.
            foreach (var kind in rule.Terms.Where(t => !t.IsException && !OnLine(t.Kind)).GroupBy(t => t.Kind))
                if (!kind.Any(t => Holds(t, null, lines, ctx)))
                    return "не е изпълнено: " + DescribeTerm(kind.First(), ctx.RefName);
            // Exceptions are checked only after every required kind holds, and only the first
            // exception that holds is named.
            var except = rule.Terms.FirstOrDefault(t => t.IsException && !OnLine(t.Kind) && Holds(t, null, lines, ctx));
            if (except != null) return "изключение: " + DescribeTerm(except, ctx.RefName);
            // Условията на реда: от всеки вид поне едно; изключение на реда го изважда.
            var onLine = rule.Terms.Where(t => !t.IsException && OnLine(t.Kind)).GroupBy(t => t.Kind).ToList();
            var exceptLine = rule.Terms.Where(t => t.IsException && OnLine(t.Kind)).ToList();
            // Lines with zero or negative gross are never matched; with no line-level conditions,
            // All over an empty list is true, so every positive line matches.
            matched = lines.Where(l => l.GrossCents > 0 && onLine.All(g => g.Any(t => Holds(t, l, lines, ctx)))
                                       && !exceptLine.Any(t => Holds(t, l, lines, ctx))).ToList();
            return matched.Count == 0 ? "няма засегнати редове" : null;
        }

        /// <summary>
        /// Only Item and ItemGroup are judged per line; the other kinds are about the whole sale.
        /// </summary>
        private static bool OnLine(PriceRuleTermKind kind) => kind == PriceRuleTermKind.Item || kind == PriceRuleTermKind.ItemGroup;

        private static bool Holds(PriceRuleTerm t, PriceRuleLine line, IList<PriceRuleLine> lines, PriceRuleContext ctx)
        {
            // A null TargetId means any target of that kind, but Partner and PartnerGroup still
            // need a partner or group on the sale, and the DocContains kinds still need at least
            // one line.
            int? id = t.TargetId;
            switch (t.Kind)
            {
                case PriceRuleTermKind.Item: return id == null || line.ItemId == id;
                case PriceRuleTermKind.ItemGroup: return id == null || line.GroupId == id;
                case PriceRuleTermKind.Partner: return ctx.PartnerId != null && (id == null || ctx.PartnerId == id);
                case PriceRuleTermKind.PartnerGroup: return ctx.PartnerGroupId != null && (id == null || ctx.PartnerGroupId == id);
                case PriceRuleTermKind.User: return id == null || ctx.UserId == id;
                case PriceRuleTermKind.DocContainsItem: return lines.Any(l => id == null || l.ItemId == id);
                case PriceRuleTermKind.DocContainsGroup: return lines.Any(l => id == null || l.GroupId == id);
                // Unknown kinds never hold, so a required one refuses the rule and an exception of
                // that kind has no effect.
                default: return false;
            }
        }

        /// <summary>Дава отстъпката на реда върху редовете; връща колко е дала общо.</summary>
        private static long Discount(PriceRule rule, List<PriceRuleLine> lines)
        {
            if (lines.Count == 0) return 0;
            // For kind 0 the value is in hundredths of a percent (1000 = 10 %); for kinds 1 and 2
            // it is in cents without VAT, turned into gross with each line's VAT rate.
            long value = rule.ActionValue;
            long given = 0;
            // Document scope only changes price (1) and amount (2) actions; a percentage is always
            // per line.
            if (rule.ActionScope == 1 && rule.ActionKind != 0)
            {
                // На документ: цената или сумата е за всички засегнати редове заедно, разпределена по стойността им.
                long pool = lines.Sum(Left);
                // The first matched line's VAT rate is used for the whole pool: 1000 at 20 % gives
                // 1200.
                long gross = PriceMath.GrossCents(value, lines[0].VatRatePercent);
                // Kind 1 sets a target total, so the discount is pool minus target; kind 2 is a
                // fixed amount. With a pool of 1500 and gross 1200, kind 1 gives 300 and kind 2
                // gives 1200, never more than the pool.
                long total = Math.Min(pool, rule.ActionKind == 1 ? pool - gross : gross);
                if (total <= 0) return 0;
                long rest = total;
                for (int i = 0; i < lines.Count; i++)
                {
                    // Shares are proportional to what each line has left, and the last line takes
                    // the remainder so they add up to total: 300 over 1000 and 500 gives 200, then
                    // 100.
                    long share = i == lines.Count - 1 ? rest
                        : Math.Min(rest, (long)Math.Round(total * (decimal)Left(lines[i]) / pool, MidpointRounding.AwayFromZero));
                    // Give can cap a share at the line's remaining value; rest keeps what was not
                    // placed, so total − rest is what was actually given.
                    rest -= Give(lines[i], share, rule);
                }
                return total - rest;
            }
            foreach (var l in lines)
            {
                long d;
                // A percentage is taken from the full GrossCents, not what is left: 1250 at 1000
                // gives 125. Kind 1 discounts Left down to Qty × gross unit price (1500 left, Qty
                // 2, 500 net at 20 % gives 1500 − 1200 = 300); kind 2 gives a fixed gross amount
                // per line, regardless of Qty.
                if (rule.ActionKind == 0) d = (long)Math.Round(l.GrossCents * value / 10000m, MidpointRounding.AwayFromZero);
                else if (rule.ActionKind == 1) d = Left(l) - (long)Math.Round(l.Qty * PriceMath.GrossCents(value, l.VatRatePercent), MidpointRounding.AwayFromZero);
                else d = PriceMath.GrossCents(value, l.VatRatePercent);
                given += Give(l, d, rule);
            }
            return given;
        }

        /// <summary>
        /// Floors at zero so a line never counts as having negative value left.
        /// </summary>
        private static long Left(PriceRuleLine l) => Math.Max(0, l.GrossCents - l.DiscountCents);

        private static long Give(PriceRuleLine l, long cents, PriceRule rule)
        {
            // A line's discount never exceeds its gross; a zero or negative request, such as a
            // kind 1 target above the current value, gives nothing and leaves the line untouched.
            cents = Math.Min(cents, Left(l));
            if (cents <= 0) return 0;
            l.DiscountCents += cents;
            l.PriceRuleId = l.PriceRuleId ?? rule.Id;
            l.PriceRuleName = l.PriceRuleName == null ? rule.Name : l.PriceRuleName + " + " + rule.Name;
            return cents;
        }

        /// <summary>
        /// Only exact yyyy-MM-dd parses; anything else returns null.
        /// </summary>
        private static DateTime? Date(string s)
            => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;

        /// <summary>
        /// Null, empty or unparsable text returns null, which disables the hour window in Refusal.
        /// </summary>
        private static TimeSpan? Time(string s)
            => TimeSpan.TryParseExact((s ?? "").Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var t) ? t : (TimeSpan?)null;

        /// <summary>„Група: Напитки“; името идва от name(вид, id).</summary>
        public static string DescribeTerm(PriceRuleTerm term, Func<int, int?, string> name)
        {
            string what;
            switch (term.Kind)
            {
                case PriceRuleTermKind.Item: what = "Артикул"; break;
                case PriceRuleTermKind.ItemGroup: what = "Група"; break;
                case PriceRuleTermKind.Partner: what = "Клиент"; break;
                case PriceRuleTermKind.PartnerGroup: what = "Група клиенти"; break;
                case PriceRuleTermKind.User: what = "Оператор"; break;
                case PriceRuleTermKind.DocContainsItem: what = "В бележката има артикул"; break;
                default: what = "В бележката има група"; break;
            }
            return what + ": " + (name == null ? (term.TargetId?.ToString() ?? "—") : name((int)term.Kind, term.TargetId));
        }

        public static string DescribeAction(PriceRule rule)
        {
            // The scope suffix is only used for price and amount actions.
            string perDoc = rule.ActionScope == 1 ? " за документа" : " на ред";
            switch (rule.ActionKind)
            {
                // The value is in hundredths of a percent: 1250 prints as "12.5 %".
                case 0: return "Отстъпка " + (rule.ActionValue / 100m).ToString("0.##", CultureInfo.InvariantCulture) + " %";
                case 1: return "Цена " + Fmt.Money(rule.ActionValue) + " без ДДС" + perDoc;
                case 2: return "Отстъпка " + Fmt.Money(rule.ActionValue) + " без ДДС" + perDoc;
                case 3: return "Съобщение: " + rule.ActionText;
                default: return "Блокиране: " + rule.ActionText;
            }
        }
    }
}
