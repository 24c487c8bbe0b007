using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.Civil3D.EdgeCalculator;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Color = Autodesk.AutoCAD.Colors.Color;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Point2d = Autodesk.AutoCAD.Geometry.Point2d;
using Utils.CurveUtils;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Utility class for working with PolyEdgeWrapper objects, which are used to preserve
    /// polyline geometry during operations like splitting.
    /// </summary>
    public class PolyEdgeWrapperUtils
    {
        /// <summary>
        /// The logger instance used for all logging in this class
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Bulge below this value is treated as straight. Not tied to document equal-point tolerance.
        /// </summary>
        private const double StraightBulgeTolerance = 0.0001;
        /// <summary>
        /// Creates a new PolyEdgeWrapper selecting either a simple polyline or a closed polyline based on the input
        /// </summary>
        /// <param name="newPolyline">The polyline to wrap</param>
        /// <param name="splitInfo">Split information to attach to the wrapper</param>
        /// <param name="objectId">Original object ID of the polyline</param>
        /// <param name="attributes">Optional attributes to attach to the wrapper</param>
        public static EdgeWrapperBase CreatePolyEdgeWrapper(
            Polyline newPolyline,
            SplitInfo splitInfo,
            ObjectId objectId,
            EdgeAttributes attributes,
            string jsonLayerName,
            EdgeWrapperBase? identitySource = null)
        {
            _logger.LogOperation(
                "CurveUtils.CreatePolyEdgeWrapper",
                "Creating poly edge wrapper for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["PolylineVertexCount"] = newPolyline?.NumberOfVertices ?? 0,
                    ["SplitInfoValid"] = splitInfo?.IsValid ?? false,
                    ["SplitPointCount"] = splitInfo?.ParameterPointPairs?.Count ?? 0,
                    ["ObjectId"] = objectId.Handle.Value.ToString(),
                    ["JsonLayerName"] = jsonLayerName
                });

            // Debug output for important operations
            GradingFeatureLinesLogger.Debug(
                $"\nCreating poly edge wrapper for split operation (ID: {objectId.Handle})\n");

            //Create PolyEdge Wrapper with polyline
            EdgeWrapperBase polyEdgeWrapper;
            // A null polyline goes to the plain PolyEdgeWrapper branch; the closed-polyline check
            // is only made for a real polyline.
            if (newPolyline is not null && CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(newPolyline))
            {
                polyEdgeWrapper = new PolyEdgeWrapperClosedPolyline2d(
                    newPolyline,
                    isFeatureLine: false,
                    jsonLayerName: jsonLayerName);
            }
            else
            {
                polyEdgeWrapper = new PolyEdgeWrapper(
                    newPolyline,
                    isFeatureLine: false,
                    jsonLayerName: jsonLayerName);
            }

            polyEdgeWrapper.SplitInfo = splitInfo;
            polyEdgeWrapper.ObjectId = objectId;
            polyEdgeWrapper.Attributes = attributes;
            // Block identity is applied after ObjectId and attributes are set, and only when the
            // source geometry came from a block insert.
            InheritBlockSourceIdentity(polyEdgeWrapper, identitySource);

            _logger.LogOperation(
                "CurveUtils.CreatePolyEdgeWrapper.Complete",
                "Poly edge wrapper created for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["WrapperType"] = polyEdgeWrapper.GetType().Name,
                    ["StartPoint"] = $"({polyEdgeWrapper.StartPoint.X}, {polyEdgeWrapper.StartPoint.Y}, {polyEdgeWrapper.StartPoint.Z})",
                    ["EndPoint"] = $"({polyEdgeWrapper.EndPoint.X}, {polyEdgeWrapper.EndPoint.Y}, {polyEdgeWrapper.EndPoint.Z})",
                    ["ObjectId"] = objectId.Handle.Value.ToString()
                });

            return polyEdgeWrapper;
        }

        /// <summary>
        /// Creates a PolyEdgeWrapper, using ClosedPolyline2d if appropriate, that carries a reference
        /// to the feature line it was derived from.
        /// </summary>
        internal static EdgeWrapperBase CreatePolyEdgeWrapperFromFeatureline(
            Polyline newPolyline,
            ObjectId featureLineObjectId,
            Autodesk.Civil.DatabaseServices.FeatureLine? featureLineReference,
            SplitInfo splitInfo,
            ObjectId objectId,
            EdgeAttributes attributes,
            string jsonLayerName,
            EdgeWrapperBase? identitySource = null)
        {
            _logger.LogOperation(
                "CurveUtils.CreatePolyEdgeWrapperFromFeatureline",
                "Creating poly edge wrapper with feature line for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["PolylineVertexCount"] = newPolyline?.NumberOfVertices ?? 0,
                    ["SplitInfoValid"] = splitInfo?.IsValid ?? false,
                    ["SplitPointCount"] = splitInfo?.ParameterPointPairs?.Count ?? 0,
                    ["ObjectId"] = objectId.Handle.Value.ToString(),
                    ["FeatureLineObjectId"] = featureLineObjectId.Handle.Value.ToString(),
                    ["JsonLayerName"] = jsonLayerName,
                    ["HasFeatureLineReference"] = featureLineReference != null
                });

            GradingFeatureLinesLogger.Debug(
                $"\nCreating poly edge wrapper with feature line for split operation (ID: {objectId.Handle})\n");

            EdgeWrapperBase polyEdgeWrapper;
            // The choice of wrapper type matches CreatePolyEdgeWrapper; only the feature-line
            // references are extra.
            if (newPolyline is not null && CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(newPolyline))
            {
                polyEdgeWrapper = new PolyEdgeWrapperClosedPolyline2d(
                    newPolyline,
                    isFeatureLine: false,
                    jsonLayerName: jsonLayerName);
            }
            else
            {
                polyEdgeWrapper = new PolyEdgeWrapper(
                    newPolyline,
                    isFeatureLine: false,
                    jsonLayerName: jsonLayerName);
            }
            polyEdgeWrapper.FeatureLineObjectId = featureLineObjectId;
            polyEdgeWrapper.FeatureLineReference = featureLineReference;
            polyEdgeWrapper.SplitInfo = splitInfo;
            polyEdgeWrapper.ObjectId = objectId;
            polyEdgeWrapper.Attributes = attributes;
            InheritBlockSourceIdentity(polyEdgeWrapper, identitySource);

            _logger.LogOperation(
                "CurveUtils.CreatePolyEdgeWrapperFromFeatureline.Complete",
                "Poly edge wrapper with feature line created for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["WrapperType"] = polyEdgeWrapper.GetType().Name,
                    ["StartPoint"] = $"({polyEdgeWrapper.StartPoint.X}, {polyEdgeWrapper.StartPoint.Y}, {polyEdgeWrapper.StartPoint.Z})",
                    ["EndPoint"] = $"({polyEdgeWrapper.EndPoint.X}, {polyEdgeWrapper.EndPoint.Y}, {polyEdgeWrapper.EndPoint.Z})",
                    ["ObjectId"] = objectId.Handle.Value.ToString(),
                    ["FeatureLineObjectId"] = featureLineObjectId.Handle.Value.ToString()
                });

            return polyEdgeWrapper;
        }

        private static void InheritBlockSourceIdentity(
            EdgeWrapperBase polyEdgeWrapper,
            EdgeWrapperBase? identitySource)
        {
            if (identitySource == null || !identitySource.IsGeometryFromBlockInsert)
            {
                return;
            }

            // The identity is copied to the wrapper before being pushed to its sub-edges, because
            // the second call spreads what the first one set.
            polyEdgeWrapper.CopyBlockSourceIdentity(identitySource);
            polyEdgeWrapper.CopyBlockSourceIdentityToSubEdges();
        }

        /// <summary>
        /// Builds a polyline by cloning source geometry and inserting a real vertex at each split distance.
        /// Preserves every original vertex and its exact bulge; no chord approximation along the curve.
        /// </summary>
        public static Polyline CreatePolylineWithSplitVerticesFromDistances(
            Polyline source,
            IReadOnlyList<double> alongCurveDistances)
        {
            // Cloning happens before the distance checks, so an empty or null distance list still
            // yields an independent copy rather than the source itself.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // The clone is not added to any database; the caller owns it and decides whether to
            // append it.
            Polyline result = ClonePolylineGeometry(source);

            if (alongCurveDistances == null || alongCurveDistances.Count == 0)
                return result;

            double tol = DocumentManager.GlobalEqualPointTolerance;
            double length = result.Length;

            List<double> vertexDistances = BuildPolylineVertexDistances(result);
            List<double> validDistances = new List<double>();

            // Distances are taken in ascending order so that the duplicate check below only needs
            // to compare against the last accepted distance.
            foreach (double dist in alongCurveDistances.OrderBy(d => d))
            {
                // Distances within tolerance of either end, or outside the curve, would create a
                // zero-length segment, so they are dropped. For a closed polyline this also drops
                // the seam at the full length.
                if (dist <= tol || dist >= length - tol)
                    continue;

                if (IsNearExistingVertex(vertexDistances, dist, tol))
                    continue;

                // Two requested distances closer than the tolerance collapse to the first one. For
                // example, with tol 0.001, the distances 5.0000 and 5.0008 give a single vertex at
                // 5.0000.
                if (validDistances.Count > 0 && Math.Abs(validDistances[validDistances.Count - 1] - dist) <= tol)
                    continue;

                validDistances.Add(dist);
            }

            InsertVerticesAtDistances(result, validDistances, tol);
            return result;
        }

        /// <summary>
        /// Copies entity properties, plane, elevation, closed flag and every vertex with its bulge
        /// and widths, so that the clone has the same length parameterisation as the source.
        /// </summary>
        private static Polyline ClonePolylineGeometry(Polyline source)
        {
            Polyline clone = new Polyline();
            clone.SetPropertiesFrom(source);
            clone.Normal = source.Normal;
            clone.Elevation = source.Elevation;
            clone.Closed = source.Closed;

            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                clone.AddVertexAt(
                    i,
                    source.GetPoint2dAt(i),
                    source.GetBulgeAt(i),
                    source.GetStartWidthAt(i),
                    source.GetEndWidthAt(i));
            }

            return clone;
        }

        private static bool IsNearExistingVertex(List<double> vertexDistances, double distance, double tolerance)
        {
            if (vertexDistances == null)
                return false;

            return vertexDistances.Any(vertexDist => Math.Abs(vertexDist - distance) <= tolerance);
        }

        private static void InsertVerticesAtDistances(Polyline polyline, List<double> distances, double tolerance)
        {
            // Fewer than two vertices means there is no segment to split.
            if (polyline == null || distances == null || distances.Count == 0 || polyline.NumberOfVertices < 2)
                return;

            List<double> vertexDistances = BuildPolylineVertexDistances(polyline);
            if (vertexDistances == null || vertexDistances.Count < 2)
                return;

            // A closed polyline's vertex distances stop at the last vertex. Appending the total
            // length gives the closing segment an end distance, so distances on it can be located.
            if (polyline.Closed)
                vertexDistances.Add(polyline.Length);

            // Vertices are inserted from the far end backwards. Each insertion only shifts entries
            // after it, so the segment indices of the smaller distances still to be processed stay
            // valid.
            foreach (double dist in distances.OrderByDescending(d => d))
            {
                InsertVertexAtDistance(polyline, vertexDistances, dist, tolerance);
            }
        }

        private static void InsertVertexAtDistance(
            Polyline polyline,
            List<double> vertexDistances,
            double distance,
            double tolerance)
        {
            // -1 means the distance is on or within tolerance of a vertex, or off the curve; such
            // a distance is skipped silently.
            int segmentIndex = FindInsertSegmentIndex(vertexDistances, distance, tolerance);
            if (segmentIndex < 0)
                return;

            // The point is read before any vertex is added, while the polyline still has its
            // original geometry at this distance.
            Point3d pointOnCurve = polyline.GetPointAtDist(distance);
            Point2d insertPoint = new Point2d(pointOnCurve.X, pointOnCurve.Y);
            int vertexCount = polyline.NumberOfVertices;
            Point2d pointA = polyline.GetPoint2dAt(segmentIndex);
            // The modulo wraps to vertex 0 when the split lies on the closing segment of a closed
            // polyline.
            Point2d pointB = polyline.GetPoint2dAt((segmentIndex + 1) % vertexCount);

            // This is a second guard on the actual point, because a distance away from a vertex
            // can still land within tolerance of one.
            if (pointA.GetDistanceTo(insertPoint) <= tolerance || pointB.GetDistanceTo(insertPoint) <= tolerance)
                return;

            double originalBulge = polyline.GetBulgeAt(segmentIndex);
            double bulgeBefore = 0;
            double bulgeAfter = 0;

            // On a straight segment both halves stay at bulge 0. On an arc, each half keeps the
            // same radius and takes its share of the sweep, so the arc stays exact.
            if (Math.Abs(originalBulge) > 1e-10)
            {
                double segStartDist = vertexDistances[segmentIndex];
                double segEndDist = vertexDistances[segmentIndex + 1];
                bulgeBefore = ComputeSubArcBulge(originalBulge, segStartDist, segEndDist, segStartDist, distance);
                bulgeAfter = ComputeSubArcBulge(originalBulge, segStartDist, segEndDist, distance, segEndDist);
            }

            // The new vertex's bulge applies to the segment that follows it, so it carries
            // bulgeAfter. The inserted vertex gets zero widths.
            polyline.AddVertexAt(segmentIndex + 1, insertPoint, bulgeAfter, 0, 0);
            // The original vertex now ends at the inserted point, so its bulge must shrink to the
            // first sub-arc. Leaving the old bulge here would distort the curve.
            polyline.SetBulgeAt(segmentIndex, bulgeBefore);
            // The distance cache is kept in step with the polyline for the next, smaller distance.
            vertexDistances.Insert(segmentIndex + 1, distance);
        }

        /// <summary>
        /// Finds the segment that lies strictly between two vertex distances (interior only).
        /// No last-segment tolerance leniency; distances at vertices are rejected before calling this.
        /// </summary>
        private static int FindInsertSegmentIndex(
            List<double> vertexDistances,
            double distance,
            double tolerance)
        {
            // Both bounds are exclusive by the tolerance, so a distance at a vertex never matches.
            if (vertexDistances == null || vertexDistances.Count < 2)
                return -1;

            int segmentCount = vertexDistances.Count - 1;

            for (int i = 0; i < segmentCount; i++)
            {
                double currentDist = vertexDistances[i];
                double nextDist = vertexDistances[i + 1];

                if (distance > currentDist + tolerance && distance < nextDist - tolerance)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Creates a polyline from a list of 3D points
        /// </summary>
        /// <param name="points">The list of points to create a polyline from</param>
        /// <param name="curve">The curve to use as a base for the polyline when multiple points are provided</param>
        /// <param name="addToDatabase">Whether to add the polyline to the database (default: true)</param>
        /// <param name="wrapperToUpdate">Optional PolyEdgeWrapper to update with the new polyline's ObjectId</param>
        /// <returns>A polyline with vertices at the specified points</returns>
        public static Polyline CreatePolylineFromPoints(
    List<Point3dWrapper> points,
    Curve curve,
    bool addToDatabase = true,
    EdgeWrapperBase wrapperToUpdate = null)
        {
            _logger.LogOperation(
                "CurveUtils.CreatePolylineFromPoints",
                "Creating polyline from points for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["InputPointCount"] = points?.Count ?? 0,
                    ["BaseCurveId"] = curve?.ObjectId.Handle.Value.ToString() ?? "null",
                    ["BaseCurveType"] = curve?.GetType().Name ?? "null",
                    ["AddToDatabase"] = addToDatabase
                });

            // Debug output for important operations
            GradingFeatureLinesLogger.Debug(
                $"\nCreating polyline from {points?.Count ?? 0} points for split operation\n");


            // The "param" values are along-curve distances from GetClosestPointDistanceOnCurve. A
            // point whose distance cannot be found gets double.MaxValue and sorts to the end.
            var orderedPairs = new List<PointDistancePair>();
            // A null points list throws here; only the logging above tolerates null.
            foreach (var point in points)
            {
                double param = GetParameterAtPoint(point, curve);
                NodeWrapper node = new NodeWrapper(point);
                orderedPairs.Add(new PointDistancePair(node, param));
            }
            orderedPairs.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            // The points and distances lists are rebuilt from the sorted pairs so that index i in
            // each refers to the same point.
            points = orderedPairs.Select(pp => pp.Point).ToList();
            List<double> distances = orderedPairs.Select(pp => pp.Distance).ToList();

            // Only a polyline source gets its intermediate corners restored. For other curves, the
            // polyline joins the split points directly with arcs through the midpoint.
            if (curve is Polyline sourceForKnots)
                InsertSourcePolylineKnotVerticesBetweenSplits(sourceForKnots, points, distances,
                    DocumentManager.GlobalEqualPointTolerance);

            // The result is only logged; an out-of-order outcome does not stop the build.
            bool orderVerified = VerifyParameterOrder(points, curve);
            _logger.LogOperation(
                "CurveUtils.CreatePolylineFromPoints.OrderVerification",
                "Verified parameter order of sorted points",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["OrderVerified"] = orderVerified
                });

            Polyline polyline = new Polyline();
            for (int i = 0; i < points.Count; i++)
            {
                Point3d mainPoint = points[i].GetAutocadPoint3d();
                // Vertices start with bulge 0; the loop below sets every segment's bulge.
                polyline.AddVertexAt(i, new Point2d(mainPoint.X, mainPoint.Y), 0, 0, 0);
            }
            int pointsCount = points.Count;

            _logger.LogOperation(
                "CurveUtils.CreatePolylineFromPoints.Vertices",
                "Added vertices to polyline for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["PolylineVertexCount"] = polyline.NumberOfVertices
                });

            for (int i = 0; i < pointsCount - 1; i++)
            {
                double distStart = (double)distances[i];
                double distEnd = (double)distances[i + 1];

                Point3d startPoint = points[i].GetAutocadPoint3d();
                Point3d endPoint = points[i + 1].GetAutocadPoint3d();

                double bulge = 0;

                // Exact bulges taken from the source polyline are preferred. The mid-point fit is
                // used when the span crosses an arc boundary or the source lookup fails.
                if (curve is Polyline sourcePolyline &&
                    TryGetBulgeFromSourcePolyline(sourcePolyline, curve, distStart, distEnd, startPoint, endPoint, out double chordBulge))
                {
                    polyline.SetBulgeAt(i, chordBulge);
                }
                else
                {
                    // If no midpoint can be found, the segment stays straight.
                    Point3d? midPoint = TryGetMidPointBetween(curve, startPoint, endPoint);
                    if (midPoint.HasValue)
                        bulge = PlanBulgeThrough(startPoint, midPoint.Value, endPoint);

                    polyline.SetBulgeAt(i, bulge);
                }
            }
            _logger.LogOperation(
                "CurveUtils.CreatePolylineFromPoints.Complete",
                "Polyline creation completed for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["PolylineVertexCount"] = polyline.NumberOfVertices,
                    ["FirstVertexCoords"] = polyline.NumberOfVertices > 0 ? $"({polyline.GetPoint2dAt(0).X}, {polyline.GetPoint2dAt(0).Y})" : "none",
                    ["LastVertexCoords"] = polyline.NumberOfVertices > 0 ? $"({polyline.GetPoint2dAt(polyline.NumberOfVertices-1).X}, {polyline.GetPoint2dAt(polyline.NumberOfVertices-1).Y})" : "none",
                    ["AddToDatabase"] = addToDatabase
                });

            GradingFeatureLinesLogger.Debug(
                $"\nCreated polyline with {polyline.NumberOfVertices} vertices for split operation\n");

            // Only add the new polyline if requested and erase the old one instead
            if (addToDatabase && curve != null && !curve.IsDisposed)
            {
              if (curve.ObjectId.IsValid)
                {
                    try
                    {
                        Database db = DocumentManager.ActiveDocument.Database;
                        // This requires an active top transaction. Without one, GetObject throws,
                        // the error is logged, and the polyline is returned without being added to
                        // the drawing.
                        Transaction tr = db.TransactionManager.TopTransaction;
                        
                        BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        space.AppendEntity(polyline);
                        // The polyline must be registered with the transaction so it is committed
                        // or rolled back together with the erase.
                        tr.AddNewlyCreatedDBObject(polyline, true);
                        
                        // Erase the old curve since we're replacing it with a polyline
                        if (!curve.ObjectId.Equals(polyline.ObjectId))
                        {
                            // The curve may have been opened for read; erase needs write access.
                            curve.UpgradeOpen();
                            curve.Erase();
                        }
                        
                    _logger.LogOperation(
                        "CurveUtils.CreatePolylineFromPoints.Database",
                "Added polyline to database and deleted old curve",
                    new Dictionary<string, object>
                            {
                                ["ProcessContext"] = "PreparationCheck",
                                ["NewPolylineId"] = polyline.ObjectId.Handle.Value.ToString(),
                                ["OldCurveId"] = curve.ObjectId.Handle.Value.ToString(),
                                ["OldCurveErased"] = curve.IsErased
                            });

                        // Update the PolyEdgeWrapper if one was provided
                        if (wrapperToUpdate != null)
                        {
                            // The wrapper is repointed only after the append and erase succeed. On
                            // an exception it keeps its old id and curve.
                            wrapperToUpdate.ObjectId = polyline.ObjectId;
                wrapperToUpdate.Curve = polyline;

                        _logger.LogOperation(
                            "CurveUtils.CreatePolylineFromPoints.WrapperUpdate",
                            "Updated PolyEdgeWrapper with new polyline",
                            new Dictionary<string, object>
                            {
                                ["ProcessContext"] = "PreparationCheck",
                                ["WrapperType"] = wrapperToUpdate.GetType().Name,
                                ["NewObjectId"] = polyline.ObjectId.Handle.Value.ToString(),
                                ["UpdatedCurve"] = "True"
                            });

                            GradingFeatureLinesLogger.Debug(
                                $"\nUpdated PolyEdgeWrapper with new polyline (ID: {polyline.ObjectId.Handle})\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            "CurveUtils.CreatePolylineFromPoints.Error",
                            "Exception while adding polyline to DB",
                            ex,
                            null);
                    }
                }
            }

            return polyline;
        }

        /// <summary>
        /// Attempts to get the midpoint between two points along a curve
        /// </summary>
        /// <param name="curve">The curve to use</param>
        /// <param name="start">Start point</param>
        /// <param name="end">End point</param>
        /// <returns>The midpoint between the points, or null if it couldn't be determined</returns>
        private static Point3d? TryGetMidPointBetween(Curve curve, Point3d start, Point3d end)
        {
            try
            {
                // Get distance to each point
                double startDist = curve.GetDistAtPoint(start);
                // GetDistAtPoint throws for points not on the curve. That exception is turned into
                // null, so the caller falls back to a straight segment.
                double endDist = curve.GetDistAtPoint(end);

                // Get midpoint distance
                double midDist = (startDist + endDist) / 2;

                // Get the point at that distance
                return curve.GetPointAtDist(midDist);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Only AutoCAD runtime exceptions are caught; other exceptions propagate.
                return null;
            }
        }

        /// <summary>
        /// Inserts knot vertices from the source polyline between consecutive split points so the output
        /// cannot cut chords through concave corners. Wrapper SplitInfo distances still list only the
        /// original split points; this affects geometry only.
        /// </summary>
        private static void InsertSourcePolylineKnotVerticesBetweenSplits(
            Polyline source,
            List<Point3dWrapper> sortedPoints,
            List<double> sortedDistances,
            double tolerance)
        {
            // The method needs parallel, equal-length lists with at least one span between two
            // points.
            if (source == null || sortedPoints == null || sortedDistances == null
                || sortedPoints.Count < 2 || sortedDistances.Count != sortedPoints.Count)
                return;

            List<double> vertexDistances = BuildPolylineVertexDistances(source);
            if (vertexDistances == null || vertexDistances.Count < 2)
                return;

            if (source.Closed)
                vertexDistances.Add(source.Length);

            List<Point3dWrapper> expandedPoints = new List<Point3dWrapper>();
            List<double> expandedDistances = new List<double>();

            for (int i = 0; i < sortedPoints.Count; i++)
            {
                if (i > 0)
                {
                    double distStart = sortedDistances[i - 1];
                    double distEnd = sortedDistances[i];
                    // A span starting on a vertex resolves to the segment after it and a span
                    // ending on one to the segment before it (see FindSegmentIndex), so only spans
                    // that run past a corner count as crossing segments.
                    int startSeg = FindSegmentIndex(vertexDistances, distStart, StraightBulgeTolerance);
                    int endSeg = FindSegmentIndex(vertexDistances, distEnd, StraightBulgeTolerance, isSpanEnd: true);

                    // Corners are inserted only when the span runs across several segments that
                    // are all straight. Spans that contain an arc are instead fitted through the
                    // midpoint, and added straight knots would cut that arc.
                    if (startSeg >= 0 && endSeg >= 0 && startSeg != endSeg
                        && !SpanContainsArcSegment(source, Math.Min(startSeg, endSeg), Math.Max(startSeg, endSeg)))
                    {
                        // Only vertices strictly inside the span, beyond the tolerance, are added.
                        // This prevents duplicating a split point that already sits on a corner.
                        foreach (double vDist in vertexDistances
                                     .Where(vDist => vDist > distStart + tolerance
                                         && vDist < distEnd - tolerance)
                                     .OrderBy(vDist => vDist)
                                     .ToList())
                        {
                            try
                            {
                                Point3d knotPoint = source.GetPointAtDist(vDist);
                                expandedPoints.Add(Point3dWrapper.ToPoint3dWrapper(knotPoint));
                                expandedDistances.Add(vDist);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                            }
                        }
                    }
                }

                expandedPoints.Add(sortedPoints[i]);
                expandedDistances.Add(sortedDistances[i]);
            }

            // The caller's lists are replaced in place so that both stay parallel and in curve
            // order.
            sortedPoints.Clear();
            sortedPoints.AddRange(expandedPoints);
            sortedDistances.Clear();
            sortedDistances.AddRange(expandedDistances);
        }

        /// <summary>
        /// Tries to utilize the bulge at split point on the original Polyline
        /// </summary>
        /// <param name="source">The polyline being split.</param>
        /// <param name="curve">The curve or polyline being split (geometry source for fallbacks).</param>
        /// <param name="distStart">Along-curve distance of the start of the split span.</param>
        /// <param name="distEnd">Along-curve distance of the end of the split span.</param>
        /// <param name="startPoint">Endpoint of the split span on this polyline.</param>
        /// <param name="endPoint">Other endpoint of the split span on this polyline.</param>
        /// <param name="bulge">Bulge for the new segment when the method returns true.</param>
        /// <returns>True when bulge was set; false to use mid-point fallback.</returns>
        private static bool TryGetBulgeFromSourcePolyline(
            Polyline source,
            Curve curve,
            double distStart,
            double distEnd,
            Point3d startPoint,
            Point3d endPoint,
            out double bulge)
        {
            bulge = 0;

            // A reversed or empty span leaves the choice to the midpoint fallback.
            if (source == null || distEnd <= distStart)
                return false;

            // A span shorter than the equal-point tolerance is treated as straight. It returns
            // true with bulge 0 instead of fitting an arc through near-coincident points.
            if (distEnd - distStart <= DocumentManager.GlobalEqualPointTolerance)
                return true;

            List<double> vertexDistances = BuildPolylineVertexDistances(source);
            if (vertexDistances == null || vertexDistances.Count < 2)
                return false;

            if (source.Closed)
                vertexDistances.Add(source.Length);

            // StraightBulgeTolerance is used here for locating distances, not the document
            // tolerance. A span's end up to 0.0001 past a vertex therefore still counts as lying
            // in the earlier segment, and its start up to 0.0001 before one in the later segment.
            int startSeg = FindSegmentIndex(vertexDistances, distStart, StraightBulgeTolerance);
            int endSeg = FindSegmentIndex(vertexDistances, distEnd, StraightBulgeTolerance, isSpanEnd: true);

            if (startSeg < 0 || endSeg < 0)
                return false;

            int minSeg = Math.Min(startSeg, endSeg);
            int maxSeg = Math.Max(startSeg, endSeg);

            // All the segments in this span are straight.
            if (!SpanContainsArcSegment(source, minSeg, maxSeg))
            {
                // Zero bulge between distances; allow only within one segment to avoid wrong mid-point.
                if (startSeg != endSeg)
                    return false;

                return true;
            }

            if (startSeg == endSeg)
            {
                double segmentBulge = source.GetBulgeAt(startSeg);
                double segStartDist = vertexDistances[startSeg];
                double segEndDist = vertexDistances[startSeg + 1];

                // If the span covers the whole arc segment, the source bulge is copied unchanged,
                // which avoids round-off from recomputing it.
                if (Math.Abs(distStart - segStartDist) <= StraightBulgeTolerance
                    && Math.Abs(distEnd - segEndDist) <= StraightBulgeTolerance
                    && Math.Abs(segmentBulge) > 1e-10)
                {
                    bulge = segmentBulge;
                    return true;
                }

                // If the span covers part of one arc segment, the sub-arc bulge keeps the same
                // radius exactly.
                if (Math.Abs(segmentBulge) > 1e-10)
                {
                    bulge = ComputeSubArcBulge(segmentBulge, segStartDist, segEndDist, distStart, distEnd);
                    return true;
                }
            }

            // Multi-segment span containing an arc is left to the caller's mid-point fallback.
            if (startSeg != endSeg && SpanContainsArcSegment(source, minSeg, maxSeg))
                return false;

            // The code only gets here for a single segment whose bulge is in the band that
            // SpanContainsArcSegment and the checks above disagree on, so the midpoint fit
            // decides.
            Point3d? midPoint = TryGetMidPointBetween(curve, startPoint, endPoint);
            if (!midPoint.HasValue)
                return false;

            bulge = PlanBulgeThrough(startPoint, midPoint.Value, endPoint);
            return true;
        }

        /// <summary>
        /// Computes the bulge of the sub-arc from chordStartDist to chordEndDist along a single segment.
        /// </summary>
        private static double ComputeSubArcBulge(
            double segmentBulge,
            double segStartDist,
            double segEndDist,
            double chordStartDist,
            double chordEndDist)
        {
            // Bulges at or below 1e-10 count as straight, the same threshold
            // SpanContainsArcSegment uses.
            if (Math.Abs(segmentBulge) <= 1e-10)
                return 0.0;

            double segLen = segEndDist - segStartDist;
            if (segLen <= 1e-12)
                return 0.0;

            // The fraction is the share of the arc length covered. A sub-arc of the same circle
            // sweeps the same share of the angle, because arc length is proportional to the angle.
            double fraction = (chordEndDist - chordStartDist) / segLen;
            if (fraction <= 0)
                return 0.0;
            // The fraction is clamped so that a chord slightly overshooting the segment end cannot
            // sweep more than the original arc.
            if (fraction > 1.0)
                fraction = 1.0;

            // The bulge is tan(sweep/4), so 4·atan(bulge) recovers the signed sweep angle.
            // Example: bulge 1 is a half circle with a sweep of π; half its length gives tan(π/8)
            // ≈ 0.4142. The sign, and therefore the direction, is kept.
            double fourTheta = 4.0 * Math.Atan(segmentBulge);
            return Math.Tan(fraction * fourTheta / 4.0);
        }

        private static bool SpanContainsArcSegment(Polyline source, int minSeg, int maxSeg)
        {
            // An open polyline has one segment fewer than its vertices; a closed one also has the
            // closing segment that starts at the last vertex.
            int lastSegmentIndex = source.Closed ? source.NumberOfVertices - 1 : source.NumberOfVertices - 2;

            for (int i = minSeg; i <= maxSeg; i++)
            {
                // Indices outside the valid segment range are ignored instead of throwing.
                if (i < 0 || i > lastSegmentIndex)
                    continue;

                if (Math.Abs(source.GetBulgeAt(i)) > 1e-10)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This returns an empty list for a polyline without vertices and null if any lookup fails,
        /// so callers check for both. For a closed polyline it does not include the closing length.
        /// </summary>
        private static List<double> BuildPolylineVertexDistances(Polyline polyline)
        {
            List<double> vertexDistances = new List<double>();
            if (polyline == null || polyline.NumberOfVertices == 0)
                return vertexDistances;

            try
            {
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    Point3d vertexPoint = polyline.GetPoint3dAt(i);
                    // Vertex 0 of a closed polyline resolves to distance 0, not to the full
                    // length, so callers append the length themselves.
                    vertexDistances.Add(polyline.GetDistAtPoint(vertexPoint));
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }

            return vertexDistances;
        }

        /// <summary>
        /// Segments are half-open, [start − tol, next − tol) for a span's start and
        /// [start − tol, next + tol) for its end, except the last, which also includes its end. A
        /// span's start on an interior vertex therefore matches the later segment and its end the
        /// earlier one, so a span from one vertex to the next matches that one segment. It
        /// returns -1 when the distance is before the start or past the end.
        /// </summary>
        private static int FindSegmentIndex(List<double> vertexDistances, double distance, double tolerance, bool isSpanEnd = false)
        {
            int segmentCount = vertexDistances.Count - 1;

            for (int i = 0; i < segmentCount; i++)
            {
                double currentDist = vertexDistances[i];
                double nextDist = vertexDistances[i + 1];
                bool isLastSegment = i == segmentCount - 1;

                if (distance >= currentDist - tolerance)
                {
                    if (isLastSegment ? distance <= nextDist + tolerance : distance < nextDist + (isSpanEnd ? tolerance : -tolerance))
                        return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Bulge for a polyline segment from start to end through mid using FeatureLineBulgeMath.ThroughPointBulge.
        /// </summary>
        private static double PlanBulgeThrough(Point3d start, Point3d mid, Point3d end)
        {
            // A tolerance of StraightBulgeTolerance is passed so that nearly collinear points
            // yield a straight segment.
            return FeatureLineBulgeMath.ThroughPointBulge(
                new FeatureLineBulgeMath.PlanPoint(start.X, start.Y),
                new FeatureLineBulgeMath.PlanPoint(mid.X, mid.Y),
                new FeatureLineBulgeMath.PlanPoint(end.X, end.Y),
                StraightBulgeTolerance);
        }

        /// <summary>
        /// Gets the parameter value along a curve for a given point
        /// </summary>
        /// <param name="point">The point to find the parameter for</param>
        /// <param name="curve">The curve to find the parameter on</param>
        /// <returns>The parameter value, or double.MaxValue if it couldn't be determined</returns>
        private static double GetParameterAtPoint(Point3dWrapper point, Curve curve)
        {
            // Unusable input returns double.MaxValue, which places the point last when sorting.
            if (point == null || !global::Utils.CurveUtils.Checker.IsCurveGeometryUsable(curve))
                return double.MaxValue;

            try
            {
                Transaction tr = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
                if (tr == null)
                {
                    // When no transaction is open, a short one is started only for this lookup,
                    // and the distance is read inside its scope.
                    using (TransactionContext trContext =
                      TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetParameterAtPoint"))
                    {
                        tr = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
                        trContext.Complete();
                        return GetClosestPointDistanceOnCurve(point, curve, tr);
                    }
                }
                else
                {
                    return GetClosestPointDistanceOnCurve(point, curve, tr);
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in GetParameterAtPoint: {ex.Message}\n");
                return double.MaxValue;
            }
        }

        /// <summary>
        /// The transaction argument is not used. Projecting onto the curve with extend set to false
        /// keeps off-curve points within the curve's own distance range.
        /// </summary>
        private static double GetClosestPointDistanceOnCurve(Point3dWrapper point, Curve curve, Transaction tr)
        {
            try
            {
                Point3d closestPoint = curve.GetClosestPointTo(point.GetAutocadPoint3d(), false);
                return curve.GetDistAtPoint(closestPoint);
            }
            catch
            {
                // Any failure maps to double.MaxValue, matching GetParameterAtPoint.
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Verifies that the sorted points are in order along the curve
        /// </summary>
        /// <param name="points">The sorted points to verify</param>
        /// <param name="curve">The curve to check against</param>
        /// <returns>True if the points are in order, false otherwise</returns>
        private static bool VerifyParameterOrder(List<Point3dWrapper> points, Curve curve)
        {
            if (points == null || points.Count < 2 || curve == null)
                return true;

            try
            {
                // Track the previous parameter value
                double previousParam = double.MinValue;

                // Check each point in sequence
                foreach (var point in points)
                {
                    double currentParam = GetParameterAtPoint(point, curve);

                    // If the parameter is less than the previous one, the points are out of order
                    if (currentParam < previousParam && currentParam != double.MaxValue && previousParam != double.MinValue)
                    {
                        return false;
                    }

                    previousParam = currentParam;
                }

                return true;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in VerifyParameterOrder: {ex.Message}\n");
                // Unexpected errors report the order as not verified.
                return false;
            }
        }
    }
}
