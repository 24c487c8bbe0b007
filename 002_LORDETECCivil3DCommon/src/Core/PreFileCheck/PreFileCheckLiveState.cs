using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Снимок панели проверки и его живое толкование с учётом правок чертежа после проверки:
    /// какие дефекты уже исправлены/удалены, какие требуют перепроверки. Чистые функции над
    /// трекингом handle→состояние.
    /// </summary>
    public static class PreFileCheckLiveState
    {
        // ── Причины решения (уходят в поле «причина» в снимке панели) ──
        public const string ReasonErased = "erased";
        /// <summary>
        /// Reason strings are compared ordinally in AreEquivalent, so changing their spelling
        /// changes what counts as an equal snapshot.
        /// </summary>
        public const string ReasonPartnerErased = "partner_erased";
        public const string ReasonFixed = "fixed";
        public const string ReasonChanged = "changed";
        public const string ReasonDrawingChanged = "drawing_changed";

        // Правила, которые можно перепроверить точечно.
        private const string OverlapRuleId = "overlap";
        private const string ClosedPolylinePolicyRuleId = "closed-polyline-policy";
        private const string ClosedBoundaryRulePrefix = "closed-boundary/";

        /// <summary>
        /// Перевести состояние handle по очередному событию. <paramref name="erasedNow"/> — объект
        /// удалён сейчас; <paramref name="modified"/> — это Modified; <paramref name="modifiedOutsideUndo"/> —
        /// изменение не операцией отката.
        /// </summary>
        public static PreFileCheckHandleState Advance(PreFileCheckHandleState previous, bool erasedNow, bool modified, bool modifiedOutsideUndo)
        {
            // Erasure wins over every other flag in the same event, so an erased object never
            // reads as Modified.
            if (erasedNow)
            {
                return PreFileCheckHandleState.Erased;
            }
            // An object that comes back without an undo counts as changed, since its contents can
            // no longer be assumed to match the check; an undo restores the checked state.
            if (previous == PreFileCheckHandleState.Erased)
            {
                // Удалённый объект вернулся: не откатом — изменён, откатом — как был при проверке.
                return modifiedOutsideUndo ? PreFileCheckHandleState.Modified : PreFileCheckHandleState.Untouched;
            }
            // Once Modified, a handle stays Modified until it is erased, because a later event
            // with modified false keeps the previous state.
            return modified ? PreFileCheckHandleState.Modified : previous;
        }

        /// <summary>Можно ли перепроверить правило точечно (overlap, closed-polyline-policy, closed-boundary/*).</summary>
        public static bool CanRecheck(string ruleId)
        {
            // Null or empty rule ids can never be rechecked, so such defects fall through to
            // needs_recheck with reason changed in Decide.
            if (string.IsNullOrEmpty(ruleId))
            {
                return false;
            }
            return string.Equals(ruleId, OverlapRuleId, StringComparison.Ordinal)
                || string.Equals(ruleId, ClosedPolylinePolicyRuleId, StringComparison.Ordinal)
                || ruleId.StartsWith(ClosedBoundaryRulePrefix, StringComparison.Ordinal);
        }

        /// <summary>Нужно ли считать вердикт по дефекту: правило перепроверяемое, ни одна сторона
        /// не удалена и хотя бы одна изменена после проверки.</summary>
        public static bool NeedsVerdict(PreFileCheckDefect defect, PreFileCheckHandleState own, PreFileCheckHandleState partner)
        {
            // Dismissed defects and rules that cannot be rechecked never ask for a verdict, so
            // callers must not expect entries for them in Verdicts.
            if (defect == null || defect.Dismissed || !CanRecheck(defect.RuleId))
            {
                return false;
            }
            // Erasure already settles the outcome in Decide, so computing a verdict would be
            // wasted work.
            if (own == PreFileCheckHandleState.Erased || partner == PreFileCheckHandleState.Erased)
            {
                return false;
            }
            return own == PreFileCheckHandleState.Modified || partner == PreFileCheckHandleState.Modified;
        }

        /// <summary>Решение по одному дефекту: пометка needs_recheck или resolved с причиной;
        /// null — дефект без пометки.</summary>
        public static PreFileCheckLiveEntry Decide(PreFileCheckDefect defect, PreFileCheckHandleState own, PreFileCheckHandleState partner, PreFileCheckRecheckVerdict verdict, bool drawingChangedSinceCheck, bool collapsedToRecheck)
        {
            if (defect == null || defect.Dismissed)
            {
                return null;
            }
            // Defects with no handle ignore own, partner and verdict entirely; only the
            // drawing-wide flags matter.
            if (string.IsNullOrEmpty(defect.Handle))
            {
                // Дефект без объекта: перепроверка нужна, если чертёж менялся после проверки.
                return (drawingChangedSinceCheck || collapsedToRecheck)
                    ? Entry("needs_recheck", ReasonDrawingChanged)
                    : null;
            }
            // Erasure of the defect's own object is checked before the partner, so when both are
            // erased the reason is erased rather than partner_erased.
            if (own == PreFileCheckHandleState.Erased)
            {
                return Entry("resolved", ReasonErased);
            }
            if (partner == PreFileCheckHandleState.Erased)
            {
                // Для overlap удаление второй стороны снимает пересечение; для прочих правил — перепроверка.
                return string.Equals(defect.RuleId, OverlapRuleId, StringComparison.Ordinal)
                    ? Entry("resolved", ReasonPartnerErased)
                    : Entry("needs_recheck", ReasonPartnerErased);
            }
            // With both sides untouched, a stored verdict is ignored; a drawing change alone does
            // not mark handle-bound defects unless the check was collapsed.
            if (own == PreFileCheckHandleState.Untouched && partner == PreFileCheckHandleState.Untouched)
            {
                // Объекты не трогали: пометка только при общей перепроверке.
                return collapsedToRecheck
                    ? Entry("needs_recheck", ReasonDrawingChanged)
                    : null;
            }
            // A changed object under a rule that cannot be rechecked is always flagged, since its
            // outcome cannot be known.
            if (!CanRecheck(defect.RuleId))
            {
                return Entry("needs_recheck", ReasonChanged);
            }
            switch (verdict)
            {
                case PreFileCheckRecheckVerdict.Gone:
                    return Entry("resolved", ReasonFixed);
                // A missing verdict leaves the defect unmarked rather than guessing; Build maps an
                // absent Verdicts entry to Unknown.
                case PreFileCheckRecheckVerdict.Unknown:
                    return null; // вердикта нет — пометку не ставим
                // Any verdict other than Gone or Unknown means the violation is still there after
                // the edit.
                default:
                    return Entry("needs_recheck", ReasonChanged);
            }
        }
        /// <summary>
        /// Свести трекинг сессии к снимку панели: флаг изменения чертежа, удалённые handle'ы
        /// и пометки по дефектам. Вердикты (<see cref="PreFileCheckLiveTracking.Verdicts"/>)
        /// считает вызывающий код заранее.
        /// </summary>
        public static PreFileCheckLiveSnapshot Build(IEnumerable<PreFileCheckDefect> defects, PreFileCheckLiveTracking tracking)
        {
            PreFileCheckLiveSnapshot snapshot = new PreFileCheckLiveSnapshot();
            if (tracking == null)
            {
                return snapshot;
            }
            // CollapsedToRecheck also raises the panel flag, so the panel shows the drawing as
            // changed even when DrawingChangedSinceCheck is false.
            snapshot.DrawingChangedSinceCheck = tracking.DrawingChangedSinceCheck || tracking.CollapsedToRecheck;
            snapshot.ErasedHandles = tracking.HandleStates
                .Where(pair => pair.Value == PreFileCheckHandleState.Erased)
                .Select(pair => pair.Key)
                .OrderBy(handle => handle, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (PreFileCheckDefect defect in defects ?? Enumerable.Empty<PreFileCheckDefect>())
            {
                // Only the first defect with a given key is used; later duplicates and defects
                // without a key are skipped.
                if (defect == null || string.IsNullOrEmpty(defect.Key) || snapshot.LiveStates.ContainsKey(defect.Key))
                {
                    continue;
                }
                PreFileCheckHandleState own = StateOf(tracking, defect.Handle);
                PreFileCheckHandleState partner = StateOf(tracking, defect.PartnerHandle);
                if (!tracking.Verdicts.TryGetValue(defect.Key, out PreFileCheckRecheckVerdict verdict))
                {
                    verdict = PreFileCheckRecheckVerdict.Unknown;
                }
                PreFileCheckLiveEntry entry = Decide(defect, own, partner, verdict, tracking.DrawingChangedSinceCheck, tracking.CollapsedToRecheck);
                if (entry != null)
                {
                    snapshot.LiveStates[defect.Key] = entry;
                }
            }
            return snapshot;
        }
        
        /// <summary>Два снимка совпадают по флагу изменения чертежа, удалённым handle'ам и пометкам.</summary>
        public static bool AreEquivalent(PreFileCheckLiveSnapshot a, PreFileCheckLiveSnapshot b)
        {
            if (a == null || b == null)
            {
                return ReferenceEquals(a, b);
            }
            // Comparing counts first lets a single pass over a.LiveStates prove that the two maps
            // are equal.
            if (a.DrawingChangedSinceCheck != b.DrawingChangedSinceCheck
                || a.LiveStates.Count != b.LiveStates.Count
                || !a.ErasedHandles.SequenceEqual(b.ErasedHandles, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            foreach (KeyValuePair<string, PreFileCheckLiveEntry> pair in a.LiveStates)
            {
                if (!b.LiveStates.TryGetValue(pair.Key, out PreFileCheckLiveEntry other)
                    || !string.Equals(pair.Value.State, other.State, StringComparison.Ordinal)
                    || !string.Equals(pair.Value.Reason, other.Reason, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Текущее состояние handle'а в трекинге (нет записи = не трогали).</summary>
        public static PreFileCheckHandleState StateOf(PreFileCheckLiveTracking tracking, string handle)
        {
            // A handle with no recorded event is treated as untouched, and so is a null or empty
            // handle. The tracking argument must not be null.
            return string.IsNullOrEmpty(handle) || !tracking.HandleStates.TryGetValue(handle, out PreFileCheckHandleState state)
                ? PreFileCheckHandleState.Untouched
                : state;
        }

        private static PreFileCheckLiveEntry Entry(string state, string reason)
        {
            return new PreFileCheckLiveEntry { State = state, Reason = reason };
        }
    }
}
