/*
 * Wraps a closed ring of sub-edges or of a single closed polyline. Nodes is either a ring sampled
 * from feature-line points or one rebuilt lazily from the sub-edge start nodes. Both sources
 * append a copy of the first position when the ring needs closing, so the ring ends where it
 * starts. StartNode and EndNode resolve to the same seam node: an assigned node, or else the first
 * sub-edge's start. The two sealed subclasses only add constructors for Polyline and Polyline3d
 * sources.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace LORDETEC.Civil3D.Common
{
    public class PolyEdgeWrapperClosed : EdgeWrapperBase, IPolySubEdgeContainer
    {
        public List<EdgeWrapperBase> SubEdgeWrappers
        {
            get { return _subEdgeWrappers; }
            set
            {
                _subEdgeWrappers = value;
                _ringNodesDirty = true;
            }
        }

        private List<EdgeWrapperBase> _subEdgeWrappers = new List<EdgeWrapperBase>();

        /// <summary>
        /// Assigning either StartNode or EndNode stores the value here, and both getters return it.
        /// The ring therefore has a single seam node.
        /// </summary>
        private NodeWrapper _assignedRingNode;

        private List<NodeWrapper> _ringNodes = new List<NodeWrapper>();
        /// <summary>
        /// Set by every change to the sub-edges and cleared after a rebuild from them.
        /// </summary>
        private bool _ringNodesDirty = true;

        private bool _ringNodesLoadedFromFeatureLine;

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

            // Null entries are dropped. If fewer than two remain, the flag is cleared and Nodes
            // rebuilds from the sub-edges.
            _ringNodes = [.. nodes.Where(node => node != null)];
            _ringNodesLoadedFromFeatureLine = _ringNodes.Count >= 2;
        }

        /// <summary>
        /// Adds multiple sub-edges to this polycurve, setting attributes to each edge.
        /// </summary>
        public void AddSubSegments(List<EdgeWrapperBase> edges)
        {
            foreach (var edge in edges)
            {
                AddSubSegment(edge);
            }
        }

        /// <summary>
        /// Adds a sub-edge to this polycurve, setting attributes to the edge.
        /// </summary>
        public void AddSubSegment(EdgeWrapperBase edge, bool setAttributes = true)
        {
            if (setAttributes)
                SetAttributes(edge);

            // Parent is set whether or not attributes are copied, and the ring is marked for
            // rebuild.
            edge.Parent = this;
            _subEdgeWrappers.Add(edge);
            _ringNodesDirty = true;
        }

        /// <summary>
        /// Sets the attributes of the edge. The ObjectId is set to the ObjectId of the parent, because it needs to be treated
        /// as a single object, not a collection of edges during the calculation.
        /// </summary>
        private void SetAttributes(EdgeWrapperBase edge)
        {
            edge.Attributes = Attributes;
            edge.ObjectId = ObjectId;
            edge.CopyBlockSourceIdentity(this);
        }

        /// <summary>
        /// Gets all ring nodes, either sampled from a feature line or built from the sub-edges.
        /// </summary>
        public override List<NodeWrapper> Nodes
        {
            get
            {
                if (_ringNodesLoadedFromFeatureLine && _ringNodes is { Count: >= 2 })
                    return _ringNodes;

                // If cache is dirty or empty, rebuild it
                if (_ringNodesDirty || _ringNodes == null || _ringNodes.Count < 2)
                {
                    RebuildRingNodesFromSubEdges();
                    _ringNodesDirty = false;
                }

                return _ringNodes;
            }
        }

        /// <summary>
        /// Has no effect while a feature-line ring of two or more nodes is loaded, because Nodes
        /// returns that ring first.
        /// </summary>
        public override void InvalidateNodeCache()
        {
            _ringNodesDirty = true;
        }

        internal void AddNodesToEdgeFromExistingFeatureLine(FeatureLine existingFeatureLine)
        {
            if (existingFeatureLine == null)
                return;

            // All points are tried first and PI points second. Fewer than two points leaves the
            // current ring unchanged.
            Point3dCollection points = TryGetFeatureLinePoints(existingFeatureLine);
            if (points == null || points.Count < 2)
                return;

            AddNodesToEdgeFromFeatureLinePoints(points.Cast<Point3d>().ToArray());
        }

        internal override void AddNodesToEdgeFromFeatureLinePoints(IReadOnlyList<Point3d> allPoints)
        {
            if (allPoints == null || allPoints.Count < 2)
                return;

            // The ring is cleared before sampling. If all points merge into one node, the flag
            // ends false and Nodes falls back to the sub-edges.
            _ringNodes = [];
            // Closed rings use ClosedRingEqualPointTolerance for merging, not the global tolerance
            // of the open variant.
            var comparer = new CustomPoint3dComparer(DocumentManager.ClosedRingEqualPointTolerance, false);
            double cellSize = DocumentManager.ClosedRingEqualPointTolerance > 0d
                ? DocumentManager.ClosedRingEqualPointTolerance
                : 1e-6;
            Dictionary<(long X, long Y, long Z), List<NodeWrapper>> spatialIndex = [];

            // Walk the points in geometry order, skipping merged vertices.
            foreach (Point3d geometryPoint in allPoints)
            {
                var tempPoint3dWrapper = Point3dWrapper.ToPoint3dWrapper(geometryPoint);
                long xCell = (long)Math.Floor(tempPoint3dWrapper.X / cellSize);
                long yCell = (long)Math.Floor(tempPoint3dWrapper.Y / cellSize);
                long zCell = (long)Math.Floor(tempPoint3dWrapper.Z / cellSize);
                bool exists = false;

                for (long dx = xCell - 1; dx <= xCell + 1 && !exists; dx++)
                {
                    for (long dy = yCell - 1; dy <= yCell + 1 && !exists; dy++)
                    {
                        for (long dz = zCell - 1; dz <= zCell + 1 && !exists; dz++)
                        {
                            if (!spatialIndex.TryGetValue((dx, dy, dz), out List<NodeWrapper> nearbyNodes))
                                continue;

                            if (nearbyNodes.Any(existing => comparer.Equals(existing.OriginalPosition, tempPoint3dWrapper)))
                            {
                                exists = true;
                            }
                        }
                    }
                }

                if (exists)
                    continue;

                // Each sampled point gets a fresh node; existing sub-edge nodes are not reused
                // here.
                var node = new NodeWrapper(tempPoint3dWrapper, false);
                _ringNodes.Add(node);

                if (!spatialIndex.TryGetValue((xCell, yCell, zCell), out List<NodeWrapper> cellNodes))
                {
                    cellNodes = [];
                    spatialIndex[(xCell, yCell, zCell)] = cellNodes;
                }

                cellNodes.Add(node);
            }

            // A repeated closing vertex is merged into the first node during deduplication, so a
            // ring of three or more nodes is closed explicitly. Example: square points A, B, C, D,
            // A become A, B, C, D plus a new node at A's position, five nodes in all. Two-node
            // rings get no closing node.
            if (_ringNodes.Count >= 3 &&
                !comparer.Equals(_ringNodes[0].OriginalPosition, _ringNodes[^1].OriginalPosition))
            {
                _ringNodes.Add(new NodeWrapper(_ringNodes[0].OriginalPosition, false));
            }

            _ringNodesLoadedFromFeatureLine = _ringNodes.Count >= 2;
        }

        private Point3dCollection TryGetFeatureLinePoints(FeatureLine featureLine)
        {
            try
            {
                return GetFeatureLinePoints(featureLine, FeatureLinePointType.AllPoints, nameof(TryGetFeatureLinePoints));
            }
            catch (Exception)
            {
                // If reading all points throws a runtime error, PI points are read instead. An
                // error from this retry propagates to the caller.
                return GetFeatureLinePoints(featureLine, FeatureLinePointType.PIPoint, nameof(TryGetFeatureLinePoints));
            }
        }

        public override NodeWrapper StartNode
        {
            get
            {
                // Falls back to the first non-null sub-edge's start node, even if that node is
                // erased.
                var start = _assignedRingNode ??
                    _subEdgeWrappers.FirstOrDefault(e => e != null)?.StartNode;
                return start;
            }

            set => _assignedRingNode = value;
        }

        public override NodeWrapper EndNode
        {
            // End resolves to the same node as start, so the ring opens and closes at one seam.
            get => _assignedRingNode ?? StartNode;
            set => _assignedRingNode = value;
        }

        public PolyEdgeWrapperClosed(Curve curve, bool flatten, string jsonLayerName) : base(curve, flatten, jsonLayerName)
        {
        }


        public PolyEdgeWrapperClosed(NodeWrapper nodeA, NodeWrapper nodeB, ObjectId objectId, string layerName, string jsonLayerName, string codeName) : base(nodeA, nodeB, objectId, layerName, jsonLayerName, codeName)
        {
        }

        /// <summary>
        /// Rebuilds _ringNodes from the current ordered stretches.
        /// </summary>
        private void RebuildRingNodesFromSubEdges()
        {
            // Uses the start node of each non-null sub-edge whose start is not erased, in list
            // order. Erased-start edges still count for the closing check below.
            _ringNodes = [];

            List<EdgeWrapperBase> ordered =
                [.. _subEdgeWrappers.Where(e => e != null)];

            var comparer =
                new CustomPoint3dComparer(DocumentManager.ClosedRingEqualPointTolerance, false);

            foreach (EdgeWrapperBase subEdge in ordered.Where(subEdge =>
                         subEdge.StartNode is { IsErased: false }))
            {
                _ringNodes.Add(subEdge.StartNode);
            }

            Point3dWrapper lastEndPos = ordered.Count > 0 ? ordered[^1].EndNode?.OriginalPosition : null;
            Point3dWrapper firstStartPos = ordered.Count > 0 ? ordered[0].StartNode?.OriginalPosition : null;

            // The ring is closed with the first start node (the same object) when at least two
            // edges exist, the last edge ends at the first edge's start, and the last edge does
            // not itself start there. Example: A→B, B→C, C→A give A, B, C, A.
            if (lastEndPos != null &&
                firstStartPos != null &&
                comparer.Equals(lastEndPos, firstStartPos) &&
                ordered.Count >= 2 &&
                ordered[0].StartNode != null)
            {
                Point3dWrapper lastStartPos = ordered[^1].StartNode?.OriginalPosition;
                Point3dWrapper firstStartPos2 = ordered[0].StartNode.OriginalPosition;
                if (lastStartPos != null &&
                    firstStartPos2 != null &&
                    !comparer.Equals(lastStartPos, firstStartPos2))
                {
                    _ringNodes.Add(ordered[0].StartNode);
                }
            }
        }
    }

    /// <summary>
    /// Closed rectangle/polygon (single <see cref="Autodesk.AutoCAD.DatabaseServices.Polyline"/>). Shares polycurve behaviors with multi-stretch rings.
    /// </summary>
    public sealed class PolyEdgeWrapperClosedPolyline2d : PolyEdgeWrapperClosed
    {
        public PolyEdgeWrapperClosedPolyline2d(Autodesk.AutoCAD.DatabaseServices.Polyline polyline, bool flatten, string jsonLayerName)
            : base(polyline, flatten, jsonLayerName)
        {
        }

        public PolyEdgeWrapperClosedPolyline2d(NodeWrapper nodeA, NodeWrapper nodeB, ObjectId objectId, string layerName, string jsonLayerName, string codeName)
            : base(nodeA, nodeB, objectId, layerName, jsonLayerName, codeName)
        {
        }
    }

    /// <summary>
    /// A closed Polyline3d ring; apart from its constructors it keeps every PolyEdgeWrapperClosed
    /// behaviour.
    /// </summary>
    public sealed class PolyEdgeWrapperClosedPolyline3d : PolyEdgeWrapperClosed
    {
        public PolyEdgeWrapperClosedPolyline3d(Autodesk.AutoCAD.DatabaseServices.Polyline3d polyline3d, bool flatten, string jsonLayerName)
            : base(polyline3d, flatten, jsonLayerName)
        {
        }

        public PolyEdgeWrapperClosedPolyline3d(NodeWrapper nodeA, NodeWrapper nodeB, ObjectId objectId, string layerName, string jsonLayerName, string codeName)
            : base(nodeA, nodeB, objectId, layerName, jsonLayerName, codeName)
        {
        }
    }


}
