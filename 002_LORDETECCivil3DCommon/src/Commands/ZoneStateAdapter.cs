/*
 * Exposes the per-export collections of ZoneStateManager through IZoneStateProvider. Each property
 * read copies them into new dictionaries and lists, so callers get snapshots. ClearZoneState
 * forwards to ClearForExport.
 */
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Production <see cref="IZoneStateProvider"/> backed by the singleton
    /// <see cref="ZoneStateManager"/>.
    /// </summary>
    internal sealed class ZoneStateAdapter : IZoneStateProvider
    {
        public IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> ZoneFeatureLines
            => ZoneStateManager.ZoneFeaturelines.ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<FeatureLineHandle>)kv.Value.ToList());

        public IReadOnlyDictionary<string, IReadOnlyList<ZonePoint>> ZoneCogoPoints
            => ZoneStateManager.ZoneCogoPoints.ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<ZonePoint>)kv.Value.ToList());

        public IReadOnlyDictionary<string, int> ZoneExpectedCountAdjustments
            => ZoneStateManager.ZoneExpectedCountAdjustments.ToDictionary(kv => kv.Key, kv => kv.Value);

        /// <summary>
        /// Each surface is rebuilt as a new CadEntityHandle from its Tag, so the copy refers to the
        /// same underlying object.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> ZoneSurfaces
            => ZoneStateManager.ZoneSurfaces.ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<CadEntityHandle>)kv.Value.Select(h => new CadEntityHandle(h.Tag)).ToList());

        public void ClearZoneState(string exportName) => ZoneStateManager.ClearForExport(exportName);
    }
}
