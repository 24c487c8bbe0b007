/*
 * Erases drawing objects named by handle strings inside one explicit transaction opened under a
 * document lock, reports each stage's timing to an optional trace observer, and returns counts in
 * an EraseResult. Every public entry point that gets a non-empty handle list ends in
 * EraseObjectsCore. The async path runs an optional before-erase callback on the caller's thread
 * and then hands the core to the application thread through a TaskCompletionSource. The inline
 * path runs both the callback and the core synchronously on the caller's thread. The core commits
 * only when every resolved object was erased and aborts otherwise, and the first exception it
 * meets, whether from the body or from cleanup, becomes the reported failure.
 */
using System;

using System.Diagnostics;

using System.Collections.Generic;

using System.Reflection;

using System.Threading;

using System.Threading.Tasks;

using Autodesk.AutoCAD.ApplicationServices.Core;

using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.EditorInput;

using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

using LORDETEC.Civil3D.Common.Helpers;

using LORDETEC.Civil3D.Common.Loggers;

using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Resolvers
{
    /// <summary>
    /// Direct object eraser utility that erases objects by handle inside a managed transaction,
    /// either inline on the calling thread or on the application thread.
    /// </summary>
    public static class ObjectEraser
    {
        /// <summary>
        /// Shared by every method in the class; each entry passes the calling method's name as its
        /// first argument so log lines can be told apart.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Result of an erase operation.
        /// </summary>
        public class EraseResult
        {
            /// <summary>
            /// True only when EraseObjectsCore finished with no exception, every resolved object
            /// was erased and the transaction committed. It is also true when nothing resolved,
            /// because zero of zero erased still counts as complete.
            /// </summary>
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public PromptStatus Status { get; set; }
            /// <summary>
            /// Inside EraseObjectsCore each requested entry lands in exactly one bucket: resolved,
            /// already erased, or unresolved. So Requested = Resolved + AlreadyErased + Unresolved.
            /// All counts stay zero when the method returns before the resolve loop, such as on
            /// empty input or when there is no active document.
            /// </summary>
            public int RequestedObjectCount { get; set; }
            public int ResolvedObjectCount { get; set; }
            public int AlreadyErasedObjectCount { get; set; }
            public int UnresolvedObjectCount { get; set; }
            /// <summary>
            /// Counts Erase calls made inside the transaction. When the transaction is later
            /// aborted because some objects failed, those erasures are rolled back but this count
            /// still reports them.
            /// </summary>
            public int ErasedObjectCount { get; set; }
            /// <summary>
            /// Resolved objects that were not erased, clamped at zero; with 4 resolved and 3 erased
            /// this is 1, and the whole transaction was aborted.
            /// </summary>
            public int FailedObjectCount { get; set; }
        }

        /// <summary>
        /// Erases a single flag object directly without sending AutoCAD erase commands.
        /// </summary>
        /// <param name="objectId">The object handle to erase</param>
        /// <param name="beforeEraseCallback">Optional callback to execute before erasing</param>
        /// <returns>Result indicating success or failure</returns>
        public static Task<EraseResult> EraseFlagAsync(
            string objectId,
            Action beforeEraseCallback = null,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            bool executeInlineOnCurrentThread = false)
        {
            // Rejects a missing handle up front with an already-completed task, before any trace
            // event or log entry, so observers see nothing for this case.
            if (string.IsNullOrEmpty(objectId))
            {
                return Task.FromResult(new EraseResult
                {
                    Success = false,
                    ErrorMessage = "Object ID is null or empty",
                    Status = PromptStatus.Error
                });
            }

            // Wraps the synchronous result in a completed task, so the caller can await it even
            // though all work, including the callback, already ran on the current thread.
            if (executeInlineOnCurrentThread)
            {
                return Task.FromResult(
                    EraseFlagInline(
                        objectId,
                        beforeEraseCallback,
                        traceObserver,
                        traceMetadata));
            }

            // At this point the flag is always false, so EraseObjectsAsync takes its dispatched
            // path for the single handle.
            return EraseObjectsAsync(
                new List<string> { objectId },
                beforeEraseCallback,
                traceObserver,
                traceMetadata,
                executeInlineOnCurrentThread);
        }

        /// <summary>
        /// Erases a single flag object directly on the current thread without sending AutoCAD erase commands.
        /// </summary>
        public static EraseResult EraseFlagInline(
            string objectId,
            Action beforeEraseCallback = null,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null)
        {
            // Same up-front rejection as the async entry point, so neither path reaches the core
            // with a null or empty single handle.
            if (string.IsNullOrEmpty(objectId))
            {
                return new EraseResult
                {
                    Success = false,
                    ErrorMessage = "Object ID is null or empty",
                    Status = PromptStatus.Error
                };
            }

            // The one-element list lets the single-object case share the bulk validation, tracing
            // and transaction logic.
            return EraseObjectsInline(
                new List<string> { objectId },
                beforeEraseCallback,
                traceObserver,
                traceMetadata);
        }

        /// <summary>
        /// Erases multiple objects directly without sending AutoCAD erase commands.
        /// This is the primary API for bulk operations.
        /// </summary>
        /// <param name="objectIds">List of object handles to erase</param>
        /// <param name="beforeEraseCallback">Optional callback to execute before erasing</param>
        /// <returns>Result indicating success or failure</returns>
        public static async Task<EraseResult> EraseObjectsAsync(
            List<string> objectIds,
            Action beforeEraseCallback = null,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null,
            bool executeInlineOnCurrentThread = false)
        {
            // Inline mode is handed to the synchronous implementation before anything else; the
            // rest of this method is the dispatched path.
            if (executeInlineOnCurrentThread)
            {
                return EraseObjectsInline(
                    objectIds,
                    beforeEraseCallback,
                    traceObserver,
                    traceMetadata);
            }

            try
            {
                // The start event and start log are emitted before validation, so an empty or null
                // list still produces a start trace followed by an error result.
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_object_eraser_start",
                    outcome: "started",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["object_count"] = objectIds?.Count ?? 0,
                            ["has_before_erase_callback"] = beforeEraseCallback != null,
                            ["execution_mode"] = executeInlineOnCurrentThread ? "inline" : "application_context"
                        }));

                _logger.LogOperation("ObjectEraser.EraseObjectsAsync", "Starting direct multi-object erase operation", new Dictionary<string, object>
                {
                    ["ObjectCount"] = objectIds?.Count ?? 0,
                    ["ObjectIds"] = string.Join(", ", objectIds ?? new List<string>()),
                    ["HasBeforeEraseCallback"] = beforeEraseCallback != null
                });

                // A null or empty list returns an error result without dispatching to the
                // application thread or touching the document.
                if (objectIds == null || objectIds.Count == 0)
                {
                    return new EraseResult
                    {
                        Success = false,
                        ErrorMessage = "No object IDs provided",
                        Status = PromptStatus.Error
                    };
                }

                // Execute before-erase callback if provided
                if (beforeEraseCallback != null)
                {
                    // The callback runs here on the calling thread before the erase is dispatched,
                    // so any state it sets up is in place before the core starts.
                    var callbackStopwatch = Stopwatch.StartNew();
                    try
                    {
                        _logger.LogOperation("ObjectEraser.EraseObjectsAsync", "Executing before-erase callback");
                        // A failing callback is traced and logged but does not cancel the erase;
                        // the objects are still erased afterwards.
                        beforeEraseCallback();
                        callbackStopwatch.Stop();
                        EmitTrace(
                            traceObserver,
                            "flag_cleanup_before_erase_callback_complete",
                            callbackStopwatch.ElapsedMilliseconds,
                            "completed",
                            metadata: traceMetadata);
                    }
                    catch (Exception ex)
                    {
                        callbackStopwatch.Stop();
                        // Fatal exception kinds are rethrown out of this catch instead of being
                        // treated as a callback fault.
                        RethrowIfFatal(ex);
                        EmitTrace(
                            traceObserver,
                            "flag_cleanup_before_erase_callback_fault",
                            callbackStopwatch.ElapsedMilliseconds,
                            "faulted",
                            ex,
                            traceMetadata);
                        _logger.LogError("ObjectEraser.EraseObjectsAsync", "Error executing before-erase callback", ex);
                    }
                }

                // Measures the wait for the application thread plus the core's own work, so the
                // app-thread-complete event covers dispatch latency as well as erase time.
                var appThreadStopwatch = Stopwatch.StartNew();
                EraseResult eraseResult;
                if (executeInlineOnCurrentThread)
                {
                    EmitTrace(
                        traceObserver,
                        "flag_cleanup_object_eraser_dispatch_complete",
                        0,
                        "inline",
                        metadata: traceMetadata);
                    eraseResult = EraseObjectsCore(
                        objectIds,
                        traceObserver,
                        traceMetadata);
                }
                else
                {
                    // Awaiting the completion task surfaces any exception thrown by the core or by
                    // scheduling, and the outer catch turns it into an error result.
                    eraseResult = await ExecuteOnApplicationThreadAsync(
                        () => EraseObjectsCore(
                            objectIds,
                            traceObserver,
                            traceMetadata));
                }
                appThreadStopwatch.Stop();
                // Reports "failed" both when the core threw inside its own handlers and when it
                // merely aborted because not all objects were erased; the status and message
                // metadata tell the two apart.
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_object_eraser_app_thread_complete",
                    appThreadStopwatch.ElapsedMilliseconds,
                    eraseResult.Success ? "completed" : "failed",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["status"] = eraseResult.Status.ToString(),
                            ["error_message"] = eraseResult.ErrorMessage ?? string.Empty
                        }));

                // objectIds is known to be non-null here because the empty check above already
                // returned for null.
                _logger.LogOperation("ObjectEraser.EraseObjectsAsync", "Direct multi-object erase operation completed", new Dictionary<string, object>
                {
                    ["ObjectCount"] = objectIds.Count,
                    ["Success"] = eraseResult.Success,
                    ["ErrorMessage"] = eraseResult.ErrorMessage ?? "none"
                });

                return eraseResult;
            }
            catch (Exception ex)
            {
                // Catches anything that escaped the dispatch or the core, including an exception
                // carried through the awaited task, and converts it into a failed result instead
                // of faulting the returned task.
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_object_eraser_fault",
                    outcome: "faulted",
                    exception: ex,
                    metadata: traceMetadata);
                _logger.LogError("ObjectEraser.EraseObjectsAsync", "Error in direct multi-object erase operation", ex, new Dictionary<string, object>
                {
                    ["ObjectCount"] = objectIds?.Count ?? 0
                });

                return new EraseResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Status = PromptStatus.Error
                };
            }
        }

        /// <summary>
        /// Performs the same sequence as the dispatched path but entirely on the caller's thread.
        /// The caller must therefore already be on a thread where the active document can be locked
        /// and its database written.
        /// </summary>
        public static EraseResult EraseObjectsInline(
            List<string> objectIds,
            Action beforeEraseCallback = null,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null)
        {
            try
            {
                // Emits the same event names as the async path and tags them "inline_sync", so a
                // trace consumer can tell the two modes apart by this metadata alone.
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_object_eraser_start",
                    outcome: "started",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["object_count"] = objectIds?.Count ?? 0,
                            ["has_before_erase_callback"] = beforeEraseCallback != null,
                            ["execution_mode"] = "inline_sync"
                        }));

                // The log text states the expectation that the caller is already on the
                // application thread; nothing here checks it.
                _logger.LogOperation("ObjectEraser.EraseObjectsInline", "Starting direct multi-object erase operation on the current application thread", new Dictionary<string, object>
                {
                    ["ObjectCount"] = objectIds?.Count ?? 0,
                    ["ObjectIds"] = string.Join(", ", objectIds ?? new List<string>()),
                    ["HasBeforeEraseCallback"] = beforeEraseCallback != null
                });

                // Checked after the start trace and log, matching the async path's order of
                // events.
                if (objectIds == null || objectIds.Count == 0)
                {
                    return new EraseResult
                    {
                        Success = false,
                        ErrorMessage = "No object IDs provided",
                        Status = PromptStatus.Error
                    };
                }

                // The callback runs synchronously before the document is locked, so it can still
                // act on the objects before they are erased.
                if (beforeEraseCallback != null)
                {
                    var callbackStopwatch = Stopwatch.StartNew();
                    try
                    {
                        _logger.LogOperation("ObjectEraser.EraseObjectsInline", "Executing before-erase callback");
                        // A callback exception is traced and logged, and the erase continues
                        // exactly as in the async path.
                        beforeEraseCallback();
                        callbackStopwatch.Stop();
                        EmitTrace(
                            traceObserver,
                            "flag_cleanup_before_erase_callback_complete",
                            callbackStopwatch.ElapsedMilliseconds,
                            "completed",
                            metadata: traceMetadata);
                    }
                    catch (Exception ex)
                    {
                        callbackStopwatch.Stop();
                        RethrowIfFatal(ex);
                        EmitTrace(
                            traceObserver,
                            "flag_cleanup_before_erase_callback_fault",
                            callbackStopwatch.ElapsedMilliseconds,
                            "faulted",
                            ex,
                            traceMetadata);
                        _logger.LogError("ObjectEraser.EraseObjectsInline", "Error executing before-erase callback", ex);
                    }
                }

                // Kept so the inline trace reports an app-thread-complete duration just like the
                // dispatched path, here covering only the core's work.
                var appThreadStopwatch = Stopwatch.StartNew();
                // A zero-duration dispatch event keeps the event sequence identical to the
                // dispatched path even though no thread hop occurs.
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_object_eraser_dispatch_complete",
                    0,
                    "inline_sync",
                    metadata: traceMetadata);
                // Runs directly on this thread; exceptions not handled inside the core reach the
                // catch below.
                var eraseResult = EraseObjectsCore(
                    objectIds,
                    traceObserver,
                    traceMetadata);
                appThreadStopwatch.Stop();
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_object_eraser_app_thread_complete",
                    appThreadStopwatch.ElapsedMilliseconds,
                    eraseResult.Success ? "completed" : "failed",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["status"] = eraseResult.Status.ToString(),
                            ["error_message"] = eraseResult.ErrorMessage ?? string.Empty
                        }));

                // objectIds is non-null here because the empty check above already returned for
                // null.
                _logger.LogOperation("ObjectEraser.EraseObjectsInline", "Direct multi-object erase operation completed on the current application thread", new Dictionary<string, object>
                {
                    ["ObjectCount"] = objectIds.Count,
                    ["Success"] = eraseResult.Success,
                    ["ErrorMessage"] = eraseResult.ErrorMessage ?? "none"
                });

                return eraseResult;
            }
            catch (Exception ex)
            {
                // Turns any escaping exception into a failed result so this synchronous API does
                // not throw to its caller.
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_object_eraser_fault",
                    outcome: "faulted",
                    exception: ex,
                    metadata: traceMetadata);
                _logger.LogError("ObjectEraser.EraseObjectsInline", "Error in direct multi-object erase operation", ex, new Dictionary<string, object>
                {
                    ["ObjectCount"] = objectIds?.Count ?? 0
                });

                return new EraseResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Status = PromptStatus.Error
                };
            }
        }

        /// <summary>
        /// Compatibility wrapper that forwards to the direct erase implementation.
        /// </summary>
        public static Task<EraseResult> EraseFlagWithCommand(string objectId, Action beforeEraseCallback = null)
        {
            // Always uses the dispatched application-thread path with no trace observer or
            // metadata.
            return EraseFlagAsync(objectId, beforeEraseCallback);
        }

        /// <summary>
        /// Compatibility wrapper that forwards to the direct erase implementation.
        /// </summary>
        public static Task<EraseResult> EraseMultipleFlagsWithCommand(List<string> objectIds, Action beforeEraseCallback = null)
        {
            // Same forwarding as the single-object wrapper: dispatched mode, no tracing, and the
            // same empty-list validation as EraseObjectsAsync.
            return EraseObjectsAsync(objectIds, beforeEraseCallback);
        }

        /// <summary>
        /// Bridges a synchronous operation queued through ApplicationThreadExecutor into an
        /// awaitable task. The operation's result or exception completes the task, and a failure to
        /// queue the work faults it too.
        /// </summary>
        private static Task<EraseResult> ExecuteOnApplicationThreadAsync(Func<EraseResult> operation)
        {
            // With RunContinuationsAsynchronously, TrySetResult does not run the awaiting caller's
            // continuation inline on the application thread inside the queued delegate.
            var completionSource = new TaskCompletionSource<EraseResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                ApplicationThreadExecutor.ExecuteAsync(() =>
                {
                    try
                    {
                        // The Try methods are used so a completion source that has already been
                        // set cannot throw a second time.
                        completionSource.TrySetResult(operation());
                    }
                    catch (Exception ex)
                    {
                        completionSource.TrySetException(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // Covers a failure of ExecuteAsync itself. In that case the operation never ran
                // and the returned task is already faulted.
                completionSource.TrySetException(ex);
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Appends one line per erase batch to a log file under the user's local application data
        /// folder. The line lists the handles and up to six calling methods outside this class; any
        /// failure, such as a missing folder, is swallowed so it cannot affect the erase.
        /// </summary>
        private static void TraceErase(List<string> objectIds)
        {
            try
            {
                string logFile = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Logs", "erase-trace.log");

                // Captures the current call stack; it is walked from the innermost frame outward,
                // so the nearest caller is listed first.
                var frames    = new StackTrace(true).GetFrames();
                var callers   = new List<string>();
                if (frames != null)
                {
                    for (int i = 0; i < frames.Length; i++)
                    {
                        var m = frames[i].GetMethod();
                        // Frames whose method has no declaring type (dynamic methods, for example)
                        // cannot yield a Type.Method name and are skipped.
                        if (m?.DeclaringType == null) continue;
                        string name = $"{m.DeclaringType.Name}.{m.Name}";
                        // skip ourselves
                        if (name.StartsWith("ObjectEraser.")) continue;
                        callers.Add(name);
                        // Stops after six outside frames, so a line reads like "A.B <- C.D <- ..."
                        // with at most six entries.
                        if (callers.Count >= 6) break;
                    }
                }

                // DateTime.Now is formatted as time of day only, so lines from different days are
                // not told apart by timestamp.
                System.IO.File.AppendAllText(logFile,
                    $"[{DateTime.Now:HH:mm:ss.fff}] ERASE handles=[{string.Join(",", objectIds ?? new List<string>())}]" +
                    $" via {string.Join(" <- ", callers)}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Resolves handle strings to ObjectIds, then erases them in one top-level transaction
        /// under a document lock. It commits only if every resolved object was erased and otherwise
        /// aborts so none stay erased. Cleanup runs in a fixed order: dispose the transaction, then
        /// release the lock. The returned counts and status reflect the first exception met,
        /// whether from the body or from cleanup.
        /// </summary>
        private static EraseResult EraseObjectsCore(
            List<string> objectIds,
            EraseTraceObserver traceObserver = null,
            Dictionary<string, object> traceMetadata = null)
        {
            // Runs before the document check, so every batch is recorded even when there is no
            // active document to erase from.
            TraceErase(objectIds);
            // Always works on the active MDI document, not on a document chosen by the caller.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc?.Database == null)
            {
                return new EraseResult
                {
                    Success = false,
                    ErrorMessage = "No active document/database available",
                    Status = PromptStatus.Error
                };
            }

            // Holds only handles that resolved to a valid ObjectId; only these enter the
            // transaction, and their count drives the commit decision.
            var objectIdList = new List<ObjectId>();
            int alreadyErasedCount = 0;
            int unresolvedCount = 0;
            var resolveStopwatch = Stopwatch.StartNew();

            // Each handle has its own try block, so a lookup that throws is counted as unresolved
            // and the remaining handles are still processed.
            foreach (var objectId in objectIds)
            {
                try
                {
                    var resolvedId = ObjectId.Null;
                    // A null or empty entry short-circuits past the helper, leaving resolvedId as
                    // ObjectId.Null, so it falls into the unresolved branch below.
                    var resolvedFromHandle = !string.IsNullOrEmpty(objectId)
                        && ObjectHelpers.TryGetObjectIdFromHandle(
                            objectId,
                            out resolvedId);
                    // Counts as already erased only when the helper reported failure but still
                    // produced a non-null id whose object is erased. A handle that resolves
                    // successfully to an erased object goes on to the validity check instead.
                    if (!resolvedFromHandle
                        && !resolvedId.IsNull
                        && resolvedId.IsErased)
                    {
                        alreadyErasedCount++;
                        _logger.LogOperation("ObjectEraser.EraseObjectsCore", "Object was already erased", new Dictionary<string, object>
                        {
                            ["ObjectId"] = objectId
                        });
                        continue;
                    }

                    // Covers null or empty entries and handles the helper could not turn into any
                    // usable id.
                    if (!resolvedFromHandle)
                    {
                        unresolvedCount++;
                        _logger.LogOperation("ObjectEraser.EraseObjectsCore", "Object handle could not be resolved", new Dictionary<string, object>
                        {
                            ["ObjectId"] = objectId ?? string.Empty
                        });
                        continue;
                    }

                    // A successful lookup can still yield an id that is not valid, such as one
                    // that is null or erased, and these are counted as unresolved rather than
                    // attempted.
                    if (!resolvedId.IsValid)
                    {
                        unresolvedCount++;
                        _logger.LogOperation("ObjectEraser.EraseObjectsCore", "Object handle resolved to an invalid ObjectId", new Dictionary<string, object>
                        {
                            ["ObjectId"] = objectId
                        });
                        continue;
                    }

                    objectIdList.Add(resolvedId);
                }
                catch (Exception ex)
                {
                    // An exception during lookup counts as unresolved, keeping the three buckets
                    // adding up to the requested count.
                    unresolvedCount++;
                    _logger.LogError("ObjectEraser.EraseObjectsCore", "Error resolving handle to ObjectId", ex, new Dictionary<string, object>
                    {
                        ["ObjectId"] = objectId
                    });
                }
            }

            resolveStopwatch.Stop();
            // Reports how the requested handles split into resolved, already-erased and unresolved
            // before any lock is taken.
            EmitTrace(
                traceObserver,
                "flag_cleanup_object_resolve_complete",
                resolveStopwatch.ElapsedMilliseconds,
                "completed",
                metadata: MergeTraceMetadata(
                    traceMetadata,
                    new Dictionary<string, object>
                    {
                        ["requested_object_count"] = objectIds?.Count ?? 0,
                        ["resolved_object_count"] = objectIdList.Count,
                        ["already_erased_object_count"] = alreadyErasedCount,
                        ["unresolved_object_count"] = unresolvedCount
                    }));

            // Declared outside the try so that the finally block and the result built after it can
            // read them whichever path was taken.
            Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = null;
            Transaction topLevelTransaction = null;
            Exception abortReason = null;
            string errorMessage = null;
            // Starts as Error, so only the success branch after the erase loop can set OK.
            var status = PromptStatus.Error;
            int erasedCount = 0;
            var transactionCommitted = false;
            var transactionStopwatch = Stopwatch.StartNew();

            try
            {
                var lockStopwatch = Stopwatch.StartNew();
                // The document is locked for the whole transaction; the lock is released in the
                // finally block, after the transaction has been disposed.
                documentLock = doc.LockDocument();
                lockStopwatch.Stop();
                // Two events are emitted for the same lock step with the same duration; one also
                // records the explicit transaction strategy.
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_scope_acquired",
                    lockStopwatch.ElapsedMilliseconds,
                    "completed",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["document_lock_acquired"] = documentLock != null,
                            ["transaction_strategy"] = "explicit"
                        }));
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_document_lock_acquired",
                    lockStopwatch.ElapsedMilliseconds,
                    "completed",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["document_lock_acquired"] = documentLock != null
                        }));

                var transactionStartStopwatch = Stopwatch.StartNew();
                // A new top-level transaction on the active database; every GetObject below goes
                // through it, so Commit or Abort applies to all erasures at once.
                topLevelTransaction = doc.Database.TransactionManager.StartTransaction();
                transactionStartStopwatch.Stop();
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_start_complete",
                    transactionStartStopwatch.ElapsedMilliseconds,
                    topLevelTransaction != null && !topLevelTransaction.IsDisposed
                        ? "completed"
                        : "missing_top_transaction",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["transaction_started"] = topLevelTransaction != null && !topLevelTransaction.IsDisposed
                        }));
                // The InvalidOperationException is caught by the outer catch below, which records
                // it as the failure. The abort is then skipped, because there is no usable
                // transaction.
                if (topLevelTransaction == null || topLevelTransaction.IsDisposed)
                {
                    throw new InvalidOperationException("Failed to start an active erase transaction.");
                }

                var transactionBodyStopwatch = Stopwatch.StartNew();
                // Each object has its own try block, so one failing object is logged and the loop
                // continues; that object then counts against the commit decision.
                foreach (var objectId in objectIdList)
                {
                    try
                    {
                        // openErased is false and forceOpenOnLockedLayer is true, so objects on
                        // locked layers are still opened for write.
                        var entity = topLevelTransaction.GetObject(objectId, OpenMode.ForWrite, false, true);
                        // A skipped object is not counted as erased, so meeting one here makes the
                        // batch fall short and the transaction is aborted.
                        if (entity == null || entity.ObjectId.IsNull || entity.IsErased)
                        {
                            continue;
                        }
                        // Opening for write should already give write access; the upgrade is a
                        // guard so that Erase never runs on a read-only open.
                        if (!entity.IsWriteEnabled)
                        {
                            entity.UpgradeOpen();
                        }
                        entity.Erase();
                        erasedCount++;
                        _logger.LogOperation("ObjectEraser.EraseObjectsCore", "Object erased", new Dictionary<string, object>
                        {
                            ["ObjectId"] = objectId.Handle.ToString(),
                            ["ObjectType"] = entity.GetType().Name
                        });
                    }
                    catch (Exception ex)
                    {
                        // The object counts as not erased, which later blocks the commit for the
                        // whole batch.
                        _logger.LogError("ObjectEraser.EraseObjectsCore", "Error erasing object", ex, new Dictionary<string, object>
                        {
                            ["ObjectId"] = objectId.Handle.ToString()
                        });
                    }
                }

                // All or nothing: with 4 resolved and 4 erased the batch commits; with 4 resolved
                // and 3 erased it aborts and no object stays erased. With nothing resolved, 0 == 0
                // and the empty transaction commits as a success.
                var commitSucceeded = erasedCount == objectIdList.Count;
                transactionBodyStopwatch.Stop();
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_body_complete",
                    transactionBodyStopwatch.ElapsedMilliseconds,
                    commitSucceeded ? "completed" : "not_removed",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["resolved_object_count"] = objectIdList.Count,
                            ["erased_object_count"] = erasedCount
                        }));

                // Queues a graphics flush only when at least one id resolved. A flush failure is
                // traced but does not change the erase outcome unless its exception is fatal.
                var graphicsFlushStopwatch = Stopwatch.StartNew();
                var graphicsFlushOutcome = "skipped";
                try
                {
                    if (objectIdList.Count > 0)
                    {
                        doc.Database.TransactionManager.QueueForGraphicsFlush();
                        graphicsFlushOutcome = "queued";
                    }
                }
                catch (Exception flushEx)
                {
                    // After a non-fatal flush fault the fault event is emitted here, and the
                    // finally block below skips its normal event so the flush step is reported
                    // only once.
                    RethrowIfFatal(flushEx);
                    graphicsFlushOutcome = "faulted";
                    graphicsFlushStopwatch.Stop();
                    EmitTrace(
                        traceObserver,
                        "flag_cleanup_graphics_flush_complete",
                        graphicsFlushStopwatch.ElapsedMilliseconds,
                        graphicsFlushOutcome,
                        flushEx,
                        traceMetadata);
                }
                finally
                {
                    graphicsFlushStopwatch.Stop();
                    // Stopping the stopwatch a second time after a fault is harmless; this branch
                    // emits the "queued" or "skipped" event, together with the counts.
                    if (graphicsFlushOutcome != "faulted")
                    {
                        EmitTrace(
                            traceObserver,
                            "flag_cleanup_graphics_flush_complete",
                            graphicsFlushStopwatch.ElapsedMilliseconds,
                            graphicsFlushOutcome,
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    ["resolved_object_count"] = objectIdList.Count,
                                    ["erased_object_count"] = erasedCount
                                }));
                    }
                }

                status = commitSucceeded ? PromptStatus.OK : PromptStatus.Error;
                // For example, 3 erased out of 4 resolved gives "Only 3 of 4 resolved objects were
                // erased".
                errorMessage = status == PromptStatus.OK
                    ? null
                    : $"Only {erasedCount} of {objectIdList.Count} resolved objects were erased";
                // Commit happens only when every resolved object was erased; otherwise the else
                // branch aborts and rolls back any partial erasures.
                if (status == PromptStatus.OK)
                {
                    var commitStopwatch = Stopwatch.StartNew();
                    try
                    {
                        topLevelTransaction.Commit();
                        commitStopwatch.Stop();
                        // Set only after Commit returns, so a commit that throws leaves it false
                        // and the final trace reports "failed".
                        transactionCommitted = true;
                        EmitTrace(
                            traceObserver,
                            "flag_cleanup_transaction_commit_complete",
                            commitStopwatch.ElapsedMilliseconds,
                            "committed",
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    ["resolved_object_count"] = objectIdList.Count,
                                    ["erased_object_count"] = erasedCount
                                }));
                    }
                    catch (Exception commitException)
                    {
                        commitStopwatch.Stop();
                        RethrowIfFatal(commitException);
                        EmitTrace(
                            traceObserver,
                            "flag_cleanup_transaction_commit_complete",
                            commitStopwatch.ElapsedMilliseconds,
                            "faulted",
                            commitException,
                            MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    ["resolved_object_count"] = objectIdList.Count,
                                    ["erased_object_count"] = erasedCount
                                }));
                        // Rethrown so that the outer catch records the commit exception as the
                        // failure and attempts an abort.
                        throw;
                    }
                }
                else
                {
                    EmitTrace(
                        traceObserver,
                        "flag_cleanup_transaction_commit_complete",
                        0,
                        "skipped_not_removed",
                        metadata: MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                ["resolved_object_count"] = objectIdList.Count,
                                ["erased_object_count"] = erasedCount
                            }));
                    // Aborting rolls back the erasures already made in this transaction, so a
                    // partial batch leaves the drawing unchanged.
                    TryAbortTransaction(
                        topLevelTransaction,
                        traceObserver,
                        traceMetadata);
                }
            }
            catch (Exception ex)
            {
                // Fatal kinds leave through the finally block, which still disposes the
                // transaction and releases the lock. Any other exception becomes the failure
                // reason and the status is forced to Error.
                RethrowIfFatal(ex);
                abortReason = ex;
                errorMessage = ex.Message;
                status = PromptStatus.Error;
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_fault",
                    transactionStopwatch.ElapsedMilliseconds,
                    "faulted",
                    ex,
                    MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["resolved_object_count"] = objectIdList.Count,
                            ["erased_object_count"] = erasedCount
                        }));
                // Covers exceptions thrown after the transaction started; if it was never started
                // or is already disposed, the abort is skipped and only traced.
                TryAbortTransaction(
                    topLevelTransaction,
                    traceObserver,
                    traceMetadata);
            }
            finally
            {
                // Cleanup runs on every path. The transaction is disposed first, while the
                // document is still locked, and the lock is released after.
                var disposeStopwatch = Stopwatch.StartNew();
                Exception disposeException = null;
                // The returned exception is non-null only when disposal failed; DisposeTransaction
                // returns null for a transaction that was never started.
                disposeException = DisposeTransaction(
                    topLevelTransaction,
                    traceObserver,
                    traceMetadata);
                disposeStopwatch.Stop();
                // The first error wins: a dispose failure is reported only if no exception was
                // already recorded by the body.
                if (disposeException != null && abortReason == null)
                {
                    abortReason = disposeException;
                    errorMessage = disposeException.Message;
                    status = PromptStatus.Error;
                }
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_dispose_complete",
                    disposeStopwatch.ElapsedMilliseconds,
                    topLevelTransaction == null
                        ? "skipped"
                        : disposeException == null
                            ? "disposed"
                            : "faulted",
                    disposeException,
                    traceMetadata);

                var lockReleaseStopwatch = Stopwatch.StartNew();
                Exception lockReleaseException = null;
                try
                {
                    // The lock may be null when LockDocument threw; then nothing is released and
                    // the event below reports "skipped".
                    documentLock?.Dispose();
                }
                catch (Exception ex)
                {
                    RethrowIfFatal(ex);
                    lockReleaseException = ex;
                }
                lockReleaseStopwatch.Stop();
                // Same first-error-wins rule as disposal: a lock-release failure is reported only
                // if no earlier exception was recorded.
                if (lockReleaseException != null && abortReason == null)
                {
                    abortReason = lockReleaseException;
                    errorMessage = lockReleaseException.Message;
                    status = PromptStatus.Error;
                }
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_document_lock_release_complete",
                    lockReleaseStopwatch.ElapsedMilliseconds,
                    documentLock == null
                        ? "skipped"
                        : lockReleaseException == null
                            ? "released"
                            : "faulted",
                    lockReleaseException,
                    traceMetadata);
                transactionStopwatch.Stop();
                // Because commit happens only with status OK, the "not_removed" branch is never
                // taken here; an aborted partial batch reports "failed".
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_complete",
                    transactionStopwatch.ElapsedMilliseconds,
                    abortReason == null && transactionCommitted
                        ? (status == PromptStatus.OK ? "completed" : "not_removed")
                        : "failed",
                    abortReason,
                    MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["resolved_object_count"] = objectIdList.Count,
                            ["erased_object_count"] = erasedCount,
                            ["transaction_committed"] = transactionCommitted
                        }));
            }

            // A recorded exception overrides a status of OK, so a dispose or lock-release failure
            // after a successful commit still gives Success false.
            return new EraseResult
            {
                Success = abortReason == null && status == PromptStatus.OK,
                ErrorMessage = errorMessage,
                Status = status,
                RequestedObjectCount = objectIds?.Count ?? 0,
                ResolvedObjectCount = objectIdList.Count,
                AlreadyErasedObjectCount = alreadyErasedCount,
                UnresolvedObjectCount = unresolvedCount,
                ErasedObjectCount = erasedCount,
                FailedObjectCount = Math.Max(0, objectIdList.Count - erasedCount)
            };
        }

        /// <summary>
        /// Aborts a live transaction and traces the outcome. An abort failure is traced and
        /// swallowed unless fatal, so it never replaces the failure that caused the abort.
        /// </summary>
        private static void TryAbortTransaction(
            Transaction tr,
            EraseTraceObserver traceObserver,
            Dictionary<string, object> traceMetadata)
        {
            // A transaction that was never started or is already disposed cannot be aborted; only
            // a "skipped" event is emitted.
            if (tr == null || tr.IsDisposed)
            {
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_abort_complete",
                    0,
                    "skipped",
                    metadata: traceMetadata);
                return;
            }

            var abortStopwatch = Stopwatch.StartNew();
            try
            {
                // On an AutoCAD transaction, Abort rolls back every change made through it,
                // including the Erase calls.
                tr.Abort();
                abortStopwatch.Stop();
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_abort_complete",
                    abortStopwatch.ElapsedMilliseconds,
                    "aborted",
                    metadata: traceMetadata);
            }
            catch (Exception ex)
            {
                // Fatal kinds are rethrown; any other abort failure is only traced, so the caller
                // keeps its original error.
                RethrowIfFatal(ex);
                abortStopwatch.Stop();
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_abort_complete",
                    abortStopwatch.ElapsedMilliseconds,
                    "faulted",
                    ex,
                    traceMetadata);
            }
        }

        /// <summary>
        /// Disposes the transaction through TransactionDisposal.SafeDispose and returns the
        /// exception it reports instead of throwing, so the caller can still release the document
        /// lock afterwards.
        /// </summary>
        private static Exception DisposeTransaction(
            Transaction tr,
            EraseTraceObserver traceObserver,
            Dictionary<string, object> traceMetadata)
        {
            if (tr == null)
                return null;

            // A non-null return is treated as a dispose failure: it is traced here and then passed
            // back for the first-error-wins check.
            var disposeException = TransactionDisposal.SafeDispose(tr);
            if (disposeException != null)
            {
                EmitTrace(
                    traceObserver,
                    "flag_cleanup_transaction_dispose_fault",
                    outcome: "faulted",
                    exception: disposeException,
                    metadata: traceMetadata);
            }

            return disposeException;
        }

        /// <summary>
        /// The single place where trace events are raised; every stage in this class reports
        /// through it with a stable event name and an outcome string.
        /// </summary>
        private static void EmitTrace(
            EraseTraceObserver traceObserver,
            string eventName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null)
        {
            // With no observer this does nothing, so tracing costs only the metadata that was
            // already built. An exception thrown by the observer propagates to the caller's
            // handlers.
            traceObserver?.Invoke(eventName, durationMs, outcome, exception, metadata);
        }

        /// <summary>
        /// Returns a new dictionary, so neither input is modified. Returns null when both inputs
        /// are null or empty.
        /// </summary>
        private static Dictionary<string, object> MergeTraceMetadata(
            Dictionary<string, object> baseMetadata,
            Dictionary<string, object> extras)
        {
            // Returning null instead of an empty dictionary means observers must accept null
            // metadata.
            if ((baseMetadata == null || baseMetadata.Count == 0) &&
                (extras == null || extras.Count == 0))
            {
                return null;
            }

            // Keys are compared ignoring case, so base key "Run" and extra key "run" collide; the
            // extra's value wins and the first key's spelling "Run" is kept.
            var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (baseMetadata != null)
            {
                foreach (var pair in baseMetadata)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            if (extras != null)
            {
                foreach (var pair in extras)
                {
                    // Extras are applied last, so per-event values override caller metadata with
                    // the same key.
                    merged[pair.Key] = pair.Value;
                }
            }

            return merged;
        }

        /// <summary>
        /// Rethrows exception kinds that the process generally cannot recover from, so catch blocks
        /// that log and continue do not absorb them.
        /// </summary>
        private static void RethrowIfFatal(Exception ex)
        {
            if (ex is OutOfMemoryException ||
                ex is StackOverflowException ||
                ex is ThreadAbortException ||
                ex is CannotUnloadAppDomainException)
            {
                // ExceptionDispatchInfo rethrows the original exception with its original stack
                // trace rather than starting a new one.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// Receives every trace event: its name, an optional duration in milliseconds, an outcome
        /// such as "completed", "faulted" or "skipped", an optional exception, and metadata that
        /// may be null.
        /// </summary>
        public delegate void EraseTraceObserver(
            string eventName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null);
    }
}
