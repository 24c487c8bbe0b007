using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using System;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public static class MidPoint
    {
        /// <summary>
        /// Finds the point whose arc length from the start equals distance, by bisecting the
        /// parameter range; distances outside [0, length] are clamped.
        /// </summary>
        public static (Point3d point, double parameter) PointAtDistance(Curve c, double distance, double tol = 1e-9, int maxIter = 64)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
     
            // Total length is the distance at EndParam; a length at or below tol throws instead of
            // bisecting a degenerate range.
            double total = c.GetDistanceAtParameter(c.EndParam);
            if (total <= tol) throw new InvalidOperationException("Curve has zero length.");

            // Clamp to [0, total]
            double clamped = Math.Max(0.0, Math.Min(distance, total));

            double paramLo = c.StartParam;
            double paramHi = c.EndParam;

            // Early out at either end
            if (clamped <= tol)
            {
                return (c.GetPointAtParameter(paramLo), paramLo);
            }

            if (Math.Abs(total - clamped) <= tol)
            {
                return (c.GetPointAtParameter(paramHi), paramHi);
            }

            
            // Bisection assumes distance grows with parameter; each step halves the range, so 64
            // steps narrow it by 2^64.
            double tLo = paramLo, tHi = paramHi;
            // Returned if maxIter is 0 or less, since the loop body never runs.
            double tMid = 0.5 * (tLo + tHi);

            // Bisection in parameter space
            for (int i = 0; i < maxIter; i++)
            {
                double mid = 0.5 * (tLo + tHi);
                double distMid = c.GetDistanceAtParameter(mid);
                double err = distMid - clamped;

                if (Math.Abs(err) <= tol)
                { 
                    tMid = mid;
                    break;
                }

                if (distMid < clamped)
                    tLo = mid;
                else
                    tHi = mid;

                // When tol is never met, the last midpoint tried is returned; no error is raised.
                tMid = mid;
            }

            Point3d pt = c.GetPointAtParameter(tMid);
            return (pt, tMid);
        }

        /// <summary>
        /// Returns the point on the curve that's midway between
        /// its start and end points by curve‐length.
        /// </summary>
        public static Point3d GetMidpointByLength(Curve c)
        {
            if (c == null)
                throw new ArgumentNullException(nameof(c));

            // total length from StartParam to EndParam
            double totalLen = c.GetDistanceAtParameter(c.EndParam);
            // Uses the document tolerance, unlike PointAtDistance which uses its tol argument.
            if (totalLen <= DocumentManager.GlobalEqualPointTolerance)
                throw new InvalidOperationException("Curve has zero length.");

            // arc‐length at exactly halfway
            double halfLen = totalLen * 0.5;

            // walk along until you reach halfLen
            Point3d approx = c.GetPointAtDist(halfLen);

            // Snap exactly onto the curve (so the point lies precisely on the curve)
            return c.GetClosestPointTo(approx, false);
        }

        /// <summary>
        /// Computes a midpoint by curve length using bisection in parameter space.
        /// </summary>
        public static (Point3d pt, double param) MidPointByLength(Curve c, double tol = 1e-9, int maxIter = 64)
        { 
            // With a 10-unit curve, this seeks distance 5; the parameter is the unsnapped one, so
            // it can differ slightly from the snapped point.
            var (initPt, initParam) = PointAtDistance(c, c.GetDistanceAtParameter(c.EndParam) * 0.5, tol, maxIter);
            var snapped = c.GetClosestPointTo(initPt, extend: false);

            return (snapped, initParam);
        }



        /// <summary>
        /// Attempts to compute the point at the given distance along the curve.  
        /// Returns true on success; otherwise false.
        /// </summary>
        public static bool TryPointAtDistance(Curve c, double distance, out Point3d point, out double param, double tol = 1e-9, int maxIter = 64)
        {
            point = Point3d.Origin;
            param = 0.0;
            try
            {
                var result = PointAtDistance( c,  distance,  tol,  maxIter);
                point = result.point;
                param = result.parameter;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Non-curve entities and curves not longer than the document tolerance return false with
        /// pt at the origin.
        /// </summary>
        public static bool TryGetMidpointByLength(Entity e, out Point3d pt)
        {
            pt = Point3d.Origin;
            if (e is Curve c)
            {
                try
                {
                    double total = c.GetDistanceAtParameter(c.EndParam);
                    if (total <= DocumentManager.GlobalEqualPointTolerance)
                        return false;

                    double half = total * 0.5;
                    Point3d approx = c.GetPointAtDist(half);
                   
                    pt = c.GetClosestPointTo(approx, false);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Computes the midpoint of the overlap between two curves that are aligned with each other.
        /// Projects the overlap curve's endpoints onto the original curve and returns the point
        /// at the middle parameter between them.
        /// </summary>
        /// <param name="originalCurve">The original curve (reference curve) on which to find the midpoint.</param>
        /// <param name="overlapCurve">The overlap curve (aligned with the original) that defines the overlap region.</param>
        /// <param name="tolerance">Tolerance for geometric calculations. Default is 1e-9.</param>
        /// <returns>A Point3d representing the midpoint of the overlap region on the original curve.</returns>
        /// <exception cref="ArgumentNullException">Thrown when either curve is null.</exception>
        public static Point3d GetOverlapMidpointOnOriginalCurve(
            Curve originalCurve,
            Curve overlapCurve,
            double tolerance = 1e-9)
        {
            if (originalCurve == null)
                throw new ArgumentNullException(nameof(originalCurve));
            if (overlapCurve == null)
                throw new ArgumentNullException(nameof(overlapCurve));

            // Get the endpoints of the overlap curve
            Point3d overlapStart = overlapCurve.StartPoint;
            Point3d overlapEnd = overlapCurve.EndPoint;

            // Find the closest points on the original curve to the overlap endpoints
            Point3d originalPtAtOverlapStart = originalCurve.GetClosestPointTo(overlapStart, extend: false);
            Point3d originalPtAtOverlapEnd = originalCurve.GetClosestPointTo(overlapEnd, extend: false);

            // Get the parameters along the original curve for these points
            double paramAtOverlapStart = originalCurve.GetParameterAtPoint(originalPtAtOverlapStart);
            double paramAtOverlapEnd = originalCurve.GetParameterAtPoint(originalPtAtOverlapEnd);

            // Ensure proper ordering (in case the curves run in opposite directions)
            if (paramAtOverlapStart > paramAtOverlapEnd)
            {
                var temp = paramAtOverlapStart;
                paramAtOverlapStart = paramAtOverlapEnd;
                paramAtOverlapEnd = temp;
            }

            // Calculate the midpoint parameter along the overlap region
            double midParam = originalCurve.GetParameterAtDistance((originalCurve.GetDistanceAtParameter(paramAtOverlapStart) + originalCurve.GetDistanceAtParameter(paramAtOverlapEnd)) * 0.5);

            // Get the point at that parameter on the original curve
            Point3d midpointOnOriginal = originalCurve.GetPointAtParameter(midParam);

            // Snaps back onto the curve using the library's closest-point call.
            return originalCurve.GetClosestPointTo(midpointOnOriginal, extend: false);
        }

        /// <summary>
        /// Attempts to compute the midpoint of the overlapping region between two aligned curves.
        /// </summary>
        /// <param name="originalCurve">The original curve (reference curve).</param>
        /// <param name="overlapCurve">The overlap curve (aligned with the original).</param>
        /// <param name="pt">Output parameter receiving the overlap midpoint.</param>
        /// <param name="tolerance">Tolerance for geometric calculations. Default is 1e-9.</param>
        /// <returns>True if the midpoint was successfully calculated; false otherwise.</returns>
        public static bool TryGetOverlapMidpointOnOriginalCurve(
            Curve originalCurve,
            Curve overlapCurve,
            out Point3d pt,
            double tolerance = 1e-9)
        {
            pt = Point3d.Origin;

            try
            {
                pt = GetOverlapMidpointOnOriginalCurve(originalCurve, overlapCurve, tolerance);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
