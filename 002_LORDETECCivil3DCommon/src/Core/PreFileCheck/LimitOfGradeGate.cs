/*
 * Turns Limit of Grade layer edges into plan (X, Y) rings and tests points against them.
 * BuildRings returns the ring list and an availability flag, and callers pass that list to
 * IsInsideAny, which reports whether a point lies in any ring within a tolerance.
 */
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck;

/// <summary>
/// The Limit of Grade rings that gate the pass. <see cref="BuildRings"/> keeps only closed rings
/// and skips any ring that is not closed.
/// </summary>
internal static class LimitOfGradeGate
{
    public static List<List<(double X, double Y)>> BuildRings(PreFileCheckContext context, out bool gateAvailable)
    {
        var rings = new List<List<(double X, double Y)>>();
        // A null context, a missing layer or a missing first item yields an empty sequence, so no
        // rings come back and gateAvailable is false.
        var edges = context?.Elements?.GetLayerElement(LayerManager.LIMIT_OF_GRADE_JSON_NAME)
            ?.Item1?.OfType<EdgeWrapperBase>() ?? Enumerable.Empty<EdgeWrapperBase>();

        foreach (var edge in edges)
        {
            var nodes = edge?.Nodes;
            if (nodes == null || nodes.Count < 3) continue;

            var ring = new List<(double X, double Y)>(nodes.Count);
            foreach (var node in nodes)
            {
                var position = node?.OriginalPosition;
                // One node without a position discards the whole edge rather than leaving a gap in
                // the ring.
                if (position == null) { ring = null; break; }
                ring.Add((position.X, position.Y));
            }
            if (ring == null || ring.Count < 3) continue;

            // Same closure predicate NotCorrectlyClosedStrategy accepts, nothing looser.
            var closed = edge is PolyEdgeWrapperClosed
                         || PlanClosureMath.ArePlanCoincident(
                             ring[0].X,
                             ring[0].Y,
                             ring[ring.Count - 1].X,
                             ring[ring.Count - 1].Y,
                             DocumentManager.ClosedRingEqualPointTolerance);
            if (!closed) continue;

            rings.Add(ring);
        }

        // False when no edge produced a closed ring, for example a layer holding only open
        // polylines.
        gateAvailable = rings.Count > 0;
        return rings;
    }

    public static bool IsInsideAny(
        List<List<(double X, double Y)>> rings,
        double x,
        double y,
        double tolerance)
    {
        // A null or empty ring list means no point is inside.
        if (rings == null) return false;
        foreach (var ring in rings)
        {
            if (PlanPolygonContainment.Contains(ring, x, y, tolerance)) return true;
        }
        return false;
    }
}
