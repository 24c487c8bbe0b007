/*
 * Holds the outcome of a CAD export rollback: counts of erased, restored and leftover items, an
 * optional failure message, and timings. IsClean reports success, and DescribeTimings joins the
 * total and three ordered lists of named millisecond durations into one space-separated line.
 */
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Cancellation.Export
{
    /// <summary>CAD 导出回滚报告。</summary>
    internal sealed class CadExportRollbackReport
    {
        internal int ErasedCount { get; set; }
        internal int RestoredCount { get; set; }
        internal int FeatureLinesRestored { get; set; }
        /// <summary>
        /// Any nonzero value makes IsClean false, whatever FailureMessage holds.
        /// </summary>
        internal int ResidueCount { get; set; }
        internal string FailureMessage { get; set; }

        /// <summary>整个回滚阶段的总耗时。</summary>
        internal long ElapsedMs { get; set; }

        /// <summary>每步耗时明细（毫秒）。</summary>
        internal List<KeyValuePair<string, long>> PhaseMs { get; } = new List<KeyValuePair<string, long>>();

        /// <summary>TIN 重建子步骤耗时（毫秒）。</summary>
        internal List<KeyValuePair<string, long>> SurfaceRebuildMs { get; } = new List<KeyValuePair<string, long>>();

        /// <summary>featureLine 修改子步骤耗时（毫秒）。</summary>
        internal List<KeyValuePair<string, long>> SlowFeatureLineMs { get; } = new List<KeyValuePair<string, long>>();

        /// <summary>
        /// A null or empty FailureMessage both count as no failure, so clean needs zero residue and
        /// no message text.
        /// </summary>
        internal bool IsClean => ResidueCount == 0 && string.IsNullOrEmpty(FailureMessage);

        /// <summary>
        /// 把计时数据格式化成单行字符串。
        /// 格式：<c>total=Xms phase1=Yms phase2=Zms rebuild[&lt;surface&gt;]=Wms featureLine[&lt;fl&gt;]=Vms</c>。
        /// 三段明细按入队顺序排列。
        /// </summary>
        internal string DescribeTimings()
        {
            // The total always comes first, so with empty lists and ElapsedMs 120 the result is
            // just "total=120ms".
            List<string> parts = new List<string> { string.Format("total={0}ms", ElapsedMs) };
            parts.AddRange(PhaseMs.Select(p => string.Format("{0}={1}ms", p.Key, p.Value)));
            // Rebuild and feature-line keys get a prefix and brackets, while phase keys are
            // written bare, keeping the three groups distinguishable in the output.
            parts.AddRange(SurfaceRebuildMs.Select(s => string.Format("rebuild[{0}]={1}ms", s.Key, s.Value)));
            parts.AddRange(SlowFeatureLineMs.Select(f => string.Format("featureLine[{0}]={1}ms", f.Key, f.Value)));
            return string.Join(" ", parts);
        }
    }
}
