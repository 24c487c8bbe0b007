using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using LORDETEC.Civil3D.Common.Managers;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Math = System.Math;

namespace LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    internal static class HangSideResolver
    {
        // =====================================================================
        // HELPER 1 — Is the split param AT the curve's start or end?
        // =====================================================================
        /// <summary>
        /// Returns true when <paramref name="intersectionParam"/> is the curve's own endpoint
        /// param — meaning the split produced a degenerate (zero-length) half-piece.
        /// </summary>
        public static bool IsSplitParameterAtCurveEnd(Curve curve, double intersectionParam)
        {
            double s = curve.StartParam;
            double e = curve.EndParam;
            double range = e - s;
            // The tolerance scales with the parameter range but never drops below 1e-9, so a range
            // of 1000 gives 1e-6 and a range of 0.5 gives 1e-9.
            double tol = Math.Max(1e-9, range * 1e-9);
            // A split within tolerance of either end counts, since splitting there leaves one
            // piece of zero length.
            return Math.Abs(intersectionParam - e) <= tol
                || Math.Abs(intersectionParam - s) <= tol;
        }

        // =====================================================================
        // HELPER 2 — Which of two split pieces is the "bigger" principal?
        // =====================================================================

        /// <summary>
        /// Given the two curves produced by splitting a target curve at the
        /// intersection point (seg1 = portion from start→split, seg2 = portion
        /// from split→end), return whichever half ends up as the final kept
        /// curve after any degenerate half is removed.
        ///
        /// Priority:
        ///   1. Arc-length — larger half kept (catches the "sliver / principal"
        ///      case where the split produces one tiny and one big piece).
        ///   2. Hang-side tiebreaker — when lengths are equal (tangent/symmetric
        ///      case) the candidate whose midpoint is farthest from the hanging
        ///      endpoint is kept, because that side is the physical "principal".
        /// </summary>
        public static Curve PickSegmentToKeepAfterSplit(Curve seg1, Curve seg2)
        {
            // With no hang reference only length decides, and equal lengths keep seg1.
            return PickSegmentToKeepAfterSplit(
                seg1,
                seg2,
                null);
        }

        public static Curve PickSegmentToKeepAfterSplit(Curve seg1, Curve seg2,
                                                         Point3d? hangReferenceInCurveSpace)
        {
            // Null for one piece keeps the other, and both null returns null.
            if (seg1 is null) return seg2;
            if (seg2 is null) return seg1;

            double len1 = global::Utils.Length.GetCurveLength(seg1);
            double len2 = global::Utils.Length.GetCurveLength(seg2);
            double maxLen = Math.Max(len1, len2);
            // Tolerance for "lengths are effectively equal"
            double lenTol = Math.Max(1e-8, maxLen * 1e-12);

            bool lengthsDiffer = Math.Abs(len1 - len2) > lenTol;

            // Only invoke the hang-side tiebreaker when lengths are TRULY equal
            // (within tight relative tolerance).
            if (lengthsDiffer)
            {
                // Ties keep seg1, so with equal lengths the start-side piece is preferred.
                if (len1 >= len2)
                    return seg1;
                else
                    return seg2;
            }

            // Lengths are equal → if we have no hang reference, fall back to length.
            if (!hangReferenceInCurveSpace.HasValue)
            {
                if (len1 >= len2)
                    return seg1;
                else
                    return seg2;
            }

            // Lengths are equal AND we have a hang reference → the candidate
            // FARTHER from the hanging endpoint is the principal side.
            Point3d hangInCS = hangReferenceInCurveSpace.Value;
            Point3d mid1 = GetCurveMidPointParameterSpace(seg1);
            Point3d mid2 = GetCurveMidPointParameterSpace(seg2);

            double d1 = mid1.DistanceTo(hangInCS);
            double d2 = mid2.DistanceTo(hangInCS);

            // Midpoint distances closer than this are treated as a tie so floating-point noise
            // cannot flip the choice between mirror-image pieces.
            double eqTol = Math.Max(DocumentManager.GlobalEqualPointTolerance * 8.0, 1e-8);
            if (Math.Abs(d1 - d2) < eqTol)
            {
                // Truly symmetric (bowtie, perfectly mirror-image candidates) → fall back to length.
                if (len1 >= len2)
                    return seg1;
                else
                    return seg2;
            }

            // The piece whose midpoint is farther from the hang reference is kept, and exact
            // equality keeps seg1.
            if (d1 >= d2)
                return seg1;
            else
                return seg2;
        }

        // =========================================================================
        // Helper for param-space midpoint
        // =========================================================================
        private static Point3d GetCurveMidPointParameterSpace(Curve c)
        {
            double start = c.StartParam;
            double end = c.EndParam;
            // This is the parameter midpoint, which on a curve with uneven parameterisation need
            // not be the arc-length midpoint.
            double mid = start + (end - start) * 0.5;

            try
            {
                return c.GetPointAtParameter(mid);
            }
            catch (Exception)
            {
                // Fallback: midpoint of the chord
                return c.StartPoint + (c.EndPoint - c.StartPoint) * 0.5;
            }
        }

        /// <summary>
        /// Decides whether extension should grow the curve FROM its start or FROM its end,
        /// when the intersection lands beyond the curve's parameter range.
        ///
        /// Priority:
        ///   1. Without a hang reference — the endpoint whose parameter is closer
        ///      to the intersection is used.
        ///   2. With a hang reference — distances from the hanging endpoint to the
        ///      semantic start/end (or the curve's own start/end when those are
        ///      not given) decide; the side closer to the hanging endpoint is
        ///      extended. When both distances are tied, the parameter comparison
        ///      is used.
        /// </summary>
        public static bool ResolveExtendFromStart(
            Curve curve,
            Point3d intersectionPointInCurveSpace,
            Point3d? hangReferenceInSameSpaceAsCurve,
            Point3d? semanticStartInSameSpaceAsCurve,
            Point3d? semanticEndInSameSpaceAsCurve)
        {
            // Step 1 — param-space distance
            Point3d closest = curve.GetClosestPointTo(intersectionPointInCurveSpace, false);

            // Because GetClosestPointTo is called without extension, a point beyond the range
            // clamps onto the curve, so its parameter lands at or near the endpoint the
            // intersection lies past.
            double closestParam = curve.GetParameterAtPoint(closest);
            double startParam = curve.StartParam;
            double endParam = curve.EndParam;

            double paramDistToStart = Math.Abs(closestParam - startParam);
            double paramDistToEnd = Math.Abs(closestParam - endParam);
            // No hang reference → strict comparison.
            if (!hangReferenceInSameSpaceAsCurve.HasValue)
                return paramDistToStart <= paramDistToEnd;

            Point3d hangIn = hangReferenceInSameSpaceAsCurve.Value;

            // Choose semantic distance reference: prefer the semantic start + end,
            // fall back to the curve's own endpoints if they are not given.
            double dHangStart, dHangEnd;
            // Semantic points are used only when both are given, because one semantic point paired
            // with one curve endpoint would compare unrelated references.
            if (semanticStartInSameSpaceAsCurve.HasValue && semanticEndInSameSpaceAsCurve.HasValue)
            {
                dHangStart = hangIn.DistanceTo(semanticStartInSameSpaceAsCurve.Value);
                dHangEnd = hangIn.DistanceTo(semanticEndInSameSpaceAsCurve.Value);
            }
            else
            {
                dHangStart = hangIn.DistanceTo(curve.StartPoint);
                dHangEnd = hangIn.DistanceTo(curve.EndPoint);
            }

            // If hang-distance discriminates clearly, use it.
            double hangTol = Math.Max(DocumentManager.GlobalEqualPointTolerance * 8.0, 1e-8);
            if (Math.Abs(dHangStart - dHangEnd) >= hangTol)
            {
                // The extra hangTol margin means a start-side lead of exactly hangTol still
                // resolves to the end, so the start wins only when it is strictly more than the
                // tolerance closer.
                return dHangStart + hangTol < dHangEnd;
            }

            // Tied — closer param wins.
            return paramDistToStart <= paramDistToEnd;
        }

        // ====================================================================
        // HELPER 4 — Snap a processed point to a nearby endpoint
        // ====================================================================

        /// <summary>
        /// If <paramref name="point"/> is within 0.001 units of either endpoint of
        /// <paramref name="target"/>, snap it exactly to that endpoint.
        /// Eliminates floating-point drift so the output geometry is clean.
        /// </summary>
        public static Point3d SnapToNearbyEndpoint(Point3d point, Curve target)
        {
            if (target is null) return point;

            const double snapTol = 1e-3;
            Point3d best = point;
            // Starting bestDist at snapTol limits snapping to within 0.001, and the end point is
            // tested second with <=, so on a curve shorter than the tolerance an equally near end
            // point wins over the start.
            double bestDist = snapTol;

            try
            {
                double d0 = point.DistanceTo(target.StartPoint);
                if (d0 <= bestDist) { bestDist = d0; best = target.StartPoint; }

                double d1 = point.DistanceTo(target.EndPoint);
                if (d1 <= bestDist) { bestDist = d1; best = target.EndPoint; }
            }
            catch (Exception)
            {
                // point/endpoint access can throw on disposed entities
                return point;
            }

            return best;
        }
    }
}
