/*
 * Builds 2D polylines for split edges and wraps them as edge wrappers. CreatePolyEdgeWrapper and
 * CreatePolyEdgeWrapperFromFeatureline choose a closed or standard wrapper, attach split data, ids
 * and attributes, and copy block-source identity from an optional source wrapper.
 * CreatePolylineWithSplitVerticesFromDistances clones a polyline and adds vertices at along-curve
 * distances, splitting arc bulges so the plan shape is kept. CreatePolylineFromPoints orders
 * points by distance along a curve and adds corner vertices from a source polyline. It then gives
 * each new segment a bulge from the source arcs or a three-point fit, and can replace the curve in
 * the drawing. Both polyline paths use a list of vertex distances, with the total length appended
 * for closed polylines so the closing segment has an end.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// All members are static; the only shared state is the logger singleton and one tolerance
    /// constant, so calls do not depend on each other's order.
    /// </summary>
    public class PolyEdgeWrapperUtils
    {
        /// <summary>
        /// Tolerance in drawing units for matching span distances to source segment boundaries and
        /// for the three-point bulge fit. Vertex insertion and knot filtering use
        /// DocumentManager.GlobalEqualPointTolerance instead.
        /// </summary>
        private const double StraightBulgeTolerance = 0.0001;

        /// <summary>
        /// Singleton logger for the structured entry, exit and error records; the static Debug
        /// calls write their own plain messages alongside.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Creates a new PolyEdgeWrapper from split operation data.
        /// This method creates specific PolyEdgeWrapper lines for different purposes without needing full polyline reconstruction.
        /// </summary>
        public static EdgeWrapperBase CreatePolyEdgeWrapper(
        Polyline newPolyline,
        SplitInfo splitInfo,
        ObjectId objectId,
        EdgeAttributes attributes,
        string jsonLayerName,
        EdgeWrapperBase identitySource = null)
        {
            // Enhanced structured logging for entry parameters
            _logger.LogOperation("CurveUtils.CreatePolyEdgeWrapper", "Creating poly edge wrapper for preparation check", new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["PolylineVertexCount"] = newPolyline?.NumberOfVertices ?? 0,
                ["SplitInfoValid"] = splitInfo?.IsValid ?? false,
                ["SplitPointCount"] = splitInfo?.ParameterPointPairs?.Count ?? 0,
                ["ObjectId"] = objectId.Handle.Value.ToString(),
                ["JsonLayerName"] = jsonLayerName
            });

            // Keep existing debug logging for backward compatibility
            GradingFeatureLinesLogger.Debug($"\nCreating poly edge wrapper for split operation (ID: {objectId.Handle})\n");

            // The closed-polyline wrapper is chosen only when a polyline is given and
            // CurveProcessor accepts it; a null polyline goes to the standard wrapper constructor.
            EdgeWrapperBase polyEdgeWrapper;

            // Check if the closed polyline wrapper should be used
            if (newPolyline != null && CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(newPolyline))
            {
                // Use the closed polyline wrapper
                polyEdgeWrapper = new PolyEdgeWrapperClosedPolyline2d(newPolyline, false, jsonLayerName);
            }
            else
            {
                // Create new polyline PolyEdgeWrapper for standard cases
                polyEdgeWrapper = new PolyEdgeWrapper(newPolyline, false, jsonLayerName);
            }
            // Properties are set after construction, so the constructor never sees them. Identity
            // inheritance runs last and does nothing when identitySource is null or not from a
            // block insert.
            polyEdgeWrapper.SplitInfo = splitInfo;
            polyEdgeWrapper.ObjectId = objectId;
            polyEdgeWrapper.Attributes = attributes;
            InheritBlockSourceIdentity(polyEdgeWrapper, identitySource);

            // Enhanced exit logging with result summary
            _logger.LogOperation("CurveUtils.CreatePolyEdgeWrapper.Complete", "Poly edge wrapper created for preparation check", new Dictionary<string, object>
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
        /// Same flow as CreatePolyEdgeWrapper, but also stores the feature line id and reference on
        /// the wrapper before the split data, id and attributes. The reference may be null; the log
        /// only records whether it is present.
        /// </summary>
        internal static EdgeWrapperBase CreatePolyEdgeWrapperFromFeatureline(
            Polyline newPolyline,
            ObjectId featureLineObjectId,
            Autodesk.Civil.DatabaseServices.FeatureLine featureLineReference,
            SplitInfo splitInfo,
            ObjectId objectId,
            EdgeAttributes attributes,
            string jsonLayerName,
            EdgeWrapperBase identitySource = null)
        {
            _logger.LogOperation("CurveUtils.CreatePolyEdgeWrapperFromFeatureline", "Creating poly edge wrapper with feature line for preparation check", new Dictionary<string, object>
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

            GradingFeatureLinesLogger.Debug($"\nCreating poly edge wrapper with feature line for split operation (ID: {objectId.Handle})\n");

            EdgeWrapperBase polyEdgeWrapper;

            // Same wrapper choice as in CreatePolyEdgeWrapper: the closed variant needs a non-null
            // polyline that CurveProcessor accepts.
            if (newPolyline != null && CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(newPolyline))
            {
                polyEdgeWrapper = new PolyEdgeWrapperClosedPolyline2d(newPolyline, false, jsonLayerName);
            }
            else
            {
                polyEdgeWrapper = new PolyEdgeWrapper(newPolyline, false, jsonLayerName);
            }

            polyEdgeWrapper.FeatureLineObjectId = featureLineObjectId;
            polyEdgeWrapper.FeatureLineReference = featureLineReference;
            polyEdgeWrapper.SplitInfo = splitInfo;
            polyEdgeWrapper.ObjectId = objectId;
            polyEdgeWrapper.Attributes = attributes;
            InheritBlockSourceIdentity(polyEdgeWrapper, identitySource);

            _logger.LogOperation("CurveUtils.CreatePolyEdgeWrapperFromFeatureline.Complete", "Poly edge wrapper with feature line created for preparation check", new Dictionary<string, object>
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

        /// <summary>
        /// Copies block-insert identity only when a source wrapper exists and its geometry came
        /// from a block insert; otherwise the new wrapper is left as built. The sub-edge call takes
        /// no source argument, so it runs after the wrapper's own copy.
        /// </summary>
        private static void InheritBlockSourceIdentity(EdgeWrapperBase polyEdgeWrapper, EdgeWrapperBase identitySource)
        {
            if (identitySource == null || !identitySource.IsGeometryFromBlockInsert)
            {
                return;
            }

            polyEdgeWrapper.CopyBlockSourceIdentity(identitySource);
            polyEdgeWrapper.CopyBlockSourceIdentityToSubEdges();
        }

        /// <summary>
        /// Returns a detached copy of source with extra vertices at the given along-curve
        /// distances, leaving source itself unchanged. Distances are sorted and filtered first, and
        /// each kept one splits the segment it falls in, arcs included.
        /// </summary>
        public static Polyline CreatePolylineWithSplitVerticesFromDistances(
            Polyline source,
            IReadOnlyList<double> alongCurveDistances)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var polyline = ClonePolylineGeometry(source);
            if (alongCurveDistances == null || alongCurveDistances.Count == 0)
            {
                // With no distances the clone is returned as is, so callers get a new polyline in
                // every non-throwing case.
                return polyline;
            }

            // Example with tolerance 0.01, length 10 and vertices at 0, 4 and 10: input 7, 4.005,
            // 0, 7.003, 2 sorts to 0, 2, 4.005, 7, 7.003. Here 0 is at the start, 4.005 is near
            // vertex 4 and 7.003 is within tolerance of the kept 7, which leaves 2 and 7.
            var tolerance = DocumentManager.GlobalEqualPointTolerance;
            var totalLength = polyline.Length;
            var vertexDistances = BuildPolylineVertexDistances(polyline);
            var uniqueDistances = new List<double>();
            foreach (var distance in alongCurveDistances
                         .OrderBy(d => d))
            {
                // Distances at or near either end are dropped because they would repeat the first
                // or last vertex; on a closed polyline both ends are vertex 0.
                if (distance <= tolerance || distance >= totalLength - tolerance)
                {
                    continue;
                }

                if (IsNearExistingVertex(vertexDistances, distance, tolerance))
                {
                    continue;
                }

                // The loop runs in ascending order, so comparing with the last kept distance is
                // enough to drop near duplicates.
                if (uniqueDistances.Count > 0 && Math.Abs(uniqueDistances[uniqueDistances.Count - 1] - distance) <= tolerance)
                {
                    continue;
                }

                uniqueDistances.Add(distance);
            }

            InsertVerticesAtDistances(polyline, uniqueDistances, tolerance);
            return polyline;
        }

        /// <summary>
        /// Builds a new polyline, not added to any database, with the same entity properties,
        /// normal, elevation, closed flag and per-vertex points, bulges and widths. Vertex
        /// insertion then works on this copy only.
        /// </summary>
        private static Polyline ClonePolylineGeometry(Polyline source)
        {
            var clone = new Polyline();
            clone.SetPropertiesFrom(source);
            clone.Normal = source.Normal;
            clone.Elevation = source.Elevation;
            clone.Closed = source.Closed;

            for (var i = 0; i < source.NumberOfVertices; i++)
            {
                clone.AddVertexAt(i, source.GetPoint2dAt(i), source.GetBulgeAt(i), source.GetStartWidthAt(i), source.GetEndWidthAt(i));
            }

            return clone;
        }

        /// <summary>
        /// A null list, which BuildPolylineVertexDistances returns after an AutoCAD error, treats
        /// no vertex as near, so the distance is kept.
        /// </summary>
        private static bool IsNearExistingVertex(List<double> vertexDistances, double distance, double tolerance)
        {
            if (vertexDistances == null)
            {
                return false;
            }

            return vertexDistances.Any(vertexDist => Math.Abs(vertexDist - distance) <= tolerance);
        }

        /// <summary>
        /// Distances are inserted from largest to smallest, so each insertion lands after every
        /// segment still to be split and the indices of earlier segments do not move.
        /// InsertVertexAtDistance also keeps vertexDistances in step with the growing vertex list.
        /// </summary>
        private static void InsertVerticesAtDistances(Polyline polyline, List<double> distances, double tolerance)
        {
            // Fewer than two vertices means there is no segment to split.
            if (polyline == null || distances == null || distances.Count == 0 || polyline.NumberOfVertices < 2)
            {
                return;
            }

            var vertexDistances = BuildPolylineVertexDistances(polyline);
            if (vertexDistances == null || vertexDistances.Count < 2)
            {
                return;
            }

            // The closing segment of a closed polyline runs from the last vertex back to vertex 0.
            // Appending the total length gives that segment an end distance so
            // FindInsertSegmentIndex can find it.
            if (polyline.Closed)
            {
                vertexDistances.Add(polyline.Length);
            }

            foreach (var distance in distances.OrderByDescending(d => d))
            {
                InsertVertexAtDistance(polyline, vertexDistances, distance, tolerance);
            }
        }

        /// <summary>
        /// Splits one segment at distance. It finds the segment whose interior holds it, places a
        /// vertex at the curve point there, and divides the segment's bulge into two sub-arc bulges
        /// so an arc stays on the same circle.
        /// </summary>
        private static void InsertVertexAtDistance(Polyline polyline, List<double> vertexDistances, double distance, double tolerance)
        {
            var segmentIndex = FindInsertSegmentIndex(vertexDistances, distance, tolerance);
            // -1 means the distance is on or within tolerance of an existing vertex, or outside
            // the polyline, so nothing is inserted.
            if (segmentIndex < 0)
            {
                return;
            }

            var pointOnCurve = polyline.GetPointAtDist(distance);
            // Only X and Y are kept because lightweight polyline vertices are 2D; height comes
            // from the polyline's elevation.
            var splitPoint = new Point2d(pointOnCurve.X, pointOnCurve.Y);
            var vertexCount = polyline.NumberOfVertices;
            var start = polyline.GetPoint2dAt(segmentIndex);
            // The modulo wraps the closing segment of a closed polyline back to vertex 0.
            var end = polyline.GetPoint2dAt((segmentIndex + 1) % vertexCount);

            // A second check in plan distance: on an arc the chord to an end can be shorter than
            // the arc distance that already passed the tolerance test.
            if (start.GetDistanceTo(splitPoint) <= tolerance || end.GetDistanceTo(splitPoint) <= tolerance)
            {
                return;
            }

            var segmentBulge = polyline.GetBulgeAt(segmentIndex);
            double bulgeBeforeInsert = 0.0;
            double bulgeAfterInsert = 0.0;

            // Straight segments keep zero bulge on both halves. Arcs get sub-arc bulges from the
            // share of the segment's length that each half covers.
            if (Math.Abs(segmentBulge) > FeatureLineBulgeMath.BulgeEpsilon)
            {
                var segStartDist = vertexDistances[segmentIndex];
                var segEndDist = vertexDistances[segmentIndex + 1];
                bulgeBeforeInsert = ComputeSubArcBulge(segmentBulge, segStartDist, segEndDist, segStartDist, distance);
                bulgeAfterInsert = ComputeSubArcBulge(segmentBulge, segStartDist, segEndDist, distance, segEndDist);
            }

            // The new vertex carries the second half's bulge, and the segment's start vertex is
            // reset to the first half's bulge. The new vertex has zero start and end widths.
            polyline.AddVertexAt(segmentIndex + 1, splitPoint, bulgeAfterInsert, 0.0, 0.0);
            polyline.SetBulgeAt(segmentIndex, bulgeBeforeInsert);
            // Keeps the distance list aligned with the vertex list so the next, smaller distance
            // finds its segment and sub-arc lengths correctly.
            vertexDistances.Insert(segmentIndex + 1, distance);
        }

        /// <summary>
        /// Returns the first segment whose interior, shrunk by tolerance at both ends, holds the
        /// distance. A distance on a vertex, before the start or past the end gives -1. Example:
        /// distances 0, 4, 10 with tolerance 0.01 put 7 in segment 1 and 4.005 in none.
        /// </summary>
        private static int FindInsertSegmentIndex(List<double> vertexDistances, double distance, double tolerance)
        {
            if (vertexDistances == null || vertexDistances.Count < 2)
            {
                return -1;
            }

            var lastSegment = vertexDistances.Count - 2;
            for (var i = 0; i <= lastSegment; i++)
            {
                var segmentStart = vertexDistances[i];
                var segmentEnd = vertexDistances[i + 1];
                if (distance > segmentStart + tolerance && distance < segmentEnd - tolerance)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Creates a new polyline from a list of Point3dWrappers.
        /// The points are ordered by their distance along the original curve before the polyline is built.
        /// </summary>
        /// <param name="points">List of Point3dWrapper objects on the original curve</param>
        /// <param name="curve">Original curve used for ordering and bulge derivation</param>
        /// <param name="addToDatabase">Whether the polyline should be added to the database</param>
        /// <param name="wrapperToUpdate">Optional wrapper to update with the new polyline</param>
        /// <returns>New polyline with vertices at the specified points in curve order</returns>
        public static Polyline CreatePolylineFromPoints(List<Point3dWrapper> points, Curve curve, bool addToDatabase = true, EdgeWrapperBase wrapperToUpdate = null)
        {
            // Enhanced structured logging for entry parameters
            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints", "Creating polyline from points for preparation check", new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["InputPointCount"] = points?.Count ?? 0,
                ["BaseCurveId"] = curve?.ObjectId.Handle.Value.ToString() ?? "null",
                ["BaseCurveType"] = curve?.GetType().Name ?? "null",
                ["AddToDatabase"] = addToDatabase
            });

            // Keep existing debug logging for backward compatibility
            GradingFeatureLinesLogger.Debug($"\nCreating polyline from {points?.Count ?? 0} points for split operation\n");

            // Create a list to store points and their distances for sorting
            var pointDistancePairs = new List<PointDistancePair>();

            // Calculate distances along the curve for all points
            foreach (var point in points)
            {
                // GetParameterAtPoint returns the along-curve distance of the closest curve point,
                // or double.MaxValue when it cannot be found, so such points sort to the end.
                var parameter = GetParameterAtPoint(point, curve);
                var nodeWrapper = new NodeWrapper(point);
                pointDistancePairs.Add(new PointDistancePair(nodeWrapper, parameter));
            }

            // Sort points by distance
            pointDistancePairs.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            // Extract sorted points and distances
            var sortedPoints = pointDistancePairs.Select(pp => pp.Point).ToList();
            // sortedPoints and sortedDistances stay index-aligned; knot insertion below rewrites
            // both in place and keeps that pairing. List.Sort is not stable, so points with equal
            // distances may come out in either order.
            var sortedDistances = pointDistancePairs.Select(pp => pp.Distance).ToList();

            // Source polyline vertices use the source arc-length parameter. Inserting them
            // between split distances preserves interior corners of straight runs.
            var sourcePolyline = curve as Polyline;
            // Only a Polyline source gets knot vertices and source-derived bulges; other curve
            // types use the midpoint fit for every segment.
            if (sourcePolyline != null)
            {
                InsertSourcePolylineKnotVerticesBetweenSplits(
                    sourcePolyline,
                    sortedPoints,
                    sortedDistances,
                    DocumentManager.GlobalEqualPointTolerance);
            }

            // Verify the order of the points
            var orderVerified = VerifyParameterOrder(sortedPoints, curve);

            // The order check runs on the expanded list, knots included, and its result is only
            // logged; building continues either way.
            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.OrderVerification", "Verified parameter order of sorted points", new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["OrderVerified"] = orderVerified
            });

            // Create new polyline
            var newPolyline = new Polyline();

            // Add vertices in the order implied by the caller (sortedPoints)
            for (int i = 0; i < sortedPoints.Count; i++)
            {
                // Vertices take X and Y only and start with zero bulge and widths; no elevation,
                // normal or closed flag is set on the new polyline.
                var pt = sortedPoints[i].GetAutocadPoint3d();
                newPolyline.AddVertexAt(i, new Point2d(pt.X, pt.Y), 0, 0, 0);
            }

            // The expanded list size equals the polyline's vertex count, so the bulge loop covers
            // each of the vertexCount - 1 segments.
            var vertexCount = sortedPoints.Count;

            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.Vertices", "Added vertices to polyline for preparation check", new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["PolylineVertexCount"] = newPolyline.NumberOfVertices
            });

            // Derive a bulge for each segment from the source curve
            for (int i = 0; i < vertexCount - 1; i++)
            {
                // Segment i spans from sortedDistances[i] to sortedDistances[i + 1] on the source
                // curve; these distances drive the source-bulge lookup.
                var distStart = sortedDistances[i];
                var distEnd = sortedDistances[i + 1];
                var segmentStartPoint = sortedPoints[i].GetAutocadPoint3d();
                var segmentEndPoint = sortedPoints[i + 1].GetAutocadPoint3d();
                double bulge = 0.0;

                // A false result, such as a span across several source segments with or without an
                // arc among them, falls through to a three-point fit on the curve itself.
                if (sourcePolyline != null && TryGetBulgeFromSourcePolyline(sourcePolyline, curve, distStart, distEnd, segmentStartPoint, segmentEndPoint, out bulge))
                {
                    newPolyline.SetBulgeAt(i, bulge);
                }
                else
                {
                    // If no midpoint can be found the bulge stays 0 and the segment is straight.
                    var midPoint = TryGetMidPointBetween(curve, segmentStartPoint, segmentEndPoint);
                    if (midPoint.HasValue)
                    {
                        bulge = PlanBulgeThrough(segmentStartPoint, midPoint.Value, segmentEndPoint);
                    }

                    newPolyline.SetBulgeAt(i, bulge);
                }
            }

            // Log new polyline creation
            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.Complete", "Polyline creation completed for preparation check", new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["PolylineVertexCount"] = newPolyline.NumberOfVertices,
                ["FirstVertexCoords"] = newPolyline.NumberOfVertices > 0 ? $"({newPolyline.GetPoint2dAt(0).X}, {newPolyline.GetPoint2dAt(0).Y})" : "none",
                ["LastVertexCoords"] = newPolyline.NumberOfVertices > 0 ? $"({newPolyline.GetPoint2dAt(newPolyline.NumberOfVertices - 1).X}, {newPolyline.GetPoint2dAt(newPolyline.NumberOfVertices - 1).Y})" : "none",
                ["AddToDatabase"] = addToDatabase
            });

            // Keep existing debug logging for backward compatibility
            GradingFeatureLinesLogger.Debug($"\nCreated polyline with {newPolyline.NumberOfVertices} vertices for split operation\n");

            // If requested, add the polyline to the database
            if (addToDatabase && curve != null && !curve.IsDisposed)
            {
                // Replacement needs a valid id, meaning the curve lives in a database; a curve
                // that was never added only yields a detached polyline.
                var curveObjectId = curve.ObjectId;

                if (curveObjectId.IsValid)
                {
                    try
                    {
                        // The polyline goes into the active document's current space through its
                        // top transaction. With no open transaction GetObject fails, the catch
                        // below logs it, and the polyline stays out of the database.
                        Database db = DocumentManager.ActiveDocument.Database;
                        Transaction tr = db.TransactionManager.TopTransaction;

                        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        space.AppendEntity(newPolyline);
                        tr.AddNewlyCreatedDBObject(newPolyline, true);

                        // CRITICAL: Only process if we're not writing the same object
                        curveObjectId = curve.ObjectId;
                        // The old curve is erased only when its id differs from the new
                        // polyline's; UpgradeOpen is needed because the curve may be open for read
                        // only.
                        if (!curveObjectId.Equals(newPolyline.ObjectId))
                        {
                            curve.UpgradeOpen();
                            curve.Erase();
                        }

                        _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.Database", "Added polyline to database and deleted old curve", new Dictionary<string, object>
                        {
                            ["ProcessContext"] = "PreparationCheck",
                            ["NewPolylineId"] = newPolyline.ObjectId.Handle.Value.ToString(),
                            ["OldCurveId"] = curve.ObjectId.Handle.Value.ToString(),
                            ["OldCurveErased"] = curve.IsErased
                        });

                        // Update the wrapper's ObjectId property to reference the new polyline (not the old curve)
                        if (wrapperToUpdate != null)
                        {
                            // The wrapper is pointed at the new polyline only after it is in the
                            // database, so the ObjectId it receives is valid.
                            wrapperToUpdate.ObjectId = newPolyline.ObjectId;
                            wrapperToUpdate.Curve = newPolyline;

                            _logger.LogOperation("CurveUtils.CreatePolylineFromPoints.WrapperUpdate", "Updated PolyEdgeWrapper with new polyline", new Dictionary<string, object>
                            {
                                ["ProcessContext"] = "PreparationCheck",
                                ["WrapperType"] = wrapperToUpdate.GetType().Name,
                                ["NewObjectId"] = newPolyline.ObjectId.Handle.Value.ToString(),
                                ["UpdatedCurve"] = "True"
                            });

                            GradingFeatureLinesLogger.Debug($"\nUpdated PolyEdgeWrapper with new polyline (ID: {newPolyline.ObjectId.Handle})\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged, not rethrown; the polyline is still returned whether
                        // or not the database steps finished.
                        _logger.LogError("CurveUtils.CreatePolylineFromPoints.Error", "Exception while adding polyline to DB", ex, null);
                    }
                }
            }

            return newPolyline;
        }

        /// <summary>
        /// Finds the curve point halfway, by along-curve distance, between two points on the curve;
        /// for example start at 2 and end at 6 give the point at distance 4. Returns null for a
        /// null curve or when AutoCAD rejects a point.
        /// </summary>
        private static Point3d? TryGetMidPointBetween(Curve curve, Point3d start, Point3d end)
        {
            if (curve == null)
            {
                return null;
            }

            try
            {
                var startDist = curve.GetDistAtPoint(start);
                var endDist = curve.GetDistAtPoint(end);
                var midDist = (startDist + endDist) / 2.0;
                return curve.GetPointAtDist(midDist);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts the source polyline vertices that lie between consecutive split points when those
        /// split points fall on different straight segments, so the corners between them are kept.
        /// </summary>
        private static void InsertSourcePolylineKnotVerticesBetweenSplits(
            Polyline source,
            List<Point3dWrapper> sortedPoints,
            List<double> sortedDistances,
            double tolerance)
        {
            // Needs at least two points and matching counts, since each pair of neighbours defines
            // one span.
            if (source == null || sortedPoints == null || sortedDistances == null ||
                sortedPoints.Count < 2 || sortedDistances.Count != sortedPoints.Count)
            {
                return;
            }

            var vertexDistances = BuildPolylineVertexDistances(source);
            if (vertexDistances == null || vertexDistances.Count < 2)
            {
                return;
            }

            // Same closing-length append as in InsertVerticesAtDistances, so spans on the closing
            // segment find a segment.
            if (source.Closed)
            {
                vertexDistances.Add(source.Length);
            }

            var expandedPoints = new List<Point3dWrapper>();
            var expandedDistances = new List<double>();

            // Example with straight source vertices at 0, 5, 9 and 12: splits at 3 and 10 fall in
            // segments 0 and 2, so knots at 5 and 9 are added and the lists become 3, 5, 9, 10.
            for (var i = 0; i < sortedPoints.Count; i++)
            {
                if (i > 0)
                {
                    var distStart = sortedDistances[i - 1];
                    var distEnd = sortedDistances[i];
                    var segmentStart = FindSegmentIndex(vertexDistances, distStart, StraightBulgeTolerance);
                    // isSpanEnd makes a split exactly on a vertex count toward the segment before
                    // it, so a span from one vertex to the next maps to one segment and adds no
                    // knots.
                    var segmentEnd = FindSegmentIndex(vertexDistances, distEnd, StraightBulgeTolerance, isSpanEnd: true);

                    // Knots are added only when the span crosses segments that are all straight;
                    // spans touching an arc add no knots and are left to the bulge step.
                    if (segmentStart >= 0 && segmentEnd >= 0 && segmentStart != segmentEnd &&
                        !SpanContainsArcSegment(source, Math.Min(segmentStart, segmentEnd), Math.Max(segmentStart, segmentEnd)))
                    {
                        // The document tolerance keeps a vertex that sits on a split point from
                        // being added a second time.
                        var betweenDistances = vertexDistances
                            .Where(vDist => vDist > distStart + tolerance && vDist < distEnd - tolerance)
                            .OrderBy(vDist => vDist)
                            .ToList();

                        foreach (var knotDistance in betweenDistances)
                        {
                            try
                            {
                                // Knot entries are new Point3dWrapper values from the source,
                                // while split entries stay the caller's NodeWrapper objects; a
                                // knot AutoCAD cannot evaluate is skipped.
                                var pointOnCurve = source.GetPointAtDist(knotDistance);
                                expandedPoints.Add(Point3dWrapper.ToPoint3dWrapper(pointOnCurve));
                                expandedDistances.Add(knotDistance);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                // Skip unusable source knots on line/arc runs.
                            }
                        }
                    }
                }

                // Each split is appended after the knots of the span that ends at it, so the
                // combined list stays in ascending distance order.
                expandedPoints.Add(sortedPoints[i]);
                expandedDistances.Add(sortedDistances[i]);
            }

            // Clearing and refilling changes the caller's lists, which is how the expanded order
            // reaches CreatePolylineFromPoints.
            sortedPoints.Clear();
            sortedPoints.AddRange(expandedPoints);
            sortedDistances.Clear();
            sortedDistances.AddRange(expandedDistances);
        }

        /// <summary>
        /// Tries to derive the bulge of the chord between two distances along the source polyline.
        /// </summary>
        private static bool TryGetBulgeFromSourcePolyline(
            Polyline source,
            Curve curve,
            double distStart,
            double distEnd,
            Point3d startPoint,
            Point3d endPoint,
            out double bulge)
        {
            // bulge is 0 on every false path, and true means the value can be used as is, 0
            // included.
            bulge = 0.0;
            if (source == null || distEnd <= distStart)
            {
                return false;
            }

            // A span no longer than the document tolerance is treated as straight and accepted
            // with zero bulge.
            if (distEnd - distStart <= DocumentManager.GlobalEqualPointTolerance)
            {
                return true;
            }

            var vertexDistances = BuildPolylineVertexDistances(source);
            if (vertexDistances == null || vertexDistances.Count < 2)
            {
                return false;
            }

            if (source.Closed)
            {
                vertexDistances.Add(source.Length);
            }

            // Segment lookup uses the same start and end rules as knot insertion, so both agree on
            // which source segments a span touches.
            var segmentStart = FindSegmentIndex(vertexDistances, distStart, StraightBulgeTolerance);
            var segmentEnd = FindSegmentIndex(vertexDistances, distEnd, StraightBulgeTolerance, isSpanEnd: true);
            if (segmentStart < 0 || segmentEnd < 0)
            {
                return false;
            }

            var minSeg = Math.Min(segmentStart, segmentEnd);
            var maxSeg = Math.Max(segmentStart, segmentEnd);
            // With no arc in the span, a single segment is a straight piece and returns true with
            // zero bulge; several straight segments return false so the caller fits a bulge
            // through the curve.
            if (!SpanContainsArcSegment(source, minSeg, maxSeg))
            {
                return segmentStart == segmentEnd;
            }

            // Keep this helper conservative so a line-like piece can never inherit an adjacent arc bulge.
            if (segmentStart == segmentEnd)
            {
                // At this point the span lies within one segment, and the arc check above covered
                // exactly that segment.
                var sourceBulge = source.GetBulgeAt(segmentStart);
                var segStart = vertexDistances[segmentStart];
                var segEnd = vertexDistances[segmentStart + 1];

                // Exact source segment: preserve the original vertex bulge.
                if (Math.Abs(distStart - segStart) <= StraightBulgeTolerance &&
                    Math.Abs(distEnd - segEnd) <= StraightBulgeTolerance &&
                    Math.Abs(sourceBulge) > FeatureLineBulgeMath.BulgeEpsilon)
                {
                    bulge = sourceBulge;
                    return true;
                }

                // Fragmented arc piece: use the sub-arc bulge.
                if (Math.Abs(sourceBulge) > FeatureLineBulgeMath.BulgeEpsilon)
                {
                    // Example: source bulge 1, a half circle, over distances 0 to 10 and a span
                    // from 0 to 5 give fraction 0.5 and bulge tan(pi/8), about 0.414.
                    bulge = ComputeSubArcBulge(sourceBulge, segStart, segEnd, distStart, distEnd);
                    return true;
                }
            }

            // A span crossing segments with an arc among them is refused, so a straight piece
            // never takes an arc's bulge.
            if (segmentStart != segmentEnd && SpanContainsArcSegment(source, minSeg, maxSeg))
            {
                return false;
            }

            var midPoint = TryGetMidPointBetween(curve, startPoint, endPoint);
            if (!midPoint.HasValue)
            {
                return false;
            }

            bulge = PlanBulgeThrough(startPoint, midPoint.Value, endPoint);
            return true;
        }

        /// <summary>
        /// The bulge is the tangent of a quarter of the included angle, and on a circle the angle
        /// grows with arc length. A piece therefore gets the segment angle times its share of the
        /// segment length. The sign, and so the turn direction, is kept because atan and tan are
        /// odd functions.
        /// </summary>
        private static double ComputeSubArcBulge(
            double segmentBulge,
            double segStartDist,
            double segEndDist,
            double chordStartDist,
            double chordEndDist)
        {
            // Zero bulge, zero length or a non-positive share return 0; a share above 1 is capped
            // at the whole arc.
            if (Math.Abs(segmentBulge) <= FeatureLineBulgeMath.BulgeEpsilon)
            {
                return 0.0;
            }

            var segLength = segEndDist - segStartDist;
            if (segLength <= 1e-12)
            {
                return 0.0;
            }

            var chordFraction = (chordEndDist - chordStartDist) / segLength;
            if (chordFraction <= 0)
            {
                return 0.0;
            }

            if (chordFraction > 1.0)
            {
                chordFraction = 1.0;
            }

            var segAngle = 4.0 * Math.Atan(segmentBulge);
            return Math.Tan(chordFraction * segAngle / 4.0);
        }

        /// <summary>
        /// Checks whether any segment from minSeg to maxSeg has a non-zero bulge. vertexCount holds
        /// the last valid segment index: n - 1 for a closed polyline, whose closing segment has
        /// that index, and n - 2 for an open one. Indices outside are skipped.
        /// </summary>
        private static bool SpanContainsArcSegment(Polyline source, int minSeg, int maxSeg)
        {
            var vertexCount = source.Closed ? source.NumberOfVertices - 1 : source.NumberOfVertices - 2;
            for (var s = minSeg; s <= maxSeg; s++)
            {
                if (s >= 0 && s <= vertexCount && Math.Abs(source.GetBulgeAt(s)) > FeatureLineBulgeMath.BulgeEpsilon)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Along-curve distance of each vertex in vertex order, starting at 0 for vertex 0. A null
        /// or empty polyline gives an empty list and an AutoCAD error gives null, so callers check
        /// both. The closing segment of a closed polyline has no end entry here; callers append
        /// Length.
        /// </summary>
        private static List<double> BuildPolylineVertexDistances(Polyline polyline)
        {
            var vertexDistances = new List<double>();

            if (polyline == null || polyline.NumberOfVertices == 0)
            {
                return vertexDistances;
            }

            try
            {
                for (var i = 0; i < polyline.NumberOfVertices; i++)
                {
                    var vertex3d = polyline.GetPoint3dAt(i);
                    var distance = polyline.GetDistAtPoint(vertex3d);
                    vertexDistances.Add(distance);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }

            return vertexDistances;
        }

        /// <summary>
        /// Unlike FindInsertSegmentIndex, this accepts segment ends within tolerance. Example with
        /// distances 0, 5, 9, 12: a span start at 5 maps to segment 1, a span end at 5 to segment
        /// 0, and 12 to segment 2. The list must be non-null; fewer than two entries give -1.
        /// </summary>
        private static int FindSegmentIndex(List<double> vertexDistances, double distance, double tolerance, bool isSpanEnd = false)
        {
            var lastSegment = vertexDistances.Count - 2;
            for (var i = 0; i <= lastSegment; i++)
            {
                var segStart = vertexDistances[i];
                var segEnd = vertexDistances[i + 1];
                var isLastSegment = (i == lastSegment);

                // A span's start sitting on an interior vertex belongs to the following segment
                // and its end to the preceding one, so a span from one vertex to the next maps to
                // that one segment. The last segment includes its end, so the total length still
                // maps to a segment instead of −1.
                if (distance >= segStart - tolerance &&
                    (isLastSegment ? distance <= segEnd + tolerance : distance < segEnd + (isSpanEnd ? tolerance : -tolerance)))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Plan-only bulge of the arc through three points: Z is dropped from each point and
        /// StraightBulgeTolerance is passed on to the fit.
        /// </summary>
        private static double PlanBulgeThrough(Point3d start, Point3d mid, Point3d end)
        {
            return FeatureLineBulgeMath.ThroughPointBulge(
                new FeatureLineBulgeMath.PlanPoint(start.X, start.Y),
                new FeatureLineBulgeMath.PlanPoint(mid.X, mid.Y),
                new FeatureLineBulgeMath.PlanPoint(end.X, end.Y),
                StraightBulgeTolerance);
        }

        /// <summary>
        /// Gets the parameter of a point along a curve.
        /// </summary>
        private static double GetParameterAtPoint(Point3dWrapper point, Curve curve)
        {
            // Returns the along-curve distance of the closest curve point, not a curve parameter.
            // double.MaxValue marks a null point, an unusable curve or any error, which sorts such
            // points last.
            if (point == null || !global::Utils.CurveUtils.Checker.IsCurveGeometryUsable(curve))
            {
                return double.MaxValue;
            }

            try
            {
                // Use the current top transaction if available (async mode)
                Transaction existingTransaction = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
                // With no top transaction one is started first. The using declaration keeps it
                // until this block is left, which is after the return value has been computed.
                if (existingTransaction == null)
                {
                    // No transaction active, create our own
                    using var tr = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetParameterAtPoint");
                    existingTransaction = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
                    tr.Complete();
                    return GetClosestPointDistanceOnCurve(point, curve, existingTransaction);
                }
                else
                {
                    // Use the existing transaction
                    return GetClosestPointDistanceOnCurve(point, curve, existingTransaction);
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in GetParameterAtPoint: {ex.Message}\n");
                return double.MaxValue;
            }
        }

        /// <summary>
        /// extend false keeps the closest point on the curve itself, so its distance lies within
        /// the curve's length; any exception gives double.MaxValue.
        /// </summary>
        private static double GetClosestPointDistanceOnCurve(Point3dWrapper point, Curve curve, Transaction tr)
        {
            try
            {
                // Get the closest point on the curve to the given point
                var closestPoint = curve.GetClosestPointTo(point.GetAutocadPoint3d(), false);

                // Return the curve distance at that closest point
                return curve.GetDistAtPoint(closestPoint);
            }
            catch
            {
                // Fallback: return max value if we can't determine the position
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Verifies that points are in the expected order based on their parameter values along the curve.
        /// </summary>
        /// <param name="points">List of points to verify</param>
        /// <param name="curve">Original curve for parameter calculation</param>
        /// <returns>True if points are in order, false otherwise</returns>
        private static bool VerifyParameterOrder(List<Point3dWrapper> points, Curve curve)
        {
            // Fewer than two points, or no curve, count as ordered.
            if (points == null || points.Count < 2 || curve == null)
                return true;

            try
            {
                double lastParam = double.MinValue;
                foreach (var point in points)
                {
                    // Distances are computed again for each point, so this adds one closest-point
                    // lookup per point, knots included, on top of the sort.
                    var currentParam = GetParameterAtPoint(point, curve);

                    // If parameter is out of order (decreasing), points are not sorted correctly
                    if (currentParam < lastParam && currentParam != double.MaxValue && lastParam != double.MinValue)
                    {
                        return false;
                    }

                    lastParam = currentParam;
                }

                return true;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in VerifyParameterOrder: {ex.Message}\n");
                return false; // Assume not sorted if we can't verify
            }
        }
    }
}
