/*
 * Supports trimming lot segments against host curves by working in plan only: every point has its
 * Z dropped before it is compared or intersected. CollectPlanSegmentsFromHostCurve turns a host
 * line, polyline or other curve into flattened straight segments.
 * TryIntersectPlanLotWithHostSegments intersects a lot chord with those segments and accepts only
 * hits that lie on the lot chord. TryGetNonDegenerateChordEndpoints supplies a usable chord when a
 * curve's endpoints coincide, and IsPointOnSegment2d is the on-segment test both searches share.
 */
using System;
using System.Collections.Generic;
using global::Autodesk.AutoCAD.DatabaseServices;
using global::Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Host polyline/curve helpers for lot segment trims: Z-safe plan XY, segment extraction,
    /// plan-projected intersections, and non-degenerate chord sampling for sparse lines.
    /// </summary>
    internal static class XrefTrimIntersectionProxy
    {
        /// <summary>
        /// Drops Z instead of projecting along a view direction, so all geometry here lies on Z = 0
        /// and differences in elevation between host and lot cannot prevent a plan hit.
        /// </summary>
        internal static Point3d FlattenWorldToPlan(Point3d wcsPoint)
        {
            return new Point3d(wcsPoint.X, wcsPoint.Y, 0);
        }

        /// <summary>
        /// Collects plan-parallel segments from a host edge polyline or projected curve.
        /// Empty when the curve is degenerate in plan.
        /// </summary>
        internal static void CollectPlanSegmentsFromHostCurve(Curve c, List<(Point3d A, Point3d B)> segments)
        {
            // The list is cleared first, so the caller's list holds only this curve's segments and
            // stays empty on null input, on degenerate geometry or after any exception.
            segments.Clear();
            if (c == null) return;
            // Segments shorter than this are dropped. The 1e-8 floor takes over when the global
            // tolerance is tiny: a tolerance of 1e-10 gives 8e-10, so 1e-8 is used.
            double ptTol = Math.Max(1e-8, DocumentManager.GlobalEqualPointTolerance * 8.0);

            try
            {
                // Prefer real vertex segments for polylines; projected arcs/splines use sampling below.
                if (c is global::Autodesk.AutoCAD.DatabaseServices.Line ln)
                {
                    Point3d pa = FlattenWorldToPlan(ln.StartPoint);
                    Point3d pb = FlattenWorldToPlan(ln.EndPoint);
                    if (pa.DistanceTo(pb) >= ptTol)
                        segments.Add((pa, pb));
                    return;
                }

                if (c is global::Autodesk.AutoCAD.DatabaseServices.Polyline pline)
                {
                    int n = pline.NumberOfVertices;
                    if (n >= 2)
                    {
                        // Only vertex positions are read, so a bulged polyline segment is
                        // represented by the straight chord between its vertices, and zero-length
                        // pieces between repeated vertices are skipped.
                        for (int i = 0; i < n - 1; i++)
                        {
                            Point3d a = FlattenWorldToPlan(pline.GetPoint3dAt(i));
                            Point3d b = FlattenWorldToPlan(pline.GetPoint3dAt(i + 1));
                            if (a.DistanceTo(b) >= ptTol)
                                segments.Add((a, b));
                        }
                        // The segment from the last vertex back to the first is added only for
                        // closed polylines with at least three vertices, because with two vertices
                        // it would repeat the only segment.
                        if (pline.Closed && n >= 3)
                        {
                            Point3d a = FlattenWorldToPlan(pline.GetPoint3dAt(n - 1));
                            Point3d b = FlattenWorldToPlan(pline.GetPoint3dAt(0));
                            if (a.DistanceTo(b) >= ptTol)
                                segments.Add((a, b));
                        }
                        // If every vertex pair was shorter than the tolerance, control falls
                        // through, so the polyline still gets a single chord from sampling.
                        if (segments.Count > 0) return;
                    }
                }

                // Any other curve becomes one chord. Its points are flattened only after they are
                // chosen, so a chord that is long in 3D but vertical in plan is rejected by the
                // check below.
                if (TryGetNonDegenerateChordEndpoints(c, out Point3d ca, out Point3d cb))
                {
                    Point3d p1 = FlattenWorldToPlan(ca);
                    Point3d p2 = FlattenWorldToPlan(cb);
                    if (p1.DistanceTo(p2) >= ptTol)
                        segments.Add((p1, p2));
                }
            }
            catch
            {
                segments.Clear();
            }
        }

        /// <summary>
        /// Projects p onto the line through the segment and accepts it when the parameter t is
        /// within [-tol, 1 + tol] and the perpendicular distance is at most 16 × tol. Here tol
        /// bounds t as a fraction of the segment length, not as a distance. Example: segment
        /// (0,0)-(10,0), p = (5, 0.001) and tol = 1e-4 give t = 0.5 and a distance of 0.001 ≤
        /// 0.0016, so the result is true. A segment shorter than tol returns false.
        /// </summary>
        internal static bool IsPointOnSegment2d(Point3d p, Point3d segA, Point3d segB, double tol)
        {
            double vx = segB.X - segA.X;
            double vy = segB.Y - segA.Y;
            double lenSq = vx * vx + vy * vy;
            if (lenSq < tol * tol) return false;

            double t = ((p.X - segA.X) * vx + (p.Y - segA.Y) * vy) / lenSq;
            if (t < -tol || t > 1 + tol) return false;

            double cx = segA.X + t * vx;
            double cy = segA.Y + t * vy;
            double dist = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
            return dist <= tol * 16;
        }

        /// <summary>
        /// Tries a short plan line against every host segment; requires the point to lie on the lot chord (not only the host segment).
        /// </summary>
        internal static bool TryIntersectPlanLotWithHostSegments(
            Point3d lotWcsA,
            Point3d lotWcsB,
            IReadOnlyList<(Point3d A, Point3d B)> hostPlanSegs,
            out Point3d hitPlanWcs)
        {
            hitPlanWcs = default;
            if (hostPlanSegs == null || hostPlanSegs.Count == 0) return false;

            Point3d fa = FlattenWorldToPlan(lotWcsA);
            Point3d fb = FlattenWorldToPlan(lotWcsB);
            // Uses half the multiplier applied when the segments were collected. Lot chords and
            // host segments shorter than this are ignored.
            double lotEdgeTol = Math.Max(1e-8, DocumentManager.GlobalEqualPointTolerance * 4.0);
            if (fa.DistanceTo(fb) < lotEdgeTol) return false;

            // One temporary Line over the flattened lot chord is reused for every host segment and
            // disposed when the search ends.
            using (var layer = new global::Autodesk.AutoCAD.DatabaseServices.Line(fa, fb))
            {
                // Pass 0 intersects each host segment within both operands only, and pass 1
                // repeats the loop over all segments with both lines extended. Each pass fills pts
                // only in its own branch, so the other loop in that pass sees an empty collection.
                // The first hit lying on the lot chord is returned, so segment order decides
                // between several hits.
                for (int pass = 0; pass < 2; pass++)
                foreach (var seg in hostPlanSegs)
                {
                    Point3d sa = seg.A;
                    Point3d sb = seg.B;
                    if (sa.DistanceTo(sb) < lotEdgeTol) continue;

                    const Intersect plane = Intersect.OnBothOperands;

                    using (var hostLine = new global::Autodesk.AutoCAD.DatabaseServices.Line(sa, sb))
                    using (var pts = new Point3dCollection())
                    {
                        // Exact crossings within both segments are tried first, for every host
                        // segment. The extended pass runs only when none of them lies on the lot chord.
                        if (pass == 0)
                            layer.IntersectWith(hostLine, plane, pts, IntPtr.Zero, IntPtr.Zero);
                        for (int i = 0; i < pts.Count; i++)
                        {
                            Point3d x = FlattenWorldToPlan(pts[i]);
                            if (IsPointOnSegment2d(x, fa, fb, lotEdgeTol))
                            {
                                hitPlanWcs = x;
                                return true;
                            }
                        }

                        pts.Clear();
                        // Extended hits may lie beyond the ends of the host segment. This lets a
                        // lot chord that stops short of a host line, or runs past it, still find
                        // it, but the hit must lie on the lot chord itself.
                        if (pass == 1)
                            layer.IntersectWith(hostLine, Intersect.ExtendBoth, pts, IntPtr.Zero, IntPtr.Zero);
                        for (int i = 0; i < pts.Count; i++)
                        {
                            Point3d x = FlattenWorldToPlan(pts[i]);
                            if (IsPointOnSegment2d(x, fa, fb, lotEdgeTol))
                            {
                                hitPlanWcs = x;
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Endpoints are not enough on synthetic sparse lines (e.g. 0,0 -> 200,0); sample interior parameters.
        /// </summary>
        internal static bool TryGetNonDegenerateChordEndpoints(Curve c, out Point3d a, out Point3d b)
        {
            // The out points are written during the search, so after a false return they may hold
            // the last sampled pair and should not be used.
            a = default;
            b = default;
            if (c == null) return false;

            double ptTol = Math.Max(1e-8, DocumentManager.GlobalEqualPointTolerance * 8.0);
            try
            {
                a = c.StartPoint;
                b = c.EndPoint;
                // Open curves usually succeed here. A closed curve whose start and end coincide
                // goes on to interior sampling.
                if (a.DistanceTo(b) >= ptTol) return true;

                double sp = c.StartParam;
                double span = c.EndParam - sp;
                // A zero or negative parameter span leaves nothing to sample.
                if (span <= 1e-14) return false;

                // Pairs are tried in the order (0.1, 0.25), (0.1, 0.4) … (0.75, 0.9), 15 pairs in
                // all, and the first pair at least ptTol apart is returned. For a circle with
                // parameters 0 to 2π, the first pair already gives two distinct points.
                double[] fracs = { 0.1, 0.25, 0.4, 0.6, 0.75, 0.9 };
                for (int i = 0; i < fracs.Length; i++)
                {
                    for (int k = i + 1; k < fracs.Length; k++)
                    {
                        double pa = sp + span * fracs[i];
                        double pb = sp + span * fracs[k];
                        a = c.GetPointAtParameter(pa);
                        b = c.GetPointAtParameter(pb);
                        if (a.DistanceTo(b) >= ptTol) return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged with the exception message and reported as false instead of
                // being thrown.
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints",
                    "Chord endpoint sampling failed.",
                    new Dictionary<string, object> { { "Message", ex.Message } });
            }

            return false;
        }
    }
}
