/*
 * Holds CAD work items and command strings queued from non-modal UI code until the active drawing
 * is quiet, then runs them on the application thread during Idle or explicit drain passes.
 * Initialize must run first on the application thread. Callers then get a session from
 * RegisterDocument, ActivateDocument or GetSession and submit through EnqueueAsync,
 * EnqueueAsyncOperation or DispatchAsync. Each submission becomes a pending record with its own
 * task, cancellation registration and one-shot deadline timer. DrainOne takes ready work before
 * the head command dispatch, checking graph approval, CMDACTIVE, the running command and open
 * transactions. The queues, session list, active session and the single running asynchronous item
 * share one lock, and completions are made outside it through TrySetResult so each task finishes
 * once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Quiescence gate for every command queued from a non-modal UI surface.
    /// </summary>
    public static class CadCommandGate
    {
        /// <summary>
        /// Classifies what is occupying the drawing; GraphApproval takes precedence over a running
        /// command in GetBlockingState.
        /// </summary>
        private enum CadBlockingKind
        {
            None,
            Command,
            GraphApproval
        }

        /// <summary>
        /// Snapshot built by GetBlockingState. Command holds the blocking command name, "(unnamed)"
        /// when CMDACTIVE is set but no name could be read, or "GRAPHAPPROVAL" for an approval.
        /// </summary>
        private sealed class CadBlockingState
        {
            internal CadBlockingKind Kind;
            internal string Command;
        }

        /// <summary>
        /// Grace period for a command dispatch to find a quiet drawing. TimeoutPendingDispatch
        /// renews it for as long as a graph approval is active for the session.
        /// </summary>
        private const int QuiescenceTimeoutMs = 4000;
        /// <summary>
        /// Deadline for queued CAD work to start. Once an asynchronous item has started, reaching
        /// it only records a breadcrumb and does not end the item.
        /// </summary>
        private const int CadWorkTimeoutMs = 10000;
        private const string UnknownCommand = "(unnamed)";

        private static readonly GradingFeatureLinesLogger _logger =
            GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Commands that a non-deferred dispatch may be queued behind. Every apostrophe-separated
        /// part of the running command name must appear here, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> DrainableCommands =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "2DLINEWORK", "3DLINEWORK", "LOTZONEGRADING", "UPDATEGRADINGFL", "WRAPGEOMETRY",
                "LORDETEC_2DLINEWORK_ANYWAY", "LORDETEC_RUN_2DLINEWORK",
                "LORDETEC_3DLINEWORK_ANYWAY", "LORDETEC_RUN_3DLINEWORK",
                "LORDETEC_LOTZONEGRADING_ANYWAY",
                "CFB_E2E_CAD_QUIESCENCE_STRESS"
            };
        /// <summary>
        /// Single lock guarding every mutable static below. Callbacks, breadcrumbs and task
        /// completions run outside it.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// FIFO of command dispatches. Only the head is examined, so a blocked head holds back the
        /// entries behind it.
        /// </summary>
        private static readonly Queue<PendingDispatch> _pendingDispatches = new Queue<PendingDispatch>();
        /// <summary>
        /// Queue of CAD work keyed by session, generation and coalescing key. Add returns older
        /// items that the new one supersedes.
        /// </summary>
        private static readonly Core.CoalescingCadWorkQueue<PendingCadWork> _pendingCadWork =
            new Core.CoalescingCadWorkQueue<PendingCadWork>();
        /// <summary>
        /// Registered sessions, at most one non-invalidated entry per Document reference, as
        /// RegisterDocument enforces through FindSessionLocked.
        /// </summary>
        private static readonly List<CadDocumentSession> _sessions = new List<CadDocumentSession>();
        /// <summary>
        /// The session whose work may run. Items bound to any other session are cancelled as
        /// DocumentChanged when the active session switches.
        /// </summary>
        private static CadDocumentSession _activeSession;
        /// <summary>
        /// Asynchronous item between StartAsyncCadWork and FinishAsyncCadWork. While it is set,
        /// DrainOne starts nothing else, including command dispatches.
        /// </summary>
        private static PendingCadWork _activeAsyncWork;
        /// <summary>
        /// Incremented before use, so the first session receives generation 1.
        /// </summary>
        private static long _nextGeneration;
        /// <summary>
        /// Thread id recorded by Initialize. -1 means no application thread is known, so
        /// OnApplicationThread is false.
        /// </summary>
        private static int _applicationThreadId = -1;
        /// <summary>
        /// Tracks whether OnIdle is subscribed so that Shutdown detaches it only once.
        /// </summary>
        private static bool _idleHooked;
        private static bool _initialized;
        private static bool _shuttingDown;
        /// <summary>
        /// Reentrancy guard for ScheduleApplicationDrain. A drain started from a callback inside a
        /// running drain returns at once.
        /// </summary>
        private static bool _applicationDrainScheduled;

        /// <summary>
        /// Queued command string plus its callbacks. BeforeDispatch runs just before sending, and
        /// Cleanup receives the final outcome exactly once through Complete.
        /// </summary>
        private sealed class PendingDispatch
        {
            internal CadDocumentSession Session;
            internal string CommandString;
            internal string RequestName;
            internal Action BeforeDispatch;
            internal Action<CadDispatchOutcome> Cleanup;
            internal bool DeferUntilIdle;
            /// <summary>
            /// Environment.TickCount value at which the dispatch expires. It is compared as
            /// TickCount - DeadlineTick &gt;= 0 so that the check survives the wrap of the tick
            /// counter.
            /// </summary>
            internal int DeadlineTick;
            internal TaskCompletionSource<CadDispatchOutcome> Completion;
            internal CancellationTokenRegistration CancellationRegistration;
            internal Timer DeadlineTimer;
        }

        /// <summary>
        /// Queued unit of CAD work. Exactly one of Action and AsyncAction is set; EnqueueWork
        /// rejects a record that has neither.
        /// </summary>
        private sealed class PendingCadWork
        {
            internal CadDocumentSession Session;
            internal string CoalescingKey;
            internal Func<Document, bool> Action;
            internal Func<Document, Task<bool>> AsyncAction;
            /// <summary>
            /// Outcome reported when a synchronous Action returns false. Asynchronous actions map
            /// false to Failed in FinishAsyncCadWork instead.
            /// </summary>
            internal CadWorkOutcome FalseOutcome;
            internal CadWorkPolicy Policy;
            internal DateTimeOffset EnqueuedAtUtc;
            internal DateTimeOffset StartedAtUtc;
            internal int DeadlineTick;
            /// <summary>
            /// Outcome recorded while the asynchronous action is still running, for example
            /// Cancelled or DocumentChanged. FinishAsyncCadWork reports it instead of the action's
            /// own result.
            /// </summary>
            internal CadWorkOutcome? DeferredOutcome;
            internal TaskCompletionSource<CadWorkOutcome> Completion;
            internal CancellationTokenRegistration CancellationRegistration;
            internal Timer DeadlineTimer;
        }

        /// <summary>
        /// True only after Initialize has recorded a thread id and the caller is on that same
        /// managed thread. The `is int` pattern only copies the volatile read into a local.
        /// </summary>
        private static bool OnApplicationThread =>
            Volatile.Read(ref _applicationThreadId) is int applicationThreadId &&
            applicationThreadId != -1 &&
            Thread.CurrentThread.ManagedThreadId == applicationThreadId;

        public static void Initialize()
        {
            // Checking and resetting the flags under the lock lets a Shutdown followed by
            // Initialize start the gate again.
            lock (_gate)
            {
                if (_initialized)
                    return;
                _shuttingDown = false;
            }
            // The thread id is published before Idle is hooked, so the first OnIdle call already
            // sees OnApplicationThread as true.
            Volatile.Write(ref _applicationThreadId, Thread.CurrentThread.ManagedThreadId);
            Application.Idle += OnIdle;
            lock (_gate)
            {
                // _initialized is set only after hooking, so EnqueueWork and DispatchAsync keep
                // answering Cancelled until Idle draining can happen.
                _idleHooked = true;
                _initialized = true;
            }
        }

        public static void Shutdown()
        {
            var cancelled = new List<PendingCadWork>();
            var dispatches = new List<PendingDispatch>();
            PendingCadWork interrupted = null;
            // Setting _shuttingDown first makes concurrent enqueues and drains reject or stop, and
            // a second Shutdown call returns here.
            lock (_gate)
            {
                if (_shuttingDown)
                    return;
                _shuttingDown = true;
                _initialized = false;
            }

            // Any open graph approval is cancelled before the queues are emptied, so a dispatch it
            // was holding is not left waiting.
            GraphApprovalGate.CancelActive();
            if (_idleHooked)
            {
                try { Application.Idle -= OnIdle; }
                catch (Exception ex) { _logger.LogMessage("CadCommandGate: Idle shutdown failed: " + ex.Message); }
            }

            lock (_gate)
            {
                _idleHooked = false;
                _applicationDrainScheduled = false;
                // Everything is gathered under the lock, but completions run afterwards, because
                // Complete invokes cleanup callbacks and breadcrumbs that must not run while the
                // lock is held.
                cancelled.AddRange(_pendingCadWork.RemoveWhere(_ => true));
                interrupted = _activeAsyncWork;
                while (_pendingDispatches.Count > 0)
                    dispatches.Add(_pendingDispatches.Dequeue());
                foreach (var session in _sessions)
                    session.IsInvalidated = true;
                _sessions.Clear();
                _activeSession = null;
            }

            foreach (var pending in cancelled) Complete(pending, CadWorkOutcome.Cancelled);
            // The running asynchronous item cannot be stopped here. Its outcome is pre-set to
            // Cancelled, and its own continuation completes it when the action finishes.
            if (interrupted != null)
                DeferActiveAsyncOutcome(interrupted, CadWorkOutcome.Cancelled, "shutdown");
            foreach (var pending in dispatches) Complete(pending, CadDispatchOutcome.Cancelled);
        }

        public static CadDocumentSession RegisterDocument(Document document)
        {
            // A disposed document or one without a database yields null, which the Dispatch and
            // Enqueue entry points turn into DocumentChanged.
            if (document == null || document.IsDisposed || document.Database == null)
                return null;

            lock (_gate)
            {
                if (_shuttingDown) return null;
                // The same Document reference keeps its existing session, so repeated registration
                // does not create a new generation.
                var existing = FindSessionLocked(document);
                if (existing != null)
                    return existing;

                var session = new CadDocumentSession(document, document.Database, ++_nextGeneration);
                _sessions.Add(session);
                return session;
            }
        }

        public static CadDocumentSession ActivateDocument(Document document)
        {
            // Registration runs first, outside this lock; a null result covers both a disposed
            // document and a shutdown in progress.
            var active = RegisterDocument(document);
            if (active == null)
                return null;

            var cancelled = new List<PendingCadWork>();
            var dispatches = new List<PendingDispatch>();
            PendingCadWork interrupted = null;
            lock (_gate)
            {
                // Re-activating the current session is a no-op, so pending work for it is kept.
                if (ReferenceEquals(_activeSession, active))
                    return active;
                _activeSession = active;
                // A running asynchronous item for another document is not interrupted. Only its
                // reported outcome becomes DocumentChanged through DeferActiveAsyncOutcome.
                if (_activeAsyncWork != null && !ReferenceEquals(_activeAsyncWork.Session, active))
                    interrupted = _activeAsyncWork;
                cancelled.AddRange(_pendingCadWork.RemoveWhere(
                    pending => !ReferenceEquals(pending.Session, active)));
                // Rotating exactly Count entries keeps the active session's dispatches in their
                // original order while pulling out the rest.
                int count = _pendingDispatches.Count;
                for (int i = 0; i < count; i++)
                {
                    var dispatch = _pendingDispatches.Dequeue();
                    if (ReferenceEquals(dispatch.Session, active))
                        _pendingDispatches.Enqueue(dispatch);
                    else
                        dispatches.Add(dispatch);
                }
            }

            foreach (var pending in cancelled)
                Complete(pending, CadWorkOutcome.DocumentChanged);
            if (interrupted != null)
                DeferActiveAsyncOutcome(interrupted, CadWorkOutcome.DocumentChanged, "document_changed");
            foreach (var pending in dispatches)
                Complete(pending, CadDispatchOutcome.DocumentChanged);
            // Called last, after the local queues are settled, so that an approval bound to
            // another session is also cancelled.
            GraphApprovalGate.CancelIfOriginChanged(active);
            return active;
        }

        public static CadDocumentSession GetSession(Document document)
        {
            Document activeDocument = null;
            // If the DocumentManager cannot be read, activeDocument stays null and the method
            // falls back to a plain lookup without activating.
            try
            {
                activeDocument = Application.DocumentManager.MdiActiveDocument;
            }
            catch (Exception)
            {
            }
            // Asking for the session of the MDI-active document also activates it, which cancels
            // queued items belonging to any other session.
            if (document != null && ReferenceEquals(activeDocument, document))
                return ActivateDocument(document);
            lock (_gate) return FindSessionLocked(document);
        }

        public static bool TryGetSession(string sessionId, out CadDocumentSession session)
        {
            session = null;
            if (string.IsNullOrWhiteSpace(sessionId))
                return false;
            lock (_gate)
            {
                foreach (var candidate in _sessions)
                {
                    // Only sessions still registered are searched, and the id comparison is
                    // ordinal and case-sensitive.
                    if (!candidate.IsInvalidated &&
                        string.Equals(candidate.Id, sessionId, StringComparison.Ordinal))
                    {
                        session = candidate;
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool TryGetCurrentSession(Database database, out CadDocumentSession session)
        {
            lock (_gate)
            {
                session = _activeSession;
                // The session must be current and bound to exactly this Database instance. A
                // session that is active but tied to another database returns false.
                if (!IsCurrentSessionLocked(session) || !ReferenceEquals(session.Database, database))
                {
                    session = null;
                    return false;
                }
                return true;
            }
        }

        public static CadDocumentSession GetActiveSession()
        {
            lock (_gate)
            {
                // The list membership check also excludes a session that InvalidateDocument has
                // already removed.
                if (_activeSession == null || _activeSession.IsInvalidated ||
                    !_sessions.Contains(_activeSession))
                    return null;
                return _activeSession;
            }
        }

        public static void InvalidateDocument(Document document)
        {
            if (document == null)
                return;
            var cancelled = new List<PendingCadWork>();
            var dispatches = new List<PendingDispatch>();
            PendingCadWork interrupted = null;
            CadDocumentSession session;
            lock (_gate)
            {
                session = FindSessionLocked(document);
                if (session == null)
                    return;
                // The session is marked invalid before it leaves the list, so anyone holding a
                // reference fails IsRegisteredSessionLocked from now on.
                session.IsInvalidated = true;
                _sessions.Remove(session);
                if (ReferenceEquals(_activeSession, session))
                    _activeSession = null;
                if (_activeAsyncWork != null && ReferenceEquals(_activeAsyncWork.Session, session))
                    interrupted = _activeAsyncWork;
                cancelled.AddRange(_pendingCadWork.RemoveWhere(pending => ReferenceEquals(pending.Session, session)));
                // The queue is rotated once so that only this session's dispatches are removed,
                // and the others keep their relative order.
                int count = _pendingDispatches.Count;
                for (int i = 0; i < count; i++)
                {
                    var pending = _pendingDispatches.Dequeue();
                    if (ReferenceEquals(pending.Session, session))
                        dispatches.Add(pending);
                    else
                        _pendingDispatches.Enqueue(pending);
                }
            }

            foreach (var pending in cancelled)
                Complete(pending, CadWorkOutcome.DocumentChanged);
            if (interrupted != null)
                DeferActiveAsyncOutcome(interrupted, CadWorkOutcome.DocumentChanged, "document_invalidated");
            foreach (var pending in dispatches)
                Complete(pending, CadDispatchOutcome.DocumentChanged);
            // Runs after all local completions, so callbacks see the session already invalidated.
            GraphApprovalGate.CancelForSession(session);
        }

        public static void Dispatch(Document doc, string commandString, string requestName = null,
            Action beforeDispatch = null, Action onBlocked = null,
            bool deferUntilIdle = false)
        {
            // Fire-and-forget wrapper: onBlocked fires for every outcome other than Executed,
            // including DocumentChanged, Cancelled, TimedOut and Failed.
            DispatchAsync(GetSession(doc), commandString, requestName, beforeDispatch, outcome =>
            {
                if (outcome != CadDispatchOutcome.Executed)
                    InvokeBlocked(onBlocked);
            }, CancellationToken.None, deferUntilIdle);
        }

        /// <summary>
        /// Admits a CAD/UI command through the session's quiescence gate. The returned task
        /// completes exactly once with the dispatch outcome. A changed session and command
        /// shutdown are cancellation outcomes, never CAD blockers.
        /// </summary>
        public static Task<CadDispatchOutcome> DispatchAsync(CadDocumentSession session, string commandString, string requestName,
            Action beforeDispatch, Action<CadDispatchOutcome> cleanup, CancellationToken cancellationToken = default,
            bool deferUntilIdle = false)
        {
            // Early rejections call cleanup synchronously on the caller's thread before returning
            // a completed task, so callers see the same cleanup contract on every path.
            if (session == null ||
                !IsCurrentSession(session) ||
                string.IsNullOrEmpty(commandString))
            {
                InvokeCleanup(cleanup, CadDispatchOutcome.DocumentChanged);
                return Task.FromResult(CadDispatchOutcome.DocumentChanged);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                InvokeCleanup(cleanup, CadDispatchOutcome.Cancelled);
                return Task.FromResult(CadDispatchOutcome.Cancelled);
            }

            // The label is used in logs and blocked broadcasts; when no requestName is given, the
            // trimmed command string is used.
            var label = requestName ?? commandString.Trim();
            var pending = new PendingDispatch
            {
                Session = session,
                CommandString = commandString,
                RequestName = label,
                BeforeDispatch = beforeDispatch,
                Cleanup = cleanup,
                DeferUntilIdle = deferUntilIdle,
                DeadlineTick = Environment.TickCount + QuiescenceTimeoutMs,
                Completion = new TaskCompletionSource<CadDispatchOutcome>(
                    TaskCreationOptions.RunContinuationsAsynchronously)
            };
            CadDispatchOutcome? rejected = null;
            // The state is checked again under the lock because the session may have changed since
            // the unlocked IsCurrentSession check above.
            lock (_gate)
            {
                if (!_initialized || _shuttingDown)
                    rejected = CadDispatchOutcome.Cancelled;
                else if (!IsCurrentSessionLocked(session))
                    rejected = CadDispatchOutcome.DocumentChanged;
                else
                    _pendingDispatches.Enqueue(pending);
            }
            if (rejected.HasValue)
            {
                InvokeCleanup(cleanup, rejected.Value);
                return Task.FromResult(rejected.Value);
            }

            // Registration happens after enqueueing. If the token is already cancelled, the
            // callback runs synchronously here and removes and completes the record.
            if (cancellationToken.CanBeCanceled)
                pending.CancellationRegistration = cancellationToken.Register(() => CancelPendingDispatch(pending));
            // The timer callback runs on a thread-pool thread and only removes and completes the
            // record under the lock; it never sends the command.
            pending.DeadlineTimer = new Timer(_ => TimeoutPendingDispatch(pending), null,
                QuiescenceTimeoutMs, Timeout.Infinite);
            // If the record was completed before the registration and timer were stored, Complete
            // could not dispose them, so they are disposed here.
            if (pending.Completion.Task.IsCompleted)
            {
                pending.CancellationRegistration.Dispose();
                pending.DeadlineTimer.Dispose();
            }
            return pending.Completion.Task;
        }

        public static Task<CadWorkOutcome> EnqueueAsync(CadDocumentSession origin, string coalescingKey,
            Action<Document> action, CancellationToken cancellationToken,
            CadWorkPolicy policy = CadWorkPolicy.RequireQuiescence)
        {
            // A null Action is reported as Failed here, while EnqueueWork itself reports a missing
            // action as DocumentChanged.
            if (action == null) return Task.FromResult(CadWorkOutcome.Failed);
            // A plain Action is wrapped to return true, so it completes as Executed unless it
            // throws.
            return EnqueueWork(origin, coalescingKey, doc => { action(doc); return true; },
                null, cancellationToken, policy);
        }

        public static Task<CadWorkOutcome> EnqueueAsync(CadDocumentSession origin, string coalescingKey,
            Func<Document, bool> action, CancellationToken cancellationToken,
            CadWorkPolicy policy = CadWorkPolicy.RequireQuiescence,
            CadWorkOutcome falseOutcome = CadWorkOutcome.Failed)
        {
            // When the action returns false, the task completes with falseOutcome, which is Failed
            // by default.
            return EnqueueWork(origin, coalescingKey, action, null, cancellationToken, policy, falseOutcome);
        }

        public static Task<CadWorkOutcome> EnqueueAsyncOperation(CadDocumentSession origin, string coalescingKey,
            Func<Document, Task<bool>> action, CancellationToken cancellationToken,
            CadWorkPolicy policy = CadWorkPolicy.RequireQuiescence)
        {
            // Asynchronous work completes only when the returned task finishes. Meanwhile it
            // blocks all other draining through _activeAsyncWork.
            return EnqueueWork(origin, coalescingKey, null, action, cancellationToken, policy);
        }

        private static Task<CadWorkOutcome> EnqueueWork(CadDocumentSession origin, string coalescingKey,
            Func<Document, bool> action, Func<Document, Task<bool>> asyncAction,
            CancellationToken cancellationToken, CadWorkPolicy policy,
            CadWorkOutcome falseOutcome = CadWorkOutcome.Failed)
        {
            // A missing session, a missing action or a session that is no longer current all
            // report DocumentChanged, without any registration or timer being created.
            if (origin == null || (action == null && asyncAction == null) || !IsCurrentSession(origin))
                return Task.FromResult(CadWorkOutcome.DocumentChanged);
            if (cancellationToken.IsCancellationRequested)
                return Task.FromResult(CadWorkOutcome.Cancelled);

            var pending = new PendingCadWork
            {
                Session = origin,
                CoalescingKey = coalescingKey,
                Action = action,
                AsyncAction = asyncAction,
                FalseOutcome = falseOutcome,
                Policy = policy,
                EnqueuedAtUtc = DateTimeOffset.UtcNow,
                DeadlineTick = Environment.TickCount + CadWorkTimeoutMs,
                Completion = new TaskCompletionSource<CadWorkOutcome>(
                    TaskCreationOptions.RunContinuationsAsynchronously)
            };
            List<PendingCadWork> superseded;
            lock (_gate)
            {
                // Returning from inside the lock is safe here because no registration or timer
                // exists yet for this record.
                if (!_initialized || _shuttingDown)
                    return Task.FromResult(CadWorkOutcome.Cancelled);
                if (!IsCurrentSessionLocked(origin))
                    return Task.FromResult(CadWorkOutcome.DocumentChanged);
                // The origin's generation is passed along with the coalescing key, so the queue
                // decides which older items this one supersedes.
                superseded = _pendingCadWork.Add(origin, origin.Generation, coalescingKey, pending);
            }

            // Same ordering concern as in DispatchAsync: a token cancelled at this point completes
            // the record synchronously, and the registration is then disposed here.
            if (cancellationToken.CanBeCanceled)
            {
                var registration = cancellationToken.Register(() => CancelPendingWork(pending));
                pending.CancellationRegistration = registration;
                if (pending.Completion.Task.IsCompleted)
                    registration.Dispose();
            }
            pending.DeadlineTimer = new Timer(_ => TimeoutPendingWork(pending), null,
                CadWorkTimeoutMs, Timeout.Infinite);
            if (pending.Completion.Task.IsCompleted)
                pending.DeadlineTimer.Dispose();
            RecordCadWorkBreadcrumb("cad-work-queued", pending, "queued",
                new Dictionary<string, object>
                {
                    ["policy"] = policy.ToString(),
                    ["supersededCount"] = superseded.Count
                });
            // Superseded items are completed after the new item is queued and outside the lock, so
            // their callers never see a gap with nothing pending.
            foreach (var oldWork in superseded)
                Complete(oldWork, CadWorkOutcome.Superseded);

            // Attempts an immediate drain. It only proceeds on the application thread in
            // application context, or for inspection work when GraphApprovalGate allows draining
            // on this thread.
            ScheduleApplicationDrain(policy == CadWorkPolicy.GraphApprovalInspection);
            return pending.Completion.Task;
        }

        public static bool IsDocumentReadyForCadWork(CadDocumentSession session,
            CadWorkPolicy policy = CadWorkPolicy.RequireQuiescence)
        {
            // Public, locking counterpart of CanExecuteCadWork for callers outside the drain loop.
            return IsCurrentSession(session) &&
                   !DocumentManager.IsDocumentCloseOrShutdownInProgress &&
                   IsPolicyReady(session, policy) &&
                   !HasActiveTransaction(session);
        }

        public static bool IsDocumentReadyForCommandContext(CadDocumentSession session,
            CadWorkPolicy policy = CadWorkPolicy.RequireQuiescence)
        {
            if (!IsCurrentSession(session) ||
                DocumentManager.IsDocumentCloseOrShutdownInProgress ||
                HasActiveTransaction(session))
                return false;
            // For inspection policy the graph gate decides. The running-command test below is
            // skipped.
            if (policy == CadWorkPolicy.GraphApprovalInspection)
                return GraphApprovalGate.CanInspectSession(session);
            var state = GetBlockingState(session.Document);
            // Ready only while the sole running command is EXECUTEFUNCTION. An idle drawing, or
            // EXECUTEFUNCTION nested with another command, returns false.
            return state.Kind == CadBlockingKind.Command && IsExecuteFunctionOnly(state.Command);
        }

        public static bool IsSessionCurrent(CadDocumentSession session)
        {
            return IsCurrentSession(session);
        }

        public static void RecordCrashBreadcrumb(string eventName, string breadcrumbDetail, string outcome,
            IDictionary<string, object> data) =>
            RecordCrashBreadcrumb(eventName, null, breadcrumbDetail, outcome, data);

        public static void RecordCrashBreadcrumb(string eventName, CadDocumentSession session,
            string operation, string outcome,
            IDictionary<string, object> details = null,
            bool captureCadState = false,
            bool forceFlush = false)
        {
            try
            {
                // Base keys are written first, so entries in details with the same key overwrite
                // them.
                var data = new Dictionary<string, object>
                {
                    ["operation"] = operation ?? string.Empty,
                    ["outcome"] = outcome ?? string.Empty,
                    ["cadSessionId"] = session?.Id ?? string.Empty,
                    ["cadSessionGeneration"] = session?.Generation ?? 0L,
                    ["cadStateCapture"] = captureCadState
                        ? "requested"
                        : "not_requested_off_application_thread"
                };
                string activeDocument = string.Empty;
                // CAD state is read only on request. Each read has its own try, so one failing
                // property records an error type name instead of dropping the breadcrumb.
                if (captureCadState)
                {
                    bool applicationContext = false;
                    try { applicationContext = Application.DocumentManager.IsApplicationContext; }
                    catch (Exception ex) { data["applicationContextReadError"] = ex.GetType().FullName; }
                    data["isApplicationContext"] = applicationContext;
                    // Document and transaction reads happen only in application context and with a
                    // session. Otherwise only isApplicationContext is recorded.
                    if (applicationContext && session != null)
                    {
                        try { activeDocument = session.Document?.Name ?? string.Empty; }
                        catch (Exception ex) { data["documentNameReadError"] = ex.GetType().FullName; }
                        try { data["commandInProgress"] = session.Document?.CommandInProgress ?? string.Empty; }
                        catch (Exception ex) { data["commandInProgressReadError"] = ex.GetType().FullName; }
                        try { data["topTransactionPresent"] = session.Database?.TransactionManager?.TopTransaction != null; }
                        catch (Exception ex) { data["topTransactionReadError"] = ex.GetType().FullName; }
                        try { data["cmdActive"] = Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE") ?? 0); }
                        catch (Exception ex) { data["cmdActiveReadError"] = ex.GetType().FullName; }
                    }
                }
                if (details != null)
                    foreach (var entry in details)
                        data[entry.Key] = entry.Value;
                Civil3dE2EEventSink.RecordCrashBreadcrumb(eventName, data, activeDocument);
                // Flushing on request lets breadcrumbs written just before a risky CAD call reach
                // the sink before a possible crash.
                if (forceFlush)
                    Civil3dE2EEventSink.FlushPending();
            }
            catch (Exception ex)
            {
                _logger.LogMessage("CadCommandGate: crash breadcrumb failed: " + ex.Message);
            }
        }

        public static Task<CadWorkOutcome> Observe(Task<CadWorkOutcome> task, string operation)
        {
            // A null task is reported as Cancelled, so callers can chain Observe without checking
            // for null.
            if (task == null) return Task.FromResult(CadWorkOutcome.Cancelled);
            // The continuation only logs: faults, plus outcomes other than Executed and
            // Superseded, which are treated as normal. The original task is returned, not the
            // continuation.
            task.ContinueWith(completed =>
            {
                if (completed.IsFaulted)
                    _logger.LogError("CadCommandGate.Observe", operation + " failed",
                        completed.Exception?.GetBaseException() ?? completed.Exception);
                else if (completed.Status == TaskStatus.RanToCompletion && completed.Result != CadWorkOutcome.Executed &&
                         completed.Result != CadWorkOutcome.Superseded)
                    _logger.LogMessage(
                        $"CadCommandGate: '{operation}' completed as {completed.Result}.");
            }, TaskScheduler.Default);
            return task;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            ScheduleApplicationDrain(false);
        }

        public static void NotifyCommandTerminal()
        {
            // While a document is closing or the application shuts down, no drain is started from
            // command-end notifications.
            if (DocumentManager.IsDocumentCloseOrShutdownInProgress)
                return;
            ScheduleApplicationDrain(false);
        }

        private static void ScheduleApplicationDrain(bool modalOnly)
        {
            // Drains run only from the application thread in application context. The one
            // exception is a modal-only pulse that GraphApprovalGate permits on the current
            // thread.
            if (!(OnApplicationThread && Application.DocumentManager.IsApplicationContext) &&
                !(modalOnly && GraphApprovalGate.CanDrainInspectionOnCurrentThread()))
                return;
            lock (_gate)
            {
                if (!_initialized || _shuttingDown || _applicationDrainScheduled)
                    return;
                // The flag is claimed under the lock and released in finally. A nested call, such
                // as one from FinishAsyncCadWork running inline, returns instead of draining
                // reentrantly.
                _applicationDrainScheduled = true;
            }
            try
            {
                DrainReadyWork(modalOnly);
            }
            finally
            {
                lock (_gate) _applicationDrainScheduled = false;
            }
        }

        private static void DrainReadyWork(bool modalOnly)
        {
            // A normal pulse handles one item per Idle. A modal pulse loops, for example handling
            // up to 16 inspection items, and stops early when DrainOne finds nothing ready.
            const int maxItemsPerModalPulse = 16;
            int processed = 0;
            do
            {
                if (!DrainOne(modalOnly))
                    return;
                processed++;
            }
            while (modalOnly && processed < maxItemsPerModalPulse);
        }

        private static bool DrainOne(bool modalOnly)
        {
            PendingCadWork pendingWork = null;
            PendingDispatch pendingDispatch = null;
            CadBlockingState blocking = null;
            bool canSend = false;
            CadWorkOutcome? workOutcome = null;

            lock (_gate)
            {
                // While an asynchronous item runs, nothing is drained, neither work nor
                // dispatches, until FinishAsyncCadWork clears the slot.
                if (_activeAsyncWork != null)
                    return false;

                // Takes the first eligible item. Items whose session is gone or whose deadline
                // passed are taken as well, so they can be completed instead of blocking the
                // queue.
                if (_pendingCadWork.TryTakeFirst(candidate =>
                    (!modalOnly || candidate.Policy == CadWorkPolicy.GraphApprovalInspection) &&
                    (!IsRegisteredSessionLocked(candidate.Session) ||
                     Environment.TickCount - candidate.DeadlineTick >= 0 ||
                     CanExecuteCadWork(candidate.Session, candidate.Policy)), out pendingWork))
                {
                    // The checks are repeated in the same order as the predicate to pick the
                    // outcome. An unregistered session wins over an expired deadline.
                    if (!IsRegisteredSessionLocked(pendingWork.Session))
                        workOutcome = CadWorkOutcome.DocumentChanged;
                    else if (Environment.TickCount - pendingWork.DeadlineTick >= 0)
                        workOutcome = CadWorkOutcome.TimedOut;
                    else
                    {
                        workOutcome = CadWorkOutcome.Executed;
                        // The slot is claimed under the lock before the action starts, so a
                        // concurrent drain cannot start a second asynchronous item.
                        if (pendingWork.AsyncAction != null)
                            _activeAsyncWork = pendingWork;
                    }
                }
                else if (!modalOnly && _pendingDispatches.Count > 0)
                {
                    var candidate = _pendingDispatches.Peek();
                    // A dispatch for a session that was dropped is dequeued and then completed as
                    // DocumentChanged by the IsCurrentSession check further down.
                    if (!IsRegisteredSessionLocked(candidate.Session))
                        pendingDispatch = _pendingDispatches.Dequeue();
                    else
                    {
                        blocking = GetBlockingState(candidate.Session.Document);
                        canSend = CanQueueCommand(candidate.Session, candidate.DeferUntilIdle, blocking);
                        // A graph approval holds the dispatch indefinitely, because
                        // TimeoutPendingDispatch keeps extending it. Any other blocker releases
                        // the dispatch only after its deadline, to be completed as not sent.
                        if (canSend ||
                            blocking.Kind != CadBlockingKind.GraphApproval &&
                            Environment.TickCount - candidate.DeadlineTick >= 0)
                            pendingDispatch = _pendingDispatches.Dequeue();
                    }
                }
            }

            if (pendingWork != null)
            {
                if (workOutcome == CadWorkOutcome.Executed)
                {
                    // StartedAtUtc is set only on actual execution, so executionMs appears in
                    // breadcrumbs only for items that really ran.
                    pendingWork.StartedAtUtc = DateTimeOffset.UtcNow;
                    RecordCadWorkBreadcrumb("cad-work-started", pendingWork, "started",
                        new Dictionary<string, object>
                        {
                            ["policy"] = pendingWork.Policy.ToString()
                        },
                        captureCadState: true);
                    if (pendingWork.AsyncAction != null)
                    {
                        // The asynchronous result arrives later through FinishAsyncCadWork.
                        // Returning true only counts this pulse item as processed.
                        StartAsyncCadWork(pendingWork);
                        return true;
                    }
                    try
                    {
                        // The action runs with the session's Document on the application thread. A
                        // false result maps to the caller's FalseOutcome.
                        if (!pendingWork.Action(pendingWork.Session.Document))
                            workOutcome = pendingWork.FalseOutcome;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("CadCommandGate.DrainOne", "Synchronous CAD work failed", ex);
                        RecordCadWorkBreadcrumb("cad-work-faulted", pendingWork, "faulted",
                            new Dictionary<string, object>
                            {
                                ["exceptionType"] = ex.GetType().FullName,
                                ["hresult"] = ex.HResult,
                                ["message"] = ex.Message
                            },
                            captureCadState: true);
                        Complete(pendingWork, CadWorkOutcome.Failed);
                        return true;
                    }
                }
                // Covers Executed, the FalseOutcome mapping, DocumentChanged and TimedOut from the
                // selection above.
                Complete(pendingWork, workOutcome.Value);
                return true;
            }
            if (pendingDispatch == null)
                return false;
            // Rechecked outside the lock. A registered session that is no longer the active one
            // also ends here as DocumentChanged.
            if (!IsCurrentSession(pendingDispatch.Session))
            {
                Complete(pendingDispatch, CadDispatchOutcome.DocumentChanged);
                return true;
            }
            if (!canSend)
            {
                BroadcastBlocked(blocking?.Command, pendingDispatch.RequestName);
                // The outcome depends on the deadline as re-read now; a dispatch released by an
                // expired deadline reports TimedOut.
                Complete(pendingDispatch, Environment.TickCount - pendingDispatch.DeadlineTick >= 0
                    ? CadDispatchOutcome.TimedOut
                    : CadDispatchOutcome.Blocked);
                return true;
            }
            Send(pendingDispatch);
            return true;
        }

        private static bool CanExecuteCadWork(CadDocumentSession session, CadWorkPolicy policy)
        {
            // Called with _gate held. GetBlockingState takes the same lock again, which is allowed
            // because Monitor locks are reentrant.
            return IsCurrentSessionLocked(session) &&
                   !DocumentManager.IsDocumentCloseOrShutdownInProgress &&
                   IsPolicyReady(session, policy) &&
                   !HasActiveTransaction(session);
        }

        private static bool CanQueueCommand(CadDocumentSession session, bool deferUntilIdle, CadBlockingState blocking)
        {
            lock (_gate)
            {
                if (!IsCurrentSessionLocked(session))
                    return false;
                // A deferred dispatch needs a fully idle drawing with no open transaction. A
                // normal dispatch may also queue behind a running command whose every part is
                // drainable, such as LORDETEC_RUN_2DLINEWORK.
                return deferUntilIdle
                    ? blocking.Kind == CadBlockingKind.None && !HasActiveTransaction(session)
                    : blocking.Kind == CadBlockingKind.None ||
                      blocking.Kind == CadBlockingKind.Command && IsDrainable(blocking.Command);
            }
        }

        private static void CancelPendingWork(PendingCadWork pending)
        {
            bool removed;
            bool running;
            lock (_gate)
            {
                removed = _pendingCadWork.Remove(pending);
                running = ReferenceEquals(_activeAsyncWork, pending);
            }
            // Queued work completes as Cancelled at once. Running asynchronous work only gets a
            // deferred outcome, and work that has already finished is left as it is.
            if (removed) Complete(pending, CadWorkOutcome.Cancelled);
            else if (running) DeferActiveAsyncOutcome(pending, CadWorkOutcome.Cancelled,
                "cancellation_requested");
        }

        private static void TimeoutPendingWork(PendingCadWork pending)
        {
            bool removed;
            bool running;
            lock (_gate)
            {
                removed = _pendingCadWork.Remove(pending);
                running = ReferenceEquals(_activeAsyncWork, pending);
            }
            // Only queued work times out. A started asynchronous item keeps running, and the
            // elapsed deadline is just recorded.
            if (removed) Complete(pending, CadWorkOutcome.TimedOut);
            else if (running) RecordCadWorkBreadcrumb("cad-work-deadline-elapsed", pending, "active",
                new Dictionary<string, object>
                {
                    ["asyncCompletion"] = true,
                    ["reason"] = "deadline_elapsed_after_start"
                });
        }

        private static void CancelPendingDispatch(PendingDispatch pending)
        {
            bool removed;
            lock (_gate) removed = RemovePendingDispatchLocked(pending);
            // Cleanup runs only when this call removed the record. A dispatch already dequeued by
            // the drain is finished there instead.
            if (removed) Complete(pending, CadDispatchOutcome.Cancelled);
        }

        private static void TimeoutPendingDispatch(PendingDispatch pending)
        {
            // While a graph approval is active for the session, the deadline is pushed out by
            // another 4000 ms and the timer is re-armed instead of expiring.
            if (GraphApprovalGate.IsActiveForSession(pending.Session?.Id))
            {
                pending.DeadlineTick = Environment.TickCount + QuiescenceTimeoutMs;
                // The timer may already have been disposed by a concurrent Complete; in that case
                // the dispatch is finished and nothing more is needed.
                try { pending.DeadlineTimer?.Change(QuiescenceTimeoutMs, Timeout.Infinite); }
                catch (ObjectDisposedException) { }
                return;
            }
            bool removed;
            lock (_gate) removed = RemovePendingDispatchLocked(pending);
            if (removed) Complete(pending, CadDispatchOutcome.TimedOut);
        }

        /// <summary>
        /// Caller must hold _gate. One full rotation removes only the first matching reference and
        /// keeps the others in order.
        /// </summary>
        private static bool RemovePendingDispatchLocked(PendingDispatch target)
        {
            bool removed = false;
            int count = _pendingDispatches.Count;
            for (int i = 0; i < count; i++)
            {
                var candidate = _pendingDispatches.Dequeue();
                if (!removed && ReferenceEquals(candidate, target))
                    removed = true;
                else
                    _pendingDispatches.Enqueue(candidate);
            }
            return removed;
        }

        private static void Complete(PendingCadWork pending, CadWorkOutcome outcome)
        {
            // Disposing a default registration or a null timer is harmless, so Complete works for
            // records whose registration or timer was never stored.
            pending.CancellationRegistration.Dispose();
            pending.DeadlineTimer?.Dispose();
            // TrySetResult makes the first outcome win. Later calls from the timer, cancellation
            // or drain paths change nothing and record no second breadcrumb.
            if (pending.Completion.TrySetResult(outcome))
                RecordCadWorkBreadcrumb("cad-work-completed", pending, outcome.ToString());
        }

        private static void DeferActiveAsyncOutcome(PendingCadWork pending,
            CadWorkOutcome outcome, string reason)
        {
            bool recorded = false;
            lock (_gate)
            {
                // The outcome is recorded only while the item is still the running one, and the
                // first deferral wins. For example, Cancelled after DocumentChanged keeps
                // DocumentChanged.
                if (ReferenceEquals(_activeAsyncWork, pending) &&
                    pending.DeferredOutcome == null)
                {
                    pending.DeferredOutcome = outcome;
                    recorded = true;
                }
            }
            if (recorded)
                RecordCadWorkBreadcrumb("cad-work-outcome-deferred", pending,
                    outcome.ToString(),
                    new Dictionary<string, object>
                    {
                        ["asyncCompletion"] = true,
                        ["reason"] = reason ?? string.Empty
                    });
        }

        private static void StartAsyncCadWork(PendingCadWork pending)
        {
            Task<bool> task;
            try
            {
                // Called on the application thread from DrainOne. A synchronous throw or a null
                // task is routed to FinishAsyncCadWork, so the running slot is released.
                task = pending.AsyncAction(pending.Session.Document);
            }
            catch (Exception ex)
            {
                FinishAsyncCadWork(pending, null, ex);
                return;
            }
            if (task == null)
            {
                FinishAsyncCadWork(pending, null,
                    new InvalidOperationException("Asynchronous CAD work returned no completion task."));
                return;
            }
            // With ExecuteSynchronously on the default scheduler, the continuation runs on
            // whichever thread completes the task, which may not be the application thread.
            task.ContinueWith(
                completed => FinishAsyncCadWork(pending, completed, null),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private static void FinishAsyncCadWork(PendingCadWork pending,
            Task<bool> completed, Exception synchronousException)
        {
            // Mapping: a cancelled task gives Cancelled, true gives Executed, false gives Failed,
            // and faults or missing tasks give Failed with the exception logged.
            var outcome = CadWorkOutcome.Failed;
            Exception exception = synchronousException;
            if (exception == null && completed != null)
            {
                if (completed.IsCanceled)
                    outcome = CadWorkOutcome.Cancelled;
                else if (completed.IsFaulted)
                    exception = completed.Exception?.GetBaseException() ??
                        new InvalidOperationException(
                            "Asynchronous CAD work failed without an exception.");
                else if (completed.Status == TaskStatus.RanToCompletion)
                    outcome = completed.Result ? CadWorkOutcome.Executed : CadWorkOutcome.Failed;
                else
                    exception = new InvalidOperationException(
                        "Asynchronous CAD work completed in an invalid task state.");
            }
            else if (exception == null)
            {
                exception = new InvalidOperationException(
                    "Asynchronous CAD work did not produce a completion task.");
            }
            if (exception != null)
            {
                _logger.LogError("CadCommandGate.FinishAsyncCadWork", "Asynchronous CAD work failed", exception);
                RecordCadWorkBreadcrumb("cad-work-faulted", pending, "faulted",
                    new Dictionary<string, object>
                    {
                        ["exceptionType"] = exception.GetType().FullName,
                        ["hresult"] = exception.HResult,
                        ["message"] = exception.Message,
                        ["asyncCompletion"] = true
                    });
            }
            CadWorkOutcome? deferredOutcome;
            lock (_gate)
            {
                // The deferred outcome is read and the slot cleared in one locked step, so a later
                // DeferActiveAsyncOutcome can no longer change this item.
                deferredOutcome = pending.DeferredOutcome;
                if (ReferenceEquals(_activeAsyncWork, pending))
                    _activeAsyncWork = null;
            }
            // A deferred outcome such as DocumentChanged replaces even a fault or a successful
            // result.
            if (deferredOutcome.HasValue)
                outcome = deferredOutcome.Value;
            RecordCadWorkBreadcrumb("cad-work-async-finished", pending,
                outcome.ToString(),
                new Dictionary<string, object>
                {
                    ["asyncCompletion"] = true,
                    ["faulted"] = exception != null,
                    ["deferredOutcome"] = deferredOutcome?.ToString() ?? string.Empty
                });
            Complete(pending, outcome);
            // Draining resumes for items held back by this one. It only takes effect when this
            // runs on the application thread in application context.
            ScheduleApplicationDrain(false);
        }

        private static void RecordCadWorkBreadcrumb(string eventName, PendingCadWork pending,
            string outcome, IDictionary<string, object> details = null,
            bool captureCadState = false)
        {
            // Only keys accepted by ShouldRecordCadWorkBreadcrumb produce breadcrumbs. Other work
            // is silent apart from error logs.
            if (pending == null || !ShouldRecordCadWorkBreadcrumb(pending.CoalescingKey))
                return;
            // The caller's dictionary is copied, so the enrichment below does not change it.
            var enriched = details == null
                ? new Dictionary<string, object>()
                : new Dictionary<string, object>(details);
            enriched["coalescingKey"] = pending.CoalescingKey ?? string.Empty;
            enriched["policy"] = pending.Policy.ToString();
            // DateTimeOffset.MinValue marks a timestamp that was never set. Math.Max keeps a clock
            // step backwards from giving a negative age.
            if (pending.EnqueuedAtUtc != DateTimeOffset.MinValue)
                enriched["queueAgeMs"] = Math.Max(
                    0L,
                    (long)(DateTimeOffset.UtcNow - pending.EnqueuedAtUtc).TotalMilliseconds);
            if (pending.StartedAtUtc != DateTimeOffset.MinValue)
                enriched["executionMs"] = Math.Max(
                    0L,
                    (long)(DateTimeOffset.UtcNow - pending.StartedAtUtc).TotalMilliseconds);
            RecordCrashBreadcrumb(eventName, pending.Session,
                pending.CoalescingKey, outcome, enriched, captureCadState);
        }

        private static bool ShouldRecordCadWorkBreadcrumb(string coalescingKey)
        {
            // Only coalescing keys starting with "focus:" or "review-" are traced, ignoring case;
            // a null or blank key is never traced.
            return !string.IsNullOrWhiteSpace(coalescingKey) &&
                   (coalescingKey.StartsWith("focus:", StringComparison.OrdinalIgnoreCase) ||
                    coalescingKey.StartsWith("review-", StringComparison.OrdinalIgnoreCase));
        }

        private static void Complete(PendingDispatch pending, CadDispatchOutcome outcome)
        {
            pending.CancellationRegistration.Dispose();
            pending.DeadlineTimer?.Dispose();
            // Cleanup is invoked only by the call that actually set the result, so it runs once
            // per dispatch.
            if (pending.Completion.TrySetResult(outcome))
                InvokeCleanup(pending.Cleanup, outcome);
        }

        private static CadDocumentSession FindSessionLocked(Document document)
        {
            // Linear scan by Document reference that skips invalidated sessions.
            foreach (var session in _sessions)
                if (!session.IsInvalidated && ReferenceEquals(session.Document, document))
                    return session;
            return null;
        }

        private static bool IsCurrentSession(CadDocumentSession session)
        {
            lock (_gate) return IsCurrentSessionLocked(session);
        }

        private static bool IsRegisteredSession(CadDocumentSession session)
        {
            lock (_gate) return IsRegisteredSessionLocked(session);
        }

        private static bool IsRegisteredSessionLocked(CadDocumentSession session)
        {
            // A session is registered while it is valid, still has its document and database, and
            // is the very entry the list returns for its document.
            return session != null && !session.IsInvalidated &&
                   session.Document != null && session.Database != null &&
                   ReferenceEquals(FindSessionLocked(session.Document), session);
        }

        private static bool IsCurrentSessionLocked(CadDocumentSession session)
        {
            // Current additionally requires the session to be the active one, with its Document
            // and Database both still undisposed.
            if (!IsRegisteredSessionLocked(session) || session.Document.IsDisposed)
                return false;
            return ReferenceEquals(_activeSession, session) && !session.Database.IsDisposed;
        }

        private static bool HasActiveTransaction(CadDocumentSession session)
        {
            // An open top transaction means other code is inside a database transaction, so work
            // and deferred dispatches wait.
            return session.Database.TransactionManager.TopTransaction != null;
        }

        private static bool IsPolicyReady(CadDocumentSession session, CadWorkPolicy policy)
        {
            // Inspection work asks the graph gate. All other policies need a drawing with no
            // blocker at all, so even drainable commands hold them back.
            if (policy == CadWorkPolicy.GraphApprovalInspection)
                return GraphApprovalGate.CanInspectSession(session);
            return GetBlockingState(session.Document).Kind == CadBlockingKind.None;
        }

        /// <summary>
        /// Whether it is safe to send more CAD work into the drawing right now: an active graph
        /// approval, CMDACTIVE and the running command name are all checked.
        /// </summary>
        private static CadBlockingState GetBlockingState(Document doc)
        {
            CadDocumentSession session;
            // The session is looked up only to key the graph approval check. An unregistered
            // document passes a null id.
            lock (_gate) session = FindSessionLocked(doc);
            if (GraphApprovalGate.IsActiveForSession(session?.Id))
                return new CadBlockingState
                {
                    Kind = CadBlockingKind.GraphApproval,
                    Command = "GRAPHAPPROVAL"
                };
            int cmdActive = 0;
            // A failed CMDACTIVE read is logged and treated as 0, so the command name alone then
            // decides.
            try { cmdActive = Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE") ?? 0); }
            catch (Exception ex)
            { _logger.LogMessage("CadCommandGate: CMDACTIVE read failed: " + ex.Message); }

            string blocking = null;
            try { blocking = doc.CommandInProgress; }
            catch (Exception ex)
            { _logger.LogMessage("CadCommandGate: CommandInProgress read failed: " + ex.Message); }

            // Some blockers report CommandInProgress empty but leave the running command
            // name in CMDNAMES. Either way it is still blocking (CMDACTIVE != 0).
            if (string.IsNullOrWhiteSpace(blocking))
            {
                try { blocking = Application.GetSystemVariable("CMDNAMES") as string; }
                catch (Exception ex)
                { _logger.LogMessage("CadCommandGate: CMDNAMES read failed: " + ex.Message); }
            }

            blocking = blocking?.Trim();
            // Example: CMDACTIVE 0 with no name gives None, while CMDACTIVE 1 with no name gives
            // Command "(unnamed)", which IsDrainable rejects.
            if (cmdActive == 0 && string.IsNullOrEmpty(blocking))
                return new CadBlockingState { Kind = CadBlockingKind.None };

            return new CadBlockingState
            {
                Kind = CadBlockingKind.Command,
                Command = string.IsNullOrEmpty(blocking) ? UnknownCommand : blocking
            };
        }

        private static bool IsDrainable(string blocking)
        {
            // An unnamed blocker is never drainable, since it cannot be matched against the
            // allowed set.
            if (string.IsNullOrEmpty(blocking) || blocking == UnknownCommand)
                return false;
            // CommandInProgress can name a nested command with quote separators.
            var blockers = blocking.Split(new[] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
            // A name made only of apostrophes splits into nothing and counts as not drainable.
            if (blockers.Length == 0)
                return false;
            // Every part must be allowed. For example, "2DLINEWORK'ZOOM" fails because ZOOM is not
            // in the set.
            foreach (var blocker in blockers)
                if (!DrainableCommands.Contains(blocker.Trim()))
                    return false;
            return true;
        }

        private static bool IsExecuteFunctionOnly(string blocking)
        {
            if (string.IsNullOrWhiteSpace(blocking))
                return false;
            var blockers = blocking.Split(new[] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly one part, equal to EXECUTEFUNCTION ignoring case and surrounding spaces.
            return blockers.Length == 1 && string.Equals(
                blockers[0].Trim(), "EXECUTEFUNCTION", StringComparison.OrdinalIgnoreCase);
        }

        private static void Send(PendingDispatch pending)
        {
            try
            {
                // Rechecked just before sending, because the drain lock was released after the
                // dispatch was chosen.
                if (!IsCurrentSession(pending.Session) ||
                    DocumentManager.IsDocumentCloseOrShutdownInProgress)
                {
                    Complete(pending, CadDispatchOutcome.DocumentChanged);
                    return;
                }
                // BeforeDispatch runs inside the try, so an exception from it completes the
                // dispatch as Failed without sending.
                pending.BeforeDispatch?.Invoke();
                // SendStringToExecute queues the string on the document, so Executed means it was
                // handed over, not that the command has finished.
                pending.Session.Document.SendStringToExecute(
                    pending.CommandString, activate: true, wrapUpInactiveDoc: false, echoCommand: false);
                Complete(pending, CadDispatchOutcome.Executed);
            }
            catch (Exception ex)
            {
                _logger.LogError("CadCommandGate.Send", $"Failed to dispatch '{pending.RequestName}'", ex);
                Complete(pending, CadDispatchOutcome.Failed);
            }
        }

        /// <summary>Called after GRAPHAPPROVALINSPECT has closed so queued work can proceed.</summary>
        internal static void OnGraphApprovalCompleted()
        {
            ScheduleApplicationDrain(false);
        }

        private static void InvokeCleanup(Action<CadDispatchOutcome> cleanup, CadDispatchOutcome outcome)
        {
            if (cleanup == null)
                return;
            // Callback exceptions are logged and swallowed, so a failing cleanup cannot break the
            // completion path or the drain.
            try { cleanup(outcome); }
            catch (Exception ex)
            { _logger.LogError("CadCommandGate.Cleanup", "Dispatch cleanup threw", ex); }
        }

        private static void InvokeBlocked(Action onBlocked)
        {
            if (onBlocked == null)
                return;
            // Exceptions are swallowed here too, so the caller of Dispatch still returns normally.
            try { onBlocked(); }
            catch (Exception ex)
            { _logger.LogError("CadCommandGate.OnBlocked", "Blocked callback threw", ex); }
        }

        private static void BroadcastBlocked(string blocking, string label)
        {
            Broadcast("CadCommandBlocked", blocking, label);
        }

        private static void Broadcast(string task, string blocking, string label)
        {
            try
            {
                // When no WebSocket server is running, the blocked notice is dropped and nothing
                // else is affected.
                var promptServer = global::Core.WebSocketServerManager.Server;
                if (promptServer == null)
                    return;
                // Sent as progress 100 with the blocking command and request label. Send errors
                // are only logged.
                promptServer.SendProgress(task, 100.0, new Dictionary<string, object>
                {
                    ["command"] = blocking ?? string.Empty,
                    ["request"] = label ?? string.Empty
                });
            }
            catch (Exception ex)
            { _logger.LogMessage("CadCommandGate: " + task + " broadcast failed: " + ex.Message); }
        }
    }
}
