/*
 * Holds one check result per drawing document key, matched case-insensitively, in a process-wide
 * dictionary behind a single lock. Set replaces any earlier entry with a new Entry, so live
 * tracking for that document starts empty again; TryGet returns the stored Entry object itself,
 * and Clear removes it. TryDismiss marks a defect inside the stored result and, under the same
 * lock, recomputes Passed, rebuilds the live snapshot and refreshes the summary counts.
 */
using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Реестр результатов проверки по документу чертежа (ключ сравнивается без учёта регистра).
    /// </summary>
    public static class PreFileCheckSessionStore
    {
        /// <summary>
        /// One lock shared by every method, so reads, replacements and dismissals never interleave.
        /// </summary>
        private static readonly object _lock = new object();

        // Ключ — документ открытого чертежа.
        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Live is get-only, so its tracking lasts as long as the entry and is reset only when Set
        /// builds a new entry.
        /// </summary>
        public sealed class Entry
        {
            public PreFileCheckResult Result { get; set; }
            public PreFileCheckResultSummary Summary { get; set; }

            /// <summary>Роли → имена слоёв.</summary>
            public Dictionary<string, List<string>> LayersByRole { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>Трекинг правок чертежа после проверки.</summary>
            public PreFileCheckLiveTracking Live { get; } = new PreFileCheckLiveTracking();

            /// <summary>Зоны исключения, снятые при проверке.</summary>
            public LimitOfExclusionZones ExclusionZones { get; set; } = LimitOfExclusionZones.None;
        }

        public static void Set(
            string docKey,
            PreFileCheckResult result,
            PreFileCheckResultSummary summary,
            Dictionary<string, List<string>> layersByRole = null,
            LimitOfExclusionZones exclusionZones = null)
        {
            if (string.IsNullOrEmpty(docKey))
            {
                return;
            }
            lock (_lock)
            {
                // Null zones become LimitOfExclusionZones.None, so Set never stores null here.
                Entry entry = new Entry { Result = result, Summary = summary, ExclusionZones = exclusionZones ?? LimitOfExclusionZones.None };
                if (layersByRole != null)
                {
                    // Pairs are copied into the entry's own case-insensitive map; keys that differ
                    // only by case collapse, with the later pair winning.
                    foreach (KeyValuePair<string, List<string>> pair in layersByRole)
                    {
                        // A null layer list is stored as an empty list.
                        entry.LayersByRole[pair.Key] = pair.Value ?? new List<string>();
                    }
                }
                // The indexer overwrites an existing entry for the same document rather than
                // throwing.
                _entries[docKey] = entry;
            }
        }

        public static bool TryGet(string docKey, out Entry entry)
        {
            if (string.IsNullOrEmpty(docKey))
            {
                entry = null;
                return false;
            }
            lock (_lock)
            {
                return _entries.TryGetValue(docKey, out entry);
            }
        }

        public static void Clear(string docKey)
        {
            if (string.IsNullOrEmpty(docKey))
            {
                return;
            }
            lock (_lock)
            {
                _entries.Remove(docKey);
            }
        }

        /// <summary>
        /// Пометить дефект неактуальным: пересчитать Passed, живой снимок и счётчики сводки.
        /// True — дефект найден и помечен.
        /// </summary>
        public static bool TryDismiss(string docKey, string key, out Entry entry)
        {
            entry = null;
            if (string.IsNullOrEmpty(docKey))
            {
                return false;
            }
            lock (_lock)
            {
                // An entry with no Result has nothing to dismiss.
                if (!_entries.TryGetValue(docKey, out Entry candidate) || candidate?.Result == null)
                {
                    return false;
                }
                if (!PreFileCheckDismissals.TryDismiss(candidate.Result.Defects, key, out int _))
                {
                    return false;
                }
                // Passed пересчитан с учётом пометки.
                candidate.Result.Passed = PreFileCheckResult.ComputePassed(candidate.Result.Defects);
                // Built after the dismissal, so Decide returns null for the dismissed defect and
                // its mark drops out of the snapshot; stored verdicts are reused.
                candidate.Live.Snapshot = PreFileCheckLiveState.Build(candidate.Result.Defects, candidate.Live);
                // Summary is optional; counts are refreshed only when one was stored.
                if (candidate.Summary != null)
                {
                    PreFileCheckDismissals.RefreshCounts(candidate.Summary, candidate.Result);
                }
                entry = candidate;
                return true;
            }
        }
    }
}
