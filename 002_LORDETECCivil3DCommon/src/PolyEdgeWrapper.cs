/*
 * Wraps an open polycurve made of child edges and exposes its ordered node chain. Nodes comes from
 * one of two sources. If a ring sampled from a feature line has been loaded, that ring is
 * returned. Otherwise the sub-edges' start and end nodes are merged by position into a lazily
 * rebuilt cache. Adding sub-edges or calling InvalidateNodeCache marks that cache dirty, and the
 * next Nodes read rebuilds it. Feature-line points are deduplicated through a grid-cell index
 * before they replace the ring. The curve helpers look up the reference curve in the active top
 * transaction and return double.MaxValue on any failure.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Utils.Wrapper;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace LORDETEC.Civil3D.Common
{
    public class PolyEdgeWrapper : EdgeWrapperBase, IPolySubEdgeContainer
    {
        /// <summary>
        /// Child edges in the order they were added; AddSubSegment sets each one's Parent to this
        /// wrapper.
        /// </summary>
        private List<EdgeWrapperBase> _subEdgeWrappers = new List<EdgeWrapperBase>();

        /// <summary>
        /// Cached merge of the sub-edge endpoints. It is rebuilt only when _nodesDirty is set and
        /// at least one sub-edge exists.
        /// </summary>
        private List<NodeWrapper> _uniqueNodes = new List<NodeWrapper>();
        // Flag to track if nodes need updating
        private bool _nodesDirty = true;

        /// <summary>
        /// Set when _ringNodes holds feature-line geometry. While it is true and the ring has two
        /// or more nodes, Nodes ignores the sub-edges completely.
        /// </summary>
        private bool _ringNodesLoadedFromFeatureLine;

        private List<NodeWrapper> _ringNodes = new List<NodeWrapper>();

        public List<EdgeWrapperBase> SubEdgeWrappers
        {
            get { return _subEdgeWrappers; }
            // Replacing the list marks the cache dirty. Adding to the returned list directly does
            // not, so such callers must call InvalidateNodeCache.
            set
            {
                _subEdgeWrappers = value;
                _nodesDirty = true;
            }
        }

        public override List<NodeWrapper> Nodes
        {
            get
            {
                // The feature-line ring takes priority, so a dirty sub-edge cache is not rebuilt
                // while such a ring is loaded.
                if (_ringNodesLoadedFromFeatureLine && _ringNodes is { Count: >= 2 })
                    return _ringNodes;

                // If nodes need updating and we have subedges, refresh the cache
                if (_nodesDirty && _subEdgeWrappers.Count > 0)
                {
                    UpdateUniqueNodes();
                    _nodesDirty = false;
                }

                return _uniqueNodes;
            }
        }

        /// <summary>
        /// True when the ring already contains sampled feature-line geometry.
        /// </summary>
        public bool HasDenseFeatureLineNodes =>
            _ringNodesLoadedFromFeatureLine && _ringNodes is { Count: >= 2 };

        /// <summary>
        /// Replaces the synthesized ring with sampled feature-line ring nodes.
        /// </summary>
        public void PreserveDenseFeatureLineNodes(IReadOnlyList<NodeWrapper> nodes)
        {
            if (nodes == null || nodes.Count < 2)
                return;

            // Null entries are dropped. _ringNodes is replaced even if fewer than two nodes
            // remain, but the flag is then cleared, so Nodes falls back to the sub-edge nodes.
            _ringNodes = [.. nodes.Where(node => node != null)];
            _ringNodesLoadedFromFeatureLine = _ringNodes.Count >= 2;
        }

        /// <summary>
        /// Affects only the sub-edge cache. A loaded feature-line ring is still returned by Nodes
        /// afterwards.
        /// </summary>
        public override void InvalidateNodeCache()
        {
            _nodesDirty = true;
        }

        /// <summary>
        /// Start and end follow the order of Nodes, so they are null when Nodes is empty.
        /// </summary>
        public override NodeWrapper StartNode => Nodes.FirstOrDefault();

        public override NodeWrapper EndNode => Nodes.LastOrDefault();

        public PolyEdgeWrapper(Curve curve, bool flatten, string jsonLayerName) : base(curve, flatten, jsonLayerName)
        {
        }

        private void UpdateUniqueNodes()
        {
            // Nodes are keyed by original position under the global tolerance comparer, so the
            // first node seen at a position wins. Example: sub-edges A→B and B→C give A, B, C; the
            // second B is skipped.
            Dictionary<Point3dWrapper, NodeWrapper> uniqueNodesMap = new(new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false));

            // Add all nodes from subedges
            foreach (EdgeWrapperBase subEdge in _subEdgeWrappers.Where(e => e != null))
            {
                // Add start node if not already in the map
                if (subEdge.StartNode is { IsErased: false })
                {
                    Point3dWrapper startKey = subEdge.StartNode.OriginalPosition;

                    if (!uniqueNodesMap.ContainsKey(startKey))
                    {
                        // Elevation is filled only for the node that is kept, before it enters the
                        // map.
                        NodeElevationResolver.FillMissingElevationFromZ(subEdge.StartNode);
                        uniqueNodesMap[startKey] = subEdge.StartNode;
                    }
                }

                // Add end node if not already in the map
                if (subEdge.EndNode is not { IsErased: false })
                    continue;

                Point3dWrapper endKey = subEdge.EndNode.OriginalPosition;

                if (uniqueNodesMap.ContainsKey(endKey))
                    continue;

                NodeElevationResolver.FillMissingElevationFromZ(subEdge.EndNode);
                uniqueNodesMap[endKey] = subEdge.EndNode;
            }

            _uniqueNodes = [.. uniqueNodesMap.Values];
        }

        /// <summary>
        /// Helper method to resolve the reference curve with proper null and disposal checks
        /// </summary>
        private Curve ResolveReferenceCurve()
        {
            // Requires an already open top transaction and starts none; without one the result is
            // null.
            if (DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction == null)
            {
                GradingFeatureLinesLogger.Debug("No active transaction found while resolving reference curve.");
                return null;
            }

            Curve curve = null;
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            try
            {
                // First try to resolve via FeatureLineObjectId
                if (FeatureLineObjectId is { IsValid: true, IsErased: false })
                {
                    try
                    {
                        curve = transaction.GetObject(FeatureLineObjectId.Value, OpenMode.ForRead) as FeatureLine;
                    }
                    catch (Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"Error accessing feature line: {ex.Message}");
                    }
                }

                // If FeatureLine resolution failed, try ObjectId
                if (curve is null && CorridorFeatureLine is not null && !string.IsNullOrEmpty(CodeName) &&
                    ObjectId is { IsValid: true, IsErased: false })
                {
                    try
                    {
                        curve = transaction.GetObject(ObjectId, OpenMode.ForRead) as Curve;
                    }
                    catch (Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"Error accessing curve: {ex.Message}");
                    }
                }

                // Final disposal check
                if (curve is not null && (curve.IsDisposed || curve.IsErased))
                {
                    GradingFeatureLinesLogger.Debug("Resolved curve is disposed or erased.");
                    curve = null;
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"Exception in ResolveReferenceCurve: {ex.Message}");
                curve = null;
            }

            return curve;
        }

        /// <summary>
        /// Returns the second value of Checker.IsPointOnCurve for the node's original position, or
        /// double.MaxValue as a failure sentinel for a missing node, position, database or curve.
        /// </summary>
        private double GetParameterAtNode(NodeWrapper node)
        {
            if (node == null || node.OriginalPosition == null) return double.MaxValue;
            if (DocumentManager.DocumentDatabase == null) return double.MaxValue;

            try
            {
                // When no transaction is open, a short one is started just for this lookup. The
                // curve is read inside the using block, before the context is disposed.
                Transaction tr = DocumentManager.ActiveDocument.TransactionManager?.TopTransaction;
                if (tr == null)
                {
                    using (TransactionContext ctx =
                           TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetParameterAtNode"))
                    {
                        tr = DocumentManager.ActiveDocument.TransactionManager?.TopTransaction;

                        ctx.Complete();

                        return GetClosestPointOnCurve(node, tr);
                    }
                }

                return GetClosestPointOnCurve(node, tr);
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in GetParameterAtNode: {ex.Message}-{ex.StackTrace}\n");
                return double.MaxValue;
            }
        }

        public void AddSubSegments(List<EdgeWrapperBase> edges)
        {
            foreach (var edge in edges)
            {
                AddSubSegment(edge);
            }
        }

        /// <summary>
        /// With setAttributes false, the edge keeps its own attributes and ObjectId. Parent is set
        /// in both cases, and the node cache is marked dirty.
        /// </summary>
        public void AddSubSegment(EdgeWrapperBase edge, bool setAttributes = true)
        {
            if (setAttributes)
                SetAttributes(edge);

            edge.Parent = this;
            _subEdgeWrappers.Add(edge);
            _nodesDirty = true;
        }

        /// <summary>
        /// Sets the attributes of the edge. The ObjectId is set to the ObjectId of the parent, because it needs to be treated
        /// as a single object, not a collection of edges during the calculation.
        /// </summary>
        private void SetAttributes(EdgeWrapperBase edge)
        {
            // The child takes the parent's attributes and ObjectId, so all sub-edges resolve to
            // the same drawing object.
            edge.Attributes = Attributes;
            edge.ObjectId = ObjectId;
            edge.CopyBlockSourceIdentity(this);
        }

        private double GetClosestPointOnCurve(NodeWrapper node, Transaction tr)
        {
            // A valid feature-line id routes through ResolveReferenceCurve, which reads the top
            // transaction itself rather than tr. Otherwise ObjectId is opened through tr, and a
            // failure there reaches the catch in GetParameterAtNode.
            var curve = FeatureLineObjectId is { IsValid: true }
                ? ResolveReferenceCurve()
                : tr.GetObject(ObjectId, OpenMode.ForRead) as Curve;

            if (curve == null) return double.MaxValue;

            // Get point coordinates with better protection
            Point3d point;
            try
            {
                // A position that cannot be converted yields the sentinel instead of throwing.
                point = node.OriginalPosition.GetAutocadPoint3d();
            }
            catch
            {
                return double.MaxValue;
            }

            // The check uses a fixed 1e-06 tolerance; a null result means the point is not on the
            // curve.
            var resultOnCurve = Checker.IsPointOnCurve(curve, point, false, 1e-06);
            return resultOnCurve == null ? double.MaxValue : resultOnCurve.Value.Item2;
        }

        public PolyEdgeWrapper(NodeWrapper nodeA, NodeWrapper nodeB, ObjectId objectId, string layerName, string jsonLayerName, string codeName) : base(nodeA, nodeB, objectId, layerName, jsonLayerName, codeName)
        {
        }

        /// <summary>
        /// Runtime errors while reading the points, or fewer than two points, leave the existing
        /// nodes unchanged.
        /// </summary>
        internal void AddNodesToEdgeFromExistingFeatureLine(FeatureLine existingFeatureLine)
        {
            if (existingFeatureLine == null)
                return;

            Point3dCollection allPoints;
            try
            {
                allPoints = GetFeatureLinePoints(existingFeatureLine, FeatureLinePointType.AllPoints, nameof(AddNodesToEdgeFromExistingFeatureLine));
            }
            catch (Exception)
            {
                return;
            }

            if (allPoints == null || allPoints.Count < 2)
                return;

            AddNodesToEdgeFromFeatureLinePoints(allPoints.Cast<Point3d>().ToArray());
        }

        /// <summary>
        /// Points are added in geometry order. A point within tolerance of an already sampled point
        /// is dropped, so the first occurrence keeps its place.
        /// </summary>
        internal override void AddNodesToEdgeFromFeatureLinePoints(IReadOnlyList<Point3d> allPoints)
        {
            if (allPoints == null || allPoints.Count < 2)
                return;

            List<NodeWrapper> sampledNodes = [];
            var comparer = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);
            // The cell size equals the merge tolerance, so points the comparer can match lie at
            // most one cell apart on each axis. The fallback of 1e-6 applies when the tolerance is
            // zero or negative. Example: with cell size 0.5, point (1.2, 3.7, 0) falls in cell (2,
            // 7, 0), and a point with X 1.6 falls in the neighbouring cell 3.
            double cellSize = DocumentManager.GlobalEqualPointTolerance > 0d
                ? DocumentManager.GlobalEqualPointTolerance
                : 1e-6;
            Dictionary<(long X, long Y, long Z), List<NodeWrapper>> spatialIndex = [];

            foreach (Point3d geometryPoint in allPoints)
            {
                Point3dWrapper point = Point3dWrapper.ToPoint3dWrapper(geometryPoint);
                long xCell = (long)Math.Floor(point.X / cellSize);
                long yCell = (long)Math.Floor(point.Y / cellSize);
                long zCell = (long)Math.Floor(point.Z / cellSize);
                bool added = false;

                // Searches the 3×3×3 block of cells around the point and stops at the first match.
                for (long xOffset = xCell - 1; xOffset <= xCell + 1 && !added; xOffset++)
                {
                    for (long yOffset = yCell - 1; yOffset <= yCell + 1 && !added; yOffset++)
                    {
                        for (long zOffset = zCell - 1; zOffset <= zCell + 1 && !added; zOffset++)
                        {
                            if (!spatialIndex.TryGetValue((xOffset, yOffset, zOffset), out List<NodeWrapper> nearbyNodes))
                                continue;

                            added = nearbyNodes.Any(node => comparer.Equals(node.OriginalPosition, point));
                        }
                    }
                }

                if (added)
                    continue;

                // Nodes is read again on each iteration, which is either the sub-edge nodes or a
                // ring loaded earlier. NodeChainMerge picks the node for this point from those and
                // the geometry Z.
                NodeWrapper ringNode = NodeChainMerge.ReuseOrCreateAt(Nodes, point, geometryPoint.Z);
                sampledNodes.Add(ringNode);

                if (!spatialIndex.TryGetValue((xCell, yCell, zCell), out List<NodeWrapper> cellNodes))
                {
                    cellNodes = [];
                    spatialIndex[(xCell, yCell, zCell)] = cellNodes;
                }

                cellNodes.Add(ringNode);
            }

            // The sampled chain is merged with the current Nodes before it replaces the ring. The
            // flag is set only if the merged result has two or more nodes.
            _ringNodes = NodeChainMerge.PreserveUnrepresentedNodes(Nodes, sampledNodes);
            _ringNodesLoadedFromFeatureLine = _ringNodes.Count >= 2;
        }
    }
}
