/*
 * Keeps one FlagContainer per issue ID and watches each flag's drawing object so that an undo
 * which brings back an erased flag can be rebuilt into a container. CreateFlag and
 * RegisterExistingFlag put a container in _flags and attach Modified and Erased handlers to the
 * flag object. An erase snapshots the container into _deletedFlagMap. A later Modified event on
 * the same object while it is no longer erased moves that snapshot into _pendingRestores, and
 * TakePendingRestores turns the queue into new containers and event args for its caller. Removal
 * goes through the container, asynchronously or inline on the current thread; a map entry is
 * dropped only after deletion succeeds, and the bulk inline clears keep every reference when the
 * combined erase result is incomplete.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Resolvers;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Keeps track of review flags by issue ID and tracks erased flags for restoration after undo
    /// </summary>
    public class FlagManager : IDisposable
    {
        /// <summary>
        /// Issue ID to container. A later registration for the same issue overwrites the earlier
        /// entry. Each single dictionary call is atomic, but the check-then-act sequences in this
        /// class span several calls.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, FlagContainer> _flags = 
            new System.Collections.Concurrent.ConcurrentDictionary<string, FlagContainer>();

        /// <summary>
        /// Snapshots of erased flag objects, keyed by ObjectId and written by HandleFlagErased. An
        /// entry leaves when a Modified event arrives for that object while it is not erased, or
        /// when the full-clear paths empty the map.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<ObjectId, FlagRestoreInfo> _deletedFlagMap = 
            new System.Collections.Concurrent.ConcurrentDictionary<ObjectId, FlagRestoreInfo>();

        /// <summary>
        /// Restores that were detected but not yet turned into containers. HandleFlagModified fills
        /// this map and TakePendingRestores drains it.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<ObjectId, FlagRestoreInfo> _pendingRestores = 
            new System.Collections.Concurrent.ConcurrentDictionary<ObjectId, FlagRestoreInfo>();

        /// <summary>
        /// Shared logger instance; every operation and error in this class is written through it.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Set in Dispose's finally block, so the instance counts as disposed even when its cleanup
        /// throws or leaves flags behind.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Registers an existing flag with the FlagManager (used when restoring from Data Shortcuts)
        /// </summary>
        public bool RegisterExistingFlag(string issueId, string flagId, Point3d position, 
            string edgeWrapperHandleId = null, Point3d? edgeEndpoint = null)
        {
            // Most public members start with this guard and throw once Dispose has run.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            // Only exceptions thrown here turn into false. SetupFlagEventHandlers catches its own
            // errors and returns quietly when the handle cannot be resolved, so true can come back
            // with no event handlers attached.
            try
            {
                // The existing flag's text is not known here, so the container carries none; the
                // issue ID is not the flag's text.
                var flagContainer = new FlagContainer(null, position, edgeWrapperHandleId, edgeEndpoint);
                // The container is handed the existing handle instead of drawing a new flag.
                flagContainer.SetRestoredIds(flagId, null);

                // Register with manager for future reference and persistence
                _flags[issueId] = flagContainer;

                // Set up event handlers to detect when flag geometry/text is restored via undo
                SetupFlagEventHandlers(flagId, null, issueId, flagContainer);

                _logger.LogOperation("FlagManager.RegisterExistingFlag", "Registered existing flag with FlagManager", new Dictionary<string, object>
                {
                    ["IssueId"] = issueId,
                    ["FlagId"] = flagId,
                    ["EdgeId"] = edgeWrapperHandleId ?? "null",
                    ["Position"] = position.ToString()
                });

                // True means the container is registered. It does not mean the restore-detection
                // handlers were hooked.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("FlagManager.RegisterExistingFlag", "Error registering existing flag", ex, new Dictionary<string, object>
                {
                    ["IssueId"] = issueId,
                    ["FlagId"] = flagId
                });
                return false;
            }
        }

        /// <summary>
        /// Creates a new flag and registers it with the manager
        /// </summary>
        public FlagCreationResult CreateFlag(string issueId, string text, Point3d position,
            string edgeWrapperHandleId = null, Point3d? edgeEndpoint = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                // Unlike RegisterExistingFlag, this container gets the text and draws a new flag
                // through CreateFlag instead of adopting an existing handle.
                var flagContainer = new FlagContainer(text, position, edgeWrapperHandleId, edgeEndpoint);
                var creationResult = flagContainer.CreateFlag();

                // On failure nothing is registered: any container already stored for this issue
                // stays in place, and the caller gets the container's own failure result.
                if (creationResult.Success)
                {
                    // Replace any container already registered for this issue
                    _flags[issueId] = flagContainer;

                    // Set up event handlers to detect when flag geometry/text is restored via undo
                    SetupFlagEventHandlers(creationResult.FlagId, null, issueId, flagContainer);

                    _logger.LogOperation("FlagManager.CreateFlag", "Flag container created and registered", new Dictionary<string, object>
                    {
                        ["IssueId"] = issueId,
                        ["FlagId"] = creationResult.FlagId
                    });
                }

                return creationResult;
            }
            catch (Exception ex)
            {
                _logger.LogError("FlagManager.CreateFlag", "Error creating managed flag", ex, null);
                // An exception is turned into a failed result carrying the exception message
                // instead of propagating.
                return new FlagCreationResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Sets up modified/erased event handlers for the flag geometry
        /// </summary>
        private void SetupFlagEventHandlers(string flagId, string textId, string issueId, FlagContainer flagContainer)
        {
            // Both callers pass null for textId, so only the flag object itself gets handlers.
            if (string.IsNullOrEmpty(flagId))
                return;

            // Convert flag ID to ObjectId
            if (!ObjectHelpers.TryGetObjectIdFromHandle(flagId, out var flagObjectId) || 
                !flagObjectId.IsValid || flagObjectId.IsErased)
                return;

            try
            {
                // The handle resolved above is opened through the active document's transaction
                // manager. A null document or database means no handlers are attached.
                var document = DocumentManager.ActiveDocument;
                if (document?.Database == null)
                    return;

                // If a transaction is already open, the object is opened inside the caller's
                // transaction and no new transaction is started. Otherwise a short transaction is
                // started just for the hookup.
                bool hasExistingTransaction = document.TransactionManager.TopTransaction != null;
                bool eventsRegistered = false;
                
                if (hasExistingTransaction)
                {
                    eventsRegistered = RegisterFlagEvents(document.TransactionManager.TopTransaction, flagObjectId);
                }
                else
                {
                    // Complete is called on both exits from this block: the early return when no
                    // top transaction exists and the normal path.
                    using (var ctx = TransactionContext.StartTransaction(document, "SetupFlagEventHandlers"))
                    {
                        var tr = document.Database.TransactionManager.TopTransaction;
                        // When the context produced no top transaction, the hookup is skipped but
                        // the context is still completed before returning.
                        if (tr == null)
                        {
                            ctx.Complete();
                            return;
                        }

                        eventsRegistered = RegisterFlagEvents(tr, flagObjectId);
                        ctx.Complete();
                    }
                }

                if (eventsRegistered)
                {
                    _logger.LogOperation("FlagManager.SetupFlagEventHandlers", "Event handlers registered for flag restoration detection", new Dictionary<string, object>
                    {
                        ["IssueId"] = issueId,
                        ["FlagId"] = flagId
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("FlagManager.SetupFlagEventHandlers", "Error setting up flag event handlers", ex, new Dictionary<string, object>
                {
                    ["IssueId"] = issueId,
                    ["FlagId"] = flagId
                });
            }

            // Local function. It captures issueId and flagContainer from the enclosing call, so
            // the handlers keep the container that was current at registration time.
            bool RegisterFlagEvents(Transaction tr, ObjectId id)
            {
                // Opened for read with openErased false and forceOpenOnLockedLayer true. Opening
                // an erased object throws, and the outer catch logs that. The null and IsErased
                // check below returns false for anything that still gets through.
                var dbObject = tr.GetObject(id, OpenMode.ForRead, false, true);
                if (dbObject == null || dbObject.IsErased)
                    return false;

                // Both handlers always pass true for isFlagGeometry. Each call adds a fresh pair
                // of anonymous handlers to the object.
                dbObject.Modified += (sender, e) => HandleFlagModified(sender, issueId, flagContainer, true);
                dbObject.Erased += (sender, e) => HandleFlagErased(sender, issueId, flagContainer, true);
                return true;
            }
        }

        /// <summary>
        /// Handles flag modified events
        /// </summary>
        private void HandleFlagModified(object sender, string issueId, FlagContainer flagContainer, bool isFlagGeometry)
        {
            try
            {
                // Events from anything that is not a DBObject are ignored.
                if (sender is not DBObject dbObject)
                    return;

                // This could be a restoration (undo) event
                // Check if this object was previously tracked as deleted
                if (!dbObject.IsErased && _deletedFlagMap.TryRemove(dbObject.ObjectId, out var restoreInfo))
                {
                    // Queue the restored flag; the queue is drained later through TakePendingRestores.
                    _pendingRestores[dbObject.ObjectId] = restoreInfo;

                    // A crash breadcrumb is recorded for each queued restore so the undo path can
                    // be traced.
                    CadCommandGate.RecordCrashBreadcrumb(
                        "flag-undo-restore-recorded",
                        null,
                        operation: "FlagManager.HandleFlagModified",
                        outcome: "recorded",
                        new Dictionary<string, object>
                        {
                            ["flagHandle"] = restoreInfo.FlagId,
                            ["issueId"] = issueId ?? string.Empty,
                        });

                    // The restore is only queued here. Nothing is rebuilt until a caller drains
                    // the queue with TakePendingRestores.
                    _logger.LogOperation("FlagManager.HandleFlagModifiedAsync", "Flag component restored via undo detected; queued until the command ends", new Dictionary<string, object>
                    {
                        ["ObjectId"] = dbObject.ObjectId.Handle.Value,
                        ["IssueId"] = issueId,
                        ["IsGeometry"] = isFlagGeometry,
                        ["EventType"] = "Restored"
                    });
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so this handler never throws back into
                // the object's event.
                _logger.LogError("FlagManager.HandleFlagModifiedAsync", "Error handling flag modified event", ex);
            }
        }


        /// <summary>
        /// Handles flag erased events
        /// </summary>
        private void HandleFlagErased(object sender, string issueId, FlagContainer flagContainer, bool isFlagGeometry)
        {
            try
            {
                // The snapshot uses the container captured when the handler was attached. Its
                // text, position, edge handle and endpoint are what TakePendingRestores will
                // rebuild from.
                if (sender is not DBObject dbObject)
                    return;

                // Track the deleted flag for potential restoration
                var restoreInfo = new FlagRestoreInfo
                {
                    IssueId = issueId,
                    FlagId = dbObject.ObjectId.Handle.ToString(),
                    TextId = null,
                    Text = flagContainer.Text,
                    Position = flagContainer.Position,
                    EdgeWrapperHandleId = flagContainer.EdgeWrapperHandleId,
                    EdgeEndpoint = flagContainer.EdgeEndpoint
                };

                // Overwrites any earlier record for the same object. FlagId is this object's
                // handle string, so a restore points back at the same handle.
                _deletedFlagMap[dbObject.ObjectId] = restoreInfo;

                // No replacement is created here; the erase is only recorded.
                CadCommandGate.RecordCrashBreadcrumb(
                    "flag-undo-erase-tracked",
                    null,
                    operation: "FlagManager.HandleFlagErased",
                    outcome: "tracked",
                    new Dictionary<string, object>
                    {
                        ["flagHandle"] = restoreInfo.FlagId,
                        ["issueId"] = issueId ?? string.Empty,
                    });

                _logger.LogOperation("FlagManager.HandleFlagErasedAsync", "Flag component deletion tracked for restoration", new Dictionary<string, object>
                {
                    ["ObjectId"] = dbObject.ObjectId.Handle.Value,
                    ["IssueId"] = issueId,
                    ["IsGeometry"] = isFlagGeometry
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("FlagManager.HandleFlagErasedAsync", "Error handling flag erased event", ex);
            }
        }


        /// <summary>
        /// Turns queued undo restores into fresh containers and returns one event args per restored
        /// flag. Unlike the other public members, it returns an empty list after Dispose instead of
        /// throwing.
        /// </summary>
        public IReadOnlyList<FlagUndoRestoredEventArgs> TakePendingRestores()
        {
            var restored = new List<FlagUndoRestoredEventArgs>();

            if (_disposed)
            {
                return restored;
            }

            // The count is taken before draining, for the summary breadcrumb below. Entries queued
            // during the loop can make it differ from what was actually processed.
            int pendingCandidates = _pendingRestores.Count;
            // The keys are copied first, so entries added while this loop runs are left for the
            // next call.
            foreach (var objectId in _pendingRestores.Keys.ToList())
            {
                // An entry that another caller already took, or whose object is invalid or erased
                // again, is skipped. If this call removed it, it leaves the queue without being
                // put back anywhere.
                if (!_pendingRestores.TryRemove(objectId, out var restoreInfo) || !objectId.IsValid || objectId.IsErased)
                {
                    CadCommandGate.RecordCrashBreadcrumb(
                        "flag-undo-restore-skipped",
                        null,
                        operation: "FlagManager.TakePendingRestores",
                        outcome: "skipped",
                        new Dictionary<string, object>
                        {
                            ["flagHandle"] = objectId.Handle.ToString(),
                            ["isErased"] = objectId.IsErased,
                        });
                    continue;
                }

                // The container is rebuilt from the snapshot, then given the existing handle so it
                // adopts the restored object instead of drawing a new one.
                var flagContainer = new FlagContainer(
                    restoreInfo.Text,
                    restoreInfo.Position,
                    restoreInfo.EdgeWrapperHandleId,
                    restoreInfo.EdgeEndpoint);

                flagContainer.SetRestoredIds(restoreInfo.FlagId, null);
                // Replaces whatever container is registered for the issue at this point. No event
                // handlers are attached here.
                _flags[restoreInfo.IssueId] = flagContainer;

                // The caller gets the issue, handle and edge handle for each restored flag and
                // decides how to react.
                restored.Add(new FlagUndoRestoredEventArgs
                {
                    IssueId = restoreInfo.IssueId,
                    FlagId = restoreInfo.FlagId,
                    EdgeWrapperHandleId = restoreInfo.EdgeWrapperHandleId
                });

                _logger.LogOperation("FlagManager.TakePendingRestores", "Flag container restored after undo", new Dictionary<string, object>
                {
                    ["IssueId"] = restoreInfo.IssueId,
                    ["FlagId"] = restoreInfo.FlagId
                });
            }

            // The summary breadcrumb also reports how many erase records are still waiting for a
            // restore.
            CadCommandGate.RecordCrashBreadcrumb(
                "flag-undo-restores-taken",
                null,
                operation: "FlagManager.TakePendingRestores",
                outcome: "taken",
                new Dictionary<string, object>
                {
                    ["pending"] = pendingCandidates,
                    ["restored"] = restored.Count,
                    ["deletedTracked"] = _deletedFlagMap.Count
                });

            return restored;
        }

        /// <summary>
        /// Removes a flag by issue ID
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RemoveFlag(
            string issueId,
            Action beforeEraseCallback = null,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            bool executeInlineOnCurrentThread = false)
        {
            // The inline branch is taken before the disposed guard below; RemoveFlagInline applies
            // the same guard itself.
            if (executeInlineOnCurrentThread)
            {
                return RemoveFlagInline(issueId, beforeEraseCallback, traceObserver, traceMetadata);
            }

            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                // A missing issue is treated as already removed and returns true after tracing
                // "not_found".
                if (_flags.TryGetValue(issueId, out var flag))
                {
                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_lookup_complete",
                        durationMs: null,
                        outcome: "found",
                        exception: null,
                        metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["has_flag_container"] = true
                        }));

                    var removeStopwatch = Stopwatch.StartNew();
                    // executeInlineOnCurrentThread is always false by this point, because true
                    // returned above.
                    var result = await flag.DeleteFlag(beforeEraseCallback, traceObserver, traceMetadata, executeInlineOnCurrentThread);
                    removeStopwatch.Stop();
                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_remove_complete",
                        durationMs: removeStopwatch.ElapsedMilliseconds,
                        outcome: result.Success ? "completed" : "failed",
                        exception: null,
                        metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["success"] = result.Success
                        }));

                    // On failure the container stays registered, so a later call can retry the
                    // same issue.
                    if (result.Success)
                    {
                        var referenceStopwatch = Stopwatch.StartNew();
                        // Drops the entry only if it is still this container. A replacement
                        // registered for the same issue during the await is left alone.
                        RemoveFlagContainerReference(issueId, flag);
                        referenceStopwatch.Stop();
                        traceObserver?.Invoke(
                            "flag_cleanup_flag_manager_reference_remove_complete",
                            durationMs: referenceStopwatch.ElapsedMilliseconds,
                            outcome: "completed",
                            exception: null,
                            metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                            {
                                ["issue_id"] = issueId ?? string.Empty
                            }));
                    }

                    var logStopwatch = Stopwatch.StartNew();
                    // The log entry is written whether deletion succeeded or failed; the outcome
                    // is in the Success field.
                    _logger.LogOperation("FlagManager.RemoveFlag", "Flag container removed and erased atomically", new Dictionary<string, object>
                    {
                        ["IssueId"] = issueId,
                        ["Success"] = result.Success
                    });
                    logStopwatch.Stop();
                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_success_log_complete",
                        durationMs: logStopwatch.ElapsedMilliseconds,
                        outcome: "completed",
                        exception: null,
                        metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["success"] = result.Success
                        }));
                    return result.Success;
                }

                traceObserver?.Invoke(
                    "flag_cleanup_flag_manager_lookup_complete",
                    durationMs: null,
                    outcome: "not_found",
                    exception: null,
                    metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                    {
                        ["issue_id"] = issueId ?? string.Empty,
                        ["has_flag_container"] = false
                    }));
                return true; // No flag to remove
            }
            catch (Exception ex)
            {
                // The fault trace gets the caller's metadata unmerged, without the issue_id extra.
                traceObserver?.Invoke(
                    "flag_cleanup_flag_manager_fault",
                    durationMs: null,
                    outcome: "faulted",
                    exception: ex,
                    metadata: traceMetadata);
                _logger.LogError("FlagManager.RemoveFlag", "Error removing managed flag", ex, null);
                return false;
            }
        }

        /// <summary>
        /// Synchronous counterpart of RemoveFlag. It follows the same lookup, delete,
        /// drop-reference order, but calls DeleteFlagInline, and its traces carry execution_mode
        /// "inline_sync".
        /// </summary>
        public bool RemoveFlagInline(
            string issueId,
            Action beforeEraseCallback = null,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                // As in RemoveFlag, a missing issue ends in the "not_found" trace and returns
                // true.
                if (_flags.TryGetValue(issueId, out var flag))
                {
                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_lookup_complete",
                        durationMs: null,
                        outcome: "found",
                        exception: null,
                        metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["has_flag_container"] = true,
                            ["execution_mode"] = "inline_sync"
                        }));

                    var removeStopwatch = Stopwatch.StartNew();
                    // Runs on the calling thread, so the time traced below covers the whole
                    // deletion rather than an awaited task.
                    var result = flag.DeleteFlagInline(beforeEraseCallback, traceObserver, traceMetadata);
                    removeStopwatch.Stop();
                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_remove_complete",
                        durationMs: removeStopwatch.ElapsedMilliseconds,
                        outcome: result.Success ? "completed" : "failed",
                        exception: null,
                        metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["success"] = result.Success,
                            ["execution_mode"] = "inline_sync"
                        }));

                    // The container reference is released only when the inline delete reports
                    // success.
                    if (result.Success)
                    {
                        var referenceStopwatch = Stopwatch.StartNew();
                        // Same identity check as the async path: a replacement registered for this
                        // issue is not touched.
                        RemoveFlagContainerReference(issueId, flag);
                        referenceStopwatch.Stop();
                        traceObserver?.Invoke(
                            "flag_cleanup_flag_manager_reference_remove_complete",
                            durationMs: referenceStopwatch.ElapsedMilliseconds,
                            outcome: "completed",
                            exception: null,
                            metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                            {
                                ["issue_id"] = issueId ?? string.Empty
                            }));
                    }

                    var logStopwatch = Stopwatch.StartNew();
                    _logger.LogOperation("FlagManager.RemoveFlagInline", "Flag container removed and erased atomically on the current application thread", new Dictionary<string, object>
                    {
                        ["IssueId"] = issueId,
                        ["Success"] = result.Success
                    });
                    logStopwatch.Stop();
                    traceObserver?.Invoke(
                        "flag_cleanup_flag_manager_success_log_complete",
                        durationMs: logStopwatch.ElapsedMilliseconds,
                        outcome: "completed",
                        exception: null,
                        metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["success"] = result.Success
                        }));
                    return result.Success;
                }

                traceObserver?.Invoke(
                    "flag_cleanup_flag_manager_lookup_complete",
                    durationMs: null,
                    outcome: "not_found",
                    exception: null,
                    metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                    {
                        ["issue_id"] = issueId ?? string.Empty,
                        ["has_flag_container"] = false,
                        ["execution_mode"] = "inline_sync"
                    }));
                return true;
            }
            catch (Exception ex)
            {
                traceObserver?.Invoke(
                    "flag_cleanup_flag_manager_fault",
                    durationMs: null,
                    outcome: "faulted",
                    exception: ex,
                    metadata: traceMetadata);
                // An exception is traced and logged, and false is returned instead of the
                // exception propagating.
                _logger.LogError("FlagManager.RemoveFlagInline", "Error removing managed flag", ex, null);
                return false;
            }
        }

        /// <summary>
        /// Combines the caller's trace metadata with per-event extras and returns null when both
        /// are null or empty.
        /// </summary>
        private static Dictionary<string, object> MergeTraceMetadata(
            Dictionary<string, object> baseMetadata,
            Dictionary<string, object> extras)
        {
            if ((baseMetadata == null || baseMetadata.Count == 0) &&
                (extras == null || extras.Count == 0))
            {
                return null;
            }

            // Keys are compared case-insensitively and extras are written last, so they win. Base
            // {"Issue_Id":"A"} plus extras {"issue_id":"B"} gives one entry with the stored key
            // "Issue_Id" and the value "B".
            var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (baseMetadata != null)
            {
                foreach (var entry in baseMetadata)
                {
                    merged[entry.Key] = entry.Value;
                }
            }

            if (extras != null)
            {
                foreach (var entry in extras)
                {
                    merged[entry.Key] = entry.Value;
                }
            }

            return merged;
        }

        /// <summary>
        /// Gets a flag container by issue ID
        /// </summary>
        public FlagContainer GetFlag(string issueId)
        {
            // Returns null when no container is registered for the issue.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            _flags.TryGetValue(issueId, out var flag);
            return flag;
        }

        /// <summary>
        /// Updates flag position if edge endpoint changes
        /// </summary>
        public bool UpdateFlagPosition(string issueId, Point3d newPosition, Point3d? newEdgeEndpoint = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            // An unknown issue gives false. Otherwise the container's result decides.
            if (_flags.TryGetValue(issueId, out var flag))
            {
                var result = flag.UpdatePosition(newPosition, newEdgeEndpoint);
                return result.Success;
            }

            return false;
        }

        /// <summary>
        /// Updates flag text
        /// </summary>
        public bool UpdateFlagText(string issueId, string newText)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            // An unknown issue gives false; otherwise the container's UpdateText result is
            // returned.
            if (_flags.TryGetValue(issueId, out var flag))
            {
                var result = flag.UpdateText(newText);
                return result.Success;
            }

            return false;
        }

        /// <summary>
        /// Updates flag position based on edge endpoint change
        /// </summary>
        public bool UpdateFlagFromEdgeChange(string issueId, Point3d newEndpoint)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            // An unknown issue gives false; otherwise the container applies the new endpoint and
            // its result is returned.
            if (_flags.TryGetValue(issueId, out var flag))
            {
                var result = flag.UpdateFromEdgeChange(newEndpoint);
                return result.Success;
            }

            return false;
        }

        /// <summary>
        /// Cleans up any flags that have become invalid
        /// </summary>
        public int CleanupInvalidFlags()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            // Works in two passes: invalid keys are collected first, then removed. Only references
            // are dropped; nothing is erased from the drawing.
            int cleanedUp = 0;
            var invalidFlags = new List<string>();

            // Find invalid flags
            foreach (var kvp in _flags)
            {
                if (!kvp.Value.IsValid())
                {
                    invalidFlags.Add(kvp.Key);
                }
            }

            // Remove invalid flags
            foreach (var flagId in invalidFlags)
            {
                // Counts only keys that were actually removed, so a key that was already gone is
                // not counted.
                if (_flags.TryRemove(flagId, out _))
                {
                    cleanedUp++;
                }
            }

            if (cleanedUp > 0)
            {
                _logger.LogOperation("FlagManager.CleanupInvalidFlags", "Cleaned up invalid flag containers", new Dictionary<string, object>
                {
                    ["CleanedUp"] = cleanedUp
                });
            }

            return cleanedUp;
        }

        /// <summary>
        /// Cleans up flags associated with a specific edge when the edge is removed
        /// </summary>
        public async Task<int> CleanupFlagsForEdge(string edgeId)
        {
            // Deletes, one at a time, every container whose edge handle equals edgeId, and returns
            // how many deletions succeeded.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            try
            {
                var flagsToRemove = new List<string>();
                int removedCount = 0;

                // Find all flags associated with this edge
                foreach (var kvp in _flags)
                {
                    var flagContainer = kvp.Value;
                    // Ordinal string equality, so a null edgeId matches containers that were
                    // registered without an edge.
                    if (flagContainer.EdgeWrapperHandleId == edgeId)
                    {
                        flagsToRemove.Add(kvp.Key);
                    }
                }

                _logger.LogOperation("FlagManager.CleanupFlagsForEdge", "Found flags to clean up for edge", new Dictionary<string, object>
                {
                    ["EdgeId"] = edgeId,
                    ["FlagsToRemove"] = flagsToRemove.Count,
                    ["FlagIds"] = string.Join(", ", flagsToRemove)
                });

                // Remove the flags one after another
                foreach (var issueId in flagsToRemove)
                {
                    // Looked up again because the entry may have been removed since it was
                    // collected.
                    if (_flags.TryGetValue(issueId, out var flagContainer))
                    {
                        // Each deletion is awaited before the next starts, so flags are removed in
                        // sequence.
                        var success = await flagContainer.DeleteFlag();

                        if (success.Success)
                        {
                            removedCount++;
                            // As elsewhere, the entry is dropped only if it still holds the
                            // container that was deleted.
                            RemoveFlagContainerReference(issueId, flagContainer);
                        }

                        _logger.LogOperation("FlagManager.CleanupFlagsForEdge", "Flag cleanup result", new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeId,
                            ["IssueId"] = issueId,
                            ["Success"] = success.Success,
                            ["ErrorMessage"] = success.TextError ?? "none"
                        });
                    }
                }

                _logger.LogOperation("FlagManager.CleanupFlagsForEdge", "Completed cleanup of flags for edge", new Dictionary<string, object>
                {
                    ["EdgeId"] = edgeId,
                    ["RemovedCount"] = removedCount,
                    ["TotalFound"] = flagsToRemove.Count
                });

                return removedCount;
            }
            catch (Exception ex)
            {
                _logger.LogError("FlagManager.CleanupFlagsForEdge", "Error cleaning up flags for edge", ex, new Dictionary<string, object>
                {
                    ["EdgeId"] = edgeId
                });
                // An exception returns 0 even if some flags were already removed before it was
                // thrown.
                return 0;
            }
        }

        /// <summary>
        /// Removes the entry only when the stored value is the same object as flagContainer. A null
        /// or empty issue ID, or a null container, does nothing.
        /// </summary>
        private void RemoveFlagContainerReference(string issueId, FlagContainer flagContainer)
        {
            if (string.IsNullOrEmpty(issueId) || flagContainer == null)
            {
                return;
            }

            if (_flags.TryGetValue(issueId, out var current) &&
                ReferenceEquals(current, flagContainer))
            {
                _flags.TryRemove(issueId, out _);
            }
        }

        /// <summary>
        /// Clears all managed flags
        /// </summary>
        public async Task ClearAllFlags()
        {
            // Awaits DeleteFlag for each container in a snapshot and ignores the results. It then
            // clears the whole map, including any entry added during the awaits. The undo maps are
            // left as they are.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            var flagsCopy = _flags.ToList();

            foreach (var kvp in flagsCopy)
            {
                var result = await kvp.Value.DeleteFlag();
            }

            _flags.Clear();

            _logger.LogOperation("FlagManager.ClearAllFlags", "All flags cleared", new Dictionary<string, object>
            {
                ["ClearedCount"] = flagsCopy.Count
            });
        }

        /// <summary>
        /// Erases every managed flag's objects in one inline erase and returns the number of
        /// containers forgotten. It returns 0 when there are none or when the erase is incomplete.
        /// </summary>
        public int ClearAllFlagsInline(Action beforeEraseCallback = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            var flagsCopy = _flags.ToList();
            if (flagsCopy.Count == 0)
            {
                return 0;
            }

            // Collects the component handles of all containers, drops blanks, and removes
            // duplicates without regard to case, so a shared handle is erased once.
            var flagIds = flagsCopy
                .SelectMany(kvp => kvp.Value?.GetComponentIds() ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // When no container has any handles, there is nothing to erase, so the containers are
            // only marked and all three maps are cleared.
            if (flagIds.Count == 0)
            {
                foreach (var kvp in flagsCopy)
                {
                    kvp.Value?.MarkDeletedAfterExternalErase();
                }

                _flags.Clear();
                _deletedFlagMap.Clear();
                _pendingRestores.Clear();
                return flagsCopy.Count;
            }

            LORDETEC.Civil3D.Common.Resolvers.ObjectEraser.EraseResult eraseResult;
            // Label events for these handles are suppressed only for the duration of the erase;
            // the using block ends the suppression.
            using (LabelObjectEventMonitor.SuppressLabelEventsForHandles(flagIds, "review_flag_manager_clear_all"))
            {
                eraseResult = LORDETEC.Civil3D.Common.Resolvers.ObjectEraser.EraseObjectsInline(flagIds, beforeEraseCallback);
            }

            // If the result is incomplete, the containers and undo maps are all kept, so a later
            // call can retry the whole set.
            if (!IsInlineEraseComplete(eraseResult))
            {
                _logger.LogOperation("FlagManager.ClearAllFlagsInline", "Bulk inline flag cleanup failed; retaining manager references for retry", new Dictionary<string, object>
                {
                    ["FlagCount"] = flagsCopy.Count,
                    ["ObjectCount"] = flagIds.Count,
                    ["RequestedObjectCount"] = eraseResult.RequestedObjectCount,
                    ["ResolvedObjectCount"] = eraseResult.ResolvedObjectCount,
                    ["AlreadyErasedObjectCount"] = eraseResult.AlreadyErasedObjectCount,
                    ["UnresolvedObjectCount"] = eraseResult.UnresolvedObjectCount,
                    ["ErasedObjectCount"] = eraseResult.ErasedObjectCount,
                    ["FailedObjectCount"] = eraseResult.FailedObjectCount,
                    ["ErrorMessage"] = eraseResult.ErrorMessage ?? "none"
                });
                return 0;
            }

            // Each container is marked after the erase done here rather than by the container
            // itself.
            foreach (var kvp in flagsCopy)
            {
                kvp.Value?.MarkDeletedAfterExternalErase();
            }

            // A full clear also drops the erase records and queued restores, so no undo restore is
            // reported for these flags afterwards.
            _flags.Clear();
            _deletedFlagMap.Clear();
            _pendingRestores.Clear();
            _logger.LogOperation("FlagManager.ClearAllFlagsInline", "All managed flags cleared with one inline erase", new Dictionary<string, object>
            {
                ["FlagCount"] = flagsCopy.Count,
                ["ObjectCount"] = flagIds.Count
            });
            return flagsCopy.Count;
        }

        /// <summary>
        /// Returns true when there was nothing to clear or when anything was cleared. With three
        /// flags and an incomplete erase, clearedCount is 0 and the result is false. With an empty
        /// map, the result is true.
        /// </summary>
        public bool TryClearAllFlagsInline(out int clearedCount, Action beforeEraseCallback = null)
        {
            var hadFlags = !_flags.IsEmpty;
            clearedCount = ClearAllFlagsInline(beforeEraseCallback);
            return !hadFlags || clearedCount > 0;
        }

        /// <summary>
        /// Erases only the given flag objects in one inline erase and forgets only those
        /// flag containers. Anything outside `targets` is untouched.
        /// </summary>
        public bool TryClearFlagsInline(IEnumerable<(string issueId, string flagId)> targets, out int clearedCount, Action beforeEraseCallback = null)
        {
            // Like ClearAllFlagsInline, but only for the given targets. Each target is an issue
            // ID, with a raw flag handle used when the issue is not managed.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            clearedCount = 0;
            // A null or empty targets sequence clears nothing and returns true with clearedCount
            // 0.
            var materialized = (targets ?? Array.Empty<(string, string)>()).ToList();
            if (materialized.Count == 0)
            {
                return true;
            }

            var managed = new List<KeyValuePair<string, FlagContainer>>();
            var flagIds = new List<string>();

            // A managed issue contributes its container's component handles and its own flagId is
            // not used. An unmanaged target falls back to its flagId.
            foreach (var target in materialized)
            {
                if (!string.IsNullOrWhiteSpace(target.issueId) &&
                    _flags.TryGetValue(target.issueId, out var flagContainer) &&
                    flagContainer != null)
                {
                    managed.Add(new KeyValuePair<string, FlagContainer>(target.issueId, flagContainer));
                    flagIds.AddRange(flagContainer.GetComponentIds() ?? Enumerable.Empty<string>());
                }
                else if (!string.IsNullOrWhiteSpace(target.flagId))
                {
                    flagIds.Add(target.flagId);
                }
            }

            // Blank handles are removed and duplicates are dropped without regard to case before
            // the erase.
            flagIds = flagIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no handles left, the erase is skipped, but managed containers are still marked
            // and forgotten below.
            if (flagIds.Count > 0)
            {
                LORDETEC.Civil3D.Common.Resolvers.ObjectEraser.EraseResult eraseResult;
                using (LabelObjectEventMonitor.SuppressLabelEventsForHandles(flagIds, "review_flag_manager_clear_subset"))
                {
                    eraseResult = LORDETEC.Civil3D.Common.Resolvers.ObjectEraser.EraseObjectsInline(flagIds, beforeEraseCallback);
                }

                // An incomplete erase returns false and leaves every managed container registered.
                if (!IsInlineEraseComplete(eraseResult))
                {
                    _logger.LogOperation("FlagManager.TryClearFlagsInline", "Bulk inline subset flag cleanup failed; retaining manager references for retry", new Dictionary<string, object>
                    {
                        ["TargetCount"] = materialized.Count,
                        ["ManagedCount"] = managed.Count,
                        ["ObjectCount"] = flagIds.Count,
                        ["RequestedObjectCount"] = eraseResult.RequestedObjectCount,
                        ["ResolvedObjectCount"] = eraseResult.ResolvedObjectCount,
                        ["AlreadyErasedObjectCount"] = eraseResult.AlreadyErasedObjectCount,
                        ["UnresolvedObjectCount"] = eraseResult.UnresolvedObjectCount,
                        ["ErasedObjectCount"] = eraseResult.ErasedObjectCount,
                        ["FailedObjectCount"] = eraseResult.FailedObjectCount,
                        ["ErrorMessage"] = eraseResult.ErrorMessage ?? "none"
                    });
                    return false;
                }
            }

            foreach (var kvp in managed)
            {
                kvp.Value.MarkDeletedAfterExternalErase();
                // Forgets the container only if the entry still holds it.
                RemoveFlagContainerReference(kvp.Key, kvp.Value);
            }

            // Counts every target, managed or not. With two targets, one managed and one
            // unmanaged, clearedCount is 2 while ManagedCount is 1.
            clearedCount = materialized.Count;
            _logger.LogOperation("FlagManager.TryClearFlagsInline", "Flag subset cleared with one inline erase", new Dictionary<string, object>
            {
                ["TargetCount"] = materialized.Count,
                ["ManagedCount"] = managed.Count,
                ["ObjectCount"] = flagIds.Count
            });
            return true;
        }

        /// <summary>
        /// The erase counts as complete only when it succeeded, nothing was unresolved, and every
        /// requested object was either resolved or already erased, with every resolved object
        /// erased. For example, requested 4, resolved 3, already erased 1 and erased 3 passes;
        /// erased 2 fails.
        /// </summary>
        private static bool IsInlineEraseComplete(LORDETEC.Civil3D.Common.Resolvers.ObjectEraser.EraseResult result)
        {
            return result != null &&
                   result.Success &&
                   result.UnresolvedObjectCount == 0 &&
                   result.RequestedObjectCount == result.ResolvedObjectCount + result.AlreadyErasedObjectCount &&
                   result.ErasedObjectCount == result.ResolvedObjectCount;
        }

        /// <summary>
        /// Gets statistics about managed flags
        /// </summary>
        public (int totalFlags, int validFlags) GetStats()
        {
            // Total counts all containers. Valid counts those whose IsValid returns true.
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            int totalFlags = _flags.Count;
            // While a document is closing or the application is shutting down, IsValid is not
            // called and 0 valid flags is reported.
            if (DocumentManager.IsDocumentCloseOrShutdownInProgress)
            {
                return (totalFlags, 0);
            }

            int validFlags = _flags.Values.Count(f => f.IsValid());

            return (totalFlags, validFlags);
        }

        /// <summary>
        /// Forgets all containers and undo tracking without erasing anything, and returns how many
        /// containers were forgotten.
        /// </summary>
        internal int ClearReferencesAfterDocumentClose()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FlagManager));

            int clearedCount = _flags.Count;
            _flags.Clear();
            _deletedFlagMap.Clear();
            _pendingRestores.Clear();
            return clearedCount;
        }

        /// <summary>
        /// During close or shutdown, references are only dropped. Otherwise flags are erased with
        /// one inline clear. Because _disposed is set in the finally block, flags left behind by an
        /// incomplete erase cannot be retried through this instance.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                try
                {
                    if (DocumentManager.IsDocumentCloseOrShutdownInProgress)
                    {
                        ClearReferencesAfterDocumentClose();
                    }
                    else if (!_flags.IsEmpty)
                    {
                        ClearAllFlagsInline();
                    }

                    // The undo maps are cleared only when no containers remain. After a failed
                    // erase they are kept alongside the remaining flags.
                    if (_flags.IsEmpty)
                    {
                        _deletedFlagMap.Clear();
                        _pendingRestores.Clear();
                    }
                    else
                    {
                        _logger.LogOperation("FlagManager.Dispose", "Managed flags remain after dispose cleanup attempt; retaining references", new Dictionary<string, object>
                        {
                            ["RemainingFlags"] = _flags.Count
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("FlagManager.Dispose", "Error during flag manager disposal", ex, null);
                }
                finally
                {
                    _disposed = true;
                }
            }
        }

        // Helper class for flag restoration information
        private class FlagRestoreInfo
        {
            /// <summary>
            /// Key written back into _flags when the restore is taken.
            /// </summary>
            public string IssueId { get; set; }
            /// <summary>
            /// Handle string of the erased object, which the rebuilt container adopts.
            /// </summary>
            public string FlagId { get; set; }
            /// <summary>
            /// HandleFlagErased always sets this to null.
            /// </summary>
            public string TextId { get; set; }
            public string Text { get; set; }
            /// <summary>
            /// Position copied from the container at erase time; the rebuilt container is created
            /// at this point.
            /// </summary>
            public Point3d Position { get; set; }
            public string EdgeWrapperHandleId { get; set; }
            /// <summary>
            /// Null when the flag was registered without an edge endpoint.
            /// </summary>
            public Point3d? EdgeEndpoint { get; set; }
        }
    }
}
