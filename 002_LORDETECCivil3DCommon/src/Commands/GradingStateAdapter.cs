/*
 * Presents the static per-key collections of GradingStateManager through IGradingStateProvider as
 * dictionaries of handle lists. Every property read builds new dictionaries and lists. A returned
 * value is therefore a snapshot that later changes in the manager do not reach, and each read
 * costs a full copy.
 */
using Commands.Production;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Production <see cref="IGradingStateProvider"/> backed by the static
    /// <see cref="GradingStateManager"/> collections.
    /// </summary>
    internal sealed class GradingStateAdapter : IGradingStateProvider
    {
        public IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> SetbackFeatureLines
            => ToHandleDict(GradingStateManager.SetbackFeatureline, fl => fl.ToFeatureLineHandle());

        public IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> SetbackLabels
            => ToHandleDict(GradingStateManager.SetbackLabels, id => id.ToEntityHandle());

        public IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> SwalesFeatureLines
            => ToHandleDict(GradingStateManager.SwalesFeatureline, fl => fl.ToFeatureLineHandle());

        public IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> WallLabels
            => ToHandleDict(GradingStateManager.WallLabels, id => id.ToEntityHandle());

        public IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> CurbFeatureLines
            => ToHandleDict(GradingStateManager.CurbsFeatureline, fl => fl.ToFeatureLineHandle());

        /// <summary>
        /// Does nothing when DrainagePoints is null.
        /// </summary>
        public void ClearDrainagePoints() => GradingStateManager.DrainagePoints?.Clear();

        /// <summary>
        /// Keeps each key as it is and converts its list element by element in order, so the copy
        /// holds the same keys and list lengths as the source.
        /// </summary>
        private static IReadOnlyDictionary<string, IReadOnlyList<THandle>> ToHandleDict<TSource, THandle>(
            IDictionary<string, List<TSource>> source,
            System.Func<TSource, THandle> convert)
        {
            return source.ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<THandle>)kv.Value.Select(convert).ToList());
        }
    }
}
