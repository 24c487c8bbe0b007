/*
 * Checks AutoCAD and Civil 3D curves before other curve code works on them, and tests simple
 * geometric relations between curves. IsCurveGeometryUsable only needs a live, unerased object, so
 * a curve outside any database passes; IsCurveUsable also needs a valid database id, a supported
 * type and a length above the global equal-point tolerance. IsPointOnCurve uses the geometry
 * check, then projects a point onto the curve and returns the projection with its distance along
 * the curve, or null on any failure. PolylineCanJoin and DoExtentsOverlap compare endpoints and
 * bounding boxes within a tolerance.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace Utils.CurveUtils;

// Inside the namespace, so that FeatureLine is the Civil type and not the namespace Utils.FeatureLine.
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;
// ReSharper disable once InconsistentNaming
// ReSharper disable once IdentifierTypo
public class Checker
{
    /// <summary>
    /// Slack for the end-bounds check in IsPointOnCurve only; the off-curve gap there uses the
    /// separate tolerance parameter.
    /// </summary>
    private const double DEFAULT_TOLERANCE = 1e-08;

    // ReSharper disable InconsistentNaming
    // ReSharper disable once IdentifierTypo
    public static bool IsSupportedCurve(Curve curve)
    {
        // FeatureLine is the Civil type through the alias above; every other Curve subtype, such
        // as Spline or Ellipse, gives false.
        return curve is Line || curve is Arc || curve is Circle ||
               curve is Polyline || curve is Polyline2d || curve is Polyline3d ||
               curve is ParcelSegment || curve is FeatureLine;
    }

    public static bool IsCurveGeometryUsable(Curve? curve)
    {
        if (curve == null || curve.IsDisposed) return false;
        // A curve not yet added to a database has a null ObjectId, yet its geometry can still be
        // queried, so it counts as usable.
        if (curve.ObjectId.IsNull)
            return true;
        return curve.ObjectId.IsValid && !curve.IsErased;
    }

    public static bool IsCurveUsable(Curve? curve)
    {
        // Unlike IsCurveGeometryUsable, a curve with a null ObjectId is rejected here, so only
        // database-resident curves of a supported type pass.
        if (curve == null || curve.IsDisposed || curve.IsErased || curve.ObjectId.IsErased ||
            curve.ObjectId.IsNull || !curve.ObjectId.IsValid || !IsSupportedCurve(curve))
            return false;
        try
        {
            var startParam = curve.StartParam;
            var endParam = curve.EndParam;

            // Length is the difference between the distances at the end and start parameters; any
            // exception from these queries makes the curve unusable.
            var length = curve.GetDistanceAtParameter(endParam) - curve.GetDistanceAtParameter(startParam);
            if (length < DocumentManager.GlobalEqualPointTolerance) return false;
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null on every failure path rather than throwing; the default tolerance of 1e-06
    /// bounds the gap between the point and its projection.
    /// </summary>
    public static (Point3d Point, double ParamDistance)? IsPointOnCurve(Curve? curve, Point3d point, bool extendEnds = false, double tolerance = 1e-06)
    {
        if (curve == null) return null;
        try
        {
            if (!IsCurveGeometryUsable(curve))
            {
                return null;
            }

            Point3d closestPoint;
            try
            {
                // With extendEnds true the projection may fall on the curve's extension past its
                // ends.
                closestPoint = curve.GetClosestPointTo(point, extendEnds);
            }
            catch (AccessViolationException)
            {
                GradingFeatureLinesLogger.Debug("\nAccessViolationException in GetClosestPointTo");
                return null;
            }
            catch
            {
                return null;
            }

            // Check if the closest point is actually close to our test point
            if (point.DistanceTo(closestPoint) > tolerance)
            {
                // With the default tolerance, a point 2e-06 away from its projection gives null.
                return null;
            }

            // Get the distance parameter for the closest point
            double distanceAtClosest;
            try
            {
                distanceAtClosest = curve.GetDistAtPoint(closestPoint);
            }
            catch
            {
                return null;
            }

            // Get the start and end distance parameters for the curve
            var curveStartDist = curve.GetDistanceAtParameter(curve.StartParam);
            var curveEndDist = curve.GetDistanceAtParameter(curve.EndParam);

            // If extendEnds is false, check if the distance is within the curve bounds
            if (!extendEnds)
            {
                // Allows 1e-08 of rounding past either end: for distances 0 to 10, 10.000000005
                // passes and 10.0001 gives null.
                if (distanceAtClosest < curveStartDist - DEFAULT_TOLERANCE || 
                    distanceAtClosest > curveEndDist + DEFAULT_TOLERANCE)
                {
                    return null;
                }
            }

            // If we get here, the point is on the curve
            return (closestPoint, distanceAtClosest);
        }
        catch 
        {
            // Also catches failures from the GetDistanceAtParameter calls above.
            return null;
        }
    }

    /// <summary>
    /// True when an endpoint pair matches within tolerance and fewer than two of poly1's vertices
    /// match poly2's endpoints. For poly1 A-B-C, poly2 from C to D gives a count of 1 (true); poly2
    /// from C to A gives 2 (false).
    /// </summary>
    public static bool PolylineCanJoin(Polyline poly1, Polyline poly2, double tolerance)
    {
        var exactComparer = new CustomPoint3dComparer(tolerance, false);

        var poly1Start = new Point3dWrapper(poly1.StartPoint.X, poly1.StartPoint.Y, poly1.StartPoint.Z);
        var poly1End = new Point3dWrapper(poly1.EndPoint.X, poly1.EndPoint.Y, poly1.EndPoint.Z);
        var poly2Start = new Point3dWrapper(poly2.StartPoint.X, poly2.StartPoint.Y, poly2.StartPoint.Z);
        var poly2End = new Point3dWrapper(poly2.EndPoint.X, poly2.EndPoint.Y, poly2.EndPoint.Z);

        var hasMatchingEndpoint = exactComparer.Equals(poly1Start, poly2Start) ||
                                  exactComparer.Equals(poly1Start, poly2End) ||
                                  exactComparer.Equals(poly1End, poly2Start) ||
                                  exactComparer.Equals(poly1End, poly2End);

        // Check for intersections between polylines (internal vertices)
        var poly1Vertices = poly1.NumberOfVertices;
        var intersectionCount = 0;
        // Every vertex counts, including poly1's own endpoints, so a plain end-to-start join
        // yields a count of 1.
        for (var i = 0; i < poly1Vertices; i++)
        {
            var vertex = poly1.GetPoint3dAt(i);
            var vertexWrapper = new Point3dWrapper(vertex.X, vertex.Y, vertex.Z);
            if (exactComparer.Equals(vertexWrapper, poly2Start) || exactComparer.Equals(vertexWrapper, poly2End))
            {
                intersectionCount++;
            }
        }

        return hasMatchingEndpoint && intersectionCount < 2;
    }

    /// <summary>
    /// The boxes overlap when their intervals overlap on all three axes, each widened by the global
    /// tolerance. With tolerance 0.001, X ranges 0..5 and 5.0005..8 count as overlapping.
    /// </summary>
    internal static bool DoExtentsOverlap(Extents3d extents1, Extents3d extents2)
    {
        var tolerance = DocumentManager.GlobalEqualPointTolerance;
        if (extents1.MinPoint.X <= extents2.MaxPoint.X + tolerance &&
            extents1.MaxPoint.X >= extents2.MinPoint.X - tolerance &&
            extents1.MinPoint.Y <= extents2.MaxPoint.Y + tolerance &&
            extents1.MaxPoint.Y >= extents2.MinPoint.Y - tolerance &&
            extents1.MinPoint.Z <= extents2.MaxPoint.Z + tolerance &&
            extents1.MaxPoint.Z >= extents2.MinPoint.Z - tolerance)
            return true;

        return false;
    }
}
