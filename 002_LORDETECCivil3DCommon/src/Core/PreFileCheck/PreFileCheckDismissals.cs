/*
 * Marks defects as dismissed by key and derives summary figures from the defects that remain
 * active. EnsureKeys fills in missing keys, Apply or TryDismiss match them, and
 * CollectDismissedKeys reads them back. RefreshCounts copies the active hard-defect counts and the
 * dismissed keys into a summary, so the summary reflects dismissals only when it is called after
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Dismissal operations over a defect list. Only overlap defects and the two path-vs-
    /// surface coverage rules are dismissable; every other defect cannot be dismissed.
    /// </summary>
    public static class PreFileCheckDismissals
    {
        /// <summary>
        /// Matching is ordinal and case-sensitive, so a rule id must equal one of these three
        /// strings exactly.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> DismissableRuleIds
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
                "overlap",
                "lot-line-surface-coverage",
                "right-of-way-surface-coverage",
            };

        public static bool IsDismissable(PreFileCheckDefect defect) =>
            defect != null && defect.RuleId != null && DismissableRuleIds.Contains(defect.RuleId);

        public static void EnsureKeys(IEnumerable<PreFileCheckDefect> defects)
        {
            if (defects == null) return;
            foreach (var d in defects)
            {
                if (d != null && string.IsNullOrEmpty(d.Key))
                {
                    // Defects that already carry a key keep it. The rest get a key built from the
                    // rule id, handle, error type name and the rounded X and Y.
                    d.Key = PreFileCheckDefectKeys.Generic(d.RuleId, d.Handle, d.ErrorType.ToString(), d.X, d.Y);
                }
            }
        }

        /// <summary>
        /// Marks defects whose key matches one of the given keys, returning the newly
        /// dismissed distinct key list. Non-dismissable defects are ignored.
        /// </summary>
        public static List<string> Apply(IEnumerable<PreFileCheckDefect> defects, IEnumerable<string> keys)
        {
            var newlyDismissed = new List<string>();
            if (defects == null || keys == null) return newlyDismissed;
            // Null and empty keys are dropped. An input made only of such keys returns an empty
            // list without touching any defect.
            var keySet = new HashSet<string>(keys.Where(k => !string.IsNullOrEmpty(k)), StringComparer.Ordinal);
            if (keySet.Count == 0) return newlyDismissed;
            var added = new HashSet<string>(StringComparer.Ordinal);
            foreach (var d in defects)
            {
                if (d == null || string.IsNullOrEmpty(d.Key)) continue;
                if (!IsDismissable(d)) continue;
                if (!keySet.Contains(d.Key)) continue;
                d.Dismissed = true;
                // Each key is listed once, in the order it is first met, whether or not that
                // defect was already marked. Keys that match no dismissable defect are not
                // returned.
                if (added.Add(d.Key)) newlyDismissed.Add(d.Key);
            }
            return newlyDismissed;
        }

        /// <summary>
        /// Dismisses all defects sharing the given key. Returns true (and the count) when a
        /// match was found AND every matched defect is dismissable; otherwise false with
        /// count = 0.
        /// </summary>
        public static bool TryDismiss(IEnumerable<PreFileCheckDefect> defects, string key, out int count)
        {
            count = 0;
            if (defects == null || string.IsNullOrEmpty(key)) return false;
            var matches = defects.Where(d => d != null && string.Equals(d.Key, key, System.StringComparison.Ordinal)).ToList();
            if (matches.Count == 0) return false;
            // Dismissal here is all or nothing: if any defect sharing the key is not dismissable,
            // none is marked. For example, a key shared by an overlap defect and a degenerate-edge
            // defect returns false with count 0.
            if (!matches.All(IsDismissable)) return false;
            foreach (var d in matches) d.Dismissed = true;
            count = matches.Count;
            return true;
        }

        public static IEnumerable<PreFileCheckDefect> Active(IEnumerable<PreFileCheckDefect> defects)
            => (defects ?? System.Linq.Enumerable.Empty<PreFileCheckDefect>()).Where(d => d != null && !d.Dismissed);

        public static List<string> CollectDismissedKeys(IEnumerable<PreFileCheckDefect> defects)
        {
            if (defects == null) return new List<string>();
            // Only keys of dismissable rules are collected, each one once.
            return defects.Where(d => d != null && d.Dismissed && IsDismissable(d) && !string.IsNullOrEmpty(d.Key))
                          .Select(d => d.Key).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Dismissed defects are excluded before counting, so dismissing a hard defect lowers this
        /// count.
        /// </summary>
        public static int CountHard(IEnumerable<PreFileCheckDefect> defects)
            => Active(defects).Count(d => d.Severity == PreFileCheckSeverity.Hard);

        public static Dictionary<string, int> HardByRule(IEnumerable<PreFileCheckDefect> defects)
            => Active(defects).Where(d => d.Severity == PreFileCheckSeverity.Hard)
                              .GroupBy(d => d.RuleId ?? string.Empty)
                              .ToDictionary(g => g.Key, g => g.Count());

        public static void RefreshCounts(PreFileCheckResultSummary summary, PreFileCheckResult result)
        {
            if (summary == null || result == null) return;
            // Passed is copied as given and is not recomputed from the hard-defect count.
            summary.Passed = result.Passed;
            summary.HardDefectCount = CountHard(result.Defects);
            summary.HardDefectsByRule = HardByRule(result.Defects);
            summary.DismissedKeys = CollectDismissedKeys(result.Defects);
        }
    }
}
