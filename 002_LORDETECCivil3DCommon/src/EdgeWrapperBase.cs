using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Dtos;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// One edge of the lot-line graph: a drawing curve (or a stretch of one) between a start and an
    /// end node, with what the grading checks found on it (attributes, splits, extensions,
    /// overlaps) and where its geometry came from (feature line, corridor, block insert).
    /// </summary>
    public class EdgeWrapperBase : GeometryWrapperBase, IDisposable
    {
        private readonly bool _flatten;
        private Polyline _cachedPolyline;
        private ObjectId? _registeredFeatureLineObjectId;

        /// <summary>
        /// Copies the curve's end points (with Z = 0 when flatten is set) into two new nodes; the
        /// curve itself is kept only as a reference.
        /// </summary>
        public EdgeWrapperBase(Curve curve, bool flatten, string jsonLayerName)
            : base(curve.ObjectId, curve.Layer)
        {
            _flatten = flatten;
            JsonLayerName = jsonLayerName;
            Curve = curve;
            StartPoint = Point3dWrapper.ToPoint3dWrapper(ProjectCopiedPoint(curve.StartPoint));
            EndPoint = Point3dWrapper.ToPoint3dWrapper(ProjectCopiedPoint(curve.EndPoint));
            // The nodes get their own copies: later elevation or merge edits to a node leave the
            // edge's record of where the curve ended untouched.
            StartNode = new NodeWrapper(new Point3dWrapper(StartPoint.X, StartPoint.Y, StartPoint.Z)) { Elevation = StartPoint.Z };
            EndNode = new NodeWrapper(new Point3dWrapper(EndPoint.X, EndPoint.Y, EndPoint.Z)) { Elevation = EndPoint.Z };
            Length = MeasureCurve(curve);
        }

        /// <summary>
        /// An edge between two existing nodes; its end points and length are those of the straight
        /// chord between them until geometry is applied.
        /// </summary>
        public EdgeWrapperBase(NodeWrapper nodeA, NodeWrapper nodeB, ObjectId objectId, string layerName, string jsonLayerName, string codeName)
            : base(objectId, layerName)
        {
            JsonLayerName = jsonLayerName;
            CodeName = codeName;
            StartNode = nodeA;
            EndNode = nodeB;
            StartPoint = CopyOf(nodeA?.OriginalPosition);
            EndPoint = CopyOf(nodeB?.OriginalPosition);
            if (StartPoint != null && EndPoint != null)
                Length = StartPoint.GetAutocadPoint3d().DistanceTo(EndPoint.GetAutocadPoint3d());
        }

        #region Identity

        public string JsonLayerName { get; set; }
        public string CodeName { get; set; }
        public string LayerColor { get; set; } = string.Empty;
        public EdgeAttributes Attributes { get; set; }

        /// <summary>
        /// The edge this one was cut from (a sub-edge of a polyline or feature line), or null.
        /// </summary>
        public EdgeWrapperBase Parent { get; set; }

        /// <summary>
        /// The curve the edge was built from, when it is still at hand; not owned by the edge.
        /// </summary>
        public Curve Curve { get; set; }

        public ObjectId? FeatureLineObjectId { get; set; }
        public FeatureLine FeatureLineReference { get; set; }
        public CorridorFeatureLine CorridorFeatureLine { get; set; }

        public bool IsGeometryFromBlockInsert { get; set; }
        public ObjectId BlockTopInsertObjectId { get; set; } = ObjectId.Null;
        public Matrix3d BlockDefinitionToWorld { get; set; } = Matrix3d.Identity;
        public bool SkipDatabaseCurveEventSubscription { get; set; }

        /// <summary>
        /// The hex handle of the curve; geometry read through a block insert is named by the
        /// composite "{insert}_{definition}" token of both decimal handles, so that copies of one
        /// definition curve under different inserts stay apart.
        /// </summary>
        public string HandleId
        {
            get
            {
                if (IsGeometryFromBlockInsert && !BlockTopInsertObjectId.IsNull)
                    return $"{BlockTopInsertObjectId.Handle.Value}_{ObjectId.Handle.Value}";
                return ObjectId.Handle.ToString();
            }
        }

        public string DiagnosticsHandleString => $"{GetType().Name}/{HandleId}/{JsonLayerName}";

        /// <summary>
        /// True when a handle from an issue or overlap DTO names this edge: its own handle id, the
        /// plain handle of its curve, or (for a sub-edge) its parent's handle id. Case is ignored.
        /// </summary>
        public static bool DtoHandleMatchesEdge(string handle, EdgeWrapperBase edge)
        {
            if (string.IsNullOrWhiteSpace(handle) || edge == null)
                return false;

            if (string.Equals(handle, edge.HandleId, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!edge.ObjectId.IsNull && string.Equals(handle, edge.ObjectId.Handle.ToString(), StringComparison.OrdinalIgnoreCase))
                return true;

            return edge.Parent != null && !ReferenceEquals(edge.Parent, edge) && DtoHandleMatchesEdge(handle, edge.Parent);
        }

        /// <summary>
        /// Copies where the source's geometry came from (block insert, its transform and the event
        /// opt-out) onto this edge.
        /// </summary>
        public void CopyBlockSourceIdentity(EdgeWrapperBase source)
        {
            if (source == null)
                return;

            IsGeometryFromBlockInsert = source.IsGeometryFromBlockInsert;
            BlockTopInsertObjectId = source.BlockTopInsertObjectId;
            BlockDefinitionToWorld = source.BlockDefinitionToWorld;
            SkipDatabaseCurveEventSubscription = source.SkipDatabaseCurveEventSubscription;
        }

        public void CopyBlockSourceIdentityToSubEdges()
        {
            if (this is not IPolySubEdgeContainer container || container.SubEdgeWrappers == null)
                return;

            foreach (var subEdge in container.SubEdgeWrappers.Where(e => e != null))
                subEdge.CopyBlockSourceIdentity(this);
        }

        /// <summary>
        /// Gives a piece cut from the source edge the source's identity: object, layers, code name,
        /// attributes and feature-line links. The source becomes the piece's parent.
        /// </summary>
        public void SetEdgeWrapperProperties(EdgeWrapperBase source, Curve curve)
        {
            if (source == null)
            {
                if (curve != null)
                    ObjectId = curve.ObjectId;
                return;
            }

            ObjectId = source.ObjectId;
            LayerName = source.LayerName;
            JsonLayerName = source.JsonLayerName;
            CodeName = source.CodeName;
            Attributes = source.Attributes;
            FeatureLineObjectId = source.FeatureLineObjectId;
            FeatureLineReference = source.FeatureLineReference;
            CorridorFeatureLine = source.CorridorFeatureLine;
            Parent = source;
            CopyBlockSourceIdentity(source);
        }

        #endregion

        #region Geometry

        public Point3dWrapper StartPoint { get; set; }
        public Point3dWrapper EndPoint { get; set; }
        public double Length { get; set; }

        /// <summary>
        /// A point copied from the source curve, put on Z = 0 when the edge was built flattened.
        /// </summary>
        protected Point3d ProjectCopiedPoint(Point3d point)
        {
            return _flatten ? new Point3d(point.X, point.Y, 0.0) : point;
        }

        /// <summary>
        /// The length of the curve the edge stands for: the trimmed geometry when there is one, the
        /// curve while it is at hand, else the chain of its nodes.
        /// </summary>
        public double GetLength()
        {
            if (HasTrimmedGeometry)
                return ChainLength(TrimmedGeometry);

            if (Curve != null && !Curve.IsDisposed)
                return MeasureCurve(Curve);

            var nodes = Nodes;
            if (nodes != null && nodes.Count >= 2)
                return ChainLength(nodes.Select(n => n?.OriginalPosition).ToList());

            return Length;
        }

        /// <summary>
        /// Drawn points that replace the curve's own shape (for an edge trimmed at a boundary or
        /// rebuilt from part of a longer one); null when the curve is used as it is.
        /// </summary>
        public List<Point3dWrapper> TrimmedGeometry { get; private set; }

        public bool HasTrimmedGeometry => TrimmedGeometry is { Count: >= 2 };

        public void ApplyTrimmedGeometry(List<Point3dWrapper> points)
        {
            TrimmedGeometry = points?.Where(p => p != null).ToList();
            InvalidatePolylineCache();
        }

        /// <summary>
        /// A new polyline through the trimmed points (straight spans, X and Y of each point, the
        /// elevation of the first), taking its layer and display properties from the drawing
        /// curve. The caller owns it. Null without trimmed geometry.
        /// </summary>
        public Polyline CreateTrimmedGeometryPolyline(Curve drawingCurve)
        {
            if (!HasTrimmedGeometry)
                return null;

            var polyline = new Polyline();
            for (int i = 0; i < TrimmedGeometry.Count; i++)
                polyline.AddVertexAt(i, new Point2d(TrimmedGeometry[i].X, TrimmedGeometry[i].Y), 0, 0, 0);
            polyline.Elevation = TrimmedGeometry[0].Z;

            if (drawingCurve != null && !drawingCurve.IsDisposed)
                polyline.SetPropertiesFrom(drawingCurve);

            return polyline;
        }

        /// <summary>
        /// The edge's geometry as a plan polyline in world coordinates, built once and kept until
        /// InvalidatePolylineCache. The edge owns it: callers must not dispose it. Null when there
        /// is neither trimmed geometry nor a readable curve.
        /// </summary>
        public Polyline GetCachedPolyline()
        {
            if (_cachedPolyline != null && !_cachedPolyline.IsDisposed)
                return _cachedPolyline;

            Curve source = ResolveSourceCurve();
            if (HasTrimmedGeometry)
            {
                _cachedPolyline = CreateTrimmedGeometryPolyline(source);
                return _cachedPolyline;
            }

            if (source == null)
                return null;

            _cachedPolyline = global::Utils.CurveUtils.Converter.ConvertToPolyline(source);
            // Geometry read through a block insert sits in the definition's space.
            if (_cachedPolyline != null && IsGeometryFromBlockInsert)
                _cachedPolyline.TransformBy(BlockDefinitionToWorld);

            return _cachedPolyline;
        }

        public void InvalidatePolylineCache()
        {
            if (_cachedPolyline != null && !_cachedPolyline.IsDisposed)
                _cachedPolyline.Dispose();
            _cachedPolyline = null;
        }

        private Curve ResolveSourceCurve()
        {
            if (Curve != null && !Curve.IsDisposed)
                return Curve;

            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null || ObjectId.IsNull || !ObjectId.IsValid || ObjectId.IsErased)
                return null;

            return transaction.GetObject(ObjectId, OpenMode.ForRead) as Curve;
        }

        private static Point3dWrapper CopyOf(Point3dWrapper point)
        {
            return point == null ? null : new Point3dWrapper(point.X, point.Y, point.Z);
        }

        private static double MeasureCurve(Curve curve)
        {
            return curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
        }

        private static double ChainLength(List<Point3dWrapper> points)
        {
            double length = 0;
            for (int i = 0; i < points.Count - 1; i++)
            {
                if (points[i] == null || points[i + 1] == null)
                    continue;
                length += points[i].GetAutocadPoint3d().DistanceTo(points[i + 1].GetAutocadPoint3d());
            }
            return length;
        }

        #endregion

        #region Graph

        public virtual NodeWrapper StartNode { get; set; }
        public virtual NodeWrapper EndNode { get; set; }

        private List<NodeWrapper> _nodes;

        /// <summary>
        /// The nodes along the edge in order; a simple edge has its two end nodes until a list is
        /// set. Setting it also drops a sub-edge container's cached list, so that list is built
        /// again from the sub-edges' (re-bound) end nodes.
        /// </summary>
        public virtual List<NodeWrapper> Nodes
        {
            get
            {
                if (_nodes != null)
                    return _nodes;

                var nodes = new List<NodeWrapper>(2);
                if (StartNode != null) nodes.Add(StartNode);
                if (EndNode != null) nodes.Add(EndNode);
                return nodes;
            }
            set
            {
                _nodes = value;
                InvalidateNodeCache();
            }
        }

        public HalfEdgeWrapper HalfEdge1 { get; set; }
        public HalfEdgeWrapper HalfEdge2 { get; set; }

        public virtual void InvalidateNodeCache()
        {
        }

        /// <summary>
        /// True when the node is one end of this edge and the other end exists.
        /// </summary>
        public bool HasHasOppositeNode(NodeWrapper node)
        {
            return GetOppositeNode(node) != null;
        }

        /// <summary>
        /// The other end of the edge, or null when the node is not one of its ends.
        /// </summary>
        public NodeWrapper GetOppositeNode(NodeWrapper node)
        {
            if (node == null)
                return null;
            if (ReferenceEquals(node, StartNode))
                return EndNode;
            if (ReferenceEquals(node, EndNode))
                return StartNode;
            return null;
        }

        /// <summary>
        /// Reads the feature line's points and lays them on the edge as nodes.
        /// </summary>
        internal void AddNodesToEdgeFromExistingFeatureLine(FeatureLine existingFeatureLine)
        {
            if (existingFeatureLine == null)
                return;

            Point3dCollection points = GetFeatureLinePoints(existingFeatureLine, FeatureLinePointType.AllPoints, nameof(AddNodesToEdgeFromExistingFeatureLine));
            if (points == null || points.Count < 2)
                return;

            AddNodesToEdgeFromFeatureLinePoints(points.Cast<Point3d>().ToArray());
        }

        /// <summary>
        /// A simple edge keeps its two end nodes; poly edges lay the sampled points on as a ring.
        /// </summary>
        internal virtual void AddNodesToEdgeFromFeatureLinePoints(IReadOnlyList<Point3d> allPoints)
        {
        }

        protected static Point3dCollection GetFeatureLinePoints(FeatureLine featureLine, FeatureLinePointType pointType, string caller)
        {
            if (featureLine == null)
                return null;

            if (DocumentManager.EnableDebugLogging)
                GradingFeatureLinesLogger.Debug($"\n{caller}: reading {pointType} of feature line {featureLine.ObjectId.Handle}\n");

            return featureLine.GetPoints(pointType);
        }

        #endregion

        #region Checks

        public SplitInfo SplitInfo { get; set; }

        public List<OverlapSegmentDto> OverlappingSegments { get; set; } = new List<OverlapSegmentDto>();

        /// <summary>
        /// Records an overlap once: a second record for the same pair of curves is ignored.
        /// </summary>
        public void AddOverlapSegment(OverlapSegmentDto overlap)
        {
            if (overlap == null)
                return;

            OverlappingSegments ??= new List<OverlapSegmentDto>();
            bool known = OverlappingSegments.Any(o => o != null &&
                string.Equals(o.CurrentCurveHandleId, overlap.CurrentCurveHandleId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(o.TestingCurveHandleId, overlap.TestingCurveHandleId, StringComparison.OrdinalIgnoreCase));
            if (!known)
                OverlappingSegments.Add(overlap);
        }

        /// <summary>
        /// True when an overlap with the other edge is already recorded on this one.
        /// </summary>
        public bool HasOverlapWith(EdgeWrapperBase other)
        {
            if (other == null || OverlappingSegments == null)
                return false;

            return OverlappingSegments.Any(o => o != null &&
                ((DtoHandleMatchesEdge(o.CurrentCurveHandleId, other) && DtoHandleMatchesEdge(o.TestingCurveHandleId, this)) ||
                 (DtoHandleMatchesEdge(o.TestingCurveHandleId, other) && DtoHandleMatchesEdge(o.CurrentCurveHandleId, this))));
        }

        /// <summary>
        /// True when an overlap of the fully-enclosed kind covers this whole edge, i.e. this edge
        /// is the shorter one lying inside another.
        /// </summary>
        public override bool FullyEnclosed
        {
            get
            {
                if (OverlappingSegments == null || OverlappingSegments.Count == 0)
                    return false;

                double tolerance = Math.Max(DocumentManager.GlobalEqualPointTolerance, 1e-3);
                double length = Length;
                return OverlappingSegments.Any(o => o != null &&
                    o.OverlapType == OverlapErrorType.FullyEnclosed &&
                    Math.Abs(o.OverlapLength - length) <= tolerance);
            }
        }

        /// <summary>
        /// Marks this edge's nodes that lie inside one of its recorded overlaps as overlapping;
        /// returns how many were newly marked. Fully-enclosed overlaps mark nothing.
        /// </summary>
        public int FlagNodesForOverlap(OverlapErrorType overlapType)
        {
            if (overlapType == OverlapErrorType.FullyEnclosed)
                return 0;

            int flagged = 0;
            foreach (var node in Nodes.Where(n => n != null && !n.IsOverlapping))
            {
                if (global::Utils.CurveUtils.OverlapDetector.IsNodeInsideAnyOverlap(node, this))
                {
                    node.IsOverlapping = true;
                    flagged++;
                }
            }
            return flagged;
        }

        #endregion

        #region Extensions

        public List<ExtensionInfo> CLExtensionInfo { get; set; }
        public List<ExtensionInfo> RightOfWaysExtensionInfo { get; set; }
        public List<ExtensionInfo> SidewalkExtensionInfo { get; set; }
        public List<ExtensionInfo> CurbExtensionInfo { get; set; }
        public List<ExtensionInfo> EdgeOfPavementExtensionInfo { get; set; }
        public List<ExtensionInfo> PropertyLineExtensionInfo { get; set; }
        public List<ExtensionInfo> PondTopOfBankExtensionInfo { get; set; }
        public List<ExtensionInfo> LimitOfGradeExtensionInfo { get; set; }
        public List<ExtensionInfo> LimitOfExclusionExtensionInfo { get; set; }
        public List<ExtensionInfo> BasinExtensionInfo { get; set; }

        public List<BoundaryIntersectionInfo> PondTopOfBankIntersectionInfo { get; set; }
        public List<BoundaryIntersectionInfo> LimitOfGradeIntersectionInfo { get; set; }
        public List<BoundaryIntersectionInfo> LimitOfExclusionIntersectionInfo { get; set; }

        /// <summary>
        /// The nearest valid extension found from the start end (index 0 of every layer's list).
        /// </summary>
        public ExtensionInfo StartExtensionInfo => NearestValidExtension(0);

        /// <summary>
        /// The nearest valid extension found from the end (index 1 of every layer's list).
        /// </summary>
        public ExtensionInfo EndExtensionInfo => NearestValidExtension(1);

        private ExtensionInfo NearestValidExtension(int endpointIndex)
        {
            var lists = new[]
            {
                CLExtensionInfo, RightOfWaysExtensionInfo, SidewalkExtensionInfo, CurbExtensionInfo,
                EdgeOfPavementExtensionInfo, PropertyLineExtensionInfo, PondTopOfBankExtensionInfo,
                LimitOfGradeExtensionInfo, LimitOfExclusionExtensionInfo, BasinExtensionInfo
            };

            return lists
                .Where(list => list != null && list.Count > endpointIndex)
                .Select(list => list[endpointIndex])
                .Where(info => info != null && info.IsValid)
                .OrderBy(info => info.ClosestDistance)
                .FirstOrDefault();
        }

        /// <summary>
        /// Extends both naked ends to the nearest of the given lines, stopping at the bounds
        /// (index 0 for the start, 1 for the end) when given; one info per end.
        /// </summary>
        public List<ExtensionInfo> ExtendToShortest(List<GeometryWrapperBase> lines, List<ExtensionInfo> bounds = null, double extensionAverageLimit = double.MaxValue)
        {
            return Extender.ExtendToShortest(this, lines, bounds, extensionAverageLimit);
        }

        public List<ExtensionInfo> SupplementWithNearestLayerPoints(List<ExtensionInfo> extensionInfos, List<GeometryWrapperBase> layerCurves, double extensionAverageLimit)
        {
            return Extender.SupplementWithNearestLayerPoints(this, extensionInfos, layerCurves, extensionAverageLimit);
        }

        #endregion

        #region Events

        public EdgeModifiedEventArgs ModifiedEventArgs { get; set; }
        public EdgeEventArgs DeletedEdgeEventArgs { get; set; }
        public EdgeEventArgs BeforeDeletedEdgeEventArgs { get; set; }

        /// <summary>
        /// Starts watching the edge's curve and its feature line for changes.
        /// </summary>
        public void SetupEvents()
        {
            EdgeEventMonitor.RegisterEdge(this);
            EdgeEventMonitor.RegisterAssociatedFeatureLine(this);
            if (FeatureLineObjectId.HasValue)
                _registeredFeatureLineObjectId = FeatureLineObjectId.Value;
        }

        public void RemoveEvents()
        {
            EdgeEventMonitor.UnregisterEdge(this);
            _registeredFeatureLineObjectId = null;
        }

        /// <summary>
        /// The feature line watched for this edge: the one registered by SetupEvents, which stays
        /// known after the edge's own link is cleared, else the current link.
        /// </summary>
        public bool TryGetRegisteredFeatureLineObjectId(out ObjectId featureLineObjectId)
        {
            featureLineObjectId = _registeredFeatureLineObjectId ?? FeatureLineObjectId ?? ObjectId.Null;
            return !featureLineObjectId.IsNull;
        }

        #endregion

        /// <summary>
        /// Releases the cached polyline; the curve belongs to the drawing and is left alone.
        /// </summary>
        public void Dispose()
        {
            InvalidatePolylineCache();
            GC.SuppressFinalize(this);
        }
    }
}
