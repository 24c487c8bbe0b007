using System;
using System.Collections.Generic;

using static LORDETEC.Civil3D.Common.Wrappers.LotLineBoundaryContainmentMath;
using static LORDETEC.Civil3D.Common.Wrappers.LotLineBoundaryOverlapMath;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// The union of a corridor's closed exclusion rings, held as one shared
    /// representation.
    ///
    /// Anything that asks "is this location inside the exclusion?" works off
    /// this one type rather than each re-collecting every ring, so the answer
    /// is identical for every caller by construction.
    /// </summary>
    public sealed class LimitOfExclusionZones
    {
        /// <summary>
        /// Rings are kept by reference, never copied; callers must not mutate a ring after handing
        /// it in.
        /// </summary>
        private readonly List<IReadOnlyList<PlanPoint>> _rings = new List<IReadOnlyList<PlanPoint>>();

        /// <summary>A point this close to a ring's boundary is on the boundary: 1mm at metre scale.</summary>
        public const double BoundaryTolerance = 0.001;

        public LimitOfExclusionZones(IEnumerable<IReadOnlyList<PlanPoint>> rings)
        {
            // A null sequence gives an empty zone set, which is how None is built.
            if (rings == null) return;
            foreach (IReadOnlyList<PlanPoint> ring in rings)
            {
                // Null rings and rings with fewer than three points are dropped silently, because
                // they enclose no area.
                if (ring != null && ring.Count >= 3) _rings.Add(ring);
            }
        }

        /// <summary>The reserved limit layers, matched by name without regard to case.</summary>
        private static readonly HashSet<string> LimitLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "limit_of_exclusion",
            "limit_of_grade",
        };

        /// <summary>Layers whose geometry forms closed rings: a pond's top of bank, a basin.</summary>
        private static readonly HashSet<string> RingLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "pond_top_of_bank",
            "basin",
        };

        /// <summary>
        /// True for every layer except the reserved limit layers.
        /// </summary>
        public static bool IsExcludedLayer(string jsonLayerName) => !LimitLayers.Contains(jsonLayerName ?? string.Empty);

        /// <summary>
        /// A cut layer is any non-limit layer that is not a ring layer. A null name is treated as
        /// the empty string, so it counts as a cut layer.
        /// </summary>
        public static bool IsCutLayer(string jsonLayerName) => IsExcludedLayer(jsonLayerName) && !RingLayers.Contains(jsonLayerName ?? string.Empty);

        /// <summary>
        /// Shared empty instance: Contains and ContainsAll always return false on it.
        /// </summary>
        public static readonly LimitOfExclusionZones None = new LimitOfExclusionZones(null);

        public int Count => _rings.Count;

        public bool IsEmpty => _rings.Count == 0;

        /// <summary>
        /// True when the point is inside the union of all rings and farther than
        /// <see cref="BoundaryTolerance"/> from every ring edge.
        /// </summary>
        public bool Contains(double x, double y)
        {
            // With no rings nothing is inside, and the distance scan is skipped.
            if (_rings.Count == 0) return false;
            PlanPoint point = new PlanPoint(x, y);
            // Within tolerance of any edge it is on the boundary, not inside it.
            return DistanceToNearestRingEdge(point, _rings) > BoundaryTolerance
                && IsInsideAnyRing(point, _rings, 0.0);
        }

        /// <summary>
        /// True when every one of the points is inside the union of all rings.
        /// An empty sequence is not contained.
        /// </summary>
        public bool ContainsAll(IEnumerable<PlanPoint> points)
        {
            if (_rings.Count == 0 || points == null) return false;
            // Tracks whether at least one point was seen, so an empty sequence returns false
            // instead of a vacuous true.
            bool any = false;
            foreach (PlanPoint point in points)
            {
                // A point on a boundary within tolerance fails Contains, so one such point makes
                // the whole set not contained.
                if (!Contains(point.X, point.Y)) return false;
                any = true;
            }
            return any;
        }
    }
}
