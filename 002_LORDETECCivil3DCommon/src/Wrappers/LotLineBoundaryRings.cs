using System.Collections.Generic;
using System.Linq;
using static LORDETEC.Civil3D.Common.Wrappers.LotLineBoundaryOverlapMath;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Plan rings of closed boundary edges (grading limit, ponds, exclusions), read from the
    /// edges' nodes in order, for the exclusion trimmer.
    /// </summary>
    internal static class LotLineBoundaryRings
    {
        internal static List<IReadOnlyList<PlanPoint>> Of(global::Dtos.BlockLotElementsStructure? structure)
        {
            var rings = new List<IReadOnlyList<PlanPoint>>();
            foreach (var edge in (structure?.Item1 ?? new List<GeometryWrapperBase>()).OfType<EdgeWrapperBase>())
            {
                var ring = (edge.Nodes ?? new List<NodeWrapper>())
                    .Where(n => n?.OriginalPosition != null)
                    .Select(n => new PlanPoint(n.OriginalPosition.X, n.OriginalPosition.Y))
                    .ToList();
                // A repeated closing point is dropped; fewer than three points enclose nothing.
                if (ring.Count > 1 && ring[0].X == ring[ring.Count - 1].X && ring[0].Y == ring[ring.Count - 1].Y)
                    ring.RemoveAt(ring.Count - 1);
                if (ring.Count >= 3)
                    rings.Add(ring);
            }
            return rings;
        }
    }
}
