/*
 * Extracts geometry from block references into a shared dictionary of edge lists keyed by JSON
 * name. It walks each block definition's entities under the insert's world transform and sends
 * curves, TIN surfaces, corridors and nested inserts to their processors. Nested inserts recurse
 * with the accumulated transform, and a set of processed keys skips any key already seen until
 * Cleanup runs. When addNew is set, transformed copies of curves are appended to the current space
 * and tagged with XData naming the insert and source curve. A later run finds those copies through
 * a lazily built index and erases them before extracting again.
 */
namespace LORDETEC.Civil3D.Common.Processors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

using Exception = System.Exception;
using ExceptionRuntime = Autodesk.AutoCAD.Runtime.Exception;

using Autodesk.Civil.DatabaseServices;

using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Loggers;
using DrawingMutationScope = LORDETEC.Civil3D.Common.Services.DrawingMutationScope;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.Models;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

/// <summary>
/// Handles the processing of block references and their contained entities
/// </summary>
public class BlockReferenceProcessor
{
    /// <summary>
    /// Each type group is walked in slices of this size; slicing changes only the iteration, not
    /// which entities are processed.
    /// </summary>
    private const int BATCH_SIZE = 50;
    /// <summary>
    /// Every hundredth counted entity flushes buffered error messages and queues a progress line;
    /// the count includes entities later skipped for having no JSON name.
    /// </summary>
    private const int LOG_FREQUENCY = 100;
    private readonly Document _doc;
    private readonly CurveProcessor _curveProcessor;
    private readonly SurfaceProcessor _surfaceProcessor;
    private readonly CorridorProcessor _corridorProcessor;
    private readonly bool _processCorridorsInBlocks;
    private const string BlockExtractRegApp = "CFB_BLK_EXTR";
    /// <summary>
    /// Recursion depth across nested ProcessBlockReference calls; a value of 1 marks the outermost
    /// insert.
    /// </summary>
    private int _blockProcessDepth;
    /// <summary>
    /// Keys are the bare handle for outer calls and "handle|name|matrix" for nested ones.
    /// </summary>
    private readonly HashSet<string> _processedBlockHandles = new();
    /// <summary>
    /// Set only while the outermost insert is being processed; ProcessCurveEntity reads it to build
    /// a detection context when nothing is appended.
    /// </summary>
    private ObjectId _topLevelBlockInsertForLotEdges = ObjectId.Null;

    /// <summary>
    /// Maps an insert handle value to the ObjectIds of tagged curves in the current space; null
    /// until first needed and again after Cleanup.
    /// </summary>
    private Dictionary<long, List<ObjectId>>? _blockExtractCurveIdsByInsertHandle;
    /// <summary>
    /// The index is built once per Cleanup cycle, so curves tagged after the build are not in it.
    /// </summary>
    private bool _blockExtractCurveIndexBuilt;

    public BlockReferenceProcessor(Document doc, CurveProcessor curveProcessor, SurfaceProcessor surfaceProcessor, CorridorProcessor corridorProcessor, bool processCorridorsInBlocks = true)
    {
        _doc = doc;
        _curveProcessor = curveProcessor;
        _surfaceProcessor = surfaceProcessor;
        _corridorProcessor = corridorProcessor;
        _processCorridorsInBlocks = processCorridorsInBlocks;
    }

    /// <summary>
    /// Processes a block reference and all its contained entities recursively
    /// </summary>
    /// <param name="tr">Transaction for database operations</param>
    /// <param name="objectDb">The block reference to process (DBObject will be cast to BlockReference if valid)</param>
    /// <param name="edges">Dictionary to store processed edges, keyed by JSON name</param>
    /// <param name="flatten">Whether to flatten curves and surfaces to plan</param>
    /// <param name="addNew">Whether to create new curve entities for processing</param>
    /// <param name="layerNames">Optional dictionary of layer names to process</param>
    /// <param name="defaultJsonName">Optional default JSON name when layer is not in layerNames</param>
    /// <param name="parentToWorld">
    /// Cumulative world transform of the outer block context, applied before this block's
    /// <see cref="BlockReference.BlockTransform"/>. Required for nested references.
    /// </param>
    /// <returns>This method does not return a value</returns>
    public void ProcessBlockReference(Transaction tr, DBObject objectDb, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, bool addNew = true, Dictionary<string, List<LayerModel>>? layerNames = null, string? defaultJsonName = null, Matrix3d? parentToWorld = null)
    {
        // Cast to BlockReference and validate
        if (objectDb is not BlockReference br)
            return;

        // Check if block has already been processed
        var blockHandle = parentToWorld.HasValue
            ? $"{br.Handle}|{defaultJsonName}|{parentToWorld.Value}"
            : br.Handle.ToString();
        // A handle is processed at most once until Cleanup; a nested reference is keyed also by its
        // outer transform and name, so each outer insert and name extracts it once.
        if (!_processedBlockHandles.Add(blockHandle))
            return; // Block already processed, skip

        // Incremented before the try and decremented in the finally, so the depth is restored even
        // when processing throws.
        _blockProcessDepth++;
        var isTopLevelInsert = _blockProcessDepth == 1;
        if (isTopLevelInsert)
            _topLevelBlockInsertForLotEdges = br.ObjectId;

        try
        {
            // addNew == true: erase prior XData-tagged extracts for this Insert
            // and re-extract.
            if (addNew)
            {
                // The registered application must exist before any curve can carry XData under its
                // name.
                EnsureBlockExtractRegApp(tr, _doc.Database);
                // Erases by this reference's own handle, which matches the handle
                // TagBlockExtractedCurve writes for curves extracted from it.
                ErasePreviouslyExtractedCurvesForBlockInsert(tr, _doc.Database, br.Handle);
            }

            BlockTableRecord blockDef = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            // PreMultiplyBy composes parent × BlockTransform, so definition points pass through
            // this insert first and then the outer context; e.g. insert shifting by (5,0,0) inside
            // a parent shifting by (10,0,0) puts the definition origin at (15,0,0).
            Matrix3d transform = parentToWorld.HasValue
                ? br.BlockTransform.PreMultiplyBy(parentToWorld.Value)
                : br.BlockTransform;
            // The definition's ids are collected before any entity is opened.
            var entityIds = new List<ObjectId>();
            foreach (ObjectId id in blockDef) entityIds.Add(id);

            var updateEntity = new StringBuilder();
            int counter = 0;
            var typeGroups = new Dictionary<string, List<Entity>>();
            // Ids that fail to open or are not entities are skipped silently; the rest are grouped
            // by runtime type name.
            foreach (var id in entityIds)
            {
                try
                {
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity != null)
                    {
                        var typeName = entity.GetType().Name;
                        if (!typeGroups.ContainsKey(typeName))
                            typeGroups[typeName] = new List<Entity>();
                        typeGroups[typeName].Add(entity);
                    }
                }
                catch { /* ignored */ }
            }

            foreach (var kvp in typeGroups)
            {
                var typeName = kvp.Key;
                var entitiesOfType = kvp.Value;
                for (int i = 0; i < entitiesOfType.Count; i += BATCH_SIZE)
                {
                    int batchSize = Math.Min(BATCH_SIZE, entitiesOfType.Count - i);
                    var batch = entitiesOfType.GetRange(i, batchSize);
                    foreach (var entity in batch)
                    {
                        counter++;
                        // The layer map is tried first; the default name is used only when it
                        // yields nothing, and an entity with no name at all is skipped.
                        List<string> jsonNames = layerNames != null ? LayerManager.GetJsonLayerNamesForObject(layerNames, entity) : new List<string>();
                        if (jsonNames.Count == 0 && !string.IsNullOrEmpty(defaultJsonName)) jsonNames = new List<string> { defaultJsonName };
                        if (jsonNames.Count == 0) continue;
                        // A failure on one entity is logged and buffered, and the loop goes on
                        // with the next.
                        try
                        {
                            ProcessEntityForJsonNames(tr, entity, transform, edges, flatten, addNew, layerNames, jsonNames, br.Handle);
                        }
                        catch (Exception ex)
                        {
                            var message = $"Could not process the geometry: {entity.Handle} because: {ex.Message}";
                            GradingFeatureLinesLogger.Debug($"\n{message}");
                            updateEntity.AppendLine(message);
                        }
                        // After a flush the progress line stays buffered until the next flush or
                        // the final log.
                        if (counter % LOG_FREQUENCY == 0)
                        {
                            if (updateEntity.Length > 0)
                            {
                                GradingFeatureLinesLogger.Debug(updateEntity.ToString());
                                updateEntity.Clear();
                            }
                            updateEntity.AppendLine($"Processed {counter} entities from block {br.Name}");
                        }
                    }
                }
            }
            // Logs whatever messages and progress lines remain after the last batch.
            if (updateEntity.Length > 0) GradingFeatureLinesLogger.Debug(updateEntity.ToString());
        }
        finally
        {
            // The top-level insert is cleared only by the call that set it, so nested returns
            // leave it in place.
            if (isTopLevelInsert)
                _topLevelBlockInsertForLotEdges = ObjectId.Null;
            _blockProcessDepth--;
        }
    }

    /// <summary>
    /// Processes a single entity for all requested JSON names (internal helper).
    /// </summary>
    private void ProcessEntityForJsonNames(
        Transaction tr,
        Entity entity,
        Matrix3d transformMatrix,
        Dictionary<string, List<GeometryWrapperBase>> edges,
        bool defaultFlatten,
        bool addNew,
        Dictionary<string, List<LayerModel>>? layerNames,
        List<string> jsonNames,
        Handle blockInsertHandle)
    {
        // Internal function to process an entity with a specific JSON name.
        void ProcessOne(string jsonName, bool entityFlatten)
        {
            // Entities of other types are ignored; corridors are handed over without the block
            // transform or JSON name.
            if (entity is Curve curve)
            {
                ProcessCurveEntity(tr, curve, transformMatrix, edges, entityFlatten, addNew: addNew, jsonName, blockInsertHandle, curve.ObjectId);
            }
            else if (entity is TinSurface surface)
            {
                ProcessSurfaceEntity(tr, surface, transformMatrix, edges, jsonName);
            }
            else if (_processCorridorsInBlocks && entity is Corridor corridor)
            {
                _corridorProcessor.ProcessCorridor(corridor, edges);
            }
            else if (entity is BlockReference nestedBlockRef)
            {
                // The current JSON name becomes the nested default, and it is part of the nested
                // processed key, so a nested insert is processed once per name and outer
                // transform.
                ProcessBlockReference(tr, nestedBlockRef, edges, entityFlatten, addNew, layerNames, jsonName,
                    parentToWorld: transformMatrix);
            }
        }

        // Splits the names into boundary 3D names and the rest; the two groups are handled
        // differently below.
        BoundaryLayer3DProfiles.PartitionJsonLayerNames(
            jsonNames,
            out var boundary3DFeatureLines,
            out var nonBoundaryFeatureLines);

        foreach (var jsonName in nonBoundaryFeatureLines)
        {
            // Flattening is forced whenever a layer map was given; otherwise the caller's setting
            // applies.
            bool entityFlatten = layerNames is not null || defaultFlatten;
            ProcessOne(jsonName, entityFlatten);
        }

        if (boundary3DFeatureLines.Count > 0)
        {
            var canonical = BoundaryLayer3DProfiles.SelectCanonicalBoundaryJsonName(boundary3DFeatureLines);
            // Snapshot of source identities already in the canonical bucket, taken before
            // processing so that only identities added by this entity are mirrored.
            var existingHandles = edges.TryGetValue(canonical, out var existing)
                ? new HashSet<string>(
                    existing.Where(edge => edge != null).Select(BoundaryLayer3DProfiles.GetSourceIdentity),
                    StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Boundary geometry is always processed unflattened and only under the canonical name.
            ProcessOne(canonical, entityFlatten: false);

            // New identities are those now in the bucket but absent from the snapshot; e.g.
            // snapshot {A}, bucket after processing {A, B} gives {B}.
            var canonicalHandles = edges.TryGetValue(canonical, out var canonicalList)
                ? new HashSet<string>(
                    canonicalList
                        .Where(edge => edge != null)
                        .Select(BoundaryLayer3DProfiles.GetSourceIdentity)
                        .Where(handle => !existingHandles.Contains(handle)),
                    StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var siblings = BoundaryLayer3DProfiles.GetSiblingBoundaryJsonNames(canonical, boundary3DFeatureLines);
            // Copies the newly added canonical entries into each sibling boundary bucket.
            BoundaryLayer3DProfiles.MirrorSiblingBoundaryBuckets(edges, canonical, siblings, canonicalHandles);
        }
    }

    private void ProcessCurveEntity(Transaction tr, Curve curve, Matrix3d transformMatrix, Dictionary<string, List<GeometryWrapperBase>> edges, bool flatten, bool addNew, string? jsonName = null, Handle blockInsertHandle = default, ObjectId definitionCurveObjectId = default)
    {
        var originalLayer = curve.Layer;

        Curve? sourceForExtract = curve;
        Curve? transformedClone = null;

        // A clone is needed when the geometry must move or be appended; otherwise the definition
        // curve itself is passed on.
        if (transformMatrix != Matrix3d.Identity || addNew)
        {
            // Clone and transform in one call pattern
            var processingCurve = (Curve)curve.Clone();
            // Properties are copied from the source, and the layer is restored after the transform
            // so the clone keeps the source layer.
            processingCurve.SetPropertiesFrom(curve);
            processingCurve.TransformBy(transformMatrix);

            // Restore layer after transformation
            processingCurve.Layer = originalLayer;

            // Only append when explicitly requested.
            if (addNew)
            {
                // Appends to the current space, which need not be model space.
                var modelSpace = (BlockTableRecord)tr.GetObject(_doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                modelSpace.AppendEntity(processingCurve);
                tr.AddNewlyCreatedDBObject(processingCurve, true);
                // Tagging needs a non-zero insert handle and a valid definition curve id; untagged
                // copies are never found by the erase index.
                if (blockInsertHandle.Value != 0L && definitionCurveObjectId.IsValid && !definitionCurveObjectId.IsNull)
                    TagBlockExtractedCurve(processingCurve, blockInsertHandle, definitionCurveObjectId.Handle);
            }
            else
            {
                // An unappended clone is kept so it can be released once processing is done.
                transformedClone = processingCurve;
            }

            sourceForExtract = processingCurve;
        }

        // Non-mutating detection context for curves inside a top-level block insert.
        BlockExtractContext? blockCtx = null;
        // The context refers to the outermost insert while naming the definition curve actually
        // visited, which may be inside a nested definition, with its full world transform.
        if (!addNew && _topLevelBlockInsertForLotEdges.IsValid && !_topLevelBlockInsertForLotEdges.IsNull
            && curve.ObjectId.IsValid && !curve.ObjectId.IsNull)
        {
            blockCtx = new BlockExtractContext
            {
                TopLevelBlockInsertObjectId = _topLevelBlockInsertForLotEdges,
                DefinitionCurveObjectId = curve.ObjectId,
                DefinitionToWorld = transformMatrix
            };
        }

        // When the original curve is processed without mutation, guard it
        // with a read-only scope.
        if (!addNew && transformedClone is null)
        {
            using var roScope = DrawingMutationScope.EnterReadOnly();
            // Falls back to the curve's layer name when no JSON name was given.
            _curveProcessor.ProcessCurve(sourceForExtract, edges, flatten, jsonName ?? sourceForExtract.Layer, blockExtract: blockCtx);
        }
        else
        {
            _curveProcessor.ProcessCurve(sourceForExtract, edges, flatten, jsonName ?? sourceForExtract.Layer, blockExtract: blockCtx);
        }

        // Only unappended clones are released; appended ones now belong to the database.
        if (transformedClone is not null)
            CurveProcessor.ReleaseTransientBlockExtractHostCurve(transformedClone, edges);
    }

    /// <summary>
    /// Opens the table for write only when the application name is missing.
    /// </summary>
    private static void EnsureBlockExtractRegApp(Transaction tr, Database db)
    {
        var regAppTbl = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (regAppTbl.Has(BlockExtractRegApp)) return;

        regAppTbl.UpgradeOpen();
        var rec = new RegAppTableRecord { Name = BlockExtractRegApp };
        regAppTbl.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
    }

    /// <summary>
    /// Scans the current space once and indexes every entity carrying this application's XData by
    /// the insert handle in its payload.
    /// </summary>
    private void EnsureBlockExtractCurveIndex(Transaction tr, Database db)
    {
        if (_blockExtractCurveIndexBuilt) return;

        _blockExtractCurveIdsByInsertHandle = new Dictionary<long, List<ObjectId>>();
        var modelSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);

        foreach (ObjectId id in modelSpace)
        {
            // Null, erased or invalid ids are skipped before opening.
            if (id.IsNull || id.IsErased || !id.IsValid)
                continue;

            Entity? entity;
            try
            {
                // AutoCAD runtime errors skip the entity silently; other non-fatal exceptions are
                // logged and skipped, while the listed fatal types propagate.
                entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            }
            catch (ExceptionRuntime)
            {
                continue;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not ThreadAbortException and not AccessViolationException)
            {
                GradingFeatureLinesLogger.Instance.LogMessage($"Unexpected exception in EnsureBlockExtractCurveIndex: {ex}", LogLevel.Warning);
                continue;
            }

            if (entity == null)
                continue;

            // The using declaration disposes the buffer at the end of each iteration.
            using var xdata = entity.GetXDataForApplication(BlockExtractRegApp);
            if (xdata == null) continue;

            ResultBufferEnumerator e = xdata.GetEnumerator();
            while (e.MoveNext())
            {
                TypedValue tv = e.Current;
                if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString)
                    continue;

                if (tv.Value is not string payload)
                    continue;

                // The prefix before the first '|' is the insert handle; an empty prefix or no
                // separator skips the value; e.g. "1234|5678" indexes the entity under 1234.
                int sep = payload.IndexOf('|');
                if (sep <= 0)
                    continue;

                if (!long.TryParse(payload[..sep], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var insertHandle))
                    continue;

                if (!_blockExtractCurveIdsByInsertHandle.TryGetValue(insertHandle, out var list))
                {
                    list = new List<ObjectId>();
                    _blockExtractCurveIdsByInsertHandle[insertHandle] = list;
                }
                list.Add(id);
                // Only the first parsable string is used, so each entity is listed once.
                break;
            }
        }

        _blockExtractCurveIndexBuilt = true;
    }

    private void ErasePreviouslyExtractedCurvesForBlockInsert(Transaction tr, Database db, Handle blockInsertHandle)
    {
        // Erase previously extracted per-Insert curves so re-extraction does
        // not duplicate geometry. The tag is written by TagBlockExtractedCurve
        // under appName = BlockExtractRegApp; same key must be used for erase.
        if (blockInsertHandle.Value == 0L)
            return;

        // Builds the index on first use; later calls reuse it.
        EnsureBlockExtractCurveIndex(tr, db);
        if (_blockExtractCurveIdsByInsertHandle == null)
            return;
        if (!_blockExtractCurveIdsByInsertHandle.TryGetValue(blockInsertHandle.Value, out var idsForInsert) || idsForInsert.Count == 0)
            return;

        // Iterates a copy of the id list; entities that cannot be opened for write or erased are
        // left in place.
        foreach (ObjectId objectId in idsForInsert.ToList())
        {
            try
            {
                var entity = tr.GetObject(objectId, OpenMode.ForWrite) as Entity;
                entity?.Erase();
            }
            catch (ExceptionRuntime)
            {
                // Ignore entity erase failures and continue processing.
            }
        }

        // Dropping the entry means a repeat call for the same insert in this cycle erases nothing.
        _blockExtractCurveIdsByInsertHandle.Remove(blockInsertHandle.Value);
    }

    /// <summary>
    /// Writes the payload as decimal handle values separated by '|', the format
    /// EnsureBlockExtractCurveIndex parses; e.g. handles with values 42 and 43 give "42|43".
    /// </summary>
    private static void TagBlockExtractedCurve(Entity curve, Handle blockInsertHandle, Handle definitionCurveHandle)
    {
        var payload = $"{blockInsertHandle.Value}|{definitionCurveHandle.Value}";
        // The first item names the registered application, which EnsureBlockExtractRegApp creates
        // before any tagging.
        using var xdata = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, BlockExtractRegApp),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, payload));
        curve.XData = xdata;
    }

    /// <summary>
    /// The transaction and transform are not used; the surface is passed on as stored, with only
    /// the JSON name.
    /// </summary>
    private void ProcessSurfaceEntity(
        Transaction tr,
        TinSurface surface,
        Matrix3d transformMatrix,
        Dictionary<string, List<GeometryWrapperBase>> edges,
        string jsonName)
    {
        _surfaceProcessor.ProcessSurface(surface, edges, jsonName);
    }

    /// <summary>
    /// Clears all processing state
    /// </summary>
    public void Cleanup()
    {
        // After this, every insert can be processed again and the erase index is rebuilt from the
        // drawing on next use.
        _processedBlockHandles.Clear();
        _blockExtractCurveIdsByInsertHandle = null;
        _blockExtractCurveIndexBuilt = false;
    }
}
