using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common
{

    /// <summary>
    /// Provides utility methods for working with 3D points, including splitting features, calculating Z-coordinates, and creating CogoPoints.
    /// </summary>
    public static class Point3dUtils
    {
        #region Methods

        /// <summary>
        /// Adds node parameters to a <see cref="SplitInfo"/> object by calculating the closest points on a curve.
        /// </summary>
        /// <param name="splitInfo">The <see cref="SplitInfo"/> object to update.</param>
        /// <param name="curve">The curve to calculate parameters on.</param>
        /// <returns>The updated <see cref="SplitInfo"/> object with node parameters added.</returns>
        public static SplitInfo AddNodeParametersToSplitInfo(SplitInfo splitInfo, Autodesk.AutoCAD.DatabaseServices.Curve curve)
        {
            // The same instance is returned, so callers holding splitInfo see the added pairs
            // without using the return value.
            SplitInfo updatedSplitInfo = splitInfo;
            GradingFeatureLinesLogger logger = GradingFeatureLinesLogger.Instance;

            // Nodes are visited in the edge's order, and the pairs are added in that order, not
            // sorted by distance along the curve.
            foreach (NodeWrapper node in splitInfo.EdgeWrapperBase.Nodes)
            {
                try
                {
                    // With extend set to false the projection is clamped to the curve, so a node
                    // beyond an end maps to that endpoint rather than to an extension.
                    Point3d closest = curve.GetClosestPointTo(node.OriginalPosition.GetAutocadPoint3d(), false);
                    (Point3d, double)? pt = Checker.IsPointOnCurve(curve, closest, false);
                    if (pt != null)
                    {
                        Point3d closestPoint = pt.Value.Item1;
                        double par = curve.GetParameterAtPoint(closestPoint);
                        // The stored value is the arc length from the curve start, not the raw
                        // parameter, so it stays comparable across curve types whose parameters
                        // are not distance-based.
                        double dist = curve.GetDistanceAtParameter(par);
                        LORDETEC.Civil3D.Common.Dtos.PointDistancePair pair = new Dtos.PointDistancePair(node, dist);

                        splitInfo.AddParameterPointPair(pair);
                    }
                    else
                    {
                        // A node that fails the check is only logged, so the split info can end up
                        // with fewer pairs than the edge has nodes.
                        logger.LogOperation("EdgeWrapperBase.AddNodeParametersToSplitInfo", "Skipping invalid point during split info processing", new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["NodePosition"] = $"({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {node.OriginalPosition.Z})",
                            ["CurveId"] = curve.ObjectId.Handle.Value.ToString(),
                            ["Reason"] = "Point is not on curve"
                        });
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Skip this point if it's outside the curve's range (e.g., "eOutOfRange")
                    continue; // Skip processing for this point
                }
                catch (Exception ex)
                {
                    // Non-AutoCAD failures are logged and the loop moves on, so one bad node never
                    // aborts the whole edge.
                    logger.LogError("EdgeWrapperBase.AddNodeParametersToSplitInfo", "Exception processing node point", ex, new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["NodePosition"] = $"({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {node.OriginalPosition.Z})",
                        ["CurveId"] = curve.ObjectId.Handle.Value.ToString()
                    });
                    // Unexpected error - log and continue
                    continue;
                }
            }

            return updatedSplitInfo;
        }

        /// <summary>
        /// Computes Z-coordinates for a list of nodes based on a FeatureLine.
        /// </summary>
        /// <param name="featureLine">The FeatureLine to use for calculation.</param>
        /// <param name="nodes">The nodes whose Z-coordinates need to be computed.</param>
        /// <returns>A list of Point3dWrapper objects with computed Z-coordinates.</returns>
        public static List<Point3dWrapper> ComputeZCoordinates(FeatureLine featureLine, List<Point2dWrapper> nodes)
        {
            // The output has one entry per input node in the same order; an empty nodes list gives
            // an empty result.
            List<Point3dWrapper> result = new List<Point3dWrapper>();

            // This collection is disposed without being read; each node fetches its own elevation
            // points again through ComputeZForNode.
            using (Point3dCollection originalPoints = featureLine.GetPoints(FeatureLinePointType.ElevationPoint))
            {
                foreach (Point2dWrapper node in nodes)
                {
                    Point3dWrapper point = ComputeZForNode(featureLine, node);
                    result.Add(point);
                }
            }

            return result;
        }

        /// <summary>
        /// Computes the Z-coordinate for a single node based on a FeatureLine.
        /// Creates a 3D point with Z-coordinate interpolated from the FeatureLine.
        /// </summary>
        /// <param name="featureLine">The FeatureLine to use for Z-coordinate calculation.</param>
        /// <param name="node">The node containing X, Y coordinates for which to compute Z.</param>
        /// <returns>
        /// A <see cref="Point3dWrapper"/> with computed Z-coordinate.
        /// </returns>
        public static Point3dWrapper ComputeZForNode(FeatureLine featureLine, Point2dWrapper node)
        {
            // The feature line's elevation points are read again on every call, so looping over
            // many nodes repeats this read each time.
            using (Point3dCollection originalPoints = featureLine.GetPoints(FeatureLinePointType.ElevationPoint))
            {
                return ComputeZForNode(originalPoints, node);
            }
        }

        /// <summary>
        /// Computes the Z-coordinate for a single node based on a collection of 3D points.
        /// </summary>
        /// <param name="points">The 3D points (X, Y, Z) used for calculation.</param>
        /// <param name="node">The node (X, Y) representing a new point.</param>
        /// <returns>
        /// A Point3dWrapper with computed Z-coordinate.
        /// </returns>
        public static Point3dWrapper ComputeZForNode(Point3dCollection points, Point2dWrapper node)
        {
            // The points are copied into plain PlanPoint values so the interpolation works without
            // AutoCAD geometry types.
            var pts = new List<PlanPoint>(points.Count);
            foreach (Point3d pt in points)
            {
                pts.Add(new PlanPoint(pt.X, pt.Y, pt.Z));
            }
            // The X and Y of the returned point come from the geometry helper and may differ from
            // the node's X and Y.
            PlanPoint result = FeatureLineGeometry.ComputeZForNode(pts, node.X, node.Y);
            return new Point3dWrapper(result.X, result.Y, result.Z);
        }

        /// <summary>
        /// Rounds the coordinates of a point wrapper to the nearest integer or specified digits.
        /// </summary>
        /// <param name="point">The point to round.</param>
        /// <param name="digits">The number of decimal places to round to (0 for integer).</param>
        /// <returns>A new <see cref="Point3dWrapper"/> with rounded coordinates.</returns>
        public static Point3dWrapper RoundPointCoordinates(Point3dWrapper point, int digits = 0)
        {

            // Only zero takes the truncation branch; any nonzero value, negative included, goes to
            // Math.Round, which throws for digits outside 0 to 15.
            if (digits != 0)
            {
                return new Point3dWrapper(
                    Math.Round(point.X, digits),
                    Math.Round(point.Y, digits),
                    Math.Round(point.Z, digits)
                );
            }
            else
            {
                // This casts toward zero rather than rounding, so 2.7 becomes 2 and -2.7 becomes
                // -2. Values outside the int range do not convert reliably.
                return new Point3dWrapper(
                (int)point.X,
                (int)point.Y,
                (int)point.Z
            );
            }
        }

        /// <summary>
        /// Converts a collection of Autodesk.AutoCAD.Geometry.Point3d objects into a list of NodeWrapper objects.
        /// Each Point3d is converted to a Point3dWrapper and encapsulated in a NodeWrapper for grading operations.
        /// </summary>
        /// <param name="points">The Point3dCollection to process.</param>
        /// <returns>A list of NodeWrapper objects with coordinates.</returns>
        public static List<NodeWrapper> GetNodeWrappers(Point3dCollection points)
        {
            var nodeWrappers = new List<NodeWrapper>();
            // Indexing keeps the collection's order, so node i matches points[i].
            for (int i = 0; i < points.Count; i++)
            {
                // The wrapper is disposed when this block ends, after the NodeWrapper has been
                // built from it.
                using (var point = Point3dWrapper.ToPoint3dWrapper(points[i]))
                {
                    nodeWrappers.Add(new NodeWrapper(point));
                }
            }
            return nodeWrappers;
        }

        /// <summary>
        /// Populates <paramref name="point3dArray"/> with the Point3d on <paramref name="curve"/>
        /// at each of the given parameters, in ascending order. A point within 0.1 of a point
        /// already in the list is not added again.
        /// </summary>
        /// <param name="point3dArray">The list to populate.</param>
        /// <param name="curve">Reference curve.</param>
        /// <param name="splitParameters">Curve parameters at which to split.</param>
        public static void PopulatePoint3dArray(List<Point3dWrapper> point3dArray, Curve curve, List<double> splitParameters)
        {
            if (curve == null)
            {
                return;
            }

            // Sorting the parameters makes the output ascending along the curve only when the list
            // starts empty; existing entries keep their places ahead of the new ones.
            var sortedParameters = splitParameters.OrderBy(p => p);
            // Tolerance is fixed at 0.1 drawing units here and does not use the global equality
            // tolerance.
            CustomPoint3dComparer comparer = new(0.1, false);

            foreach (var parameter in sortedParameters)
            {
                // A parameter outside the curve's range makes GetPointAtParameter throw, and that
                // exception is not caught here.
                Point3d point = curve.GetPointAtParameter(parameter);
                Point3dWrapper tempPointWrapper = Point3dWrapper.ToPoint3dWrapper(point);
                {
                    // Each candidate is compared with every stored point, so the cost grows with
                    // the square of the point count.
                    if (!point3dArray.Any(pt => comparer.Equals(tempPointWrapper, pt)))
                    {
                        // The wrapper added here is owned by the list from now on.
                        point3dArray.Add(tempPointWrapper);
                    }
                    else
                    {
                        tempPointWrapper.Dispose();
                    }
                }
            }

        }

        /// <summary>
        /// Creates a single temporary <see cref="CogoPoint"/> at the specified location.
        /// </summary>
        /// <param name="tr">The active transaction.</param>
        /// <param name="position">The 3D position for the CogoPoint.</param>
        /// <param name="description">The description for the CogoPoint.</param>
        /// <returns>True if creation succeeded, otherwise false.</returns>
        public static bool CreateCogoPoint(Transaction tr, Point3d position, string description)
        {
            CogoPoint? cogoPoint = null;
            try
            {
                // The null description is replaced with an empty string only for this call;
                // RawDescription below still receives the original value.
                cogoPoint = CivilApplication.ActiveDocument.CogoPoints.Add(position, description ?? "", true)
                    .GetObject(OpenMode.ForWrite) as CogoPoint;
                cogoPoint.RawDescription = description;
                // Any failure after the point is added falls to the catch, which returns false, so
                // the caller learns nothing about where it failed.
                return true;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError creating CogoPoint: {ex.Message}");
                if (cogoPoint != null)
                {
                    cogoPoint.Dispose();
                }
                return false;
            }
        }

        /// <summary>
        /// Generates a unique name for a collection of points based on their coordinates.
        /// </summary>
        /// <param name="points">The points to generate a name for.</param>
        /// <returns>A string representing the unique name composed of point coordinates.</returns>
        public static string GenerateUniqueNameFromPoints(List<NodeWrapper> points)
        {
            // Sorting happens before formatting, so the same set of nodes always gives the same
            // name whatever the input order.
            return string.Join("-", points
                .OrderBy(point => point.OriginalPosition.X) // Sort by X
                .ThenBy(point => point.OriginalPosition.Y)  // Sort by Y
                .ThenBy(point => point.OriginalPosition.Z)  // Sort by Z
                .Select(point => $"{(int)point.RoundedPosition.X}-{(int)point.RoundedPosition.Y}-{(int)point.RoundedPosition.Z}"));
        }

        /// <summary>
        /// Removes duplicate points from a list of points based on coordinate comparison with tolerance.
        /// Uses DocumentManager.GlobalEqualPointTolerance for consistent precision across all point operations.
        /// </summary>
        /// <param name="points">Array of points to process.</param>
        /// <param name="edgeIndex">Index of the edge being processed (for debugging/logging).</param>
        /// <returns>Array with duplicate points removed.</returns>
        public static List<Point3dWrapper> RemoveDuplicatePoints(List<Point3dWrapper> points, int edgeIndex)
        {
            GradingFeatureLinesLogger logger = GradingFeatureLinesLogger.Instance;
            var uniquePoints = new List<Point3dWrapper>();
            // The same global tolerance drives this check and the shared comparer below, so the
            // two always agree on point equality.
            var tolerance = DocumentManager.GlobalEqualPointTolerance;
            var comparer = new CustomPoint3dComparer(tolerance);
            var originalCount = points.Count;

            // The first point of each near-equal group is kept and input order is preserved.
            // Because the check is transitive, a chain of points spaced just under the tolerance
            // is still reduced.
            foreach (var point in points)
            {
                bool isDuplicate = false;
                // Every point is compared with all points kept so far, which costs quadratic time
                // on long edges.
                foreach (var uniquePoint in uniquePoints)
                {
                    if (comparer.Equals(point, uniquePoint))
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                if (!isDuplicate)
                {
                    uniquePoints.Add(point);
                }
            }

            // For example, 10 input points with 3 near-duplicates leaves 7 unique points and logs
            // 3 removed.
            var duplicatesRemoved = originalCount - uniquePoints.Count;
            if (duplicatesRemoved > 0)
            {
                logger.LogOperation("Point3dUtils.RemoveDuplicatePoints", "Removed duplicate points from point array", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["EdgeIndex"] = edgeIndex,
                    ["OriginalCount"] = originalCount,
                    ["UniqueCount"] = uniquePoints.Count,
                    ["DuplicatesRemoved"] = duplicatesRemoved
                });

                GradingFeatureLinesLogger.Debug($"\nRemoved {duplicatesRemoved} duplicate points (from {originalCount} to {uniquePoints.Count})\n");
            }

            return uniquePoints;
        }

        #endregion

        #region Cleanup
        public static void Cleanup()
        {
        }
        #endregion

        /// <summary>
        /// This shared comparer is built once, when the class is first used, and reads the
        /// tolerance only at that moment. Later changes to the global tolerance are not seen here.
        /// </summary>
        internal static CustomPoint3dComparer _comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance);
    }
}
