using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using global::Utils;
using CurveUtils = global::Utils.CurveUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using static LORDETEC.Civil3D.Common.Loggers.BaseLogger;

namespace LORDETEC.Civil3D.Common
{
    internal class Extender
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        #region Curve extension

        public static void ExtendCurveByDistance()
        {
            Document doc = DocumentManager.ActiveDocument;
            Editor editor = doc.Editor;
            Database db = doc.Database;

            try
            {
                // Select the curve to extend
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect a curve to extend: ");
                peo.SetRejectMessage("\nThe selected entity is not a curve.");
                peo.AddAllowedClass(typeof(Curve), false);

                PromptEntityResult per = editor.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;

                // Get extension distance
                PromptDistanceOptions pdo = new PromptDistanceOptions("\nEnter the extension distance: ");
                // Negative distances are refused, so extension only ever lengthens the curve.
                pdo.AllowNegative = false;

                PromptDoubleResult pdr = editor.GetDistance(pdo);
                if (pdr.Status != PromptStatus.OK) return;
                double extensionDistance = pdr.Value;

                // Perform extension
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    var curve = trans.GetObject(per.ObjectId, OpenMode.ForWrite) as Curve;
                    if (curve == null)
                    {
                        GradingFeatureLinesLogger.Debug("\nSelected entity is not a curve.");
                        return;
                    }

                    // Select which end to extend
                    PromptKeywordOptions pko = new PromptKeywordOptions("\nExtend from [Start/End]: ");
                    pko.Keywords.Add("Start");
                    pko.Keywords.Add("End");
                    pko.AllowNone = false;

                    PromptResult pr = editor.GetKeywords(pko);
                    if (pr.Status != PromptStatus.OK) return;

                    CurveExtensionType extensionType = (pr.StringResult == "Start") ? CurveExtensionType.ExtendStart : CurveExtensionType.ExtendEnd;

                    Curve newCurve = null;

                    if (curve is Line line)
                    {
                        // Lines are extended in place through Curve.Extend, so no replacement
                        // entity is needed.
                        HandleLineExtension(extensionDistance, line, extensionType, out newCurve);
                    }
                    else if (curve is Arc arc)
                    {
                        // The arc itself is not modified. A new arc is appended and the picked one
                        // is erased.
                        HandleArcExtension(extensionDistance, trans, extensionType, arc, out newCurve, out _);
                        ReplaceCurve(trans, arc, newCurve);
                    }
                    else if (curve is Polyline polyline)
                    {
                        // A polyline is rebuilt from its exploded segments inside this
                        // transaction. The Commit below then applies the erase and the append
                        // together.
                        HandlePolylineExtension(trans, polyline, extensionType, extensionDistance);
                    }
                    else
                    {
                        GradingFeatureLinesLogger.Debug("\nThe selected curve type is not supported for this operation.");
                    }

                    // An unsupported curve type still commits, but nothing was changed.
                    trans.Commit();
                }

                GradingFeatureLinesLogger.Debug("\nCurve extended successfully.");
            }
            catch (System.Exception ex) when (!ex.IsCriticalException())
            {
                GradingFeatureLinesLogger.Debug("\nError: " + ex.Message);
            }
        }

        private static void HandlePolylineExtension(Transaction trans, Polyline polyline, CurveExtensionType extensionType, double distance)
        {
            using (DBObjectCollection explodedObjects = new DBObjectCollection())
            {
                // Explode the polyline into individual segments
                polyline.Explode(explodedObjects);

                // Remove zero-length segments (AutoCAD crashes on these due to divide-by-zero tolerance)
                for (int i = explodedObjects.Count - 1; i >= 0; i--)
                {
                    // Iterating backwards keeps the indices valid while items are removed.
                    // Entities that are not curves are dropped too, but they are not disposed.
                    if (!(explodedObjects[i] is Curve seg) || IsZeroLength(seg))
                    {
                        if (explodedObjects[i] is Curve segToDispose) segToDispose.Dispose();
                        explodedObjects.RemoveAt(i);
                    }
                }

                if (explodedObjects.Count == 0)
                {
                    GradingFeatureLinesLogger.Debug("Polyline has no non-zero segments to extend.");
                    return;
                }

                // Select the first or last segment based on the extension type
                Curve targetSegment = extensionType == CurveExtensionType.ExtendStart
                    ? explodedObjects[0] as Curve      // First segment
                    : explodedObjects[explodedObjects.Count - 1] as Curve; // Last segment

                if (targetSegment == null)
                {
                    GradingFeatureLinesLogger.Debug("Target segment is invalid for extension.");
                }

                // Perform the extension on the selected segment
                Curve extendedSegment = null;
                if (targetSegment is Line line)
                {
                    HandleLineExtension(distance, line, extensionType, out extendedSegment);
                }
                else if (targetSegment is Arc arc)
                {
                    // An arc exploded from a clockwise segment runs backwards, so the arc's end that
                    // lies at the polyline's chosen end is the one extended.
                    Point3d polylineEnd = extensionType == CurveExtensionType.ExtendStart ? polyline.StartPoint : polyline.EndPoint;
                    HandleArcExtension(distance, trans, arc.StartPoint.DistanceTo(polylineEnd) < arc.EndPoint.DistanceTo(polylineEnd) ? CurveExtensionType.ExtendStart : CurveExtensionType.ExtendEnd, arc, out extendedSegment, out _);
                }

                // Replace the segment in the exploded collection
                explodedObjects.Remove(targetSegment);
                // After Remove the count has dropped by one, so Count inserts after the final item.
                explodedObjects.Insert(extensionType == CurveExtensionType.ExtendStart ? 0 : explodedObjects.Count, extendedSegment);

                // Rebuild the polyline by concatenating all segments
                if (extendedSegment != null)
                {
                    // One new polyline with the source's properties is built from the segments in
                    // order and takes the source's place.
                    Polyline rebuilt = CurveUtils.Converter.ConvertToPolyline(explodedObjects[0] as Curve);
                    rebuilt.SetPropertiesFrom(polyline);
                    rebuilt.Elevation = polyline.Elevation;
                    for (int i = 1; i < explodedObjects.Count; i++)
                        rebuilt.JoinEntity((Entity)explodedObjects[i]);
                    // A first segment exploded from a clockwise arc runs backwards, and the rebuilt
                    // polyline with it; it is turned so that the end kept in place is where it was.
                    Point3d keptEnd = extensionType == CurveExtensionType.ExtendStart ? polyline.EndPoint : polyline.StartPoint;
                    if ((rebuilt.StartPoint.DistanceTo(keptEnd) < rebuilt.EndPoint.DistanceTo(keptEnd)) == (extensionType == CurveExtensionType.ExtendStart))
                        rebuilt.ReverseCurve();
                    ReplaceCurve(trans, polyline, rebuilt);
                    foreach (DBObject segment in explodedObjects) segment.Dispose();
                }
            }
        }

        /// <summary>True if the curve's arc length between StartParam and EndParam is zero (or effectively so).
        /// A polyline segment with zero length causes AutoCAD to crash with divide-by-zero in tolerance calcs.</summary>
        private static bool IsZeroLength(Curve curve)
        {
            // A null, disposed or erased curve counts as zero length, so the caller discards it.
            if (curve == null || curve.IsDisposed || curve.IsErased) return true;
            try
            {
                double d1 = curve.GetDistanceAtParameter(curve.EndParam);
                double d0 = curve.GetDistanceAtParameter(curve.StartParam);
                return Math.Abs(d1 - d0) <= DocumentManager.GlobalEqualPointTolerance;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // If the distance query throws, the segment is also treated as zero length and
                // removed.
                return true;
            }
        }

        /// <summary>
        /// Extend edge to nearest intersections with allowed boundary edges.
        /// </summary>
        internal static List<ExtensionInfo> ExtendToShortest(
            GeometryWrapperBase edgeToExtend,
            List<GeometryWrapperBase> edgesExtendLimit,
            List<ExtensionInfo> bounds,
            double extensionAverageLimit = double.MaxValue)
        {
            var edgeWrapper = (EdgeWrapperBase)edgeToExtend;

            // Both infos begin invalid at MaxValue distance, so the first accepted intersection
            // always wins. An end that is not naked is never updated.
            ExtensionInfo startExtensionInfo = new ExtensionInfo
            {
                ClosestDistance = double.MaxValue,
                IsNaked = edgeWrapper.StartNode.IsNaked,
                IsValid = false,
                ClosestIntersectionObjectId = ObjectId.Null,
                ClosestIntersectionEdgeWrapper = null,
                ExtensionResultType = ActionResultType.None,
            };

            ExtensionInfo endExtensionInfo = new ExtensionInfo
            {
                ClosestDistance = double.MaxValue,
                IsNaked = edgeWrapper.EndNode.IsNaked,
                IsValid = false,
                ClosestIntersectionObjectId = ObjectId.Null,
                ClosestIntersectionEdgeWrapper = null,
                ExtensionResultType = ActionResultType.None,
            };

            var result = new List<ExtensionInfo> { startExtensionInfo, endExtensionInfo };

            var tr = DocumentManager.ActiveDocument.TransactionManager.TopTransaction;
            // With no top transaction the two untouched, invalid infos are returned, and the
            // caller must treat them as "no extension".
            if (tr == null) return result;

            if (edgesExtendLimit == null || edgesExtendLimit.Count == 0)
            {
                GradingFeatureLinesLogger.Debug("\n[Extender] No edges provided for extension limit — skipping intersection.");
                return result;
            }

            // Use provided bounds when available so we stop at the first other curve.
            double startBounds = bounds?.ElementAtOrDefault(0)?.ClosestDistance ?? double.MaxValue;
            double endBounds = bounds?.ElementAtOrDefault(1)?.ClosestDistance ?? double.MaxValue;

            List<EdgeExtension> edgeExtensions = EdgeAttributes.CastExtensionList(edgeWrapper.Attributes.ExtendResult.Value);

            Curve lineToUse = null;
            Polyline trimmedPolyline = null;

        try
        {
            // Open the line to extend (use its trimmed geometry when available)
            var lineOriginal = tr.GetObject(edgeToExtend.ObjectId, OpenMode.ForRead) as Curve;
            if (!CurveUtils.Checker.IsCurveUsable(lineOriginal))
                return result;

            // Trimmed geometry is used only when it yields a usable polyline with at least two
            // vertices; otherwise the original curve is measured.
            if (edgeWrapper.HasTrimmedGeometry)
            {
                trimmedPolyline = edgeWrapper.CreateTrimmedGeometryPolyline(lineOriginal);
                if (CurveUtils.Checker.IsCurveGeometryUsable(trimmedPolyline) && trimmedPolyline.NumberOfVertices >= 2)
                    lineToUse = trimmedPolyline;
            }
            if (lineToUse == null)
                lineToUse = lineOriginal;

            var lineToExtendExtents = lineToUse.GeometricExtents;

            // Cache endpoint points for distance calculations
            Point3d lineStartPoint = lineToUse.StartPoint;
            Point3d lineEndPoint = lineToUse.EndPoint;

            // Compute outward directions for each endpoint
            // StartOutward = direction away from the line body past the start node
            // EndOutward   = direction away from the line body past the end node
            ComputeOutwardDirections(lineToUse, lineStartPoint, lineEndPoint,
                out Vector3d startOutward, out Vector3d endOutward);

            foreach (var extendLimit in edgesExtendLimit)
            {
                if (extendLimit == null) continue;

                EdgeWrapperBase edge = extendLimit as EdgeWrapperBase;
                if (edge == null) continue;

                if (!edge.ObjectId.IsValid || edge.ObjectId.IsErased)
                    continue;

                var curveEdgeExtendLimit = tr.GetObject(edge.ObjectId, OpenMode.ForRead) as Curve;
                if (!CurveUtils.Checker.IsCurveUsable(curveEdgeExtendLimit))
                    continue;

                // The extents check is a cheap pre-filter before IntersectWith. The 100.0 margin
                // lets boundaries that sit a little beyond the lot line's box still be tested,
                // because the extended line reaches past its own extents.
                bool hasIntersections = lineToExtendExtents.OverlapsWith(curveEdgeExtendLimit.GeometricExtents, 100.0);

                if (hasIntersections)
                {
                    using (var intersections = new Point3dCollection())
                    {
                        try
                        {
                            // Get intersection points — only the extended line needs trimmed geometry, not the boundary
                            using (var plane = new Plane(Point3d.Origin, Vector3d.ZAxis))
                            {
                                // ExtendThis extends only the lot line, so hits must fall on the
                                // boundary curve as drawn while they may lie anywhere along the
                                // lot line's extension. Points are projected onto the XY plane.
                                lineToUse.IntersectWith(curveEdgeExtendLimit, Intersect.ExtendThis,
                                    plane, intersections, IntPtr.Zero, IntPtr.Zero);
                            }

                            foreach (Point3d inter in intersections)
                            {
                                double distanceStart = lineStartPoint.DistanceTo(inter);
                                double distanceEnd = lineEndPoint.DistanceTo(inter);

                                // Each intersection is tested against both endpoints, since a
                                // single point can be the best outward hit for the start, the end,
                                // or neither.
                                UpdateExtensionInfo(ref startExtensionInfo, ref endExtensionInfo, inter,
                                    distanceStart, distanceEnd, startBounds, endBounds,
                                    edge, edgeExtensions, extensionAverageLimit,
                                    lineStartPoint, lineEndPoint, startOutward, endOutward);
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            // An AutoCAD intersection failure on one boundary skips only that
                            // boundary. The rest are still tested, and the best hits found so far
                            // are kept.
                            continue;
                        }
                        catch (System.Exception ex)
                        {
                            _logger.LogError("Extender.GeneralIntersectionError",
                                $"General intersection error: {ex.Message}", ex,
                                new Dictionary<string, object> { { "ErrorMessage", ex.Message } });
                            continue;
                        }
                    }
                }
            }
        }
        finally
        {
            // The trimmed polyline is built in memory and never added to the database, so it has
            // to be disposed here on every exit path.
            if (trimmedPolyline != null && !trimmedPolyline.IsDisposed)
                trimmedPolyline.Dispose();
        }
        return result;
    }

        /// <summary>
        /// For each naked endpoint without a valid extension, finds the closest point (2D distance, curves extended)
        /// on the given <paramref name="layerCurves"/>, never above <paramref name="extensionAverageLimit"/>,
        /// then falls back to layer nodes that coincide with the endpoint.
        /// </summary>
        internal static List<ExtensionInfo> SupplementWithNearestLayerPoints(
            GeometryWrapperBase edgeToExtend,
            List<ExtensionInfo> extensionInfos,
            List<GeometryWrapperBase> layerCurves,
            double extensionAverageLimit)
        {
            // Fewer than two infos, or no layer curves, means the list is returned unchanged. Only
            // invalid naked endpoints are ever filled in.
            if (extensionInfos == null || extensionInfos.Count < 2 || layerCurves == null || !layerCurves.Any())
                return extensionInfos;

            var edgeWrapper = edgeToExtend as EdgeWrapperBase;
            if (edgeWrapper == null) return extensionInfos;

            var tr = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
            if (tr == null) return extensionInfos;

            double equalityTol = DocumentManager.GlobalEqualPointTolerance;

            // The nearest-point pass runs before the coincident-node pass. Any endpoint it fills
            // becomes IsValid, so the node pass then skips it.
            SupplementEndpointWithNearestLayerPoint(edgeWrapper, tr, layerCurves, extensionInfos, 0, edgeWrapper.StartNode, extensionAverageLimit);
            SupplementEndpointWithNearestLayerPoint(edgeWrapper, tr, layerCurves, extensionInfos, 1, edgeWrapper.EndNode, extensionAverageLimit);

            // The node fallback reaches only endpoints still invalid after the nearest-point pass,
            // for example when every layer curve lies beyond the limit.
            SupplementFromCoincidentLayerNodes(edgeWrapper, extensionInfos, layerCurves, equalityTol);

            return extensionInfos;
        }

        /// <summary>
        /// Find any layer vertex whose node position is within tolerance (in X and Y) of the lot line's unsupplemented endpoint
        /// and has a finite elevation; that vertex becomes the endpoint's extension.
        /// </summary>
        private static void SupplementFromCoincidentLayerNodes(
            EdgeWrapperBase edgeWrapper,
            List<ExtensionInfo> extensionInfos,
            List<GeometryWrapperBase> layerCurves,
            double positionTolerance)
        {
            if (extensionInfos == null || extensionInfos.Count < 2 ||
                layerCurves == null || !layerCurves.Any()) return;

            for (int endpointIndex = 0; endpointIndex < 2; endpointIndex++)
            {
                if (extensionInfos[endpointIndex].IsValid) continue;
                if (LotLineBoundaryExtensionHelper.HasBoundaryIntersectionAtEndpoint(edgeWrapper, endpointIndex)) continue;

                var lotNode = endpointIndex == 0 ? edgeWrapper.StartNode : edgeWrapper.EndNode;
                if (!lotNode.IsNaked || lotNode.OriginalPosition == null) continue;

                // Take the first layer edge that has a node at the endpoint's position.
                foreach (var curve in layerCurves.OfType<EdgeWrapperBase>())
                {
                    if (curve.Nodes == null) continue;

                    NodeWrapper matchingNode = curve.Nodes
                        .Where(n => n?.OriginalPosition != null &&
                                    Math.Abs(lotNode.OriginalPosition.X - n.OriginalPosition.X) <= positionTolerance &&
                                    Math.Abs(lotNode.OriginalPosition.Y - n.OriginalPosition.Y) <= positionTolerance)
                        .FirstOrDefault(n => IsFiniteValue(Math.Abs(n.OriginalPosition.Z) > 0.001 ? n.OriginalPosition.Z : n.Elevation));

                    if (matchingNode != null)
                    {
                        double z = Math.Abs(matchingNode.OriginalPosition.Z) > 0.001
                            ? matchingNode.OriginalPosition.Z : matchingNode.Elevation;
                        var intersectionWrapper = new Point3dWrapper(matchingNode.OriginalPosition.X, matchingNode.OriginalPosition.Y, z);
                        var info = extensionInfos[endpointIndex];
                        // A coincident node counts as distance zero and is always labelled
                        // OnCurve, with no extended-curve check.
                        info.ClosestDistance = 0;
                        info.ClosestIntersection = new NodeWrapper(intersectionWrapper) { Elevation = z };
                        info.ClosestIntersectionObjectId = curve.ObjectId;
                        info.ClosestIntersectionEdgeWrapper = curve;
                        info.ElevationName = curve.LayerName;
                        info.IsNaked = lotNode.IsNaked;
                        info.IsValid = true;
                        info.ExtensionResultType = ActionResultType.Valid;
                        info.PointType = PointType.OnCurve;
                        // Only the first matching node on the first matching layer edge is used,
                        // so the order of layerCurves decides ties.
                        break;
                    }
                }
            }
        }

        private static void SupplementEndpointWithNearestLayerPoint(
            EdgeWrapperBase edgeWrapper,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            List<GeometryWrapperBase> layerCurves,
            List<ExtensionInfo> extensionInfos,
            int endpointIndex,
            NodeWrapper node,
            double extensionAverageLimit)
        {
            if (extensionInfos[endpointIndex].IsValid || !node.IsNaked) return;
            if (LotLineBoundaryExtensionHelper.HasBoundaryIntersectionAtEndpoint(edgeWrapper, endpointIndex)) return;

            Point3d nodePt = node.OriginalPosition.GetAutocadPoint3d();
            double minDistance = double.MaxValue;
            Point3d foundPoint = Point3d.Origin;
            EdgeWrapperBase foundCurve = null;

            // For every usable layer curve, take the closest point to the node (curve extended)
            // and keep the one with minimum 2D distance, capped by extensionAverageLimit.
            foreach (var curve in layerCurves.OfType<EdgeWrapperBase>().Where(e => e.ObjectId.IsValid && !e.ObjectId.IsErased))
            {
                var c = tr.GetObject(curve.ObjectId, OpenMode.ForRead) as Curve;
                if (!CurveUtils.Checker.IsCurveUsable(c)) continue;

                Point3d candidate;
                try
                {
                    // With extend set to true the closest point may lie on the curve's extension,
                    // so it is classified as OnCurve or OnExtendedCurve further down.
                    candidate = c.GetClosestPointTo(nodePt, extend: true);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    continue;
                }

                // Distance is measured in plan (Z dropped). For example, node (0,0,5) and
                // candidate (3,4,9) give 5, not the 3D distance of about 6.4.
                double dist2D = new Point3d(nodePt.X, nodePt.Y, 0).DistanceTo(new Point3d(candidate.X, candidate.Y, 0));
                // This is a strict less-than against the running minimum, so on equal distances
                // the earliest curve in the list is kept.
                if (dist2D <= extensionAverageLimit && dist2D < minDistance)
                {
                    minDistance = dist2D;
                    foundPoint = candidate;
                    foundCurve = curve;
                }
            }

            if (foundCurve == null) return;

            var info = extensionInfos[endpointIndex];
            info.ClosestDistance = minDistance;
            info.ClosestIntersection = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(foundPoint));
            info.ClosestIntersectionObjectId = foundCurve.ObjectId;
            info.ClosestIntersectionEdgeWrapper = foundCurve;
            info.ElevationName = foundCurve.LayerName;
            info.IsNaked = node.IsNaked;
            info.IsValid = true;
            info.ExtensionResultType = ActionResultType.Valid;

            var curveRef = tr.GetObject(foundCurve.ObjectId, OpenMode.ForRead) as Curve;
            if (curveRef != null)
            {
                try
                {
                    info.PointType = IsPointOnCurveGDAP(curveRef, foundPoint) ? PointType.OnCurve : PointType.OnExtendedCurve;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // When the on-curve test itself throws, the point is labelled OnCurve.
                    info.PointType = PointType.OnCurve;
                }
            }
        }

        /// <summary>
        /// Update extension information based on intersection results.
        /// An intersection is accepted for an endpoint when it lies outward, is closer than the current best,
        /// within the bounds and within the average limit.
        /// </summary>
        private static void UpdateExtensionInfo(ref ExtensionInfo startExtensionInfo, ref ExtensionInfo endExtensionInfo,
            Point3d intersection, double startDistance, double endDistance, double startBounds, double endBounds,
            EdgeWrapperBase edgeExtendLimit, List<EdgeExtension> edgeExtensions, double extensionAverageLimit,
            Point3d lineStartPoint, Point3d lineEndPoint, Vector3d startOutward, Vector3d endOutward)
        {
            // Check whether the intersection lies in the outward direction at each endpoint
            bool isOutwardStart = IsOutwardIntersection(lineStartPoint, startOutward, intersection);
            bool isOutwardEnd = IsOutwardIntersection(lineEndPoint, endOutward, intersection);

            // Update start point extension info
            if (startExtensionInfo.IsNaked && isOutwardStart && startDistance < startExtensionInfo.ClosestDistance &&
                startDistance < startBounds && startDistance <= extensionAverageLimit)
            {
                startExtensionInfo.ClosestDistance = startDistance;
                startExtensionInfo.ClosestIntersection = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(intersection));
                startExtensionInfo.ClosestIntersectionObjectId = edgeExtendLimit.ObjectId;
                startExtensionInfo.ClosestIntersectionEdgeWrapper = edgeExtendLimit;
                startExtensionInfo.ElevationName = edgeExtendLimit.LayerName;
                startExtensionInfo.IsValid = true;
                startExtensionInfo.ExtensionResultType = ActionResultType.Valid;

                var curve = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction?.GetObject(edgeExtendLimit.ObjectId, OpenMode.ForRead) as Curve;
                if (curve != null)
                {
                    try
                    {
                        if (IsPointOnCurveGDAP(curve, intersection))
                            startExtensionInfo.PointType = PointType.OnCurve;
                        else
                            startExtensionInfo.PointType = PointType.OnExtendedCurve;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        startExtensionInfo.PointType = PointType.OnCurve;
                    }
                }
            }

            // Update end point extension info
            if (endExtensionInfo.IsNaked && isOutwardEnd && endDistance < endExtensionInfo.ClosestDistance &&
                endDistance < endBounds && endDistance <= extensionAverageLimit)
            {
                endExtensionInfo.ClosestDistance = endDistance;
                endExtensionInfo.ClosestIntersection = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(intersection));
                endExtensionInfo.ClosestIntersectionObjectId = edgeExtendLimit.ObjectId;
                endExtensionInfo.ClosestIntersectionEdgeWrapper = edgeExtendLimit;
                endExtensionInfo.ElevationName = edgeExtendLimit.LayerName;
                endExtensionInfo.IsValid = true;
                endExtensionInfo.ExtensionResultType = ActionResultType.Valid;

                var curve = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction?.GetObject(edgeExtendLimit.ObjectId, OpenMode.ForRead) as Curve;
                if (curve != null)
                {
                    try
                    {
                        if (IsPointOnCurveGDAP(curve, intersection))
                            endExtensionInfo.PointType = PointType.OnCurve;
                        else
                            endExtensionInfo.PointType = PointType.OnExtendedCurve;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        endExtensionInfo.PointType = PointType.OnCurve;
                    }
                }
            }

            // Log when distance exceeds limit but would otherwise be valid
            if (startExtensionInfo.IsNaked && startDistance < startBounds && startDistance > extensionAverageLimit)
            {
                _logger.LogOperation("ExtensionBlocked_Start",
                    $"Extension blocked by average limit - Start distance {startDistance:F2} exceeds limit {extensionAverageLimit:F2}",
                    new Dictionary<string, object> {
                        { "StartDistance", startDistance },
                        { "ExtensionAverageLimit", extensionAverageLimit },
                        { "EdgeId", edgeExtendLimit.ObjectId.Handle.Value }
                    });
            }

            if (endExtensionInfo.IsNaked && endDistance < endBounds && endDistance > extensionAverageLimit)
            {
                _logger.LogOperation("ExtensionBlocked_End",
                    $"Extension blocked by average limit - End distance {endDistance:F2} exceeds limit {extensionAverageLimit:F2}",
                    new Dictionary<string, object> {
                        { "EndDistance", endDistance },
                        { "ExtensionAverageLimit", extensionAverageLimit },
                        { "EdgeId", edgeExtendLimit.ObjectId.Handle.Value }
                    });
            }
        }

        /// <summary>
        /// Computes 2D outward unit vectors at each endpoint of the line.
        /// Starts from the chord direction (start→end): outward at start is its opposite, outward at end is the direction itself.
        /// For curved lines the tangents at the start and end parameters refine these directions.
        /// A degenerate chord yields zero vectors.
        /// </summary>
        private static void ComputeOutwardDirections(
            Curve curve,
            Point3d lineStartPoint,
            Point3d lineEndPoint,
            out Vector3d startOutward,
            out Vector3d endOutward)
        {
            // Primary approach: 2D chord direction.
            // "Outward" at start = opposite of the direction → away from the body.
            // "Outward" at end   = same as the direction → continuing past the end node.

            var lineDir = new Vector3d(lineEndPoint.X - lineStartPoint.X, lineEndPoint.Y - lineStartPoint.Y, 0);
            if (lineDir.Length > 1e-9)
            {
                var lineDirNorm = lineDir.GetNormal();
                startOutward = lineDirNorm.Negate();
                endOutward = lineDirNorm;
            }
            else
            {
                startOutward = new Vector3d(0, 0, 0);
                endOutward = new Vector3d(0, 0, 0);
                return;
            }

            // Secondary: try to refine using curve tangent derivatives (for curved lot lines).
            // At start: tangent points forward along the curve, so outward = negate(tangent).
            // At end: tangent already points outward (past the node).
            try
            {
                // For a curved line the end tangents replace the chord, so on an arc "outward"
                // follows the arc's direction at the node rather than the straight line between
                // the ends.
                var tangentStart = curve.GetFirstDerivative(curve.StartParam);
                var tangentStart2D = new Vector3d(tangentStart.X, tangentStart.Y, 0);
                // A near-zero tangent keeps the chord-based direction for that end only.
                if (tangentStart2D.Length > 1e-9)
                    startOutward = tangentStart2D.GetNormal().Negate();

                var tangentEnd = curve.GetFirstDerivative(curve.EndParam);
                var tangentEnd2D = new Vector3d(tangentEnd.X, tangentEnd.Y, 0);
                if (tangentEnd2D.Length > 1e-9)
                    endOutward = tangentEnd2D.GetNormal();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }

        /// <summary>
        /// Returns true if the intersection point is in the outward direction from the endpoint.
        /// outward must be a unit vector (GetNormal returns unit length).
        /// Allows a small tolerance for the endpoint itself (snap tolerance ≈ close to zero).
        /// </summary>
        private static bool IsOutwardIntersection(Point3d endpoint, Vector3d outward, Point3d intersection)
        {
            // A zero outward vector, from a degenerate chord, turns off direction filtering and
            // accepts every point.
            if (outward.Length <= 1e-9)
                return true;

            // Use the smallest tolerance (endpoint node match) so that the node intersection
            // itself (distance ≈ 0) is always classified as valid.
            double tol = DocumentManager.EndpointMatchTolerance;
            var toIntersection = new Vector3d(intersection.X - endpoint.X, intersection.Y - endpoint.Y, 0);
            if (toIntersection.Length <= tol)
                return true;

            // Positive dot product means same direction as the outward vector
            return toIntersection.DotProduct(outward) >= -tol;
        }

        /// <summary>
        /// Checks whether a point lies on a curve (GetDistAtPoint succeeds).
        /// Used to distinguish OnCurve vs OnExtendedCurve intersections.
        /// </summary>
        private static bool IsPointOnCurveGDAP(Curve cv, Point3d pt)
        {
            try
            {
                _ = cv.GetDistAtPoint(pt);
                // GetDistAtPoint throws for points off the curve, so success here means the point
                // is on the curve as drawn, not only on its extension.
                return true; // no Autodesk.AutoCAD.Runtime.Exception → point is on/near the curve
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // "Point is not on curve or its extension" - this is expected for extended curves
                _logger.LogOperation("Extender.IsPointOnCurveGDAP",
                    "GetDistAtPoint failed",
                    new Dictionary<string, object> { { "X", pt.X }, { "Y", pt.Y }, { "Z", pt.Z }, { "Message", ex.Message } });
            }
            return false;
        }

        #endregion

        #region Utilities Methods

        internal static bool IsFiniteValue(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static void ReplaceCurve(Transaction trans, Curve originalCurve, Curve newCurve)
        {
            BlockTable blockTable = trans.GetObject(DocumentManager.DocumentDatabase.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord modelSpace = trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

            // The new curve must be appended to model space and registered with the transaction
            // before the original is erased, so that both changes commit together.
            modelSpace.AppendEntity(newCurve);
            trans.AddNewlyCreatedDBObject(newCurve, add: true);

            // Immediately erase the original curve if it's no longer needed
            if (originalCurve != null && !originalCurve.IsErased)
                originalCurve.Erase(true);
        }

        private static void HandleArcExtension(double distance, Transaction trans, CurveExtensionType extensionType, Arc arc, out Curve newArc, out double bulge)
        {
            newArc = null;
            bulge = 0.0;
            var center = arc.Center;

            var startPoint = arc.StartPoint;

            var endPoint = arc.EndPoint;

            var radius = arc.Radius;


            // Three COGO points (center, start, end) mark the arc in the drawing only while debug
            // logging is on; nothing reads them.
            if (DocumentManager.EnableDebugLogging)
            {
                Point3dUtils.CreateCogoPoint(trans, center, $"Center point {center.X}-{center.Y}-{center.Z}");
                Point3dUtils.CreateCogoPoint(trans, startPoint, $"Start point {startPoint.X}-{startPoint.Y}-{startPoint.Z}");
                Point3dUtils.CreateCogoPoint(trans, endPoint, $"End point {endPoint.X}-{endPoint.Y}-{endPoint.Z}");
            }
            // The increment is in radians: arc length over radius. For example, distance 5 on
            // radius 10 gives 0.5 rad.
            double angleIncrement = distance / radius;

            bool isClockwise = AngleUtils.IsClockwise(arc);
            double startAngle = arc.StartAngle;
            double endAngle = arc.EndAngle;
            

            if (extensionType == CurveExtensionType.ExtendStart)
            {
                // AutoCAD arcs run counter-clockwise from StartAngle to EndAngle, so ExtendStart
                // moves StartAngle back and ExtendEnd moves EndAngle on.
                startAngle -= angleIncrement;
            }
            else if (extensionType == CurveExtensionType.ExtendEnd)
            {
                endAngle += angleIncrement;
            }

            // Normalize the angles
            startAngle = AngleUtils.NormalizeAngle(startAngle);
            // After normalizing, endAngle can be smaller than startAngle, which makes angleDiff
            // negative and the bulge sign flip. The bulge is output only; the new arc uses the
            // angles directly.
            endAngle = AngleUtils.NormalizeAngle(endAngle);

            // Angle span of the new arc
            double angleDiff = endAngle - startAngle;

            // Calculate the bulge
            bulge = Math.Tan(angleDiff / 4) * (isClockwise ? -1 : 1);

            // Create the extended arc, with the original's properties (layer, color, linetype)
            newArc = new Arc(center, radius, startAngle, endAngle);
            newArc.SetPropertiesFrom(arc);
        }

        private static void HandleLineExtension(double extensionDistance, Curve curve, CurveExtensionType extensionType, out Curve newCurve)
        {
            // Extend the line
            curve.Extend(GetLinearExtensionDistance(extensionType, extensionDistance, curve));
            newCurve = curve;
        }

        private static double GetLinearExtensionDistance(CurveExtensionType extensionType, double extensionDistance, Curve curve)
        {
            // For a Line, the distance at EndPoint is its full length. The end target therefore
            // becomes length plus distance, for example 20 + 5 = 25.
            double parameter = curve is Line ? curve.GetDistAtPoint(curve.EndPoint) : 0.0;

            if (extensionType == CurveExtensionType.ExtendStart)
            {
                // A negative value is returned for the start, so Curve.Extend is given a parameter
                // before the start.
                return -extensionDistance;
            }
            else
            {
                return (parameter + extensionDistance);
            }
        }

        #endregion
    }
}
