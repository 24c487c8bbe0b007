/*
 * Moves the CAD view to drawing objects named by handle, highlights them, and clears those
 * highlights again. The public entry points (FocusHandle, HighlightHandle,
 * TryCommandZoomToHandleAsync and the clear methods) hand their work to CadCommandGate. On the
 * application side they reopen the object by handle, read its bounds, and then add a highlight
 * transient or zoom. A zoom either sets the editor view directly through ZoomWorldToEye, or is put
 * on a locked queue and run later by the registered CFB_REVIEW_FOCUS_ZOOM command, which is
 * started with SendStringToExecute. A shared integer token is bumped by each new focus, highlight
 * or clear request, and every deferred step compares the token it captured so that older work
 * stops. A teardown depth counter blocks focus work in the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Centralized utility methods for CAD operations  
    /// </summary>
    public static class ZoomHelpers
    {
        /// <summary>
        /// Shared logger instance used for every warning, error and operation record that these
        /// helpers write.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Multiplier applied to the larger span of the target box. A 40 by 10 box gives a view
        /// height of 50 in TryGetZoomCenterArguments and a padded width of 50 in ZoomWorldToEye, so
        /// the view is 25% larger than the object.
        /// </summary>
        private const double FocusZoomViewPaddingFactor = 1.25;
        /// <summary>
        /// Boxes whose min-to-max diagonal is shorter than this are treated as degenerate and
        /// replaced by a fixed cube in PadWorldExtentsForZoom. NaN and infinite diagonals are
        /// passed through unchanged.
        /// </summary>
        private const double DegenerateBoundsDiagonal = 0.1;
        /// <summary>
        /// Half-side of the cube that replaces a degenerate box. It is also the floor for the view
        /// height in TryGetZoomCenterArguments and for the padded width and height in
        /// ZoomWorldToEye, so a zero-size object still yields a positive view.
        /// </summary>
        private const double DegenerateZoomWorldHalfSpan = 0.5;
        private const double MinEyeViewSize = 0.5;
        /// <summary>
        /// Upper limit on the display-space width or height. ZoomWorldToEye and TrySetCurrentView
        /// return false for any view larger than this instead of passing it to the editor.
        /// </summary>
        private const double MaxEyeViewSize = 1e+06;

        /// <summary>Coalesces rapid focus requests; only the latest <see cref="HighlightHandle"/> applies zoom/highlight.</summary>
        private static int _pendingFocusToken;
        /// <summary>
        /// Counter for CreateOrderedFocusClearKey. It is incremented atomically, so each
        /// highlight-clear request gets a distinct gate key even when requests arrive on several
        /// threads.
        /// </summary>
        private static long _focusClearSequence;
        /// <summary>
        /// Last instance id handed out for a programmatic zoom command.
        /// QueueProgrammaticFocusViewCommand pre-increments it, and
        /// BeginProgrammaticFocusViewCommand raises it to any larger requested id. It is only
        /// touched under _programmaticFocusViewCommandGate, so queued and active commands draw ids
        /// from one increasing series.
        /// </summary>
        private static long _programmaticFocusViewCommandSequence;
        /// <summary>
        /// Lock guarding the pending queue, the active-command dictionary and the instance-id
        /// sequence. Every read or write of those three happens inside it.
        /// </summary>
        private static readonly object _programmaticFocusViewCommandGate = new object();
        /// <summary>
        /// FIFO of zoom requests waiting for the registered command to run. Producers enqueue here
        /// and then send the command text to the document, and the command handler dequeues the
        /// first entry for its session. Entries leave by being taken, removed by id, dropped for
        /// another session, or flushed by InvalidatePendingFocusOperations; in the last three cases
        /// their completion is set to false.
        /// </summary>
        private static readonly Queue<PendingProgrammaticFocusViewCommand>
            _pendingProgrammaticFocusViewCommands =
                new Queue<PendingProgrammaticFocusViewCommand>();
        /// <summary>
        /// Zoom commands currently executing, keyed by instance id. An entry is added when the
        /// command handler starts and removed in its finally block, so
        /// TryGetProgrammaticFocusViewCommandInstanceId only sees commands in flight.
        /// </summary>
        private static readonly Dictionary<long, ActiveProgrammaticFocusViewCommand>
            _activeProgrammaticFocusViewCommands =
                new Dictionary<long, ActiveProgrammaticFocusViewCommand>();

        /// <summary>Invalidates pending focus work; stale async work yields without mutating CAD.</summary>
        public static void InvalidatePendingFocusOperations()
        {
            // Bumping the token makes every previously captured opToken stale. Deferred focus
            // callbacks and queued command runs then compare unequal and return without touching
            // the view or highlights.
            Interlocked.Increment(ref _pendingFocusToken);
            // Pending commands are drained and completed with false, so awaiters such as
            // TryCommandZoomToHandleAsync stop waiting at once instead of running into their
            // timeout. The completion sources run continuations asynchronously, so no awaiter
            // resumes inside this lock.
            lock (_programmaticFocusViewCommandGate)
            {
                while (_pendingProgrammaticFocusViewCommands.Count > 0)
                {
                    _pendingProgrammaticFocusViewCommands.Dequeue()
                        .Completion?.TrySetResult(false);
                }
            }
        }

        /// <summary>
        /// Name registered for the command handler below. Producers send "_." plus this name plus a
        /// newline to the document; the underscore and dot are the AutoCAD prefixes for the
        /// untranslated, non-redefined command name.
        /// </summary>
        internal const string ProgrammaticFocusViewCommandName =
            "CFB_REVIEW_FOCUS_ZOOM";

        /// <summary>
        /// Adds one zoom request to the pending queue and returns its new instance id, plus a task
        /// that resolves true if the view was set and false if the request was skipped, dropped or
        /// flushed. A null session id, focus handle or process type is stored as an empty string,
        /// so a request with a null session id only matches a document whose session resolves to
        /// empty.
        /// </summary>
        private static long QueueProgrammaticFocusViewCommand(
            string sessionId,
            int operationToken,
            Extents3d worldExtents,
            string focusHandle,
            string processTypeName,
            out Task<bool> completion)
        {
            lock (_programmaticFocusViewCommandGate)
            {
                // RunContinuationsAsynchronously keeps awaiting code from resuming inline on
                // whichever thread calls TrySetResult. That thread may be the command handler or a
                // caller that holds the queue lock.
                var commandCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Pre-incremented under the lock, so the first id is 1. Callers can therefore use
                // 0 to mean "nothing queued yet" in their catch blocks.
                var instanceId =
                    ++_programmaticFocusViewCommandSequence;
                _pendingProgrammaticFocusViewCommands.Enqueue(
                    new PendingProgrammaticFocusViewCommand
                    {
                        InstanceId = instanceId,
                        SessionId = sessionId ?? string.Empty,
                        OperationToken = operationToken,
                        WorldExtents = worldExtents,
                        FocusHandle = focusHandle ?? string.Empty,
                        ProcessTypeName = processTypeName ?? string.Empty,
                        Completion = commandCompletion
                    });
                completion = commandCompletion.Task;
                return instanceId;
            }
        }

        /// <summary>
        /// Shorter overload for callers that only need the id. No focus handle or process type is
        /// stored and the completion task is discarded, so nothing awaits these requests, although
        /// the handler still resolves it.
        /// </summary>
        private static long QueueProgrammaticFocusViewCommand(
            string sessionId,
            int operationToken,
            Extents3d worldExtents)
        {
            return QueueProgrammaticFocusViewCommand(
                sessionId,
                operationToken,
                worldExtents,
                null,
                null,
                out _);
        }

        /// <summary>
        /// Snapshot of one zoom request: the target box in world coordinates (already padded by
        /// every caller), the owning session, the focus token current when it was queued, and the
        /// completion source reported back to the requester. When FocusHandle is blank, the handler
        /// skips the before/after view capture and the handle-specific records.
        /// </summary>
        private sealed class PendingProgrammaticFocusViewCommand
        {
            internal long InstanceId;
            internal string SessionId;
            internal int OperationToken;
            internal Extents3d WorldExtents;
            internal string FocusHandle;
            internal string ProcessTypeName;
            internal TaskCompletionSource<bool> Completion;
        }

        /// <summary>
        /// Removes the first queued entry with the given id, completes it with false, and returns
        /// whether it was found. The queue is rotated exactly Count times, and every other entry is
        /// re-enqueued, so survivors keep their order. Queue [4, 5, 6] with id 5 becomes [4, 6] and
        /// returns true. Returns false when the handler has already taken the entry.
        /// </summary>
        private static bool RemoveQueuedProgrammaticFocusViewCommand(long instanceId)
        {
            lock (_programmaticFocusViewCommandGate)
            {
                var removed = false;
                var count = _pendingProgrammaticFocusViewCommands.Count;
                for (var i = 0; i < count; i++)
                {
                    var command =
                        _pendingProgrammaticFocusViewCommands.Dequeue();
                    if (!removed && command.InstanceId == instanceId)
                    {
                        removed = true;
                        command.Completion?.TrySetResult(false);
                        continue;
                    }

                    _pendingProgrammaticFocusViewCommands.Enqueue(command);
                }

                return removed;
            }
        }

        /// <summary>
        /// Picks the request the handler should run for this document's session. Each entry is
        /// dequeued once: the first one whose session id matches is taken, later matching entries
        /// are put back in order, and entries for any other session are completed with false and
        /// discarded. For queue [A(s1), B(s2), C(s1)] and session s1, A is returned, B is dropped
        /// and the queue becomes [C].
        /// </summary>
        private static bool TryTakeQueuedProgrammaticFocusViewCommand(
            Document document,
            out PendingProgrammaticFocusViewCommand command)
        {
            command = null;
            if (document == null)
            {
                return false;
            }

            // A document without a resolvable session maps to the empty id. That id only matches
            // entries queued with a null or empty session id.
            var sessionId =
                TryGetCadSessionForBreadcrumb(document)?.Id ?? string.Empty;
            lock (_programmaticFocusViewCommandGate)
            {
                var count = _pendingProgrammaticFocusViewCommands.Count;
                for (var i = 0; i < count; i++)
                {
                    var candidate =
                        _pendingProgrammaticFocusViewCommands.Dequeue();
                    if (command == null && string.Equals(
                            candidate.SessionId,
                            sessionId,
                            StringComparison.Ordinal))
                    {
                        command = candidate;
                        continue;
                    }

                    if (string.Equals(
                            candidate.SessionId,
                            sessionId,
                            StringComparison.Ordinal))
                    {
                        _pendingProgrammaticFocusViewCommands.Enqueue(candidate);
                    }
                    else
                    {
                        candidate.Completion?.TrySetResult(false);
                    }
                }
            }

            return command != null;
        }

        /// <summary>
        /// Registers a command as in flight. The handler passes the queued id, so the active entry
        /// and the queued request share one id; when no id is given, a fresh one is drawn. The
        /// sequence is raised to at least the chosen id, so later fresh ids never collide with it.
        /// </summary>
        private static long BeginProgrammaticFocusViewCommand(
            string sessionId,
            long requestedInstanceId = 0)
        {
            lock (_programmaticFocusViewCommandGate)
            {
                // For requestedInstanceId 7 with sequence 5, id 7 is used and the sequence becomes
                // 7. For 0, the sequence moves to 6 and 6 is used.
                var instanceId = requestedInstanceId > 0
                    ? requestedInstanceId
                    : ++_programmaticFocusViewCommandSequence;
                if (instanceId > _programmaticFocusViewCommandSequence)
                {
                    _programmaticFocusViewCommandSequence = instanceId;
                }

                _activeProgrammaticFocusViewCommands[instanceId] =
                    new ActiveProgrammaticFocusViewCommand
                    {
                        InstanceId = instanceId,
                        SessionId = sessionId ?? string.Empty
                    };
                return instanceId;
            }
        }

        /// <summary>
        /// Minimal record of a running zoom command: its id and the session it runs for. This is
        /// enough for TryGetProgrammaticFocusViewCommandInstanceId to find the newest command per
        /// session.
        /// </summary>
        private sealed class ActiveProgrammaticFocusViewCommand
        {
            internal long InstanceId;
            internal string SessionId;
        }

        /// <summary>
        /// Command run when a producer sends its name to the document. It is modal, keeps no
        /// history and adds no undo marker. It takes the next queued request for the active
        /// document's session, re-checks teardown, token, session and editor, and applies the
        /// stored world box with ZoomWorldToEye. Every request it takes gets its task resolved,
        /// with false on the skip path and with the result in the finally block.
        /// HandleProcessCorruptedStateExceptions lets the access-violation catch below see such
        /// faults.
        /// </summary>
        [CommandMethod(
            ProgrammaticFocusViewCommandName,
            CommandFlags.Modal |
            CommandFlags.NoHistory |
            CommandFlags.NoUndoMarker)]
        [HandleProcessCorruptedStateExceptions]
        public static void ExecuteQueuedProgrammaticFocusViewCommand()
        {
            // The command runs against whichever document is active when it executes. Requests
            // from other sessions are dropped by TryTakeQueuedProgrammaticFocusViewCommand and
            // caught again by the session comparison below.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (!TryTakeQueuedProgrammaticFocusViewCommand(
                    document,
                    out var command))
            {
                return;
            }

            var session = TryGetCadSessionForBreadcrumb(document);
            // The request is refused if teardown started, if a newer focus request bumped the
            // token after it was queued, or if the session or editor is no longer available. In
            // each case its task gets false, so the awaiting producer returns quickly.
            if (IsReviewTeardownInProgress ||
                command.OperationToken != Volatile.Read(ref _pendingFocusToken) ||
                session == null ||
                !string.Equals(command.SessionId, session.Id, StringComparison.Ordinal) ||
                document.Editor == null)
            {
                // The reason field separates teardown from every other cause of a skip.
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-zoom-command-skipped",
                    session,
                    "review-focus-zoom-command",
                    "skipped",
                    new Dictionary<string, object>
                    {
                        { "instanceId", command.InstanceId },
                        { "operationToken", command.OperationToken },
                        { "currentOperationToken", Volatile.Read(ref _pendingFocusToken) },
                        { "reason", IsReviewTeardownInProgress ? "review_teardown" : "stale_or_unavailable" }
                    },
                    forceFlush: true);
                command.Completion?.TrySetResult(false);
                return;
            }

            // Registers the run under the queued instance id so
            // TryGetProgrammaticFocusViewCommandInstanceId can see it. The finally block removes
            // it again whatever happens below.
            var activeInstanceId = BeginProgrammaticFocusViewCommand(
                command.SessionId,
                command.InstanceId);
            var succeeded = false;
            // Requests queued without a handle (from TryZoomCenterViaCommand and
            // TryZoomObjectViaCommand) skip the view comparison and the handle-specific records.
            // Only TryCommandZoomToHandleAsync supplies a handle.
            var hasFocusHandle = !string.IsNullOrWhiteSpace(command.FocusHandle);
            try
            {
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-zoom-command-started",
                    session,
                    "review-focus-zoom-command",
                    "started",
                    new Dictionary<string, object>
                    {
                        { "instanceId", activeInstanceId },
                        { "operationToken", command.OperationToken },
                        { "commandName", ProgrammaticFocusViewCommandName },
                        { "viewMutation", "set_current_view" }
                    },
                    forceFlush: true);
                if (hasFocusHandle)
                {
                    CadCommandGate.RecordCrashBreadcrumb(
                        "review-focus-command-started",
                        session,
                        "review-focus-command-zoom",
                        "started",
                        new Dictionary<string, object>
                        {
                            { "handle", command.FocusHandle },
                            { "opToken", command.OperationToken },
                            { "commandInstanceId", activeInstanceId },
                            { "commandName", ProgrammaticFocusViewCommandName }
                        },
                        forceFlush: true);
                }

                var beforeCenter = default(Point2d);
                var beforeHeight = 0.0;
                // Captures the view before the change so the completion record can report whether
                // the center or height actually moved.
                if (hasFocusHandle)
                {
                    using (var beforeView = document.Editor.GetCurrentView())
                    {
                        beforeCenter = beforeView.CenterPoint;
                        beforeHeight = beforeView.Height;
                    }
                }

                // The stored extents were padded when queued. The operation token is passed on, so
                // ZoomWorldToEye and TrySetCurrentView refuse the change if a newer request
                // arrived meanwhile. A false result covers both staleness and unusable geometry.
                succeeded = ZoomWorldToEye(
                    document.Editor,
                    command.WorldExtents,
                    command.OperationToken);
                if (!succeeded)
                {
                    CadCommandGate.RecordCrashBreadcrumb(
                        "review-focus-zoom-command-skipped",
                        session,
                        "review-focus-zoom-command",
                        "skipped",
                        new Dictionary<string, object>
                        {
                            { "instanceId", activeInstanceId },
                            { "operationToken", command.OperationToken },
                            { "reason", "view_unavailable" }
                        },
                        forceFlush: true);
                    // Returning here still runs the finally block, which records the failure for
                    // handle requests and completes the task with false.
                    return;
                }

                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-zoom-command-completed",
                    session,
                    "review-focus-zoom-command",
                    "completed",
                    new Dictionary<string, object>
                    {
                        { "instanceId", activeInstanceId },
                        { "operationToken", command.OperationToken },
                        { "viewMutation", "set_current_view" }
                    },
                    forceFlush: true);
                if (hasFocusHandle)
                {
                    Point2d afterCenter;
                    double afterHeight;
                    using (var afterView = document.Editor.GetCurrentView())
                    {
                        afterCenter = afterView.CenterPoint;
                        afterHeight = afterView.Height;
                    }

                    // The view counts as changed when the center moves more than 1e-6 or the
                    // height differs by more than 1e-6 drawing units. Zooming to a box that the
                    // view already shows exactly reports false even though succeeded is true.
                    var viewChanged =
                        beforeCenter.GetDistanceTo(afterCenter) > 1e-6 ||
                        Math.Abs(beforeHeight - afterHeight) > 1e-6;
                    CadCommandGate.RecordCrashBreadcrumb(
                        "review-focus-command-completed",
                        session,
                        "review-focus-command-zoom",
                        "completed",
                        new Dictionary<string, object>
                        {
                            { "handle", command.FocusHandle },
                            { "opToken", command.OperationToken },
                            { "commandInstanceId", activeInstanceId },
                            { "commandName", ProgrammaticFocusViewCommandName },
                            { "viewChanged", viewChanged },
                            { "beforeHeight", beforeHeight },
                            { "afterHeight", afterHeight }
                        },
                        forceFlush: true);
                    // For handle-based requests, the before and after center and height, the
                    // session and the process type go to Civil3dE2EEventSink.
                    Civil3dE2EEventSink.Record(
                        "review-focus-zoom-completed",
                        document,
                        new Dictionary<string, object>
                        {
                            { "documentSessionId", command.SessionId },
                            { "processType", command.ProcessTypeName },
                            { "handle", command.FocusHandle },
                            { "viewChanged", viewChanged },
                            { "beforeCenterX", beforeCenter.X },
                            { "beforeCenterY", beforeCenter.Y },
                            { "beforeHeight", beforeHeight },
                            { "afterCenterX", afterCenter.X },
                            { "afterCenterY", afterCenter.Y },
                            { "afterHeight", afterHeight }
                        });
                }
            }
            catch (AccessViolationException ex)
            {
                // Each fault type is only recorded and not rethrown. Because succeeded stays
                // false, the finally block reports failure. Critical exceptions are excluded from
                // the last catch and propagate.
                RecordViewMutationFault(
                    session,
                    "review-focus-zoom-command",
                    ex,
                    command.OperationToken,
                    activeInstanceId);
            }
            catch (COMException ex)
            {
                RecordViewMutationFault(
                    session,
                    "review-focus-zoom-command",
                    ex,
                    command.OperationToken,
                    activeInstanceId);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                RecordViewMutationFault(
                    session,
                    "review-focus-zoom-command",
                    ex,
                    command.OperationToken,
                    activeInstanceId);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                RecordViewMutationFault(
                    session,
                    "review-focus-zoom-command",
                    ex,
                    command.OperationToken,
                    activeInstanceId);
            }
            finally
            {
                // The active entry is removed before the requester's task is resolved, so by the
                // time an awaiter resumes, the command is no longer listed as in flight.
                if (hasFocusHandle && !succeeded)
                {
                    CadCommandGate.RecordCrashBreadcrumb(
                        "review-focus-command-failed",
                        session,
                        "review-focus-command-zoom",
                        "failed",
                        new Dictionary<string, object>
                        {
                            { "handle", command.FocusHandle },
                            { "opToken", command.OperationToken },
                            { "commandInstanceId", activeInstanceId },
                            { "commandName", ProgrammaticFocusViewCommandName }
                        },
                        forceFlush: true);
                }

                CompleteProgrammaticFocusViewCommand(activeInstanceId);
                command.Completion?.TrySetResult(succeeded);
            }
        }

        /// <summary>
        /// Finds the highest active command id for a session. Returns false for a blank session id
        /// or when none is running. Ids only grow, so the highest id is the most recently started
        /// run: with active entries 3(s1), 8(s1) and 5(s2), session s1 yields 8.
        /// </summary>
        internal static bool TryGetProgrammaticFocusViewCommandInstanceId(
            string sessionId,
            out long instanceId)
        {
            instanceId = 0;
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            lock (_programmaticFocusViewCommandGate)
            {
                foreach (var candidate in
                         _activeProgrammaticFocusViewCommands.Values)
                {
                    if (candidate.InstanceId > instanceId &&
                        string.Equals(
                            candidate.SessionId,
                            sessionId,
                            StringComparison.Ordinal))
                    {
                        instanceId = candidate.InstanceId;
                    }
                }
            }

            return instanceId > 0;
        }

        /// <summary>
        /// Removes an active command entry. Non-positive ids are ignored because 0 means no command
        /// was begun, and removing an id that is not present has no effect.
        /// </summary>
        internal static void CompleteProgrammaticFocusViewCommand(long instanceId)
        {
            if (instanceId <= 0)
            {
                return;
            }

            lock (_programmaticFocusViewCommandGate)
            {
                _activeProgrammaticFocusViewCommands.Remove(instanceId);
            }
        }

        /// <summary>
        /// While true (nested depth &gt; 0), focus/zoom and highlight CAD mutations are skipped during review window shutdown.
        /// </summary>
        public static bool IsReviewTeardownInProgress => Volatile.Read(ref _reviewTeardownDepth) > 0;

        /// <summary>
        /// Nesting depth of teardown. EnterReviewTeardown raises it and ExitReviewTeardown lowers
        /// it but never below zero, so teardown counts as in progress until every Enter has a
        /// matching Exit.
        /// </summary>
        private static int _reviewTeardownDepth;

        /// <summary>
        /// Starts a teardown scope. Calls may nest, and focus, handle zooms and queued command runs
        /// stay blocked until the matching exits bring the depth back to zero.
        /// </summary>
        public static void EnterReviewTeardown()
        {
            Interlocked.Increment(ref _reviewTeardownDepth);
        }

        /// <summary>
        /// Ends one teardown scope with a compare-and-swap loop that only decrements from a
        /// positive value. An Exit without a matching Enter finds zero and returns, so the depth
        /// cannot go negative. If another thread changes the depth between the read and the swap,
        /// the loop rereads and tries again.
        /// </summary>
        public static void ExitReviewTeardown()
        {
            while (true)
            {
                var observed = Volatile.Read(ref _reviewTeardownDepth);
                if (observed <= 0)
                {
                    return;
                }

                if (Interlocked.CompareExchange(
                        ref _reviewTeardownDepth,
                        observed - 1,
                        observed) == observed)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Starts the same clear as ClearReviewHighlightsAsync and discards the returned task. A
        /// queued clear therefore finishes later, and its outcome is not seen by this caller.
        /// </summary>
        public static void ClearReviewHighlightsSync(ObjectId specificObjectId)
        {
            ClearReviewHighlightsAsync(specificObjectId);
        }

        /// <summary>
        /// Queues or immediately applies container highlight clear, plus optional erase of one highlighted nested DBObject.
        /// </summary>
        public static Task<CadWorkOutcome> ClearReviewHighlightsAsync(ObjectId specificObjectId)
        {
            // Bumping the token first makes pending focus and highlight callbacks stale. When they
            // check the token later, they return without adding highlights.
            Interlocked.Increment(ref _pendingFocusToken);
            var targetSession = CadCommandGate.GetActiveSession();
            var isApplicationContext = false;
            // Any failure to read IsApplicationContext is treated as not being in application
            // context, which sends the clear down the queued path.
            try
            {
                isApplicationContext = Application.DocumentManager.IsApplicationContext;
            }
            catch (Exception)
            {
            }

            // The clear runs inline only when already in application context and the gate reports
            // the document ready under RequireQuiescence; otherwise it is queued. With no
            // registered session, the request is dropped and reported as DocumentChanged.
            var cadReady = isApplicationContext && targetSession != null &&
                CadCommandGate.IsDocumentReadyForCadWork(
                    targetSession,
                    CadWorkPolicy.RequireQuiescence);
            CadCommandGate.RecordCrashBreadcrumb(
                "review-highlight-clear-requested",
                targetSession,
                "review-highlight-clear",
                cadReady ? "direct" : "queued",
                new Dictionary<string, object>
                {
                    { "specificObjectRequested", specificObjectId != ObjectId.Null },
                    { "isApplicationContext", isApplicationContext },
                    { "cadReady", cadReady }
                },
                forceFlush: false);
            if (targetSession == null)
            {
                _logger.LogWarning(
                    "ClearReviewHighlightsSync",
                    "Skipping highlight clear because no CAD document session is registered");
                return Task.FromResult(CadWorkOutcome.DocumentChanged);
            }

            if (!cadReady)
            {
                return ScheduleClearReviewHighlights(
                    targetSession,
                    specificObjectId);
            }

            var cleared = false;
            var clearedSpecific = false;
            try
            {
                // On the inline path, the result maps to Executed when either the global highlight
                // erase or the specific erase succeeded, and to Failed otherwise. Exceptions are
                // logged and become Failed instead of propagating.
                var appliedOnAppThread = ClearReviewHighlightsCore(
                    targetSession.Document,
                    specificObjectId,
                    out cleared,
                    out clearedSpecific);
                _logger.LogOperation("ClearReviewHighlightsSync", "Review highlights cleared (inline app context)", new Dictionary<string, object>
                {
                    { "ClearedHighlightMode", cleared },
                    { "ClearedSpecificObject", clearedSpecific },
                    { "SpecificObjectErased", specificObjectId.IsValid && specificObjectId.IsErased }
                });
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-highlight-clear-complete",
                    targetSession,
                    "review-highlight-clear",
                    "completed",
                    new Dictionary<string, object>
                    {
                        { "clearedHighlightMode", cleared },
                        { "clearedSpecificObject", clearedSpecific }
                    },
                    forceFlush: true);
                return Task.FromResult(appliedOnAppThread
                    ? CadWorkOutcome.Executed
                    : CadWorkOutcome.Failed);
            }
            catch (Exception ex)
            {
                _logger.LogError("ClearReviewHighlightsSync", "Highlight clear failed in application context", ex);
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-highlight-clear-faulted",
                    targetSession,
                    "review-highlight-clear",
                    "faulted",
                    new Dictionary<string, object>
                    {
                        { "exceptionType", ex.GetType().FullName },
                        { "message", ex.Message }
                    },
                    forceFlush: true);
                return Task.FromResult(CadWorkOutcome.Failed);
            }
        }

        /// <summary>
        /// Removes the highlight transient of one object found by handle, through the gate with
        /// RequireQuiescence. A null session or blank handle returns DocumentChanged without
        /// queuing, and a handle that no longer resolves makes the callback return quietly. The
        /// token bump makes pending focus and highlight work stale. Each call gets its own key from
        /// CreateOrderedFocusClearKey instead of the shared focus key.
        /// </summary>
        public static Task<CadWorkOutcome> ScheduleClearHighlight(
            CadDocumentSession session,
            string handle)
        {
            Interlocked.Increment(ref _pendingFocusToken);
            if (session == null || string.IsNullOrWhiteSpace(handle))
            {
                return Task.FromResult(CadWorkOutcome.DocumentChanged);
            }

            return CadCommandGate.Observe(
                CadCommandGate.EnqueueAsync(
                    session,
                    CreateOrderedFocusClearKey(session),
                    document =>
                    {
                        if (!ObjectHelpers.TryGetObjectIdFromHandle(
                            session.Database,
                            handle,
                            out var objectId))
                        {
                            return;
                        }

                        // A document read lock and a read-only open are enough here, because
                        // removing a transient only changes what is displayed, not the database.
                        using (document.LockDocument(
                            DocumentLockMode.Read,
                            null,
                            null,
                            false))
                        using (var transaction =
                            document.Database.TransactionManager
                                .StartOpenCloseTransaction())
                        {
                            var dbObject = transaction.GetObject(
                                objectId,
                                OpenMode.ForRead,
                                false);
                            if (dbObject != null)
                            {
                                DocumentManager.TransientManager.EraseTransient(
                                    dbObject,
                                    new IntegerCollection());
                            }
                        }
                    },
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence),
                "clear focused transient");
        }

        /// <summary>
        /// Queued form of the highlight clear, used when ClearReviewHighlightsAsync cannot run
        /// inline. The callback's boolean is what it reports back to the gate. An exception is
        /// recorded with its type, HRESULT and message and then rethrown to the gate.
        /// CadWorkOutcome.Failed is passed as the last EnqueueAsync argument.
        /// </summary>
        private static Task<CadWorkOutcome> ScheduleClearReviewHighlights(
            CadDocumentSession session,
            ObjectId specificObjectId)
        {
            return CadCommandGate.Observe(
                CadCommandGate.EnqueueAsync(
                    session,
                    CreateOrderedFocusClearKey(session),
                    document =>
                {
                    var cleared = false;
                    var clearedSpecific = false;
                    try
                    {
                        var appliedOnAppThread = ClearReviewHighlightsCore(
                            document,
                            specificObjectId,
                            out cleared,
                            out clearedSpecific);
                        CadCommandGate.RecordCrashBreadcrumb(
                            "review-highlight-clear-complete",
                            session,
                            "review-highlight-clear",
                            "completed",
                            new Dictionary<string, object>
                            {
                                { "clearedHighlightMode", cleared },
                                { "clearedSpecificObject", clearedSpecific }
                            },
                            forceFlush: true);
                        return appliedOnAppThread;
                    }
                    catch (Exception ex)
                    {
                        CadCommandGate.RecordCrashBreadcrumb(
                            "review-highlight-clear-faulted",
                            session,
                            "review-highlight-clear",
                            "faulted",
                            new Dictionary<string, object>
                            {
                                { "exceptionType", ex.GetType().FullName },
                                { "hresult", ex.HResult },
                                { "message", ex.Message }
                            },
                            forceFlush: true);
                        throw;
                    }
                },
                CancellationToken.None,
                CadWorkPolicy.RequireQuiescence,
                CadWorkOutcome.Failed),
                "clear review highlights");
        }

        /// <summary>
        /// Builds a key that is unique per call; for example, session id abc on the seventh clear
        /// gives "focus:clear:abc:7". Focus and highlight work instead share the single key
        /// "focus:" plus the session id.
        /// </summary>
        private static string CreateOrderedFocusClearKey(
            CadDocumentSession session)
        {
            return "focus:clear:" +
                session.Id +
                ":" +
                Interlocked.Increment(ref _focusClearSequence);
        }

        /// <summary>
        /// Erases all highlight-mode transients in subdrawing mode 0, then also erases one object's
        /// transient if a live id was given. Returns true when at least one erase call completed,
        /// and clearedAllMode and clearedSpecific say which ones. A null document or database
        /// returns false with both flags false. COM and AutoCAD failures of the global erase are
        /// logged and swallowed, so they do not block the specific erase.
        /// </summary>
        private static bool ClearReviewHighlightsCore(
            Document doc,
            ObjectId specificObjectId,
            out bool clearedAllMode,
            out bool clearedSpecific)
        {
            clearedAllMode = false;
            clearedSpecific = false;
            if (doc == null || doc.Database == null)
            {
                return false;
            }

            var appliedOnAppThread = false;

            using (doc.LockDocument(DocumentLockMode.Read, null, null, false))
            {
                try
                {
                    DocumentManager.TransientManager.EraseTransients(
                        TransientDrawingMode.Highlight,
                        0,
                        new IntegerCollection());
                    clearedAllMode = true;
                    appliedOnAppThread = true;
                }
                catch (COMException e)
                {
                    _logger.LogError("ClearReviewHighlightsCore", "EraseTransients(Highlight) failed", e);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception e)
                {
                    _logger.LogError("ClearReviewHighlightsCore", "EraseTransients(Highlight) failed", e);
                }

                // The specific step is skipped for null, invalid or erased ids, such as
                // ObjectId.Null passed by callers that only want the global clear.
                if (specificObjectId.IsValid &&
                    !specificObjectId.IsNull &&
                    !specificObjectId.IsErased)
                {
                    try
                    {
                        var transactionManager = doc.Database?.TransactionManager;
                        if (transactionManager == null)
                        {
                            // Returning here still releases the lock through the using block, and
                            // still reports whether the global erase worked.
                            return appliedOnAppThread;
                        }

                        using (var trans = transactionManager.StartOpenCloseTransaction())
                        {
                            var dbObject = trans.GetObject(
                                specificObjectId,
                                OpenMode.ForRead,
                                false);
                            if (dbObject != null)
                            {
                                DocumentManager.TransientManager.EraseTransient(dbObject, new IntegerCollection());
                                clearedSpecific = true;
                                appliedOnAppThread = true;
                            }

                            trans.Commit();
                        }
                    }
                    catch (NullReferenceException ex)
                    {
                        // Failures of the specific erase are logged with the object's handle value
                        // and swallowed, and the result of the global erase is kept.
                        _logger.LogError(
                            "ClearReviewHighlightsCore",
                            "EraseTransient(specific) returned null from native interop",
                            ex,
                            new Dictionary<string, object>
                            {
                                { "ObjectId", specificObjectId.Handle.Value }
                            });
                    }
                    catch (ObjectDisposedException ex)
                    {
                        _logger.LogError(
                            "ClearReviewHighlightsCore",
                            "EraseTransient(specific) object was disposed",
                            ex,
                            new Dictionary<string, object>
                            {
                                { "ObjectId", specificObjectId.Handle.Value }
                            });
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger.LogError(
                            "ClearReviewHighlightsCore",
                            "EraseTransient(specific) skipped due to invalid document state",
                            ex,
                            new Dictionary<string, object>
                            {
                                { "ObjectId", specificObjectId.Handle.Value }
                            });
                    }
                    catch (COMException ex)
                    {
                        _logger.LogError(
                            "ClearReviewHighlightsCore",
                            "EraseTransient(specific) failed",
                            ex,
                            new Dictionary<string, object>
                            {
                                { "ObjectId", specificObjectId.Handle.Value }
                            });
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        _logger.LogError(
                            "ClearReviewHighlightsCore",
                            "EraseTransient(specific) failed",
                            ex,
                            new Dictionary<string, object>
                            {
                                { "ObjectId", specificObjectId.Handle.Value }
                            });
                    }
                }
            }

            return appliedOnAppThread;
        }

        /// <summary>
        /// Inflates degenerate world boxes (e.g. detached points or zero-span cloud bounds) so
        /// the zoom view gets a non-empty extent.
        /// </summary>
        private static Extents3d PadWorldExtentsForZoom(Extents3d worldExtents)
        {
            // Worked case: a point object with min = max = (10, 20, 0) has diagonal 0, so it
            // becomes the cube (9.5, 19.5, -0.5)..(10.5, 20.5, 0.5). Padding only happens when the
            // diagonal is under 0.1, so diag * 0.5 stays below 0.05 and the half-span is always
            // 0.5. Padding an already padded box (diagonal about 1.73) returns it unchanged.
            var min = worldExtents.MinPoint;
            var max = worldExtents.MaxPoint;
            var diag = min.DistanceTo(max);
            // NaN or infinite corners pass through untouched; ZoomWorldToEye,
            // TryGetZoomCenterArguments and TrySafeZoomWorldToEye reject them later.
            if (double.IsNaN(diag) || double.IsInfinity(diag))
            {
                return worldExtents;
            }

            if (diag >= DegenerateBoundsDiagonal)
            {
                return worldExtents;
            }

            var center = new Point3d((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, (min.Z + max.Z) * 0.5);
            var half = Math.Max(diag * 0.5, DegenerateZoomWorldHalfSpan);
            return new Extents3d(
                new Point3d(center.X - half, center.Y - half, center.Z - half),
                new Point3d(center.X + half, center.Y + half, center.Z + half));
        }

        /// <summary>
        /// Check run before any direct view change. The editor must exist, and the token must still
        /// be current unless it is 0, which means the caller asked for no staleness check. The
        /// editor's document must be live and also the active document, so the view of a background
        /// document is never changed here.
        /// </summary>
        private static bool IsEditorSafeForSetCurrentView(Editor ed, int opToken)
        {
            if (ed == null)
            {
                return false;
            }

            if (opToken != 0 && opToken != Volatile.Read(ref _pendingFocusToken))
            {
                return false;
            }

            var doc = ed.Document;
            if (doc == null || doc.IsDisposed)
            {
                return false;
            }

            if (DocumentManager.ActiveDocument != doc)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies a prepared view after validating it. A null view, a view direction shorter than
        /// 1e-10, or a width or height that is NaN, infinite, non-positive or above 1e6 returns
        /// false without calling the editor. Breadcrumbs are flushed before and after
        /// SetCurrentView, so a crash during the call leaves a "requested" record without a
        /// "complete" one. Access violations, COM faults and AutoCAD faults become false; other
        /// exceptions propagate.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static bool TrySetCurrentView(Editor ed, ViewTableRecord view, int opToken)
        {
            if (!IsEditorSafeForSetCurrentView(ed, opToken))
            {
                return false;
            }

            if (view == null)
            {
                return false;
            }

            var viewDir = view.ViewDirection;
            if (viewDir.Length < 1e-10)
            {
                return false;
            }

            if (double.IsNaN(view.Width) || double.IsNaN(view.Height) ||
                double.IsInfinity(view.Width) || double.IsInfinity(view.Height) ||
                view.Width <= 0 || view.Height <= 0 ||
                view.Width > MaxEyeViewSize || view.Height > MaxEyeViewSize)
            {
                return false;
            }

            var session = TryGetCadSessionForBreadcrumb(ed.Document);
            CadCommandGate.RecordCrashBreadcrumb(
                "review-set-current-view-requested",
                session,
                "review-focus-set-current-view",
                "attempted",
                new Dictionary<string, object>
                {
                    { "opToken", opToken },
                    { "viewWidth", view.Width },
                    { "viewHeight", view.Height },
                    { "viewDirectionLength", viewDir.Length }
                },
                forceFlush: true);
            try
            {
                ed.SetCurrentView(view);
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-set-current-view-complete",
                    session,
                    "review-focus-set-current-view",
                    "completed",
                    new Dictionary<string, object>
                    {
                        { "opToken", opToken },
                        { "viewWidth", view.Width },
                        { "viewHeight", view.Height }
                    },
                    forceFlush: true);
                return true;
            }
            catch (AccessViolationException ex)
            {
                RecordViewMutationFault(
                    session,
                    "review-focus-set-current-view",
                    ex,
                    opToken);
                _logger.LogError("TrySetCurrentView", "SetCurrentView access violation — zoom skipped", ex);
                return false;
            }
            catch (COMException ex)
            {
                RecordViewMutationFault(
                    session,
                    "review-focus-set-current-view",
                    ex,
                    opToken);
                _logger.LogError("TrySetCurrentView", "SetCurrentView COM failure — zoom skipped", ex);
                return false;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                RecordViewMutationFault(
                    session,
                    "review-focus-set-current-view",
                    ex,
                    opToken);
                _logger.LogError("TrySetCurrentView", "SetCurrentView failed — zoom skipped", ex);
                return false;
            }
        }

        /// <summary>
        /// Looks up the gate session for breadcrumbs and session matching. Any exception from the
        /// lookup becomes null, so the lookup itself never aborts the caller, and callers treat
        /// null as "no session".
        /// </summary>
        private static CadDocumentSession TryGetCadSessionForBreadcrumb(
            Document document)
        {
            try
            {
                return CadCommandGate.GetSession(document);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes one flushed fault breadcrumb with the token, the command id (0 when none), and
        /// the exception type, HRESULT and message. A null exception gives empty strings and
        /// HRESULT 0.
        /// </summary>
        private static void RecordViewMutationFault(
            CadDocumentSession session,
            string operation,
            Exception exception,
            int opToken,
            long commandInstanceId = 0)
        {
            CadCommandGate.RecordCrashBreadcrumb(
                "review-view-mutation-faulted",
                session,
                operation,
                "faulted",
                new Dictionary<string, object>
                {
                    { "opToken", opToken },
                    { "commandInstanceId", commandInstanceId },
                    { "exceptionType",
                      exception?.GetType().FullName ?? string.Empty },
                    { "hresult", exception?.HResult ?? 0 },
                    { "message", exception?.Message ?? string.Empty }
                },
                forceFlush: true);
        }

        /// <summary>
        /// Queues a zoom to the padded world box and asks the document to run the registered
        /// command. It returns true once the command text is sent, not once the view changes. It
        /// returns false when the editor check fails, another command is running, the box yields no
        /// finite positive view, the token is stale or no session is found. If anything throws
        /// after queuing, the request is pulled back out of the queue.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static bool TryZoomCenterViaCommand(Editor ed, Extents3d worldExtents, int opToken)
        {
            if (!IsEditorSafeForSetCurrentView(ed, opToken))
            {
                return false;
            }

            var doc = ed.Document;
            if (doc == null)
            {
                return false;
            }

            // Sent text goes to the command line, where a running command could consume it, so
            // nothing is queued while any command is active.
            var commandInProgress = doc.CommandInProgress;
            if (!string.IsNullOrEmpty(commandInProgress))
            {
                _logger.LogWarning(
                    "TryZoomCenterViaCommand",
                    "ZoomSkippedCommandInProgress",
                    new Dictionary<string, object>
                    {
                        { "SkippedDueToCommandInProgress", true },
                        { "CommandInProgress", commandInProgress }
                    });
                return false;
            }

            long commandInstanceId = 0;
            CadDocumentSession session = null;
            try
            {
                // The center and height computed here only feed the log and the queued breadcrumb,
                // and serve as a finiteness check. The handler derives the view from the padded
                // box itself.
                if (!TryGetZoomCenterArguments(
                        worldExtents,
                        out var center,
                        out var viewHeight,
                        out var spanX,
                        out var spanY))
                {
                    return false;
                }

                _logger.LogOperation("TryZoomCenterViaCommand", "Preparing document-context view change", new Dictionary<string, object>
                {
                    { "CenterX", center.X },
                    { "CenterY", center.Y },
                    { "CenterZ", center.Z },
                    { "ViewHeight", viewHeight },
                    { "SpanX", spanX },
                    { "SpanY", spanY },
                    { "CommandInProgress", doc.CommandInProgress ?? "none" }
                });

                // Re-checked after logging, because another request may have bumped the token in
                // the meantime.
                if (opToken != Volatile.Read(ref _pendingFocusToken))
                {
                    return false;
                }

                session = TryGetCadSessionForBreadcrumb(doc);
                if (session == null || string.IsNullOrWhiteSpace(session.Id))
                {
                    return false;
                }

                // Callers such as TrySafeZoomWorldToEye already pass padded extents. Padding again
                // changes nothing, because a padded cube's diagonal (about 1.73) is above the 0.1
                // threshold.
                commandInstanceId = QueueProgrammaticFocusViewCommand(
                    session.Id,
                    opToken,
                    PadWorldExtentsForZoom(worldExtents));
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-zoom-command-queued",
                    session,
                    "review-focus-zoom-command",
                    "queued",
                    new Dictionary<string, object>
                    {
                        { "instanceId", commandInstanceId },
                        { "operationToken", opToken },
                        { "centerX", center.X },
                        { "centerY", center.Y },
                        { "centerZ", center.Z },
                        { "viewHeight", viewHeight },
                        { "commandName", ProgrammaticFocusViewCommandName }
                    },
                    forceFlush: false);

                // The arguments activate the document, do not wrap up an inactive document, and do
                // not echo the command text. The call returns once the text is sent; the handler
                // runs afterwards.
                doc.SendStringToExecute(
                    "_." + ProgrammaticFocusViewCommandName + "\n",
                    true,
                    false,
                    false);
                return true;
            }
            catch (AccessViolationException ex)
            {
                // commandInstanceId stays 0 until queuing succeeds, so a fault before that point
                // leaves nothing to remove.
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                _logger.LogWarning("TryZoomCenterViaCommand", "ZOOM Center access violation — skipped", new Dictionary<string, object>
                {
                    { "Message", ex.Message }
                });
                return false;
            }
            catch (COMException ex)
            {
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                _logger.LogWarning("TryZoomCenterViaCommand", "ZOOM Center COM failure — skipped", new Dictionary<string, object>
                {
                    { "Message", ex.Message }
                });
                return false;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                _logger.LogWarning("TryZoomCenterViaCommand", "ZOOM Center failed — skipped", new Dictionary<string, object>
                {
                    { "Message", ex.Message }
                });
                return false;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                RecordViewMutationFault(
                    session ?? TryGetCadSessionForBreadcrumb(doc),
                    "review-focus-zoom-center-command",
                    ex,
                    opToken,
                    commandInstanceId);
                _logger.LogWarning("TryZoomCenterViaCommand", "ZOOM Center failed — skipped", new Dictionary<string, object>
                {
                    { "Message", ex.Message }
                });
                return false;
            }
        }

        /// <summary>
        /// Derives a view center and height from the padded box and reports whether all of them are
        /// finite and the height is positive. Extents (0,0,0)..(40,10,0) give center (20,5,0),
        /// spans 40 and 10, and height max(40 × 1.25, 0.5) = 50. A single point becomes a 1×1×1
        /// cube, giving height 1.25.
        /// </summary>
        private static bool TryGetZoomCenterArguments(
            Extents3d worldExtents,
            out Point3d center,
            out double viewHeight,
            out double spanX,
            out double spanY)
        {
            var inflated = PadWorldExtentsForZoom(worldExtents);
            var min = inflated.MinPoint;
            var max = inflated.MaxPoint;
            center = new Point3d(
                (min.X + max.X) * 0.5,
                (min.Y + max.Y) * 0.5,
                (min.Z + max.Z) * 0.5);

            spanX = Math.Abs(max.X - min.X);
            spanY = Math.Abs(max.Y - min.Y);
            viewHeight = Math.Max(
                Math.Max(spanX, spanY) * FocusZoomViewPaddingFactor,
                DegenerateZoomWorldHalfSpan);

            return !double.IsNaN(center.X) &&
                !double.IsNaN(center.Y) &&
                !double.IsNaN(center.Z) &&
                !double.IsInfinity(center.X) &&
                !double.IsInfinity(center.Y) &&
                !double.IsInfinity(center.Z) &&
                !double.IsNaN(viewHeight) &&
                !double.IsInfinity(viewHeight) &&
                viewHeight > 0;
        }

        /// <summary>
        /// Object-based variant of the queued zoom. It re-reads the object's bounds under a read
        /// lock, queues the padded bounds and sends the command, returning true once the command
        /// was sent. It returns false for an unusable id, a stale token, no active document, a
        /// running command, no session, or bounds that cannot be captured. Any later fault removes
        /// the queued request before being logged and traced.
        /// </summary>
        private static bool TryZoomObjectViaCommand(
            Editor ed,
            ObjectId objectId,
            int opToken,
            string documentKey = null,
            string processTypeName = null,
            Dictionary<string, object> traceMetadata = null)
        {
            if (ed == null || objectId.IsNull || !objectId.IsValid ||
                objectId.IsErased)
            {
                return false;
            }

            Document document = null;
            CadDocumentSession session = null;
            long commandInstanceId = 0;
            try
            {
                // The token is checked before any document access and again after the session
                // lookup, so a request superseded while the lookup ran is dropped.
                if (opToken != Volatile.Read(ref _pendingFocusToken))
                {
                    return false;
                }

                document = DocumentManager.ActiveDocument;
                if (document == null)
                {
                    return false;
                }

                var commandInProgress = document.CommandInProgress;
                if (!string.IsNullOrWhiteSpace(commandInProgress))
                {
                    _logger.LogWarning(
                        "TryZoomObjectViaCommand",
                        "ZoomSkippedCommandInProgress",
                        new Dictionary<string, object>
                        {
                            { "ObjectId", objectId.Handle.Value },
                            { "CurrentCommand", commandInProgress }
                        });
                    return false;
                }

                session = TryGetCadSessionForBreadcrumb(document);
                if (session == null ||
                    string.IsNullOrWhiteSpace(session.Id) ||
                    opToken != Volatile.Read(ref _pendingFocusToken))
                {
                    return false;
                }

                var stopwatch = Stopwatch.StartNew();
                // TryCaptureObjectBoundsForZoom can succeed yet yield no bounds, for an object
                // with neither Bounds nor usable GeometricExtents, so both the flag and HasValue
                // are checked.
                if (!TryCaptureObjectBoundsForZoom(
                        document,
                        objectId,
                        documentKey,
                        processTypeName,
                        traceMetadata,
                        stopwatch,
                        out var capturedBounds) ||
                    !capturedBounds.HasValue)
                {
                    return false;
                }

                commandInstanceId = QueueProgrammaticFocusViewCommand(
                    session.Id,
                    opToken,
                    PadWorldExtentsForZoom(capturedBounds.Value));
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-zoom-command-queued",
                    session,
                    "review-focus-zoom-command",
                    "queued",
                    new Dictionary<string, object>
                    {
                        { "instanceId", commandInstanceId },
                        { "operationToken", opToken },
                        { "objectId", objectId.Handle.Value.ToString() },
                        { "commandName", ProgrammaticFocusViewCommandName }
                    },
                    forceFlush: false);
                document.SendStringToExecute(
                    "_." + ProgrammaticFocusViewCommandName + "\n",
                    true,
                    false,
                    false);
                _logger.LogOperation(
                    "TryZoomObjectViaCommand",
                    "Queueing ZOOM Object command",
                    new Dictionary<string, object>
                    {
                        { "ObjectId", objectId.Handle.Value },
                        { "InstanceId", commandInstanceId }
                    });
                // The trace outcome "command_object_queued" only reflects sending the command.
                // Whether the view changed is reported later by the handler's own breadcrumbs.
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_zoom_complete",
                    "cad_focus_zoom",
                    outcome: "command_object_queued",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", objectId.Handle.Value.ToString() },
                            { "zoom_path", "zoom_object" },
                            { "command_instance_id", commandInstanceId }
                        }));
                return true;
            }
            catch (AccessViolationException ex)
            {
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                _logger.LogWarning(
                    "TryZoomObjectViaCommand",
                    "ZOOM Object access violation - skipped",
                    new Dictionary<string, object>
                    {
                        { "ObjectId", objectId.Handle.Value },
                        { "Error", ex.Message }
                    });
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_zoom_complete",
                    "cad_focus_zoom",
                    outcome: "command_object_access_violation",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", objectId.Handle.Value.ToString() }
                        }),
                    forceFlush: true);
                return false;
            }
            catch (COMException ex)
            {
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                _logger.LogWarning(
                    "TryZoomObjectViaCommand",
                    "ZOOM Object COM failure - skipped",
                    new Dictionary<string, object>
                    {
                        { "ObjectId", objectId.Handle.Value },
                        { "Error", ex.Message }
                    });
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_zoom_complete",
                    "cad_focus_zoom",
                    outcome: "command_object_com_failure",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", objectId.Handle.Value.ToString() }
                        }),
                    forceFlush: true);
                return false;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                _logger.LogWarning(
                    "TryZoomObjectViaCommand",
                    "ZOOM Object failed - skipped",
                    new Dictionary<string, object>
                    {
                        { "ObjectId", objectId.Handle.Value },
                        { "Error", ex.Message }
                    });
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_zoom_complete",
                    "cad_focus_zoom",
                    outcome: "command_object_failure",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", objectId.Handle.Value.ToString() }
                        }),
                    forceFlush: true);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                _logger.LogWarning(
                    "TryZoomObjectViaCommand",
                    "ZOOM Object failed - skipped",
                    new Dictionary<string, object>
                    {
                        { "ObjectId", objectId.Handle.Value },
                        { "Error", ex.Message }
                    });
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_zoom_complete",
                    "cad_focus_zoom",
                    outcome: "command_object_invalid_state",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", objectId.Handle.Value.ToString() }
                        }),
                    forceFlush: true);
                return false;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                if (commandInstanceId > 0)
                {
                    RemoveQueuedProgrammaticFocusViewCommand(commandInstanceId);
                }
                RecordViewMutationFault(
                    session ?? TryGetCadSessionForBreadcrumb(document),
                    "review-focus-zoom-object-command",
                    ex,
                    opToken,
                    commandInstanceId);
                _logger.LogWarning(
                    "TryZoomObjectViaCommand",
                    "ZOOM Object failed - skipped",
                    new Dictionary<string, object>
                    {
                        { "ObjectId", objectId.Handle.Value },
                        { "Error", ex.Message }
                    });
                return false;
            }
        }

        /// <summary>
        /// Zooms to an object by handle through the gate and waits for the queued command,
        /// returning true only when the handler set the view. It reads but does not bump the focus
        /// token, so any later focus, highlight or clear request supersedes it, while earlier ones
        /// are not cancelled. Returns false during teardown, for a null session or blank handle, or
        /// when the gate reports anything other than Executed.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static async Task<bool> TryCommandZoomToHandleAsync(
            CadDocumentSession session,
            string handle,
            string documentKey = null,
            string processTypeName = null,
            Dictionary<string, object> traceMetadata = null)
        {
            if (IsReviewTeardownInProgress)
            {
                _logger.LogOperation("TryCommandZoomToObjectId", "Skipping zoom during review teardown");
                return false;
            }

            if (session == null || string.IsNullOrWhiteSpace(handle))
            {
                return false;
            }

            // Captured once. Every later step compares it with the live token and stops quietly if
            // a newer request has arrived.
            var opToken = Volatile.Read(ref _pendingFocusToken);
            // zoomCompleted and commandFaulted are set inside the gate callback and read after the
            // await. They give the final result and decide between the "faulted" and "superseded"
            // labels.
            var zoomCompleted = false;
            var commandFaulted = false;
            var workPolicy = CadWorkPolicy.RequireQuiescence;
            CadCommandGate.RecordCrashBreadcrumb(
                "review-focus-command-requested",
                session,
                "review-focus-command-zoom",
                "queued",
                new Dictionary<string, object>
                {
                    { "handle", handle },
                    { "opToken", opToken },
                    { "policy", workPolicy.ToString() }
                },
                forceFlush: false);
            var appThreadStopwatch = Stopwatch.StartNew();
            // The callback returns true on every path, including a stale token or an unknown
            // handle. An Executed outcome therefore only means the callback ran; zoomCompleted
            // carries the real result.
            var outcome = await CadCommandGate
                .EnqueueAsyncOperation(
                    session,
                    "focus:" + session.Id,
                    async document =>
                    {
                        if (opToken != Volatile.Read(ref _pendingFocusToken) ||
                            !ObjectHelpers.TryGetObjectIdFromHandle(session.Database, handle, out var objectId))
                        {
                            return true;
                        }

                        RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_zoom_only_app_thread_start",
                            "cad_focus_zoom",
                            outcome: "started",
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "object_id", handle },
                                    { "op_token", opToken }
                                }));

                        Extents3d? capturedBounds = null;
                        var objectAccessStopwatch = Stopwatch.StartNew();
                        try
                        {
                            // A false return means the object could not be read, and that failure
                            // is already traced. A true return with null bounds is handled just
                            // below.
                            if (!TryCaptureObjectBoundsForZoom(
                                    document,
                                    objectId,
                                    documentKey,
                                    processTypeName,
                                    traceMetadata,
                                    objectAccessStopwatch,
                                    out capturedBounds))
                            {
                                return true;
                            }

                            RecordCadTraceEvent(
                                documentKey,
                                processTypeName,
                                "cad_zoom_only_reacquire_complete",
                                "cad_object_access",
                                objectAccessStopwatch.ElapsedMilliseconds,
                                capturedBounds.HasValue ? "bounds_captured" : "bounds_unavailable",
                                metadata: MergeTraceMetadata(
                                    traceMetadata,
                                    new Dictionary<string, object>
                                    {
                                        { "object_id", handle }
                                    }));

                            if (!capturedBounds.HasValue)
                            {
                                _logger.LogWarning("TryCommandZoomToObjectId", "Skipping zoom — bounds unavailable", new Dictionary<string, object>
                                {
                                    { "ObjectId", objectId.Handle.Value }
                                });
                                return true;
                            }

                            if (document.Editor == null)
                            {
                                return true;
                            }

                            // Last token check before queuing; a stale request ends the callback
                            // without sending a command.
                            if (opToken != Volatile.Read(ref _pendingFocusToken))
                            {
                                return true;
                            }

                            var commandCompletion = default(Task<bool>);
                            // The command task resolves from the handler's finally or skip path,
                            // from InvalidatePendingFocusOperations, from removal, or from being
                            // dropped for another session. If none of these happens, the timeout
                            // below ends the wait.
                            var commandInstanceId = QueueProgrammaticFocusViewCommand(
                                session.Id,
                                opToken,
                                PadWorldExtentsForZoom(capturedBounds.Value),
                                handle,
                                processTypeName,
                                out commandCompletion);
                            CadCommandGate.RecordCrashBreadcrumb(
                                "review-focus-zoom-command-queued",
                                session,
                                "review-focus-zoom-command",
                                "queued",
                                new Dictionary<string, object>
                                {
                                    { "instanceId", commandInstanceId },
                                    { "operationToken", opToken },
                                    { "handle", handle },
                                    { "commandName", ProgrammaticFocusViewCommandName }
                                },
                                forceFlush: false);
                            // The handler takes the first request queued for this session. That is
                            // this request unless earlier ones for the same session are still
                            // waiting ahead of it.
                            document.SendStringToExecute(
                                "_." + ProgrammaticFocusViewCommandName + "\n",
                                true,
                                false,
                                false);

                            // Keep this callback busy until the queued command
                            // completes or times out, so the gate does not treat
                            // the document as idle while the zoom is pending.
                            const int focusZoomCommandTimeoutSeconds = 8;
                            // If the handler finishes within 2 seconds, its boolean becomes
                            // zoomCompleted. If 8 seconds pass first, the request is removed when
                            // still queued. A request the handler already took may still move the
                            // view later, which the breadcrumb records as commandMayStillComplete.
                            var commandReply =
                                await Task.WhenAny(
                                    commandCompletion,
                                    Task.Delay(
                                        TimeSpan.FromSeconds(
                                            focusZoomCommandTimeoutSeconds)))
                                    .ConfigureAwait(false);
                            if (ReferenceEquals(commandReply, commandCompletion))
                            {
                                zoomCompleted = await commandCompletion
                                    .ConfigureAwait(false);
                            }
                            else
                            {
                                var removed =
                                    RemoveQueuedProgrammaticFocusViewCommand(
                                        commandInstanceId);
                                CadCommandGate.RecordCrashBreadcrumb(
                                    "review-focus-command-timed-out",
                                    session,
                                    "review-focus-command-zoom",
                                    "timed_out",
                                    new Dictionary<string, object>
                                    {
                                        { "handle", handle },
                                        { "opToken", opToken },
                                        { "commandInstanceId", commandInstanceId },
                                        { "timeoutSeconds",
                                          focusZoomCommandTimeoutSeconds },
                                        { "queuedRequestRemoved", removed },
                                        { "commandMayStillComplete", !removed }
                                    },
                                    forceFlush: true);
                                // A timeout counts as a fault, so the final trace reads "faulted"
                                // rather than "superseded".
                                commandFaulted = true;
                            }
                        }
                        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                        {
                            // Non-critical exceptions are recorded and swallowed, so the callback
                            // still returns true. The outer method then returns false because
                            // zoomCompleted was never set.
                            commandFaulted = true;
                            CadCommandGate.RecordCrashBreadcrumb(
                                "review-focus-command-faulted",
                                session,
                                "review-focus-command-zoom",
                                "faulted",
                                new Dictionary<string, object>
                                {
                                    { "handle", handle },
                                    { "opToken", opToken },
                                    { "exceptionType", ex.GetType().FullName },
                                    { "hresult", ex.HResult },
                                    { "message", ex.Message }
                                },
                                forceFlush: false);
                            RecordCadTraceEvent(
                                documentKey,
                                processTypeName,
                                "cad_zoom_only_complete",
                                "cad_focus_zoom",
                                appThreadStopwatch.ElapsedMilliseconds,
                                "faulted",
                                metadata: MergeTraceMetadata(
                                    traceMetadata,
                                    new Dictionary<string, object>
                                    {
                                        { "object_id", handle }
                                    }),
                                forceFlush: true);
                            _logger.LogError("TryCommandZoomToObjectId", "Deferred command zoom failed", ex, new Dictionary<string, object>
                            {
                                { "ObjectId", handle }
                            });
                        }

                        return true;
                    },
                    CancellationToken.None,
                    workPolicy)
                .ConfigureAwait(false);
            // Any gate outcome other than Executed returns false without further tracing.
            if (outcome != CadWorkOutcome.Executed)
            {
                return false;
            }

            // A callback that ran without a successful zoom is labelled "faulted" for exceptions
            // and timeouts. Everything else, including stale tokens, unknown handles, missing
            // bounds and handler refusals, is labelled "superseded".
            if (!zoomCompleted)
            {
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-command-skipped",
                    session,
                    "review-focus-command-zoom",
                    commandFaulted ? "faulted" : "superseded",
                    new Dictionary<string, object>
                    {
                        { "handle", handle },
                        { "opToken", opToken }
                    },
                    forceFlush: false);
            }
            RecordCadTraceEvent(
                documentKey,
                processTypeName,
                "cad_zoom_only_complete",
                "cad_focus_zoom",
                appThreadStopwatch.ElapsedMilliseconds,
                zoomCompleted
                    ? "command_center_completed"
                    : commandFaulted ? "faulted" : "superseded",
                metadata: MergeTraceMetadata(
                    traceMetadata,
                    new Dictionary<string, object>
                    {
                        { "object_id", handle }
                    }));
            return zoomCompleted;
        }

        /// <summary>
        /// Opens the object read-only under a document read lock and captures its extents,
        /// preferring DBObject.Bounds and falling back to Entity.GeometricExtents. Returns true
        /// whenever the object was opened, even if neither source gave bounds, so callers must also
        /// check capturedBounds.HasValue. Returns false for an unusable id, a missing transaction
        /// manager or object, or any of the listed exception types, each traced with its own
        /// outcome label.
        /// </summary>
        private static bool TryCaptureObjectBoundsForZoom(
            Document doc,
            ObjectId objectId,
            string documentKey,
            string processTypeName,
            Dictionary<string, object> traceMetadata,
            Stopwatch objectAccessStopwatch,
            out Extents3d? capturedBounds)
        {
            capturedBounds = null;
            if (doc == null ||
                objectId.IsNull ||
                !objectId.IsValid ||
                objectId.IsErased)
            {
                return false;
            }

            try
            {
                var transactionManager = doc.Database?.TransactionManager;
                if (transactionManager == null)
                {
                    RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_zoom_only_reacquire_complete",
                        "cad_object_access",
                        objectAccessStopwatch.ElapsedMilliseconds,
                        "missing_transaction_manager",
                        metadata: MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "object_id", objectId.Handle.Value.ToString() }
                            }),
                        forceFlush: true);
                    return false;
                }

                using (doc.LockDocument(
                           DocumentLockMode.Read,
                           null,
                           null,
                           false))
                using (var trans = transactionManager.StartOpenCloseTransaction())
                {
                    // Re-checked after taking the lock, since the object may have been erased
                    // between the first check and acquiring the lock.
                    if (!objectId.IsValid || objectId.IsNull || objectId.IsErased)
                    {
                        return false;
                    }

                    var dbObject = trans.GetObject(
                        objectId,
                        OpenMode.ForRead,
                        false);
                    if (dbObject == null)
                    {
                        RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_zoom_only_reacquire_complete",
                            "cad_object_access",
                            objectAccessStopwatch.ElapsedMilliseconds,
                            "object_missing",
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "object_id", objectId.Handle.Value.ToString() }
                                }));
                        return false;
                    }

                    if (dbObject.Bounds.HasValue)
                    {
                        capturedBounds = dbObject.Bounds.Value;
                    }
                    else if (dbObject is Entity entity)
                    {
                        // An AutoCAD exception from GeometricExtents leaves capturedBounds null
                        // instead of failing the whole capture.
                        try
                        {
                            capturedBounds = entity.GeometricExtents;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                        }
                    }

                    trans.Commit();
                    return true;
                }
            }
            catch (NullReferenceException ex)
            {
                RecordZoomOnlyReacquireFailure(
                    documentKey,
                    processTypeName,
                    traceMetadata,
                    objectAccessStopwatch,
                    objectId,
                    "native_null",
                    ex);
                return false;
            }
            catch (ObjectDisposedException ex)
            {
                RecordZoomOnlyReacquireFailure(
                    documentKey,
                    processTypeName,
                    traceMetadata,
                    objectAccessStopwatch,
                    objectId,
                    "object_disposed",
                    ex);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                RecordZoomOnlyReacquireFailure(
                    documentKey,
                    processTypeName,
                    traceMetadata,
                    objectAccessStopwatch,
                    objectId,
                    "invalid_state",
                    ex);
                return false;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                RecordZoomOnlyReacquireFailure(
                    documentKey,
                    processTypeName,
                    traceMetadata,
                    objectAccessStopwatch,
                    objectId,
                    "acad_exception",
                    ex);
                return false;
            }
            catch (COMException ex)
            {
                RecordZoomOnlyReacquireFailure(
                    documentKey,
                    processTypeName,
                    traceMetadata,
                    objectAccessStopwatch,
                    objectId,
                    "com_exception",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Shared trace-and-log helper for bounds-capture failures. A null stopwatch gives no
        /// duration, and an invalid id is reported as "invalid" instead of reading its handle.
        /// </summary>
        private static void RecordZoomOnlyReacquireFailure(
            string documentKey,
            string processTypeName,
            Dictionary<string, object> traceMetadata,
            Stopwatch objectAccessStopwatch,
            ObjectId objectId,
            string outcome,
            Exception ex)
        {
            RecordCadTraceEvent(
                documentKey,
                processTypeName,
                "cad_zoom_only_reacquire_complete",
                "cad_object_access",
                objectAccessStopwatch?.ElapsedMilliseconds,
                outcome,
                metadata: MergeTraceMetadata(
                    traceMetadata,
                    new Dictionary<string, object>
                    {
                        { "object_id", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                        { "exception_type", ex?.GetType().FullName ?? string.Empty },
                        { "exception_message", ex?.Message ?? string.Empty }
                    }),
                forceFlush: true);
            _logger.LogWarning(
                "TryCommandZoomToObjectId",
                "Skipping zoom after object reacquire failure",
                new Dictionary<string, object>
                {
                    { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                    { "Outcome", outcome ?? string.Empty },
                    { "Error", ex?.Message ?? string.Empty }
                });
        }

        /// <summary>
        /// Centers the view on a world-space point by queueing the focus zoom command.
        /// </summary>
        /// <param name="x">World X</param>
        /// <param name="y">World Y</param>
        /// <param name="z">World Z</param>
        /// <param name="halfSpan">World half-width/height/depth of the zoom box centered on the point</param>
        [HandleProcessCorruptedStateExceptions]
        public static bool TryCommandZoomToWorldPoint(
            double x,
            double y,
            double z,
            double halfSpan = 10.0)
        {
            // Builds a cube around the point and queues the zoom through TryZoomCenterViaCommand
            // with the current token, so any later request makes it stale. halfSpan is raised to
            // at least 0.25; with the default 10, the point (100, 200, 0) gives the box (90, 190,
            // -10)..(110, 210, 10). A cube with half-span 0.25 or more has a diagonal of at least
            // 0.87, so degenerate padding never applies.
            var ed = DocumentManager.DocumentEditor;
            if (ed == null)
            {
                return false;
            }

            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) ||
                double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z))
            {
                return false;
            }

            halfSpan = Math.Max(halfSpan, 0.25);
            var worldExtents = new Extents3d(
                new Point3d(x - halfSpan, y - halfSpan, z - halfSpan),
                new Point3d(x + halfSpan, y + halfSpan, z + halfSpan));

            var opToken = Volatile.Read(ref _pendingFocusToken);
            return TryZoomCenterViaCommand(ed, worldExtents, opToken);
        }

        /// <summary>
        /// Sets the editor view so the world box fills it with a 25% margin, keeping the view's
        /// direction, target and twist. The box is mapped into display coordinates, and its 2D
        /// width, height and center then drive the new view. Returns false when the editor check
        /// fails, the token is stale (opToken 0 skips that check), the result is non-finite or
        /// larger than 1e6, or the current view has no usable aspect ratio.
        /// </summary>
        public static bool ZoomWorldToEye(Editor ed, Extents3d extents, int opToken = 0)
        {
            if (!IsEditorSafeForSetCurrentView(ed, opToken))
            {
                return false;
            }

            using (var view = ed.GetCurrentView())
            {
                // Re-checked after reading the current view, so a request superseded during that
                // call does not go on to change the view.
                if (opToken != 0 && opToken != Volatile.Read(ref _pendingFocusToken))
                {
                    return false;
                }

                double padFactor = FocusZoomViewPaddingFactor;

                // Product of a rotation by minus the twist about the view direction through the
                // target, a shift to the target, and the plane-to-world frame of the view
                // direction. This maps display coordinates to world coordinates, so its inverse is
                // applied to the extents.
                Matrix3d matWCStoDCS = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                                     * Matrix3d.Displacement(view.Target - Point3d.Origin)
                                     * Matrix3d.PlaneToWorld(view.ViewDirection);

                matWCStoDCS = matWCStoDCS.Inverse();
                // After this call the extents are in display coordinates, where X and Y are the
                // on-screen horizontal and vertical directions.
                extents.TransformBy(matWCStoDCS);

                double dWidth = System.Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
                double dHeight = System.Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
                double dCenterX = (extents.MaxPoint.X + extents.MinPoint.X) / 2.0;
                double dCenterY = (extents.MaxPoint.Y + extents.MinPoint.Y) / 2.0;

                if (double.IsNaN(dWidth) || double.IsNaN(dHeight) ||
                    double.IsNaN(dCenterX) || double.IsNaN(dCenterY) ||
                    double.IsInfinity(dWidth) || double.IsInfinity(dHeight) ||
                    double.IsInfinity(dCenterX) || double.IsInfinity(dCenterY))
                {
                    return false;
                }

                if (dWidth > MaxEyeViewSize || dHeight > MaxEyeViewSize)
                {
                    return false;
                }

                // A zero or non-finite aspect ratio from the current view would make the aspect
                // matching below meaningless, so the zoom is refused.
                double viewAspect = view.Width / view.Height;
                if (double.IsNaN(viewAspect) || double.IsInfinity(viewAspect) || viewAspect <= 0)
                {
                    return false;
                }

                // A 40 × 10 box in a view of aspect 1.6 pads to 50 × 12.5. Because 50 exceeds 12.5
                // × 1.6 = 20, the height grows to 50 / 1.6 = 31.25, keeping the whole box visible
                // at the view's aspect. A zero-size box pads to 0.5 each way and then widens to
                // 0.8.
                double padWidth = Math.Max(dWidth * padFactor, DegenerateZoomWorldHalfSpan);
                double padHeight = Math.Max(dHeight * padFactor, DegenerateZoomWorldHalfSpan);
                if (padWidth > padHeight * viewAspect)
                {
                    padHeight = padWidth / viewAspect;
                }
                else
                {
                    padWidth = padHeight * viewAspect;
                }

                // Only width, height and center change. TrySetCurrentView repeats the validity and
                // token checks before applying the view.
                view.Width = padWidth;
                view.Height = padHeight;
                view.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d(dCenterX, dCenterY);

                return TrySetCurrentView(ed, view, opToken);
            }
        }

        /// <summary>Centers extents with <see cref="ZoomWorldToEye"/>, then falls back to AutoCAD <c>ZOOM Center</c> when view mutation traps.</summary>
        [HandleProcessCorruptedStateExceptions]
        private static bool TrySafeZoomWorldToEye(
            Editor ed,
            Extents3d worldExtents,
            ObjectId zoomObjectId,
            int opToken = 0,
            bool allowCommandFallback = true)
        {
            if (ed == null)
            {
                return false;
            }

            // A stale token returns false before any work; opToken 0 disables the check, as in
            // ZoomWorldToEye.
            if (opToken != 0 && opToken != Volatile.Read(ref _pendingFocusToken))
            {
                return false;
            }

            try
            {
                // Only finiteness of the spans is tested here. ZoomWorldToEye applies the size
                // limits after padding.
                var span = Math.Abs(worldExtents.MaxPoint.X - worldExtents.MinPoint.X);
                var yAbs = Math.Abs(worldExtents.MaxPoint.Y - worldExtents.MinPoint.Y);
                var zAbs = Math.Abs(worldExtents.MaxPoint.Z - worldExtents.MinPoint.Z);

                if (double.IsNaN(span) ||
                    double.IsNaN(yAbs) ||
                    double.IsNaN(zAbs) ||
                    double.IsInfinity(span) ||
                    double.IsInfinity(yAbs) ||
                    double.IsInfinity(zAbs))
                {
                    return false;
                }

                var zoomExtents = PadWorldExtentsForZoom(worldExtents);
                if (ZoomWorldToEye(ed, zoomExtents, opToken))
                {
                    return true;
                }

                // When the direct view change fails for any reason, including a stale token or a
                // refused view, the command path is tried if allowed. That path re-checks the
                // token itself, so a stale request still ends false.
                return allowCommandFallback &&
                    TryZoomCenterViaCommand(ed, PadWorldExtentsForZoom(worldExtents), opToken);
            }
            catch (AccessViolationException ex)
            {
                _logger.LogWarning("TrySafeZoomWorldToEye", "Zoom skipped due to access violation", new Dictionary<string, object>
                {
                    { "Message", ex.Message }
                });
                return allowCommandFallback &&
                    TryZoomCenterViaCommand(ed, PadWorldExtentsForZoom(worldExtents), opToken);
            }
            catch (Exception ex)
            {
                // Only OutOfMemoryException is rethrown. Every other exception, like the access
                // violation caught above, logs a warning and falls back to the queued command when
                // allowed.
                if (ex is OutOfMemoryException)
                {
                    throw;
                }

                _logger.LogWarning("TrySafeZoomWorldToEye", "Zoom skipped due to exception", new Dictionary<string, object>
                {
                    { "Message", ex.Message }
                });
                return allowCommandFallback &&
                    TryZoomCenterViaCommand(ed, PadWorldExtentsForZoom(worldExtents), opToken);
            }
        }

        /// <summary>
        /// Highlights an AutoCAD DB object by its handle.
        /// </summary>
        /// <param name="handle">The <see cref="ObjectId"/> handle to highlight.</param>
        public static Task<CadWorkOutcome> HighlightHandle(
            CadDocumentSession session,
            string handle,
            string documentKey = null,
            string processTypeName = null,
            Dictionary<string, object> traceMetadata = null)
        {
            // A null session or blank handle returns DocumentChanged without bumping the token.
            if (session == null || string.IsNullOrWhiteSpace(handle))
            {
                return Task.FromResult(CadWorkOutcome.DocumentChanged);
            }

            // Incrementing here supersedes earlier focus, highlight and handle-zoom work, and the
            // returned value is this request's own token. It is compared again before opening the
            // object and inside the transaction, so a newer request that arrives while this one
            // waits in the gate wins.
            var opToken = Interlocked.Increment(ref _pendingFocusToken);
            CadCommandGate.RecordCrashBreadcrumb(
                "review-highlight-cad-requested",
                session,
                "review-highlight",
                "queued",
                new Dictionary<string, object>
                {
                    { "handle", handle },
                    { "opToken", opToken }
                },
                forceFlush: false);

            return CadCommandGate.Observe(
                CadCommandGate.EnqueueAsync(
                    session,
                    "focus:" + session.Id,
                    doc =>
                    {
                        // A handle that no longer resolves in the session's database ends the
                        // callback quietly, without a breadcrumb.
                        if (!ObjectHelpers.TryGetObjectIdFromHandle(
                            session.Database,
                            handle,
                            out var objectId))
                        {
                            return;
                        }

                        // Only a read lock is taken, because adding a transient changes the
                        // display and not the database.
                        using (doc.LockDocument(
                            DocumentLockMode.Read,
                            null,
                            null,
                            false))
                        {
                            try
                            {
                                CadCommandGate.RecordCrashBreadcrumb(
                                    "review-highlight-cad-started",
                                    session,
                                    "review-highlight",
                                    "started",
                                    new Dictionary<string, object>
                                    {
                                        { "handle", handle },
                                        { "opToken", opToken },
                                        { "objectId", objectId.Handle.Value.ToString() }
                                    },
                                    forceFlush: true);
                                if (opToken != Volatile.Read(
                                    ref _pendingFocusToken))
                                {
                                    return;
                                }

                                var transactionManager =
                                    doc.Database?.TransactionManager;
                                if (transactionManager == null)
                                {
                                    return;
                                }

                                using (var transaction =
                                    transactionManager.StartOpenCloseTransaction())
                                {
                                    if (opToken != Volatile.Read(
                                        ref _pendingFocusToken))
                                    {
                                        return;
                                    }

                                    // Re-checked inside the transaction, since the handle was
                                    // resolved before the lock was taken.
                                    if (!objectId.IsValid || objectId.IsErased)
                                    {
                                        return;
                                    }

                                    var dbObject = transaction.GetObject(
                                        objectId,
                                        OpenMode.ForRead,
                                        false);
                                    if (dbObject != null)
                                    {
                                        // Draws the object in highlight mode as a transient.
                                        // ClearReviewHighlightsCore's global erase or
                                        // ScheduleClearHighlight for this handle removes it later.
                                        DocumentManager.TransientManager.AddTransient(
                                            dbObject,
                                            TransientDrawingMode.Highlight,
                                            0,
                                            new IntegerCollection());
                                        RecordCadTraceEvent(
                                            documentKey,
                                            processTypeName,
                                            "cad_focus_highlight_complete",
                                            "cad_focus_zoom",
                                            outcome: "highlighted",
                                            metadata: MergeTraceMetadata(
                                                traceMetadata,
                                                new Dictionary<string, object>
                                                {
                                                    { "object_id", objectId.Handle.Value.ToString() }
                                                }));
                                    }

                                    transaction.Commit();
                                }

                                CadCommandGate.RecordCrashBreadcrumb(
                                    "review-highlight-cad-completed",
                                    session,
                                    "review-highlight",
                                    "completed",
                                    new Dictionary<string, object>
                                    {
                                        { "handle", handle },
                                        { "opToken", opToken },
                                        { "objectId", objectId.Handle.Value.ToString() }
                                    },
                                    forceFlush: true);
                            }
                            catch (NullReferenceException ex)
                            {
                                // Each listed highlight failure is recorded as a flushed
                                // breadcrumb, logged and swallowed. Other exception types
                                // propagate to the gate.
                                RecordHighlightMutationFault(
                                    session,
                                    handle,
                                    objectId,
                                    opToken,
                                    ex);
                                _logger.LogError(
                                    "HighlightObjectByObjectId",
                                    "AddTransient highlight returned null from native interop",
                                    ex,
                                    new Dictionary<string, object>
                                    {
                                        { "ObjectId", objectId.Handle.Value }
                                    });
                            }
                            catch (ObjectDisposedException ex)
                            {
                                RecordHighlightMutationFault(
                                    session,
                                    handle,
                                    objectId,
                                    opToken,
                                    ex);
                                _logger.LogError(
                                    "HighlightObjectByObjectId",
                                    "AddTransient highlight object was disposed",
                                    ex,
                                    new Dictionary<string, object>
                                    {
                                        { "ObjectId", objectId.Handle.Value }
                                    });
                            }
                            catch (InvalidOperationException ex)
                            {
                                RecordHighlightMutationFault(
                                    session,
                                    handle,
                                    objectId,
                                    opToken,
                                    ex);
                                _logger.LogError(
                                    "HighlightObjectByObjectId",
                                    "AddTransient highlight skipped due to invalid document state",
                                    ex,
                                    new Dictionary<string, object>
                                    {
                                        { "ObjectId", objectId.Handle.Value }
                                    });
                            }
                            catch (COMException ex)
                            {
                                RecordHighlightMutationFault(
                                    session,
                                    handle,
                                    objectId,
                                    opToken,
                                    ex);
                                _logger.LogError(
                                    "HighlightObjectByObjectId",
                                    "AddTransient highlight failed",
                                    ex,
                                    new Dictionary<string, object>
                                    {
                                        { "ObjectId", objectId.Handle.Value }
                                    });
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception ex)
                            {
                                RecordHighlightMutationFault(
                                    session,
                                    handle,
                                    objectId,
                                    opToken,
                                    ex);
                                _logger.LogError(
                                    "HighlightObjectByObjectId",
                                    "AddTransient highlight failed",
                                    ex,
                                    new Dictionary<string, object>
                                    {
                                        { "ObjectId", objectId.Handle.Value }
                                    });
                            }
                        }
                    },
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence),
                "highlight handle");
        }

        /// <summary>
        /// Fault breadcrumb for highlights. A null handle or exception yields empty strings and
        /// HRESULT 0, and an invalid object id yields an empty objectId.
        /// </summary>
        private static void RecordHighlightMutationFault(
            CadDocumentSession session,
            string handle,
            ObjectId objectId,
            int opToken,
            Exception exception)
        {
            CadCommandGate.RecordCrashBreadcrumb(
                "review-highlight-cad-faulted",
                session,
                "review-highlight",
                "faulted",
                new Dictionary<string, object>
                {
                    { "handle", handle ?? string.Empty },
                    { "objectId", objectId.IsValid
                        ? objectId.Handle.Value.ToString()
                        : string.Empty },
                    { "opToken", opToken },
                    { "exceptionType", exception?.GetType().FullName ?? string.Empty },
                    { "hresult", exception?.HResult ?? 0 },
                    { "message", exception?.Message ?? string.Empty }
                },
                forceFlush: true);
        }

        /// <summary>
        /// Highlights an already opened object by its handle, resolving the session from the active
        /// document. The object must belong to that document for the handle to find it, and the
        /// returned task is discarded.
        /// </summary>
        public static void HighlightObjectDB(DBObject dBObject)
        {
            if (dBObject == null)
            {
                return;
            }

            HighlightHandle(
                CadCommandGate.GetSession(DocumentManager.ActiveDocument),
                dBObject.Handle.ToString());
        }

        /// <summary>
        /// Logs and ignores a null object. Otherwise it forwards to FocusHandle with the active
        /// document's session and the object's handle, discarding the returned task.
        /// </summary>
        public static void FocusObject(
            DBObject dBObject,
            bool canHighlight = true,
            bool preferCommandZoomOnly = false,
            bool allowSetCurrentViewFallback = false,
            string documentKey = null,
            string processTypeName = null,
            Dictionary<string, object> traceMetadata = null,
            bool allowCommandZoomFallback = true)
        {
            if (dBObject == null)
            {
                _logger.LogWarning("FocusObjectDBNull", "FocusObject called with null DBObject", new Dictionary<string, object>
                {
                    { "CanHighlight", canHighlight },
                    { "PreferCommandZoomOnly", preferCommandZoomOnly },
                    { "AllowSetCurrentViewFallback", allowSetCurrentViewFallback }
                });
                return;
            }

            FocusHandle(
                CadCommandGate.GetSession(DocumentManager.ActiveDocument),
                dBObject.Handle.ToString(),
                canHighlight,
                preferCommandZoomOnly,
                allowSetCurrentViewFallback,
                documentKey,
                processTypeName,
                traceMetadata,
                allowCommandZoomFallback);
        }

        /// <summary>
        /// Tries DBObject.Bounds first. When that is empty or throws one of the listed exceptions,
        /// it tries Entity.GeometricExtents for entities. Returns false for null objects, for
        /// non-entities without bounds, or when both sources fail; each failure is logged with the
        /// handle or "invalid".
        /// </summary>
        private static bool TryCaptureFocusBounds(
            DBObject dbObject,
            ObjectId objectId,
            out Extents3d bounds)
        {
            bounds = default;
            if (dbObject == null)
            {
                return false;
            }

            try
            {
                if (dbObject.Bounds.HasValue)
                {
                    bounds = dbObject.Bounds.Value;
                    return true;
                }
            }
            catch (NullReferenceException ex)
            {
                _logger.LogWarning("FocusObjectDB", "DBObject.Bounds returned null from native interop", new Dictionary<string, object>
                {
                    { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                    { "Error", ex.Message }
                });
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogWarning("FocusObjectDB", "DBObject.Bounds failed while capturing focus extents", new Dictionary<string, object>
                {
                    { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                    { "Error", ex.Message }
                });
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning("FocusObjectDB", "DBObject.Bounds unavailable while capturing focus extents", new Dictionary<string, object>
                {
                    { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                    { "Error", ex.Message }
                });
            }

            if (dbObject is Entity entity)
            {
                try
                {
                    bounds = entity.GeometricExtents;
                    return true;
                }
                catch (NullReferenceException ex)
                {
                    _logger.LogWarning("FocusObjectDB", "Entity.GeometricExtents returned null from native interop", new Dictionary<string, object>
                    {
                        { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                        { "Error", ex.Message }
                    });
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    _logger.LogWarning("FocusObjectDB", "Entity.GeometricExtents failed while capturing focus extents", new Dictionary<string, object>
                    {
                        { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                        { "Error", ex.Message }
                    });
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a highlight-mode transient in subdrawing mode 0 and reports success.
        /// Null-reference, AutoCAD and invalid-operation failures are logged and return false;
        /// other exceptions propagate.
        /// </summary>
        private static bool TryAddHighlightTransient(DBObject dbObject, ObjectId objectId)
        {
            if (dbObject == null)
            {
                return false;
            }

            try
            {
                DocumentManager.TransientManager.AddTransient(
                    dbObject,
                    TransientDrawingMode.Highlight,
                    0,
                    new IntegerCollection());
                return true;
            }
            catch (NullReferenceException ex)
            {
                _logger.LogWarning("FocusObjectDB", "AddTransient returned null from native interop", new Dictionary<string, object>
                {
                    { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                    { "Error", ex.Message }
                });
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogWarning("FocusObjectDB", "AddTransient failed while focusing object", new Dictionary<string, object>
                {
                    { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                    { "Error", ex.Message }
                });
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning("FocusObjectDB", "AddTransient unavailable while focusing object", new Dictionary<string, object>
                {
                    { "ObjectId", objectId.IsValid ? objectId.Handle.Value.ToString() : "invalid" },
                    { "Error", ex.Message }
                });
            }

            return false;
        }

        /// <summary>
        /// Application-side body of FocusHandle. With no open transaction, command-only zoom and no
        /// highlight, it goes straight to TryZoomObjectViaCommand. Otherwise it opens the object
        /// read-only, captures bounds, adds the highlight if asked, then zooms. Command-only mode
        /// queues the command and may fall back to a direct view change; normal mode sets the view
        /// directly and may fall back to the command. Exceptions other than out-of-memory,
        /// thread-abort and stack-overflow are recorded and swallowed.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static void RunFocusInApplicationContext(
            Document doc,
            ObjectId capturedObjectId,
            bool capturedPreferCommandZoomOnly,
            bool capturedAllowSetCurrentViewFallback,
            bool capturedAllowCommandZoomFallback,
            bool capturedCanHighlight,
            int opToken,
            string documentKey,
            string processTypeName,
            Dictionary<string, object> traceMetadata)
        {
            if (doc == null)
            {
                return;
            }

            var focusStopwatch = Stopwatch.StartNew();
            var session = TryGetCadSessionForBreadcrumb(doc);
            CadCommandGate.RecordCrashBreadcrumb(
                "review-focus-cad-started",
                session,
                "review-focus-cad",
                "started",
                new Dictionary<string, object>
                {
                    { "objectId", capturedObjectId.Handle.Value.ToString() },
                    { "opToken", opToken },
                    { "preferCommandZoomOnly", capturedPreferCommandZoomOnly },
                    { "allowSetCurrentViewFallback", capturedAllowSetCurrentViewFallback },
                    { "allowCommandZoomFallback", capturedAllowCommandZoomFallback },
                    { "canHighlight", capturedCanHighlight }
                },
                forceFlush: true);
            try
            {
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_app_thread_start",
                    "cad_focus_zoom",
                    outcome: "started",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", capturedObjectId.Handle.Value.ToString() },
                            { "op_token", opToken },
                            { "prefer_command_zoom_only", capturedPreferCommandZoomOnly },
                            { "allow_setcurrentview_fallback", capturedAllowSetCurrentViewFallback },
                            { "can_highlight", capturedCanHighlight }
                        }));

                // Stops if a newer focus, highlight or clear request bumped the token while this
                // callback waited in the gate.
                if (opToken != Volatile.Read(ref _pendingFocusToken))
                {
                    return;
                }

                // Both branches below need the transaction manager; without it the focus is
                // dropped with a warning.
                var transactionManager = doc.Database?.TransactionManager;
                if (transactionManager == null)
                {
                    _logger.LogWarning("FocusObjectDB", "Skipping focus because transaction manager is unavailable", new Dictionary<string, object>
                    {
                        { "ObjectId", capturedObjectId.Handle.Value },
                        { "PreferCommandZoomOnly", capturedPreferCommandZoomOnly },
                        { "CommandInProgress", doc.CommandInProgress ?? "none" }
                    });
                    return;
                }

                // A null TopTransaction means no transaction is open on the database. In that
                // case, a zoom-only request without highlight takes the lighter object-command
                // path and returns, whether or not that path succeeds.
                if (transactionManager.TopTransaction == null &&
                    capturedPreferCommandZoomOnly &&
                    !capturedCanHighlight)
                {
                    if (!TryZoomObjectViaCommand(
                        doc.Editor,
                        capturedObjectId,
                        opToken,
                        documentKey,
                        processTypeName,
                        traceMetadata))
                    {
                        _logger.LogWarning("FocusObjectDB", "Skipping zoom-only focus because no ambient transaction is available and command fallback failed", new Dictionary<string, object>
                        {
                            { "ObjectId", capturedObjectId.Handle.Value },
                            { "PreferCommandZoomOnly", capturedPreferCommandZoomOnly },
                            { "CanHighlight", capturedCanHighlight },
                            { "CommandInProgress", doc.CommandInProgress ?? "none" }
                        });
                    }
                    return;
                }

                Extents3d? captured = null;

                var objectAccessStopwatch = Stopwatch.StartNew();
                // The lock and transaction stay open through the highlight, so the object passed
                // to AddTransient is the instance opened here.
                using (doc.LockDocument(DocumentLockMode.Read, null, null, false))
                using (var transaction = transactionManager.StartOpenCloseTransaction())
                {
                    if (transaction == null)
                    {
                        _logger.LogWarning("FocusObjectDB", "Skipping focus because no transaction is available", new Dictionary<string, object>
                        {
                            { "ObjectId", capturedObjectId.Handle.Value },
                            { "PreferCommandZoomOnly", capturedPreferCommandZoomOnly },
                            { "CommandInProgress", doc.CommandInProgress ?? "none" }
                        });
                        RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_focus_reacquire_complete",
                            "cad_object_access",
                            objectAccessStopwatch.ElapsedMilliseconds,
                            "missing_transaction",
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "object_id", capturedObjectId.Handle.Value.ToString() }
                                }),
                            forceFlush: true);
                        return;
                    }

                    // The id came from a handle lookup before the lock was taken, so invalid or
                    // erased state is re-checked under the lock.
                    if (!capturedObjectId.IsValid ||
                        capturedObjectId.IsNull ||
                        capturedObjectId.IsErased)
                    {
                        return;
                    }

                    DBObject dbObject = null;
                    try
                    {
                        dbObject = transaction.GetObject(capturedObjectId, OpenMode.ForRead, false);
                    }
                    catch (NullReferenceException ex)
                    {
                        _logger.LogWarning("FocusObjectDB", "GetObject returned null from native interop during focus", new Dictionary<string, object>
                        {
                            { "ObjectId", capturedObjectId.IsValid ? capturedObjectId.Handle.Value.ToString() : "invalid" },
                            { "Error", ex.Message }
                        });
                        RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_focus_reacquire_complete",
                            "cad_object_access",
                            objectAccessStopwatch.ElapsedMilliseconds,
                            "native_null",
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "object_id", capturedObjectId.IsValid ? capturedObjectId.Handle.Value.ToString() : "invalid" }
                                }),
                            forceFlush: true);
                        return;
                    }

                    if (dbObject == null)
                    {
                        RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_focus_reacquire_complete",
                            "cad_object_access",
                            objectAccessStopwatch.ElapsedMilliseconds,
                            "object_missing",
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "object_id", capturedObjectId.Handle.Value.ToString() }
                                }));
                        return;
                    }

                    if (TryCaptureFocusBounds(dbObject, capturedObjectId, out var zoomExtents))
                    {
                        captured = zoomExtents;
                    }

                    RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_focus_reacquire_complete",
                        "cad_object_access",
                        objectAccessStopwatch.ElapsedMilliseconds,
                        captured.HasValue ? "bounds_captured" : "bounds_unavailable",
                        metadata: MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "object_id", capturedObjectId.Handle.Value.ToString() },
                                { "can_highlight", capturedCanHighlight }
                            }));

                    // Without bounds, a normal focus stops here before highlighting. A
                    // command-only focus continues, so its highlight is still applied even though
                    // no zoom will follow.
                    if (!captured.HasValue && !capturedPreferCommandZoomOnly)
                    {
                        return;
                    }

                    if (opToken != Volatile.Read(ref _pendingFocusToken))
                    {
                        return;
                    }

                    // The highlight is added only after the last token check, so a request
                    // superseded during the bounds capture adds nothing.
                    if (capturedCanHighlight)
                    {
                        var highlighted = TryAddHighlightTransient(dbObject, capturedObjectId);
                        RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_focus_highlight_complete",
                            "cad_focus_zoom",
                            outcome: highlighted ? "highlighted" : "highlight_skipped",
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "object_id", capturedObjectId.Handle.Value.ToString() }
                                }));
                    }

                    transaction.Commit();
                }

                if (opToken != Volatile.Read(ref _pendingFocusToken))
                {
                    return;
                }

                if (!capturedPreferCommandZoomOnly &&
                    !captured.HasValue)
                {
                    return;
                }

                var ed = doc.Editor;
                if (ed == null)
                {
                    return;
                }

                // Command-only mode queues the registered command with the captured bounds. If
                // that fails and a SetCurrentView fallback is allowed, it tries
                // TrySafeZoomWorldToEye, which may in turn retry the command path.
                if (capturedPreferCommandZoomOnly)
                {
                    // Without bounds the command is not attempted, so zoomOnlyApplied is false and
                    // the warning below is logged.
                    var zoomOnlyApplied = captured.HasValue &&
                        TryZoomCenterViaCommand(ed, captured.Value, opToken);
                    RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_focus_zoom_complete",
                        "cad_focus_zoom",
                        focusStopwatch.ElapsedMilliseconds,
                        zoomOnlyApplied ? "command_center_queued" : "command_center_skipped",
                        metadata: MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "object_id", capturedObjectId.Handle.Value.ToString() },
                                { "had_bounds", captured.HasValue },
                                { "allow_setcurrentview_fallback", capturedAllowSetCurrentViewFallback }
                            }));
                    if (!captured.HasValue)
                    {
                        _logger.LogWarning("FocusObjectDB", "Skipping command zoom because object bounds are unavailable", new Dictionary<string, object>
                        {
                            { "ObjectId", capturedObjectId.Handle.Value },
                            { "PreferCommandZoomOnly", true }
                        });
                    }

                    if (!zoomOnlyApplied && capturedAllowSetCurrentViewFallback && captured.HasValue)
                    {
                        var fallbackApplied = TrySafeZoomWorldToEye(
                            ed,
                            captured.Value,
                            capturedObjectId,
                            opToken,
                            true);
                        RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_focus_zoom_complete",
                            "cad_focus_zoom",
                            focusStopwatch.ElapsedMilliseconds,
                            fallbackApplied ? "setcurrentview_fallback_applied" : "setcurrentview_fallback_skipped",
                            metadata: MergeTraceMetadata(
                                traceMetadata,
                                new Dictionary<string, object>
                                {
                                    { "object_id", capturedObjectId.Handle.Value.ToString() }
                                }));
                    }
                    else if (!zoomOnlyApplied)
                    {
                        _logger.LogWarning("FocusObjectDB", "Command zoom (ZOOM Center) failed or skipped", new Dictionary<string, object>
                        {
                            { "ObjectId", capturedObjectId.Handle.Value },
                            { "HadBounds", captured.HasValue },
                            { "AllowSetCurrentViewFallback", capturedAllowSetCurrentViewFallback },
                            { "CommandInProgress", doc.CommandInProgress ?? "none" }
                        });
                    }
                }
                else
                {
                    // Normal mode tries a direct view change first, with the queued command as
                    // fallback only when allowCommandZoomFallback is true. captured always has a
                    // value here because of the bounds checks above.
                    var zoomApplied = TrySafeZoomWorldToEye(
                        ed,
                        captured.Value,
                        capturedObjectId,
                        opToken,
                        capturedAllowCommandZoomFallback);
                    RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_focus_zoom_complete",
                        "cad_focus_zoom",
                        focusStopwatch.ElapsedMilliseconds,
                        zoomApplied ? "setcurrentview_or_command_applied" : "zoom_skipped",
                        metadata: MergeTraceMetadata(
                            traceMetadata,
                            new Dictionary<string, object>
                            {
                                { "object_id", capturedObjectId.Handle.Value.ToString() }
                            }));
                }

                // The screen is refreshed only on the direct path. A command-only focus skips the
                // refresh because its zoom happens later, when the queued command runs.
                if (!capturedPreferCommandZoomOnly)
                {
                    try
                    {
                        Application.UpdateScreen();
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        _logger.LogError(
                            "FocusObjectDBError",
                            "UpdateScreen failed",
                            ex,
                            new Dictionary<string, object>
                            {
                                { "ObjectId", capturedObjectId.Handle.Value }
                            });
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger.LogError(
                            "FocusObjectDBError",
                            "UpdateScreen failed",
                            ex,
                            new Dictionary<string, object>
                            {
                                { "ObjectId", capturedObjectId.Handle.Value }
                            });
                    }
                }

                _logger.LogOperation("FocusObjectDBComplete", "Focus object operation completed in application context", new Dictionary<string, object>
                {
                    { "ObjectId", capturedObjectId.Handle.Value },
                    { "HighlightApplied", capturedCanHighlight },
                    { "PreferCommandZoomOnly", capturedPreferCommandZoomOnly }
                });
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-cad-completed",
                    session,
                    "review-focus-cad",
                    "completed",
                    new Dictionary<string, object>
                    {
                        { "objectId", capturedObjectId.Handle.Value.ToString() },
                        { "opToken", opToken },
                        { "durationMs", focusStopwatch.ElapsedMilliseconds }
                    },
                    forceFlush: true);
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_app_thread_complete",
                    "cad_focus_zoom",
                    focusStopwatch.ElapsedMilliseconds,
                    "completed",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", capturedObjectId.Handle.Value.ToString() }
                        }));
            }
            catch (AccessViolationException ex)
            {
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-cad-faulted",
                    session,
                    "review-focus-cad",
                    "faulted",
                    new Dictionary<string, object>
                    {
                        { "objectId", capturedObjectId.Handle.Value.ToString() },
                        { "opToken", opToken },
                        { "exceptionType", ex.GetType().FullName },
                        { "hresult", ex.HResult },
                        { "message", ex.Message },
                        { "durationMs", focusStopwatch.ElapsedMilliseconds }
                    },
                    forceFlush: true);
                _logger.LogError(
                    "FocusObjectDBError",
                    "Access violation during focus — highlight may remain",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "ObjectId", capturedObjectId.Handle.Value }
                    });
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_app_thread_complete",
                    "cad_focus_zoom",
                    focusStopwatch.ElapsedMilliseconds,
                    "access_violation",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", capturedObjectId.Handle.Value.ToString() }
                        }),
                    forceFlush: true);
            }
            catch (Exception ex)
            {
                // Out-of-memory, thread-abort and stack-overflow exceptions are rethrown.
                // Everything else is recorded as a fault breadcrumb, logged and traced, and the
                // callback ends normally.
                if (ex is OutOfMemoryException || ex is ThreadAbortException || ex is StackOverflowException)
                {
                    throw;
                }

                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-cad-faulted",
                    session,
                    "review-focus-cad",
                    "faulted",
                    new Dictionary<string, object>
                    {
                        { "objectId", capturedObjectId.Handle.Value.ToString() },
                        { "opToken", opToken },
                        { "exceptionType", ex.GetType().FullName },
                        { "hresult", ex.HResult },
                        { "message", ex.Message },
                        { "durationMs", focusStopwatch.ElapsedMilliseconds }
                    },
                    forceFlush: true);
                _logger.LogError("FocusObjectDBError", "Focus deferred callback failed", ex, new Dictionary<string, object>
                {
                    { "ObjectId", capturedObjectId.Handle },
                    { "Error", ex.Message }
                });
                RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_focus_app_thread_complete",
                    "cad_focus_zoom",
                    focusStopwatch.ElapsedMilliseconds,
                    "faulted",
                    metadata: MergeTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            { "object_id", capturedObjectId.Handle.Value.ToString() }
                        }),
                    forceFlush: true);
            }
        }

        /// <summary>
        /// Public entry for focusing an object by handle. It validates input, records the request,
        /// bumps the focus token and enqueues RunFocusInApplicationContext in the gate under the
        /// shared key "focus:" plus the session id, with the given policy and Superseded as the
        /// last EnqueueAsync argument. Returns DocumentChanged for a null session or blank handle,
        /// and Cancelled during teardown or when enqueueing throws synchronously.
        /// </summary>
        public static Task<CadWorkOutcome> FocusHandle(
            CadDocumentSession session,
            string handle,
            bool canHighlight = true,
            bool preferCommandZoomOnly = false,
            bool allowSetCurrentViewFallback = false,
            string documentKey = null,
            string processTypeName = null,
            Dictionary<string, object> traceMetadata = null,
            bool allowCommandZoomFallback = true,
            CadWorkPolicy policy = CadWorkPolicy.RequireQuiescence)
        {
            if (session == null || string.IsNullOrWhiteSpace(handle))
            {
                _logger.LogWarning(
                    "FocusObjectIdInvalid",
                    "FocusObject called without a valid document session and handle",
                    new Dictionary<string, object>
                    {
                        { "CanHighlight", canHighlight },
                        { "PreferCommandZoomOnly", preferCommandZoomOnly },
                        { "Handle", handle ?? string.Empty }
                    });
                return Task.FromResult(CadWorkOutcome.DocumentChanged);
            }

            if (IsReviewTeardownInProgress)
            {
                _logger.LogOperation("FocusObjectDB", "Skipping focus during review teardown", new Dictionary<string, object>
                {
                    { "Handle", handle },
                    { "CanHighlight", canHighlight }
                });
                return Task.FromResult(CadWorkOutcome.Cancelled);
            }

            _logger.LogOperation("FocusObjectDB", "Starting focus object operation", new Dictionary<string, object>
            {
                { "Handle", handle },
                { "CanHighlight", canHighlight },
                { "PreferCommandZoomOnly", preferCommandZoomOnly }
            });
            // The trace outcome only records whether the call came from application context; the
            // work is queued through the gate either way.
            RecordCadTraceEvent(
                documentKey,
                processTypeName,
                "cad_focus_start",
                "cad_focus_zoom",
                outcome: Application.DocumentManager.IsApplicationContext
                    ? "app_context_direct"
                    : "queued",
                metadata: MergeTraceMetadata(
                    traceMetadata,
                    new Dictionary<string, object>
                    {
                        { "object_id", handle },
                        { "can_highlight", canHighlight },
                        { "prefer_command_zoom_only", preferCommandZoomOnly },
                        { "allow_setcurrentview_fallback", allowSetCurrentViewFallback }
                    }));
            CadCommandGate.RecordCrashBreadcrumb(
                "review-focus-cad-requested",
                session,
                "review-focus",
                "queued",
                new Dictionary<string, object>
                {
                    { "handle", handle },
                    { "canHighlight", canHighlight },
                    { "preferCommandZoomOnly", preferCommandZoomOnly },
                    { "allowSetCurrentViewFallback", allowSetCurrentViewFallback },
                    { "allowCommandZoomFallback", allowCommandZoomFallback },
                    { "policy", policy.ToString() }
                },
                forceFlush: false);

            try
            {
                bool capturedPreferCommandZoomOnly = preferCommandZoomOnly;
                bool capturedAllowSetCurrentViewFallback = allowSetCurrentViewFallback;
                bool capturedAllowCommandZoomFallback = allowCommandZoomFallback;
                bool capturedCanHighlight = canHighlight;
                // The token is taken just before enqueueing, so this request supersedes every
                // earlier focus, highlight and handle zoom, and is itself superseded by any later
                // one.
                var opToken = Interlocked.Increment(ref _pendingFocusToken);
                return CadCommandGate.Observe(
                    CadCommandGate.EnqueueAsync(
                        session,
                        "focus:" + session.Id,
                    document =>
                    {
                        // Returns false without touching the drawing when superseded, during
                        // teardown, or when the handle no longer resolves. Returns true only after
                        // RunFocusInApplicationContext has run, whatever it managed to do.
                        if (opToken != Volatile.Read(ref _pendingFocusToken) ||
                            IsReviewTeardownInProgress)
                        {
                            return false;
                        }

                        if (!ObjectHelpers.TryGetObjectIdFromHandle(
                            session.Database,
                            handle,
                            out var objectId))
                        {
                            return false;
                        }

                        RunFocusInApplicationContext(
                            document,
                            objectId,
                            capturedPreferCommandZoomOnly,
                            capturedAllowSetCurrentViewFallback,
                            capturedAllowCommandZoomFallback,
                            capturedCanHighlight,
                            opToken,
                            documentKey,
                            processTypeName,
                            traceMetadata);
                        return true;
                    },
                    CancellationToken.None,
                    policy,
                    CadWorkOutcome.Superseded),
                    "focus handle");
            }
            catch (Exception ex)
            {
                // Covers exceptions thrown while building or enqueueing the work. Failures inside
                // the callback are handled within RunFocusInApplicationContext.
                _logger.LogError("FocusObjectDBError", "Failed to focus object", ex, new Dictionary<string, object>
                {
                    { "Handle", handle },
                    { "Error", ex.Message }
                });
                return Task.FromResult(CadWorkOutcome.Cancelled);
            }
        }

        /// <summary>
        /// Forwards to AutofixTraceService only when both a document key and a process type are
        /// given. Otherwise the event is dropped, so callers without trace context produce no trace
        /// records.
        /// </summary>
        private static void RecordCadTraceEvent(
            string documentKey,
            string processTypeName,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string outcome = null,
            Dictionary<string, object> metadata = null,
            bool forceFlush = false)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || string.IsNullOrWhiteSpace(processTypeName))
            {
                return;
            }

            AutofixTraceService.RecordScopedDocumentEvent(
                documentKey,
                processTypeName,
                eventName,
                phaseName,
                durationMs,
                outcome,
                metadata: metadata,
                forceFlush: forceFlush);
        }

        /// <summary>
        /// Merges trace metadata into a new case-insensitive dictionary, with extra values
        /// overriding baseline ones, and returns null when both are null or empty. Baseline
        /// {object_id: A, run: 1} with extra {OBJECT_ID: B} gives one object_id entry with value B,
        /// plus run 1. Neither input is modified.
        /// </summary>
        private static Dictionary<string, object> MergeTraceMetadata(
            Dictionary<string, object> baseline,
            Dictionary<string, object> extra)
        {
            if ((baseline == null || baseline.Count == 0) &&
                (extra == null || extra.Count == 0))
            {
                return null;
            }

            var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (baseline != null)
            {
                foreach (var pair in baseline)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            if (extra != null)
            {
                foreach (var pair in extra)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            return merged;
        }
    }
}
