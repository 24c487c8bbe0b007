using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;


namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Utility class providing point-related operations for Civil 3D applications.
    /// </summary>
    public static class Point3dUtils
    {
        /// <summary>
        /// Shared comparer built once from the document-wide equal-point tolerance when the type is
        /// first used; later changes to that tolerance do not reach it.
        /// </summary>
        internal static CustomPoint3dComparer _comparor = new(DocumentManager.GlobalEqualPointTolerance, false);

        /// <summary>
        /// Adds geometric parameters to the split information for each node in the edge wrapper.
        /// This is a utility method that takes the curve as a parameter.
        /// </summary>
        /// <param name="splitInfo">The split information to which parameters will be added.</param>
        /// <param name="curve">The curve associated with the grading direction.</param>
        /// <returns>The updated split information.</returns>
        public static SplitInfo AddNodeParametersToSplitInfo(SplitInfo splitInfo
            , Curve curve)
        {
            // Same reference as splitInfo, so the pairs added below land on the caller's object
            // and the returned value is that object.
            SplitInfo localSplitInfo = splitInfo;
            var logger = GradingFeatureLinesLogger.Instance;

            foreach (var node in splitInfo.EdgeWrapperBase.Nodes)
            {
                try
                {
                    // With extend set to false the closest point is clamped to the curve's own
                    // span, so a node beyond either end maps onto the nearest end point.
                    Point3d closestPoint = curve.GetClosestPointTo(node.OriginalPosition.GetAutocadPoint3d(), false);

                    // Fixed tolerance for the on-curve check, independent of the document's
                    // equal-point tolerance.
                    var tolerance = 1e-6;
                    var result = global::Utils.CurveUtils.Checker.IsPointOnCurve(curve, closestPoint, false, tolerance);

                    if (result.HasValue)
                    {
                        Point3d pointOnCurve = result.Value.Item1;
                        // The parameter is turned into a distance along the curve, so split
                        // positions are measured in drawing units from the start and not in
                        // parameter space.
                        double parameter = curve.GetParameterAtPoint(pointOnCurve);
                        double distance = curve.GetDistanceAtParameter(parameter);

                        // Nodes are paired with their distance in node order; nothing here sorts
                        // or de-duplicates the pairs.
                        PointDistancePair pair = new(node, distance);

                        splitInfo.AddParameterPointPair(pair);
                    }
                    else
                    {
                        // A node whose projection fails the on-curve check is logged and skipped,
                        // so the split info can hold fewer pairs than there are nodes.
                        logger.LogOperation(
                            "EdgeWrapperBase.AddNodeParametersToSplitInfo",
                            "Skipping invalid point during split info processing",
                            new Dictionary<string, object>
                            {
                                { "NodePosition", $"({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {node.OriginalPosition.Z})" },
                                { "CurveId", curve.ObjectId.Handle.Value.ToString() },
                                { "Reason", "Point is not on curve" }
                            });
                    }
                }
                catch (AcadException)
                {
                }
                catch (Exception ex)
                {
                    // AutoCAD runtime exceptions are caught by the earlier clause with no logging;
                    // only other exception types reach this log, and either way the loop moves on
                    // to the next node.
                    logger.LogError(
                        "EdgeWrapperBase.AddNodeParametersToSplitInfo",
                        "Exception processing node point",
                        ex,
                        new Dictionary<string, object>
                        {
                            { "NodePosition", $"({node.OriginalPosition.X}, {node.OriginalPosition.Y}, {node.OriginalPosition.Z})" },
                            { "CurveId", curve.ObjectId.Handle.Value.ToString() }
                        });
                }
            }
            return localSplitInfo;
        }

        /// <summary>
        /// Computes the Z-coordinates for a list of nodes based on the elevation data from a feature line.
        /// </summary>
        /// <param name="featureLine">The feature line containing elevation data.</param>
        /// <param name="nodes">The list of nodes for which to compute Z-coordinates.</param>
        /// <returns>A list of 3D points with computed Z-coordinates.</returns>
        public static List<Point3dWrapper> ComputeZCoordinates(
            FeatureLine featureLine, List<Point2dWrapper> nodes)
        {
            var nodeWithElevations = new List<Point3dWrapper>();

            // The point collection is disposed when the block ends, whatever the count is.
            using (var pnts3d = featureLine.GetPoints(FeatureLinePointType.AllPoints))
            {
                // The switch holds only a default branch, so every count, zero included, takes the
                // same path.
                switch (pnts3d.Count)
                {
                    default:
                        foreach (Point2dWrapper node in nodes)
                        {
                            // Each call reads the feature line's points again, so the cost grows
                            // with nodes times feature line points.
                            Point3dWrapper pnt3d = ComputeZForNode(featureLine, node);

                            nodeWithElevations.Add(pnt3d);
                        }
                        break;
                }
            }

            return nodeWithElevations;
        }

        /// <summary>
        /// Computes the Z-coordinate for a specific node based on the elevation data from a feature line.
        /// </summary>
        /// <param name="featureLine">The feature line containing elevation data.</param>
        /// <param name="node">The node for which to compute the Z-coordinate.</param>
        /// <returns>A 3D point with the computed Z-coordinate for the specified node.</returns>
        public static Point3dWrapper ComputeZForNode(FeatureLine featureLine,
            Point2dWrapper node)
        {
            // Points are read once, disposed after use and handed to the collection overload.
            using (var points = featureLine.GetPoints(FeatureLinePointType.AllPoints))
            {
                return ComputeZForNode(points, node);
            }
        }

        /// <summary>
        /// Computes the Z-coordinate for a specific node based on the elevation data from a collection of points.
        /// </summary>
        /// <param name="points">The collection of points containing elevation data.</param>
        /// <param name="node">The node for which to compute the Z-coordinate.</param>
        /// <returns>A 3D point with the computed Z-coordinate for the specified node.</returns>
        public static Point3dWrapper ComputeZForNode(Point3dCollection points, Point2dWrapper node)
        {
            // Feature line vertices are copied into plain points so the elevation lookup runs
            // without AutoCAD geometry types.
            var planPoints = new System.Collections.Generic.List<LORDETEC.Civil3D.Common.Commands.PlanPoint>(points.Count);
            foreach (Point3d p in points)
            {
                planPoints.Add(new LORDETEC.Civil3D.Common.Commands.PlanPoint(p.X, p.Y, p.Z));
            }

            // The X and Y returned are those of the result, which may differ from the node's input
            // X and Y.
            LORDETEC.Civil3D.Common.Commands.PlanPoint z = LORDETEC.Civil3D.Common.Commands.FeatureLineGeometry.ComputeZForNode(planPoints, node.X, node.Y);
            return new Point3dWrapper(z.X, z.Y, z.Z);
        }

        /// <summary>
        /// Rounds the X, Y, and Z coordinates of a 3D point to the specified number of decimal places.
        /// </summary>
        /// <param name="point">The point to round.</param>
        /// <param name="digits">The number of decimal places; 0 truncates the coordinates to integers.</param>
        /// <returns>A new point with rounded coordinates.</returns>
        public static Point3dWrapper RoundPointCoordinates(Point3dWrapper point, int digits = 0)
        {
            // Any non-zero digits count rounds; a negative value makes Math.Round throw
            // ArgumentOutOfRangeException.
            if (digits != 0)
            {
                return new Point3dWrapper(
                    Math.Round(point.X, digits),
                    Math.Round(point.Y, digits),
                    Math.Round(point.Z, digits));
            }
            // With digits 0 the cast cuts toward zero and does not round: 12.7 gives 12 and -3.9
            // gives -3.
            return new Point3dWrapper((int)point.X, (int)point.Y, (int)point.Z);
        }

        /// <summary>
        /// Retrieves a list of NodeWrapper objects from a collection of 3D points.
        /// </summary>
        /// <param name="points">The collection of 3D points.</param>
        /// <returns>A list of NodeWrapper objects.</returns>
        public static List<NodeWrapper> GetNodeWrappers(Point3dCollection points)
        {
            var nodeWrappers = new List<NodeWrapper>();

            for (int i = 0; i < points.Count; i++)
            {
                // The wrapper is disposed when this block ends, after NodeWrapper has been built
                // from it.
                using (Point3dWrapper point = Point3dWrapper.ToPoint3dWrapper(points[i]))
                {
                    nodeWrappers.Add(new NodeWrapper(point));
                }
            }

            return nodeWrappers;
        }

        /// <summary>
        /// Populates the given list of 3D points with points extracted from the specified curve at given parameters.
        /// </summary>
        /// <param name="point3dArray">The list of 3D points to be populated.</param>
        /// <param name="curve">The curve from which points are extracted.</param>
        /// <param name="splitParameters">The list of parameters at which points are extracted from the curve.</param>
        public static void PopulatePoint3dArray(
            List<Point3dWrapper> point3dArray, Curve curve, List<double> splitParameters)
        {
            if (curve == null) return;

            // Parameters are sorted ascending, so output points follow the curve's direction from
            // its start.
            var sortedParameters = splitParameters.OrderBy(p => p);
            // A fixed 0.1 tolerance, coarser than the document-wide one, is used for this
            // de-duplication.
            var comparer = new CustomPoint3dComparer(0.1, false);

            foreach (double parameter in sortedParameters)
            {
                Point3d point = curve.GetPointAtParameter(parameter);
                var tempPointWrapper = Point3dWrapper.ToPoint3dWrapper(point);
                {
                    // Each new point is checked against everything already in the list, earlier
                    // contents included, so the cost grows quadratically.
                    if (!point3dArray.Any(pt => comparer.Equals(tempPointWrapper, pt)))
                    {
                        // The wrapper is added and stays alive, owned by the list.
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
        /// Creates a CogoPoint at the specified position with optional description.
        /// </summary>
        /// <param name="tr">The active database transaction</param>
        /// <param name="position">The 3D position for the CogoPoint</param>
        /// <param name="description">Optional description for the point</param>
        /// <returns>True if point was created successfully, false otherwise</returns>
        public static bool CreateCogoPoint(Transaction tr, Point3d position, string? description)
        {
            CogoPoint cogo = null;
            try
            {
                // Create cogo point using document database
                cogo = CivilApplication.ActiveDocument.CogoPoints
                    .Add(position, description ?? "", true)
                    .GetObject(OpenMode.ForWrite) as CogoPoint;

                // Set the description using Civil 3D API
                cogo.RawDescription = description;
                // The CogoPoint is opened through the caller's transaction, so the caller must
                // commit for it to persist.

                return true;
            }
            catch (Exception ex)
            {

                // Any failure gives false and is written to the debug log only; nothing is
                // rethrown.
                GradingFeatureLinesLogger.Debug($"\nError creating CogoPoint: {ex.Message}");
                cogo?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Generates a unique name based on a collection of nodes.
        /// </summary>
        /// <param name="points">The collection of nodes.</param>
        /// <returns>A string representing the unique name.</returns>
        public static string GenerateUniqueNameFromPoints(List<NodeWrapper> points)
        {
            // Sort order comes from exact original coordinates, but each name part comes from the
            // rounded position cut to an integer. Nodes that differ only in fractions therefore
            // produce the same segment, for example 10-20-5.
            return string.Join("-", points
                .OrderBy(point => point.OriginalPosition.X)
                .ThenBy(point => point.OriginalPosition.Y)
                .ThenBy(point => point.OriginalPosition.Z)
                .Select(point => $"{(int)point.RoundedPosition.X}-{(int)point.RoundedPosition.Y}-{(int)point.RoundedPosition.Z}"));
        }

        /// <summary>
        /// Removes duplicate points from a point array based on proximity tolerance.
        /// Ensures unique points are sent on to feature line creation.
        /// </summary>
        /// <param name="points">The list of 3D points that may contain duplicates</param>
        /// <param name="edgeIndex">The edge index for logging context</param>
        /// <returns>A list of unique 3D points with duplicates removed</returns>
        public static List<Point3dWrapper> RemoveDuplicatePoints(List<Point3dWrapper> points, int edgeIndex)
        {
            // Marks logging context for the preparation check.
            var logger = GradingFeatureLinesLogger.Instance;

            var uniquePoints = new List<Point3dWrapper>();
            var comparer = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);
            int originalCount = points.Count;

            foreach (var point in points)
            {
                // Check if this point is too close to any already-added point
                bool isDuplicate = false;
                // The first occurrence is kept, and later points within tolerance of it are
                // dropped. A chain with 0.6-unit steps under a tolerance of 1.0 keeps points 0 and
                // 2 and drops point 1. The result depends on input order.
                foreach (var existingPoint in uniquePoints)
                {
                    if (comparer.Equals(point, existingPoint))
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

            // Zero removed means nothing is logged.
            int removedCount = originalCount - uniquePoints.Count;
            if (removedCount > 0)
            {
                logger.LogOperation(
                    "Point3dUtils.RemoveDuplicatePoints",
                    "Removed duplicate points from point array",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "EdgeIndex", edgeIndex },
                        { "OriginalCount", originalCount },
                        { "UniqueCount", uniquePoints.Count },
                        { "DuplicatesRemoved", removedCount }
                    });

                GradingFeatureLinesLogger.Debug($"\nRemoved {removedCount} duplicate points (from {originalCount} to {uniquePoints.Count})\n");
            }

            return uniquePoints;
        }

        /// <summary>
        /// Kept for callers; performs no work.
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
