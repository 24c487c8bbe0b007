/*
 * Decides whether two edges leave a hanging node error and measures how far an edge overhangs the
 * curve it was extended to. Both public methods open the edges' curves through the active
 * document's top transaction. They order each edge's nodes by their position along its curve and
 * pass them to HangChecker.AnalyzeHang, which finds the error. A HangingDetectorProjectionCache
 * can be shared across many pair checks to reuse node-to-curve parameters. Pairs that are
 * disjoint, joined or connected only at non-naked nodes are rejected early, before any hang
 * analysis runs.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using Exception = System.Exception;
using Dtos;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Managers;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Intersect = Autodesk.AutoCAD.DatabaseServices.Intersect;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;

namespace Utils.CurveUtils {
    // Inside the namespace, so that FeatureLine is the Civil type and not the namespace Utils.FeatureLine.
    using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;
    /// <summary>
    /// Request-scoped projection cache for hang candidate nodes.
    /// </summary>
    public sealed class HangingDetectorProjectionCache {
        /// <summary>
        /// Outer key is the curve's ObjectId and inner key is the node, so the same node projected
        /// onto two different curves keeps two separate parameters.
        /// </summary>
        private readonly Dictionary<ObjectId, Dictionary<NodeWrapper, double>> _parameters = new();

        public int CacheHits { get; private set; }

        public int CacheMisses { get; private set; }

        public int EntryCount { get; private set; }

        /// <summary>
        /// On a hit, the cached parameter comes back and CacheHits grows; otherwise parameter is 0
        /// and false is returned.
        /// </summary>
        public bool TryGet(Curve curve, NodeWrapper node, out double parameter) {
            parameter = 0;
            if (!CanCache(curve, node))
                return false;

            if (_parameters.TryGetValue(curve.ObjectId, out Dictionary<NodeWrapper, double> byNode) &&
                byNode.TryGetValue(node, out parameter))
            {
                CacheHits++;
                return true;
            }

            // Misses are counted only for cacheable pairs, because an uncacheable pair returns
            // false earlier without touching either counter.
            CacheMisses++;
            return false;
        }

        /// <summary>
        /// A second Store for the same curve and node overwrites the earlier parameter.
        /// </summary>
        public void Store(Curve curve, NodeWrapper node, double parameter) {
            if (!CanCache(curve, node))
                return;

            if (!_parameters.TryGetValue(curve.ObjectId, out Dictionary<NodeWrapper, double> byNode)) {
                byNode = new Dictionary<NodeWrapper, double>();
                _parameters.Add(curve.ObjectId, byNode);
            }

            // EntryCount counts distinct curve and node pairs, so overwriting an existing entry
            // does not raise it.
            if (!byNode.ContainsKey(node))
                EntryCount++;

            byNode[node] = parameter;
        }

        /// <summary>
        /// Curves whose ObjectId is null or invalid, and nodes without an OriginalPosition, are
        /// never looked up or stored. Geometry that has no usable ObjectId therefore bypasses the
        /// cache.
        /// </summary>
        private static bool CanCache(Curve curve, NodeWrapper node) {
            return curve != null
                && node?.OriginalPosition != null
                && curve.ObjectId.IsValid
                && !curve.ObjectId.IsNull;
        }
    }
    /// <summary>
    /// Detects hanging node errors between edge pairs
    /// </summary>
    public class HangingDetector {
        /// <summary>
        /// Optimized version that only compares nodes that are actually near the other curve
        /// </summary>
        public static PointDistanceError? GetInvalidIntersectionNodesOptimized(EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB, double minExtension, double maxExtension, bool isBetweenRW = false, HangingDetectorProjectionCache projectionCache = null) {
            // Overlapping edges are not treated as a hang pair, so no error is reported for them.
            if (edgeWrapperA.HasOverlapWith(edgeWrapperB))
                return null;

            List<NodeWrapper> edgeANodesList = edgeWrapperA.Nodes;
            List<NodeWrapper> edgeBNodesList = edgeWrapperB.Nodes;

            // This method needs a caller that already holds an open transaction and throws without
            // one. GetOverhangDistance returns 0 in the same case.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null) {
                throw new InvalidOperationException("No active transaction found.");
            }

            Curve? curveA = null;
            Curve? curveB = null;
            try {
                // Any failure while opening either object, or an object that is not a Curve, ends
                // the check with null rather than an error.
                curveA = transaction.GetObject(edgeWrapperA.ObjectId, OpenMode.ForRead) as Curve;
                curveB = transaction.GetObject(edgeWrapperB.ObjectId, OpenMode.ForRead) as Curve;
            } catch (Exception) {
                return null;
            }

            if (curveA == null || curveB == null || !Checker.IsCurveUsable(curveA) || !Checker.IsCurveUsable(curveB)) {
                return null;
            }

            Polyline trimmedCurveA = null;
            Polyline trimmedCurveB = null;
            try {
                // Trimmed polylines are built from the edge's trimmed geometry. Where none exists,
                // null is returned and the drawing curve itself is analyzed instead.
                trimmedCurveA = CreateTrimmedCurve(edgeWrapperA, curveA);
                trimmedCurveB = CreateTrimmedCurve(edgeWrapperB, curveB);

                return AnalyzeUsableCurves(
                    edgeWrapperA,
                    edgeWrapperB,
                    trimmedCurveA ?? curveA,
                    trimmedCurveB ?? curveB,
                    edgeANodesList,
                    edgeBNodesList,
                    transaction,
                    minExtension,
                    maxExtension,
                    isBetweenRW,
                    projectionCache
                );
            } finally {
                // The trimmed polylines are created here rather than opened through the
                // transaction, so they are disposed here on every exit path, including exceptions
                // from the analysis.
                trimmedCurveA?.Dispose();
                trimmedCurveB?.Dispose();
            }
        }

        private static Polyline? CreateTrimmedCurve(EdgeWrapperBase edgeWrapper, Curve drawingCurve) {
            // When the edge has a Parent, the parent's trimmed geometry is used, and the drawing
            // curve is passed along to build it.
            EdgeWrapperBase geometrySource = edgeWrapper?.Parent ?? edgeWrapper;
            if (geometrySource == null || !geometrySource.HasTrimmedGeometry)
                return null;

            try {
                return geometrySource.CreateTrimmedGeometryPolyline(drawingCurve);
            } catch (Autodesk.AutoCAD.Runtime.Exception) {
                return null;
            }
        }

        private static PointDistanceError? AnalyzeUsableCurves(
            EdgeWrapperBase edgeWrapperA,
            EdgeWrapperBase edgeWrapperB,
            Curve curveA,
            Curve curveB,
            List<NodeWrapper> edgeANodesList,
            List<NodeWrapper> edgeBNodesList,
            Transaction transaction,
            double minExtension,
            double maxExtension,
            bool isBetweenRW,
            HangingDetectorProjectionCache projectionCache) {

            try {
                // Check if curves actually connect to each other - no hang checking needed for connected curves
                Point3d startA = curveA.StartPoint;
                // Endpoints are compared with the global equal-point tolerance. For example, with
                // a tolerance of 0.001, endpoints 0.0005 apart count as shared.
                Point3d endA = curveA.EndPoint;
                Point3d startB = curveB.StartPoint;
                Point3d endB = curveB.EndPoint;

                // Check for actual point connections
                bool shareStartStart = startA.DistanceTo(startB) <= DocumentManager.GlobalEqualPointTolerance;
                bool shareStartEnd = startA.DistanceTo(endB) <= DocumentManager.GlobalEqualPointTolerance;
                bool shareEndStart = endA.DistanceTo(startB) <= DocumentManager.GlobalEqualPointTolerance;
                bool shareEndEnd = endA.DistanceTo(endB) <= DocumentManager.GlobalEqualPointTolerance;

                // A shared endpoint normally means the curves are connected and cannot hang. The
                // exception is a shared point that sits on a naked node of either edge, which
                // still goes on to hang analysis.
                if ((shareStartStart || shareStartEnd || shareEndStart || shareEndEnd) &&
                    !ConnectionInvolvesNakedNode(startA, endA, startB, endB, edgeWrapperA, edgeWrapperB, DocumentManager.GlobalEqualPointTolerance))
                    return null;

                // Curves that OverlapDetector can join within the tolerance are also treated as
                // connected. A failure in any of these checks is only logged, and detection
                // continues.
                if (OverlapDetector.TryJoinCurves(curveA, curveB, DocumentManager.GlobalEqualPointTolerance))
                    return null;
            } catch (Exception ex) {
                // Connection check failed - continue with hang detection
                GradingFeatureLinesLogger.Debug("\nError in curve join check: " + ex.Message + "\n");
            }

            // Get extents for later use
            Extents3d curveAExtents;
            Extents3d curveBExtents;
            try {
                curveAExtents = curveA.GeometricExtents;
                curveBExtents = curveB.GeometricExtents;
            } catch (Exception ex) {
                // Cannot get bounds - skip this pair
                GradingFeatureLinesLogger.Debug("\nCannot get curve bounds: " + ex.Message + "\n");
                return null;
            }

            // The bounding boxes are compared with maxExtension * 2 as the margin. For example,
            // maxExtension 0.5 allows a gap of up to 1.0 before the pair is skipped.
            if (!curveAExtents.OverlapsWith(curveBExtents, maxExtension * 2)) {
                return null;
            }

            // Feature lines are read only for edges that carry a FeatureLineObjectId. Their
            // elevation points feed the early connection checks below.
            FeatureLine? featureLineA = edgeWrapperA.FeatureLineObjectId != null ? 
                FeatureLineUtils.GetFeatureLineForRead(transaction, edgeWrapperA.FeatureLineObjectId.Value) : 
                null;
            FeatureLine? featureLineB = edgeWrapperB.FeatureLineObjectId != null ? 
                FeatureLineUtils.GetFeatureLineForRead(transaction, edgeWrapperB.FeatureLineObjectId.Value) : 
                null;
            
            Point3dCollection? pointsA = featureLineA?.GetPoints(FeatureLinePointType.ElevationPoint);
            Point3dCollection? pointsB = featureLineB?.GetPoints(FeatureLinePointType.ElevationPoint);

            // Nodes whose IsNaked is false or null both count as non-naked here. Membership in
            // these sets relies on Point3dWrapper equality.
            var nonNakedNodesA = new HashSet<Point3dWrapper>(edgeANodesList.Where(n => n.IsNaked != true).Select(n => n.OriginalPosition));
            HashSet<Point3dWrapper> featureLinePointsA = pointsA != null ? 
                new HashSet<Point3dWrapper>(pointsA.Cast<Point3d>().Select(p => Point3dWrapper.ToPoint3dWrapper(p))) : 
                [];
                
            Point3dWrapper bStart = edgeWrapperB.StartNode.OriginalPosition;
            Point3dWrapper bEnd = edgeWrapperB.EndNode.OriginalPosition;

            // Early naked node checks
            if (pointsB != null) {
                // This block runs only when edge B has a feature line. If B's first or last
                // elevation point is an elevation point of A, or B's start or end node position is
                // a non-naked node of A, the edges are taken as joined and no error is reported.
                Point3dWrapper startBPoint = Point3dWrapper.ToPoint3dWrapper(pointsB.Cast<Point3d>().FirstOrDefault());
                Point3dWrapper endBPoint = Point3dWrapper.ToPoint3dWrapper(pointsB.Cast<Point3d>().LastOrDefault());

                if (featureLinePointsA.Contains(startBPoint) ||
                    featureLinePointsA.Contains(endBPoint) ||
                    nonNakedNodesA.Contains(bStart) ||
                    nonNakedNodesA.Contains(bEnd))
                    return null;
            }

            try {
                // Convert to sets for faster intersection operations
                var nodeSetA = edgeANodesList.Select(n => n).ToHashSet();
                var nodeSetB = edgeBNodesList.Select(n => n).ToHashSet();

                // Pre-sort nodes by distance along curves for more targeted queries
                var sortedNodesA = SortNodesByParameterDistance(nodeSetA, curveA, projectionCache);
                var sortedNodesB = SortNodesByParameterDistance(nodeSetB, curveB, projectionCache);

                // Do the expensive curve intersection only once using optimized nodes
                PointDistanceError distanceError = HangChecker.AnalyzeHang(
                    curveA,
                    curveB,
                    minExtension,
                    maxExtension,
                    sortedNodesA,
                    sortedNodesB,
                    Intersect.ExtendThis,
                    DocumentManager.GlobalEqualPointTolerance,
                    isBetweenRW,
                    edgeWrapperA,
                    edgeWrapperB
                );

                // A result whose naked node overlaps is discarded, so overlapping nodes never
                // report a hang.
                if (distanceError.ErrorType != NodeErrorType.None &&
                    distanceError.NakedNode != null &&
                    distanceError.NakedNode.IsOverlapping) {
                    return null;
                }

                return distanceError;
            } catch (Exception ex) {
                GradingFeatureLinesLogger.Debug("\nError in node optimization: " + ex.Message + "\n");
                // Besides the debug line, a warning with both edges' diagnostic handles goes to
                // the shared logger. The pair then yields null.
                GradingFeatureLinesLogger log = GradingFeatureLinesLogger.Instance;
                log.LogMessage(
                    $"HangAnalysisThrew {edgeWrapperA?.DiagnosticsHandleString ?? "unknown"} vs {edgeWrapperB?.DiagnosticsHandleString ?? "unknown"} " +
                    $"exception={ex.GetType().Name} message={ex.Message}",
                    LogLevel.Warning);
            }

            return null;
        }

        /// <summary>
        /// Gets the actual overhang distance from nodes based on which direction they are
        /// </summary>
        public static double GetOverhangDistance(EdgeWrapperBase edgeWrapper, ExtensionInfo extensionInfo, double minExtension, double maxExtension) {
            // Every failed precondition or failure below yields 0 rather than an exception, so
            // callers always get a number.
            if (edgeWrapper == null || extensionInfo == null || !extensionInfo.IsValid) {
                return 0;
            }

            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null) {
                return 0;
            }

            try {
                Curve? curveA = transaction.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                // The second curve is the object recorded in extensionInfo as the closest
                // intersection, not a second edge.
                Curve? curveB = transaction.GetObject(extensionInfo.ClosestIntersectionObjectId, OpenMode.ForRead) as Curve;

                if (curveA == null || curveB == null || !Checker.IsCurveUsable(curveA) || !Checker.IsCurveUsable(curveB)) {
                    return 0;
                }

                // No overhang when any naked node is overlapping
                HashSet<NodeWrapper> nodes = edgeWrapper.Nodes.Select(n => n).ToHashSet();

                // The overlap test runs once before the removed parameter point nodes are added
                // and once after, so an overlapping naked node from either source yields 0.
                if (nodes.Any(n => n?.IsNaked == true && n?.IsOverlapping == true)) {
                    return 0;
                }

                // Add removed parameter point nodes to the overhang calculation
                if (edgeWrapper.SplitInfo?.RemovedParameterPointPairs != null) {
                    // Nodes removed during splitting are added back so that they still take part
                    // in the overhang measurement.
                    foreach (PointDistancePair pair in edgeWrapper.SplitInfo.RemovedParameterPointPairs.Values) {
                        NodeWrapper node = pair.Node;
                        nodes.Add(node);
                    }
                    GradingFeatureLinesLogger.Debug($"\nAdded {edgeWrapper.SplitInfo.RemovedParameterPointPairs.Count} removed parameter point pairs to node collection for overhang analysis (Included=false)");
                }

                if (nodes.Any(n => n?.IsNaked == true && n?.IsOverlapping == true)) {
                    return 0;
                }

                // Sort nodes by distance along curve for more targeted queries
                var sortedNodes = SortNodesByParameterDistance(nodes, curveA);

                // No projection cache is passed for this edge's nodes, so each call projects them
                // onto curveA again.
                EdgeWrapperBase? targetEdgeWrapper = null;
                if (extensionInfo.ClosestIntersectionEdgeWrapper != null) {
                    targetEdgeWrapper = extensionInfo.ClosestIntersectionEdgeWrapper;
                }

                // Intersect.OnBothOperands counts only real crossings of the two curves, without
                // extending either. No node set is given for the target curve, and the between-RW
                // flag is fixed to false.
                PointDistanceError distanceError = HangChecker.AnalyzeHang(
                    curveA,
                    curveB,
                    minExtension,
                    maxExtension,
                    sortedNodes,
                    null,
                    Intersect.OnBothOperands,
                    DocumentManager.GlobalEqualPointTolerance,
                    false,
                    edgeWrapper,
                    targetEdgeWrapper
                );

                if (distanceError.ErrorType != NodeErrorType.None &&
                    distanceError.NakedNode != null &&
                    distanceError.NakedNode.IsOverlapping) {
                    return 0;
                }

                // Only an Overhang result gives a distance. Any other error type, including None,
                // gives 0.
                return distanceError.ErrorType == NodeErrorType.Overhang ? distanceError.Distance : 0;
            } catch (Exception ex) {
                GradingFeatureLinesLogger.Debug("\nError checking overhang: " + ex.Message + "\n");
            }

            return 0;
        }

        /// <summary>
        /// Sorts nodes by their parameter values along the curve (if available) or distance to the curve
        /// </summary>
        private static HashSet<NodeWrapper> SortNodesByParameterDistance(
            HashSet<NodeWrapper> nodes, 
            Curve curve,
            HangingDetectorProjectionCache projectionCache = null) {
            // A null node set returns an empty set, and an empty set or null curve returns the
            // input unchanged.
            if (nodes == null || curve == null || !nodes.Any()) {
                return nodes ?? [];
            }

            try {
                // Each node gets one sort key: its parameter distance on the curve when that can
                // be found, else its straight distance to the curve start. Nodes are then ordered
                // by that key and collected into a HashSet, which is what callers enumerate.
                var nodeParameters = new List<(NodeWrapper node, double parameter)>();
                
                foreach (NodeWrapper node in nodes) {
                    try {
                        Point3d nodePosition = node.OriginalPosition.GetAutocadPoint3d();
                        
                        // Use the cached parameter if this node was already projected onto the curve
                        double paramDistance;
                        if (projectionCache != null && projectionCache.TryGet(curve, node, out paramDistance)) {
                            nodeParameters.Add((node, paramDistance));
                            continue;
                        }
                        
                        // Calculate parameter on curve
                        Point3d closestPoint = curve.GetClosestPointTo(nodePosition, false);
                        var parameterResult = Checker.IsPointOnCurve(curve, closestPoint, false);
                        
                        // Only a parameter found on the curve is cached. Fallback distances are
                        // recomputed on each call.
                        if (parameterResult.HasValue) {
                            paramDistance = parameterResult.Value.ParamDistance;
                            projectionCache?.Store(curve, node, paramDistance);
                        } else {
                            // For example, a node at (3,4,0) on a curve starting at the origin
                            // gets key 5, ranked against other nodes' parameter distances.
                            paramDistance = nodePosition.DistanceTo(curve.StartPoint);
                        }
                        
                        nodeParameters.Add((node, paramDistance));
                    } catch (Exception ex) {
                        // Fallback to distance-based sorting for this node
                        Point3d nodePosition = node.OriginalPosition.GetAutocadPoint3d();
                        // A failure for one node gives it the same start-distance key and does not
                        // stop sorting the rest.
                        double fallbackDistance = nodePosition.DistanceTo(curve.StartPoint);
                        nodeParameters.Add((node, fallbackDistance));
                        
                        GradingFeatureLinesLogger.Debug($"\nWarning: Could not calculate parameter for node at {nodePosition.X},{nodePosition.Y},{nodePosition.Z}, using distance fallback: {ex.Message}");
                    }
                }

                // Sort by parameter (for intersections) or distance (for connections)
                var sortedNodes = nodeParameters
                    .OrderBy(item => item.parameter)
                    .Select(item => item.node)
                    .ToHashSet();

                return sortedNodes;
            } catch (Exception ex) {
                GradingFeatureLinesLogger.Debug("\nError sorting nodes by parameter distance: " + ex.Message);
                // If building or ordering the keys fails as a whole, the caller gets the unsorted
                // set it passed in.
                return nodes; // Return original if sorting fails
            }
        }

        private static bool ConnectionInvolvesNakedNode(
            Point3d startA,
            Point3d endA,
            Point3d startB,
            Point3d endB,
            EdgeWrapperBase edgeA,
            EdgeWrapperBase edgeB,
            double tolerance) {
            // Each of the four endpoint pairings is tested separately. A pairing counts only if
            // its two points coincide and at least one edge has a naked node at that spot. For
            // example, A's end meeting B's start where only B's start node is naked returns true.
            if (startA.DistanceTo(startB) <= tolerance &&
                (IsNakedAtPoint(edgeA, startA) || IsNakedAtPoint(edgeB, startB)))
                return true;

            if (startA.DistanceTo(endB) <= tolerance &&
                (IsNakedAtPoint(edgeA, startA) || IsNakedAtPoint(edgeB, endB)))
                return true;

            if (endA.DistanceTo(startB) <= tolerance &&
                (IsNakedAtPoint(edgeA, endA) || IsNakedAtPoint(edgeB, startB)))
                return true;

            if (endA.DistanceTo(endB) <= tolerance &&
                (IsNakedAtPoint(edgeA, endA) || IsNakedAtPoint(edgeB, endB)))
                return true;

            return false;
        }

        /// <summary>
        /// Returns true when a naked node of the edge lies within the global equal-point tolerance
        /// of the point. Nodes with no OriginalPosition are ignored, and an edge without nodes is
        /// never naked.
        /// </summary>
        private static bool IsNakedAtPoint(EdgeWrapperBase edge, Point3d point) {
            if (edge?.Nodes == null)
                return false;

            return edge.Nodes
                .Where(node => node?.IsNaked == true && node.OriginalPosition != null)
                .Any(node => node.OriginalPosition.GetAutocadPoint3d().DistanceTo(point) <= DocumentManager.GlobalEqualPointTolerance);
        }
    }
}
