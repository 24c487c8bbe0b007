using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    public static class SimplifyJsonProcessor
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Elevations whose magnitude is at or below this value are treated as missing datum.
        /// </summary>
        private const double RingEndpointNoDataTolerance = 1e-6;

        /// <summary>
        /// Maximum plan-view offset between a ring endpoint and the first/last node it backfills.
        /// </summary>
        private const double RingEndpointPlanTolerance = 0.001;

        /// <summary>
        /// Convert an edge wrapper to a simplified format
        /// </summary>
        /// <param name="edge">The edge wrapper to convert</param>
        /// <param name="computeLengths">Whether to compute edge lengths during conversion</param>
        /// <returns>A simplified edge wrapper or null if conversion fails</returns>
        public static SimplifiedEdgeWrapperBase ConvertToSimplifiedEdge(EdgeWrapperBase edge, bool computeLengths = true)
        {
            try
            {
                if (edge == null)
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Edge object is null", null);
                    return null;
                }

                // Check the edge's ObjectId first
                var edgeId = edge.ObjectId;

                // If the primary object is null or erased, check the parent
                if ((edgeId.IsNull || edgeId.IsErased) && edge.Parent != null)
                {
                    var parentId = edge.Parent.ObjectId;
                    if (parentId.IsValid && !parentId.IsErased)
                    {
                        edgeId = edge.Parent.ObjectId;
                    }
                }

                // If both the edge and its parent are null or erased, skip this edge
                if (edgeId.IsNull || edgeId.IsErased)
                {
                    // The handle is logged from the edge's own ObjectId rather than edgeId, so
                    // this message names the original object.
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Edge object has been erased or has null ObjectId", new Dictionary<string, object>
                    {
                        { "Handle", edge.ObjectId.Handle.ToString() }
                    });
                    return null;
                }

                // Create a simplified edge wrapper
                var simplifiedEdge = new SimplifiedEdgeWrapperBase();

                // Get the actual AutoCAD object ID (may be from parent)
                try
                {
                    simplifiedEdge.CurveId = edgeId.ToString();
                    simplifiedEdge.Handle = edgeId.Handle.ToString();
                    simplifiedEdge.LayerName = edge.LayerName;
                    simplifiedEdge.LayerColor = edge.LayerColor;

                    // Nodes on boundary layers have their elevation normalized
                    // against the surface before export.
                    bool normalizeElevation = IsBoundaryLayer(edge.JsonLayerName);

                    // Convert start node if available
                    if (edge.StartNode != null)
                    {
                        simplifiedEdge.StartNode = ConvertToSimplifiedNode(edge.StartNode, normalizeElevation);
                    }

                    // Convert end node if available
                    if (edge.EndNode != null)
                    {
                        simplifiedEdge.EndNode = ConvertToSimplifiedNode(edge.EndNode, normalizeElevation);
                    }

                    // Convert nodes collection (branch intersection nodes, etc.)
                    simplifiedEdge.Nodes = edge.Nodes
                        .Where(node => node != null)
                        .Select(node => ConvertToSimplifiedNode(node, normalizeElevation))
                        .Where(node => node != null)
                        .ToList();

                    // The endpoints are backfilled after all nodes are converted, so an unset
                    // elevation on the first or last ring node takes the start or end node's
                    // elevation when the plan positions match. The start node runs first, so if
                    // both qualify, the end node's value replaces it.
                    BackfillRingEndpointElevation(simplifiedEdge.Nodes, simplifiedEdge.StartNode);
                    BackfillRingEndpointElevation(simplifiedEdge.Nodes, simplifiedEdge.EndNode);

                    // Get other edge properties
                    simplifiedEdge.CodeName = edge.CodeName;

                    // Compute edge length immediately before serialization.
                    // Arc edges are skipped here; their length is set from the
                    // arc metadata. Any failure leaves the length unset.
                    try
                    {
                        // Arc lengths are set in PopulateArcExportMetadata, and circle lengths are
                        // overwritten in PopulateCircleExportMetadata. A failure in GetLength is
                        // swallowed on purpose, leaving Length at its default.
                        if (computeLengths && edge is not ArcEdgeWrapper)
                            simplifiedEdge.Length = edge.GetLength();
                    }
                    catch { }

                    // Set feature line reference information
                    if (edge.FeatureLineObjectId != null && !edge.FeatureLineObjectId.Value.IsNull)
                    {
                        simplifiedEdge.FeatureLineReferenceObjectId = edge.FeatureLineObjectId.Value.ToString();
                        simplifiedEdge.FeatureLineReferenceHandle = edge.FeatureLineObjectId.Value.Handle.ToString();
                    }

                    // Set attributes
                    if (edge.Attributes != null)
                    {
                        simplifiedEdge.Attributes = new SimplifiedEdgeAttributes(edge.Attributes);
                    }

                    // Convert extension info
                    simplifiedEdge.EdgeOfPavementExtensionInfo = ToSimplifiedExtensionList(edge.EdgeOfPavementExtensionInfo);
                    simplifiedEdge.RightOfWaysExtensionInfo = ToSimplifiedExtensionList(edge.RightOfWaysExtensionInfo);
                    simplifiedEdge.SidewalkExtensionInfo = ToSimplifiedExtensionList(edge.SidewalkExtensionInfo);
                    simplifiedEdge.CurbExtensionInfo = ToSimplifiedExtensionList(edge.CurbExtensionInfo);
                    simplifiedEdge.PropertyLineExtensionInfo = ToSimplifiedExtensionList(edge.PropertyLineExtensionInfo);
                    simplifiedEdge.PondTopOfBankExtensionInfo = ToSimplifiedExtensionList(edge.PondTopOfBankExtensionInfo);
                    simplifiedEdge.LimitOfGradeExtensionInfo = ToSimplifiedExtensionList(edge.LimitOfGradeExtensionInfo);
                    simplifiedEdge.LimitOfExclusionExtensionInfo = ToSimplifiedExtensionList(edge.LimitOfExclusionExtensionInfo);
                    simplifiedEdge.BasinExtensionInfo = ToSimplifiedExtensionList(edge.BasinExtensionInfo);
                    simplifiedEdge.CLExtensionInfo = ToSimplifiedExtensionList(edge.CLExtensionInfo);

                    // Convert boundary intersection info
                    simplifiedEdge.PondTopOfBankIntersectionInfo = ToBoundaryIntersectionList(edge.PondTopOfBankIntersectionInfo);
                    simplifiedEdge.LimitOfGradeIntersectionInfo = ToBoundaryIntersectionList(edge.LimitOfGradeIntersectionInfo);
                    simplifiedEdge.LimitOfExclusionIntersectionInfo = ToBoundaryIntersectionList(edge.LimitOfExclusionIntersectionInfo);
                }
                catch (System.Exception ex) when (ex.Message.Contains("eWasErased"))
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Edge object was erased during property access", new Dictionary<string, object>
                    {
                        { "Exception", ex.Message },
                        { "Handle", edge.ObjectId.Handle.ToString() }
                    });
                    return null;
                }
                catch (System.Exception ex)
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Error while accessing edge properties", new Dictionary<string, object>
                    {
                        { "Exception", ex.Message },
                        { "Handle", edge.ObjectId.Handle.ToString() }
                    });
                    // Continue with partial data
                }

                // Handle special edge types and sub-wrappers
                try
                {
                    if (edge is ArcEdgeWrapper arcEdge)
                    {
                        PopulateArcExportMetadata(simplifiedEdge, arcEdge, edge);
                    }
                    else if (edge is CircleEdgeWrapper circleEdge)
                    {
                        PopulateCircleExportMetadata(simplifiedEdge, circleEdge);
                    }
                    else if (edge is IPolySubEdgeContainer polySubEdgeContainer)
                    {
                        var subEdgeContainerBase = edge;
                        simplifiedEdge.IsClosed = subEdgeContainerBase is PolyEdgeWrapperClosed;

                        // Corridor poly edges export with null SubEdgeWrappers. ConvertEdges
                        // routes them into the corridor groups by CodeName.
                        if (subEdgeContainerBase.CorridorFeatureLine != null)
                        {
                            // Corridor-owned poly edges do not export their subEdges here.
                            simplifiedEdge.SubEdgeWrappers = null;
                        }
                        else
                        {
                            var subEdges = polySubEdgeContainer.SubEdgeWrappers
                                .Where(subEdge => subEdge != null)
                                .Select(subEdge => ConvertToSimplifiedEdge(subEdge, computeLengths))
                                .Where(subEdge => subEdge != null)
                                .ToList();

                            simplifiedEdge.SubEdgeWrappers = subEdges;
                            LogIfPropertyLineHasNoSubEdges(simplifiedEdge, edge, edgeId, subEdges);
                        }
                    }
                    else if (edge is FeatureLineWrapper featureLineWrapper)
                    {
                        // Populate sub-edges from the feature line's own sub-edge wrappers.
                        var subEdges = featureLineWrapper.SubEdgeWrappers
                            .Where(subEdge => subEdge != null)
                            .Select(subEdge => ConvertToSimplifiedEdge(subEdge, computeLengths))
                            .Where(subEdge => subEdge != null)
                            .ToList();

                        simplifiedEdge.SubEdgeWrappers = subEdges;

                        // Stamp export-time closedness from the plan-view coincidence
                        // of the exported first and last nodes.
                        simplifiedEdge.IsClosed = IsPlanClosedRing(simplifiedEdge.Nodes);

                        LogIfPropertyLineHasNoSubEdges(simplifiedEdge, edge, edgeId, subEdges);
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Error processing specialized edge type", new Dictionary<string, object> {
                            { "Exception", ex.Message},
                            { "EdgeType", edge.GetType().Name }
                        });
                    // Continue with what we have
                }

                // Set reference information
                try
                {
                    // A FeatureLineReference takes priority over and replaces the
                    // FeatureLineObjectId values set earlier. A corridor id is used only when no
                    // feature line reference is present.
                    if (edge.FeatureLineReference != null && !edge.FeatureLineReference.ObjectId.IsNull)
                    {
                        simplifiedEdge.FeatureLineReferenceObjectId = edge.FeatureLineReference.ObjectId.ToString();
                        simplifiedEdge.FeatureLineReferenceHandle = edge.FeatureLineReference.Handle.ToString();
                    }
                    else if (edge.CorridorFeatureLine != null && !edge.CorridorFeatureLine.CorridorId.IsNull)
                    {
                        // Ensure corridor feature lines always have a valid reference
                        simplifiedEdge.FeatureLineReferenceObjectId = edge.CorridorFeatureLine.CorridorId.ToString();
                        simplifiedEdge.FeatureLineReferenceHandle = edge.CorridorFeatureLine.CorridorId.Handle.ToString();
                    }
                }
                catch (System.Exception ex) when (ex.Message.Contains("eWasErased"))
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Reference object was erased during property access", new Dictionary<string, object>
                    {
                        { "Exception", ex.Message }
                    });
                    // Continue without reference information
                }
                catch (System.Exception ex)
                {
                    _logger.LogOperation("ConvertToSimplifiedEdge", "Error accessing reference properties", new Dictionary<string, object>
                    {
                        { "Exception", ex.Message }
                    });
                    // Continue without reference information
                }

                // This runs last, so IsClosed is already set by the poly, feature line or circle
                // handling. Closed edges are never reported.
                LogIfDegenerate(simplifiedEdge, edgeId);

                return simplifiedEdge;
            }
            catch (System.Exception ex)
            {
                _logger.LogError($"ConvertToSimplifiedEdge", $"Unexpected error occurred while converting edge",ex);
                return null;
            }
        }

        /// <summary>
        /// Convert a collection of edges to simplified edges for corridors and lot blocks
        /// </summary>
        /// <param name="edges">Dictionary of edge collections by group</param>
        /// <param name="lotBlockElements">Output dictionary for lot block elements</param>
        /// <param name="corridors">Output dictionary for corridor elements</param>
        /// <param name="isCancelled">Optional cancellation check</param>
        /// <param name="computeLengths">
        /// When true (default), each non-arc edge's length is evaluated during conversion.
        /// Callers whose output will be discarded may pass false to skip it.
        /// </param>
        /// <returns>True if conversion was completed, false if cancelled</returns>
        public static bool ConvertEdges(
            Dictionary<string, List<GeometryWrapperBase>> edges,
            out Dictionary<string, List<SimplifiedEdgeWrapperBase>> lotBlockElements,
            out Dictionary<string, List<SimplifiedEdgeWrapperBase>> corridors,
            Func<bool> isCancelled = null,
            bool computeLengths = true)
        {
            lotBlockElements = new Dictionary<string, List<SimplifiedEdgeWrapperBase>>();
            corridors = new Dictionary<string, List<SimplifiedEdgeWrapperBase>>();

            if (edges == null)
                return true;

            // Create a copy of the edges dictionary to avoid modifying the original
            var edgesCopy = new Dictionary<string, List<GeometryWrapperBase>>();
            foreach (var kvp in edges)
            {
                edgesCopy[kvp.Key] = new List<GeometryWrapperBase>(kvp.Value);
            }

            // Process each group of edges
            foreach (var group in edgesCopy)
            {
                var simplifiedEdges = new List<SimplifiedEdgeWrapperBase>();

                // Convert each edge in the group
                foreach (GeometryWrapperBase g in group.Value)
                {
                    if (g is EdgeWrapperBase edge)
                    {
                        // Skip erased objects
                        if (edge.ObjectId.IsErased)
                            continue;

                        // Corridor membership is read before conversion. A corridor edge with an
                        // empty or null CodeName is placed in its lot block group instead.
                        var isCorridorEdge = edge is IPolySubEdgeContainer && edge.CorridorFeatureLine != null;
                        var corridorName = isCorridorEdge ? edge.CodeName ?? string.Empty : string.Empty;

                        var simplifiedEdge = ConvertToSimplifiedEdge(edge, computeLengths);
                        if (simplifiedEdge != null)
                        {
                            if (isCorridorEdge && !string.IsNullOrEmpty(corridorName))
                            {
                                if (!corridors.TryGetValue(corridorName, out var corridorEdges))
                                {
                                    corridorEdges = new List<SimplifiedEdgeWrapperBase>();
                                    corridors[corridorName] = corridorEdges;
                                }

                                corridorEdges.Add(simplifiedEdge);
                            }
                            else
                            {
                                simplifiedEdges.Add(simplifiedEdge);
                            }
                        }
                    }

                    // Check for cancellation
                    if (isCancelled != null && isCancelled())
                        return false;
                }

                // Groups that yield no lot-block edges are omitted from the output rather than
                // stored as empty lists.
                if (simplifiedEdges.Any())
                {
                    lotBlockElements[group.Key] = simplifiedEdges;
                }
            }

            return true;
        }

        /// <summary>
        /// Export elevation: prefer <see cref="SimplifiedNodeWrapper.Elevation"/>, then 3D <see cref="SimplifiedNodeWrapper.Position"/> Z when persisted datum is missing.
        /// </summary>
        private static double NodeExportElevation(SimplifiedNodeWrapper node)
        {
            if (node == null)
                return 0;
            // An elevation within 1e-6 of zero counts as missing datum, not as a real zero
            // elevation, and Position.Z is used instead. A true elevation of exactly zero
            // therefore cannot be told apart from missing data.
            if (Math.Abs(node.Elevation) > RingEndpointNoDataTolerance)
                return node.Elevation;
            return node.Position?.Z ?? 0;
        }

        /// <summary>
        /// Copies the elevation of <paramref name="endpoint"/> onto the first and last
        /// nodes that lack elevation and share its plan location.
        /// </summary>
        private static void BackfillRingEndpointElevation(
            List<SimplifiedNodeWrapper> nodes,
            SimplifiedNodeWrapper endpoint)
        {
            if (nodes == null || nodes.Count == 0 || endpoint?.Position == null)
                return;

            var anchorElevation = NodeExportElevation(endpoint);
            // If the endpoint itself has no usable elevation, there is nothing to copy, and zero
            // would simply be written back.
            if (Math.Abs(anchorElevation) <= RingEndpointNoDataTolerance)
                return;

            // Only the first and last indexes are checked. With a single node both indexes are 0,
            // so that node is examined twice, and the second pass skips it once it has an
            // elevation.
            foreach (var idx in new[] { 0, nodes.Count - 1 })
            {
                var candidate = nodes[idx];
                if (candidate?.Position == null)
                    continue;
                if (Math.Abs(NodeExportElevation(candidate)) > RingEndpointNoDataTolerance)
                    continue;
                if (Math.Abs(candidate.Position.X - endpoint.Position.X) > RingEndpointPlanTolerance)
                    continue;
                if (Math.Abs(candidate.Position.Y - endpoint.Position.Y) > RingEndpointPlanTolerance)
                    continue;

                // Elevation and Position.Z are both set, so that NodeExportElevation and consumers
                // reading Z agree.
                candidate.Elevation = anchorElevation;
                candidate.Position = new Point3dWrapper(
                    candidate.Position.X,
                    candidate.Position.Y,
                    anchorElevation);
            }
        }

        /// <summary>
        /// Convert a node wrapper to a simplified format
        /// </summary>
        /// <param name="node">The node wrapper to convert</param>
        /// <param name="normalizeElevation">
        /// When true, the node's elevation is normalized before conversion.
        /// </param>
        /// <returns>A simplified node wrapper or null if conversion fails</returns>
        private static SimplifiedNodeWrapper ConvertToSimplifiedNode(NodeWrapper node, bool normalizeElevation)
        {
            try
            {
                if (node == null)
                {
                    _logger.LogOperation("ConvertToSimplifiedNode", "Node object is null", null);
                    return null;
                }

                // Normalize the node's elevation before we snapshot its properties.
                if (normalizeElevation)
                {
                    // Normalization changes the NodeWrapper itself, and it must happen before the
                    // snapshot below copies Elevation. The change persists on the source node.
                    NodeElevationResolver.TryNormalizeNode(node);
                }

                var simplifiedNode = new SimplifiedNodeWrapper
                {
                    Position = node.OriginalPosition,
                    IsNaked = node.IsNaked,
                    Elevation = node.Elevation
                };

                // Try to get edge IDs that share this node, but handle potential eWasErased errors
                try
                {
                    if (node.AdjacentEdges != null)
                    {
                        // Erased or null adjacent edges are filtered out. Any access failure
                        // produces an empty list, never null.
                        simplifiedNode.AdjacentBoundaryIds = node.AdjacentEdges
                            .Where(edge => edge != null && !edge.ObjectId.IsNull && !edge.ObjectId.IsErased)
                            .Select(edge => edge.ObjectId.ToString())
                            .ToList();
                    }
                    else
                    {
                        simplifiedNode.AdjacentBoundaryIds = new List<string>();
                    }
                }
                catch (System.Exception ex) when (ex.Message.Contains("eWasErased"))
                {
                    _logger.LogOperation("ConvertToSimplifiedNode", "Adjacent edge was erased during collection access", new Dictionary<string, object>
                    {
                        { "Exception", ex.Message }
                    });
                    simplifiedNode.AdjacentBoundaryIds = new List<string>();
                }
                catch (System.Exception ex)
                {
                    _logger.LogOperation("ConvertToSimplifiedNode", "Error accessing node's adjacent edges", new Dictionary<string, object>
                    {
                        { "Exception", ex.Message }
                    });
                    simplifiedNode.AdjacentBoundaryIds = new List<string>();
                }

                return simplifiedNode;
            }
            catch (System.Exception ex)
            {
                _logger.LogError($"ConvertToSimplifiedNode", $"Unexpected error occurred while converting node",ex);
                return null;
            }
        }

        /// <summary>
        /// Logs a warning for any open edge whose start and end nodes coincide in plan view,
        /// since such a zero-length edge will not render.
        /// </summary>
        private static void LogIfDegenerate(SimplifiedEdgeWrapperBase edge, ObjectId exportObjectId)
        {
            if (edge == null || edge.IsClosed)
                return;

            var startNode = edge.StartNode?.Position;
            var endNode = edge.EndNode?.Position;
            if (startNode == null || endNode == null)
                return;

            if (!Wrappers.PlanClosureMath.ArePlanCoincident(
                    startNode.X, startNode.Y, endNode.X, endNode.Y,
                    DocumentManager.GlobalEqualPointTolerance))
                return;

            _logger.LogMessage(
                $"Degenerate edge in export: handle={exportObjectId.Handle} " +
                $"layer={edge.LayerName} " +
                $"start≈end (plan) at ({startNode.X:F3}, {startNode.Y:F3}) — zero-length edge will not render in site-vis.",
                LogLevel.Warning);
        }

        /// <summary>
        /// Closed loop iff the first and last export nodes are plan-coincident
        /// (see <see cref="Wrappers.PlanClosureMath.ArePlanCoincident(double,double,double,double,double)"/>).
        /// </summary>
        private static bool IsPlanClosedRing(List<SimplifiedNodeWrapper> nodes)
        {
            // At least 3 nodes are needed, because two coincident nodes form a degenerate segment,
            // not a ring.
            if (nodes == null || nodes.Count < 3)
                return false;

            var start = nodes[0]?.Position;
            var end = nodes[nodes.Count - 1]?.Position;
            if (start == null || end == null)
                return false;

            return Wrappers.PlanClosureMath.ArePlanCoincident(
                start.X, start.Y, end.X, end.Y,
                DocumentManager.GlobalEqualPointTolerance);
        }

        private static void LogIfPropertyLineHasNoSubEdges(
            SimplifiedEdgeWrapperBase simplifiedEdge,
            EdgeWrapperBase edge,
            ObjectId exportObjectId,
            List<SimplifiedEdgeWrapperBase> subEdges)
        {
            // This applies only to property-line edges that have at least two nodes yet produced
            // no sub-edges, which is a state the export reports.
            if (!string.Equals(edge.JsonLayerName, LayerManager.PROPERTY_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return;

            if (simplifiedEdge.Nodes == null || simplifiedEdge.Nodes.Count < 2)
                return;

            if (subEdges != null && subEdges.Count > 0)
                return;

            _logger.LogOperation(
                "ConvertToSimplifiedEdge.MissingPropertyLineSubEdges",
                "Property line edge has nodes but no subedges in JSON export",
                new Dictionary<string, object>
                {
                    { "Handle", exportObjectId.Handle.ToString() },
                    { "NodeCount", simplifiedEdge.Nodes.Count },
                    { "EdgeType", edge.GetType().Name }
                });
        }

        /// <summary>
        /// Returns true if the edge is on one of the three boundary layers whose
        /// node elevations are normalized before export.
        /// </summary>
        private static bool IsBoundaryLayer(string jsonLayerName)
        {
            return string.Equals(jsonLayerName, LayerManager.POND_TOP_OF_BANK_JSON_NAME, StringComparison.OrdinalIgnoreCase)
                || string.Equals(jsonLayerName, LayerManager.LIMIT_OF_GRADE_JSON_NAME, StringComparison.OrdinalIgnoreCase)
                || string.Equals(jsonLayerName, LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Convert extension info list to simplified extension info list
        /// </summary>
        /// <param name="extensionInfoList">List of extension info to convert</param>
        /// <returns>List of simplified extension info or null if input list is null or empty</returns>
        private static List<SimplifiedExtensionInfo> ToSimplifiedExtensionList(List<ExtensionInfo> extensionInfoList)
        {
            // A null or empty input, or input where every entry was dropped, yields null rather
            // than an empty list. This keeps JSON output for absent extension info uniform.
            if (extensionInfoList == null || !extensionInfoList.Any())
                return null;

            var result = new List<SimplifiedExtensionInfo>(extensionInfoList.Count);
            foreach (var info in extensionInfoList)
            {
                try
                {
                    var simplified = SimplifiedExtensionInfo.FromExtensionInfo(info);
                    if (simplified != null)
                        result.Add(simplified);
                }
                catch (Exception ex) when (ex.Message.Contains("eWasErased"))
                {
                    _logger.LogOperation("ToSimplifiedExtensionList", "ExtensionInfo reference was erased during conversion", new Dictionary<string, object>
                    {
                        { "Exception", ex.Message }
                    });
                    // Skip this one and continue with others
                }
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Returns a copy of the boundary intersection metadata list.
        /// </summary>
        private static List<BoundaryIntersectionInfo> ToBoundaryIntersectionList(List<BoundaryIntersectionInfo> intersectionInfoList)
        {
            if (intersectionInfoList == null || !intersectionInfoList.Any())
                return null;

            // This is a shallow copy. The BoundaryIntersectionInfo items are shared with the
            // source edge.
            return new List<BoundaryIntersectionInfo>(intersectionInfoList);
        }

        /// <summary>
        /// Computes and sets the JSON-serialization properties for an arc edge from the
        /// already resolved Center/Radius on the ArcEdgeWrapper.
        /// </summary>
        private static void PopulateArcExportMetadata(
            SimplifiedEdgeWrapperBase simplifiedEdge,
            ArcEdgeWrapper arcEdge,
            EdgeWrapperBase edge)
        {
            var center = arcEdge.Center;
            var radius = arcEdge.Radius;

            simplifiedEdge.Center = center;
            simplifiedEdge.Radius = radius;

            double startX = 0, startY = 0, endX = 0, endY = 0;

            // Node positions take precedence over StartPoint and EndPoint, so the exported angles
            // line up with the exported nodes. If neither is present, the coordinate stays at 0
            // and the angle is measured toward the origin.
            if (arcEdge.StartNode != null && arcEdge.StartNode.OriginalPosition != null)
            {
                startX = arcEdge.StartNode.OriginalPosition.X;
                startY = arcEdge.StartNode.OriginalPosition.Y;
            }
            else if (arcEdge.StartPoint != null)
            {
                startX = arcEdge.StartPoint.X;
                startY = arcEdge.StartPoint.Y;
            }

            if (arcEdge.EndNode != null && arcEdge.EndNode.OriginalPosition != null)
            {
                endX = arcEdge.EndNode.OriginalPosition.X;
                endY = arcEdge.EndNode.OriginalPosition.Y;
            }
            else if (arcEdge.EndPoint != null)
            {
                endX = arcEdge.EndPoint.X;
                endY = arcEdge.EndPoint.Y;
            }

            // Atan2 returns (-π, π]; adding 2π and taking the remainder again maps the angle into
            // [0, 2π). Example: a point straight below the center gives Atan2 = -π/2, exported as
            // 3π/2 ≈ 4.712.
            var start = ((Math.Atan2(startY - center.Y, startX - center.X) % (2 * Math.PI)) + (2 * Math.PI)) % (2 * Math.PI);
            var end = ((Math.Atan2(endY - center.Y, endX - center.X) % (2 * Math.PI)) + (2 * Math.PI)) % (2 * Math.PI);

            simplifiedEdge.StartAngle = start;
            simplifiedEdge.EndAngle = end;
            simplifiedEdge.Length = arcEdge.ArcLength;
            simplifiedEdge.Midpoint = arcEdge.ArcMidpoint;

            // Determine direction by computing both candidate midpoints
            // from the angle sweep and comparing against the known arc midpoint.
            var isClockwise = arcEdge.IsClockwise;
            if (arcEdge.ArcLength > 0)
            {
                // Both sweeps are normalized into [0, 2π) and add up to 2π unless they are zero.
                // Example: start 0.5, end 2.0 gives ccwSweep 1.5 and cwSweep 2π - 1.5 ≈ 4.783.
                var ccwSweep = ((end - start) % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
                var cwSweep = ((start - end) % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
                // Coincident start and end angles give a zero sweep both ways, so the midpoint
                // test could not tell direction. The sweep is taken from ArcLength / radius
                // instead, capped at 2π, and a non-positive radius falls back to a full turn.
                if (Math.Abs(ccwSweep) <= 1e-12)
                {
                    // Full revolution (start == end with positive arc length).
                    var fullSweep = radius > 0
                        ? Math.Min(arcEdge.ArcLength / radius, 2.0 * Math.PI)
                        : 2.0 * Math.PI;
                    cwSweep = fullSweep;
                    ccwSweep = fullSweep;
                }

                // Compute mid-sweep angles for CCW and CW paths
                var ccwMid = start + ccwSweep / 2.0;
                var cwMid = start - cwSweep / 2.0;

                // Plan offsets of each candidate midpoint from the arc midpoint
                var ccwDx = center.X + radius * Math.Cos(ccwMid) - arcEdge.ArcMidpoint.X;
                var ccwDy = center.Y + radius * Math.Sin(ccwMid) - arcEdge.ArcMidpoint.Y;
                var cwDx = center.X + radius * Math.Cos(cwMid) - arcEdge.ArcMidpoint.X;
                var cwDy = center.Y + radius * Math.Sin(cwMid) - arcEdge.ArcMidpoint.Y;

                // The closer match is the correct direction.
                isClockwise = cwDx * cwDx + cwDy * cwDy < ccwDx * ccwDx + ccwDy * ccwDy;
            }
            else
            {
                // Without a usable arc length, the wrapper's IsClockwise is trusted. Length and
                // midpoint are rebuilt from the sweep in that direction, overwriting the ArcLength
                // and ArcMidpoint assigned above.
                var ccwSweepForEstimate = ((end - start) % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
                var cwSweepForEstimate = ((start - end) % (2 * Math.PI) + (2 * Math.PI)) % (2 * Math.PI);
                if (Math.Abs(ccwSweepForEstimate) <= 1e-12)
                    ccwSweepForEstimate = cwSweepForEstimate = 2.0 * Math.PI;
                var sweepForLength = isClockwise ? cwSweepForEstimate : ccwSweepForEstimate;
                // The arc length is radius times the sweep. Example: radius 10 with a sweep of π/2
                // gives a length of about 15.708.
                simplifiedEdge.Length = radius * sweepForLength;
                var midAngle = isClockwise
                    ? start - sweepForLength / 2.0
                    : start + sweepForLength / 2.0;
                simplifiedEdge.Midpoint = new Point3d(
                    center.X + radius * Math.Cos(midAngle),
                    center.Y + radius * Math.Sin(midAngle),
                    arcEdge.StartNode?.OriginalPosition?.Z
                        ?? arcEdge.EndNode?.OriginalPosition?.Z
                        ?? center.Z);
            }

            simplifiedEdge.IsClockwise = isClockwise;
        }

        private static void PopulateCircleExportMetadata(
            SimplifiedEdgeWrapperBase simplifiedEdge,
            CircleEdgeWrapper circleEdge)
        {
            var radius = circleEdge.Radius;
            var center = circleEdge.Center;
            var startPoint = circleEdge.StartNode?.OriginalPosition ?? circleEdge.StartPoint;
            // This angle is left in (-π, π], unlike arc angles. EndAngle is always one full turn
            // later, so a circle exports as a counter-clockwise closed loop.
            var start = startPoint == null
                ? 0d
                : Math.Atan2(startPoint.Y - center.Y, startPoint.X - center.X);

            simplifiedEdge.Center = center;
            simplifiedEdge.Radius = radius;
            simplifiedEdge.StartAngle = start;
            simplifiedEdge.EndAngle = start + (2 * Math.PI);
            simplifiedEdge.IsClockwise = false;
            simplifiedEdge.IsClosed = true;
            // The circumference is written directly, since circles never reach the non-arc length
            // computation with a value that this line does not overwrite.
            simplifiedEdge.Length = 2 * Math.PI * radius;
            // The midpoint is the point opposite the start, half a turn away. Example: center
            // (0,0), radius 5, start angle 0 gives a midpoint of (-5, 0).
            simplifiedEdge.Midpoint = new Point3d(
                center.X - radius * Math.Cos(start),
                center.Y - radius * Math.Sin(start),
                startPoint?.Z ?? center.Z);
        }
    }
}
