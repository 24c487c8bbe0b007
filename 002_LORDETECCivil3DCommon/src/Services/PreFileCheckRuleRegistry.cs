using System.Collections.Generic;

using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Host-owned registry of pre-file-check rules. Rules run in this
    /// exact order on every "Check before save". The C# evaluator maps
    /// each registered rule's <c>FamilyKey</c> to the corresponding
    /// wizard task name via <see cref="PreFileCheckTaskNames"/>; only
    /// those tasks are executed (and only those families are rendered in
    /// the pre-save report). Adding a rule for an already-built task
    /// (e.g. corridors, top-of-bank) is a one-line change here once that
    /// task's detection lands.
    /// </summary>
    public static class PreFileCheckRuleRegistry
    {
        /// <summary>
        /// Order is significant: the array position is the execution order exposed by Rules, so
        /// inserting a rule mid-list changes which failure surfaces first and what later rules can
        /// assume already passed.
        /// </summary>
        private static readonly IPreFileCheckRule[] _rules =
        {
            new NakedNodeRule(),
            new RoadSpineRule(),
            new ClosedBoundaryRule(LayerManager.LIMIT_OF_GRADE_JSON_NAME),
            new ClosedBoundaryRule(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME),
            new ClosedBoundaryRule(LayerManager.POND_TOP_OF_BANK_JSON_NAME),
            // Cross-segment 2D polyline policy — runs after the
            // per-boundary family rules so it sees only rings that already
            // closed correctly within a single bare-2D segment.
            new ClosedPolylinePolicyRule(),
            new SurfaceSizeRule(),
            // Coverage rules run after the defect rules so
            // upstream linework is already satisfied; first failure
            // surfaces in the Surfaces tab.
            new LotLineSurfaceCoverageRule(),
            new RightOfWaySurfaceCoverageRule(),
            new OverlapRule(),
        };

        /// <summary>
        /// Registered rules in execution order.
        /// </summary>
        public static IReadOnlyList<IPreFileCheckRule> Rules => _rules;
    }
}
