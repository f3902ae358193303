/*
 * Loads and stores price rules together with their terms, which live in price_rules and
 * price_rule_terms. All reads go through Query, which returns rules with the highest priority
 * first and attaches the matching terms to each rule. Save writes a rule and replaces its whole
 * term set inside one transaction, so terms get fresh ids on every save. SetActive and Delete each
 * change a single rule.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>Ценовите редове с условията им.</summary>
    public sealed class PriceRuleRepository : IPriceRuleRepository
    {
        private const string Select =
            "SELECT id AS Id, name AS Name, priority AS Priority, is_active AS IsActive, stop_further AS StopFurther, note AS Note, " +
            "action_kind AS ActionKind, action_scope AS ActionScope, action_value AS ActionValue, action_text AS ActionText, " +
            "valid_from AS ValidFrom, valid_to AS ValidTo, time_from AS TimeFrom, time_to AS TimeTo, days_of_week AS DaysOfWeek FROM price_rules ";

        public Db Db { get; }

        public PriceRuleRepository(Db db)
        {
            Db = db;
        }

        private List<PriceRule> Query(string where, object args = null)
        {
            using (IDbConnection c = Db.Open())
            {
                // The where text is appended after Select, which ends with a space. Rules with
                // equal priority fall back to id order, so the order is stable.
                var rules = c.Query<PriceRule>(Select + where + " ORDER BY priority DESC, id", args).ToList();
                // Every term in the table is read, not only those of the selected rules, and the
                // terms are grouped by rule id. A rule with no terms gets an empty list, because a
                // lookup returns an empty sequence for a missing key.
                var terms = c.Query<PriceRuleTerm>("SELECT id AS Id, rule_id AS RuleId, kind AS Kind, target_id AS TargetId, " +
                                                   "is_exception AS IsException FROM price_rule_terms ORDER BY id").ToLookup(t => t.RuleId);
                foreach (var r in rules) r.Terms = terms[r.Id].ToList();
                return rules;
            }
        }

        public List<PriceRule> GetAll() => Query("");

        public IReadOnlyList<PriceRule> GetActive() => Query("WHERE is_active = 1");

        public PriceRule Get(int id) => Query("WHERE id = @id", new { id }).FirstOrDefault();

        /// <summary>Нов (Id 0) или промяна; условията се записват наново и получават id-тата си.</summary>
        public void Save(PriceRule r, int userId)
        {
            using (IDbConnection c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                var args = new
                {
                    r.Id, r.Name, r.Priority, r.IsActive, r.StopFurther, r.Note, r.ActionKind, r.ActionScope, r.ActionValue, r.ActionText,
                    r.ValidFrom, r.ValidTo, r.TimeFrom, r.TimeTo, r.DaysOfWeek, userId, utc = DateTime.UtcNow.ToString("o"),
                };
                // An Id of 0 means a new rule. The inserted row id is written back to r.Id before
                // the terms are stored, so the terms point at it.
                if (r.Id == 0)
                    r.Id = c.ExecuteScalar<int>(
                        "INSERT INTO price_rules (name, priority, is_active, stop_further, note, action_kind, action_scope, action_value, action_text, " +
                        "valid_from, valid_to, time_from, time_to, days_of_week, changed_by, changed_utc) VALUES (@Name, @Priority, @IsActive, " +
                        "@StopFurther, @Note, @ActionKind, @ActionScope, @ActionValue, @ActionText, @ValidFrom, @ValidTo, @TimeFrom, @TimeTo, " +
                        "@DaysOfWeek, @userId, @utc); SELECT last_insert_rowid();", args, tx);
                else
                    c.Execute("UPDATE price_rules SET name = @Name, priority = @Priority, is_active = @IsActive, stop_further = @StopFurther, " +
                              "note = @Note, action_kind = @ActionKind, action_scope = @ActionScope, action_value = @ActionValue, " +
                              "action_text = @ActionText, valid_from = @ValidFrom, valid_to = @ValidTo, time_from = @TimeFrom, time_to = @TimeTo, " +
                              "days_of_week = @DaysOfWeek, changed_by = @userId, changed_utc = @utc WHERE id = @Id", args, tx);
                // Terms are replaced rather than matched. All old rows of the rule are deleted,
                // then each term in r.Terms is inserted again and receives a new Id and its
                // RuleId. r.Terms must not be null.
                c.Execute("DELETE FROM price_rule_terms WHERE rule_id = @Id", new { r.Id }, tx);
                foreach (var t in r.Terms)
                {
                    t.RuleId = r.Id;
                    t.Id = c.ExecuteScalar<int>("INSERT INTO price_rule_terms (rule_id, kind, target_id, is_exception) " +
                                                "VALUES (@RuleId, @kind, @TargetId, @IsException); SELECT last_insert_rowid();",
                        new { t.RuleId, kind = (int)t.Kind, t.TargetId, t.IsException }, tx);
                }
                // Until Commit, the rule and term writes form one unit, and disposing the
                // transaction without committing discards them.
                tx.Commit();
            }
        }

        public void SetActive(int id, bool active, int userId)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE price_rules SET is_active = @active, changed_by = @userId, changed_utc = @utc WHERE id = @id",
                    new { id, active, userId, utc = DateTime.UtcNow.ToString("o") });
        }

        public void Delete(int id, int userId)
        {
            // Both statements run in one command: the terms are deleted first, then the rule row.
            using (IDbConnection c = Db.Open())
                c.Execute("DELETE FROM price_rule_terms WHERE rule_id = @id; DELETE FROM price_rules WHERE id = @id", new { id });
        }
    }
}
