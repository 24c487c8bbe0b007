using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;

using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using ObjectIdCollection = Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection;
using TransactionManager = Autodesk.AutoCAD.DatabaseServices.TransactionManager;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

namespace LORDETEC.Civil3D.Common.Processors {
public class CurveProcessor
{
    private readonly Dictionary<string, HashSet<string>> _processedObjectIds = new Dictionary<string, HashSet<string>>();
    public bool ResetMetadata = false;
    private const int BATCH_SIZE = 50;
    private const int LiveTraceVertexThreshold = 500;

    /// <summary>
    /// Instrumentation for BuildLwPolylineFromFeatureLine (read by ProcessBoundaryFeatureLine).
    /// </summary>
    internal static long LastBuildMaskMs;
    internal static long LastBuildLoopMs;
    internal static int LastBuildBulgeCalls;
    internal static int LastBuildAllPointsCount;
    internal static bool LastBuildMaskMapped;

    /// <summary>Deduplication key for the same logical edge (block copy and ab_Project_Site same DBObject id).</summary>
    private static string GetProcessCurveDedupeId(Curve curve, BlockExtractContext blockExtract)
    {
        if (blockExtract != null)
        {
            // Block-extracted curves are keyed by top-level insert plus definition curve, so the
            // same definition curve in two inserts gives two edges while a repeat of one insert
            // does not.
            return $"{blockExtract.TopLevelBlockInsertObjectId.Handle.Value}_{blockExtract.DefinitionCurveObjectId.Handle.Value}";
        }

        // Top-level curves are keyed by their own handle.
        return curve.ObjectId.Handle.ToString();
    }

    public void ProcessCurve(
        Curve curve,
        Dictionary<string, List<GeometryWrapperBase>> edges,
        bool flatten,
        string? jsonLayerName = null,
        SimplifiedEdgeAttributes? attributes = null,
        BlockExtractContext? blockExtract = null)
    {
        if (!Checker.IsSupportedCurve(curve))
            return;

        EdgeWrapperBase edgeWrapper = null;


        var json = jsonLayerName ?? curve.Layer;
        // Deduplicate by block occurrence + definition edge (keeps copies equal but qualified) for block-host paths;
        // top-level Project Site curves still use DBObject handle.
        var dedupeId = GetProcessCurveDedupeId(curve, blockExtract);
        // Curves are deduplicated per JSON layer: the same curve can still land on another layer.
        if (IsObjectProcessed(json, dedupeId)) {
            return;
        }



        switch (curve)
        {
            case Line line:
                ProcessLine(line, out edgeWrapper, edges, flatten, null, json, blockExtract);
                break;

            case Arc arc:
                ProcessArc(arc, out edgeWrapper, edges, flatten, null, json, blockExtract);
                break;

            case Circle circle:
                ProcessCircle(circle, out edgeWrapper, edges, flatten, null, json, blockExtract);
                break;

            case Polyline polyline:
                ProcessPolyline(polyline, out edgeWrapper, edges, flatten, json, blockExtract);
                break;

            case Polyline3d polyline3d:
                ProcessPolyline3dStandalone(polyline3d, out edgeWrapper, edges, flatten, json, blockExtract);
                break;

            case Polyline2d polyline2d:
                ProcessPolyline2dStandalone(polyline2d, out edgeWrapper, edges, flatten, json, blockExtract);
                break;

            case ParcelSegment parcelSegment:
                // Parcel segments are passed the raw jsonLayerName, not the resolved json, and do
                // their own deduplication by handle.
                ProcessParcelSegment(parcelSegment, edges, flatten, jsonLayerName, attributes);
                break;
        }

        // Lot line attributes need edgeWrapper, which parcel segments never set here. Supplied
        // attributes replace the defaults.
        if (json.Equals(LayerManager.LOTLINE_JSON_NAME) && edgeWrapper != null)
        {
            edgeWrapper.Attributes = new EdgeAttributes(edgeWrapper);
            if (attributes != null)
            {
                edgeWrapper.Attributes = new EdgeAttributes(attributes, edgeWrapper);
            }
        }


    }

    /// <summary>
    /// Detaches a transient block-geometry clone from every <see cref="EdgeWrapperBase"/> then disposes it.
    /// </summary>
    public static void ReleaseTransientBlockExtractHostCurve(Curve? hostClone, Dictionary<string, List<GeometryWrapperBase>> edges)
    {
        void ClearRefs(EdgeWrapperBase ew)
        {
            if (ew == null) {
                return;
            }

            // Only references to this exact clone instance are cleared, checked by reference, so
            // no wrapper keeps a disposed curve.
            if (ReferenceEquals(ew.Curve, hostClone)) {
                ew.Curve = null;
            }

            // Sub-edges of a poly wrapper are walked recursively, since they may also point at the
            // clone.
            if (ew is IPolySubEdgeContainer poly) {
                foreach (var sub in poly.SubEdgeWrappers) {
                    ClearRefs(sub);
                }
            }
        }

        if (hostClone == null) {
            return;
        }

        foreach (var bucket in edges.Values) {
            foreach (var edgeWrapper in bucket.OfType<EdgeWrapperBase>()) {
                ClearRefs(edgeWrapper);
            }
        }

        // The clone is disposed only after every reference to it is cleared.
        hostClone.Dispose();
    }

    private static void ApplyBlockExtractMetadata(EdgeWrapperBase? edgeWrapper, BlockExtractContext? ctx)
    {
        if (edgeWrapper == null || ctx == null) {
            return;
        }

        // The wrapper's ObjectId becomes the definition curve, not the transient clone, which has
        // no database id. This is what AddEdge validity checks and deduplication see.
        edgeWrapper.ObjectId = ctx.DefinitionCurveObjectId;
        edgeWrapper.IsGeometryFromBlockInsert = true;
        edgeWrapper.BlockTopInsertObjectId = ctx.TopLevelBlockInsertObjectId;
        edgeWrapper.BlockDefinitionToWorld = ctx.DefinitionToWorld;
        // The wrapper does not subscribe to database curve events.
        edgeWrapper.SkipDatabaseCurveEventSubscription = true;
        // The block identity is copied to sub-edges last, after the parent fields are set.
        edgeWrapper.CopyBlockSourceIdentityToSubEdges();
    }

    private static string GetEdgeDedupeKey(GeometryWrapperBase edgeWrapper) =>
        edgeWrapper is EdgeWrapperBase edge ? edge.HandleId : edgeWrapper.ObjectId.Handle.ToString();

    public void ProcessParcelSegment(ParcelSegment segment, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten,
        string? jsonLayerName = null, SimplifiedEdgeAttributes? attributes = null)
    {
        if (segment == null)
            return;

        // Deduplicate
        var json = jsonLayerName ?? segment.Layer;
        var handle = segment.ObjectId.Handle.ToString();
        if (IsObjectProcessed(json, handle))
            return;

        // Civil intent: if there's no base curve, we cannot model the feature as an edge,
        // so mark it processed and bail.
        var baseCurve = segment.BaseCurve;
        if (baseCurve == null)
        {
            // A segment with no base curve is marked processed so later calls skip it.
            MarkObjectAsProcessed(json, handle);
            return;
        }

        Curve curveForProcessing = null;

        // Read-only passes bail BEFORE the clone path: appending a clone to model space
        // in a pure read pass is a write the caller never asked for. All geometry is read
        // off immediately, so processing the base curve directly is equivalent.
        if (DrawingMutationScope.IsReadOnly)
        {
            GradingFeatureLinesLogger.Debug($"\nRead-only pass: skipping temporary curve for parcel segment {segment.ObjectId.Handle}\n");
            ProcessCurveDirectly(baseCurve, edges, flatten: flatten, jsonLayerName: json, attributes: attributes);
            MarkObjectAsProcessed(json, handle);
            return;
        }

        // Create a temporary curve from the base curve instead of processing the base curve directly.
        try
        {
            var doc = DocumentManager.ActiveDocument;
            if (doc == null || doc.Database == null)
            {
                // Fallback: process base curve directly if we can't create a temporary curve
                ProcessCurveDirectly(baseCurve, edges, flatten: flatten, jsonLayerName: json, attributes: attributes);
                MarkObjectAsProcessed(json, handle);
                return;
            }

            // The clone is appended through the caller's top transaction. Without one there is
            // nowhere to commit it, so the base curve is used instead.
            var transaction = doc.Database.TransactionManager?.TopTransaction;
            if (transaction == null)
            {
                // Fallback: process base curve directly if no transaction is active
                ProcessCurveDirectly(baseCurve, edges, flatten: flatten, jsonLayerName: json, attributes: attributes);
                MarkObjectAsProcessed(json, handle);
                return;
            }

            // Create a clone of the base curve.
            curveForProcessing = baseCurve.Clone() as Curve;
            if (curveForProcessing == null)
            {
                // Fallback: process base curve directly if cloning failed
                ProcessCurveDirectly(baseCurve, edges, flatten: flatten, jsonLayerName: json, attributes: attributes);
                MarkObjectAsProcessed(json, handle);
                return;
            }

            // Preserve closed state for Polyline and Polyline3d
            if (curveForProcessing is Polyline clonedPolyline && baseCurve is Polyline originalPolyline)
            {
                clonedPolyline.Closed = originalPolyline.Closed;
            }
            else if (curveForProcessing is Polyline3d clonedPolyline3d && baseCurve is Polyline3d originalPolyline3d)
            {
                clonedPolyline3d.Closed = originalPolyline3d.Closed;
            }

            // Set layer to match the parcel segment layer
            curveForProcessing.Layer = segment.Layer;

            // Add to model space; the temporary curve is erased later by ClearTemporaryParcelSegmentCurves.
            var blockTable = (BlockTable)transaction.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            modelSpace.AppendEntity(curveForProcessing);
            transaction.AddNewlyCreatedDBObject(curveForProcessing, true);
            // The id is recorded only after AddNewlyCreatedDBObject, once the clone has a valid
            // database id. ClearTemporaryParcelSegmentCurves erases it later.
            AddTemporaryParcelSegmentCurve(curveForProcessing.ObjectId);

            // Now apply bulge processing: if the temporary curve is a Polyline, use ProcessParcelSegmentPolyline
            // which handles bulges correctly. For other curve types (Line, Arc), process via generic ProcessCurve.
            if (curveForProcessing is Polyline tempPolyline)
            {
                ProcessParcelSegmentPolyline(segment, tempPolyline, out EdgeWrapperBase polyEdgeWrapper, edges, flatten, json);
                // Edge wrapper is stored internally; we don't need to return it here (ProcessParcelSegmentPolyline stores in edges map)
            }
            else
            {
                // For non-polyline curves (Line, Arc), process normally (they don't have bulges to worry about)
                ProcessCurve(curveForProcessing, edges, flatten: flatten, jsonLayerName: json, attributes: attributes);
            }
        }
        catch (System.Exception ex)
        {
            // Fallback: process base curve directly if temporary curve creation/processing fails
            GradingFeatureLinesLogger.Debug($"\nWarning: Failed to create temporary curve for parcel segment {segment.ObjectId.Handle}, falling back to direct processing: {ex.Message}\n");
            // The fallback can run after the clone was already appended and registered. The
            // registered clone is still erased by the cleanup.
            ProcessCurveDirectly(baseCurve, edges, flatten: flatten, jsonLayerName: json, attributes: attributes);
        }

        // The segment is marked processed even after a fallback or a partial failure.
        MarkObjectAsProcessed(json, handle);
    }

    /// <summary>
    /// Helper method to process a curve directly (fallback or read-only case).
    /// </summary>
    private void ProcessCurveDirectly(
        Curve baseCurve,
        Dictionary<string, List<GeometryWrapperBase>> edges,
        bool flatten,
        string? jsonLayerName,
        SimplifiedEdgeAttributes? attributes)
    {
        ProcessCurve(baseCurve, edges, flatten: flatten, jsonLayerName: jsonLayerName, attributes: attributes);
    }

    public void ProcessParcelSegmentPolyline(ParcelSegment segment, Polyline polyline, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string? jsonLayerName = null)
    {
        edgeWrapper = null!;
        if (segment == null || polyline == null)
            return ;

        var json = jsonLayerName ?? segment.Layer;

        // Get vertex count
        int vertexCount = polyline.NumberOfVertices;
        if (vertexCount < 2)
        {
            edgeWrapper = null!;  // Return null but don't store if invalid
            return;
        }

        // Same ring rules as standalone Polyline: close flag and/or first==last (see ComputeUseClosedPolyEdgeWrapperForLwPolyline).
        var useClosedRingWrapper = ComputeUseClosedPolyEdgeWrapperForLwPolyline(polyline);

        // Create polyline edge wrapper only (segments will be child edges)
        // Use PolyEdgeWrapperClosedPolyline2d for closed lightweight polylines.
        var polyEdgeWrapper = useClosedRingWrapper
            ? (EdgeWrapperBase)new PolyEdgeWrapperClosedPolyline2d((Polyline)polyline, flatten, json)
            : new PolyEdgeWrapper(polyline, flatten, json);

        var polySubs = (IPolySubEdgeContainer)polyEdgeWrapper;

        // Process each segment
        // ParcelSegment uses the same ring logic as standalone lightweight polylines so the closing chord is included.
        var segmentsCount = GetLwPolylineSegmentCount(polyline, useClosedRingWrapper);
        for (int i = 0; i < segmentsCount; i++)
        {
            // The modulo makes the closing span of a closed ring go from the last vertex back to
            // vertex 0.
            int nextIndex = (i + 1) % vertexCount;
            Point3d vertex = polyline.GetPoint3dAt(i);
            Point3d nextVertex = polyline.GetPoint3dAt(nextIndex);
            double bulge = polyline.GetBulgeAt(i);

            EdgeWrapperBase segmentWrapper = null;

            // Check if bulge is zero (straight line segment)
            if (Math.Abs(bulge) < FeatureLineBulgeMath.BulgeEpsilon)
            {
                // Straight line segment
                using (Line segmentLine = new Line(vertex, nextVertex))
                {
                    // Set the layer on the segment line to ensure correct Breaklines layer assignment
                    segmentLine.Layer = segment.Layer;
                    segmentWrapper = new LineEdgeWrapper(segmentLine, flatten, json);
                    // setAttributes is false on this parcel path, unlike the standalone
                    // polyline path.
                    polySubs.AddSubSegment(segmentWrapper, setAttributes: false);
                }
            }
            else // Arc segment (bulge != 0)
            {
                // Get 2D points for arc calculation
                Point2d vertex2d = polyline.GetPoint2dAt(i);
                Point2d nextVertex2d = polyline.GetPoint2dAt(nextIndex);

                // Get Z elevations from 3D points
                double z1 = vertex.Z;
                double z2 = nextVertex.Z;

                // Try to create an arc from the bulge
                try
                {
                    using (Arc segmentArc = CreateArcFromBulge(vertex2d, nextVertex2d, z1, z2, bulge))
                    {
                        // Set the layer on the segment arc to ensure correct Breaklines layer assignment
                        segmentArc.Layer = segment.Layer;
                        segmentWrapper = new ArcEdgeWrapper(segmentArc, flatten, json);
                        polySubs.AddSubSegment(segmentWrapper, setAttributes: false);
                    }
                }
                catch (System.Exception ex)
                {
                    // Fatal runtime exceptions are passed on; any other failure only turns this
                    // span into a line.
                    if (ex is OutOfMemoryException || ex is System.Threading.ThreadAbortException)
                        throw;

                    // If arc creation fails (e.g., numerical issues), fall back to a line
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in parcel segment {segment.ObjectId.Handle}, using line instead: {ex.Message}\n");
                    using (Line fallbackLine = new Line(vertex, nextVertex))
                    {
                        // Set the layer on the fallback line to ensure correct Breaklines layer assignment
                        fallbackLine.Layer = segment.Layer;
                        segmentWrapper = new LineEdgeWrapper(fallbackLine, flatten, json);
                        polySubs.AddSubSegment(segmentWrapper, setAttributes: false);
                    }
                }
            }
        }

        // Store polyline edge wrapper (which contains segments as child edges)
        AddEdge(edges, json, polyEdgeWrapper);
        edgeWrapper = polyEdgeWrapper;  // Return edge wrapper for external access (e.g., getting ObjectId)
    }

    /// <summary>
    /// Checks if an object has been processed for a specific layer
    /// </summary>
    private bool IsObjectProcessed(string jsonLayerName, string objectIdHandle)
    {
        if (!_processedObjectIds.TryGetValue(jsonLayerName, out var processedObjectIds))
        {
            return false;
        }
        return processedObjectIds.Contains(objectIdHandle);
    }

    /// <summary>
    /// Marks an object as processed for a specific layer
    /// </summary>
    private void MarkObjectAsProcessed(string jsonLayerName, string objectIdHandle)
    {
        if (!_processedObjectIds.TryGetValue(jsonLayerName, out var processedObjectIds))
        {
            processedObjectIds = new HashSet<string>();
            _processedObjectIds[jsonLayerName] = processedObjectIds;
        }
        processedObjectIds.Add(objectIdHandle);
    }

    /// <summary>
    /// Use <see cref="PolyEdgeWrapperClosedPolyline2d"/> when the polyline is closed, or when an open polyline
    /// with at least three vertices has its first and last vertex within the closed-ring tolerance.
    /// </summary>
    public static bool ComputeUseClosedPolyEdgeWrapperForLwPolyline(Polyline? polyline)
    {
        if (polyline == null || polyline.NumberOfVertices < 2) {
            return false;
        }

        if (polyline.Closed) {
            return true;
        }

        // Coincident endpoints count only with at least 3 vertices, so a 2-vertex line with equal
        // endpoints is never treated as a ring.
        if (polyline.NumberOfVertices >= 3 &&
            polyline.GetPoint3dAt(0).DistanceTo(polyline.GetPoint3dAt(polyline.NumberOfVertices - 1))
            <= DocumentManager.ClosedRingEqualPointTolerance)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Mirrors LW rules for Polyline3d: rings often keep a tiny separation without Closed=true.
    /// </summary>
    private static bool ComputeUseClosedPolyEdgeWrapperForPolyline3d(Polyline3d polyline3d, Point3d[] points)
    {
        if (polyline3d == null || points == null || points.Length < 2) {
            return false;
        }

        if (polyline3d.Closed) {
            return true;
        }

        if (points.Length >= 3 &&
            points[0].DistanceTo(points[points.Length - 1]) <= DocumentManager.ClosedRingEqualPointTolerance)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Number of chord segments (between consecutive vertices) to add as sub-edges. The closing
    /// segment is only added when the wrapper is a closed ring and the polyline is flagged Closed.
    /// </summary>
    private static int GetLwPolylineSegmentCount(Polyline polyline, bool closedRingWrapper)
    {
        var n = polyline.NumberOfVertices;
        if (!closedRingWrapper) {
            // n-1 segments for open, or closed-by-coincidence, polylines. Example: 4 vertices give
            // 3. A flagged closed ring gives n, here 4.
            return n - 1;
        }

        if (!polyline.Closed) {
            return n - 1;
        }

        return n;
    }

    /// <summary>
    /// Ring logic for 3D polylines; wrapper and chord counting use the same rules as
    /// <see cref="ProcessPolyline3dStandalone"/>.
    /// </summary>
    private static int GetPolyline3dSegmentCount(Polyline3d polyline3d, int vertexCount, bool closedRingWrapper)
    {
        if (!closedRingWrapper) {
            return vertexCount - 1;
        }

        if (!polyline3d.Closed) {
            return vertexCount - 1;
        }

        return vertexCount;
    }

    /// <summary>
    /// Mirrors LW and POLYLINE3D closed-ring rules for 2D polylines: closed when flagged, or when
    /// the first and last vertex coincide within tolerance.
    /// </summary>
    private static bool ComputeUseClosedPolyEdgeWrapperForPolyline2d(Polyline2d polyline2d, Point3d[] points)
    {
        if (polyline2d == null || points == null || points.Length < 2) {
            return false;
        }

        if (polyline2d.Closed) {
            return true;
        }

        if (points.Length >= 3 &&
            points[0].DistanceTo(points[points.Length - 1]) <= DocumentManager.ClosedRingEqualPointTolerance)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Chord count for indexed 2D polylines, using the same rule as the lightweight and 3D variants.
    /// </summary>
    private static int GetPolyline2dSegmentCount(Polyline2d polyline2d, int vertexCount, bool closedRingWrapper)
    {
        if (!closedRingWrapper) {
            return vertexCount - 1;
        }

        if (!polyline2d.Closed) {
            return vertexCount - 1;
        }

        return vertexCount;
    }

    public void ProcessPolyline(Polyline polyline, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName,
        BlockExtractContext? blockExtract = null)
    {
        // Get vertex count
        int vertexCount = polyline.NumberOfVertices;
        if (vertexCount < 2) {
            // Degenerate polylines are marked processed so they are skipped next time, but no edge
            // is stored.
            MarkObjectAsProcessed(jsonLayerName ?? polyline.Layer, GetProcessCurveDedupeId(polyline, blockExtract));
            edgeWrapper = null!; // Return null but don't store if invalid
            return;
        }

        var useClosedRingWrapper = ComputeUseClosedPolyEdgeWrapperForLwPolyline(polyline);

        // Create polyline edge wrapper only (segments will be child edges)
        // Use PolyEdgeWrapperClosedPolyline2d for closed lightweight polylines.
        var polyEdgeWrapper = useClosedRingWrapper
            ? (EdgeWrapperBase)new PolyEdgeWrapperClosedPolyline2d(polyline, flatten, jsonLayerName)
            : new PolyEdgeWrapper(polyline, flatten, jsonLayerName);

        var polySubs = (IPolySubEdgeContainer)polyEdgeWrapper;

        // Process each segment
        var segmentsCount = GetLwPolylineSegmentCount(polyline, useClosedRingWrapper);
        for (int i = 0; i < segmentsCount; i++)
        {
            int nextIndex = (i + 1) % vertexCount;
            Point3d vertex = polyline.GetPoint3dAt(i);
            Point3d nextVertex = polyline.GetPoint3dAt(nextIndex);
            double bulge = polyline.GetBulgeAt(i);

            EdgeWrapperBase segmentWrapper = null;

            // Check if bulge is zero (straight line segment)
            if (Math.Abs(bulge) < FeatureLineBulgeMath.BulgeEpsilon)
            {
                // Straight line segment
                using (Line segmentLine = new Line(vertex, nextVertex))
                {
                    // IMPORTANT: Set the layer BEFORE creating LineEdgeWrapper
                    // to ensure it has the correct layer for _layerToJsonNameMap lookup
                    segmentLine.Layer = polyline.Layer;
                    segmentWrapper = new LineEdgeWrapper(segmentLine, flatten, jsonLayerName);
                    polySubs.AddSubSegment(segmentWrapper);
                }
            }
            else // Arc segment (bulge != 0)
            {
                // Get 2D points for arc calculation
                Point2d vertex2d = polyline.GetPoint2dAt(i);
                Point2d nextVertex2d = polyline.GetPoint2dAt(nextIndex);

                // Get Z elevations from 3D points
                double z1 = vertex.Z;
                double z2 = nextVertex.Z;

                // Try to create an arc from the bulge
                try
                {

                    using (Arc segmentArc = CreateArcFromBulge(vertex2d, nextVertex2d, z1, z2, bulge)) {
                        segmentArc.Layer = polyline.Layer;
                        segmentWrapper = new ArcEdgeWrapper(segmentArc, flatten, jsonLayerName);
                        polySubs.AddSubSegment(segmentWrapper);
                    }
                }
                catch (System.Exception ex)
                {
                    // If arc creation fails (e.g., numerical issues), fall back to a line segment
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in polyline {polyline.Handle}, using line instead: {ex.Message}\n");

                    using (Line fallbackLine = new Line(vertex, nextVertex)) {
                        fallbackLine.Layer = polyline.Layer;
                        segmentWrapper = new LineEdgeWrapper(fallbackLine, flatten, jsonLayerName);
                        polySubs.AddSubSegment(segmentWrapper);
                    }
                }
            }
        }

        // Block metadata is applied before AddEdge, so deduplication uses the definition-curve
        // identity.
        if (blockExtract != null) {
            ApplyBlockExtractMetadata(polyEdgeWrapper, blockExtract);
        }

        // Store polyline edge wrapper (which contains segments as child edges)
        AddEdge(edges, jsonLayerName ?? polyline.Layer, polyEdgeWrapper);

        edgeWrapper = polyEdgeWrapper;  // Return edge wrapper for external access (e.g., getting ObjectId)
    }

    public void ProcessPolyline3dStandalone(Polyline3d polyline3d, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName, BlockExtractContext? blockExtract = null)
    {
        edgeWrapper = null!;
        if (polyline3d == null)
            return ;

        // Get active transaction to access vertices
        var doc = DocumentManager.ActiveDocument;
        var transaction = doc?.Database?.TransactionManager?.TopTransaction;
        if (transaction == null)
        {
            GradingFeatureLinesLogger.Debug($"\nError: No active transaction available for processing Polyline3d vertices\n");
            MarkObjectAsProcessed(jsonLayerName ?? polyline3d.Layer, GetProcessCurveDedupeId(polyline3d, blockExtract));
            return ;
        }

        // First pass: count valid vertices
        int vertexCount = 0;
        // Two passes: the first sizes the array from valid vertex ids only.
        foreach (ObjectId vertexId in polyline3d)
        {
            if (vertexId.IsValid && !vertexId.IsErased && !vertexId.IsNull)
            {
                vertexCount++;
            }
        }

        // Get vertex count
        if (vertexCount <= 1)
        {
            MarkObjectAsProcessed(jsonLayerName ?? polyline3d.Layer, GetProcessCurveDedupeId(polyline3d, blockExtract));
            return ;
        }

        // Second pass: collect points into array
        Point3d[] points = new Point3d[vertexCount];
        int index = 0;
        foreach (ObjectId vertexId in polyline3d)
        {
            if (vertexId.IsValid && !vertexId.IsErased && !vertexId.IsNull)
            {
                try
                {
                    var vertex = transaction.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d;
                    if (vertex != null)
                    {
                        points[index++] = vertex.Position;
                    }
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not access vertex {vertexId.Handle} in polyline3d {polyline3d.Handle}: {ex.Message}\n");
                }
            }
        }

        // Adjust array size if some vertices were invalid
        if (index < vertexCount) {
            // Vertices that failed to read or were not PolylineVertex3d shrink the array, so
            // vertexCount matches the points actually read.
            Array.Resize(ref points, index);
            vertexCount = index;
        }

        if (vertexCount <= 1) {
            MarkObjectAsProcessed(jsonLayerName ?? polyline3d.Layer, GetProcessCurveDedupeId(polyline3d, blockExtract));
            return ;
        }

        var useClosedRingWrapper = ComputeUseClosedPolyEdgeWrapperForPolyline3d(polyline3d, points);

        // Create polyline edge wrapper only (segments will be child edges)
        var polyEdgeWrapper = useClosedRingWrapper
            ? (EdgeWrapperBase)new PolyEdgeWrapperClosedPolyline3d(polyline3d, flatten, jsonLayerName)
            : new PolyEdgeWrapper(polyline3d, flatten, jsonLayerName);

        // Process each segment
        var polySubs = (IPolySubEdgeContainer)polyEdgeWrapper;
        var segmentCount = GetPolyline3dSegmentCount(polyline3d, vertexCount, useClosedRingWrapper);

        // Every 3D polyline span is straight; Polyline3d has no bulges.
        for (int i = 0; i < segmentCount; i++)
        {
            int nextIndex = (i + 1) % vertexCount;
            Point3d vertex = points[i];
            Point3d nextVertex = points[nextIndex];

            // Create a line segment with layer set to match parent polyline
            using (Line segmentLine = new Line(vertex, nextVertex))
            {
                segmentLine.Layer = polyline3d.Layer;
                LineEdgeWrapper segmentWrapper = null;
                try
                {
                    // AddSubSegment automatically sets segment.Parent = this (the polyline wrapper)
                    segmentWrapper = new LineEdgeWrapper(segmentLine, flatten, jsonLayerName);
                    polySubs.AddSubSegment(segmentWrapper);
                    // Setting this to null after a successful add hands ownership to the parent,
                    // so finally disposes only a wrapper that failed to attach.
                    segmentWrapper = null;
                }
                catch (System.Exception ex)
                {
                    // If the wrapper fails, log and continue (don't crash)
                    var errorMsg = $"Could not add line segment in ProcessPolyline3dStandalone for polyline3d {polyline3d.Handle}, segment {i} because: {ex.Message}";
                    GradingFeatureLinesLogger.Debug($"\n{errorMsg}");
                }
                finally
                {
                    segmentWrapper?.Dispose();
                }
            }
        }

        if (blockExtract != null) {
            ApplyBlockExtractMetadata(polyEdgeWrapper, blockExtract);
        }

        // Store polyline edge wrapper (which contains segments as child edges)
        AddEdge(edges, jsonLayerName ?? polyline3d.Layer, polyEdgeWrapper);

        edgeWrapper = polyEdgeWrapper;  // Return edge wrapper for external access (e.g., getting ObjectId)
    }

    public void ProcessPolyline2dStandalone(Polyline2d polyline2d, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, string jsonLayerName, BlockExtractContext? blockExtract = null)
    {
        edgeWrapper = null!;
        if (polyline2d == null)
            return ;

        // Get active transaction to access vertices
        var doc = DocumentManager.ActiveDocument;
        var transaction = doc?.Database?.TransactionManager?.TopTransaction;
        if (transaction == null)
        {
            GradingFeatureLinesLogger.Debug($"\nError: No active transaction available for processing Polyline2d vertices\n");
            MarkObjectAsProcessed(jsonLayerName ?? polyline2d.Layer, GetProcessCurveDedupeId(polyline2d, blockExtract));
            return ;
        }

        // Collect vertices and their bulges; `points` and `bulges` stay index-aligned for the segment loop below.
        var points = new List<Point3d>();
        var bulges = new List<double>();

        foreach (ObjectId vertexId in polyline2d)
        {
            if (vertexId.IsValid && !vertexId.IsErased && !vertexId.IsNull)
            {
                try
                {
                    var vertex = transaction.GetObject(vertexId, OpenMode.ForRead) as Vertex2d;
                    if (vertex == null) {
                        continue;
                    }

                    points.Add(vertex.Position);
                    bulges.Add(vertex.Bulge);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception acEx)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not access vertex {vertexId.Handle} in polyline2d {polyline2d.Handle}: {acEx.Message}\n");
                    continue;
                }
                catch (InvalidCastException icEx)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not access vertex {vertexId.Handle} in polyline2d {polyline2d.Handle}: {icEx.Message}\n");
                    continue;
                }
            }
        }

        // Get vertex count
        var vertexCount = points.Count;
        if (vertexCount <= 1)
        {
            MarkObjectAsProcessed(jsonLayerName ?? polyline2d.Layer, GetProcessCurveDedupeId(polyline2d, blockExtract));
            return ;
        }

        // Convert to arrays for faster access
        var pointsArray = points.ToArray();

        var useClosedRingWrapper = ComputeUseClosedPolyEdgeWrapperForPolyline2d(polyline2d, pointsArray);

        // Create polyline edge wrapper only (segments will be child edges)
        // Use PolyEdgeWrapperClosed for closed polylines.
        var polyEdgeWrapper = useClosedRingWrapper
            ? (EdgeWrapperBase)new PolyEdgeWrapperClosed(polyline2d, flatten, jsonLayerName)
            : new PolyEdgeWrapper(polyline2d, flatten, jsonLayerName);

        // Process each segment
        var polySubs = (IPolySubEdgeContainer)polyEdgeWrapper;
        var segmentCount = GetPolyline2dSegmentCount(polyline2d, vertexCount, useClosedRingWrapper);

        for (int i = 0; i < segmentCount; i++)
        {
            int nextIndex = (i + 1) % vertexCount;
            Point3d vertex = pointsArray[i];
            Point3d nextVertex = pointsArray[nextIndex];
            double bulge = bulges[i];

            EdgeWrapperBase segmentWrapper = null;

            // Check if bulge is zero (straight line segment)
            if (Math.Abs(bulge) < FeatureLineBulgeMath.BulgeEpsilon)
            {
                // Straight line segment
                using (Line segmentLine = new Line(vertex, nextVertex)) {
                    segmentLine.Layer = polyline2d.Layer;
                    segmentWrapper = new LineEdgeWrapper(segmentLine, flatten, jsonLayerName);
                    polySubs.AddSubSegment(segmentWrapper);
                }
            }
            else // Arc segment (bulge != 0)
            {
                // Get 2D points for arc calculation
                Point2d vertex2d = new Point2d(vertex.X, vertex.Y);
                Point2d nextVertex2d = new Point2d(nextVertex.X, nextVertex.Y);

                // Get Z elevations from 3D points
                double z1 = vertex.Z;
                double z2 = nextVertex.Z;

                // Try to create an arc from the bulge
                try {
                    using (Arc segmentArc = CreateArcFromBulge(vertex2d, nextVertex2d, z1, z2, bulge)) {
                        segmentArc.Layer = polyline2d.Layer;
                        segmentWrapper = new ArcEdgeWrapper(segmentArc, flatten, jsonLayerName);
                        polySubs.AddSubSegment(segmentWrapper);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in polyline2d {polyline2d.Handle}, using line instead: {ex.Message}\n");
                    using (Line fallbackLine = new Line(vertex, nextVertex)) {
                        fallbackLine.Layer = polyline2d.Layer;
                        segmentWrapper = new LineEdgeWrapper(fallbackLine, flatten, jsonLayerName);
                        polySubs.AddSubSegment(segmentWrapper);
                    }
                }
                catch (ArgumentException argEx)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in polyline2d {polyline2d.Handle}, using line instead: {argEx.Message}\n");
                    using (Line fallbackLine = new Line(vertex, nextVertex)) {
                        fallbackLine.Layer = polyline2d.Layer;
                        segmentWrapper = new LineEdgeWrapper(fallbackLine, flatten, jsonLayerName);
                        polySubs.AddSubSegment(segmentWrapper);
                    }
                }
                catch (InvalidOperationException ioEx)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Could not create arc segment {i} in polyline2d {polyline2d.Handle}, using line instead: {ioEx.Message}\n");
                    using (Line fallbackLine = new Line(vertex, nextVertex)) {
                        fallbackLine.Layer = polyline2d.Layer;
                        segmentWrapper = new LineEdgeWrapper(fallbackLine, flatten, jsonLayerName);
                        polySubs.AddSubSegment(segmentWrapper);
                    }
                }
            }
        }

        if (blockExtract != null) {
            ApplyBlockExtractMetadata(polyEdgeWrapper, blockExtract);
        }

        // Store polyline edge wrapper (which contains segments as child edges)
        AddEdge(edges, jsonLayerName ?? polyline2d.Layer, polyEdgeWrapper);

        edgeWrapper = polyEdgeWrapper;  // Return edge wrapper for external access (e.g., getting ObjectId)
    }

    /// <summary>
    /// Property line / project site boundary FeatureLines: build a PolyEdgeWrapper (or PolyEdgeWrapperClosed
    /// for closed rings) with LineEdgeWrapper/ArcEdgeWrapper children built from a lightweight polyline.
    /// </summary>
    /// <param name="bulgeBudgetMs">
    /// Time budget (ms) for native bulge reads while building the lightweight polyline. Once spent,
    /// remaining unread legs are kept straight. 0 (or negative) means no budget.
    /// </param>
    public void ProcessBoundaryFeatureLine(FeatureLine featureLine, Dictionary<string, List<GeometryWrapperBase>> edges, string jsonLayerName,
        long bulgeBudgetMs = 0)
    {
        // Null or Erased detection
        if (featureLine == null || featureLine.IsErased || !featureLine.ObjectId.IsValid)
            return ;

        var onlyText = featureLine.ObjectId.Handle.ToString();
        WorkflowProfiler? prof = null;
        try {
            // Feature lines are deduplicated per JSON layer by handle. A line with no topology or
            // fewer than 2 vertices is also marked, so it is not tried again.
            if (IsObjectProcessed(jsonLayerName, onlyText))
                return ;

            var tFL = System.Diagnostics.Stopwatch.StartNew();
            long msRing, msBuild, msNodes, msSub, msAddNodes, msAddE;

            // Ring topology is computed here and again inside BuildLwPolylineFromFeatureLine. The
            // node list below relies on both calls giving the same lwVertexCount as the polyline's
            // vertex count.
            var topologyFound = TryGetFeatureLineRingTopology(featureLine, out var piPoints, out _, out _, out var lwVertexCount, out var segmentCount);
            msRing = tFL.ElapsedMilliseconds;
            if (!topologyFound) {
                MarkObjectAsProcessed(jsonLayerName, onlyText);
                return ;
            }

            // Large feature lines get a live phase trace.
            if (lwVertexCount >= LiveTraceVertexThreshold) {
                prof = new WorkflowProfiler("BoundaryFL_" + onlyText, ProcessType.LineWork3D);
                prof.RecordCount("FL.PiVertices", lwVertexCount);
                prof.Mark($"topo lw={lwVertexCount} seg={segmentCount} ring={msRing}ms");
            }

            tFL.Restart();
            prof?.Mark("build.start");
            var lightweightPolyline = BuildLwPolylineFromFeatureLine(featureLine, prof == null ? null : new Action<string>(prof.Mark), bulgeBudgetMs);
            msBuild = tFL.ElapsedMilliseconds;
            prof?.Mark($"build.done {msBuild}ms");
            var maskMs = LastBuildMaskMs;
            var loopMs = LastBuildLoopMs;
            var bulgeCalls = LastBuildBulgeCalls;

            // The lightweight polyline is disposed on every exit path.
            using (lightweightPolyline) {
                if (lightweightPolyline == null || lightweightPolyline.NumberOfVertices < 2) {
                    MarkObjectAsProcessed(jsonLayerName, onlyText);
                    return ;
                }

                prof?.Mark("isclosed.start");
                var closedRing = ComputeUseClosedPolyEdgeWrapperForLwPolyline(lightweightPolyline);

                tFL.Restart();
                prof?.Mark("nodes.start");
                // Use the Point3dWrapper constructor so Z is preserved on every node.
                var nodeWrappers = new List<NodeWrapper>();
                // The nodes come from the feature line points, not from the polyline, so Z
                // elevations survive; the lightweight polyline keeps only X and Y.
                for (var bn = 0; bn < lwVertexCount; bn++) {
                    var point = piPoints![bn];
                    nodeWrappers.Add(new NodeWrapper(new Point3dWrapper(point.X, point.Y, point.Z), flatten: false) { Elevation = point.Z });
                }
                msNodes = tFL.ElapsedMilliseconds;
                prof?.Mark($"nodes.done {msNodes}ms n={nodeWrappers.Count}");

                var startNode = nodeWrappers[0];
                // For a closed ring whose duplicate endpoint was dropped, endNode is the last
                // distinct vertex, not a repeat of startNode.
                var endNode = nodeWrappers[^1];

                // Use the closed wrapper for closed rings; thread `jsonLayerName` to the wrapper.
                EdgeWrapperBase edge;
                if (!closedRing) {
                    edge = new PolyEdgeWrapper(
                        startNode,
                        endNode,
                        featureLine.ObjectId,
                        featureLine.Layer,
                        jsonLayerName: jsonLayerName,
                        codeName: "FeatureLine");
                }
                else {
                    edge = new PolyEdgeWrapperClosed(
                        startNode,
                        endNode,
                        featureLine.ObjectId,
                        featureLine.Layer,
                        jsonLayerName: jsonLayerName,
                        codeName: "FeatureLine");
                }

                // FeatureLineObjectId before AddPropertyLineSubSegmentsFromLwPolyline so sub AddEdge filter matches.
                edge.FeatureLineObjectId = featureLine.ObjectId;
                var polySubs = (IPolySubEdgeContainer)edge;
                tFL.Restart();
                prof?.Mark($"subseg.start closed={closedRing} verts={lightweightPolyline.NumberOfVertices}");
                AddPropertyLineSubSegmentsFromLwPolyline(
                    polySubs,
                    lightweightPolyline,
                    closedRing,
                    jsonLayerName,
                    nodeWrappers,
                    featureLine.ObjectId,
                    featureLine.Layer);
                msSub = tFL.ElapsedMilliseconds;
                prof?.Mark($"subseg.done {msSub}ms");

                tFL.Restart();
                prof?.Mark("addnodes.start");
                if (edge is PolyEdgeWrapperClosed polyClosed) {
                    polyClosed.AddNodesToEdgeFromExistingFeatureLine(featureLine);
                }
                else if (edge is PolyEdgeWrapper legacyNoWrapper) {
                    legacyNoWrapper.AddNodesToEdgeFromExistingFeatureLine(featureLine);
                }
                msAddNodes = tFL.ElapsedMilliseconds;
                prof?.Mark($"addnodes.done {msAddNodes}ms");

                edge.Attributes = new EdgeAttributes(edge);
                tFL.Restart();
                prof?.Mark("addedge.start");
                AddEdge(edges, jsonLayerName, edge);
                msAddE = tFL.ElapsedMilliseconds;
                prof?.Mark($"addedge.done {msAddE}ms");
                var totalMs = msRing + msBuild + msNodes + msSub + msAddNodes + msAddE;
                var fullPhaseLine = $"Ring={msRing}ms Build={msBuild}ms(Mask={maskMs} Loop={loopMs} GetBulge={bulgeCalls}x) "
                                    + $"Nodes={msNodes}ms SubSeg={msSub}ms AddNodes={msAddNodes}ms AddEdge={msAddE}ms total={totalMs}ms";
                if (prof != null) {
                    prof.Mark(fullPhaseLine);
                }
                else if (totalMs >= 2000L) {
                    using var oneLine = new WorkflowProfiler("BoundaryFL_" + onlyText, ProcessType.LineWork3D);
                    oneLine.RecordCount("FL.PiVertices", lwVertexCount);
                    oneLine.Mark(fullPhaseLine);
                }
            }
            return ;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nWarning: Could not collect boundary feature line ({jsonLayerName}) {onlyText}: {ex.Message}\n");
        }
        catch (InvalidOperationException ioEx)
        {
            GradingFeatureLinesLogger.Debug($"\nWarning: Could not collect boundary feature line ({jsonLayerName}) {onlyText}: {ioEx.Message}\n");
        }
        catch (ArgumentException argEx)
        {
            GradingFeatureLinesLogger.Debug($"\nWarning: Could not collect boundary feature line ({jsonLayerName}) {onlyText}: {argEx.Message}\n");
        }
        finally {
            prof?.Dispose();
        }
    }

    /// <summary>LandXML/boundary FL entry named for call sites.</summary>
    public void ProcessPropertyLineFeatureLine(FeatureLine featureLine, Dictionary<string, List<GeometryWrapperBase>> edges, string jsonLayerName) =>
        ProcessBoundaryFeatureLine(featureLine, edges, jsonLayerName, 0);

    /// <summary>
    /// Builds a <c>Polyline</c> from a Civil3D FeatureLine. Bulges come from the span census; spans that
    /// need a native read are read from the feature line until <paramref name="bulgeBudgetMs"/> (when
    /// positive) is spent, after which they stay straight. <c>Closed</c> is set when the ring topology
    /// reports a closed ring.
    /// </summary>
    /// <param name="trace">Optional callback receiving phase labels with elapsed milliseconds.</param>
    public static Polyline BuildLwPolylineFromFeatureLine(FeatureLine featureLine, Action<string>? trace = null, long bulgeBudgetMs = 0)
    {
        if (featureLine == null)
            return null!;

        Point3dCollection piPoints;
        bool closedRing, endpointsCoincident;
        int lwVertexCount, segmentCount;
        if (!TryGetFeatureLineRingTopology(featureLine, out piPoints, out closedRing, out endpointsCoincident, out lwVertexCount, out segmentCount))
            return null!;

        var magLine = System.Diagnostics.Stopwatch.StartNew();
        var spanCensus = FeatureLineUtils.ResolveSpanBulges(featureLine, piPoints, segmentCount);
        // These static fields only hold the results of the most recent build, and
        // ProcessBoundaryFeatureLine reads them straight after its own call. Concurrent builds
        // would overwrite each other's values.
        LastBuildMaskMs = spanCensus.TotalMs;
        LastBuildAllPointsCount = spanCensus.AllPointCount;
        LastBuildMaskMapped = spanCensus.Mapped;
        if (trace != null) {
            trace($"spans.done {spanCensus.TotalMs}ms {spanCensus.Describe(segmentCount)}");
        }

        var nativeBulgeCallCount = 0;
        var budgetHit = false;
        magLine.Restart();
        if (trace != null) {
            trace($"bulgeloop.start lw={lwVertexCount} fallbacks={spanCensus.BareCount + spanCensus.RefitCount} budgetMs={bulgeBudgetMs}");
        }
        var polyline = new Polyline();
        for (int i = 0; i < lwVertexCount; i++)
        {
            var pt = piPoints[i];
            var bulge = 0d;
            // Only indices below segmentCount have a span. On an open line the last vertex always
            // gets bulge 0.
            if (i < segmentCount)
            {
                // Spans the census resolved use its bulge; the rest are read natively while the budget lasts.
                if (!spanCensus.NeedsNative[i])
                {
                    bulge = spanCensus.Bulges[i];
                }
                else if (bulgeBudgetMs > 0 && magLine.ElapsedMilliseconds >= bulgeBudgetMs)
                {
                    budgetHit = true;
                }
                else
                {
                    bulge = TryGetFeatureLineBulge(featureLine, i);
                    nativeBulgeCallCount++;
                }
            }
            polyline.AddVertexAt(i, new Point2d(pt.X, pt.Y), bulge, 0d, 0d);
        }
        LastBuildLoopMs = magLine.ElapsedMilliseconds;
        LastBuildBulgeCalls = nativeBulgeCallCount;
        if (trace != null) {
            trace($"bulgeloop.done {LastBuildLoopMs}ms calls={nativeBulgeCallCount} straightenedRemainder={budgetHit}");
        }
        // Closed is set only after all vertices are added. With duplicate-endpoint rings the last
        // point is already dropped, so closing does not produce a zero-length span.
        if (closedRing)
            polyline.Closed = true;

        return polyline;
    }

    private static bool TryGetFeatureLineRingTopology(FeatureLine featureLine, out Point3dCollection? piPoints, out bool closedRing, out bool endpointsCoincident, out int lwVertexCount, out int segmentCount)
    {
        piPoints = featureLine?.GetPoints(FeatureLinePointType.AllPoints);

        closedRing = false;
        endpointsCoincident = false;
        lwVertexCount = 0;
        segmentCount = 0;
        if (piPoints == null || piPoints.Count < 2)
            return false;

        endpointsCoincident = piPoints.Count >= 3 &&
                              piPoints[0].DistanceTo(piPoints[piPoints.Count - 1]) <= DocumentManager.ClosedRingEqualPointTolerance;
        // A ring counts as closed when the endpoints coincide, or when the feature line still
        // answers GetBulge for the last point index, meaning a closing span exists after the last
        // point.
        closedRing = endpointsCoincident || (piPoints.Count >= 3 && HasFeatureLineBulgeIndex(featureLine, piPoints.Count - 1));
        // With duplicated endpoints the repeated last point is dropped. Example: 5 points with
        // point 5 equal to point 1 give 4 vertices and 4 segments. A closed ring without a
        // duplicate keeps all 5 vertices and gets 5 segments.
        lwVertexCount = closedRing && endpointsCoincident ? piPoints.Count - 1 : piPoints.Count;
        if (lwVertexCount < 2)
            return false;

        // Closed rings have one extra span, from the last vertex back to the first, which the
        // modulo next-index in the segment loops relies on.
        segmentCount = closedRing ? lwVertexCount : lwVertexCount - 1;
        return true;
    }

    private static double TryGetFeatureLineBulge(FeatureLine featureLine, int segmentIndex)
    {
        try
        {
            // A failed read is treated as a straight segment rather than losing the whole feature line.
            return featureLine.GetBulge(segmentIndex);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return 0d;
        }
        catch (ArgumentOutOfRangeException)
        {
            return 0d;
        }
    }

    private static bool HasFeatureLineBulgeIndex(FeatureLine featureLine, int segmentIndex)
    {
        try
        {
            featureLine.GetBulge(segmentIndex);
            return true;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return false;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static void AddPropertyLineSubSegmentsFromLwPolyline(
        IPolySubEdgeContainer polySubs,
        Polyline polyline,
        bool isClosed,
        string jsonLayerName,
        List<NodeWrapper> nodes,
        ObjectId parentObjectId,
        string parentLayer)
    {
        var vertexCount = polyline.NumberOfVertices;
        var segmentCount = GetLwPolylineSegmentCount(polyline, closedRingWrapper: isClosed);
        for (var i = 0; i < segmentCount; i++) {
            var nextIndex = (i + 1) % vertexCount;
            var vertex = polyline.GetPoint3dAt(i);
            var nextVertex = polyline.GetPoint3dAt(nextIndex);
            var bulge = TryGetLwBulge(polyline, i);

            EdgeWrapperBase? edgeWrapper = null;
            // Nodes are looked up by vertex index. A missing node leaves a straight span with no
            // sub-edge at all, while an arc span is still added with only its curve geometry.
            var nodeA = i < nodes.Count ? nodes[i] : null;
            var nodeB = nextIndex < nodes.Count ? nodes[nextIndex] : null;

            if (Math.Abs(bulge) < FeatureLineBulgeMath.BulgeEpsilon) {
                if (nodeA != null && nodeB != null) {
                    edgeWrapper = new LineEdgeWrapper(nodeA, nodeB, parentObjectId, parentLayer, jsonLayerName: jsonLayerName, codeName: "Line");
                    polySubs.AddSubSegment(edgeWrapper, false);
                }
            } else {
                var vertex2d = polyline.GetPoint2dAt(i);
                var nextVertex2d = polyline.GetPoint2dAt(nextIndex);
                var z1 = vertex.Z;
                var z2 = nextVertex.Z;

                try {
                    // Arc failures fall back to a straight node-to-node line, so the span is not
                    // dropped.
                    using var segmentArc = CreateArcFromBulge(vertex2d, nextVertex2d, z1, z2, bulge);
                    segmentArc.Layer = parentLayer;
                    edgeWrapper = new ArcEdgeWrapper(segmentArc, false, jsonLayerName);
                    polySubs.AddSubSegment(edgeWrapper, false);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) {
                    if (nodeA != null && nodeB != null) {
                        edgeWrapper = new LineEdgeWrapper(nodeA, nodeB, parentObjectId, parentLayer, jsonLayerName: jsonLayerName, codeName: "Line");
                        polySubs.AddSubSegment(edgeWrapper, false);
                    }
                }
                catch (ArgumentException) {
                    if (nodeA != null && nodeB != null) {
                        edgeWrapper = new LineEdgeWrapper(nodeA, nodeB, parentObjectId, parentLayer, jsonLayerName: jsonLayerName, codeName: "Line");
                        polySubs.AddSubSegment(edgeWrapper, false);
                    }
                }
                catch (InvalidOperationException) {
                    if (nodeA != null && nodeB != null) {
                        edgeWrapper = new LineEdgeWrapper(nodeA, nodeB, parentObjectId, parentLayer, jsonLayerName: jsonLayerName, codeName: "Line");
                        polySubs.AddSubSegment(edgeWrapper, false);
                    }
                }
                catch (ArithmeticException) {
                    if (nodeA != null && nodeB != null) {
                        edgeWrapper = new LineEdgeWrapper(nodeA, nodeB, parentObjectId, parentLayer, jsonLayerName: jsonLayerName, codeName: "Line");
                        polySubs.AddSubSegment(edgeWrapper, false);
                    }
                }
            }

            // Nodes are assigned after AddSubSegment, so they replace whatever endpoints the
            // wrapper took from its geometry.
            if (edgeWrapper != null) {
                if (nodeA != null) {
                    edgeWrapper.StartNode = nodeA;
                }

                if (nodeB != null) {
                    edgeWrapper.EndNode = nodeB;
                }
            }
        }
    }

    /// <summary>
    /// Returns the bulge of the polyline at <paramref name="segmentIndex"/>, or <c>0</c> if the API
    /// rejects the index.
    /// </summary>
    private static double TryGetLwBulge(Polyline polyline, int segmentIndex)
    {
        try
        {
            return polyline.GetBulgeAt(segmentIndex);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return 0d;
        }
    }

    /// <summary>
    /// Adds line/arc sub-edges for each chord of a lightweight polyline and assigns the matching
    /// start/end nodes from <paramref name="nodes"/>.
    /// </summary>
    private static void AddSubSegmentsFromLwPolyline(
        IPolySubEdgeContainer polySubs,
        Polyline polyline,
        bool isClosed,
        bool flatten,
        string jsonLayerName,
        List<NodeWrapper> nodes,
        bool setSubSegmentAttributes = true)
    {
        var vertexCount = polyline.NumberOfVertices;
        var segmentCount = GetLwPolylineSegmentCount(polyline, closedRingWrapper: isClosed);
        for (var i = 0; i < segmentCount; i++) {
            var nextIndex = (i + 1) % vertexCount;
            var vertex = polyline.GetPoint3dAt(i);
            var nextVertex = polyline.GetPoint3dAt(nextIndex);
            var bulge = TryGetLwBulge(polyline, i);

            EdgeWrapperBase edgeWrapper = null;

            var nodeA = i < nodes.Count ? nodes[i] : null;
            var nodeB = nextIndex < nodes.Count ? nodes[nextIndex] : null;

            if (Math.Abs(bulge) < FeatureLineBulgeMath.BulgeEpsilon)
            {
                using (Line segmentLine = new Line(vertex, nextVertex)) {
                    segmentLine.Layer = polyline.Layer;
                    edgeWrapper = new LineEdgeWrapper(segmentLine, flatten, jsonLayerName);
                    polySubs.AddSubSegment(edgeWrapper, setSubSegmentAttributes);
                }
            }
            else
            {
                Point2d vertex2d = polyline.GetPoint2dAt(i);
                Point2d nextVertex2d = polyline.GetPoint2dAt(nextIndex);
                double z1 = vertex.Z;
                double z2 = nextVertex.Z;
                try {
                    using (Arc segmentArc = CreateArcFromBulge(vertex2d, nextVertex2d, z1, z2, bulge)) {
                        segmentArc.Layer = polyline.Layer;
                        edgeWrapper = new ArcEdgeWrapper(segmentArc, flatten, jsonLayerName);
                        polySubs.AddSubSegment(edgeWrapper, setSubSegmentAttributes);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) {
                    using (Line fallbackLine = new Line(vertex, nextVertex)) {
                        fallbackLine.Layer = polyline.Layer;
                        edgeWrapper = new LineEdgeWrapper(fallbackLine, flatten, jsonLayerName);
                        polySubs.AddSubSegment(edgeWrapper, setSubSegmentAttributes);
                    }
                }
                catch (ArgumentException) {
                    using (Line fallbackLine = new Line(vertex, nextVertex)) {
                        fallbackLine.Layer = polyline.Layer;
                        edgeWrapper = new LineEdgeWrapper(fallbackLine, flatten, jsonLayerName);
                        polySubs.AddSubSegment(edgeWrapper, setSubSegmentAttributes);
                    }
                }
                catch (InvalidOperationException) {
                    using (Line fallbackLine = new Line(vertex, nextVertex)) {
                        fallbackLine.Layer = polyline.Layer;
                        edgeWrapper = new LineEdgeWrapper(fallbackLine, flatten, jsonLayerName);
                        polySubs.AddSubSegment(edgeWrapper, setSubSegmentAttributes);
                    }
                }
            }

            if (edgeWrapper != null) {
                if (nodeA != null) {
                    edgeWrapper.StartNode = nodeA;
                }

                if (nodeB != null) {
                    edgeWrapper.EndNode = nodeB;
                }
            }
        }
    }

    public void MirrorEdgesToJsonLayer(
        Dictionary<string, List<GeometryWrapperBase>> edges,
        string sourceJsonLayerName,
        string targetJsonLayerName)
    {
        if (string.IsNullOrEmpty(sourceJsonLayerName) || string.IsNullOrEmpty(targetJsonLayerName) ||
            string.Equals(sourceJsonLayerName, targetJsonLayerName, StringComparison.OrdinalIgnoreCase)) {
            return;
        }

        if (!edges.TryGetValue(sourceJsonLayerName, out var sourceEdges) || sourceEdges == null) {
            return;
        }

        // The same wrapper instances are shared between the two layers, not copied. Target-layer
        // deduplication stops repeats.
        foreach (var edge in sourceEdges.Where(edge => edge != null)) {
            AddEdge(edges, targetJsonLayerName, edge);
        }
    }

    private void AddEdge(Dictionary<string, List<GeometryWrapperBase>> edges, string jsonName, GeometryWrapperBase edgeWrapper)
    {
        // Edges with a null, erased or invalid ObjectId are silently dropped.
        bool nodeIdIsNull = edgeWrapper?.ObjectId.IsNull == true;

        if (nodeIdIsNull || edgeWrapper?.ObjectId.IsErased == true || edgeWrapper?.ObjectId.IsValid == false)
            return ;

        var edgeKey = GetEdgeDedupeKey(edgeWrapper);

        if (!edges.TryGetValue(jsonName, out var edgeList))
        {
            edgeList = [];
            edges[jsonName] = edgeList;
        }

        // Deduplication by edge key uses the same per-layer set as curve handles, so an edge key
        // that equals an already processed curve handle is not added.
        if (!IsObjectProcessed(jsonName, edgeKey))
        {
            edgeList.Add(edgeWrapper);
            MarkObjectAsProcessed(jsonName, edgeKey);
        }
    }

    protected void ProcessArc(Arc arc, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, FeatureLine featureLine = null, string jsonLayerName = null,
        BlockExtractContext? blockExtract = null)
    {
        edgeWrapper = new ArcEdgeWrapper(arc, flatten, jsonLayerName)
        {
            FeatureLineReference = featureLine
        };
        if (blockExtract != null) {
            ApplyBlockExtractMetadata(edgeWrapper, blockExtract);
        }

        AddEdge(edges, jsonLayerName, edgeWrapper);
    }

    protected void  ProcessCircle(Circle circle, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, FeatureLine featureLine = null, string jsonLayerName =null,
        BlockExtractContext? blockExtract = null)
    {
        edgeWrapper = new CircleEdgeWrapper(circle, flatten, jsonLayerName)
        { 
            FeatureLineReference = featureLine
        };
        if (blockExtract != null) {
            ApplyBlockExtractMetadata(edgeWrapper, blockExtract);
        }

        AddEdge(edges, jsonLayerName, edgeWrapper);
    }

    protected void ProcessLine(Line line, out EdgeWrapperBase edgeWrapper, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, FeatureLine featureLine = null, string jsonLayerName =null,
        BlockExtractContext? blockExtract = null)
    {
        edgeWrapper = new LineEdgeWrapper(line, flatten, jsonLayerName)
        { 
            FeatureLineReference = featureLine
        };
        if (blockExtract != null) {
            ApplyBlockExtractMetadata(edgeWrapper, blockExtract);
        }

        AddEdge(edges, jsonLayerName, edgeWrapper);
    }

    public static Arc CreateArcFromBulge(Point2d pt1, Point2d pt2, double z1, double z2, double bulge)
    {
        // Calculate the angle of the arc
        double theta = 4 * Math.Atan(Math.Abs(bulge)); // Arc angle in radians

        // Calculate the radius
        double radius = pt1.GetDistanceTo(pt2) / (2 * Math.Sin(theta / 2));
        if (radius < 0)
        {
            throw new InvalidOperationException("Calculated radius is negative, which is not valid.");
        }

        // Calculate the midpoint of pt1 and pt2
        Point2d midPoint = new Point2d(
            (pt1.X + pt2.X) / 2,
            (pt1.Y + pt2.Y) / 2
        );

        // Bulge < 0 means the center lies on the other side of the chord; flip the normal.
        Vector2d vector = pt2 - pt1;
        vector = vector.GetPerpendicularVector();
        Vector2d normal = vector.GetNormal();
        if (bulge < 0) {
            normal = -normal;
        }
        // Distance from the chord midpoint to the center. With θ = π it is 0, so the center lies
        // on the chord; with θ > π it is negative, which puts the center on the far side of the
        // chord.
        double h = radius * Math.Cos(theta / 2);
        Point2d center = midPoint + normal * h;

        // Calculate elevation at the center point (average of the two endpoints)
        double centerZ = (z1 + z2) / 2.0;
        Point3d center3d = new Point3d(center.X, center.Y, centerZ);

        double startAngle = Math.Atan2(pt1.Y - center.Y, pt1.X - center.X);
        double endAngle = Math.Atan2(pt2.Y - center.Y, pt2.X - center.X);

        // Normalize the angles to ensure the arc is created in the correct direction
        if (bulge > 0 && startAngle > endAngle)
        {
            endAngle += 2 * Math.PI;
        }
        else if (bulge < 0 && startAngle < endAngle)
        {
            startAngle += 2 * Math.PI;
        }

        // Checks that the normalized sweep from start to end equals theta within 0.001 rad; if it
        // does not, the angles are swapped and the arc reversed so it still runs from pt1 to pt2.
        // Example: theta = π/2 but a raw sweep of 3π/2 means the angles describe the complementary
        // arc.
        bool reversed = Math.Abs((((endAngle - startAngle) % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI) - theta) > 0.001;
        if (reversed)
        {
            (startAngle, endAngle) = (endAngle, startAngle);
        }

        // Create the arc
        Arc arc = new Arc(center3d, radius, startAngle, endAngle);
        if (reversed)
        {
            arc.ReverseCurve();
        }
        return arc;
    }

    public static List<string> GetActiveLayersNames()
    {
        var database = DocumentManager.DocumentDatabase;
        var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
        HashSet<string> layerNames = [];

        // Single-pass model space read, then batched entity reads.
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var allIds = new List<ObjectId>();
        foreach (ObjectId id in modelSpace) {
            allIds.Add(id);
        }

        // Ids are read in blocks of 100. Xref-dependent layers, whose names contain "|", are left
        // out.
        for (var index = 0; index < allIds.Count; index += 100) {
            var batchSize = Math.Min(100, allIds.Count - index);
            var batchIds = new ObjectId[batchSize];
            Array.Copy(allIds.ToArray(), index, batchIds, 0, batchSize);
            foreach (var id in batchIds) {
                var ent = transaction.GetObject(id, OpenMode.ForRead);
                var layer = ((Entity)ent).Layer;
                if (!layer.Contains("|"))
                    layerNames.Add(layer);
            }
        }
        return [.. layerNames];
    }

    // Cleanup method
    public void Cleanup()
    {
        _processedObjectIds.Clear();
    }

    /// <summary>
    /// Temporary curves created for parcel segments. These are stored here so they can be cleaned up
    /// via ClearTemporaryParcelSegmentCurves instead of being deleted during the iteration loop.
    /// </summary>
    private static readonly List<ObjectId> _temporaryParcelSegmentCurves = new List<ObjectId>();
    private static readonly object _temporaryCurvesLock = new object();

    /// <summary>
    /// Adds a temporary curve ObjectId to the cleanup list.
    /// </summary>
    public static void AddTemporaryParcelSegmentCurve(ObjectId curveId)
    {
        if (curveId.IsValid && !curveId.IsNull)
        {
            lock (_temporaryCurvesLock)
            {
                // A linear duplicate check; the list is expected to stay small.
                if (!_temporaryParcelSegmentCurves.Contains(curveId))
                {
                    _temporaryParcelSegmentCurves.Add(curveId);
                }
            }
        }
    }

    /// <summary>
    /// Gets a copy of all temporary parcel segment curve ObjectIds.
    /// </summary>
    public static List<ObjectId> GetTemporaryParcelSegmentCurves()
    {
        lock (_temporaryCurvesLock)
        {
            return new List<ObjectId>(_temporaryParcelSegmentCurves);
        }
    }

    /// <summary>
    /// Clears the temporary parcel segment curves list and erases any that are still in the database.
    /// Should be called after all edges have been extracted and processed.
    /// </summary>
    public static void ClearTemporaryParcelSegmentCurves()
    {
        List<ObjectId> curvesToClear;
        // The list is copied and cleared under the lock, so erasing happens outside it and new
        // registrations are not lost.
        lock (_temporaryCurvesLock)
        {
            if (_temporaryParcelSegmentCurves.Count == 0)
                return;

            curvesToClear = new List<ObjectId>(_temporaryParcelSegmentCurves);
            _temporaryParcelSegmentCurves.Clear();
        }

        // Erase curves from database (using a write transaction)
        var doc = DocumentManager.ActiveDocument;
        if (doc == null || doc.Database == null)
            return;

        try
        {
            using var tc = TransactionContext.StartTransaction(doc, "ClearTemporaryParcelSegmentCurves");
            var transaction = doc.Database.TransactionManager.TopTransaction;
            if (transaction == null)
            {
                tc.Complete();
                return; // No transaction, can't erase
            }

            foreach (var curveId in curvesToClear.Where(curveId => curveId.IsValid && !curveId.IsNull && !curveId.IsErased))
            {
                try
                {
                    // Ids erased since registration are filtered out above, and an erase failure
                    // on one curve does not stop the others.
                    var curve = transaction.GetObject(curveId, OpenMode.ForWrite, false) as Entity;
                    curve?.Erase();
                }
                catch (Autodesk.AutoCAD.Runtime.Exception eEx)
                {
                    GradingFeatureLinesLogger.Instance.LogMessage($"[ACAD_EX] Failed to erase temporary curve {curveId}: {eEx.Message}", LogLevel.Warning);
                }
            }

            tc.Complete();
        }
        catch (System.Exception ex) when
            (ex is Autodesk.AutoCAD.Runtime.Exception or InvalidOperationException)
        {
            if (ex is Autodesk.AutoCAD.Runtime.Exception) {
                GradingFeatureLinesLogger.Instance.LogMessage($"[ACAD_EX] AutoCAD exception during cleanup: {ex.Message}", LogLevel.Warning);
            }
            else {
                GradingFeatureLinesLogger.Instance.LogMessage($"[ACAD_EX] InvalidOperationException during cleanup: {ex.Message}", LogLevel.Warning);
            }
        }
    }
}
}
