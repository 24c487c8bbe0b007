/*
 * Watches the AutoCAD curves and Civil 3D feature lines behind edge wrappers and turns their
 * Modified, Erased and Goodbye notifications into the public EdgeModified, EdgeDeleted,
 * EdgeBeforeDeleted and EdgeRestored events. Registration maps each object's ObjectId to its edge,
 * stores the object's endpoints as a baseline and asks a lifecycle registry whether to attach
 * handlers. The handlers only snapshot the sender's state into a work item, queued per ObjectId.
 * The queued work later re-checks subscription generation and active document, reopens the object
 * by handle and compares stored and current endpoints. Unregistration feeds a debounced, batched
 * detach queue that removes handlers by reflection on the application thread with bounded retries.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Contracts;
using LORDETEC.Civil3D.Helpers.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;

namespace LORDETEC.Civil3D.Common.Handlers
{
    
    /// <summary>
    /// Unified handler for EdgeWrapperBase edge modification and erase events.
    /// Automatically monitors all registered EdgeWrapperBase instances for changes.
    /// </summary>
    public class EdgeEventMonitor
    {
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Kinds of AutoCAD notification a queued work item can carry;
        /// ProcessQueuedEdgeEventOnApplicationThread switches on this value to choose the Modified,
        /// Erased or Goodbye path.
        /// </summary>
        private enum EdgeEventKind
        {
            Modified,
            Erased,
            Goodbye
        }

        /// <summary>
        /// Collects event arguments produced while an object is open inside a WithObjectByHandle
        /// callback, so ProcessQueuedEdgeModified can raise EdgeRestored and then EdgeModified only
        /// after the callback has returned. Either property stays null when there is nothing to
        /// publish; FinalizeEdgeModified leaves Modified null when it suppresses a NoChange event.
        /// </summary>
        private sealed class EdgeModificationPublication
        {
            internal EdgeEventArgs? Restored { get; set; }
            internal EdgeModifiedEventArgs? Modified { get; set; }
        }

        /// <summary>
        /// Snapshot taken on the AutoCAD event thread by EnqueueEdgeEvent. Because the work runs
        /// later, the queued filters read IsErased, IsUndoing and CommandInProgress from here
        /// rather than from the live object. DocumentName and SubscriptionGeneration let
        /// ShouldDropQueuedEdgeEventBeforeCadAccess discard work whose document or subscription no
        /// longer matches.
        /// </summary>
        private sealed class EdgeEventWorkItem
        {
            /// <summary>
            /// Assigned by EnqueueEdgeEvent from CadCommandGate.GetSession; the null-forgiving
            /// initialiser only satisfies the nullable checker, so any other code building a work
            /// item must set it before queueing.
            /// </summary>
            public Helpers.CadDocumentSession DocumentSession { get; set; } = null!;
            public EdgeEventKind EventKind { get; set; }
            public string DocumentName { get; set; } = string.Empty;
            /// <summary>
            /// These captured flags are what ShouldProcessQueuedEdgeEvent filters on, so the
            /// decision reflects the object as it was when AutoCAD raised the event, not as it is
            /// when the queue reaches the item.
            /// </summary>
            public bool IsErased { get; set; }
            public bool IsFeatureLine { get; set; }
            public bool IsUndoing { get; set; }
            public string CommandInProgress { get; set; } = string.Empty;
            public ObjectId ObjectId { get; set; }
            /// <summary>
            /// Generation obtained from the lifecycle registry at enqueue time; the registry is
            /// asked again, with SubscriptionKey, whether this generation is still the one to
            /// process before any CAD access happens.
            /// </summary>
            public long SubscriptionGeneration { get; set; }
            public string SubscriptionKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Disposable wrapper around the lifecycle registry's processing suspension that logs entry
        /// and exit with the registry's suppression count; obtained through SuspendProcessing.
        /// Every scope taken should be disposed, typically with a using block; the _disposed flag
        /// makes repeated Dispose calls release the registry scope only once.
        /// </summary>
        private sealed class EdgeEventProcessingSuspensionScope : IDisposable
        {
            private readonly IDisposable _registryScope;
            private readonly string _ownerOperation;
            private bool _disposed;

            internal EdgeEventProcessingSuspensionScope(string ownerOperation)
            {
                // A null or blank owner name falls back to a generic label so the paired entry and
                // exit log entries always carry a readable owner.
                _ownerOperation = string.IsNullOrWhiteSpace(ownerOperation)
                    ? "edge-event-processing"
                    : ownerOperation;
                // The registry suspension is taken before diagnostics are read, so the logged
                // SuppressionCount already includes this scope.
                _registryScope = _lifecycleRegistry.SuspendProcessing();
                EdgeEventLifecycleDiagnostics diagnostics = _lifecycleRegistry.GetDiagnostics();
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "EdgeEventMonitor.SuspendProcessing",
                    "Entered edge event processing suspension",
                    new Dictionary<string, object>
                    {
                        ["OwnerOperation"] = _ownerOperation,
                        ["SuppressionCount"] = diagnostics.ProcessingSuppressionCount
                    });
            }

            public void Dispose()
            {
                // Second and later calls return here, so the registry scope is disposed exactly
                // once even if a using block and an explicit Dispose both run.
                if (_disposed) return;
                _disposed = true;
                _registryScope.Dispose();
                // Read after the registry scope has been disposed, so the exit entry reflects the
                // registry's state once this scope is gone.
                EdgeEventLifecycleDiagnostics diagnostics = _lifecycleRegistry.GetDiagnostics();
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "EdgeEventMonitor.SuspendProcessing",
                    "Exited edge event processing suspension",
                    new Dictionary<string, object>
                    {
                        ["OwnerOperation"] = _ownerOperation,
                        ["SuppressionCount"] = diagnostics.ProcessingSuppressionCount
                    });
            }
        }

        // Track active edge events for unsubscribing and recovery
        // Must use ObjectId as key (not Curve object) because event sender is a copy with same ObjectId
        private static readonly Dictionary<ObjectId, EdgeWrapperBase> _curveToEdgeMap = new Dictionary<ObjectId, EdgeWrapperBase>();
        // Track recently deleted edges to detect undo restoration
        private static readonly Dictionary<ObjectId, EdgeWrapperBase> _deletedEdgeMap = new Dictionary<ObjectId, EdgeWrapperBase>();
        // Track last known geometry to detect undo operations that restore original geometry
        private static readonly Dictionary<ObjectId, (Point3dWrapper Start, Point3dWrapper End)> _lastKnownGeometry = new Dictionary<ObjectId, (Point3dWrapper, Point3dWrapper)>();
        // Emergency shutdown flag to prevent all event processing during AutoCAD shutdown
        private static bool _applicationShutdownMode = false;
        
        // Track recent geometry changes to prevent false NoChange events
        private static readonly Dictionary<ObjectId, DateTime> _recentSignificantChanges = new Dictionary<ObjectId, DateTime>();
        /// <summary>
        /// Single registry shared by registration, event capture, queued processing and detaching:
        /// it reports whether handlers should be attached, hands out event generations, answers
        /// whether a key or generation should still be processed, tracks detach requests and
        /// exposes counts such as stale drops and detach failures for diagnostics.
        /// </summary>
        private static readonly EdgeEventLifecycleRegistry _lifecycleRegistry = new EdgeEventLifecycleRegistry();

        /// <summary>
        /// Work queue keyed by ObjectId whose processing callback is ProcessQueuedEdgeEventAsync;
        /// EnqueueEdgeEvent adds items under the sender's id, so the CAD event handler itself
        /// returns without reading the database.
        /// </summary>
        private static readonly PerObjectSerializedWorkQueue<ObjectId, EdgeEventWorkItem> _edgeEventQueue =
            new PerObjectSerializedWorkQueue<ObjectId, EdgeEventWorkItem>(ProcessQueuedEdgeEventAsync, null);

        /// <summary>
        /// Guards _pendingDetachRequests, _lastDetachRequestUtc and _detachDrainScheduled together.
        /// The drain loop decides to stop and EnqueueDetachRequest decides to start a drain under
        /// this same lock, so a request added while a drain is finishing is either picked up by
        /// that drain's next check or starts a new drain.
        /// </summary>
        private static readonly object _detachQueueLock = new object();
        /// <summary>
        /// Pending detaches keyed by subscription key, compared case-insensitively; enqueuing the
        /// same key again overwrites the earlier request, so at most one detach per subscription
        /// waits at a time.
        /// </summary>
        private static readonly Dictionary<string, EdgeEventDetachRequest> _pendingDetachRequests =
            new Dictionary<string, EdgeEventDetachRequest>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Detaching waits until no new request has arrived for this long, so a burst of
        /// unregistrations is handled after it settles rather than interleaved with it.
        /// </summary>
        private static readonly TimeSpan DETACH_QUIET_DELAY = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Pause between consecutive batches. With DETACH_BATCH_SIZE 12, thirty queued requests run
        /// as batches of 12, 12 and 6, each followed by a 250 ms pause before the loop checks the
        /// queue again.
        /// </summary>
        private static readonly TimeSpan DETACH_BATCH_PAUSE = TimeSpan.FromMilliseconds(250);
        private const int DETACH_BATCH_SIZE = 12;
        /// <summary>
        /// UTC time of the most recent enqueue; MinValue means no request has been made yet, in
        /// which case the drain loop does not wait for a quiet period.
        /// </summary>
        private static DateTime _lastDetachRequestUtc = DateTime.MinValue;
        /// <summary>
        /// True while a DrainDetachRequestsAsync loop is running or about to start; only
        /// EnqueueDetachRequest sets it and only the drain loop clears it, both under
        /// _detachQueueLock.
        /// </summary>
        private static bool _detachDrainScheduled;

        /// <summary>
        /// Puts the EdgeEventMonitor into emergency shutdown mode.
        /// This prevents all event processing and CAD object operations during AutoCAD shutdown.
        /// Use this when AutoCAD is aggressively cleaning up DBObjects and causing access violations.
        /// </summary>
        public static void EnterApplicationShutdownMode()
        {
            // This local flag is what UnsubscribeDbObjectEvents and RemoveEventHandlerSafely test,
            // so from here on no handler is removed from any CAD object; the registry is told
            // separately and its own flag appears as ApplicationShutdownMode in diagnostics.
            _applicationShutdownMode = true;
            _lifecycleRegistry.EnterApplicationShutdownMode();

            // Each cache is cleared under the lock its readers use; _lastKnownGeometry has no lock
            // of its own and every access to it in this class is made while holding
            // _curveToEdgeMap's lock.
            lock (_deletedEdgeMap)
            {
                _deletedEdgeMap.Clear();
            }

            lock (_curveToEdgeMap)
            {
                _lastKnownGeometry.Clear();
            }

            lock (_recentSignificantChanges)
            {
                _recentSignificantChanges.Clear();
            }

            GradingFeatureLinesLogger.Instance.LogOperation(
                "EdgeEventMonitor.EnterApplicationShutdownMode",
                "APPLICATION SHUTDOWN MODE: event processing and CAD object unsubscription disabled",
                null);
        }
        
        /// <summary>
        /// Gets diagnostic information about currently tracked events.
        /// </summary>
        public static Dictionary<string, object> GetDiagnostics()
        {
            // All values are read while holding _curveToEdgeMap's lock, which covers
            // RegisteredEdges and TrackedGeometry; the registry figures come from one
            // GetDiagnostics snapshot. "EmergencyShutdown" is this class's flag, while
            // "ApplicationShutdownMode" is the registry's.
            lock (_curveToEdgeMap)
            {
                var lifecycleDiagnostics = _lifecycleRegistry.GetDiagnostics();
                return new Dictionary<string, object>
                {
                    ["RegisteredEdges"] = _curveToEdgeMap.Count,
                    ["DeletedEdges"] = _deletedEdgeMap.Count,
                    ["TrackedGeometry"] = _lastKnownGeometry.Count,
                    ["EmergencyShutdown"] = _applicationShutdownMode,
                    ["RegisteredCadObjectCount"] = lifecycleDiagnostics.RegisteredCadObjectCount,
                    ["PendingDetachCount"] = lifecycleDiagnostics.PendingDetachCount,
                    ["ProcessingSuppressionCount"] = lifecycleDiagnostics.ProcessingSuppressionCount,
                    ["ApplicationShutdownMode"] = lifecycleDiagnostics.ApplicationShutdownMode,
                    ["StaleEventDropCount"] = lifecycleDiagnostics.StaleEventDropCount,
                    ["DetachFailureCount"] = lifecycleDiagnostics.DetachFailureCount
                };
            }
        }

        /// <summary>
        /// Returns a scope that ends the suspension when disposed; wrap the operation in a using
        /// statement so the suspension is released even when the operation throws. ownerOperation
        /// appears in both the entry and exit log entries.
        /// </summary>
        internal static IDisposable SuspendProcessing(string ownerOperation)
        {
            return new EdgeEventProcessingSuspensionScope(ownerOperation);
        }

        /// <summary>
        /// Registers associated feature line with the edge wrapper for monitoring.
        /// </summary>
        public static void RegisterAssociatedFeatureLine(EdgeWrapperBase edge)
        {
            // Edges without a feature line id, or whose id is invalid or already erased, are
            // ignored without logging, so this can be called for any edge.
            if (edge == null || !edge.FeatureLineObjectId.HasValue)
                return;

            var associatedFeatureLineId = edge.FeatureLineObjectId.Value;
            if (!associatedFeatureLineId.IsValid || associatedFeatureLineId.IsErased)
                return;

            try
            {
                FeatureLine? featureLine;
                ObjectId featureLineObjectId;

                // When a transaction is already open the feature line is read inside it and
                // nothing is committed here; otherwise a transaction is started below and Complete
                // is called on every exit path, including the early returns.
                if (DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction != null)
                {
                    // The as-cast yields null when the id refers to an object that is not a
                    // FeatureLine, which ends registration quietly without mapping anything.
                    featureLine = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction.GetObject(
                        associatedFeatureLineId,
                        OpenMode.ForRead) as FeatureLine;

                    if (featureLine == null) return;
                    featureLineObjectId = featureLine.ObjectId;
                    if (!featureLineObjectId.IsValid) return;

                    RegisterAssociatedFeatureLineCore(edge, featureLine);
                    return;
                }

                // Started only when no outer transaction exists; note that the read below goes
                // through the database's TopTransaction rather than through tr directly.
                using var tr = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument!,
                    "RegisterAssociatedFeatureLine");

                featureLine = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction.GetObject(
                    associatedFeatureLineId,
                    OpenMode.ForRead) as FeatureLine;

                if (featureLine == null)
                {
                    tr.Complete();
                    return;
                }
                featureLineObjectId = featureLine.ObjectId;
                if (!featureLineObjectId.IsValid)
                {
                    tr.Complete();
                    return;
                }

                RegisterAssociatedFeatureLineCore(edge, featureLine);
                tr.Complete();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "EdgeEventMonitor.RegisterAssociatedFeatureLine",
                    "Error opening feature line for event registration",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["FeatureLineId"] = associatedFeatureLineId.Handle,
                        ["EdgeId"] = edge.ObjectId.Handle,
                        ["EdgeType"] = edge.GetType().Name
                    });
            }
            catch (InvalidOperationException ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "EdgeEventMonitor.RegisterAssociatedFeatureLine",
                    "Error opening feature line for event registration",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["FeatureLineId"] = associatedFeatureLineId.Handle,
                        ["EdgeId"] = edge.ObjectId.Handle,
                        ["EdgeType"] = edge.GetType().Name
                    });
            }
        }

        /// <summary>
        /// Maps the feature line id to the edge and stores the feature line's first and last points
        /// in _lastKnownGeometry under one lock, then asks the registry whether to attach handlers.
        /// The baseline comes from the feature line's own point list, the same source
        /// HandleFeatureLineModification reads, so an untouched feature line compares equal to it.
        /// </summary>
        private static void RegisterAssociatedFeatureLineCore(EdgeWrapperBase edge, FeatureLine featureLine)
        {
            lock (_curveToEdgeMap)
            {
                // Overwrites any previous mapping, so a feature line id maps to at most one edge
                // and the last edge registered for it wins.
                _curveToEdgeMap[featureLine.ObjectId] = edge;

                // Capture initial geometry for change detection
                // CRITICAL: Use consistent geometry source (feature line points) to prevent false change detection
                if (TryGetFeatureLineEndpointWrappers(featureLine, out var startWrap, out var endWrap))
                {
                    // When fewer than two points can be read nothing is stored, and the first
                    // Modified event then falls back to the edge nodes' OriginalPosition as its
                    // baseline.
                    _lastKnownGeometry[featureLine.ObjectId] = (startWrap, endWrap);
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        "EdgeEventMonitor.RegisterAssociatedFeatureLine",
                        "Captured initial feature line geometry for change detection",
                        new Dictionary<string, object>
                        {
                            ["FeatureLineId"] = featureLine.ObjectId.Handle,
                            ["EdgeId"] = edge.ObjectId.Handle
                        });
                }
            }

            try
            {
                // Called after the map lock is released, so registry work and handler attachment
                // never run while other threads wait on _curveToEdgeMap.
                RegisterCadObjectForEvents(featureLine, "FeatureLine");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "EdgeEventMonitor.RegisterAssociatedFeatureLine",
                    "Error attaching feature line event handlers",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["FeatureLineId"] = featureLine.ObjectId.Handle,
                        ["EdgeId"] = edge.ObjectId.Handle
                    });
            }
            catch (InvalidOperationException ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "EdgeEventMonitor.RegisterAssociatedFeatureLine",
                    "Error attaching feature line event handlers",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["FeatureLineId"] = featureLine.ObjectId.Handle,
                        ["EdgeId"] = edge.ObjectId.Handle
                    });
            }
        }

        /// <summary>
        /// Returns false only for exceptions that signal process-level trouble (out of memory,
        /// stack overflow, thread abort or interrupt, an AppDomain that cannot unload), so catch
        /// filters using it let those propagate and treat everything else as recoverable.
        /// </summary>
        private static bool IsNonCriticalException(Exception ex)
        {
            return !(
                ex is System.OutOfMemoryException ||
                ex is System.StackOverflowException ||
                ex is System.Threading.ThreadAbortException ||
                ex is System.Threading.ThreadInterruptedException ||
                ex is System.CannotUnloadAppDomainException);
        }

        /// <summary>
        /// Reads all feature line points (FeatureLinePointType.AllPoints) and wraps the first and
        /// last. False means no usable endpoints: a null feature line, fewer than two points or a
        /// recoverable exception. On false both out values are null despite their non-nullable
        /// types, so callers must check the result first.
        /// </summary>
        private static bool TryGetFeatureLineEndpointWrappers(
            FeatureLine? fl,
            out Point3dWrapper startWrap,
            out Point3dWrapper endWrap)
        {
            startWrap = null!;
            endWrap = null!;

            if (fl == null) return false;

            try
            {
                var coll = fl.GetPoints(FeatureLinePointType.AllPoints);
                // An empty or single-point collection cannot define an edge, so one point returns
                // false just as none does.
                if (coll == null || coll.Count < 2) return false;

                startWrap = Point3dWrapper.ToPoint3dWrapper(coll[0]);
                endWrap = Point3dWrapper.ToPoint3dWrapper(coll[coll.Count - 1]);
                return true;
            }
            catch (Exception ex) when (IsNonCriticalException(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the id from TryGetRegisteredFeatureLineObjectId, not from FeatureLineObjectId,
        /// which the erase and goodbye paths in this class set to null.
        /// </summary>
        private static void UnmonitorAssociatedFeatureLine(EdgeWrapperBase edge)
        {
            if (edge == null || !edge.TryGetRegisteredFeatureLineObjectId(out var associatedFeatureLineId))
                return;

            if (!associatedFeatureLineId.IsValid)
                return;

            lock (_curveToEdgeMap)
            {
                // The mapping is removed only while it still points to this edge, because
                // RegisterAssociatedFeatureLineCore lets a later edge take over the same feature
                // line id; stored geometry for the id is dropped either way.
                if (_curveToEdgeMap.TryGetValue(associatedFeatureLineId, out var mappedEdge) &&
                    mappedEdge == edge)
                {
                    _curveToEdgeMap.Remove(associatedFeatureLineId);
                }

                _lastKnownGeometry.Remove(associatedFeatureLineId);
            }

            lock (_recentSignificantChanges)
            {
                _recentSignificantChanges.Remove(associatedFeatureLineId);
            }

            // Releasing the registry subscription may yield a detach request, which is queued and
            // carried out later by the drain loop rather than here.
            ReleaseCadObjectSubscription(associatedFeatureLineId);
        }

        /// <summary>
        /// Registers an EdgeWrapperBase for monitoring the underlying Curve's modified, erased, and goodbye events.
        /// Call this after creating any EdgeWrapperBase instance to enable automatic change detection.
        /// </summary>
        /// <param name="edge">The EdgeWrapperBase to monitor</param>
        public static void RegisterEdge(EdgeWrapperBase edge)
        {
            // Edges with an invalid ObjectId are ignored: nothing is mapped, no baseline is stored
            // and no handlers are attached.
            if (edge == null || !edge.ObjectId.IsValid)
                return;

            // Skip curve event subscription if this edge is flagged to avoid it
            // This prevents thousands of unnecessary DBObject subscriptions during lot layout processing
            if (edge.SkipDatabaseCurveEventSubscription)
                return;

            try
            {
                // All registration happens inside the helper's callback while the curve is open
                // for read, so the endpoints and the handler attachment refer to the same opened
                // object.
                Helpers.ObjectHelpers.WithObject<Curve>(edge.ObjectId, OpenMode.ForRead, curve =>
                {
                    // Track the curve for unsubscribing later
                    lock (_curveToEdgeMap)
                    {
                        // Registering an edge again simply overwrites the mapping and the stored
                        // endpoints for the same curve id.
                        _curveToEdgeMap[curve.ObjectId] = edge;
                        
                        // Capture initial geometry for change detection
                        try
                        {
                            // The curve's StartPoint and EndPoint become the baseline the first
                            // Modified event compares against; a failure here is only logged and
                            // leaves the mapping in place without stored geometry.
                            var startWrap = Point3dWrapper.ToPoint3dWrapper(curve.StartPoint);
                            var endWrap = Point3dWrapper.ToPoint3dWrapper(curve.EndPoint);
                            _lastKnownGeometry[curve.ObjectId] = (startWrap, endWrap);
                            
                            GradingFeatureLinesLogger.Instance.LogOperation(
                                "EdgeEventMonitor.RegisterEdge",
                                "Captured initial geometry for change detection",
                                new Dictionary<string, object>
                                {
                                    ["EdgeId"] = edge.ObjectId.Handle,
                                    ["InitialStart"] = $"({startWrap.X:F3}, {startWrap.Y:F3}, {startWrap.Z:F3})",
                                    ["InitialEnd"] = $"({endWrap.X:F3}, {endWrap.Y:F3}, {endWrap.Z:F3})"
                                });
                        }
                        catch (Exception ex)
                        {
                            GradingFeatureLinesLogger.Instance.LogError(
                                "EdgeEventMonitor.RegisterEdge",
                                "Error capturing initial geometry",
                                ex,
                                null);
                        }
                    }
                    
                    // Subscribe to the Modified, Goodbye and Erased events
                    RegisterCadObjectForEvents(curve, "Curve");
            });
            }
            catch (Exception ex)
            {
                // Any exception from opening the curve or from registration is logged with the
                // edge's id, type and layer; if it came after the mapping was written, the mapping
                // stays.
                GradingFeatureLinesLogger.Instance.LogError(
                    "EdgeEventMonitor.RegisterEdge",
                    "Error getting curve for edge",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge.ObjectId.Handle,
                        ["EdgeType"] = edge.GetType().Name,
                        ["LayerName"] = edge.LayerName
                    });
            }
        }

        /// <summary>
        /// Attaches the three handlers only when the registry reports ShouldAttach for the object's
        /// subscription key. Adding the same delegate to a .NET event twice makes it fire twice per
        /// notification, so this gate decides whether a repeated registration of one object adds a
        /// second set.
        /// </summary>
        private static void RegisterCadObjectForEvents(DBObject dbObject, string objectKind)
        {
            if (dbObject == null || !dbObject.ObjectId.IsValid)
                return;

            // The key combines the owning database's identity hash with the handle (see
            // GetSubscriptionKey), so equal handles in two open drawings produce different keys.
            var subscriptionKey = GetSubscriptionKey(dbObject.ObjectId);

            EdgeEventRegistration registration = _lifecycleRegistry.Register(
                subscriptionKey,
                objectKind,
                GetHandleString(dbObject.ObjectId));

            if (!registration.ShouldAttach)
                return;

            AttachDbObjectEventHandlers(dbObject);
        }

        /// <summary>
        /// Invalid ids are ignored. The registry decides what releasing the key means; when it
        /// returns a request with a value, that request is queued for delayed detach.
        /// </summary>
        private static void ReleaseCadObjectSubscription(ObjectId objectId)
        {
            if (!objectId.IsValid)
                return;

            var subscriptionKey = GetSubscriptionKey(objectId);

            EdgeEventDetachRequest detachRequest = _lifecycleRegistry.Release(
                subscriptionKey,
                GetHandleString(objectId));

            if (detachRequest.HasValue)
            {
                EnqueueDetachRequest(detachRequest);
            }
        }

        /// <summary>
        /// Records the request and, if no drain loop is active, starts one without awaiting it; the
        /// caller never waits for CAD work here.
        /// </summary>
        private static void EnqueueDetachRequest(EdgeEventDetachRequest detachRequest)
        {
            if (!detachRequest.HasValue)
                return;

            bool shouldStartDrain = false;
            lock (_detachQueueLock)
            {
                // A newer request for the same key replaces the pending one, and every enqueue
                // pushes the quiet period back by resetting _lastDetachRequestUtc.
                _pendingDetachRequests[detachRequest.SubscriptionKey] = detachRequest;
                _lastDetachRequestUtc = DateTime.UtcNow;

                if (!_detachDrainScheduled)
                {
                    _detachDrainScheduled = true;
                    shouldStartDrain = true;
                }
            }

            if (shouldStartDrain)
            {
                // The drain task is discarded, so the loop has to absorb its own failures; the try
                // around batch processing is what keeps one failing batch from ending it.
                _ = DrainDetachRequestsAsync();
            }
        }

        /// <summary>
        /// Loops until the pending set is empty: waits until DETACH_QUIET_DELAY has passed since
        /// the latest request, takes up to DETACH_BATCH_SIZE requests, runs them on the application
        /// thread and pauses DETACH_BATCH_PAUSE. Example: requests at 0 s and 1 s make the loop
        /// wait 3 s, find the 1 s request too recent, wait 1 s more and run the first batch at
        /// about 4 s.
        /// </summary>
        private static async Task DrainDetachRequestsAsync()
        {
            while (true)
            {
                TimeSpan waitForQuietPeriod = TimeSpan.Zero;
                DateTime lastRequestUtc;
                lock (_detachQueueLock)
                {
                    // Only the timestamp is read under the lock; the delay runs outside it so
                    // enqueuers are never blocked while the loop sleeps.
                    lastRequestUtc = _lastDetachRequestUtc;
                }

                if (lastRequestUtc != DateTime.MinValue)
                {
                    TimeSpan elapsedSinceLastRequest = DateTime.UtcNow - lastRequestUtc;
                    if (elapsedSinceLastRequest < DETACH_QUIET_DELAY)
                    {
                        waitForQuietPeriod = DETACH_QUIET_DELAY - elapsedSinceLastRequest;
                    }
                }

                await Task.Delay(waitForQuietPeriod).ConfigureAwait(false);

                EdgeEventDetachRequest[] batch;
                lock (_detachQueueLock)
                {
                    // A request that arrived during the delay restarts the wait; continue goes
                    // back and recomputes the remaining quiet time. Example: last request 1 s
                    // before this check gives a 2 s wait on the next pass.
                    if (_lastDetachRequestUtc != DateTime.MinValue &&
                        DateTime.UtcNow - _lastDetachRequestUtc < DETACH_QUIET_DELAY)
                    {
                        continue;
                    }

                    // Clearing _detachDrainScheduled and exiting happen under the lock
                    // EnqueueDetachRequest uses, so any request added after this point starts a
                    // fresh drain.
                    if (_pendingDetachRequests.Count == 0)
                    {
                        _detachDrainScheduled = false;
                        break;
                    }

                    // Dictionary enumeration order is not specified, so the batch is whichever
                    // twelve entries come first; they are removed from the pending set before
                    // processing, and a retry re-enters through EnqueueDetachRequest.
                    batch = _pendingDetachRequests.Values.Take(DETACH_BATCH_SIZE).ToArray();
                    foreach (EdgeEventDetachRequest detachRequest in batch)
                    {
                        _pendingDetachRequests.Remove(detachRequest.SubscriptionKey);
                    }
                }

                try
                {
                    // The batch is marshalled to the application thread through
                    // ApplicationThreadExecutor and awaited; ConfigureAwait(false) lets the loop
                    // itself resume on a pool thread.
                    await LORDETEC.Civil3D.Common.Helpers.ApplicationThreadExecutor.ExecuteAsync(() =>
                        ProcessDetachBatchOnApplicationThread(batch))
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // If the marshalled call throws, every request in the batch that has a value
                    // is counted as a detach failure and passed to RequeueOrAbandonDetachRequest
                    // with that exception.
                    foreach (EdgeEventDetachRequest detachRequest in batch)
                    {
                        if (!detachRequest.HasValue)
                            continue;
                        _lifecycleRegistry.RecordDetachFailure();
                        RequeueOrAbandonDetachRequest(detachRequest, ex);
                    }
                }

                // The pause follows every batch, successful or not, spacing out application-thread
                // work during large cleanups.
                await Task.Delay(DETACH_BATCH_PAUSE).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Logs the batch size and how many requests are still pending, then processes each request
        /// in turn; an exception from one request leaves this loop, skipping the rest of the batch,
        /// and reaches the drain loop's catch.
        /// </summary>
        private static void ProcessDetachBatchOnApplicationThread(EdgeEventDetachRequest[] batch)
        {
            if (batch == null || batch.Length == 0)
                return;

            GradingFeatureLinesLogger.Instance.LogOperation(
                "EdgeEventMonitor.ProcessDetachBatch",
                "Processing delayed CAD event detach batch",
                new Dictionary<string, object>
                {
                    ["BatchSize"] = batch.Length,
                    ["PendingDetachRequests"] = GetPendingDetachRequestCount()
                });

            foreach (EdgeEventDetachRequest detachRequest in batch)
            {
                ProcessDetachRequestOnApplicationThread(detachRequest);
            }
        }

        private static void ProcessDetachRequestOnApplicationThread(EdgeEventDetachRequest detachRequest)
        {
            // Requests the registry marks as skippable return here without touching the CAD object
            // and without calling CompleteDetach.
            if (_lifecycleRegistry.ShouldSkipDetach(detachRequest))
            {
                return;
            }

            // If the handle cannot be resolved to an ObjectId there is nothing to open, so the
            // request is completed as done.
            if (!Helpers.ObjectHelpers.TryGetObjectIdFromHandle(detachRequest.Handle, out ObjectId currentObjectId))
            {
                _lifecycleRegistry.CompleteDetach(detachRequest);
                return;
            }

            // Only a successful open counts as a completed detach, even when handler removal
            // inside logged a problem and skipped an event.
            bool opened = Helpers.ObjectHelpers.WithObjectByHandle<Autodesk.AutoCAD.DatabaseServices.DBObject>(
                detachRequest.Handle,
                OpenMode.ForRead,
                dbObject => UnsubscribeDbObjectEvents(dbObject));

            if (opened)
            {
                _lifecycleRegistry.CompleteDetach(detachRequest);
                return;
            }

            // The object could not be opened, so the request goes to the bounded retry logic with
            // no exception attached.
            RequeueOrAbandonDetachRequest(detachRequest, null);
        }

        /// <summary>
        /// Requeues through the registry's NextRetry while the request's Attempt is below 2 and the
        /// registry does not say to skip it; otherwise records a failure, completes the request and
        /// logs the abandonment. Example: Attempt 1 is requeued, Attempt 2 is abandoned. exception
        /// is null when the object simply could not be opened.
        /// </summary>
        private static void RequeueOrAbandonDetachRequest(EdgeEventDetachRequest detachRequest, Exception? exception)
        {
            if (detachRequest.Attempt < 2 &&
                !_lifecycleRegistry.ShouldSkipDetach(detachRequest))
            {
                // The retry goes back through EnqueueDetachRequest, which resets the quiet-period
                // timestamp, so the retry waits out a full quiet period before running again.
                EnqueueDetachRequest(_lifecycleRegistry.NextRetry(detachRequest));
                return;
            }

            _lifecycleRegistry.RecordDetachFailure();
            _lifecycleRegistry.CompleteDetach(detachRequest);
            GradingFeatureLinesLogger.Instance.LogOperation(
                "EdgeEventMonitor.ProcessDetachRequest",
                "Abandoned CAD object event detach after bounded retries",
                new Dictionary<string, object>
                {
                    ["Handle"] = detachRequest.Handle,
                    ["ObjectKind"] = detachRequest.ObjectKind,
                    ["Attempt"] = detachRequest.Attempt,
                    ["ExceptionType"] = exception?.GetType().Name ?? string.Empty,
                    ["ExceptionMessage"] = exception?.Message ?? string.Empty
                });
        }

        /// <summary>
        /// Count taken under the lock for the batch log entry; it can change as soon as the lock is
        /// released.
        /// </summary>
        private static int GetPendingDetachRequestCount()
        {
            lock (_detachQueueLock)
            {
                return _pendingDetachRequests.Count;
            }
        }

        /// <summary>
        /// Adds the three static handlers. Because they are static methods, a fresh delegate
        /// created later in UnsubscribeDbObjectEvents compares equal to these and can remove them.
        /// </summary>
        private static void AttachDbObjectEventHandlers(DBObject dbObject)
        {
            if (dbObject == null || !dbObject.ObjectId.IsValid)
                return;

            dbObject.Modified += HandleEdgeModifiedAsync;
            dbObject.Goodbye += HandleEdgeGoodbyeAsync;
            dbObject.Erased += HandleEdgeErasedAsync;
        }

        /// <summary>
        /// Releases the edge's feature line first, then drops the curve's mapping, baseline,
        /// debounce timestamp and deleted-edge entry before releasing its subscription. If reading
        /// edge.ObjectId throws, only the feature line cleanup runs.
        /// </summary>
        public static void UnregisterEdge(EdgeWrapperBase? edge)
        {
            if (edge == null)
                return;

            ObjectId trackedCurveId = default;
            bool hasTrackedCurveId = false;
            try
            {
                trackedCurveId = edge.ObjectId;
                hasTrackedCurveId = trackedCurveId.IsValid;
                if (hasTrackedCurveId)
                    trackedCurveId = edge.ObjectId;
            }
            catch (Exception)
            {
                // Ignore invalid ObjectId access during cleanup.
            }

            // Runs whether or not the curve id could be read, so feature line subscriptions are
            // released even for an edge whose curve id is unusable.
            UnmonitorAssociatedFeatureLine(edge);

            // Each dictionary is updated under its own lock, taken one at a time and never nested
            // here.
            lock (_curveToEdgeMap)
            {
                if (hasTrackedCurveId)
                {
                    _curveToEdgeMap.Remove(trackedCurveId);
                    _lastKnownGeometry.Remove(trackedCurveId);
                }
            }

            lock (_recentSignificantChanges)
            {
                if (hasTrackedCurveId)
                    _recentSignificantChanges.Remove(trackedCurveId);
            }

            lock (_deletedEdgeMap)
            {
                if (hasTrackedCurveId)
                    _deletedEdgeMap.Remove(trackedCurveId);
            }

            if (hasTrackedCurveId)
            {
                // Released only after local state is cleared; the actual handler removal happens
                // later in the detach drain on the application thread.
                ReleaseCadObjectSubscription(trackedCurveId);
            }
        }

        // Helper method to unsubscribe events for any DBObject safely
        private static void UnsubscribeDbObjectEvents(DBObject? dbObject)
        {
            // Ultra-defensive check for application shutdown
            if (_applicationShutdownMode) return;

            // Removes the Modified, Goodbye and Erased handlers by reflection, re-checking
            // shutdown mode before each, so once shutdown mode is on no further removal is
            // attempted even if it turns on between two events.
            if (dbObject == null) 
                return;

            try
            {
                // Extra safety check before accessing DBObject properties
                if (_applicationShutdownMode) return;

                // Double-check shutdown state before expensive operations
                if (_applicationShutdownMode) return;
                // A fresh delegate is created here; .NET delegate equality compares target and
                // method, so for a static method it matches the delegate added in
                // AttachDbObjectEventHandlers.
                RemoveEventHandlerSafely(dbObject, "Modified", typeof(EventHandler),
                    new EventHandler(HandleEdgeModifiedAsync));

                if (_applicationShutdownMode) return;
                RemoveEventHandlerSafely(dbObject, "Goodbye", typeof(EventHandler),
                    new EventHandler(HandleEdgeGoodbyeAsync));

                if (_applicationShutdownMode) return;
                // Erased needs ObjectErasedEventHandler, the signature of HandleEdgeErasedAsync;
                // RemoveEventHandlerSafely looks up remove_Erased with that exact parameter type,
                // so passing EventHandler would find no method.
                RemoveEventHandlerSafely(dbObject, "Erased", typeof(ObjectErasedEventHandler),
                    new ObjectErasedEventHandler(HandleEdgeErasedAsync));
            }
            catch (Exception ex)
            {
                // Log the error for debugging purposes
                try
                {
                    // Builds a best-effort identifier for the log; any failure reading the
                    // ObjectId leaves "Unknown".
                    var curveId = "Unknown";
                    try
                    {
                        // Try to get curve ID safely
                        var _ = dbObject.ObjectId; // Force resolution
                        if (dbObject.ObjectId.IsValid)
                        {
                            curveId = dbObject.ObjectId.Handle.ToString();
                        }
                    }
                    catch
                    {
                        // If we can't resolve the ObjectId, it's already gone
                    }
                    
                    GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.UnsubscribeDbObjectEvents",
                        "Error during event handler cleanup", ex,
                        new Dictionary<string, object> 
                        { 
                            { "CurveId", curveId },
                            { "ExceptionType", ex.GetType().Name }
                        });
                }
                catch
                {
                    // If even the logger fails, at least we tried
                }
            }
        }

        // Extremely defensive method to safely remove event handlers without triggering handler cleanup
        private static void RemoveEventHandlerSafely(object? source, string eventName, Type eventHandlerType,
            Delegate? handler)
        {
            // Ultra-defensive application shutdown checks
            if (_applicationShutdownMode) return;

            // NOTE: We intentionally allow disposed DBObjects for event cleanup
            // DBObjects become disposed when AutoCAD deletes them, but we still need to
            // remove our event handlers to prevent memory leaks and crashes when AutoCAD
            // later tries to invoke handlers on the deleted object.
            // We just need to be careful about how we access their properties.

            if (source == null || handler == null) return;

            // Get logger early for all error reporting
            GradingFeatureLinesLogger? logger = null;
            // Logger acquisition is wrapped so a logger failure cannot stop the cleanup; every
            // later log call uses the null-conditional operator for the same reason.
            try
            {
                logger = GradingFeatureLinesLogger.Instance;
            }
            catch { }

            try
            {
                // TRIPLE-CHECK: Application shutdown mode might have been activated
                if (_applicationShutdownMode) return;

                // CRITICAL: Defensive check for disposed DBObjects to prevent COM exceptions
                bool objectIsSafe = true;
                try
                {
                    // Probes IsValid and IsErased by reflection only for disposable or COM
                    // sources. An IsValid property whose value is not a bool counts as invalid, an
                    // erased object counts as unsafe even when valid, and any exception while
                    // probing marks the object unsafe.
                    if (source is IDisposable || Marshal.IsComObject(source))
                    {
                        var isValidProp = source.GetType().GetProperty("IsValid");
                        if (isValidProp != null)
                        {
                            var isValid = isValidProp.GetValue(source) as bool? ?? false;
                            objectIsSafe = isValid;
                        }

                        // Additional safety check for ADT objects
                        var isErasedProp = source.GetType().GetProperty("IsErased");
                        if (isErasedProp != null)
                        {
                            var isErased = isErasedProp.GetValue(source) as bool? ?? false;
                            if (isErased) objectIsSafe = false;
                        }
                    }
                }
                catch
                {
                    objectIsSafe = false;
                    try
                    {
                        logger?.LogOperation("EdgeEventMonitor.RemoveEventHandlerSafely",
                            "Source object validity check failed - treating as unsafe", null);
                    }
                    catch
                    {
                    }
                }

                if (!objectIsSafe)
                {
                    try
                    {
                        logger?.LogOperation("EdgeEventMonitor.RemoveEventHandlerSafely",
                            $"Source object detected as unsafe - skipping {eventName} event removal", null);
                    }
                    catch
                    {
                    }

                    return;
                }

                // Approach 1: Try to find and invoke the specific remove method
                var removeMethodName = "remove_" + eventName;
                MethodInfo? removeMethod = null;

                try
                {
                    // Looks up the CLI remove accessor named remove_ plus the event name among
                    // public and non-public instance methods, requiring its single parameter to be
                    // exactly eventHandlerType; a mismatch yields null and falls through to the
                    // not-found log.
                    removeMethod = source.GetType().GetMethod(removeMethodName,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new[] { eventHandlerType }, null);
                }
                catch (Exception)
                {
                    // Even accessing the method can cause issues during shutdown
                    try
                    {
                        logger?.LogOperation("EdgeEventMonitor.RemoveEventHandlerSafely",
                            $"Failed to find remove method for {eventName} event", null);
                    }
                    catch
                    {
                    }

                    return;
                }

                // Double-check shutdown mode before invoking
                if (_applicationShutdownMode) return;

                if (removeMethod != null)
                {
                    try
                    {
                        // FINAL CHECK: Never invoke on invalid DBObject
                        if (source is DBObject dbSource)
                        {
                            // A DBObject whose id is invalid or which is erased is skipped here
                            // without any log entry.
                            if (!dbSource.ObjectId.IsValid || dbSource.IsErased)
                            {
                                return; // Skip removal entirely
                            }
                        }

                        // MethodInfo.Invoke wraps an exception thrown by the accessor in
                        // TargetInvocationException, which is why that type is caught first and
                        // its inner message logged.
                        removeMethod.Invoke(source, new object[] { handler });
                        try
                        {
                            logger?.LogOperation("EdgeEventMonitor.RemoveEventHandlerSafely",
                                $"Successfully removed {eventName} event handler", null);
                        }
                        catch
                        {
                        }

                        return;
                    }
                    catch (TargetInvocationException tie)
                    {
                        try
                        {
                            logger?.LogOperation("EdgeEventMonitor.RemoveEventHandlerSafely",
                                $"Target invocation exception removing {eventName} event handler: {tie.InnerException?.Message}",
                                null);
                        }
                        catch
                        {
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            logger?.LogOperation("EdgeEventMonitor.RemoveEventHandlerSafely",
                                $"Exception invoking remove method for {eventName} event: {ex.Message}", null);
                        }
                        catch
                        {
                        }

                        return;
                    }
                }

                // Approach 2: No reflection-free fallback is attempted when no remove method exists.

                try
                {
                    // Reached only when no matching remove accessor exists; nothing is removed and
                    // the outcome is only logged.
                    logger?.LogOperation("EdgeEventMonitor.RemoveEventHandlerSafely",
                        $"Remove method for {eventName} event not found", null);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Log the error for debugging purposes
                try
                {
                    logger?.LogOperation("EdgeEventMonitor.RemoveEventHandlerSafely",
                        $"General exception during {eventName} event handler removal: {ex.Message}", null);
                }
                catch
                {
                    // If even the logger fails, at least we tried
                }
            }
        }

        /// <summary>
        /// Queues CAD database work on the owning inline AutoCAD worker. The CAD event callback returns
        /// immediately after cheap liveness filtering and ObjectId capture.
        /// </summary>
        private static void EnqueueEdgeEvent(object sender, EdgeEventKind eventKind, bool replacePending)
        {
            // Read on the event thread; an event from an object in another open drawing is dropped
            // below because its database is not the active one.
            Document? activeDocument = DocumentManager.ActiveDocument;
            if (activeDocument?.Database == null)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "EdgeEventMonitor.EnqueueEdgeEvent",
                    "Dropping edge event because no active document database is available",
                    new Dictionary<string, object>
                    {
                        ["EventType"] = eventKind.ToString()
                    });
                return;
            }

            // The pattern match also rejects a null sender, in which case the logged SenderType
            // reads "null".
            if (!(sender is DBObject senderObject) || !senderObject.ObjectId.IsValid)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "EdgeEventMonitor.EnqueueEdgeEvent",
                    "Dropping edge event because sender is not a valid DBObject",
                    new Dictionary<string, object>
                    {
                        ["EventType"] = eventKind.ToString(),
                        ["SenderType"] = sender?.GetType().Name ?? "null"
                    });
                return;
            }

            string subscriptionKey = GetSubscriptionKey(senderObject.ObjectId);
            // Drops the event before queueing if the object's database is not the active
            // document's or the registry does not hand out a generation for the key;
            // IsObjectFromDocument is evaluated again below only to fill the log entry.
            if (!IsObjectFromDocument(senderObject.ObjectId, activeDocument.Database) ||
                !_lifecycleRegistry.TryCaptureEventGeneration(
                    subscriptionKey,
                    out long subscriptionGeneration))
            {
                EdgeEventLifecycleDiagnostics diagnostics = _lifecycleRegistry.GetDiagnostics();
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "EdgeEventMonitor.EnqueueEdgeEvent",
                    "Dropping edge event before CAD access",
                    new Dictionary<string, object>
                    {
                        ["ObjectId"] = senderObject.ObjectId.Handle.ToString(),
                        ["EventType"] = eventKind.ToString(),
                        ["ActiveDocument"] = activeDocument.Name ?? string.Empty,
                        ["ObjectFromActiveDocument"] = IsObjectFromDocument(
                            senderObject.ObjectId,
                            activeDocument.Database),
                        ["ProcessingSuppressionCount"] = diagnostics.ProcessingSuppressionCount,
                        ["ApplicationShutdownMode"] = diagnostics.ApplicationShutdownMode,
                        ["RegisteredCadObjectCount"] = diagnostics.RegisteredCadObjectCount,
                        ["StaleEventDropCount"] = diagnostics.StaleEventDropCount
                    });
                return;
            }

            // Everything the queued work needs is copied here on the event thread. IsErased falls
            // back to true and IsUndoing to false when the sender cannot be read, and
            // IsFeatureLine is fixed by the sender's runtime type.
            var workItem = new EdgeEventWorkItem
            {
                DocumentSession = Helpers.CadCommandGate.GetSession(activeDocument),
                DocumentName = activeDocument.Name ?? string.Empty,
                EventKind = eventKind,
                IsErased = TryGetIsErased(senderObject),
                IsFeatureLine = senderObject is FeatureLine,
                IsUndoing = TryGetIsUndoing(senderObject),
                CommandInProgress = activeDocument.CommandInProgress ?? string.Empty,
                ObjectId = senderObject.ObjectId,
                SubscriptionGeneration = subscriptionGeneration,
                SubscriptionKey = subscriptionKey
            };

            // Keyed by ObjectId. Modified events pass replacePending true while Erased and Goodbye
            // pass false, so only modification work is flagged as replaceable by a newer event for
            // the same object.
            Task<bool> queuedTask = _edgeEventQueue.EnqueueAsync(
                workItem.ObjectId,
                workItem,
                replacePending);

            // The queued task is not awaited; the continuation below exists so a failed item is
            // still logged.
            ObserveQueuedEdgeEvent(queuedTask, workItem);
        }

        private static void ObserveQueuedEdgeEvent(Task<bool> queuedTask, EdgeEventWorkItem workItem)
        {
            // OnlyOnFaulted means successful and cancelled tasks produce no log entry; the first
            // inner exception is preferred so the log shows the underlying failure rather than the
            // AggregateException wrapper.
            _ = queuedTask.ContinueWith(
                continuation => GradingFeatureLinesLogger.Instance.LogError(
                    "EdgeEventMonitor.ObserveQueuedEdgeEvent",
                    "Queued edge event processing failed",
                    continuation.Exception?.InnerException ?? continuation.Exception,
                    new Dictionary<string, object>
                    {
                        ["ObjectId"] = workItem.ObjectId.Handle.Value,
                        ["EventType"] = workItem.EventKind.ToString(),
                        ["IsFeatureLine"] = workItem.IsFeatureLine
                    }),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Hands the item to the captured document session's command gate with no state argument,
        /// no cancellation and the RequireQuiescence policy; the gate runs
        /// ProcessQueuedEdgeEventOnApplicationThread for it.
        /// </summary>
        private static Task ProcessQueuedEdgeEventAsync(EdgeEventWorkItem workItem)
        {
            return Helpers.CadCommandGate.EnqueueAsync(
                workItem.DocumentSession,
                null,
                _ => ProcessQueuedEdgeEventOnApplicationThread(workItem),
                CancellationToken.None,
                Helpers.CadWorkPolicy.RequireQuiescence);
        }

        private static void ProcessQueuedEdgeEventOnApplicationThread(EdgeEventWorkItem workItem)
        {
            // The generation, ObjectId and active-document checks run again here because the
            // document or subscription may have changed between enqueue and execution.
            if (ShouldDropQueuedEdgeEventBeforeCadAccess(workItem))
                return;

            // An unknown kind matches no case and the item ends without effect.
            switch (workItem.EventKind)
            {
                case EdgeEventKind.Modified:
                    ProcessQueuedEdgeModified(workItem);
                    break;
                case EdgeEventKind.Erased:
                    ProcessQueuedEdgeErased(workItem);
                    break;
                case EdgeEventKind.Goodbye:
                    ProcessQueuedEdgeGoodbye(workItem);
                    break;
            }
        }

        /// <summary>
        /// Reopens the object by handle as FeatureLine or Curve according to the captured
        /// IsFeatureLine flag and lets the handler fill a publication. Events are raised after the
        /// helper returns, Restored before Modified, so subscribers run after the callback has
        /// finished.
        /// </summary>
        private static void ProcessQueuedEdgeModified(EdgeEventWorkItem workItem)
        {
            var logger = GradingFeatureLinesLogger.Instance;
            if (ShouldDropQueuedEdgeEventBeforeCadAccess(workItem))
                return;

            logger.LogOperation(
                "EdgeEventMonitor.HandleEdgeModifiedAsync",
                "=== EDGE MODIFICATION EVENT TRIGGERED ===",
                new Dictionary<string, object>
                {
                    ["ObjectId"] = workItem.ObjectId.Handle.ToString(),
                    ["IsFeatureLine"] = workItem.IsFeatureLine,
                    ["DatabaseExists"] = DocumentManager.ActiveDocument?.Database != null
                });

            // A missing active database ends processing after the start entry is logged, without
            // the completion entry.
            if (DocumentManager.ActiveDocument?.Database == null)
            {
                logger.LogOperation(
                    "EdgeEventMonitor.HandleEdgeModifiedAsync",
                    "Database is null - exiting early",
                    new Dictionary<string, object>
                    {
                        ["ObjectId"] = workItem.ObjectId.Handle.ToString()
                    });
                return;
            }

            var publication = new EdgeModificationPublication();

            if (workItem.IsFeatureLine)
            {
                // Both modification handlers return true on every path, so a false result here can
                // only come from the helper itself, which this code treats as a failed reacquire.
                if (!Helpers.ObjectHelpers.WithObjectByHandle<FeatureLine, bool>(
                        workItem.ObjectId.Handle.ToString(),
                    OpenMode.ForRead,
                    featureLine => HandleFeatureLineModification(featureLine, publication),
                        false))
                {
                    logger.LogOperation(
                        "EdgeEventMonitor.HandleEdgeModifiedAsync",
                        "Feature line could not be reacquired for queued modification processing",
                        new Dictionary<string, object>
                        {
                            ["ObjectId"] = workItem.ObjectId.Handle.ToString()
                        });
                }
            }
            else if (!Helpers.ObjectHelpers.WithObjectByHandle<Curve, bool>(
                         workItem.ObjectId.Handle.ToString(),
                OpenMode.ForRead,
                curve => HandleEdgeModification(curve, publication),
                         false))
            {
                logger.LogOperation(
                    "EdgeEventMonitor.HandleEdgeModifiedAsync",
                    "Curve could not be reacquired for queued modification processing",
                    new Dictionary<string, object>
                    {
                        ["ObjectId"] = workItem.ObjectId.Handle.ToString()
                    });
            }

            // Restored goes first so subscribers see the edge come back before they see its
            // modification.
            if (publication.Restored != null)
            {
                RaiseEdgeRestoredEvent(publication.Restored);
            }

            if (publication.Modified != null)
            {
                RaiseEdgeModifiedEvent(publication.Modified);
            }

            logger.LogOperation(
                "EdgeEventMonitor.HandleEdgeModifiedAsync",
                "=== EDGE MODIFICATION EVENT COMPLETED ===",
                new Dictionary<string, object>
                {
                    ["ObjectId"] = workItem.ObjectId.Handle.ToString()
                });
        }

        /// <summary>
        /// Dispatches on the captured IsFeatureLine flag: feature line erasures clear the edge's
        /// association, curve erasures raise EdgeDeleted.
        /// </summary>
        private static void ProcessQueuedEdgeErased(EdgeEventWorkItem workItem)
        {
            if (workItem.IsFeatureLine)
            {
                ProcessQueuedFeatureLineErased(workItem);
                return;
            }

            ProcessQueuedCurveErased(workItem);
        }

        /// <summary>
        /// Same split for Goodbye: feature lines clear the association, curves raise EdgeModified
        /// typed "Goodbye" followed by EdgeBeforeDeleted.
        /// </summary>
        private static void ProcessQueuedEdgeGoodbye(EdgeEventWorkItem workItem)
        {
            if (workItem.IsFeatureLine)
            {
                ProcessQueuedFeatureLineGoodbye(workItem);
                return;
            }

            ProcessQueuedCurveGoodbye(workItem);
        }

        /// <summary>
        /// Live-object counterpart of the queued drop check: an invalid id or a key the registry no
        /// longer processes is dropped, without any generation comparison.
        /// </summary>
        private static bool ShouldDropEdgeEventBeforeCadAccess(ObjectId objectId)
        {
            if (!objectId.IsValid)
                return true;

            string subscriptionKey = GetSubscriptionKey(objectId);
            return !_lifecycleRegistry.ShouldProcessEvent(subscriptionKey);
        }

        /// <summary>
        /// Empty string for invalid ids, so callers treat an empty result as "no handle".
        /// </summary>
        private static string GetHandleString(ObjectId objectId)
        {
            return objectId.IsValid ? objectId.Handle.ToString() : string.Empty;
        }

        /// <summary>
        /// Builds the database identity hash in hex, a vertical bar and the handle; it falls back
        /// to the handle alone if the database cannot be read, and to an empty string for invalid
        /// ids. RuntimeHelpers.GetHashCode ignores overrides, tying the hash to the Database
        /// instance. Example: hash 0x1A2B and handle text 3F give 1A2B|3F.
        /// </summary>
        private static string GetSubscriptionKey(ObjectId objectId)
        {
            string handle = GetHandleString(objectId);
            if (string.IsNullOrEmpty(handle))
                return string.Empty;

            try
            {
                Database? database = objectId.Database;
                if (database != null)
                {
                    int databaseHash = System.Runtime.CompilerServices.RuntimeHelpers
                        .GetHashCode(database);
                    return databaseHash.ToString("X") + "|" + handle;
                }
            }
            catch (Exception)
            {
                // Fall through to the handle-only key for detached objects.
            }

            return handle;
        }

        /// <summary>
        /// Formats each coordinate with precision decimals in the current culture, two by default;
        /// e.g. (1.5, 2, 0) at precision 2 becomes "(1.50, 2.00, 0.00)", and null becomes "null".
        /// </summary>
        private static string FormatPointForLog(Point3dWrapper? point, int precision = 2)
        {
            string format = $"F{precision}";
            return point != null
                ? $"({point.X.ToString(format)}, {point.Y.ToString(format)}, {point.Z.ToString(format)})"
                : "null";
        }

        /// <summary>
        /// Queued counterpart of HandleFeatureLineErased: unless filtered or untracked, removes the
        /// feature line's mapping and baseline, parks the edge in _deletedEdgeMap under the feature
        /// line id, clears the edge's association and raises EdgeModified for the lot line
        /// synchronously.
        /// </summary>
        private static void ProcessQueuedFeatureLineErased(EdgeEventWorkItem workItem)
        {
            if (!ShouldProcessQueuedEdgeEvent(workItem, "Erased"))
                return;

            EdgeWrapperBase? edge;
            lock (_curveToEdgeMap)
            {
                if (!_curveToEdgeMap.TryGetValue(workItem.ObjectId, out edge) ||
                    edge == null)
                {
                    return;
                }

                // The baseline is discarded with the mapping, so if an undo restores this feature
                // line its next Modified event compares against the edge nodes' OriginalPosition
                // instead.
                _curveToEdgeMap.Remove(workItem.ObjectId);
                _lastKnownGeometry.Remove(workItem.ObjectId);
            }

            lock (_deletedEdgeMap)
            {
                // Keyed by the feature line id so HandleFeatureLineModification can recognise this
                // feature line when it comes back and re-map it to the same edge.
                _deletedEdgeMap[workItem.ObjectId] = edge;
            }

            // With the association cleared, FinalizeEdgeModified skips the feature line fields for
            // this edge, and the event raised next is built from the edge's own curve.
            edge.FeatureLineObjectId = null;
            edge.FeatureLineReference = null;

            GradingFeatureLinesLogger.Instance.LogOperation(
                "EdgeEventMonitor.HandleFeatureLineErased",
                "Grading feature line erased - clearing association and notifying",
                new Dictionary<string, object>
                {
                    ["FeatureLineId"] = workItem.ObjectId.Handle,
                    ["EdgeId"] = edge.ObjectId.Handle
                });

            RaiseLotLineGeometryModifiedAfterFeatureLineRemoved(edge);
        }

        /// <summary>
        /// Unlike the erase path, the edge is not parked in _deletedEdgeMap, so a later Modified
        /// event for this feature line id finds no mapping and is only logged.
        /// </summary>
        private static void ProcessQueuedFeatureLineGoodbye(EdgeEventWorkItem workItem)
        {
            if (!ShouldProcessQueuedEdgeEvent(workItem, "Goodbye"))
                return;

            EdgeWrapperBase? edge;
            lock (_curveToEdgeMap)
            {
                if (!_curveToEdgeMap.TryGetValue(workItem.ObjectId, out edge) || edge == null)
                {
                    return;
                }

                _curveToEdgeMap.Remove(workItem.ObjectId);
                _lastKnownGeometry.Remove(workItem.ObjectId);
            }

            edge.FeatureLineObjectId = null;
            edge.FeatureLineReference = null;
            RaiseLotLineGeometryModifiedAfterFeatureLineRemoved(edge);
        }

        /// <summary>
        /// Filters on the captured state, then moves the edge from _curveToEdgeMap to
        /// _deletedEdgeMap and raises EdgeDeleted with the nodes' original positions. The curve's
        /// baseline is kept, so a restore after undo compares against the pre-erase endpoints.
        /// </summary>
        private static void ProcessQueuedCurveErased(EdgeEventWorkItem workItem)
        {
            var logger = GradingFeatureLinesLogger.Instance;
            if (!ShouldProcessQueuedEdgeEvent(workItem, "Erased"))
            {
                logger.LogOperation("EdgeEventMonitor.HandleCurveErased",
                    "Erased event filtered out based on captured object state", new Dictionary<string, object>
                    {
                        ["CurveId"] = workItem.ObjectId.Handle.Value,
                        ["IsErased"] = workItem.IsErased,
                        ["IsUndoing"] = workItem.IsUndoing,
                        ["IsValid"] = workItem.ObjectId.IsValid
                    });
                return;
            }

            // Check if this curve is tracked by any EdgeWrapperBase
            EdgeWrapperBase? mappedEdge;
            lock (_curveToEdgeMap)
            {
                // A second Erased for the same curve finds no mapping, because the first one
                // removed it, and is only logged.
                if (!_curveToEdgeMap.TryGetValue(workItem.ObjectId, out mappedEdge) || mappedEdge == null)
                {
                    logger.LogOperation("EdgeEventMonitor.HandleEdgeErasedAsync",
                        "Erased event received but edge not tracked (likely duplicate)", new Dictionary<string, object>
                        {
                            ["CurveId"] = workItem.ObjectId.Handle,
                            ["EventType"] = "Erased"
                        });
                    return;
                }

                _curveToEdgeMap.Remove(workItem.ObjectId);
            }

            // Store erased edge in _deletedEdgeMap for potential undo restoration
            lock (_deletedEdgeMap)
            {
                _deletedEdgeMap[workItem.ObjectId] = mappedEdge;
            }

            // Store original coordinates from EdgeWrapperBase (which were captured before deletion)
            Point3dWrapper? originalStartPoint = mappedEdge.StartNode?.OriginalPosition;
            Point3dWrapper? originalEndPoint = mappedEdge.EndNode?.OriginalPosition;

            // For erased edges, we create EdgeEventArgs with original coordinates
            // Note: We don't have "new" coordinates since the edge is deleted, so we use original coordinates
            EdgeEventArgs deletedEdgeEventArgs = new EdgeEventArgs
            {
                Edge = mappedEdge,
                OriginalStartPoint = originalStartPoint,
                OriginalEndPoint = originalEndPoint
            };

            logger.LogOperation("EdgeEventMonitor.HandleCurveErased", "Edge erased event detected",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = mappedEdge.ObjectId.Handle,
                    ["EdgeType"] = mappedEdge.GetType().Name,
                    ["LayerName"] = mappedEdge.LayerName,
                    ["EventType"] = "Erased",
                    ["OriginalStartPoint"] = FormatPointForLog(originalStartPoint),
                    ["OriginalEndPoint"] = FormatPointForLog(originalEndPoint)
                });

            // Also stored on the edge, so code holding the edge can read the deletion details
            // after the event has been raised.
            mappedEdge.DeletedEdgeEventArgs = deletedEdgeEventArgs;

            // A direct invoke on the application thread; an exception from a subscriber propagates
            // out of this queued work item.
            RaiseEdgeDeletedEvent(deletedEdgeEventArgs);
        }

        /// <summary>
        /// Goodbye for a curve ends tracking without parking the edge for undo; subscribers get
        /// EdgeModified typed "Goodbye" with identical original and new points, then
        /// EdgeBeforeDeleted, in that order.
        /// </summary>
        private static void ProcessQueuedCurveGoodbye(EdgeEventWorkItem workItem)
        {
            var logger = GradingFeatureLinesLogger.Instance;

            if (!ShouldProcessQueuedEdgeEvent(workItem, "Goodbye"))
            {
                logger.LogOperation("EdgeEventMonitor.HandleEdgeGoodbyeProcessing",
                    "Goodbye event filtered out based on captured object state", new Dictionary<string, object>
                    {
                        ["CurveId"] = workItem.ObjectId.Handle.Value,
                        ["IsErased"] = workItem.IsErased,
                        ["IsUndoing"] = workItem.IsUndoing,
                        ["IsValid"] = workItem.ObjectId.IsValid
                    });
                return;
            }

            // Check if this curve is tracked by any EdgeWrapperBase
            EdgeWrapperBase? mappedEdge;
            lock (_curveToEdgeMap)
            {
                if (!_curveToEdgeMap.TryGetValue(workItem.ObjectId, out mappedEdge) || mappedEdge == null)
                {
                    logger.LogError("EdgeEventMonitor.HandleEdgeGoodbyeAsync",
                        "Cannot find EdgeWrapperBase for Curve",
                        null,
                        new Dictionary<string, object>
                        {
                            ["CurveId"] = workItem.ObjectId.Handle,
                            ["EventType"] = "Goodbye"
                        });
                    return;
                }
                // Only the mapping is removed; the baseline and any debounce timestamp for this id
                // remain until UnregisterEdge or shutdown clears them.
                _curveToEdgeMap.Remove(workItem.ObjectId);
            }

            // Store original coordinates from EdgeWrapperBase (which were captured before deletion)
            Point3dWrapper? originalStartPoint = mappedEdge.StartNode?.OriginalPosition;
            Point3dWrapper? originalEndPoint = mappedEdge.EndNode?.OriginalPosition;

            // For goodbye events (curve being deleted), coordinates are same as original since geometry is already deleted
            EdgeModifiedEventArgs modifiedEventArgs = new EdgeModifiedEventArgs
            {
                Edge = mappedEdge,
                ModificationType = "Goodbye",
                OriginalStartPoint = originalStartPoint,
                OriginalEndPoint = originalEndPoint,
                // For goodbye events, we can't get new coordinates since geometry is already gone
                // The original coordinates are used as new coordinates for consistency
                NewStartPoint = originalStartPoint,
                NewEndPoint = originalEndPoint
            };

            logger.LogOperation("EdgeEventMonitor.HandleEdgeGoodbye", "Edge goodbye event detected",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = mappedEdge.ObjectId.Handle,
                    ["EdgeType"] = mappedEdge.GetType().Name,
                    ["LayerName"] = mappedEdge.LayerName,
                    ["EventType"] = "Goodbye",
                    ["OriginalStartPoint"] = FormatPointForLog(originalStartPoint),
                    ["OriginalEndPoint"] = FormatPointForLog(originalEndPoint)
                });

            mappedEdge.ModifiedEventArgs = modifiedEventArgs;

            // EdgeModified goes through the per-subscriber loop, where one failing subscriber does
            // not stop the others; EdgeBeforeDeleted below is a direct invoke, where an exception
            // skips later subscribers and propagates.
            RaiseEdgeModifiedEvent(modifiedEventArgs);

            // Create EdgeEventArgs for edge that is about to be deleted
            EdgeEventArgs beforeDeletedEventArgs = new EdgeEventArgs
            {
                Edge = mappedEdge,
                OriginalStartPoint = originalStartPoint,
                OriginalEndPoint = originalEndPoint
            };
            mappedEdge.BeforeDeletedEdgeEventArgs = beforeDeletedEventArgs;
            RaiseEdgeBeforeDeletedEvent(beforeDeletedEventArgs);

        }

        /// <summary>
        /// Filter for queued Erased and Goodbye work using captured state. Example: an Erased item
        /// captured while undoing under a command other than an undo or redo is dropped; a Goodbye
        /// for an erased object is always dropped; any other event type passes once the drop checks
        /// succeed.
        /// </summary>
        private static bool ShouldProcessQueuedEdgeEvent(
            EdgeEventWorkItem workItem,
            string eventType)
        {
            if (ShouldDropQueuedEdgeEventBeforeCadAccess(workItem))
                return false;

            if (!workItem.ObjectId.IsValid)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "EdgeEventMonitor.ShouldProcessQueuedEdgeEvent",
                    "ObjectId is invalid - skipping queued event",
                    new Dictionary<string, object>
                    {
                        ["ObjectId"] = workItem.ObjectId.Handle.ToString(),
                        ["EventType"] = eventType
                    });
                return false;
            }

            // CommandInProgress is initialised to empty, but its setter accepts null, so the value
            // is normalised again here.
            string currentCommand = workItem.CommandInProgress ?? string.Empty;

            switch (eventType)
            {
                case "Erased":
                    // Erase events raised while undoing are only processed for UNDO/REDO commands
                    if (workItem.IsUndoing)
                    {
                        // DocumentManager.IsUndoOrRedoCommand decides which command names count;
                        // queued Modified work is filtered by ShouldProcessEdgeEvent on the live
                        // object instead.
                        return DocumentManager.IsUndoOrRedoCommand(currentCommand);
                    }

                    break;

                case "Goodbye":
                    if (workItem.IsErased)
                    {
                        return false;
                    }

                    // Goodbye passes when the object was not undoing, or when it was undoing under
                    // an undo or redo command.
                    return !workItem.IsUndoing || DocumentManager.IsUndoOrRedoCommand(currentCommand);
            }

            return true;
        }

        /// <summary>
        /// Final gate before any CAD access: drops items with an invalid id, items whose generation
        /// the registry no longer accepts, and items whose object is not in the active document's
        /// database or whose captured document name differs, ignoring case, from the active one.
        /// </summary>
        private static bool ShouldDropQueuedEdgeEventBeforeCadAccess(EdgeEventWorkItem workItem)
        {
            if (workItem == null || !workItem.ObjectId.IsValid)
                return true;

            if (!_lifecycleRegistry.ShouldProcessEvent(
                    workItem.SubscriptionKey,
                    workItem.SubscriptionGeneration))
            {
                return true;
            }

            Document? currentDocument = DocumentManager.ActiveDocument;
            if (currentDocument?.Database == null ||
                !IsObjectFromDocument(workItem.ObjectId, currentDocument.Database) ||
                !string.Equals(
                    workItem.DocumentName,
                    currentDocument.Name ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "EdgeEventMonitor.ShouldDropQueuedEdgeEventBeforeCadAccess",
                    "Dropping queued edge event because the active document changed",
                    new Dictionary<string, object>
                    {
                        ["ObjectId"] = workItem.ObjectId.Handle.ToString(),
                        ["EventType"] = workItem.EventKind.ToString(),
                        ["ExpectedDocument"] = workItem.DocumentName ?? string.Empty,
                        ["ActiveDocument"] = currentDocument?.Name ?? string.Empty,
                        ["SubscriptionGeneration"] = workItem.SubscriptionGeneration
                    });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares Database references, not names, so objects are matched to the open drawing
        /// instance itself; any exception reading objectId.Database counts as a mismatch.
        /// </summary>
        private static bool IsObjectFromDocument(ObjectId objectId, Database database)
        {
            if (!objectId.IsValid || database == null)
                return false;

            try
            {
                return ReferenceEquals(objectId.Database, database);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TryGetIsErased(DBObject dbObject)
        {
            try
            {
                return dbObject.IsErased;
            }
            catch
            {
                // The sender existed when AutoCAD supplied it. If it becomes
                // inaccessible before queue execution, treat it as invalid and
                // let ObjectId liveness filtering drop the stale queued work.
                return true;
            }
        }

        /// <summary>
        /// Returns false when unreadable, so an unreadable sender counts as not undoing; its
        /// IsErased fallback of true is what filters its Goodbye.
        /// </summary>
        private static bool TryGetIsUndoing(DBObject dbObject)
        {
            try
            {
                return dbObject.IsUndoing;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Event handler for EdgeWrapperBase modification events - routes to specialized handlers
        /// </summary>
        private static void HandleEdgeModifiedAsync(object sender, EventArgs e)
        {
            // The AutoCAD callback only snapshots and queues; nothing beyond the sender's flags is
            // read on this thread.
            EnqueueEdgeEvent(sender, EdgeEventKind.Modified, replacePending: true);
        }

        /// <summary>
        /// Re-checks the live feature line, restores an undone erase, picks the baseline (stored
        /// geometry first, edge nodes second), reads the current first and last feature line points
        /// and hands everything to FinalizeEdgeModified. Returns true on every path; results reach
        /// subscribers only through the publication.
        /// </summary>
        private static bool HandleFeatureLineModification(
            FeatureLine fl,
            EdgeModificationPublication publication)
        {
            var logger = GradingFeatureLinesLogger.Instance;
            if (fl == null) return true;

            // Check if this FeatureLine event should be filtered out
            if (!ShouldProcessEdgeEvent(fl, "Modified"))
            {
                logger.LogOperation("EdgeEventMonitor.HandleFeatureLineModification",
                    "Feature line event filtered out based on object state", new Dictionary<string, object>
                    {
                        ["FeatureLineId"] = fl.ObjectId.Handle.Value,
                        ["IsErased"] = fl.IsErased,
                        ["IsUndoing"] = fl.IsUndoing
                    });
                return true;
            }

            // Local variables for geometry tracking
            EdgeWrapperBase? edgeWrapper = null;
            bool restoredFromDeleted = false;

            // Check if this feature line was previously deleted and needs undo restoration
            lock (_deletedEdgeMap)
            {
                // A parked entry combined with a feature line that is neither erased nor undoing
                // means the erase has been reversed, so the edge is re-mapped and flagged for
                // EdgeRestored. While IsUndoing is still true the entry stays parked.
                if (_deletedEdgeMap.TryGetValue(fl.ObjectId, out EdgeWrapperBase? deletedEdgeWrapper) && 
                    !fl.IsErased && !fl.IsUndoing)
                {
                    // Feature line is being restored from undo - move back to registered edges
                    restoredFromDeleted = true;
                    _deletedEdgeMap.Remove(fl.ObjectId);
                    
                    // Move back to registered edges dictionary for future events
                    lock (_curveToEdgeMap)
                    {
                        // This nests _curveToEdgeMap's lock inside _deletedEdgeMap's;
                        // HandleEdgeModification uses the same order, and any new nested locking
                        // must keep it to avoid deadlock.
                        _curveToEdgeMap[fl.ObjectId] = deletedEdgeWrapper;
                    }
                }
            }

            // Look up the EdgeWrapperBase using the feature line ObjectId
            lock (_curveToEdgeMap)
            {
                if (!_curveToEdgeMap.TryGetValue(fl.ObjectId, out edgeWrapper) || edgeWrapper == null)
                {
                    logger.LogOperation("EdgeEventMonitor.HandleFeatureLineModification",
                        "No EdgeWrapperBase mapped to feature line ObjectId", new Dictionary<string, object>
                        {
                            ["FeatureLineId"] = fl.ObjectId.Handle,
                            ["TrackedObjectsCount"] = _curveToEdgeMap.Count
                        });
                    return true;
                }
            }

            if (restoredFromDeleted && edgeWrapper != null)
            {
                var restoredEventArgs = new EdgeEventArgs
                {
                    Edge = edgeWrapper,
                    OriginalStartPoint = edgeWrapper.StartNode?.OriginalPosition,
                    OriginalEndPoint = edgeWrapper.EndNode?.OriginalPosition
                };

                logger.LogOperation("EdgeEventMonitor.HandleFeatureLineModification",
                    "Feature line / edge restored after undo",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                        ["FeatureLineId"] = fl.ObjectId.Handle
                    });

                // Only recorded here; ProcessQueuedEdgeModified raises it after the helper
                // callback returns.
                publication.Restored = restoredEventArgs;
            }

            // Track original and new coordinates for change detection
            Point3dWrapper? _trackedOriginalStart = null;
            Point3dWrapper? _trackedOriginalEnd = null;
            
            // PRIORITY 1: Get stored geometry for reliable comparison (most reliable source)
            lock (_curveToEdgeMap)
            {
                // Stored geometry is preferred because it is the baseline written by the last
                // processed event; the nodes' OriginalPosition is the fallback, for example after
                // an erase removed the stored entry.
                if (_lastKnownGeometry.TryGetValue(fl.ObjectId, out var storedGeometry))
                {
                    _trackedOriginalStart = storedGeometry.Start;
                    _trackedOriginalEnd = storedGeometry.End;
                    
                    logger.LogOperation("EdgeEventMonitor.HandleFeatureLineModification",
                        "Retrieved stored geometry for comparison",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                            ["FeatureLineId"] = fl.ObjectId.Handle,
                            ["OriginalStartFromStorage"] = $"({_trackedOriginalStart.X:F6}, {_trackedOriginalStart.Y:F6}, {_trackedOriginalStart.Z:F6})",
                            ["OriginalEndFromStorage"] = $"({_trackedOriginalEnd.X:F6}, {_trackedOriginalEnd.Y:F6}, {_trackedOriginalEnd.Z:F6})"
                        });
                }
                else
                {
                    // PRIORITY 2: Fallback to edge wrapper values if no stored geometry
                    _trackedOriginalStart = edgeWrapper.StartNode?.OriginalPosition;
                    _trackedOriginalEnd = edgeWrapper.EndNode?.OriginalPosition;
                    
                    logger.LogOperation("EdgeEventMonitor.HandleFeatureLineModification",
                        "No stored geometry found - using edge wrapper values as fallback",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                            ["OriginalStartFromWrapper"] = FormatPointForLog(_trackedOriginalStart, 6),
                            ["OriginalEndFromWrapper"] = FormatPointForLog(_trackedOriginalEnd, 6)
                        });
                }
            }

            // Read modified geometry directly from the feature line (ground-truth)
            // Do NOT transform per SurfaceElevationLevel here; geometry reflects current plan coordinates
            Point3dWrapper? fallbackNewStartPt = null;
            Point3dWrapper? fallbackNewEndPt = null;
            try
            {
                // A false result is turned into an exception so the catch below handles unreadable
                // points and thrown errors the same way.
                if (!TryGetFeatureLineEndpointWrappers(fl, out fallbackNewStartPt, out fallbackNewEndPt))
                    throw new InvalidOperationException("Could not read feature line endpoints");

                logger.LogOperation("EdgeEventMonitor.HandleFeatureLineModification",
                    "Read current geometry from feature line",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                        ["FeatureLineId"] = fl.ObjectId.Handle
                    });
            }
            catch (Exception ex)
            {
                logger.LogError("EdgeEventMonitor.HandleFeatureLineModification",
                    "Error reading feature line geometry; falling back to lot line curve",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeWrapper.ObjectId.Handle
                    });

                // The fallback reads endpoints from the edge's own curve, the lot line, through
                // the top transaction, not from the feature line.
                UpdateStartEndPointsOnModified(DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction,
                    edgeWrapper, ref fallbackNewStartPt, ref fallbackNewEndPt);
            }

            return FinalizeEdgeModified(
                edgeWrapper,
                _trackedOriginalStart,
                _trackedOriginalEnd,
                fallbackNewStartPt,
                fallbackNewEndPt,
                fl.ObjectId,
                fl,
                publication);
        }

        /// <summary>
        /// Entry point for curve Modified work: a FeatureLine sender is redirected to
        /// HandleFeatureLineModification and any other non-Curve returns true without effect. For
        /// curves the steps mirror the feature line path, with new endpoints read from
        /// Curve.StartPoint and EndPoint.
        /// </summary>
        private static bool HandleEdgeModification(
            object sender,
            EdgeModificationPublication publication)
        {
            var logger = GradingFeatureLinesLogger.Instance;
            var _ = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            // Normalize event sender: AutoCAD may raise 'Modified' for child Curve entities
            // Prefer handling at the parent FeatureLine level when applicable
            Autodesk.Civil.DatabaseServices.FeatureLine? sendingFeatureLine = sender as Autodesk.Civil.DatabaseServices.FeatureLine;
            if (sendingFeatureLine != null)
            {
                return HandleFeatureLineModification(sendingFeatureLine, publication);
            }

            if (!(sender is Curve sendingCurve)) return true;

            // Local variables for geometry tracking
            EdgeWrapperBase? edgeWrapper = null;
            bool restoredFromDeleted = false;

            // Check if this event should be filtered out
            if (!ShouldProcessEdgeEvent(sendingCurve, "Modified"))
            {
                logger.LogOperation("EdgeEventMonitor.HandleEdgeModification",
                    "Event filtered out based on object state", new Dictionary<string, object>
                    {
                        ["CurveId"] = sendingCurve.ObjectId.Handle.Value,
                        ["IsErased"] = sendingCurve.IsErased,
                        ["IsUndoing"] = sendingCurve.IsUndoing,
                        ["IsValid"] = sendingCurve.ObjectId.IsValid
                    });
                return true;
            }

            // Check if this curve was previously deleted and needs undo restoration
            lock (_deletedEdgeMap)
            {
                // Same restore rule as for feature lines, with the same nested lock order.
                if (_deletedEdgeMap.TryGetValue(sendingCurve.ObjectId, out var deletedEdgeWrapper) && 
                    !sendingCurve.IsErased && !sendingCurve.IsUndoing)
                {
                    // Curve is being restored from undo - move back to registered edges
                    restoredFromDeleted = true;
                    _deletedEdgeMap.Remove(sendingCurve.ObjectId);
                    
                    // Move back to registered edges dictionary for future events
                    lock (_curveToEdgeMap)
                    {
                        _curveToEdgeMap[sendingCurve.ObjectId] = deletedEdgeWrapper;
                    }
                }
            }

            // Look up the EdgeWrapperBase using the Curve as key - no name matching needed!
            lock (_curveToEdgeMap)
            {
                // No mapping means the event ends here after two log entries; nothing further is
                // attempted.
                if (!_curveToEdgeMap.TryGetValue(sendingCurve.ObjectId, out var mappedEdgeWrapper) || mappedEdgeWrapper == null)
                {
                    logger.LogError("EdgeEventMonitor.HandleEdgeModifiedAsync",
                        "Cannot find EdgeWrapperBase for Curve - this may indicate ObjectId tracking loss",
                        null, new Dictionary<string, object>
                        {
                            ["CurveId"] = sendingCurve.ObjectId.Handle,
                            ["EventType"] = "Modified",
                            ["TrackedObjectsCount"] = _curveToEdgeMap.Count,
                            ["GeometryTrackingCount"] = _lastKnownGeometry.Count
                        });
                    
                    logger.LogOperation("EdgeEventMonitor.HandleEdgeModifiedAsync",
                        "Attempting recovery by searching for EdgeWrapper with matching ObjectId", 
                        new Dictionary<string, object>
                        {
                            ["CurveId"] = sendingCurve.ObjectId.Handle,
                            ["SearchingCount"] = _curveToEdgeMap.Count
                        });
                    
                    return true;
                }
                // Assign to outer variables so subsequent code can access them
                edgeWrapper = mappedEdgeWrapper;
            }

            if (restoredFromDeleted && edgeWrapper != null)
            {
                var restoredEventArgs = new EdgeEventArgs
                {
                    Edge = edgeWrapper,
                    OriginalStartPoint = edgeWrapper.StartNode?.OriginalPosition,
                    OriginalEndPoint = edgeWrapper.EndNode?.OriginalPosition
                };
                logger.LogOperation("EdgeEventMonitor.HandleEdgeModified", "Edge restored event detected",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                        ["EdgeType"] = edgeWrapper.GetType().Name,
                        ["LayerName"] = edgeWrapper.LayerName,
                        ["EventType"] = "Restored"
                    });
                publication.Restored = restoredEventArgs;
            }

            // Track original and new coordinates for change detection
            Point3dWrapper? _trackedOriginalStart = null;
            Point3dWrapper? _trackedOriginalEnd = null;
            
            // Retrieve previously stored original geometry for accurate comparison
            lock (_curveToEdgeMap)
            {
                if (_lastKnownGeometry.TryGetValue(sendingCurve.ObjectId, out var storedGeometry))
                {
                    _trackedOriginalStart = storedGeometry.Start;
                    _trackedOriginalEnd = storedGeometry.End;
                    
                    logger.LogOperation("EdgeEventMonitor.HandleEdgeModified",
                        "Retrieved stored geometry for comparison",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                            ["OriginalStartFromStorage"] = FormatPointForLog(_trackedOriginalStart, 6),
                            ["OriginalEndFromStorage"] = FormatPointForLog(_trackedOriginalEnd, 6)
                        });
                }
                else
                {
                    // Fallback to edge wrapper values if no stored geometry
                    _trackedOriginalStart = edgeWrapper.StartNode?.OriginalPosition;
                    _trackedOriginalEnd = edgeWrapper.EndNode?.OriginalPosition;
                    
                    logger.LogOperation("EdgeEventMonitor.HandleEdgeModified",
                        "No stored geometry found - using edge wrapper values as fallback",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                            ["OriginalStartFromWrapper"] = FormatPointForLog(_trackedOriginalStart, 6),
                            ["OriginalEndFromWrapper"] = FormatPointForLog(_trackedOriginalEnd, 6)
                        });
                }
            }

            // Read current geometry from the modified curve BEFORE transaction updates
            Point3dWrapper? fallbackNewStartPt = null;
            Point3dWrapper? fallbackNewEndPt = null;
            try
            {
                fallbackNewStartPt = Point3dWrapper.ToPoint3dWrapper(sendingCurve.StartPoint);
                fallbackNewEndPt = Point3dWrapper.ToPoint3dWrapper(sendingCurve.EndPoint);
                
                logger.LogOperation("EdgeEventMonitor.HandleEdgeModified",
                    "Successfully retrieved current geometry from modified curve",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                        ["NewStartFromCurve"] = $"({fallbackNewStartPt.X:F6}, {fallbackNewStartPt.Y:F6}, {fallbackNewStartPt.Z:F6})",
                        ["NewEndFromCurve"] = $"({fallbackNewEndPt.X:F6}, {fallbackNewEndPt.Y:F6}, {fallbackNewEndPt.Z:F6})"
                    });
                
                // Validate that we have actual geometry change
                if (_trackedOriginalStart != null && _trackedOriginalEnd != null)
                {
                    // These distances are computed for the log only; the change decision is made
                    // later by DetermineModificationTypeFromObjectState with a per-axis
                    // comparison. Example: a start moving from (0,0,0) to (3,4,0) logs a distance
                    // of 5.
                    var startPointDistance = Math.Sqrt(
                        Math.Pow(fallbackNewStartPt.X - _trackedOriginalStart.X, 2) +
                        Math.Pow(fallbackNewStartPt.Y - _trackedOriginalStart.Y, 2) +
                        Math.Pow(fallbackNewStartPt.Z - _trackedOriginalStart.Z, 2));
                        
                    var endPointDistance = Math.Sqrt(
                        Math.Pow(fallbackNewEndPt.X - _trackedOriginalEnd.X, 2) +
                        Math.Pow(fallbackNewEndPt.Y - _trackedOriginalEnd.Y, 2) +
                        Math.Pow(fallbackNewEndPt.Z - _trackedOriginalEnd.Z, 2));
                    
                    logger.LogOperation("EdgeEventMonitor.HandleEdgeModified",
                        "=== GEOMETRY CHANGE ANALYSIS ===",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                            ["StartPointChangeDistance"] = startPointDistance,
                            ["EndPointChangeDistance"] = endPointDistance,
                            ["StartPointChangedSignificantly"] = startPointDistance > DocumentManager.GlobalEqualPointTolerance,
                            ["EndPointChangedSignificantly"] = endPointDistance > DocumentManager.GlobalEqualPointTolerance,
                            ["GlobalTolerance"] = DocumentManager.GlobalEqualPointTolerance,
                            ["StartDeltaX"] = fallbackNewStartPt.X - _trackedOriginalStart.X,
                            ["StartDeltaY"] = fallbackNewStartPt.Y - _trackedOriginalStart.Y,
                            ["StartDeltaZ"] = fallbackNewStartPt.Z - _trackedOriginalStart.Z,
                            ["EndDeltaX"] = fallbackNewEndPt.X - _trackedOriginalEnd.X,
                            ["EndDeltaY"] = fallbackNewEndPt.Y - _trackedOriginalEnd.Y,
                            ["EndDeltaZ"] = fallbackNewEndPt.Z - _trackedOriginalEnd.Z
                        });
                }
            }
            catch (Exception fallbackEx)
            {
                logger.LogError("EdgeEventMonitor.HandleEdgeModified",
                    "Error getting current geometry from curve - falling back to transaction method",
                    fallbackEx, new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeWrapper.ObjectId.Handle
                    });
                
                // Fallback to transaction-based method
                UpdateStartEndPointsOnModified(DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction, edgeWrapper,
                    ref fallbackNewStartPt, ref fallbackNewEndPt);
            }

            return FinalizeEdgeModified(
                edgeWrapper,
                _trackedOriginalStart,
                _trackedOriginalEnd,
                fallbackNewStartPt,
                fallbackNewEndPt,
                sendingCurve.ObjectId,
                sendingCurve,
                publication);
        }

        /// <summary>
        /// Shared tail for HandleFeatureLineModification and HandleEdgeModification:
        /// applies changed endpoints, determines the event type, builds and logs the
        /// EdgeModifiedEventArgs, updates stored geometry, resolves the feature-line
        /// edge geometry update, applies the debounce filter, and prepares the event for publication.
        /// </summary>
        /// <param name="edgeWrapper">The tracked EdgeWrapperBase to update.</param>
        /// <param name="originalStartPoint">Original start point before modification (null for new lines).</param>
        /// <param name="originalEndPoint">Original end point before modification (null for new lines).</param>
        /// <param name="newStartPoint">New start point from the event, or transaction fallback.</param>
        /// <param name="newEndPoint">New end point from the event, or transaction fallback.</param>
        /// <param name="eventSourceObjectId">ObjectId of the AutoCAD object that fired the event.</param>
        /// <param name="stateForModificationType">DBObject whose current property state drives DetermineModificationTypeFromObjectState.</param>
        /// <param name="publication">Receives the event arguments to publish after processing.</param>
        /// <returns>Always true.</returns>

        private static bool FinalizeEdgeModified(
            EdgeWrapperBase edgeWrapper,
            Point3dWrapper? originalStartPoint,
            Point3dWrapper? originalEndPoint,
            Point3dWrapper? newStartPoint,
            Point3dWrapper? newEndPoint,
            ObjectId eventSourceObjectId,
            DBObject stateForModificationType,
            EdgeModificationPublication publication)
        {
            var logger = GradingFeatureLinesLogger.Instance;

            Point3dWrapper? featureLineOriginalStartPoint = null;
            Point3dWrapper? featureLineOriginalEndPoint = null;
            Point3dWrapper? featureLineNewStartPoint = null;
            Point3dWrapper? featureLineNewEndPoint = null;
            // When the edge has a live feature line, collects its previous endpoints (stored
            // geometry, else the edge nodes) and its current endpoints; these extra values only
            // ride along in the event args and refresh the feature line's baseline.
            if (edgeWrapper.FeatureLineObjectId.HasValue)
            {
                var trackedFeatureLineId = edgeWrapper.FeatureLineObjectId.Value;
                if (trackedFeatureLineId.IsValid && !trackedFeatureLineId.IsErased)
                {
                    lock (_curveToEdgeMap)
                    {
                        if (_lastKnownGeometry.TryGetValue(trackedFeatureLineId, out var trackedFeatureLineGeometry))
                        {
                            featureLineOriginalStartPoint = trackedFeatureLineGeometry.Start;
                            featureLineOriginalEndPoint = trackedFeatureLineGeometry.End;
                        }
                    }

                    if (featureLineOriginalStartPoint == null && edgeWrapper.StartNode != null && edgeWrapper.EndNode != null)
                    {
                        featureLineOriginalStartPoint = edgeWrapper.StartNode.OriginalPosition;
                        featureLineOriginalEndPoint = edgeWrapper.EndNode.OriginalPosition;
                    }

                    try
                    {
                        // If the event came from the feature line it is used directly; for curve
                        // events it is opened only when a top transaction exists, otherwise its
                        // new points stay null. The third GetObject argument, false, declines to
                        // open erased objects.
                        FeatureLine? featureLine = stateForModificationType as FeatureLine ??
                                                   DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction
                                                       ?.GetObject(trackedFeatureLineId, OpenMode.ForRead, false) as FeatureLine;

                        if (featureLine != null &&
                            TryGetFeatureLineEndpointWrappers(
                                featureLine,
                                out Point3dWrapper featureLineStart,
                                out Point3dWrapper featureLineEnd))
                        {
                            featureLineNewStartPoint = featureLineStart;
                            featureLineNewEndPoint = featureLineEnd;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures here only affect the optional feature line fields, so they are
                        // logged as an operation rather than an error and processing continues.
                        logger.LogOperation("EdgeEventMonitor.FinalizeEdgeModified",
                            "Could not read feature line endpoints for elevation-aware cleanup args", new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                                ["FeatureLineId"] = trackedFeatureLineId.Handle,
                                ["Error"] = ex.Message
                            });
                    }
                }
            }

            // The kind of object that raised the event decides where the edge's new endpoints come
            // from: for feature lines they are re-read from the edge's curve, for curves the
            // values passed in are used.
            bool isFeatureLineModification = stateForModificationType is FeatureLine;

            Point3dWrapper? resolvedEdgeStartPoint = null;
            Point3dWrapper? resolvedEdgeEndPoint = null;

            if (isFeatureLineModification)
            {
                // Starts from null refs; if the curve cannot be read both stay null, and the
                // edge's StartPoint, EndPoint and node positions below are then left unchanged.
                UpdateStartEndPointsOnModified(
                    DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction,
                    edgeWrapper,
                    ref resolvedEdgeStartPoint,
                    ref resolvedEdgeEndPoint);
            }

            Point3dWrapper? effectiveNewStartPoint = isFeatureLineModification
                ? resolvedEdgeStartPoint
                : newStartPoint;
            Point3dWrapper? effectiveNewEndPoint = isFeatureLineModification
                ? resolvedEdgeEndPoint
                : newEndPoint;

            // Updating the node's OriginalPosition moves the fallback baseline too, so a later
            // event without stored geometry compares against these points.
            if (effectiveNewStartPoint != null)
            {
                edgeWrapper.StartPoint = effectiveNewStartPoint;
                if (edgeWrapper.StartNode != null)
                    edgeWrapper.StartNode.OriginalPosition = effectiveNewStartPoint;
            }

            if (effectiveNewEndPoint != null)
            {
                edgeWrapper.EndPoint = effectiveNewEndPoint;
                if (edgeWrapper.EndNode != null)
                    edgeWrapper.EndNode.OriginalPosition = effectiveNewEndPoint;
            }

            // The type is decided from the raw inputs, not the effective points: for a feature
            // line event that is feature line endpoints against the feature line baseline, while
            // the args below carry the edge curve's points.
            string modificationType = DetermineModificationTypeFromObjectState(
                stateForModificationType,
                originalStartPoint,
                originalEndPoint,
                newStartPoint,
                newEndPoint);

            Point3dWrapper? finalNewStartPoint = isFeatureLineModification
                ? resolvedEdgeStartPoint
                : newStartPoint;
            Point3dWrapper? finalNewEndPoint = isFeatureLineModification
                ? resolvedEdgeEndPoint
                : newEndPoint;

            var edgeModifiedEventArgs = new EdgeModifiedEventArgs
            {
                Edge = edgeWrapper,
                ModificationType = modificationType,
                OriginalStartPoint = originalStartPoint,
                OriginalEndPoint = originalEndPoint,
                NewStartPoint = finalNewStartPoint,
                NewEndPoint = finalNewEndPoint,
                FeatureLineOriginalStartPoint = featureLineOriginalStartPoint,
                FeatureLineOriginalEndPoint = featureLineOriginalEndPoint,
                FeatureLineNewStartPoint = featureLineNewStartPoint,
                FeatureLineNewEndPoint = featureLineNewEndPoint
            };

            logger.LogOperation("EdgeEventMonitor.HandleEdgeModified", "Edge modified event detected",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                    ["EdgeType"] = edgeWrapper.GetType().Name,
                    ["LayerName"] = edgeWrapper.LayerName,
                    ["EventSourceId"] = eventSourceObjectId.Handle,
                    ["EventType"] = modificationType,
                    ["OriginalStartPoint"] = FormatPointForLog(originalStartPoint),
                    ["OriginalEndPoint"] = FormatPointForLog(originalEndPoint),
                    ["NewStartPoint"] = finalNewStartPoint != null ? $"({finalNewStartPoint.X:F2}, {finalNewStartPoint.Y:F2}, {finalNewStartPoint.Z:F2})" : "Unknown",
                    ["NewEndPoint"] = finalNewEndPoint != null ? $"({finalNewEndPoint.X:F2}, {finalNewEndPoint.Y:F2}, {finalNewEndPoint.Z:F2})" : "Unknown"
                });

            // The event source's baseline is replaced, so the next event reports only the change
            // since this one. Example: stored (0,0,0)-(10,0,0) and the curve now ends at (12,0,0):
            // this event is Modified and stores (0,0,0)-(12,0,0); a repeat event with the same
            // geometry then reports NoChange.
            if (newStartPoint != null && newEndPoint != null)
            {
                lock (_curveToEdgeMap)
                {
                    _lastKnownGeometry[eventSourceObjectId] = (newStartPoint, newEndPoint);
                }
            }

            // For feature line events the edge's curve gets its own baseline too, keyed by the
            // edge's ObjectId.
            if (isFeatureLineModification &&
                resolvedEdgeStartPoint != null &&
                resolvedEdgeEndPoint != null &&
                edgeWrapper.ObjectId.IsValid &&
                !edgeWrapper.ObjectId.IsErased)
            {
                lock (_curveToEdgeMap)
                {
                    _lastKnownGeometry[edgeWrapper.ObjectId] = (resolvedEdgeStartPoint, resolvedEdgeEndPoint);
                }
            }

            // The associated feature line's baseline is refreshed even when a curve raised the
            // event, keeping later feature line comparisons current.
            if (featureLineNewStartPoint != null &&
                featureLineNewEndPoint != null &&
                edgeWrapper.FeatureLineObjectId.HasValue)
            {
                var trackedFeatureLineId = edgeWrapper.FeatureLineObjectId.Value;
                if (trackedFeatureLineId.IsValid && !trackedFeatureLineId.IsErased)
                {
                    lock (_curveToEdgeMap)
                    {
                        _lastKnownGeometry[trackedFeatureLineId] = (featureLineNewStartPoint, featureLineNewEndPoint);
                    }
                }
            }

            // Set before the debounce check, so the edge carries the latest args even when the
            // event is not published.
            edgeWrapper.ModifiedEventArgs = edgeModifiedEventArgs;

            bool shouldSkipEventDueToRecentChanges = false;
            // A NoChange within 2 seconds of a Modified for the same source id is not published.
            // Example: Modified recorded at 0.0 s; a NoChange at 1.5 s is skipped, one at 2.5 s is
            // published. Timestamps use local DateTime.Now.
            if (modificationType == "NoChange")
            {
                lock (_recentSignificantChanges)
                {
                    if (_recentSignificantChanges.TryGetValue(eventSourceObjectId, out var lastChangeTime))
                    {
                        var timeSinceLastChange = DateTime.Now - lastChangeTime;
                        
                        // Skip NoChange events that occur within 2 seconds of a significant change
                        // This prevents cosmetic false positives from AutoCAD's event system
                        if (timeSinceLastChange.TotalSeconds < 2.0)
                        {
                            shouldSkipEventDueToRecentChanges = true;
                            
                            logger.LogOperation("EdgeEventMonitor.HandleEdgeModified",
                                "SKIPPING NoChange event - recent significant change detected", new Dictionary<string, object>
                                {
                                    ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                                    ["TimeSinceLastChange"] = timeSinceLastChange.TotalSeconds,
                                    ["LastChangeTime"] = lastChangeTime.ToString("HH:mm:ss.fff")
                                });
                        }
                    }
                }
            }
            else if (modificationType == "Modified")
            {
                // Record this as a significant change
                lock (_recentSignificantChanges)
                {
                    // Only "Modified" refreshes the timestamp; Undo and Redo results neither
                    // record nor consult it.
                    _recentSignificantChanges[eventSourceObjectId] = DateTime.Now;
                }
            }

            if (shouldSkipEventDueToRecentChanges)
            {
                return true;
            }

            // Published later by ProcessQueuedEdgeModified; the subscriber count logged here is
            // taken now and may differ when the event is raised.
            publication.Modified = edgeModifiedEventArgs;
            logger.LogOperation(
                "EdgeEventMonitor.HandleEdgeModified",
                "Edge modified event prepared for post-transaction publication",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                    ["ModificationType"] = modificationType,
                    ["HasSubscribers"] = EdgeModified != null,
                    ["SubscriberCount"] = EdgeModified?.GetInvocationList()?.Length ?? 0
                });

            return true;
        }

        /// <summary>
        /// Checks if an edge event should be processed based on various filtering criteria
        /// </summary>
        /// <param name="dbObj">The DBObject that triggered the event</param>
        /// <param name="eventType">Type of event: "Modified", "Erased", or "Goodbye"</param>
        /// <returns>True if the event should be processed, false if it should be ignored</returns>
        private static bool ShouldProcessEdgeEvent(DBObject? dbObj, string eventType)
        {
            try
            {
                // Basic null check
                if (dbObj == null || !dbObj.ObjectId.IsValid)
                    return false;

                // The registry check comes first, so events for keys the registry no longer
                // processes are dropped before the object is touched further.
                if (ShouldDropEdgeEventBeforeCadAccess(dbObj.ObjectId))
                    return false;

                string currentCommand = DocumentManager.ActiveDocument?.CommandInProgress ?? "";
                bool canAccessObject = true;
                // Reads IsErased and the ObjectId only to see whether the managed object still
                // responds; any exception marks it inaccessible.
                try
                {
                    var _ = dbObj.IsErased;
                    var __ = dbObj.ObjectId;
                    var ___ = __.IsValid;
                }
                catch (Exception)
                {
                    canAccessObject = false;
                }

                if (!canAccessObject)
                {
                    // Object is not accessible - don't process event
                    GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.ShouldProcessEdgeEvent",
                        "Object not safe to access - skipping event", new Dictionary<string, object>
                        {
                            ["ObjectId"] = dbObj.ObjectId.Handle.ToString(),
                            ["EventType"] = eventType
                        });
                    return false;
                }
                
                // Filter based on event type
                switch (eventType)
                {
                    case "Modified":
                        // Skip Modified events for erased objects
                        if (dbObj.IsErased)
                        {
                            GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.ShouldProcessEdgeEvent",
                                "Skipping modified event - curve is erased", new Dictionary<string, object>
                                {
                                    ["ObjectId"] = dbObj.ObjectId.Handle.Value,
                                    ["EventType"] = eventType
                                });
                            return false;
                        }

                        // Note: Don't filter out modified events during undo operations
                        break;

                    case "Erased":
                        // During undo/redo operations, ignore self-triggered erase events
                        if (dbObj.IsUndoing && !DocumentManager.IsUndoOrRedoCommand(currentCommand))
                        {
                            GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.ShouldProcessEdgeEvent",
                                "Skipping erased event during internal undo operation", new Dictionary<string, object>
                                {
                                    ["ObjectId"] = dbObj.ObjectId.Handle.Value,
                                    ["EventType"] = eventType,
                                    ["Command"] = currentCommand,
                                    ["IsUndoing"] = dbObj.IsUndoing
                                });
                            return false;
                        }
                        // Note: We DO allow erased events during undo/redo since the undo module 
                        // needs these events to track deleted grading feature lines
                        break;

                    // Goodbye for an erased object is dropped without a log entry.
                    case "Goodbye":
                        if (dbObj.IsErased)
                            return false;
                        // Skip goodbye events during internal undo operations
                        if (dbObj.IsUndoing && !DocumentManager.IsUndoOrRedoCommand(currentCommand))
                        {
                            GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.ShouldProcessEdgeEvent",
                                "Skipping goodbye event during internal undo operation", new Dictionary<string, object>
                                {
                                    ["ObjectId"] = dbObj.ObjectId.Handle.Value,
                                    ["EventType"] = eventType,
                                    ["Command"] = currentCommand,
                                    ["IsUndoing"] = dbObj.IsUndoing
                                });
                            return false;
                        }
                        // Note: We DO allow goodbye events during undo/redo since the undo module 
                        // needs these events to track deleted grading feature lines
                        break;
                }
                
                // Additional checks for undo/redo operations
                if (dbObj.IsUndoing && !DocumentManager.IsUndoOrRedoCommand(currentCommand))
                {
                    // Undoing outside an undo or redo command is logged and accepted; every other
                    // path that reaches this point returns whether the ObjectId is still valid.
                    GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.ShouldProcessEdgeEvent",
                        "Processing undo modification event", new Dictionary<string, object>
                        {
                            ["ObjectId"] = dbObj.ObjectId.Handle.Value,
                            ["Command"] = currentCommand,
                            ["IsUndoing"] = dbObj.IsUndoing
                        });
                    // Allow processing during undo operations
                    return true;
                }
                
                return dbObj.ObjectId.IsValid;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.ShouldProcessEdgeEvent",
                    "Error checking object state for event filtering", ex, new Dictionary<string, object>
                    {
                        ["ObjectId"] = dbObj?.ObjectId.Handle.ToString() ?? "null",
                        ["EventType"] = eventType
                    });
                // Any exception while filtering rejects the event.
                return false;
            }
        }

        /// <summary>
        /// Used after a feature line goes away: reads the edge curve's current endpoints, falls
        /// back to the nodes' original positions if the curve cannot be read, and raises
        /// EdgeModified typed "Modified" whether or not anything moved. Any exception from the read
        /// is swallowed.
        /// </summary>
        private static void RaiseLotLineGeometryModifiedAfterFeatureLineRemoved(EdgeWrapperBase edgeWrapper)
        {
            Point3dWrapper? originalStartPoint = edgeWrapper.StartNode?.OriginalPosition;
            Point3dWrapper? originalEndPoint = edgeWrapper.EndNode?.OriginalPosition;
            Point3dWrapper? newStartPoint = null;
            Point3dWrapper? newEndPoint = null;

            try
            {
                Helpers.ObjectHelpers.WithObject<Curve>(
                    edgeWrapper.ObjectId,
                    OpenMode.ForRead,
                    curve =>
                    {
                        newStartPoint = Point3dWrapper.ToPoint3dWrapper(curve.StartPoint);
                        newEndPoint = Point3dWrapper.ToPoint3dWrapper(curve.EndPoint);
                    });
            }
            catch
            {
            }

            // Null-coalescing assignment keeps a point that was read and fills only a missing one
            // from the original.
            newStartPoint ??= originalStartPoint;
            newEndPoint ??= originalEndPoint;

            var edgeModifiedEventArgs = new EdgeModifiedEventArgs
            {
                Edge = edgeWrapper,
                ModificationType = "Modified",
                OriginalStartPoint = originalStartPoint,
                OriginalEndPoint = originalEndPoint,
                NewStartPoint = newStartPoint,
                NewEndPoint = newEndPoint
            };

            edgeWrapper.ModifiedEventArgs = edgeModifiedEventArgs;
            RaiseEdgeModifiedEvent(edgeModifiedEventArgs);
        }

        /// <summary>
        /// Handles the case where a feature line is erased: ensures the EdgeWrapperBase
        /// no longer references the deleted feature line and raises the EdgeModified event
        /// so subscribers can refresh the lot line geometry.
        /// </summary>
        /// <param name="sender">The FeatureLine being erased</param>
        private static async Task HandleFeatureLineErased(object sender)
        {
            // Live-object version of ProcessQueuedFeatureLineErased: it filters with
            // ShouldProcessEdgeEvent on the sender itself and raises the lot line event through
            // AsyncTask.OnStartOperationWithUIAsync instead of synchronously.
            if (!(sender is FeatureLine fl))
                return;

            var logger = GradingFeatureLinesLogger.Instance;

            if (!ShouldProcessEdgeEvent(fl, "Erased"))
                return;

            EdgeWrapperBase? edgeWrapper;
            lock (_curveToEdgeMap)
            {
                if (!_curveToEdgeMap.TryGetValue(fl.ObjectId, out edgeWrapper) ||
                    edgeWrapper == null)
                {
                    return;
                }
                _curveToEdgeMap.Remove(fl.ObjectId);
                _lastKnownGeometry.Remove(fl.ObjectId);
            }

            lock (_deletedEdgeMap)
            {
                _deletedEdgeMap[fl.ObjectId] = edgeWrapper;
            }

            edgeWrapper.FeatureLineObjectId = null;
            edgeWrapper.FeatureLineReference = null;

            logger.LogOperation("EdgeEventMonitor.HandleFeatureLineErased",
                "Grading feature line erased — clearing association and notifying",
                new Dictionary<string, object>
                {
                    ["FeatureLineId"] = fl.ObjectId.Handle,
                    ["EdgeId"] = edgeWrapper.ObjectId.Handle
                });

            // The operation is awaited, so this method completes only after the lot line event
            // operation does.
            var asyncTask = new AsyncTask(
                () => RaiseLotLineGeometryModifiedAfterFeatureLineRemoved(edgeWrapper));
            await asyncTask.OnStartOperationWithUIAsync();
        }

        /// <summary>
        /// Returns true when nothing was done (null, filtered or untracked) and false after the
        /// association was cleared and the event raised, the same convention
        /// HandleEdgeGoodbyeProcessing uses.
        /// </summary>
        private static async Task<bool> HandleFeatureLineGoodbyeProcessing(FeatureLine? fl)
        {
            if (fl == null) return true;

            if (!ShouldProcessEdgeEvent(fl, "Goodbye"))
                return true;

            EdgeWrapperBase? edgeWrapper;
            lock (_curveToEdgeMap)
            {
                if (!_curveToEdgeMap.TryGetValue(fl.ObjectId, out edgeWrapper) || edgeWrapper == null)
                {
                    return true;
                }
                _curveToEdgeMap.Remove(fl.ObjectId);
                _lastKnownGeometry.Remove(fl.ObjectId);
            }

            edgeWrapper.FeatureLineObjectId = null;
            edgeWrapper.FeatureLineReference = null;

            var asyncTask = new AsyncTask(
                () => RaiseLotLineGeometryModifiedAfterFeatureLineRemoved(edgeWrapper));
            await asyncTask.OnStartOperationWithUIAsync();

            return false;
        }

        /// <summary>
        /// Classification order: Undo when the object is undoing under UNDO or U; Redo whenever the
        /// command is REDO or MREDO; otherwise Modified if either endpoint moved beyond
        /// DocumentManager.GlobalEqualPointTolerance or changed between null and a value, else
        /// NoChange. All four points null counts as Modified, and so does any exception.
        /// </summary>
        private static string DetermineModificationTypeFromObjectState(DBObject dbObj, Point3dWrapper? originalStart,
            Point3dWrapper? originalEnd, Point3dWrapper? newStart, Point3dWrapper? newEnd)
        {
            try
            {
                // Check if this is an undo/redo operation - only for actual undo/redo commands, not all undoing operations
                string cmd = DocumentManager.ActiveDocument?.CommandInProgress ?? "";
                if (dbObj.IsUndoing)
                {
                    // Only return Undo if this is actually an UNDO command
                    if (cmd == "UNDO" || cmd == "U")
                    {
                        return "Undo";
                    }
                }

                // Unlike Undo, Redo does not require IsUndoing; the command name alone decides.
                if (cmd == "REDO" || cmd == "MREDO")
                {
                    return "Redo";
                }

                bool startPointChanged = false;
                bool endPointChanged = false;

                // Compare original and new start points
                if (originalStart != null && newStart != null)
                {
                    // Example if the tolerance were 0.001: (10, 5, 0) to (10.0004, 5, 0) is equal
                    // and unchanged, while (10, 5, 0) to (10.002, 5, 0) is a change.
                    startPointChanged = !IsPointEqual(originalStart, newStart, DocumentManager.GlobalEqualPointTolerance);
                }
                else if (originalStart == null && newStart != null)
                {
                    // Original was null, new has value - this is a change
                    startPointChanged = true;
                }
                else if (originalStart != null && newStart == null)
                {
                    // Original had value, new is null - this is a change
                    startPointChanged = true;
                }

                // Compare original and new end points
                if (originalEnd != null && newEnd != null)
                {
                    endPointChanged = !IsPointEqual(originalEnd, newEnd, DocumentManager.GlobalEqualPointTolerance);
                }
                else if (originalEnd == null && newEnd != null)
                {
                    // Original was null, new has value - this is a change
                    endPointChanged = true;
                }
                else if (originalEnd != null && newEnd == null)
                {
                    // Original had value, new is null - this is a change
                    endPointChanged = true;
                }

                bool geometryChanged = startPointChanged || endPointChanged;
                
                // If all points are null, assume the geometry changed
                if (!geometryChanged && originalStart == null && originalEnd == null && 
                    newStart == null && newEnd == null)
                {
                    // All points are null - this likely indicates empty edges, assume it's a modification
                    GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.DetermineModificationTypeFromObjectState",
                        "All points are null - assuming modification as fallback", new Dictionary<string, object>
                        {
                            ["CurrentCommand"] = cmd
                        });
                    geometryChanged = true;
                }
                
                GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.DetermineModificationTypeFromObjectState",
                    "Geometry change analysis", new Dictionary<string, object>
                    {
                        ["StartPointChanged"] = startPointChanged,
                        ["EndPointChanged"] = endPointChanged,
                        ["GeometryChanged"] = geometryChanged,
                        ["OriginalStart"] = originalStart != null ? $"({originalStart.X:F3}, {originalStart.Y:F3}, {originalStart.Z:F3})" : "null",
                        ["NewStart"] = newStart != null ? $"({newStart.X:F3}, {newStart.Y:F3}, {newStart.Z:F3})" : "null",
                        ["OriginalEnd"] = originalEnd != null ? $"({originalEnd.X:F3}, {originalEnd.Y:F3}, {originalEnd.Z:F3})" : "null",
                        ["NewEnd"] = newEnd != null ? $"({newEnd.X:F3}, {newEnd.Y:F3}, {newEnd.Z:F3})" : "null",
                        ["CurrentCommand"] = cmd
                    });

                if (geometryChanged)
                {
                    return "Modified";
                }

                return "NoChange"; // No actual geometry change detected
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.DetermineModificationTypeFromObjectState",
                    "Error determining modification type from object state", ex, null);
                return "Modified"; // Default fallback
            }
        }

        /// <summary>
        /// Points are equal when every axis differs by at most the tolerance, a box test rather
        /// than a sphere. Example with tolerance 0.01: deltas (0.008, 0.008, 0) pass although the
        /// straight-line distance is about 0.0113. Two nulls are equal; one null is not.
        /// </summary>
        private static bool IsPointEqual(Point3dWrapper p1, Point3dWrapper p2, double tolerance)
        {
            if (p1 == null && p2 == null) return true;
            if (p1 == null || p2 == null) return false;

            var deltaX = Math.Abs(p1.X - p2.X);
            var deltaY = Math.Abs(p1.Y - p2.Y);
            var deltaZ = Math.Abs(p1.Z - p2.Z);

            // Use absolute difference for small tolerances instead of Euclidean distance
            // This prevents precision issues with very small distance calculations
            bool isEqual = deltaX <= tolerance && deltaY <= tolerance && deltaZ <= tolerance;

            // For small tolerances, when individual deltas exceed tolerance, use Euclidean distance
            if (!isEqual && tolerance < 0.01)
            {
                // When the box test fails and the tolerance is below 0.01, the straight-line
                // distance against the same tolerance decides instead.
                var distance = Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2) + Math.Pow(p1.Z - p2.Z, 2));
                isEqual = distance <= tolerance;
            }

            return isEqual;
        }

        /// <summary>
        /// Updates start/end points of EdgeWrapperBase when the underlying Curve is modified
        /// </summary>
        private static void UpdateStartEndPointsOnModified(Transaction? tr, EdgeWrapperBase? edgeWrapper,
            ref Point3dWrapper? newStartPoint, ref Point3dWrapper? newEndPoint)
        {
            try
            {
                // Validate inputs
                if (edgeWrapper == null || !edgeWrapper.ObjectId.IsValid)
                {
                    GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.UpdateStartEndPointsOnModified",
                        "Invalid edge wrapper or ObjectId", null);
                    return;
                }

                // Try multiple approaches to get the curve safely
                Curve? curve = null;

                // Safest approach: Use transaction directly without external ObjectId resolution
                if (tr != null)
                {
                    // With a transaction, the edge object is opened through it; a GetObject
                    // exception is logged and returns with the refs unchanged.
                    try
                    {
                        // Use the Transaction's ObjectId resolution which is managed by AutoCAD
                        var obj = tr.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead);
                        if (obj != null)
                        {
                            // The cast yields null for an object that is not a curve, which sends
                            // control to the helper path below.
                            curve = obj as Curve;
                        }
                    }
                    catch (Exception ex)
                    {
                        GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.UpdateStartEndPointsOnModified",
                            "Error getting curve from transaction", ex,
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                                ["EdgeType"] = edgeWrapper.GetType().Name
                            });
                        return;
                    }
                }

                // Fallback: Quick curve access using our safe WithObject method
                if (curve == null)
                {
                    Point3dWrapper? localStartPoint = null;
                    Point3dWrapper? localEndPoint = null;
                    // Without a curve from the transaction, the helper opens the curve itself;
                    // both refs are overwritten with what it read, possibly null, and the method
                    // returns as soon as either point was obtained.
                    Helpers.ObjectHelpers.WithObject<Curve>(edgeWrapper.ObjectId, OpenMode.ForRead, curveObj =>
                    {
                        localStartPoint = Point3dWrapper.ToPoint3dWrapper(curveObj.StartPoint);
                        localEndPoint = Point3dWrapper.ToPoint3dWrapper(curveObj.EndPoint);
                    });
                    newStartPoint = localStartPoint;
                    newEndPoint = localEndPoint;

                    if (newStartPoint != null || newEndPoint != null) return;
                }


                if (curve == null)
                {
                    GradingFeatureLinesLogger.Instance.LogOperation("EdgeEventMonitor.UpdateStartEndPointsOnModified",
                        "Could not obtain valid curve object", new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                            ["EdgeType"] = edgeWrapper.GetType().Name
                        });
                    return;
                }

                // Get start and end points with proper validation
                try
                {
                    Curve? curveForPoints = null;
                    
                    // Reads the endpoints again from the curve id, through a short
                    // OpenCloseTransaction when no transaction was given and through tr otherwise;
                    // failures are logged and not rethrown.
                    if (tr == null)
                    {
                        using OpenCloseTransaction openCloseTran = edgeWrapper.ObjectId.Database.TransactionManager
                            .StartOpenCloseTransaction();
                        curveForPoints = openCloseTran.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                        if (curveForPoints != null)
                        {
                            newStartPoint = Point3dWrapper.ToPoint3dWrapper(curveForPoints.StartPoint);
                            newEndPoint = Point3dWrapper.ToPoint3dWrapper(curveForPoints.EndPoint);
                        }
                    }
                    else
                    {
                        // Use the provided transaction
                        curveForPoints = tr.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                        if (curveForPoints != null)
                        {
                            newStartPoint = Point3dWrapper.ToPoint3dWrapper(curveForPoints.StartPoint);
                            newEndPoint = Point3dWrapper.ToPoint3dWrapper(curveForPoints.EndPoint);
                        }
                    }
                }
                catch (AccessViolationException ex)
                {
                    GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.UpdateStartEndPointsOnModified",
                        "Access violation while getting curve points", ex,
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                            ["EdgeType"] = edgeWrapper.GetType().Name
                        });
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.UpdateStartEndPointsOnModified",
                        "Error getting curve points", ex, new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                            ["EdgeType"] = edgeWrapper.GetType().Name
                        });
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("EdgeEventMonitor.UpdateStartEndPointsOnModified",
                    "Unexpected error in UpdateStartEndPointsOnModified", ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeWrapper?.ObjectId.Handle,
                        ["EdgeType"] = edgeWrapper?.GetType().Name
                    });
            }
        }

        /// <summary>
        /// Enqueues erased-event processing for the owning AutoCAD worker. The subscriber
        /// does not cast the sender or read AutoCAD state on the CAD event thread.
        /// </summary>
        private static void HandleEdgeErasedAsync(object sender, ObjectErasedEventArgs e)
        {
            // Passes replacePending false, so an erase is not flagged as replaceable by later
            // events for the same object.
            EnqueueEdgeEvent(sender, EdgeEventKind.Erased, replacePending: false);
        }

        /// <summary>
        /// Handles an erased curve or feature line and raises the EdgeDeleted event.
        /// </summary>
        private static async Task HandleCurveErased(object sender)
        {
            // Live-object path: a FeatureLine goes to HandleFeatureLineErased and any other Curve
            // is handled like ProcessQueuedCurveErased, except that filtering reads the sender
            // directly and EdgeDeleted is raised through AsyncTask.
            var logger = GradingFeatureLinesLogger.Instance;

            // Check if this is a FeatureLine erase event first
            if (sender is FeatureLine fl)
            {
                await HandleFeatureLineErased(fl);
                return;
            }

            if (!(sender is Curve curve))
                return;

            // Check if this event should be filtered out
            if (!ShouldProcessEdgeEvent(curve, "Erased"))
            {
                logger.LogOperation("EdgeEventMonitor.HandleCurveErased",
                    "Erased event filtered out based on object state", new Dictionary<string, object>
                    {
                        ["CurveId"] = curve.ObjectId.Handle.Value,
                        ["IsErased"] = curve.IsErased,
                        ["IsUndoing"] = curve.IsUndoing,
                        ["IsValid"] = curve.ObjectId.IsValid
                    });
                return;
            }

            // Check if this curve is tracked by any EdgeWrapperBase
            EdgeWrapperBase? mappedEdge;
            lock (_curveToEdgeMap)
            {
                if (!_curveToEdgeMap.TryGetValue(curve.ObjectId, out mappedEdge) || mappedEdge == null)
                {
                    logger.LogOperation("EdgeEventMonitor.HandleEdgeErasedAsync",
                        "Erased event received but edge not tracked (likely duplicate)", new Dictionary<string, object>
                        {
                            ["CurveId"] = curve.ObjectId.Handle,
                            ["EventType"] = "Erased"
                        });
                    return;
                }

                _curveToEdgeMap.Remove(curve.ObjectId);
            }
            
            // Store erased edge in _deletedEdgeMap for potential undo restoration
            lock (_deletedEdgeMap)
            {
                _deletedEdgeMap[curve.ObjectId] = mappedEdge;
            }

            // Store original coordinates from EdgeWrapperBase (which were captured before deletion)
            Point3dWrapper? originalStartPoint = mappedEdge.StartNode?.OriginalPosition;
            Point3dWrapper? originalEndPoint = mappedEdge.EndNode?.OriginalPosition;

            // For erased edges, we create EdgeEventArgs with original coordinates
            // Note: We don't have "new" coordinates since the edge is deleted, so we use original coordinates
            EdgeEventArgs deletedEdgeEventArgs = new EdgeEventArgs
            {
                Edge = mappedEdge,
                OriginalStartPoint = originalStartPoint,
                OriginalEndPoint = originalEndPoint
            };

            logger.LogOperation("EdgeEventMonitor.HandleEdgeErased", "Edge erased event detected",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = mappedEdge.ObjectId.Handle,
                    ["EdgeType"] = mappedEdge.GetType().Name,
                    ["LayerName"] = mappedEdge.LayerName,
                    ["EventType"] = "Erased",
                    ["OriginalStartPoint"] = FormatPointForLog(originalStartPoint),
                    ["OriginalEndPoint"] = FormatPointForLog(originalEndPoint)
                });

            mappedEdge.DeletedEdgeEventArgs = deletedEdgeEventArgs;

            var asyncTask = new AsyncTask(
                () => RaiseEdgeDeletedEvent(deletedEdgeEventArgs));
            await asyncTask.OnStartOperationWithUIAsync();
        }

        /// <summary>
        /// Enqueues goodbye-event processing for the owning AutoCAD worker. The subscriber
        /// does not process goodbye events on the CAD event thread.
        /// </summary>
        private static void HandleEdgeGoodbyeAsync(object sender, EventArgs e)
        {
            // Goodbye, like Erased, is queued with replacePending false.
            EnqueueEdgeEvent(sender, EdgeEventKind.Goodbye, replacePending: false);
        }

        /// <summary>
        /// Handles a goodbye event for a curve or feature line.
        /// Returns true when the event was filtered out or the edge is not tracked.
        /// </summary>
        private static async Task<bool> HandleEdgeGoodbyeProcessing(object sender)
        {
            // Live-object goodbye path; the two raises are awaited one after the other, so
            // EdgeBeforeDeleted starts only after the EdgeModified operation completes. Returns
            // false only when both events were raised.
            var logger = GradingFeatureLinesLogger.Instance;

            // Check if this is a FeatureLine goodbye event first
            if (sender is FeatureLine fl)
            {
                return await HandleFeatureLineGoodbyeProcessing(fl);
            }

            if (!(sender is Curve curve))
                return true;

            if (!ShouldProcessEdgeEvent(curve, "Goodbye"))
            {
                logger.LogOperation("EdgeEventMonitor.HandleEdgeGoodbyeProcessing",
                    "Goodbye event filtered out based on object state", new Dictionary<string, object>
                    {
                        ["CurveId"] = curve.ObjectId.Handle.Value,
                        ["IsErased"] = curve.IsErased,
                        ["IsUndoing"] = curve.IsUndoing,
                        ["IsValid"] = curve.ObjectId.IsValid
                    });
                return true;
            }

            // Check if this curve is tracked by any EdgeWrapperBase
            EdgeWrapperBase? edgeWrapper;
            lock (_curveToEdgeMap)
            {
                if (!_curveToEdgeMap.TryGetValue(curve.ObjectId, out edgeWrapper) || edgeWrapper == null)
                {
                    logger.LogError("EdgeEventMonitor.HandleEdgeGoodbyeAsync",
                        "Cannot find EdgeWrapperBase for Curve",
                        null,
                        new Dictionary<string, object>
                        {
                            ["CurveId"] = curve.ObjectId.Handle,
                            ["EventType"] = "Goodbye"
                        });
                    return true;
                }
                _curveToEdgeMap.Remove(curve.ObjectId);
            }

            // Store original coordinates from EdgeWrapperBase (which were captured before deletion)
            Point3dWrapper? originalStartPoint = edgeWrapper.StartNode?.OriginalPosition;
            Point3dWrapper? originalEndPoint = edgeWrapper.EndNode?.OriginalPosition;

            // For goodbye events (curve being deleted), coordinates are same as original since geometry is already deleted
            EdgeModifiedEventArgs modifiedEventArgs = new EdgeModifiedEventArgs
            {
                Edge = edgeWrapper,
                ModificationType = "Goodbye",
                OriginalStartPoint = originalStartPoint,
                OriginalEndPoint = originalEndPoint,
                // For goodbye events, we can't get new coordinates since geometry is already gone
                // The original coordinates are used as new coordinates for consistency
                NewStartPoint = originalStartPoint,
                NewEndPoint = originalEndPoint
            };

            logger.LogOperation("EdgeEventMonitor.HandleEdgeGoodbye", "Edge goodbye event detected",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = edgeWrapper.ObjectId.Handle,
                    ["EdgeType"] = edgeWrapper.GetType().Name,
                    ["LayerName"] = edgeWrapper.LayerName,
                    ["EventType"] = "Goodbye",
                    ["OriginalStartPoint"] = FormatPointForLog(originalStartPoint),
                    ["OriginalEndPoint"] = FormatPointForLog(originalEndPoint)
                });

            edgeWrapper.ModifiedEventArgs = modifiedEventArgs;

            var modifiedEventTask = new AsyncTask(
                () => RaiseEdgeModifiedEvent(modifiedEventArgs));
            await modifiedEventTask.OnStartOperationWithUIAsync();

            // Create EdgeEventArgs for edge that is about to be deleted
            EdgeEventArgs beforeDeletedEventArgs = new EdgeEventArgs
            {
                Edge = edgeWrapper,
                OriginalStartPoint = originalStartPoint,
                OriginalEndPoint = originalEndPoint
            };
            edgeWrapper.BeforeDeletedEdgeEventArgs = beforeDeletedEventArgs;

            var beforeDeletedEventTask = new AsyncTask(
                () => RaiseEdgeBeforeDeletedEvent(beforeDeletedEventArgs));
            await beforeDeletedEventTask.OnStartOperationWithUIAsync();

            return false;
        }

        /// <summary>
        /// Event raised when any monitored edge is modified with comprehensive change details
        /// </summary>
        public static event EventHandler<EdgeModifiedEventArgs>? EdgeModified;

        /// <summary>
        /// Event raised when any monitored edge is about to be deleted with comprehensive change details
        /// This event is raised immediately before the edge is permanently removed from the drawing
        /// </summary>
        public static event EventHandler<EdgeEventArgs>? EdgeBeforeDeleted;
        
        /// <summary>
        /// Event raised when any monitored edge has been erased with comprehensive change details
        /// </summary>
        public static event EventHandler<EdgeEventArgs>? EdgeDeleted;

        /// <summary>
        /// Event raised when a previously erased edge has been restored (via undo)
        /// </summary>
        public static event EventHandler<EdgeEventArgs>? EdgeRestored;

        /// <summary>
        /// Raises the EdgeModified event with comprehensive change details
        /// </summary>
        /// <param name="e">Edge modified event arguments</param>
        public static void RaiseEdgeModifiedEvent(EdgeModifiedEventArgs e)
        {
            // Raises EdgeModified one subscriber at a time with a null sender, logging before and
            // after each. DynamicInvoke wraps a subscriber's exception in
            // TargetInvocationException, which the inner catch logs before moving on to the next
            // subscriber. A null e is passed through to subscribers unchanged.
            var logger = GradingFeatureLinesLogger.Instance;

            try
            {
                logger.LogOperation("EdgeEventMonitor.RaiseEdgeModifiedEvent",
                    "=== INVOKING EDGE MODIFIED EVENT SUBSCRIBERS ===", new Dictionary<string, object>
                    {
                        ["EdgeId"] = e?.Edge?.ObjectId.Handle.ToString() ?? "null",
                        ["ModificationType"] = e?.ModificationType ?? "null",
                        ["HasSubscribers"] = EdgeModified != null,
                        ["SubscriberCount"] = EdgeModified?.GetInvocationList()?.Length ?? 0,
                        ["EventArgsNull"] = e == null
                    });

                // The invocation list is copied once, so subscribers added or removed during the
                // loop do not affect this raise.
                if (EdgeModified != null)
                {
                    // Get list of subscribers for detailed logging
                    var subscribers = EdgeModified.GetInvocationList();
                    for (int i = 0; i < subscribers.Length; i++)
                    {
                        var subscriber = subscribers[i];
                        logger.LogOperation("EdgeEventMonitor.RaiseEdgeModifiedEvent",
                            $"Invoking subscriber {i + 1}/{subscribers.Length}", new Dictionary<string, object>
                            {
                                ["EdgeId"] = e?.Edge?.ObjectId.Handle.ToString() ?? "null",
                                ["SubscriberType"] = subscriber?.Target?.GetType().Name ?? "null",
                                ["SubscriberMethod"] = subscriber?.Method?.Name ?? "null",
                                ["SubscriberIndex"] = i + 1,
                                ["TotalSubscribers"] = subscribers.Length
                            });

                        try
                        {
                            subscriber.DynamicInvoke(null, e);
                            logger.LogOperation("EdgeEventMonitor.RaiseEdgeModifiedEvent",
                                $"Subscriber {i + 1} completed successfully",
                                new Dictionary<string, object>
                                {
                                    ["EdgeId"] = e?.Edge?.ObjectId.Handle.ToString() ?? "null",
                                    ["SubscriberType"] = subscriber?.Target?.GetType().Name ?? "null"
                                });
                        }
                        catch (Exception subEx)
                        {
                            logger.LogError("EdgeEventMonitor.RaiseEdgeModifiedEvent",
                                $"Error in subscriber {i + 1}", subEx,
                                new Dictionary<string, object>
                                {
                                    ["EdgeId"] = e?.Edge?.ObjectId.Handle.ToString() ?? "null",
                                    ["SubscriberType"] = subscriber?.Target?.GetType().Name ?? "null",
                                    ["SubscriberMethod"] = subscriber?.Method?.Name ?? "null"
                                });
                        }
                    }
                }
                else
                {
                    logger.LogOperation("EdgeEventMonitor.RaiseEdgeModifiedEvent",
                        "No subscribers registered for EdgeModified event",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = e?.Edge?.ObjectId.Handle.ToString() ?? "null"
                        });
                }

                // The count is read again after invocation, so it reflects any subscriptions
                // changed by the subscribers themselves.
                logger.LogOperation("EdgeEventMonitor.RaiseEdgeModifiedEvent",
                    "=== EDGE MODIFIED EVENT INVOCATION COMPLETED ===",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = e?.Edge?.ObjectId.Handle.ToString() ?? "null",
                        ["SubscribersInvoked"] = EdgeModified?.GetInvocationList()?.Length ?? 0
                    });
            }
            catch (Exception ex)
            {
                logger.LogError("EdgeEventMonitor.RaiseEdgeModifiedEvent",
                    "Critical error raising EdgeModified event", ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = e?.Edge?.ObjectId.Handle.ToString() ?? "null",
                        ["ModificationType"] = e?.ModificationType ?? "null"
                    });
            }
        }

        /// <summary>
        /// Direct invoke with a null sender: if a subscriber throws, later subscribers are skipped
        /// and the exception reaches the caller.
        /// </summary>
        public static void RaiseEdgeBeforeDeletedEvent(EdgeEventArgs e)
        {
            EdgeBeforeDeleted?.Invoke(null, e);
        }

        /// <summary>
        /// Same direct invoke; raised for erased curves with the nodes' original positions.
        /// </summary>
        public static void RaiseEdgeDeletedEvent(EdgeEventArgs e)
        {
            EdgeDeleted?.Invoke(null, e);
        }

        /// <summary>
        /// Same direct invoke; ProcessQueuedEdgeModified raises it before any EdgeModified produced
        /// by the same event.
        /// </summary>
        public static void RaiseEdgeRestoredEvent(EdgeEventArgs e)
        {
            EdgeRestored?.Invoke(null, e);
        }
    }
}
