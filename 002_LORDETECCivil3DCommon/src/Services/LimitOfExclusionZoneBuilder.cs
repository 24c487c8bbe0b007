using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    // Turn the limitOfExclusions polylines into planar keep-out rings (XY; Z is dropped).
    // Closed edges are read via Polyline.GetPoint2dAt + GetBulgeAt. An edge without a
    // usable Polyline falls back to its nodes' original XY. An edge yielding fewer than
    // 3 usable vertices emits no ring. Bulged spans are sampled at ArcSamples points on
    // the actual arc (start vertex included). Pure: no document transaction.
    public static class LimitOfExclusionZoneBuilder
    {
        // Chord count per bulged span.
        private const int ArcSamples = 16;

        /// <summary>
        /// Returns None for null or empty input, or when no closed edge yields a ring; open edges
        /// in the list are ignored.
        /// </summary>
        public static LimitOfExclusionZones Build(BlockLotElements elements)
        {
            var edges = elements?.LimitOfExclusions?.Item1;
            if (edges == null || edges.Count == 0)
                return LimitOfExclusionZones.None;

            var rings = new List<IReadOnlyList<LotLineBoundaryOverlapMath.PlanPoint>>();
            foreach (var edge in edges.OfType<PolyEdgeWrapperClosed>())
            {
                var ring = RingOf(edge);
                // Fewer than 3 vertices cannot enclose an area, so such rings are dropped.
                if (ring.Count >= 3)
                    rings.Add(ring);
            }

            return rings.Count == 0
                ? LimitOfExclusionZones.None
                : new LimitOfExclusionZones(rings);
        }

        private static List<LotLineBoundaryOverlapMath.PlanPoint> RingOf(EdgeWrapperBase edge)
        {
            Polyline? polyline = null;
            try
            {
                // The cached polyline may throw from the drawing API; that counts as no polyline
                // and the node fallback is used.
                polyline = edge.GetCachedPolyline();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                polyline = null;
            }

            var ring = new List<LotLineBoundaryOverlapMath.PlanPoint>();
            // Fewer than 3 polyline vertices also falls back to the nodes rather than returning a
            // short ring.
            if (polyline != null && !polyline.IsDisposed && polyline.NumberOfVertices >= 3)
            {
                try
                {
                    var n = polyline.NumberOfVertices;
                    for (var i = 0; i < n; i++)
                    {
                        var p = polyline.GetPoint2dAt(i);
                        ring.Add(new LotLineBoundaryOverlapMath.PlanPoint(p.X, p.Y));
                        // A vertex starts a span unless it is the last vertex of an open polyline.
                        var hasSpan = i < n - 1 || polyline.Closed;
                        if (hasSpan && polyline.GetBulgeAt(i) != 0.0)
                        {
                            // Sample the real arc between vertex i (already emitted) and
                            // vertex i+1.
                            for (var k = 1; k < ArcSamples; k++)
                            {
                                // Parameter i + k/16 walks the arc of span i; k runs 1 to 15, so
                                // with the start vertex each bulged span contributes 16 points and
                                // vertex i+1 comes from the next iteration.
                                var arc = polyline.GetPointAtParameter(i + (double)k / ArcSamples);
                                ring.Add(new LotLineBoundaryOverlapMath.PlanPoint(arc.X, arc.Y));
                            }
                        }
                    }

                    return ring;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // A failure partway through discards the partial ring so the node fallback
                    // starts empty.
                    ring.Clear();
                }
            }

            // No usable drawing geometry: the edge's original node positions, in order.
            var nodes = edge.Nodes ?? new List<NodeWrapper>();
            foreach (var node in nodes)
            {
                var position = node?.OriginalPosition;
                if (position != null)
                    ring.Add(new LotLineBoundaryOverlapMath.PlanPoint(position.X, position.Y));
            }

            return ring;
        }
    }
}
