/*
 * Converts the drawing objects chosen for 3D linework (block-lot elements plus, unless deferred,
 * corridors) into edge data, routing each object by its object class and the JSON layer groups its
 * layer maps to. The constructor gathers and validates ids and builds a handle-keyed attribute
 * lookup. Execute classifies the ids into one flat work list and pushes a nested DispatcherFrame.
 * ProcessNextChunk then runs the list in fixed-size slices, each in its own transaction, and
 * reschedules itself until the list is exhausted, cancelled or fails; at that point it releases
 * the frame and raises ProcessingEnded. When construction deferred corridors,
 * ProcessDeferredCorridors handles them in a separate pass that reports progress through
 * callbacks.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Events;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Models;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Threading;

namespace LORDETEC.Civil3D.Common.Converters
{
    /// <summary>
    /// Run state such as the work list, counters, log buffer and profiler is kept in instance
    /// fields. This is because a run is spread over many dispatcher callbacks rather than a single
    /// call stack.
    /// </summary>
    public class GeometryObjectsProcessor : GeometryProcessorBase, ILongProcessingObject
    {
        /// <summary>
        /// Holds the ids to process: valid block-lot ids first, then valid corridor ids when
        /// corridors are not deferred. It is filled only by the constructor, and CanRun depends on
        /// it being non-empty.
        /// </summary>
        private readonly List<ObjectId> _allObjectIds;

        /// <summary>
        /// Held as passed and may be null. Lookups during processing go through the handle
        /// dictionary instead.
        /// </summary>
        private readonly List<SimplifiedEdgeAttributes> _attributes;
        /// <summary>
        /// Never null after construction, because a null selection is replaced by an empty map.
        /// </summary>
        Dictionary<string, List<LayerModel>> _layerNames;
        /// <summary>
        /// Filled only when the constructor is asked to include alignments. It stays empty if that
        /// lookup throws.
        /// </summary>
        public List<ObjectId> AlignmentIds = new List<ObjectId>();

        /// <summary>
        /// Set only by OnProcessingProgressed when a progress handler sets Cancel. Nothing shown
        /// clears it, so after a cancelled run any later Execute on the same instance returns at
        /// once.
        /// </summary>
        private bool _cancel = false;

        // Attribute lookup by object handle.
        private Dictionary<string, SimplifiedEdgeAttributes> _attributesByHandle;

        /// <summary>
        /// Makes the collection clearing in Dispose run at most once. The base Dispose is still
        /// called on every call.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Gets whether the processor completed processing corridors.
        /// </summary>
        public bool HasProcessedCorridors { get; private set; }

        /// <summary>
        /// Preview/wrap mode. When true, the processor ignores cancellation,
        /// runs larger chunks at Background priority instead of ApplicationIdle,
        /// and limits the time spent sampling feature-line bulges.
        /// Left false for every generation caller.
        /// </summary>
        public bool PreviewMode { get; set; }

        /// <summary>
        /// Chunk size actually used, depending on preview mode.
        /// </summary>
        private int EffectiveChunkSize => PreviewMode ? FAST_WRAP_CHUNK_SIZE : CHUNK_SIZE;

        /// <summary>
        /// Millisecond budget the feature-line vertex scan may spend sampling
        /// bulge. Preview mode caps it; 0 (generation path) keeps the full,
        /// unbounded extraction.
        /// </summary>
        private long FeatureLineBulgeBudgetMs => PreviewMode ? 750 : 0;

        /// <summary>
        /// Dispatcher priority used to schedule chunks: Background in preview mode,
        /// ApplicationIdle otherwise.
        /// </summary>
        private DispatcherPriority ChunkPriority => PreviewMode ? DispatcherPriority.Background : DispatcherPriority.ApplicationIdle;

        /// <summary>
        /// Preview mode always answers false here. Otherwise the result follows the shared
        /// cancellation check, and a stop is logged. Callers must still release the dispatcher
        /// frame and raise ProcessingEnded themselves.
        /// </summary>
        private bool ShouldStopForCancellation()
        {
            // Preview/wrap mode ignores cancellation; generation keeps checking it.
            if (PreviewMode) return false;
            if (!ChecksCancellation.IsCancellationRequested())
                return false;

            GradingFeatureLinesLogger.Debug("\nProcessing canceled by user.\n");
            return true;
        }

        /// <summary>
        /// One stopwatch is reused for every item: it is restarted when an item starts and stopped
        /// in that item's finally block, so only one item is timed at a time.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _itemStopwatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Adds up milliseconds per object type across all chunks. It is never cleared, so totals
        /// carry over if Execute runs again on the same instance.
        /// </summary>
        private readonly Dictionary<ObjectClassTypeHelper.ObjectClassType, long> _typeElapsedMs =
            new Dictionary<ObjectClassTypeHelper.ObjectClassType, long>();
        /// <summary>
        /// Progress is also reported on the last item. With 23 items, updates fire at 5, 10, 15, 20
        /// and 23.
        /// </summary>
        private const int PROGRESS_UPDATE_FREQUENCY = 5; // Update the progress indicator every 5 items
        private const int LOG_FREQUENCY = 50; // Log every 50 items

        // Chunked processing: items are processed in chunks, each in its own
        // transaction, and the next chunk is scheduled on the dispatcher.
        // CHUNK_SIZE is used for generation, FAST_WRAP_CHUNK_SIZE for preview.
        private const int CHUNK_SIZE = 10;
        /// <summary>
        /// For example, 600 work items run as 3 chunks (250, 250, 100) in preview mode, but as 60
        /// chunks of 10 during generation.
        /// </summary>
        private const int FAST_WRAP_CHUNK_SIZE = 250;

        /// <summary>
        /// Each entry pairs the classified type with its id, so chunks never reclassify. The
        /// entries are visited strictly by index.
        /// </summary>
        private List<(ObjectClassTypeHelper.ObjectClassType, ObjectId)> _flatWorkList;
        /// <summary>
        /// Index of the first item of the next chunk. It advances to chunkEnd after each chunk,
        /// including one cut short by cancellation.
        /// </summary>
        private int _processingIndex;
        private int _totalToProcess;
        /// <summary>
        /// Counts items attempted, including skipped and failed ones, so progress always reaches
        /// the total.
        /// </summary>
        private int _processed;
        private int _errors;
        /// <summary>
        /// Handle of the item currently being processed. It is set before the object is opened so
        /// that failure messages name the right entity.
        /// </summary>
        private Handle _failedEntity;
        /// <summary>
        /// Collects per-item messages so they can be written to the log in batches instead of once
        /// per item.
        /// </summary>
        private StringBuilder _logBuffer;

        // Chunked scheduling: tracks whether chunked processing was started
        // so Execute()'s finally block leaves OnProcessingEnded to the chunk driver.
        private bool _chunkedRunScheduled;
        /// <summary>
        /// Non-null only while Execute is blocked in PushFrame. Every terminal path of
        /// ProcessNextChunk sets Continue to false on it, which lets Execute return.
        /// </summary>
        private System.Windows.Threading.DispatcherFrame _dispatcherFrame;

        // Background/deferred mode: skip corridor processing in Execute() and run it
        // later via ProcessDeferredCorridors.
        private readonly bool _deferCorridorProcessing;

        // Cost-attribution profile for the current Execute() run.
        private WorkflowProfiler _geoProfiler;

        /// <summary>
        /// Events for long process progress
        /// </summary>
        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        /// <summary>
        /// Called after an object is processed, once for each of its JSON layer groups, with the
        /// entity's own layer name.
        /// </summary>
        public Action<string, string> OnEntityWrapped { get; set; }
        public event EventHandler ProcessingEnded;

        /// <summary>
        /// Event fired when the LongProcess UI should be closed.
        /// </summary>
        public event EventHandler CloseProgressUIRequested;

        /// <summary>
        /// Indicates whether this process can be executed
        /// </summary>
        public bool CanProcess => _canRun;

        /// <summary>
        /// Internal method to check if the process can run
        /// </summary>
        private bool _canRun => CanRun();
        /// <summary>
        /// Empties the id lists, the attribute lookup and the work list before delegating to the
        /// base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Clear the collections to allow GC to collect contained objects
                    _allObjectIds?.Clear();
                    AlignmentIds?.Clear();
                    _attributesByHandle?.Clear();
                    _flatWorkList?.Clear();
                }
                disposedValue = true;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets all alignments in the drawing database and stores their ObjectIds in the AlignmentIds list.
        /// </summary>
        private void GetAllAlgnments()
        {
            // The Civil document returns a non-generic collection, so it is cast element by
            // element into a typed list.
            AlignmentIds = CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>().ToList();
        }

        /// <summary>
        /// Alignment and corridor discovery runs first. A failure there is only logged, so
        /// construction still continues with the block-lot ids.
        /// </summary>
        public GeometryObjectsProcessor(Autodesk.AutoCAD.ApplicationServices.Document doc, Dictionary<string, List<LayerModel>> selectedLayers, Site selectedSite, List<ObjectId> blockLotElementsObjectIds, bool resetMetadata = false, bool includeAlignments = false, List<SimplifiedEdgeAttributes> edgeAttributes = null, bool deferCorridorProcessing = false) : base(doc, selectedLayers, selectedSite, deferCorridorProcessing)
        {
            _layerNames = selectedLayers ?? new Dictionary<string, List<LayerModel>>();
            _deferCorridorProcessing = deferCorridorProcessing;
            try
            {
                if (includeAlignments) GetAllAlgnments();
                // In deferred mode corridors are not fetched here; ProcessDeferredCorridors
                // fetches them when it runs.
                if (!_deferCorridorProcessing) GetAllCorridors();
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nWarning: Failed to get alignments/corridors: {ex.Message}\n");
            }
            CurveProcessor.ResetMetadata = resetMetadata;

            _allObjectIds = new List<ObjectId>();

            // Validate BlockLot element IDs before adding
            if (blockLotElementsObjectIds != null && blockLotElementsObjectIds.Count > 0)
            {
                // Erased, null or invalid ids are dropped. For example, if 12 ids are passed and 2
                // are erased, 10 are kept and the warning reports 2 filtered out.
                var validBlockLotIds = blockLotElementsObjectIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
                if (validBlockLotIds.Count > 0)
                {
                    _allObjectIds.AddRange(validBlockLotIds);
                }
                if (validBlockLotIds.Count != blockLotElementsObjectIds.Count)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Filtered out {blockLotElementsObjectIds.Count - validBlockLotIds.Count} invalid block elements\n");
                }
            }

            // Validate corridor IDs before adding (skip in deferred mode; corridors are
            // processed later by ProcessDeferredCorridors in a background batch pass)
            if (!_deferCorridorProcessing && _corridorIds != null && _corridorIds.Any())
            {
                // Corridor ids are added after the block-lot ids. Classification later regroups
                // everything by type, so this order only matters within a type.
                var validCorridorIds = _corridorIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
                if (validCorridorIds.Count > 0)
                {
                    _allObjectIds.AddRange(validCorridorIds);
                }
                if (validCorridorIds.Count != _corridorIds.Count)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Filtered out {_corridorIds.Count - validCorridorIds.Count} invalid corridor IDs\n");
                }
            }

            // The list is kept by reference as given and is not copied.
            _attributes = edgeAttributes;

            // Create attributes lookup dictionary for O(1) access instead of O(n) search
            _attributesByHandle = new Dictionary<string, SimplifiedEdgeAttributes>();
            // Null entries and entries with empty handles are skipped. If a handle repeats, the
            // first attribute wins and each later one is only logged.
            if (_attributes != null && _attributes.Count > 0)
            {
                try
                {
                    foreach (var attr in _attributes)
                    {
                        if (attr != null && !string.IsNullOrEmpty(attr.ObjectIdHandle))
                        {
                            // Handle duplicate keys by keeping the first occurrence
                            if (!_attributesByHandle.ContainsKey(attr.ObjectIdHandle))
                            {
                                _attributesByHandle[attr.ObjectIdHandle] = attr;
                            }
                            else
                            {
                                GradingFeatureLinesLogger.Debug($"\nWarning: Duplicate attribute handle found: {attr.ObjectIdHandle}\n");
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Failed to create attributes lookup dictionary: {ex.Message}\n");
                    // If building the lookup throws, any partly built entries are discarded, and
                    // processing continues with no attributes at all.
                    _attributesByHandle = new Dictionary<string, SimplifiedEdgeAttributes>(); // Fallback to empty dictionary
                }
            }
        }

        /// <summary>
        /// Executes the action
        /// </summary>
        public void ExecuteAction()
        {
            // AutoCAD runtime exceptions from the run are swallowed without logging. Any other
            // exception type still reaches the caller.
            try
            {
                DoWork();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Executes the long process
        /// </summary>
        public override void DoWork()
        {
            // The meter is disposed as soon as Start returns.
            using (var processingProgressMeter = new ProcessingProgressMeter(this))
                processingProgressMeter.Start();
        }

        /// <summary>
        /// Checks cancellation and whether there is work, validates and classifies the ids, then
        /// blocks in a nested dispatcher frame until the chunk driver finishes. ProcessingEnded is
        /// raised by the chunk driver on the chunked path, and by this method or its finally block
        /// otherwise.
        /// </summary>
        public void Execute()
        {
            if (ShouldStopForCancellation())
            {
                OnProcessingEnded();
                return;
            }

            // _canRun calls CanRun each time it is read, so it reflects the current contents of
            // _allObjectIds.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // Validate collections
            if (_allObjectIds == null)
            {
                GradingFeatureLinesLogger.Debug("\nNo object collections available.\n");
                OnProcessingEnded();
                return;
            }

            // Check if we have any valid items to process
            if (_allObjectIds.Count == 0)
            {
                GradingFeatureLinesLogger.Debug("\nNo valid items to process in any collection.\n");
                OnProcessingEnded();
                return;
            }

            // Cleared up front so that the finally block raises ProcessingEnded for every exit
            // from the try that happens before chunking starts.
            _chunkedRunScheduled = false;
            StringBuilder errorLog = new StringBuilder();
            try
            {
                if (ShouldStopForCancellation())
                {
                    OnProcessingEnded();
                    return;
                }
                // Pre-validate all ObjectIds before processing to avoid invalid object issues
                var validObjectIds = _allObjectIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
                // Ids are checked again here because objects may have been erased between
                // construction and execution.
                GradingFeatureLinesLogger.Debug($"\nValid object IDs: {validObjectIds.Count} of {_allObjectIds.Count}\n");

                // A new profiler is created for each run and disposed in the finally block after
                // the frame returns. Marks written by the final chunk therefore still land in it.
                _geoProfiler = new WorkflowProfiler("GeometryObjectsProcessor", ProcessType.LineWork3D);
                _geoProfiler.RecordCount("Geo.AllObjectIds", _allObjectIds.Count);
                _geoProfiler.RecordCount("Geo.ValidObjectIds", validObjectIds.Count);
                var classifyTiming = _geoProfiler.StartOperation("Geo.Classify");



                var objectGroups = new Dictionary<ObjectClassTypeHelper.ObjectClassType, List<ObjectId>>();
                int classified = 0;
                int skipped = 0;

                foreach (var id in validObjectIds)
                {
                    if (ShouldStopForCancellation())
                    {
                        OnProcessingEnded();
                        return;
                    }

                    if (_cancel) break;

                    try
                    {
                        // Classification uses the id's runtime class only, so objects do not need
                        // to be opened and no transaction is required at this stage.
                        var ot = new ObjectClassTypeHelper(id.ObjectClass);
                        var objectType = ot.GetObjectClassType();

                        if (!objectGroups.ContainsKey(objectType))
                            objectGroups[objectType] = new List<ObjectId>();
                        objectGroups[objectType].Add(id);
                        classified++;

                        // A progress handler that requests cancellation sets _cancel, and the
                        // check at the top of the next iteration then stops the loop. For example,
                        // with 12 ids, updates fire at 5, 10 and 12.
                        if (classified % 5 == 0 || classified == validObjectIds.Count)
                        {
                            OnProcessingProgressed($"Classifying objects ({classified} of {validObjectIds.Count})");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        skipped++;
                        // Classification failures are batched and written out once every 50
                        // skipped ids.
                        errorLog.AppendLine($"Could not classify object ID {id.Handle}: {ex.Message}");
                        if (skipped % LOG_FREQUENCY == 0)
                        {
                            GradingFeatureLinesLogger.Debug(errorLog.ToString());
                            errorLog.Clear();
                        }
                    }
                }

                GradingFeatureLinesLogger.Debug($"\nClassified {classified} objects into {objectGroups.Count} types, skipped {skipped}\n");

                classifyTiming.Dispose();
                _geoProfiler.RecordCount("Geo.Classified", classified);
                _geoProfiler.RecordCount("Geo.Skipped", skipped);
                _geoProfiler.RecordCount("Geo.TypeGroups", objectGroups.Count);

                // Flatten to a single work list preserving per-type ordering so chunked
                // processing retains the original type-grouped iteration order.
                _flatWorkList = new List<(ObjectClassTypeHelper.ObjectClassType, ObjectId)>();
                foreach (var group in objectGroups)
                {
                    foreach (var objectId in group.Value)
                        _flatWorkList.Add((group.Key, objectId));
                }

                // The total counts classified items only; skipped ids never enter the work list.
                _totalToProcess = _flatWorkList.Count;
                if (_totalToProcess == 0)
                {
                    // No work — drop through to OnProcessingEnded in finally.
                    return;
                }

                // Counters and buffers are reset for each run, before any chunk is scheduled.
                _processingIndex = 0;
                _processed = 0;
                _errors = 0;
                _failedEntity = new Handle();
                _logBuffer = new StringBuilder();

                // The last argument tells listeners that the run can be stopped; stopping comes
                // back through OnProcessingProgressed.
                OnProcessingStarted("Processing Geometry Objects", _totalToProcess, true);

                GradingFeatureLinesLogger.Debug($"\nStarting processing of {_totalToProcess} items\n");
                foreach (var group in objectGroups)
                {
                    GradingFeatureLinesLogger.Debug($"\nProcessing {group.Value.Count} objects of type {group.Key}\n");
                }
                _geoProfiler.RecordCount("Geo.WorkItems", _totalToProcess);

                // Process items in chunks scheduled on the dispatcher at ChunkPriority.
                // Each chunk opens its own TransactionContext, runs up to
                // EffectiveChunkSize items, then schedules the next chunk.
                _chunkedRunScheduled = true;

                // Run the chunk driver inside a nested DispatcherFrame so Execute()
                // returns only after the last chunk has run, while the dispatcher
                // stays free to repaint. ProcessNextChunk sets Continue = false
                // when it finishes.
                var chunkFrame = new DispatcherFrame();
                // Stored so that ProcessNextChunk can end this frame from inside a dispatcher
                // callback.
                _dispatcherFrame = chunkFrame;
                var chunkTiming = _geoProfiler.StartOperation("Geo.Process");
                // The first chunk must be queued before PushFrame. PushFrame pumps dispatcher
                // messages and does not return until Continue is false, so a chunk queued
                // afterwards would never get the chance to run.
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)ProcessNextChunk, ChunkPriority);
                Dispatcher.PushFrame(chunkFrame);
                // This timing therefore covers every chunk, because PushFrame returns only after
                // the last one ends the frame.
                chunkTiming.Dispose();
                _dispatcherFrame = null;
                // Returning with _chunkedRunScheduled still true stops the finally block from
                // raising ProcessingEnded a second time. The chunk driver has already raised it.
                return;
            }
            catch (System.Exception ex)
            {
                // Failures during classification or setup are logged along with the last entity
                // handle recorded.
                GradingFeatureLinesLogger.Debug($"Processing failed: {ex.Message}\nAt entity: {_failedEntity}\n{ex.StackTrace}\n");
                OnProcessingEnded();
            }
            finally
            {
                _geoProfiler?.Dispose();
                _geoProfiler = null;
                if (!_chunkedRunScheduled)
                {
                    OnProcessingEnded();
                }
            }
        }

        /// <summary>
        /// Processes the next chunk of work items in its own TransactionContext.
        /// When the work list is exhausted, fires OnProcessingEnded.
        /// </summary>
        private void ProcessNextChunk()
        {
            // Every exit path either reschedules this method or ends the frame and raises
            // ProcessingEnded, so the run always terminates.
            try
            {
                if (ShouldStopForCancellation())
                {
                    if (_dispatcherFrame != null)
                        _dispatcherFrame.Continue = false;
                    OnProcessingEnded();
                    return;
                }

                if (_cancel || _flatWorkList == null)
                {
                    if (_dispatcherFrame != null)
                        _dispatcherFrame.Continue = false;
                    OnProcessingEnded();
                    return;
                }

                // For example, with _processingIndex 20, a chunk size of 10 and 23 items, chunkEnd
                // is 23, so this chunk handles items 20, 21 and 22.
                int chunkEnd = Math.Min(_processingIndex + EffectiveChunkSize, _totalToProcess);
                _geoProfiler?.Mark($"CHUNK  [{_processingIndex}..{chunkEnd}) of {_totalToProcess}");

                // All items in a chunk share one transaction, and objects opened for one chunk are
                // not reused by the next.
                using (var transaction = TransactionContext.StartTransaction(_doc, "GeometryObjectsProcessor.ProcessNextChunk"))
                {
                    var tr = transaction.Transaction;
                    for (int i = _processingIndex; i < chunkEnd; i++)
                    {
                        if (ShouldStopForCancellation())
                        {
                            // The transaction is completed before returning, so the items already
                            // handled in this chunk pass through the same completion step as a
                            // full chunk.
                            transaction.Complete();
                            if (_dispatcherFrame != null)
                                _dispatcherFrame.Continue = false;
                            OnProcessingEnded();
                            return;
                        }

                        // A cancellation raised by a progress handler breaks out of the chunk
                        // here. The transaction is still completed, and the end-of-run check below
                        // then finishes the run.
                        if (_cancel) break;

                        var item = _flatWorkList[i];
                        var objectType = item.Item1;
                        var objectId = item.Item2;
                        _failedEntity = objectId.Handle;

                        // The counter is incremented before the object is opened, so items that
                        // are skipped or throw still advance progress.
                        _processed++;
                        if (PreviewMode) _geoProfiler?.Mark($"ITEM   i={i} type={objectType} h={objectId.Handle}");
                        _itemStopwatch.Restart();

                        if (_processed % PROGRESS_UPDATE_FREQUENCY == 0 || _processed == _totalToProcess)
                        {
                            OnProcessingProgressed($"Processing items ({_processed} of {_totalToProcess})");
                        }

                        if (_processed % LOG_FREQUENCY == 0 || _processed == _totalToProcess)
                        {
                            if (_logBuffer != null && _logBuffer.Length > 0)
                            {
                                GradingFeatureLinesLogger.Debug(_logBuffer.ToString());
                                _logBuffer.Clear();
                            }
                        }

                        DBObject dbObject = null;
                        try
                        {
                            // Objects are opened for reading only; any results are written into
                            // the processor's edge buckets rather than back into the drawing.
                            dbObject = tr.GetObject(objectId, OpenMode.ForRead);

                            // Block references are handled before the layer-name lookup.
                            if (objectType == ObjectClassTypeHelper.ObjectClassType.BlockReference &&
                                dbObject is BlockReference blockRef)
                            {
                                // Block references are processed whatever their layer mapping is.
                                // The continue statement still runs the finally block, so their
                                // time is recorded.
                                ProcessBlockReference(tr, blockRef, false, false, _layerNames);
                                continue;
                            }

                            // If no JSON layer group matches, the object is skipped. Corridors are
                            // the exception and pass on with an empty group list.
                            var bulkGroups = LayerManager.GetJsonLayerNamesForObject(_layerNames, dbObject);
                            if (bulkGroups.Count == 0 && !(dbObject is Corridor))
                            {
                                continue;
                            }

                            // A corridor uses its first layer group, or an empty name if it has
                            // none. With deferral on, a corridor that reaches this point has no
                            // switch case and is logged as unhandled.
                            if (objectType == ObjectClassTypeHelper.ObjectClassType.Corridor && !_deferCorridorProcessing &&
                                dbObject is Corridor corridor)
                            {
                                string corridorBulkName = bulkGroups.Count > 0 ? bulkGroups[0] : string.Empty;
                                ProcessCorridor(corridor, corridorBulkName);
                                HasProcessedCorridors = true;
                                continue;
                            }

                            // Splits the groups into boundary families and all other groups.
                            // Curves and feature lines treat the two sets differently; surfaces
                            // use the full list.
                            BoundaryLayer3DProfiles.PartitionJsonLayerNames(bulkGroups, out var boundaryBulkGroups, out var otherBulkGroups);

                            {
                                switch (objectType)
                                {
                                    // Only TIN surfaces match this case. Any other surface type
                                    // falls through to the default case and is logged as
                                    // unhandled.
                                    case ObjectClassTypeHelper.ObjectClassType.Surface when dbObject is TinSurface surface:
                                        foreach (var bulkName in bulkGroups)
                                        {
                                            ProcessSurface(surface, bulkName);
                                        }
                                        break;

                                    case ObjectClassTypeHelper.ObjectClassType.Curve when dbObject is Curve curve:
                                        // The handle string serves twice: as the key for the
                                        // attribute lookup and as the only member of the set
                                        // passed to the sibling mirroring.
                                        var terrainCurveHandle = curve.ObjectId.Handle.ToString();
                                        SimplifiedEdgeAttributes terrainAttr = null;
                                        // The attribute stays null when the curve has no matching
                                        // attribute entry.
                                        _attributesByHandle?.TryGetValue(terrainCurveHandle, out terrainAttr);
                                        foreach (var bulkName in otherBulkGroups)
                                            ProcessCurve(curve, true, bulkName, terrainAttr);
                                        if (boundaryBulkGroups.Count > 0)
                                        {
                                            // Boundary groups are processed once, under a single
                                            // canonical name selected from them. The sibling
                                            // boundary names then receive mirrored buckets instead
                                            // of being processed again.
                                            var selfMirroredTerrainFamily = BoundaryLayer3DProfiles.SelectCanonicalBoundaryJsonName(boundaryBulkGroups);
                                            ProcessCurve(curve, false, selfMirroredTerrainFamily, terrainAttr);
                                            BoundaryLayer3DProfiles.MirrorSiblingBoundaryBuckets(
                                                _edges, selfMirroredTerrainFamily,
                                                BoundaryLayer3DProfiles.GetSiblingBoundaryJsonNames(selfMirroredTerrainFamily, boundaryBulkGroups),
                                                new HashSet<string>(new[] { terrainCurveHandle }, StringComparer.OrdinalIgnoreCase));
                                        }
                                        break;

                                    case ObjectClassTypeHelper.ObjectClassType.FeatureLine when dbObject is FeatureLine featureLine:
                                        if (PreviewMode)
                                            _geoProfiler?.Mark($"  FL h={objectId.Handle} other=[{string.Join(",", otherBulkGroups)}] boundary=[{string.Join(",", boundaryBulkGroups)}]");
                                        foreach (var bulkName in otherBulkGroups)
                                        {
                                            if (PreviewMode)
                                                _geoProfiler?.Mark("  FL.other " + bulkName);
                                            // The bulge budget is 750 ms in preview mode and 0
                                            // otherwise, where 0 means unbounded extraction.
                                            ProcessFeatureLine(featureLine, bulkName, FeatureLineBulgeBudgetMs);
                                        }

                                        if (boundaryBulkGroups.Count > 0)
                                        {
                                            var selfMirroredBoundaryFamily = BoundaryLayer3DProfiles.SelectCanonicalBoundaryJsonName(boundaryBulkGroups);
                                            if (PreviewMode)
                                                _geoProfiler?.Mark("  FL.boundary " + selfMirroredBoundaryFamily);
                                            // As with curves, the boundary feature line is
                                            // processed once under its canonical family name, and
                                            // the other boundary names are filled by mirroring.
                                            ProcessBoundaryFeatureLine(featureLine, selfMirroredBoundaryFamily, FeatureLineBulgeBudgetMs);
                                            BoundaryLayer3DProfiles.MirrorSiblingBoundaryBuckets(
                                                _edges, selfMirroredBoundaryFamily,
                                                BoundaryLayer3DProfiles.GetSiblingBoundaryJsonNames(selfMirroredBoundaryFamily, boundaryBulkGroups),
                                                new HashSet<string>(new[] { featureLine.ObjectId.Handle.ToString() }, StringComparer.OrdinalIgnoreCase));
                                        }
                                        break;

                                    default:
                                        // Unhandled types are queued in the log buffer while a run
                                        // is active, and are logged immediately if there is no
                                        // buffer.
                                        string message = $"Unhandled object class {objectType} ({objectId.ObjectClass?.Name ?? "unknown"}) " +
                                                         $"on handle {objectId.Handle} for layer(s) [{string.Join(",", bulkGroups)}] - entity not processed.";
                                        if (_logBuffer != null) _logBuffer.AppendLine(message);
                                        else GradingFeatureLinesLogger.Debug(message);
                                        break;
                                }
                            }

                            // Not reached for block references or corridors, which continue
                            // earlier, or for items that throw. An unhandled type that still had
                            // layer groups is reported here.
                            if (OnEntityWrapped != null && bulkGroups.Count > 0)
                            {
                                var d2 = dbObject as Entity;
                                // Non-entity objects, or entities without a layer, are reported
                                // with an empty layer name.
                                var layerNameFromEntity = d2?.Layer ?? string.Empty;

                                foreach (var bulkName in bulkGroups)
                                {
                                    OnEntityWrapped(bulkName, layerNameFromEntity);
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failing item is counted and logged but not retried, and the chunk
                            // moves on to the next item.
                            _errors++;
                            _logBuffer?.AppendLine($"Could not process the geometry: {_failedEntity} because: {ex.Message}");

                            if (_processed % PROGRESS_UPDATE_FREQUENCY == 0 || _processed == _totalToProcess)
                            {
                                OnProcessingProgressed($"Processing items ({_processed} of {_totalToProcess})");
                            }
                        }
                        finally
                        {
                            _itemStopwatch.Stop();
                            var elapsed = _itemStopwatch.ElapsedMilliseconds;
                            // Adds this item's time to its type's total. For example, a 45 ms
                            // feature line added to an existing 300 ms gives 345 ms.
                            _typeElapsedMs[objectType] =
                                (_typeElapsedMs.TryGetValue(objectType, out var ms) ? ms : 0) + elapsed;

                            // Items taking a second or longer are marked in the profile with their
                            // point count. Feature lines also get the last build statistics
                            // recorded by the curve processor.
                            if (elapsed >= 1000)
                            {
                                string fastStats = objectType == ObjectClassTypeHelper.ObjectClassType.FeatureLine
                                    ? $" (Build Mask={CurveProcessor.LastBuildMaskMs} Loop={CurveProcessor.LastBuildLoopMs} GetBulge={CurveProcessor.LastBuildBulgeCalls}x)"
                                    : "";
                                _geoProfiler?.Mark($"SLOW item i={i} type={objectType} h={_failedEntity} points={TryGetPointCount(dbObject)} elapsed={elapsed}ms{fastStats}");
                            }
                        }
                    }

                    transaction.Complete();
                }

                // Advanced even when the chunk ended early through _cancel, so the completion
                // check below always sees a consistent position.
                _processingIndex = chunkEnd;

                // When the run finishes or is cancelled, the remaining log is flushed, per-type
                // times are written to the profile, the frame is released and ProcessingEnded is
                // raised.
                if (_processingIndex >= _totalToProcess || _cancel)
                {
                    if (_logBuffer != null && _logBuffer.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(_logBuffer.ToString());
                    }

                    GradingFeatureLinesLogger.Debug($"\nProcessing complete: {_processed} objects processed, {_errors} errors\n");

                    foreach (var kvp in _typeElapsedMs)
                        _geoProfiler?.Mark($"Geo.TypeTime {kvp.Key}={kvp.Value}ms");

                    if (_dispatcherFrame != null)
                        _dispatcherFrame.Continue = false;
                    OnProcessingEnded();
                    return;
                }

                // The next chunk is queued rather than run directly, which lets the dispatcher
                // handle input and repaint between chunks. ApplicationIdle waits for idle time;
                // Background runs sooner.
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)ProcessNextChunk, ChunkPriority);
            }
            catch (System.Exception ex)
            {
                // A failure outside the per-item handling, such as when starting the transaction,
                // ends the whole run instead of just skipping one item.
                GradingFeatureLinesLogger.Debug($"Processing failed in chunk: {ex.Message}\nAt entity: {_failedEntity}\n{ex.StackTrace}\n");
                if (_dispatcherFrame != null)
                    _dispatcherFrame.Continue = false;
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// Raises the ProcessingStarted event
        /// </summary>
        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        /// <summary>
        /// Raises the ProcessingProgressed event
        /// </summary>
        public void OnProcessingProgressed(string progressDescription)
        {
            LongProcessingProgressEventArgs args = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, args);
            // A handler requests cancellation through the event arguments. The flag is checked in
            // the classification loop and in the chunk loop.
            if (args.Cancel)
                _cancel = true;
        }

        /// <summary>
        /// Raises the ProcessingEnded event
        /// </summary>
        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Determines if this process can run
        /// </summary>
        public bool CanRun()
        {
            // True only when at least one validated id was gathered at construction.
            return _allObjectIds != null && _allObjectIds.Count > 0;
        }

        /// <summary>
        /// Best-effort point count for diagnostics. Returns -1 for unsupported types or on failure.
        /// </summary>
        private static int TryGetPointCount(DBObject obj)
        {
            // Diagnostics must never throw, so reading failures from AutoCAD, disposed objects and
            // invalid operations all map to -1.
            try
            {
                switch (obj)
                {
                    case Polyline p: return p.NumberOfVertices;
                    case Polyline3d p3d:
                        int n3 = 0;
                        // A 3D or 2D polyline exposes its vertices as an enumeration of ids, so
                        // the count comes from walking them.
                        foreach (ObjectId _ in p3d) n3++;
                        return n3;
                    case Polyline2d p2d:
                        int n2 = 0;
                        foreach (ObjectId _ in p2d) n2++;
                        return n2;
                    case FeatureLine fl:
                        // The point collection is disposed once it has been counted.
                        using (var pts = fl.GetPoints(FeatureLinePointType.ElevationPoint))
                            return pts?.Count ?? -1;
                    default:
                        return -1;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return -1; }
            catch (System.ObjectDisposedException) { return -1; }
            catch (System.InvalidOperationException) { return -1; }
        }

        /// <summary>
        /// Processes corridors that were skipped during initial scan. Yields to UI
        /// periodically and stops when checkCancel returns true.
        /// No-op when the processor was constructed without corridor deferral.
        /// </summary>
        public void ProcessDeferredCorridors(Action<int, int> onProgress = null, Func<bool> checkCancel = null)
        {
            // Corridors are fetched only now, so the ids reflect the drawing at the time of this
            // call.
            if (!_deferCorridorProcessing) return;
            GetAllCorridors();
            var corridorIds = _corridorIds;
            if (corridorIds == null || corridorIds.Count == 0) return;

            // With nothing valid, progress is reported as 0 of 0 and the loop does not run, but
            // HasProcessedCorridors is still set.
            var valid = corridorIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
            int total = valid.Count;
            // The UI gets a first chance to show the 0-of-total state before any corridor work
            // starts.
            onProgress?.Invoke(0, total);
            ProgressUiHelper.YieldToUi();

            for (int i = 0; i < valid.Count; i++)
            {
                // Cancellation is checked before each corridor. A corridor that has already
                // started runs to completion.
                if (checkCancel != null && checkCancel()) break;

                onProgress?.Invoke(i + 1, total);
                // The UI gets control every 20 corridors and after the last one. For 45 corridors,
                // that happens after 20, 40 and 45.
                if ((i + 1) % 20 == 0 || i + 1 == total) ProgressUiHelper.YieldToUi();

                try
                {
                    // Each corridor gets its own transaction and its own exception handler. A
                    // corridor that fails is logged and the loop moves on to the next.
                    using (var transaction = TransactionContext.StartTransaction(_doc, "ProcessDeferredCorridors"))
                    {
                        // Objects are opened through the database's top transaction, and that
                        // corridor is skipped if there is none.
                        var tr = _doc?.Database?.TransactionManager?.TopTransaction;
                        if (tr == null)
                        {
                            transaction.Complete();
                            continue;
                        }

                        // The cast yields null for ids that no longer refer to a corridor, and
                        // those are skipped.
                        var corridor = tr.GetObject(valid[i], OpenMode.ForRead) as Corridor;
                        if (corridor == null)
                        {
                            transaction.Complete();
                            continue;
                        }

                        // A corridor whose type maps to a JSON file name is processed under that
                        // name. Otherwise the general corridor routine runs, with a callback that
                        // reports progress and yields to the UI while it works.
                        string corridorLayerName = LayerManager.GetJsonFileNameByObjectType(_layerNames, corridor);
                        if (!string.IsNullOrEmpty(corridorLayerName))
                        {
                            CorridorProcessor.ProcessCorridorJsonName(corridor, _edges, corridorLayerName);
                        }
                        else
                        {
                            CorridorProcessor.ProcessCorridor(corridor, _edges, () =>
                            {
                                onProgress?.Invoke(i + 1, total);
                                ProgressUiHelper.YieldToUi();
                            });
                        }

                        transaction.Complete();
                    }
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Failed to process corridor {valid[i].Handle}: {ex.Message}\n");
                }
            }

            // Set once the loop finishes, whether it ran to the end or stopped early because of
            // cancellation.
            HasProcessedCorridors = true;
        }
    }
}
