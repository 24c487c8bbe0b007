/*
 * Holds per-export zone preparation state in four static dictionaries keyed by export name, shared
 * by every caller in the process. Reset empties all four at once, while ClearForExport drops one
 * export's entries and leaves other exports untouched.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// In-memory zone preparation state, keyed by export name: feature line
    /// handles, cogo points, expected-count adjustments and surface handles.
    /// </summary>
    public static class ZoneStateManager
    {
        public static Dictionary<string, List<FeatureLineHandle>> ZoneFeaturelines = new Dictionary<string, List<FeatureLineHandle>>();
        public static Dictionary<string, List<ZonePoint>> ZoneCogoPoints = new Dictionary<string, List<ZonePoint>>();
        public static Dictionary<string, int> ZoneExpectedCountAdjustments = new Dictionary<string, int>();
        public static Dictionary<string, List<SurfaceHandle>> ZoneSurfaces = new Dictionary<string, List<SurfaceHandle>>();

        public static void Reset()
        {
            ZoneFeaturelines.Clear();
            ZoneCogoPoints.Clear();
            ZoneExpectedCountAdjustments.Clear();
            ZoneSurfaces.Clear();
        }

        public static void ClearForExport(string exportName)
        {
            // A missing key does nothing, but a null exportName throws ArgumentNullException from
            // Dictionary.Remove.
            ZoneFeaturelines.Remove(exportName);
            ZoneCogoPoints.Remove(exportName);
            ZoneExpectedCountAdjustments.Remove(exportName);
            ZoneSurfaces.Remove(exportName);
        }
    }
}
