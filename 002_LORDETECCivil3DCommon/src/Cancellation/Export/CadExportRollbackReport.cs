using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Cancellation.Export
{
    // Outcome of rolling back a partially-completed export: which objects were erased, which
    // pre-existing ones were restored, and whether any residue could not be removed.
    internal sealed class CadExportRollbackReport
    {
        internal int ErasedCount { get; set; }
        internal int RestoredCount { get; set; }
        internal int FeatureLinesRestored { get; set; }

        // Non-zero only if one or more objects could not be removed/restored.
        internal int ResidueCount { get; set; }

        internal string FailureMessage { get; set; }
        /// <summary>
        /// Clean needs both zero residue and no failure text; a null or empty message counts as
        /// none, so a report with only counts set is clean.
        /// </summary>
        internal bool IsClean => this.ResidueCount == 0 && string.IsNullOrEmpty(this.FailureMessage);

        // Wall-clock ms per named checkpoint.
        internal List<KeyValuePair<string, long>> PhaseMs { get; } = new List<KeyValuePair<string, long>>();

        internal long ElapsedMs { get; set; }

        // Wall-clock ms per surface rebuild during the rollback.
        internal List<KeyValuePair<string, long>> SurfaceRebuildMs { get; } = new List<KeyValuePair<string, long>>();

        // Wall-clock ms per slow feature line restore during the rollback.
        internal List<KeyValuePair<string, long>> SlowFeatureLineMs { get; } =
            new List<KeyValuePair<string, long>>();

        internal string DescribeTimings()
        {
            // Total always comes first, then phases, rebuilds and slow feature lines, each group
            // in insertion order. With nothing recorded the result is just "total=0ms".
            var parts = new List<string> { $"total={this.ElapsedMs}ms" };
            parts.AddRange(this.PhaseMs.Select(p => $"{p.Key}={p.Value}ms"));
            parts.AddRange(this.SurfaceRebuildMs.Select(s => $"rebuild[{s.Key}]={s.Value}ms"));
            parts.AddRange(this.SlowFeatureLineMs.Select(f => $"featureLine[{f.Key}]={f.Value}ms"));
            // Keys are written as-is, so a key containing a space splits visually across entries.
            return string.Join(" ", parts);
        }
    }
}
