/*
 * Gathers Civil 3D object ids, sorts them by object type and converts each one into edge data,
 * working in small batches so the editor stays responsive. The constructor merges the valid
 * block/lot element ids with the corridor ids (unless corridors are deferred) and builds a
 * handle-keyed lookup of edge attributes. Execute classifies the ids, flattens them into one work
 * list and queues ProcessNextChunk on the current Dispatcher. It then blocks inside a nested
 * DispatcherFrame while each chunk opens its own transaction, handles one slice of the list and
 * either queues the next chunk or releases the frame and raises ProcessingEnded. Corridors held
 * back by the constructor are handled afterwards by ProcessDeferredCorridors, which writes into
 * the same _edges collection of the base class.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Dtos;
using System.Windows.Threading;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace LORDETEC.Civil3D.Common.Converters
{
    /// <summary>
    /// Converts selected drawing objects into edges for the base class, reporting progress through
    /// the long-process events. It supports cancellation from two sources: the global cancellation
    /// check and a Cancel flag set by progress listeners.
    /// </summary>
    public class GeometryObjectsProcessor : GeometryProcessorBase, ILongProcessingObject
    {
        // List of alignments found by GetAllAlgnments().
        public List<ObjectId> AlignmentIds = new List<ObjectId>();
        /// <summary>
        /// Combined, validity-filtered ids built once in the constructor: block/lot elements first,
        /// then corridors. CanRun, and so CanProcess, is true only when this list is non-empty.
        /// </summary>
        private readonly List<ObjectId> _allObjectIds;
        private readonly List<SimplifiedEdgeAttributes> _attributes;
        /// <summary>
        /// Never null after construction, because a null selectedLayers is replaced with an empty
        /// dictionary; an empty map makes every non-block, non-corridor item be skipped.
        /// </summary>
        private Dictionary<string, List<LayerModel>> _layerNames;
        /// <summary>
        /// Set only by OnProcessingProgressed when a listener sets Cancel on the progress event
        /// args; checked in the classification loop and before every item in a chunk.
        /// </summary>
        private bool _cancel = false;
        /// <summary>
        /// Maps a handle string to its attributes; only the first attribute seen per handle is
        /// kept. Keys use the default case-sensitive comparer, and lookups pass Handle.ToString()
        /// of the curve.
        /// </summary>
        private Dictionary<string, SimplifiedEdgeAttributes> _attributesByHandle;

        // ------------------------------------------------------------------
        // Chunked processing state.
        // Execute() schedules ProcessNextChunk via Dispatcher.BeginInvoke
        // inside a nested DispatcherFrame so each chunk can flush the UI and
        // the command never blocks the UI thread with a foreach over every
        // object id.
        // ------------------------------------------------------------------
        private const int PROGRESS_UPDATE_FREQUENCY = 5;
        /// <summary>
        /// Used twice: the classification log buffer is flushed after every 50 skipped ids, and the
        /// chunk log buffer after every 50 processed items and on the last one.
        /// </summary>
        private const int LOG_FREQUENCY = 50;
        /// <summary>
        /// Items per chunk for a full generate; each chunk is one transaction and one Dispatcher
        /// round-trip.
        /// </summary>
        private const int CHUNK_SIZE = 10;
        // Preview-only per-chunk cap. Full generate stays at CHUNK_SIZE;
        // click-wrap wants coverage before stall when PreviewMode is set.
        private const int FAST_WRAP_CHUNK_SIZE = 250;
        /// <summary>
        /// For 1000 work items a full generate runs 100 chunks of 10, while preview runs 4 chunks
        /// of 250.
        /// </summary>
        private int EffectiveChunkSize => PreviewMode ? FAST_WRAP_CHUNK_SIZE : CHUNK_SIZE;

        // Time budget in ms for FeatureLine bulge interrogation; only set in
        // preview mode, 0 for full generate.
        private long FeatureLineBulgeBudgetMs => PreviewMode ? 750 : 0;

        // Previews run chunks at Background priority; full generate runs them
        // at ApplicationIdle so native editor events interleave with work.
        private DispatcherPriority ChunkPriority =>
            PreviewMode ? DispatcherPriority.Background : DispatcherPriority.ApplicationIdle;
        /// <summary>
        /// Items of one type sit next to each other, in the order objectGroups enumerates its keys,
        /// so all items of one type are handled before the next type starts.
        /// </summary>
        private List<(ObjectClassTypeHelper.ObjectClassType Type, ObjectId Id)> _flatWorkList;
        /// <summary>
        /// Index of the first item of the next chunk; it moves to chunkEnd after each chunk, even
        /// when the chunk was left early by a break on _cancel.
        /// </summary>
        private int _processingIndex;
        /// <summary>
        /// Length of _flatWorkList, captured once in Execute and used as the upper bound by every
        /// chunk.
        /// </summary>
        private int _totalToProcess;
        /// <summary>
        /// Counted before an item's outcome is known, so skipped, unhandled and failed items all
        /// count toward progress.
        /// </summary>
        private int _processed;
        private int _errors;
        /// <summary>
        /// Handle of the item currently being processed, set before the item is opened so that
        /// error messages at both catch levels can name it.
        /// </summary>
        private Handle _failedEntity;
        /// <summary>
        /// Per-run log buffer for the chunks; it is filled with item errors and unhandled-type
        /// messages and flushed on the LOG_FREQUENCY cadence and at completion.
        /// </summary>
        private StringBuilder _logBuffer;
        /// <summary>
        /// Tells the finally block in Execute whether the chunk chain now owns raising
        /// ProcessingEnded; while it is false, the finally block raises the event itself.
        /// </summary>
        private bool _chunkedRunScheduled;
        /// <summary>
        /// The frame Execute is blocked in; every chunk exit path sets Continue to false on it so
        /// that Dispatcher.PushFrame returns.
        /// </summary>
        private DispatcherFrame _dispatcherFrame;
        private WorkflowProfiler _geoProfiler;
        private bool disposedValue;

        // Event handler for entity wrapped callback
        public Action<string, string> OnEntityWrapped { get; set; }
        /// <summary>
        /// When true, corridors are neither collected nor added to the work list, and the corridor
        /// branch in ProcessNextChunk is bypassed; ProcessDeferredCorridors then does the work.
        /// </summary>
        private readonly bool _deferCorridorProcessing;

        /// <summary>
        /// Becomes true once a corridor is handled in a chunk, or at the end of
        /// ProcessDeferredCorridors, even if that run was cancelled or every corridor failed.
        /// </summary>
        public bool HasProcessedCorridors { get; private set; }

        // When set, cancellation checks are skipped, chunks are larger,
        // FeatureLine bulge interrogation gets a time budget and per-item
        // profiler marks are written. Default false preserves existing
        // behavior for full processing.
        public bool PreviewMode { get; set; }

        /// <summary>
        /// Preview runs never consult the global cancellation check; full runs query it and log
        /// once each time it reports a request.
        /// </summary>
        private bool ShouldStopForCancellation()
        {
            if (PreviewMode)
                return false;

            if (!ChecksCancellation.IsCancellationRequested())
                return false;

            GradingFeatureLinesLogger.Debug("\nProcessing canceled by user.\n");
            return true;
        }

        // Per-item timer.
        private readonly System.Diagnostics.Stopwatch _itemStopwatch = new System.Diagnostics.Stopwatch();

        // Diagnostic only: wall time accumulated per object type across the
        // whole ProcessNextChunk run. Reported as "Geo.TypeTime" profiler marks
        // once processing completes. No behavior change; just attribution.
        private readonly Dictionary<ObjectClassTypeHelper.ObjectClassType, long> _typeElapsedMs =
            new Dictionary<ObjectClassTypeHelper.ObjectClassType, long>();
        /// <summary>
        /// All id collection and attribute indexing happens here, so later changes to the caller's
        /// lists are not seen. Alignment or corridor lookup failures are logged and swallowed,
        /// which leaves the work list made of block elements alone.
        /// </summary>
        public GeometryObjectsProcessor(
            Document doc,
            Dictionary<string, List<LayerModel>> selectedLayers,
            Site selectedSite,
            List<ObjectId> blockLotElementsObjectIds,
            bool resetMetadata = false, // Default to false
            bool includeAlignments = false,
            List<SimplifiedEdgeAttributes> edgeAttributes = null,
            bool deferCorridorProcessing = false) : base(doc, selectedLayers, selectedSite, deferCorridorProcessing)
        {
            // Keeps the layer map non-null so LayerManager calls later never receive null from
            // this class.
            _layerNames = selectedLayers ?? new Dictionary<string, List<LayerModel>>();
            _deferCorridorProcessing = deferCorridorProcessing;
            // Fetch alignment and corridor IDs
            try
            {
                if (includeAlignments)
                {
                    // Replaces AlignmentIds with the ids of the active Civil document; nothing
                    // else in the class reads them.
                    GetAllAlgnments(); // Fetch alignment IDs
                }
                if (!_deferCorridorProcessing)
                {
                    // Fills the base-class _corridorIds that the merge below reads; this is
                    // skipped when deferring, so that list stays as the base class left it.
                    GetAllCorridors(); // Fetch corridor IDs
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nWarning: Failed to get alignments/corridors: {ex.Message}\n");
            }

            // Set before any curve is processed, so the chosen reset behaviour applies to all the
            // processing that follows.
            CurveProcessor.ResetMetadata = resetMetadata; // Set the ResetMetadata flag in CurveProcessor

            // Combine all IDs into a single collection for processing
            _allObjectIds = new List<ObjectId>();

            // Add each collection to the combined list
            if (blockLotElementsObjectIds != null && blockLotElementsObjectIds.Count > 0)
            {
                // Drops invalid, erased or null ids. For example, 12 incoming ids with 2 erased
                // add 10 ids and log "Filtered out 2".
                var validBlockIds = blockLotElementsObjectIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
                if (validBlockIds.Count > 0)
                {
                    _allObjectIds.AddRange(validBlockIds);
                }

                if (validBlockIds.Count != blockLotElementsObjectIds.Count)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Filtered out {blockLotElementsObjectIds.Count - validBlockIds.Count} invalid block elements\n");
                }
            }

            // Corridors are appended after block elements and only when not deferred, so they
            // enter the work list only through this path.
            if (!_deferCorridorProcessing && _corridorIds != null && _corridorIds.Any())
            {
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

            // Store the attributes list for reference
            _attributes = edgeAttributes;

            // Create a dictionary for faster attribute lookups by ObjectIdHandle
            _attributesByHandle = new Dictionary<string, SimplifiedEdgeAttributes>();
            // A null or empty attribute list leaves the lookup empty; curves then get null
            // attributes.
            if (_attributes != null && _attributes.Count > 0)
            {
                try
                {
                    foreach (var attr in _attributes)
                    {
                        if (attr != null && !string.IsNullOrEmpty(attr.ObjectIdHandle))
                        {
                            // Keep the first attribute per handle and log duplicates
                            if (!_attributesByHandle.ContainsKey(attr.ObjectIdHandle))
                            {
                                // Entries with a null or empty handle were already skipped above,
                                // so every key here is a non-empty handle string.
                                _attributesByHandle[attr.ObjectIdHandle] = attr;
                            }
                            else
                            {
                                GradingFeatureLinesLogger.Debug($"\nWarning: Duplicate attribute handle found: {attr.ObjectIdHandle}\n");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nWarning: Failed to create attributes lookup dictionary: {ex.Message}\n");
                    // Discards a half-built map after a failure so that lookups never see a
                    // partial set of attributes.
                    _attributesByHandle = new Dictionary<string, SimplifiedEdgeAttributes>(); // Reset to empty dictionary
                }
            }
        }

        #region Event Definitions

        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;
        #endregion

        #region Event Raising Methods

        /// <summary>
        /// Mirrors CanRun: true only when at least one valid id was collected at construction.
        /// </summary>
        public bool CanProcess => _canRun;

        #endregion

        #region Helper Methods

        /// <summary>
        /// Evaluated on every read, so it reflects the current count of _allObjectIds.
        /// </summary>
        private bool _canRun => CanRun();

        private void GetAllAlgnments()
        {
            // Reads from the active Civil document, not from the doc passed to the constructor.
            AlignmentIds = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>().ToList();
        }
        #endregion

        #region ILongProcessingObject Members
        /// <summary>
        /// AutoCAD runtime exceptions thrown by DoWork are swallowed here; other exceptions
        /// propagate to the caller.
        /// </summary>
        public void ExecuteAction()
        {
            try
            {
                DoWork();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
        }

        /// <summary>
        /// Hands this processor to a ProcessingProgressMeter and starts it; the meter is disposed
        /// as soon as Start returns.
        /// </summary>
        public override void DoWork()
        {
            using (ProcessingProgressMeter meter = new ProcessingProgressMeter(this))
            {
                meter.Start();
            }
        }

        /// <summary>
        /// Entry point for a run. It returns early, raising ProcessingEnded, when cancelled, when
        /// CanRun is false or when there are no ids. Otherwise it blocks in a nested frame until
        /// the chunk chain finishes.
        /// </summary>
        public void Execute()
        {
            if (ShouldStopForCancellation())
            {
                OnProcessingEnded();
                return;
            }

            // _cancel may already be set by a progress listener from an earlier run of the same
            // instance.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // Early exit if there are no collections or they're all empty
            if (_allObjectIds == null)
            {
                GradingFeatureLinesLogger.Debug("\nNo object collections available.\n");
                OnProcessingEnded();
                return;
            }

            if (_allObjectIds.Count == 0)
            {
                GradingFeatureLinesLogger.Debug("\nNo valid items to process in any collection.\n");
                OnProcessingEnded();
                return;
            }

            // Reset before any early return inside the try, so the finally block raises
            // ProcessingEnded for paths that never start the chunk chain, such as an empty work
            // list.
            _chunkedRunScheduled = false;
            StringBuilder logBuffer = new StringBuilder();
            try
            {
                if (ShouldStopForCancellation())
                {
                    OnProcessingEnded();
                    return;
                }

                // Filtered again because objects may have been erased since construction.
                List<ObjectId> validObjectIds = _allObjectIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
                GradingFeatureLinesLogger.Debug($"\nValid object IDs: {validObjectIds.Count} of {_allObjectIds.Count}\n");

                // A fresh profiler per run; the finally block disposes it and sets it to null, and
                // the chunks only mark it through null-conditional calls.
                _geoProfiler = new WorkflowProfiler(nameof(GeometryObjectsProcessor), ProcessType.LineWork3D);
                _geoProfiler.RecordCount("Geo.AllObjectIds", _allObjectIds.Count);
                _geoProfiler.RecordCount("Geo.ValidObjectIds", validObjectIds.Count);

                // Times classification alone; it is disposed explicitly after the loop rather than
                // by a using block.
                IDisposable classifyOperation = _geoProfiler.StartOperation("Geo.Classify");

                // Group validObjectIds by ObjectClassType first for classification
                // This prepares for the chunked processing by separating different entity types
                Dictionary<ObjectClassTypeHelper.ObjectClassType, List<ObjectId>> objectGroups =
                    new Dictionary<ObjectClassTypeHelper.ObjectClassType, List<ObjectId>>();

                int classifiedCount = 0;
                int skippedCount = 0;

                // Classify objects into type groups (preparation for chunked processing)
                foreach (var objId in validObjectIds)
                {
                    // Cancellation is checked before each id, so a long classification can still
                    // be stopped.
                    if (ShouldStopForCancellation())
                    {
                        OnProcessingEnded();
                        return;
                    }

                    // Breaking here still flattens and schedules the ids classified so far; the
                    // first chunk then sees _cancel and ends the run.
                    if (_cancel)
                        break;

                    try
                    {
                        // Classification reads only the id's ObjectClass, so no object is opened
                        // and no transaction is needed yet.
                        ObjectClassTypeHelper helper = new ObjectClassTypeHelper(objId.ObjectClass);
                        ObjectClassTypeHelper.ObjectClassType type = helper.GetObjectClassType();

                        if (!objectGroups.ContainsKey(type))
                        {
                            objectGroups[type] = new List<ObjectId>();
                        }

                        // Add to appropriate list for chunked processing
                        objectGroups[type].Add(objId);
                        classifiedCount++;

                        // Smart progress updates
                        if (classifiedCount % PROGRESS_UPDATE_FREQUENCY == 0 ||
                            classifiedCount == validObjectIds.Count)
                        {
                            // With 12 valid ids, progress is reported at 5, 10 and 12.
                            OnProcessingProgressed($"Classifying objects ({classifiedCount} of {validObjectIds.Count})");
                        }
                    }
                    catch (Exception ex)
                    {
                        skippedCount++;
                        // A failed classification is logged and the id is dropped from the work
                        // list rather than stopping the run.
                        logBuffer.AppendLine($"Could not classify object ID {objId.Handle}: {ex.Message}");

                        // Flush log buffer every 50 errors to prevent excessive memory usage
                        if (skippedCount % LOG_FREQUENCY == 0)
                        {
                            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                            logBuffer.Clear();
                        }
                    }
                }

                GradingFeatureLinesLogger.Debug($"\nClassified {classifiedCount} objects into {objectGroups.Count} types, skipped {skippedCount}\n");
                // Ends the Geo.Classify timing before the flattening and scheduling steps.
                classifyOperation.Dispose();

                _geoProfiler.RecordCount("Geo.Classified", classifiedCount);
                _geoProfiler.RecordCount("Geo.Skipped", skippedCount);
                _geoProfiler.RecordCount("Geo.TypeGroups", objectGroups.Count);

                // Flattening keeps the type with each id, so chunks can be cut anywhere regardless
                // of type boundaries.
                _flatWorkList = new List<(ObjectClassTypeHelper.ObjectClassType, ObjectId)>();
                foreach (var kvp in objectGroups)
                {
                    foreach (ObjectId id in kvp.Value)
                    {
                        _flatWorkList.Add((kvp.Key, id));
                    }
                }

                _totalToProcess = _flatWorkList.Count;

                if (_totalToProcess == 0)
                {
                    // With nothing to process, the finally block raises ProcessingEnded because
                    // _chunkedRunScheduled is still false.
                    return;
                }

                // Per-run counters are reset here, so an instance can be executed again.
                _processingIndex = 0;
                _processed = 0;
                _errors = 0;
                _failedEntity = default(Handle);
                _logBuffer = new StringBuilder();

                // Announces the total as the loop count and marks the run as stoppable.
                OnProcessingStarted("Processing Geometry Objects", _totalToProcess, true);

                GradingFeatureLinesLogger.Debug($"\nStarting processing of {_totalToProcess} items\n");

                // Log types being processed
                foreach (var kvp in objectGroups)
                {
                    GradingFeatureLinesLogger.Debug($"\nProcessing {kvp.Value.Count} objects of type {kvp.Key}\n");
                }

                _geoProfiler.RecordCount("Geo.WorkItems", _totalToProcess);
                // From this point the chunk chain alone raises ProcessingEnded, and the finally
                // block skips it.
                _chunkedRunScheduled = true;
                var frame = new DispatcherFrame();
                _dispatcherFrame = frame;
                IDisposable processOperation = _geoProfiler.StartOperation("Geo.Process");
                // The first chunk is queued at ChunkPriority; it runs only once PushFrame below
                // starts pumping messages.
                Dispatcher.CurrentDispatcher.BeginInvoke(ChunkPriority, new Action(ProcessNextChunk));
                // Blocks here while still pumping Dispatcher messages, until a chunk sets Continue
                // to false on the frame.
                Dispatcher.PushFrame(frame);
                // Ends the Geo.Process timing only after the last chunk has released the frame.
                processOperation.Dispose();
                _dispatcherFrame = null;
            }
            catch (Exception ex)
            {
                // Reports the last handle that was started, which may belong to the classification
                // phase or to a chunk.
                GradingFeatureLinesLogger.Debug($"Processing failed: {ex.Message}\nAt entity: {_failedEntity}\n{ex.StackTrace}\n");
                OnProcessingEnded();
            }
            finally
            {
                // The profiler is released after PushFrame returns, so chunks that run later would
                // find it null.
                _geoProfiler?.Dispose();
                _geoProfiler = null;
                if (!_chunkedRunScheduled)
                {
                    OnProcessingEnded();
                }
            }
        }

        // Chunked processing step: drains at most EffectiveChunkSize items per Dispatcher.BeginInvoke
        // round-trip so the UI pump gets a turn between chunks.
        private void ProcessNextChunk()
        {
            try
            {
                // Every exit path below releases the frame before raising ProcessingEnded;
                // otherwise Execute would stay blocked in PushFrame.
                if (ShouldStopForCancellation())
                {
                    if (_dispatcherFrame != null)
                    {
                        _dispatcherFrame.Continue = false;
                    }
                    OnProcessingEnded();
                    return;
                }

                // A null work list means Execute never built one, so there is nothing to run.
                if (_cancel || _flatWorkList == null)
                {
                    if (_dispatcherFrame != null)
                    {
                        _dispatcherFrame.Continue = false;
                    }
                    OnProcessingEnded();
                    return;
                }

                // For example, with index 20, total 25 and a chunk size of 10, chunkEnd is min(30,
                // 25) = 25, so this chunk handles items 20 to 24.
                var chunkEnd = Math.Min(_processingIndex + EffectiveChunkSize, _totalToProcess);

                // The range is half-open, matching the loop bounds below.
                _geoProfiler?.Mark($"CHUNK  [{_processingIndex}..{chunkEnd}) of {_totalToProcess}");

                // One transaction covers the whole chunk; every object opened below is read
                // through it.
                using (TransactionContext transactionContext = TransactionContext.StartTransaction(_doc, nameof(GeometryObjectsProcessor) + "." + nameof(ProcessNextChunk)))
                {
                    Transaction trans = transactionContext.Transaction;

                    for (int idx = _processingIndex; idx < chunkEnd; idx++)
                    {
                        if (ShouldStopForCancellation())
                        {
                            // The transaction is completed before leaving, so the items already
                            // handled in this chunk go through the same Complete call as a normal
                            // chunk end.
                            transactionContext.Complete();
                            if (_dispatcherFrame != null)
                            {
                                _dispatcherFrame.Continue = false;
                            }
                            OnProcessingEnded();
                            return;
                        }

                        // A break still completes the transaction and advances _processingIndex to
                        // chunkEnd; the end check below then finishes the run because _cancel is
                        // set.
                        if (_cancel)
                            break;

                        var item = _flatWorkList[idx];
                        ObjectClassTypeHelper.ObjectClassType type = item.Type;
                        ObjectId objId = item.Id;
                        _failedEntity = objId.Handle;
                        // Incremented before the item is opened, which is why the progress and log
                        // checks just below already count this item.
                        _processed++;

                        if (PreviewMode)
                            _geoProfiler?.Mark($"ITEM   i={idx} type={type} h={objId.Handle}");

                        // Restarted per item; the finally block stops it and adds the elapsed time
                        // to the item's type.
                        _itemStopwatch.Restart();

                        if (_processed % PROGRESS_UPDATE_FREQUENCY == 0 ||
                            _processed == _totalToProcess)
                        {
                            OnProcessingProgressed($"Processing items ({_processed} of {_totalToProcess})");
                        }

                        // The buffer is flushed every 50 items and on the last item, and only when
                        // it holds text.
                        if ((_processed % LOG_FREQUENCY == 0 || _processed == _totalToProcess) &&
                            _logBuffer != null && _logBuffer.Length > 0)
                        {
                            GradingFeatureLinesLogger.Debug(_logBuffer.ToString());
                            _logBuffer.Clear();
                        }

                        DBObject item_current_object = null;
                        try
                        {
                            // Opened read-only; the processors below receive either the object or
                            // the transaction.
                            item_current_object = trans.GetObject(objId, OpenMode.ForRead);

                            if (type == ObjectClassTypeHelper.ObjectClassType.BlockReference &&
                                item_current_object is BlockReference blockRef)
                            {
                                // Block references are processed before any layer lookup, so they
                                // are not filtered by the layer map. The continue still runs the
                                // finally timing but skips OnEntityWrapped.
                                ProcessBlockReference(trans, blockRef, false, false, _layerNames);
                                continue;
                            }

                            // Returns the JSON names whose layer selection matches this object;
                            // more than one name means the object is written once per bucket.
                            var item_layers = LayerManager.GetJsonLayerNamesForObject(_layerNames, item_current_object);
                            // Objects with no mapped layer are skipped silently unless they are
                            // corridors, which go on even with an empty name list.
                            if (item_layers.Count == 0 && !(item_current_object is Corridor))
                            {
                                continue;
                            }

                            if (type == ObjectClassTypeHelper.ObjectClassType.Corridor && !_deferCorridorProcessing &&
                                item_current_object is Corridor corridor)
                            {
                                // A corridor with no mapped layer is processed under an empty JSON
                                // name; with several names only the first is used.
                                string corridorJsonName = item_layers.Count > 0 ? item_layers[0] : string.Empty;
                                ProcessCorridor(corridor, corridorJsonName);
                                HasProcessedCorridors = true;
                                continue;
                            }

                            // Splits the mapped names into boundary names and other names; the
                            // curve and FeatureLine cases treat the two groups differently.
                            BoundaryLayer3DProfiles.PartitionJsonLayerNames(
                                item_layers, out List<string> boundaryJsonNames, out List<string> otherJsonNames);

                            bool handled = false;
                            switch (type)
                            {
                                case ObjectClassTypeHelper.ObjectClassType.Surface:
                                    if (item_current_object is TinSurface surface)
                                    {
                                        // Surfaces use the full name list, so boundary names are
                                        // processed like any other name here.
                                        foreach (string name in item_layers)
                                        {
                                            ProcessSurface(surface, name);
                                        }
                                        handled = true;
                                    }
                                    break;

                                case ObjectClassTypeHelper.ObjectClassType.Curve:
                                    if (item_current_object is Curve curve)
                                    {
                                        string curveHandleString = curve.ObjectId.Handle.ToString();
                                        SimplifiedEdgeAttributes curveAttrs = null;
                                        // The lookup leaves curveAttrs null when the handle has no
                                        // attribute entry.
                                        _attributesByHandle?.TryGetValue(curveHandleString, out curveAttrs);
                                        foreach (string name in otherJsonNames)
                                        {
                                            // The true argument is passed for the non-boundary
                                            // names, while the boundary call below passes false.
                                            ProcessCurve(curve, true, name, curveAttrs);
                                        }

                                        if (boundaryJsonNames.Count > 0)
                                        {
                                            // The curve is processed only once for the boundary
                                            // group, under one canonical name; the sibling
                                            // boundary buckets then receive copies.
                                            string canonicalBoundaryCurveJsonName =
                                                BoundaryLayer3DProfiles.SelectCanonicalBoundaryJsonName(boundaryJsonNames);
                                            ProcessCurve(curve, false, canonicalBoundaryCurveJsonName, curveAttrs);
                                            // The handle set limits the mirroring to the edges
                                            // that came from this curve, compared without regard
                                            // to case.
                                            BoundaryLayer3DProfiles.MirrorSiblingBoundaryBuckets(
                                                _edges,
                                                canonicalBoundaryCurveJsonName,
                                                BoundaryLayer3DProfiles.GetSiblingBoundaryJsonNames(
                                                    canonicalBoundaryCurveJsonName, boundaryJsonNames),
                                                new HashSet<string>(new[] { curveHandleString }, StringComparer.OrdinalIgnoreCase));
                                        }
                                        handled = true;
                                    }
                                    break;

                                // Works like the curve case but calls the FeatureLine processors,
                                // passing the bulge time budget, which is 0 outside preview mode.
                                case ObjectClassTypeHelper.ObjectClassType.FeatureLine:
                                    if (item_current_object is FeatureLine featureLine)
                                    {
                                        if (PreviewMode)
                                            _geoProfiler?.Mark($"  FL h={objId.Handle} other=[{string.Join(",", otherJsonNames)}] boundary=[{string.Join(",", boundaryJsonNames)}]");
                                        foreach (string name in otherJsonNames)
                                        {
                                            if (PreviewMode) _geoProfiler?.Mark("  FL.other " + name);
                                            ProcessFeatureLine(featureLine, name, FeatureLineBulgeBudgetMs);
                                        }

                                        if (boundaryJsonNames.Count > 0)
                                        {
                                            string canonicalBoundaryFLJsonName =
                                                BoundaryLayer3DProfiles.SelectCanonicalBoundaryJsonName(boundaryJsonNames);
                                            if (PreviewMode) _geoProfiler?.Mark("  FL.boundary " + canonicalBoundaryFLJsonName);
                                            // Boundary names use ProcessBoundaryFeatureLine once,
                                            // under the canonical name, and are then mirrored to
                                            // the siblings for this handle only.
                                            ProcessBoundaryFeatureLine(featureLine, canonicalBoundaryFLJsonName, FeatureLineBulgeBudgetMs);
                                            BoundaryLayer3DProfiles.MirrorSiblingBoundaryBuckets(
                                                _edges,
                                                canonicalBoundaryFLJsonName,
                                                BoundaryLayer3DProfiles.GetSiblingBoundaryJsonNames(
                                                    canonicalBoundaryFLJsonName, boundaryJsonNames),
                                                new HashSet<string>(new[] { featureLine.ObjectId.Handle.ToString() }, StringComparer.OrdinalIgnoreCase));
                                        }
                                        handled = true;
                                    }
                                    break;
                            }

                            // Unhandled covers types with no case here, including corridors when
                            // processing is deferred, and objects whose runtime type does not
                            // match their classified type.
                            if (!handled)
                            {
                                string unhandledMsg =
                                    $"Unhandled object class {type} ({objId.ObjectClass?.Name ?? "unknown"}) " +
                                    $"on handle {objId.Handle} for layer(s) [{string.Join(",", item_layers)}] - entity not processed.";
                                if (_logBuffer != null)
                                {
                                    _logBuffer.AppendLine(unhandledMsg);
                                }
                                else
                                {
                                    GradingFeatureLinesLogger.Debug(unhandledMsg);
                                }
                            }

                            // Fire the entity-wrapped callback so callers can track per-layer
                            // coverage for single-entity preview scenarios.
                            if (OnEntityWrapped != null && item_layers.Count > 0)
                            {
                                // Reports the drawing layer of the entity; a non-entity object
                                // gives an empty layer name.
                                string layerName = (item_current_object as Entity)?.Layer ?? string.Empty;
                                // One callback is fired per mapped JSON name, even when the item
                                // was logged as unhandled.
                                foreach (string jsonName in item_layers)
                                {
                                    OnEntityWrapped(jsonName, layerName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed item is counted and logged, and the loop goes on with the
                            // next item in the same transaction.
                            _errors++;
                            _logBuffer?.AppendLine($"Could not process the geometry: {_failedEntity} because: {ex.Message}");

                            // Progress is raised again here when the failure falls on a reporting
                            // step, matching the cadence used before the item was opened.
                            if (_processed % PROGRESS_UPDATE_FREQUENCY == 0 ||
                                _processed == _totalToProcess)
                            {
                                OnProcessingProgressed($"Processing items ({_processed} of {_totalToProcess})");
                            }
                        }
                        finally
                        {
                            // Runs for every item, including skipped ones, so per-type totals
                            // cover all the time spent on each type.
                            _itemStopwatch.Stop();
                            long elapsedMs = _itemStopwatch.ElapsedMilliseconds;
                            // Adds to the running total for this type, starting from 0 the first
                            // time the type is seen.
                            _typeElapsedMs[type] = (_typeElapsedMs.TryGetValue(type, out var soFar) ? soFar : 0) + elapsedMs;
                            // Items taking 1000 ms or more get a SLOW mark; FeatureLines add the
                            // last mask, loop and bulge-call figures that CurveProcessor exposes.
                            if (elapsedMs >= 1000)
                            {
                                string slowExtra = type == ObjectClassTypeHelper.ObjectClassType.FeatureLine
                                    ? $" (Build Mask={CurveProcessor.LastBuildMaskMs} Loop={CurveProcessor.LastBuildLoopMs} GetBulge={CurveProcessor.LastBuildBulgeCalls}x)"
                                    : string.Empty;
                                _geoProfiler?.Mark($"SLOW item i={idx} type={type} h={_failedEntity} points={TryGetPointCount(item_current_object)} elapsed={elapsedMs}ms{slowExtra}");
                            }
                        }
                    }

                    transactionContext.Complete();
                }

                // Advanced only after the transaction is completed, so the next chunk starts where
                // this one ended.
                _processingIndex = chunkEnd;

                // The final chunk flushes the log, writes the per-type timing marks, releases the
                // frame and raises ProcessingEnded exactly once.
                if (_processingIndex >= _totalToProcess || _cancel)
                {
                    if (_logBuffer != null && _logBuffer.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(_logBuffer.ToString());
                    }

                    GradingFeatureLinesLogger.Debug($"\nProcessing complete: {_processed} objects processed, {_errors} errors\n");

                    // Diagnostic per-type breakdown.
                    foreach (var kvp in _typeElapsedMs)
                    {
                        _geoProfiler?.Mark($"Geo.TypeTime {kvp.Key}={kvp.Value}ms");
                    }

                    if (_dispatcherFrame != null)
                    {
                        _dispatcherFrame.Continue = false;
                    }
                    OnProcessingEnded();
                    return;
                }

                // Queues the next chunk instead of looping, which gives the message pump a turn
                // between chunks.
                Dispatcher.CurrentDispatcher.BeginInvoke(ChunkPriority, new Action(ProcessNextChunk));
            }
            catch (Exception ex)
            {
                // A failure outside per-item handling ends the whole run; the frame is still
                // released so that Execute can return.
                GradingFeatureLinesLogger.Debug($"Processing failed in chunk: {ex.Message}\nAt entity: {_failedEntity}\n{ex.StackTrace}\n");
                if (_dispatcherFrame != null)
                {
                    _dispatcherFrame.Continue = false;
                }
                OnProcessingEnded();
            }
        }

        #endregion

        #region Protected Event Raiser Methods
        /// <summary>
        /// Raises the processing-started event.
        /// </summary>
        /// <param name="description">The description of the process.</param>
        /// <param name="loopCount">The number of items to process.</param>
        /// <param name="canStop">Whether the process can be stopped.</param>
        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            // Passes the loop count and the canStop flag through unchanged to the event args.
            var eventArgs = new LongProcessStartedEventArgs(description, loopCount, canStop);
            ProcessingStarted?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Raises the processing-progressed event and records a cancel request.
        /// </summary>
        /// <param name="progressDescription">The progress description.</param>
        public void OnProcessingProgressed(string progressDescription)
        {
            // Listeners can set Cancel on the args; the flag is read after all handlers have run.
            var eventArgs = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, eventArgs);

            if (eventArgs.Cancel)
            {
                // Cancellation is only ever switched on here, never off; later progress events
                // leave it set.
                _cancel = true;
            }
        }

        /// <summary>
        /// Raises the processing-ended event.
        /// </summary>
        public void OnProcessingEnded()
        {
            // This can be raised by more than one path of a run, so listeners should tolerate it
            // being called again.
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Depends only on the ids collected at construction, not on layers or cancellation.
        /// </summary>
        public bool CanRun()
        {
            return _allObjectIds != null && _allObjectIds.Count > 0;
        }

        /// <summary>
        /// Used only for SLOW diagnostics. It returns -1 for unsupported types or when reading the
        /// object fails, so a logging helper never throws.
        /// </summary>
        private static int TryGetPointCount(DBObject obj)
        {
            try
            {
                switch (obj)
                {
                    case Autodesk.AutoCAD.DatabaseServices.Polyline hpl:
                        return hpl.NumberOfVertices;
                    case Autodesk.AutoCAD.DatabaseServices.Polyline3d hpl3d:
                    {
                        int count = 0;
                        // 3D and 2D polylines are counted by enumerating their vertex ids, since
                        // only ids are enumerated here.
                        foreach (ObjectId v in hpl3d)
                        {
                            count++;
                        }
                        return count;
                    }
                    case Autodesk.AutoCAD.DatabaseServices.Polyline2d hpl2d:
                    {
                        int count = 0;
                        foreach (ObjectId v in hpl2d)
                        {
                            count++;
                        }
                        return count;
                    }
                    case Autodesk.Civil.DatabaseServices.FeatureLine fl:
                    {
                        // The returned point collection is disposed by the using block; a null
                        // collection gives -1.
                        using (var pts = fl.GetPoints(Autodesk.Civil.FeatureLinePointType.ElevationPoint))
                        {
                            return pts?.Count ?? -1;
                        }
                    }
                    default:
                        return -1;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return -1; }
            catch (ObjectDisposedException) { return -1; }
            catch (InvalidOperationException) { return -1; }
        }

        /// <summary>
        /// Processes the corridors whose processing was deferred.
        /// </summary>
        public void ProcessDeferredCorridors(Action<int, int> onProgress = null, Func<bool> checkCancel = null)
        {
            // Does nothing unless the constructor was told to defer, so corridors are never
            // processed twice.
            if (!_deferCorridorProcessing)
                return;

            // Fetch corridor IDs
            GetAllCorridors();

            var corridorIds = _corridorIds;
            if (corridorIds == null || corridorIds.Count == 0)
                return;

            var validIds = corridorIds.Where(id => id.IsValid && !id.IsErased && !id.IsNull).ToList();
            int total = validIds.Count;
            onProgress?.Invoke(0, total);
            // Yields once before the loop so the progress UI can paint its 0-of-total state.
            ProgressUiHelper.YieldToUi(); // flush form paint if we were invoked inside a command frame

            for (int i = 0; i < validIds.Count; i++)
            {
                // Cancellation is checked before each corridor; the corridors handled so far keep
                // their edges.
                if (checkCancel != null && checkCancel.Invoke())
                    break;
                // Progress reports i + 1 before the corridor is processed. For example, 45
                // corridors yield the UI after corridors 20, 40 and 45.
                onProgress?.Invoke(i + 1, total);
                // Yield to the UI every 20 corridors and on the last one.
                if ((i + 1) % 20 == 0 || i + 1 == total)
                    ProgressUiHelper.YieldToUi();

                ObjectId corridorId = validIds[i];
                try
                {
                    // One transaction per corridor, so one failure only loses that corridor.
                    using (var transactionContext = TransactionContext.StartTransaction(_doc, nameof(ProcessDeferredCorridors)))
                    {
                        // The transaction is read from the document's top transaction rather than
                        // from the context; when there is none, the corridor is skipped.
                        Transaction trans = _doc?.Database?.TransactionManager?.TopTransaction;
                        if (trans == null)
                        {
                            transactionContext.Complete();
                            continue;
                        }

                        // An id that does not open as a Corridor is skipped after completing the
                        // context.
                        var corridor = trans.GetObject(corridorId, OpenMode.ForRead) as Corridor;
                        if (corridor == null)
                        {
                            transactionContext.Complete();
                            continue;
                        }

                        // A JSON name mapped for the corridor's object type selects name-specific
                        // processing; otherwise the generic path runs with a progress callback.
                        string scannedJsonFileName = LayerManager.GetJsonFileNameByObjectType(_layerNames, corridor);
                        if (!string.IsNullOrEmpty(scannedJsonFileName))
                        {
                            CorridorProcessor.ProcessCorridorJsonName(corridor, _edges, scannedJsonFileName);
                        }
                        else
                        {
                            // The callback runs inside this iteration, so it reports the current i
                            // and keeps the UI responsive during a long corridor.
                            CorridorProcessor.ProcessCorridor(corridor, _edges, () =>
                            {
                                onProgress?.Invoke(i + 1, total);
                                // Keep the progress UI responsive during long corridor processing.
                                ProgressUiHelper.YieldToUi();
                            });
                        }

                        transactionContext.Complete();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged per corridor and the loop continues with the next one.
                    GradingFeatureLinesLogger.Debug($"\nWarning: Failed to process corridor {validIds[i].Handle}: {ex.Message}\n");
                }
            }

            // Set after the loop in every case, including cancellation and failed corridors; only
            // the early returns above leave it unchanged.
            HasProcessedCorridors = true;
        }

        #region IDisposable Support
        /// <summary>
        /// Clears the instance lists and the lookup once, guarded by disposedValue, then always
        /// calls the base Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Clean up managed resources here
                    _allObjectIds?.Clear();
                    AlignmentIds?.Clear();
                    _attributesByHandle?.Clear();
                    _flatWorkList?.Clear();
                }

                disposedValue = true;
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
