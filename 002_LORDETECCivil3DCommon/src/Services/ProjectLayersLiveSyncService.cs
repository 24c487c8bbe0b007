/*
 * Watches one AutoCAD document's database for appended, erased and modified objects and, once a
 * burst of changes has gone quiet for the debounce period, rebuilds the project-layer lists and
 * pushes them through the WebSocket server. The change handlers only record a timestamp and a
 * pending flag and hook the Idle event. OnIdle does the real work once the delay has passed and
 * the document is ready, then unhooks itself. One singleton instance holds all shared state, with
 * _lock guarding start, stop and the running checks. Start attaches every subscription, and Stop,
 * also triggered when the watched document is destroyed, detaches them all and clears the state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Core;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Keeps the WebView project-layer dropdowns in sync with the drawing.
    /// Two triggers:
    ///
    ///   1. Database change notifications (<see cref="Database.ObjectAppended"/>,
    ///      <see cref="Database.ObjectErased"/>, <see cref="Database.ObjectModified"/>).
    ///      Changes are coalesced with a 400ms debounce and the refresh runs on
    ///      AutoCAD's Idle event once the document is ready for work.
    ///
    ///   2. <see cref="WebSocketServer.ClientConnected"/>. When a client connects and
    ///      the drawing has changed since the service started, a refresh is queued
    ///      through the same debounce window.
    /// </summary>
    public sealed class ProjectLayersLiveSyncService
    {
        /// <summary>
        /// Quiet period compared against Environment.TickCount differences. A change at tick 1000
        /// lets the refresh run on the first Idle at or after tick 1400.
        /// </summary>
        private const int DebounceMs = 400;
        /// <summary>
        /// The private constructor keeps every caller on this single set of subscriptions and
        /// state.
        /// </summary>
        public static ProjectLayersLiveSyncService Instance { get; } = new ProjectLayersLiveSyncService();

        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        private ProjectLayersLiveSyncService() { }

        /// <summary>Start observing changes on the supplied document's database. Idempotent.</summary>
        public void Start(Document doc)
        {
            // A document without a database is ignored, and the current subscription is left as it
            // was.
            if (doc?.Database == null)
                return;

            lock (_lock)
            {
                // This is reset on every call, including a repeat Start for the same document, so
                // a client that connects afterwards gets a refresh only after a new change
                // arrives.
                _changedSinceSnapshot = false;

                // A repeat call for the document already being watched has nothing else to do,
                // which is what makes Start idempotent.
                if (_running && ReferenceEquals(_doc, doc))
                    return;

                // When switching documents, the previous document is detached first so handlers
                // never stay attached to two databases.
                if (_running)
                    StopInternal();

                try
                {
                    _doc = doc;

                    doc.Database.ObjectAppended += OnObjectAppended;
                    doc.Database.ObjectErased += OnObjectErased;
                    doc.Database.ObjectModified += OnObjectModified;

                    // Lets the service stop itself when the watched document closes; the handler
                    // compares the closing document against _doc.
                    Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;

                    _running = true;
                    // Clearing the last signature makes the first refresh after a start log
                    // optionsChanged=true, since a computed signature is never null.
                    _lastSignature = null;

                    SubscribeToClientConnections();

                    DrawingRevisionTracker.Start(doc.Name);

                    _logger.LogMessage($"ProjectLayersLiveSyncService: started", LogLevel.Info);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage($"ProjectLayersLiveSyncService: failed to start: {ex.Message}", LogLevel.Info);
                    // A partial start, with some handlers already attached, is undone so the
                    // service ends up not running.
                    StopInternal();
                }
            }
        }

        /// <summary>Stop observing. Safe to call multiple times.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                // Uses the same lock as Start so a stop cannot interleave with a start.
                StopInternal();
            }
        }

        /// <summary>
        /// Suppresses change-notification handling for the lifetime of the returned scope.
        /// Used to bracket our own bulk writes so they do not flood the debounce window
        /// with refresh requests.
        /// </summary>
        public IDisposable SuppressNotifications()
        {
            // This is a counter rather than a flag so scopes can nest: handling resumes only after
            // every returned scope is disposed.
            Interlocked.Increment(ref _suppressNotifications);
            return new NotificationSuppression(this);
        }

        /// <summary>
        /// Callers hold _lock. The database detach and the DocumentToBeDestroyed detach each have
        /// their own try block, so a failure in one still lets the rest of the teardown run and
        /// every flag and cached value is cleared.
        /// </summary>
        private void StopInternal()
        {
            try
            {
                if (_doc?.Database != null)
                {
                    _doc.Database.ObjectAppended -= OnObjectAppended;
                    _doc.Database.ObjectErased -= OnObjectErased;
                    _doc.Database.ObjectModified -= OnObjectModified;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersLiveSyncService: detach DB events failed: {ex.Message}", LogLevel.Info);
            }

            try
            {
                Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersLiveSyncService: detach DocumentToBeDestroyed failed: {ex.Message}", LogLevel.Info);
            }

            UnsubscribeFromClientConnections();

            UnhookIdle();
            DrawingRevisionTracker.Stop();
            // The pre-file-check tracker fed from MarkDirty is deactivated together with the
            // handlers that feed it.
            PreFileCheckLiveTracker.Deactivate();

            _doc = null;
            _running = false;
            _pending = false;
            _refreshing = false;
            _lastSignature = null;
            _changedSinceSnapshot = false;
        }

        private void OnObjectAppended(object sender, ObjectEventArgs e)
        {
            MarkDirty(e?.DBObject, modified: true);
        }

        private void OnObjectModified(object sender, ObjectEventArgs e)
        {
            MarkDirty(e?.DBObject, modified: true);
        }

        /// <summary>
        /// Erasures pass modified: false. Appends and modifications pass true, and that value is
        /// forwarded to PreFileCheckLiveTracker.Note.
        /// </summary>
        private void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            MarkDirty(e?.DBObject, modified: false);
        }

        private void MarkDirty(DBObject changedObject, bool modified)
        {
            // Revision tracking runs regardless of suppression; the watch/refresh
            // plumbing below is gated.
            DrawingRevisionTracker.NoteChange();

            // While a refresh is running or a suppression scope is open, a change only counts
            // toward the revision. It neither marks the drawing changed nor schedules a refresh,
            // so changes made during a refresh cannot retrigger one.
            if (_refreshing || Volatile.Read(ref _suppressNotifications) > 0)
                return;

            if (changedObject != null)
            {
                // The tracker receives the object's id, the appended/modified-versus-erased
                // distinction, and whether the change comes from an undo.
                PreFileCheckLiveTracker.Note(changedObject.ObjectId, modified, changedObject.IsUndoing);
            }

            // _changedSinceSnapshot — the drawing changed; a newly connected client
            //   gets a refresh.
            // _lastChangeTick / _pending — coalesce a burst of notifications into
            //   one refresh after a quiet period.
            _changedSinceSnapshot = true;
            _lastChangeTick = Environment.TickCount;
            _pending = true;
            // HookIdle checks _idleHooked, so a burst of notifications attaches OnIdle only once.
            HookIdle();
        }

        private void SubscribeToClientConnections()
        {
            try
            {
                // The instance that was subscribed to is kept so the unsubscribe detaches from
                // that same instance.
                _server = WebSocketServerManager.Server;
                _server.ClientConnected += OnClientConnected;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Critical exceptions propagate to Start's catch and stop the service. Other
                // failures leave it running, but without refreshes on client connection.
                _server = null;
                _logger.LogMessage($"ProjectLayersLiveSyncService: subscribe to client connections failed: {ex.Message}", LogLevel.Info);
            }
        }

        private void UnsubscribeFromClientConnections()
        {
            if (_server == null)
                return;

            _server.ClientConnected -= OnClientConnected;
            _server = null;
        }

        /// <summary>
        /// A WebView client just connected. If the drawing has changed, schedule a
        /// refresh through the same coalescing window as ordinary change notifications,
        /// queued via the application thread executor.
        /// </summary>
        private void OnClientConnected()
        {
            // These flags are read without the lock. QueueRefreshForNewClient checks _running
            // again under the lock, on the application thread.
            if (!_running || !_changedSinceSnapshot)
                return;

            // Marshals the queueing onto the application thread; only a faulted task is logged.
            ApplicationThreadExecutor.ExecuteAsync(QueueRefreshForNewClient).ContinueWith(
                t => _logger.LogMessage(
                    $"ProjectLayersLiveSyncService: queue refresh for new client failed: {t.Exception?.GetBaseException().Message}",
                    LogLevel.Info),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private void QueueRefreshForNewClient()
        {
            lock (_lock)
            {
                if (!_running)
                    return;
            }

            // Starts a fresh debounce window, so the refresh runs at least DebounceMs after the
            // connection and merges with any change notifications in that span.
            _lastChangeTick = Environment.TickCount;
            _pending = true;
            HookIdle();
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // Only the watched document stops the service; closing any other document is ignored.
            if (ReferenceEquals(e?.Document, _doc))
                Stop();
        }

        private void HookIdle()
        {
            // Without this check, OnIdle could be attached twice and would then run twice on each
            // idle pass.
            if (_idleHooked)
                return;

            try
            {
                Application.Idle += OnIdle;
                // The flag is set only after a successful attach, so a failed hook is tried again
                // on the next change.
                _idleHooked = true;
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersLiveSyncService: hook Idle failed: {ex.Message}", LogLevel.Info);
            }
        }

        private void UnhookIdle()
        {
            if (!_idleHooked)
                return;

            try
            {
                Application.Idle -= OnIdle;
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersLiveSyncService: unhook Idle failed: {ex.Message}", LogLevel.Info);
            }
            // The flag is cleared even if the detach threw, so a later HookIdle will attach again.
            _idleHooked = false;
        }

        /// <summary>
        /// Runs on every idle pass while hooked. It returns quickly until a change is pending and
        /// the debounce period has passed, then refreshes once and unhooks.
        /// </summary>
        private void OnIdle(object sender, EventArgs e)
        {
            if (!_pending || _refreshing)
                return;

            // In the default unchecked context, the int subtraction still gives the elapsed time
            // after TickCount wraps. A last change at 1000 and an idle pass at 1250 gives 250 <
            // 400, so it waits; at 1420 it gives 420 and proceeds.
            if (Environment.TickCount - _lastChangeTick < DebounceMs)
                return;

            Document doc;
            lock (_lock)
            {
                if (!_running)
                {
                    // If the service stopped in the meantime, OnIdle is detached so Idle no longer
                    // calls into a stopped service.
                    UnhookIdle();
                    return;
                }

                doc = _doc;
            }

            // When the document is not ready, the hook and the pending flag both stay in place, so
            // the next Idle tries again.
            if (!IsSafeToScan(doc))
                return;

            // Checked again because Stop may have run during the readiness probe, which happens
            // outside the lock; _doc is re-read for the same reason.
            lock (_lock)
            {
                if (!_running)
                {
                    UnhookIdle();
                    return;
                }

                doc = _doc;
                // Pending is cleared before the push. While _refreshing is set, MarkDirty ignores
                // changes, so the refresh cannot schedule itself again.
                _pending = false;
                UnhookIdle();
                _refreshing = true;
            }

            bool requestReconcile = false;
            try
            {
                try
                {
                    // A failed push is logged and does not skip the reconcile below.
                    PushRefresh(doc);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage($"ProjectLayersLiveSyncService: refresh failed: {ex.Message}", LogLevel.Info);
                }

                // A true result asks for another pass, which is scheduled only after _refreshing
                // has been cleared.
                requestReconcile = PreFileCheckLiveTracker.Reconcile(doc);
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersLiveSyncService: pre file check live reconcile failed: {ex.Message}", LogLevel.Info);
            }
            finally
            {
                _refreshing = false;
            }

            if (requestReconcile)
            {
                lock (_lock)
                {
                    if (_running)
                    {
                        // Backdating the tick by the full debounce period lets the follow-up pass
                        // run on the very next Idle instead of waiting another 400ms.
                        _lastChangeTick = Environment.TickCount - DebounceMs;
                        _pending = true;
                        HookIdle();
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a missing or disposed document or database, outside application
        /// context, or when the command gate has no session or reports the document not quiescent.
        /// A probe that throws also counts as not ready, so OnIdle retries later.
        /// </summary>
        private static bool IsSafeToScan(Document doc)
        {
            try
            {
                if (doc == null || doc.IsDisposed || doc.Database == null || doc.Database.IsDisposed)
                    return false;

                if (!Application.DocumentManager.IsApplicationContext)
                    return false;

                CadDocumentSession session = CadCommandGate.GetSession(doc);
                return session != null && CadCommandGate.IsDocumentReadyForCadWork(session, CadWorkPolicy.RequireQuiescence);
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"ProjectLayersLiveSyncService: readiness probe failed: {ex.Message}", LogLevel.Info);
                return false;
            }
        }

        private void PushRefresh(Document doc)
        {
            if (doc?.Database == null)
                return;

            // Only the front document should drive WebView state.
            if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc))
                return;

            var server = WebSocketServerManager.Server;
            if (server == null)
                return;

            // The lists are rebuilt and sent on every refresh, even when optionsChanged turns out
            // false.
            var layers = ProjectLayersSnapshotService.Build(doc);

            // Track whether the options differ from the last push; the result is logged.
            var signature = ComputeSignature(layers);
            bool optionsChanged = !string.Equals(signature, _lastSignature, StringComparison.Ordinal);
            _lastSignature = signature;

            // These key names form the payload of the ProjectLayersRefresh message; renaming one
            // changes what receivers get.
            var data = new Dictionary<string, object>
            {
                { "Curves", layers.Curves },
                { "Surfaces", layers.Surfaces },
                { "Sites", layers.Sites },
                { "Corridors", layers.Corridors },
                { "Boundaries", layers.Boundaries },
                { "DwgFileName", layers.DwgFileName }
            };

            _logger.LogMessage($"[LimitOfGrade] ProjectLayersRefresh pushed (optionsChanged={optionsChanged}, curves={layers.Curves?.Count ?? 0})", LogLevel.Info);
            server.SendProgress("ProjectLayersRefresh", 100, data);
        }

        /// <summary>
        /// Because items and lists use different separators, Curves ["A","B"] with empty Surfaces
        /// gives a different signature from Curves ["A"] with Surfaces ["B"].
        /// </summary>
        private static string ComputeSignature(Common.Dtos.ProjectLayers layers)
        {
            // Concatenate each list with control-character separators. Including the
            // names — not just counts — makes a rename or recategorization change the
            // signature even when counts stay equal.
            return string.Join("\x02",
                JoinNames(layers?.Curves),
                JoinNames(layers?.Surfaces),
                JoinNames(layers?.Sites),
                JoinNames(layers?.Corridors),
                JoinNames(layers?.Boundaries));
        }

        /// <summary>
        /// A null list and an empty list both give an empty string, so the signature treats them
        /// the same.
        /// </summary>
        internal static string JoinNames(System.Collections.Generic.List<string> list)
            => list == null ? string.Empty : string.Join("\x01", list);

        /// <summary>
        /// Guards Start, Stop and the _running checks in OnIdle and QueueRefreshForNewClient; the
        /// other flags are also read and written outside it.
        /// </summary>
        private readonly object _lock = new object();
        private Document _doc;
        private bool _running;
        private bool _idleHooked;
        /// <summary>
        /// These are read and written without the lock by the change handlers,
        /// QueueRefreshForNewClient and OnIdle.
        /// </summary>
        private volatile bool _pending;
        private volatile int _lastChangeTick;
        private bool _refreshing;
        /// <summary>
        /// The number of open suppression scopes, changed only through Interlocked; while it is
        /// above zero, MarkDirty schedules nothing.
        /// </summary>
        private int _suppressNotifications;
        private string _lastSignature;
        private volatile bool _changedSinceSnapshot;
        private WebSocketServer _server;

        /// <summary>
        /// Decrements the owner's counter exactly once. Interlocked.Exchange makes any second
        /// Dispose, even from another thread, do nothing.
        /// </summary>
        private sealed class NotificationSuppression : IDisposable
        {
            private ProjectLayersLiveSyncService _owner;

            public NotificationSuppression(ProjectLayersLiveSyncService owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                var owner = Interlocked.Exchange(ref _owner, null);
                if (owner != null)
                    Interlocked.Decrement(ref owner._suppressNotifications);
            }
        }
    }
}
