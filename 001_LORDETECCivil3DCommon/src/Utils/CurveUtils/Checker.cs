using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Class providing geometric operations and validations for grading-related edges.
    /// </summary>
    public class Checker
    {
        /// <summary>
        /// Checks if the given curve is of a type that can be processed by the system.
        /// </summary>
        public static bool IsSupportedCurve(Curve curve)
        {
            // Only these types pass; Ellipse, Spline and other curves are rejected here and so
            // also fail IsCurveUsable.
            return curve is Line ||
                curve is Arc ||
                curve is Circle ||
                curve is Polyline ||
                curve is Polyline2d ||
                curve is Polyline3d ||
                curve is ParcelSegment ||
                curve is FeatureLine;
        }

        /// <summary>
        /// Checks only the minimal status required for curve geometry math.
        /// This is narrower than IsCurveUsable and does not apply higher-level
        /// edge suitability rules.
        /// </summary>
        public static bool IsCurveGeometryUsable(Curve curve)
        {
            if (curve == null || curve.IsDisposed)
            {
                return false;
            }

            // A curve with no ObjectId is an in-memory object not in any database, so the database
            // erase and validity checks below do not apply to it.
            if (curve.ObjectId.IsNull)
            {
                return true;
            }

            return curve.ObjectId.IsValid && !curve.IsErased;
        }

        /// <summary>
        /// Checks if a curve is in a valid state to be processed.
        /// This method verifies that the curve is not null, not disposed,
        /// has a valid object ID, is of a supported type, and has non-zero length.
        /// </summary>
        public static bool IsCurveUsable(Curve curve)
        {
            // Unlike IsCurveGeometryUsable, a curve with a null ObjectId is rejected here, so
            // in-memory curves are never usable for edges.
            if (curve == null ||
                curve.IsDisposed ||
                curve.IsErased ||
                curve.ObjectId.IsErased ||
                curve.ObjectId.IsNull ||
                !curve.ObjectId.IsValid)
            {
                return false;
            }

            if (!IsSupportedCurve(curve))
            {
                return false;
            }

            // Check minimum length
            try
            {
                double startParam = curve.StartParam;
                double endParam = curve.EndParam;

                // Length is taken as the distance span between the start and end parameters, so it
                // also holds for curves whose start distance is not zero.
                double startDist = curve.GetDistanceAtParameter(startParam);
                double endDist = curve.GetDistanceAtParameter(endParam);

                // A curve shorter than the global equal-point tolerance is treated as degenerate;
                // for a tolerance of 0.001, a 0.0005 long line is rejected.
                if (endDist - startDist < DocumentManager.GlobalEqualPointTolerance)
                {
                    return false;
                }
            }
            catch
            {
                // Any geometry exception while measuring, for example on a corrupt curve, counts
                // as unusable instead of reaching the caller.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if a point lies on a curve and returns the closest point on the curve if it does.
        /// </summary>
        public static (Point3d closestPoint, double distAtCurve)? IsPointOnCurve(Curve curve, Point3d point, bool extendEnds = false, double tolerance = 0.000001)
        {
            if (curve == null)
                return null;

            try
            {
                // Uses the narrower check so that in-memory curves, such as exploded segments or
                // converted polylines, can still be tested.
                if (!IsCurveGeometryUsable(curve))
                {
                    return null;
                }

                Point3d closestPoint;
                try
                {
                    // With extendEnds true the closest point may lie on the curve's extension past
                    // its ends.
                    closestPoint = curve.GetClosestPointTo(point, extendEnds);
                }
                catch (AccessViolationException)
                {
                    // AccessViolationException is caught in its own block so it is logged apart
                    // from the other failures, which return null silently.
                    GradingFeatureLinesLogger.Debug($"\nAccessViolationException in GetClosestPointTo");
                    return null;
                }
                catch
                {
                    return null;
                }

                // Check if the closest point is within the tolerance
                if (point.DistanceTo(closestPoint) > tolerance)
                {
                    return null;
                }
                double distAtCurve;
                try
                {
                    // GetDistAtPoint can throw for points on an extension, so that case returns
                    // null.
                    distAtCurve = curve.GetDistAtPoint(closestPoint);
                }
                catch
                {
                    return null;
                }

                double startDist = curve.GetDistanceAtParameter(curve.StartParam);
                double endDist = curve.GetDistanceAtParameter(curve.EndParam);

                if (!extendEnds)
                {
                    // The 1e-8 slack keeps points at the very ends from being rejected by rounding
                    // in GetDistAtPoint.
                    if (distAtCurve < startDist - 1e-8 || distAtCurve > endDist + 1e-8)
                    {
                        return null;
                    }
                }

                return (closestPoint, distAtCurve);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks if two polylines can be joined at their endpoints.
        /// </summary>
        public static bool PolylineCanJoin(Polyline poly1, Polyline poly2, double tolerance)
        {
            // The false argument is passed to CustomPoint3dComparer unchanged; the same comparer
            // and tolerance decide both the end matches and the vertex count.
            var comparer = new CustomPoint3dComparer(tolerance, false);

            var p1 = new Point3dWrapper(poly1.StartPoint.X, poly1.StartPoint.Y, poly1.StartPoint.Z);
            var p2 = new Point3dWrapper(poly1.EndPoint.X, poly1.EndPoint.Y, poly1.EndPoint.Z);
            var p3 = new Point3dWrapper(poly2.StartPoint.X, poly2.StartPoint.Y, poly2.StartPoint.Z);
            var p4 = new Point3dWrapper(poly2.EndPoint.X, poly2.EndPoint.Y, poly2.EndPoint.Z);

            // Check if endpoints match (the can-connect condition)
            bool canConnect = comparer.Equals(p1, p3) || comparer.Equals(p1, p4) ||
                    comparer.Equals(p2, p3) || comparer.Equals(p2, p4);

            // Count the vertices of the first polyline that coincide with an endpoint of the second one.
            int matchingVertices = 0;
            // Every vertex of poly1, not just its ends, is checked against poly2's two endpoints.
            // A count of two or more means poly2's ends both fall on poly1, for example when the
            // two form a loop or poly2 duplicates part of poly1, and joining is refused.
            for (int i = 0; i < poly1.NumberOfVertices; i++)
            {
                Point3d vertex = poly1.GetPoint3dAt(i);
                var vertexWrapper = new Point3dWrapper(vertex.X, vertex.Y, vertex.Z);
                if (comparer.Equals(vertexWrapper, p3) || comparer.Equals(vertexWrapper, p4))
                {
                    matchingVertices++;
                }
            }

            // They can join only if they connect and share fewer than two such vertices.
            return canConnect && matchingVertices < 2;
        }

        /// <summary>
        /// Checks if two 3D bounding boxes overlap.
        /// </summary>
        internal static bool DoExtentsOverlap(Extents3d extents1, Extents3d extents2)
        {
            // Use a small tolerance to account for floating-point imprecision
            double tolerance = DocumentManager.GlobalEqualPointTolerance;

            // Boxes that only touch, or are apart by no more than the tolerance, count as
            // overlapping. All three axes must overlap, so boxes apart only in Z do not overlap.
            return extents1.MinPoint.X <= extents2.MaxPoint.X + tolerance &&
                extents1.MaxPoint.X >= extents2.MinPoint.X - tolerance &&
                extents1.MinPoint.Y <= extents2.MaxPoint.Y + tolerance &&
                extents1.MaxPoint.Y >= extents2.MinPoint.Y - tolerance &&
                extents1.MinPoint.Z <= extents2.MaxPoint.Z + tolerance &&
                extents1.MaxPoint.Z >= extents2.MinPoint.Z - tolerance;
        }
    }
}
