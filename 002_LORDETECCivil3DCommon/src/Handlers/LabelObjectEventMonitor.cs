/*
 * Tracks label objects that flag problems on edges: it watches each label's database notifications
 * and keeps an active map and a deleted map of LabelInfo so it can raise LabelDeleted when a label
 * is erased and LabelRestored when an undo brings it back. RegisterLabel stores the edge and
 * process type for a label and attaches five static handlers. Each handler only passes a snapshot
 * of the object's state to EnqueueLabelEvent. The snapshots go into a queue keyed by label and are
 * later handed to CadCommandGate, which dispatches them by event kind. Callers can open a
 * reference-counted suppression scope for label handles so that events from intentional deletions
 * are dropped instead of raised.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Helpers.Core;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// All state is static, so every registered label in every document shares the same maps,
/// suppression table and queue. The handlers are static methods, which lets UnsubscribeLabelEvents
/// detach exactly the delegates that AttachLabelEventHandlers attached.
/// </summary>
public class LabelObjectEventMonitor
{
    #region Public Events

    /// <summary>
    /// Raised with a null sender by DeleteLabel and by goodbye processing. Subscribers run
    /// synchronously inside the queued processing of the event.
    /// </summary>
    public static event EventHandler<LabelDeletedEventArgs> LabelDeleted;

    /// <summary>
    /// Raised with a null sender by RestoreLabel, after the label has been moved back into active
    /// tracking.
    /// </summary>
    public static event EventHandler<LabelRestoredEventArgs> LabelRestored;

    #endregion

    #region Private Fields

    /// <summary>
    /// Labels currently tracked, mapped to the edge and process type they flag; guarded by locking
    /// on the dictionary itself. DeleteLabel and RestoreLabel move an entry between this map and
    /// _deletedLabelMap, so a label normally sits in at most one of them.
    /// </summary>
    private static readonly Dictionary<ObjectId, LabelInfo> _labelToEdgeMap = new();
    /// <summary>
    /// Labels whose erase, or redo of an erase, has been processed. Keeping their LabelInfo here
    /// lets a later Modified or Unappended event on the same id, captured as not erased, be
    /// recognised as a restoration.
    /// </summary>
    private static readonly Dictionary<ObjectId, LabelInfo> _deletedLabelMap = new();
    /// <summary>
    /// Single lock for _suppressedLabelEventHandles and for the Count and Reason values of its
    /// entries.
    /// </summary>
    private static readonly object _suppressedLabelEventLock = new();
    /// <summary>
    /// Handle string mapped to a suppression entry; the OrdinalIgnoreCase comparer makes "2F" and
    /// "2f" the same key.
    /// </summary>
    private static readonly Dictionary<string, LabelEventSuppression> _suppressedLabelEventHandles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The queue receives ProcessQueuedLabelEventAsync as its processing delegate, and
    /// EnqueueLabelEvent keys every work item by the label's ObjectId.
    /// </summary>
    private static readonly PerObjectSerializedWorkQueue<ObjectId, LabelEventWorkItem> _labelEventQueue = new(ProcessQueuedLabelEventAsync);
    private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    #endregion

    #region Public Static Methods

    /// <summary>
    ///     Clear all label tracking on shutdown to prevent accessing objects from closed documents.
    ///     This must be called BEFORE document closes to prevent COMException.
    /// </summary>
    public static void ClearAllTracking()
    {
        // Each map is cleared under its own lock. The suppression table, the work queue and the
        // handlers already attached to database objects are not touched here.
        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.Clear();
        }

        lock (_deletedLabelMap)
        {
            _deletedLabelMap.Clear();
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.ClearAllTracking",
            "Cleared all label tracking dictionaries during shutdown");
    }

    /// <summary>
    ///     Register a label to monitor for events.
    /// </summary>
    public static void RegisterLabel(ObjectId labelId, ObjectId edgeId,
        ProcessType attributeType)
    {
        // An invalid label or edge id returns without adding a map entry, attaching handlers or
        // logging anything.
        if (!labelId.IsValid || !edgeId.IsValid)
        {
            return;
        }

        var labelInfo = new LabelInfo
        {
            AttributeType = attributeType,
            EdgeId = edgeId
        };

        lock (_labelToEdgeMap)
        {
            // The indexer replaces any earlier LabelInfo for the same label instead of throwing.
            // RefreshLabelEventHandlersAfterCommand calls UnregisterLabel first, so the detach in
            // UnsubscribeLabelEvents runs before the handlers are attached again here.
            _labelToEdgeMap[labelId] = labelInfo;
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.RegisterLabel", "Registering label with event monitor",
            new Dictionary<string, object>
            {
                { "LabelId", labelId.Handle.ToString() },
                { "EdgeId", edgeId.Handle.ToString() },
                { "AttributeType", attributeType.ToString() },
                { "TotalLabelsRegistered", _labelToEdgeMap.Count }
            });

        // The map entry is already in place, so a failure to open the object leaves the label
        // tracked without handlers; the error is only logged.
        try
        {
            ObjectHelpers.WithObject<DBObject>(labelId, OpenMode.ForRead,
                dbObj => { AttachLabelEventHandlers(dbObj); });
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.RegisterLabel",
                "Error setting up label event handlers", ex,
                new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "EdgeId", edgeId.Handle.Value },
                    { "AttributeType", attributeType.ToString() }
                });
        }
    }

    /// <summary>
    /// Every handler forwards to EnqueueLabelEvent, so no tracking change happens inside the
    /// database notification itself. A null object is ignored.
    /// </summary>
    private static void AttachLabelEventHandlers(DBObject dbObj)
    {
        if (dbObj == null)
        {
            return;
        }

        dbObj.Erased += HandleLabelErasedAsync;
        dbObj.Unappended += HandleLabelUnappendedAsync;
        dbObj.Reappended += HandleLabelReappendedAsync;
        dbObj.Modified += HandleLabelModifiedAsync;
        dbObj.Goodbye += HandleLabelGoodbyeAsync;
    }

    /// <summary>
    ///     Re-establish label event handlers for all registered labels.
    /// </summary>
    public static void RefreshLabelEventHandlersAfterCommand()
    {
        try
        {
            // The snapshot is taken under the lock and then walked outside it. UnregisterLabel and
            // RegisterLabel both change _labelToEdgeMap, and changing the dictionary while it is
            // being enumerated would throw InvalidOperationException.
            var registeredLabels = new List<(ObjectId labelId, ObjectId edgeId, ProcessType attributeType)>();

            // Capture current registered labels
            lock (_labelToEdgeMap)
            {
                foreach (var kvp in _labelToEdgeMap)
                {
                    registeredLabels.Add((kvp.Key, kvp.Value.EdgeId, kvp.Value.AttributeType));
                }
            }

            // Re-register each label with fresh event handlers
            foreach (var (labelId, edgeId, attributeType) in registeredLabels)
            {
                try
                {
                    // Unregistering removes the label from both maps and detaches its handlers
                    // before RegisterLabel adds it again. Only labels in the active map are in the
                    // snapshot, so entries in _deletedLabelMap are left alone. If RegisterLabel
                    // then returns early because an id has become invalid, the label ends up
                    // untracked.
                    UnregisterLabel(labelId);
                    RegisterLabel(labelId, edgeId, attributeType);
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Instance.LogError(
                        "LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand",
                        "Error refreshing label event handlers", ex,
                        new Dictionary<string, object>
                        {
                            { "LabelId", labelId.Handle.ToString() },
                            { "EdgeId", edgeId.Handle.ToString() }
                        });
                    // Continue with other labels even if one fails
                }
            }
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand",
                "Error during label event handler refresh", ex);
        }
    }

    /// <summary>
    ///     Validate that event handlers are properly attached to registered labels.
    ///     This can help diagnose issues with copy operations and other edge cases.
    /// </summary>
    public static bool ValidateLabelEventHandlers()
    {
        // A label counts as valid when IsLabelEventHandlersValid can open it and finds it not
        // erased; subscriptions are not inspected. An empty map yields true.
        try
        {
            var invalidLabels = new List<ObjectId>();

            // A transaction is opened for each label while the map lock is held, so registrations
            // on other threads wait until the whole check is done.
            lock (_labelToEdgeMap)
            {
                foreach (var kvp in _labelToEdgeMap)
                {
                    var labelId = kvp.Key;

                    // Check if label still exists and has event handlers
                    if (!IsLabelEventHandlersValid(labelId))
                    {
                        invalidLabels.Add(labelId);
                    }
                }
            }

            if (invalidLabels.Count > 0)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "LabelObjectEventMonitor.ValidateLabelEventHandlers",
                    "Found labels with invalid event handlers", new Dictionary<string, object>
                    {
                        { "InvalidLabelCount", invalidLabels.Count },
                        { "TotalLabelCount", _labelToEdgeMap.Count }
                    });
            }

            // For example, with three registered labels of which one is erased, InvalidLabelCount
            // 1 and TotalLabelCount 3 are logged and the method returns false.
            return invalidLabels.Count == 0;
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.ValidateLabelEventHandlers",
                "Error during label event handler validation", ex);
            return false;
        }
    }

    /// <summary>
    /// Opens the label in an open-close transaction on the label's own database, not the active
    /// document's. Any exception, whether from the database or from opening the object, is reported
    /// as invalid instead of being propagated.
    /// </summary>
    private static bool IsLabelEventHandlersValid(ObjectId labelId)
    {
        try
        {
            // The transaction is disposed without being committed, which is enough because the
            // object is only read.
            using (var tr = labelId.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var obj = tr.GetObject(labelId, OpenMode.ForRead);

                // Check if object exists and is not erased
                return obj != null && obj.ObjectId.IsValid && !obj.IsErased;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    ///     Get diagnostic information about label event monitoring for debugging.
    /// </summary>
    public static Dictionary<string, object> GetLabelEventDiagnostics()
    {
        try
        {
            // ValidateLabelEventHandlers locks _labelToEdgeMap again on the same thread; Monitor
            // locks are reentrant, so this does not deadlock.
            lock (_labelToEdgeMap)
            {
                return new Dictionary<string, object>
                {
                    { "TotalLabelsRegistered", _labelToEdgeMap.Count },
                    { "TotalLabelsDeleted", _deletedLabelMap.Count },
                    { "EventHandlersValid", ValidateLabelEventHandlers() }
                };
            }
        }
        catch (Exception ex)
        {
            // Failures come back as data, with the message and stack trace, rather than as an
            // exception.
            return new Dictionary<string, object>
            {
                { "Error", ex.Message },
                { "StackTrace", ex.StackTrace }
            };
        }
    }

    /// <summary>
    /// Each call adds one to the count of every distinct handle it covers, and the returned scope
    /// subtracts it again. For example, two overlapping calls for "2F" give Count 2; disposing the
    /// first leaves 1 and events stay suppressed; disposing the second reaches 0 and removes the
    /// entry. Any event kind for a suppressed handle is dropped, not only erases.
    /// </summary>
    public static IDisposable SuppressLabelEventsForHandles(IEnumerable<string> labelHandles, string reason)
    {
        // Handles are trimmed, blanks are dropped and duplicates are removed case-insensitively,
        // so [" 2f", "2F", ""] becomes ["2f"] and one call raises each handle's count by exactly
        // one.
        var normalizedHandles = labelHandles?
            .Select(NormalizeHandle)
            .Where(handle => !string.IsNullOrEmpty(handle))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedHandles == null || normalizedHandles.Count == 0)
        {
            // A null input, or one with only blank handles, returns the shared no-op scope without
            // touching the table or logging.
            return NoopDisposable.Instance;
        }

        lock (_suppressedLabelEventLock)
        {
            foreach (var handle in normalizedHandles)
            {
                if (!_suppressedLabelEventHandles.TryGetValue(handle, out var suppression))
                {
                    suppression = new LabelEventSuppression
                    {
                        Count = 0,
                        Reason = reason ?? string.Empty
                    };
                    _suppressedLabelEventHandles[handle] = suppression;
                }

                suppression.Count++;
                // A non-null reason overwrites the stored one, so the most recent caller's reason
                // is kept; a null reason keeps the previous value.
                suppression.Reason = reason ?? suppression.Reason ?? string.Empty;
            }
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.SuppressLabelEventsForHandles",
            "Suppressing label lifecycle events for intentional review flag cleanup",
            new Dictionary<string, object>
            {
                { "LabelCount", normalizedHandles.Count },
                { "Reason", reason ?? string.Empty }
            });

        // The scope holds the same normalized list. Suppression for these handles lasts until the
        // scope is disposed, because nothing else in this class removes entries from the table.
        return new LabelEventSuppressionScope(normalizedHandles);
    }

    /// <summary>
    ///     Unregister a label from monitoring using best-effort cache cleanup.
    /// </summary>
    public static void UnregisterLabel(ObjectId labelId)
    {
        // An invalid id returns without removing anything from either map.
        if (!labelId.IsValid)
        {
            return;
        }

        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.Remove(labelId);
        }

        lock (_deletedLabelMap)
        {
            _deletedLabelMap.Remove(labelId);
        }

        try
        {
            // Handlers are detached inside the active document's current top transaction when
            // there is one. Otherwise a read-only TransactionContext is opened around the detach.
            // The active document is used even if the label belongs to another database.
            var doc = DocumentManager.ActiveDocument;
            if (doc?.Database?.TransactionManager?.TopTransaction != null)
            {
                UnsubscribeLabelEvents(labelId);
            }
            else
            {
                using (TransactionContext.StartReadOnlyTransaction(doc, "UnregisterLabel"))
                {
                    UnsubscribeLabelEvents(labelId);
                }
            }
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.UnregisterLabel",
                "Error removing label event handlers", ex,
                new Dictionary<string, object> { { "LabelId", labelId.Handle.Value } });
        }
    }

    /// <summary>
    ///     Unregister multiple labels in one operation (more efficient than one at a time).
    /// </summary>
    public static void UnregisterLabelsBatch(IEnumerable<ObjectId> labelIds)
    {
        // A null sequence throws ArgumentNullException from Where before anything is removed.
        // Invalid ids are filtered out, and an empty result returns at once.
        var ids = labelIds.Where(id => id.IsValid).ToList();
        if (ids.Count == 0)
        {
            return;
        }

        // Remove all from tracking in one shot (no lock contention in loop)
        lock (_labelToEdgeMap)
        {
            // Each map lock is taken once for the whole batch rather than once per id.
            foreach (var id in ids)
            {
                _labelToEdgeMap.Remove(id);
            }
        }

        lock (_deletedLabelMap)
        {
            foreach (var id in ids)
            {
                _deletedLabelMap.Remove(id);
            }
        }

        // Unsubscribe from all objects in one transaction (if available)
        try
        {
            var doc = DocumentManager.ActiveDocument;
            if (doc?.Database?.TransactionManager?.TopTransaction != null)
            {
                foreach (var id in ids)
                {
                    UnsubscribeLabelEvents(id);
                }
            }
            else
            {
                // Unlike UnregisterLabel, this path starts a regular transaction and calls
                // Complete on it after every id has been detached.
                using (var tr =
                       TransactionContext.StartTransaction(doc, "UnregisterLabelsBatch"))
                {
                    foreach (var id in ids)
                    {
                        UnsubscribeLabelEvents(id);
                    }

                    tr.Complete();
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException
            and not ThreadAbortException)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.UnregisterLabelsBatch",
                "Error removing label event handlers in batch", ex,
                new Dictionary<string, object> { { "LabelCount", ids.Count } });
        }
    }

    /// <summary>
    /// Removes the same five static methods that AttachLabelEventHandlers added. Delegates created
    /// from the same static method compare equal, so each -= matches the earlier +=.
    /// </summary>
    private static void UnsubscribeLabelEvents(ObjectId labelId)
    {
        ObjectHelpers.WithObject<DBObject>(labelId, OpenMode.ForRead,
            dbObj =>
            {
                dbObj.Modified -= HandleLabelModifiedAsync;
                dbObj.Erased -= HandleLabelErasedAsync;
                dbObj.Goodbye -= HandleLabelGoodbyeAsync;
                dbObj.Unappended -= HandleLabelUnappendedAsync;
                dbObj.Reappended -= HandleLabelReappendedAsync;
            });
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Erased, Goodbye, Unappended and Reappended all enqueue with replacePending false; only
    /// Modified passes true.
    /// </summary>
    private static void HandleLabelErasedAsync(object sender, ObjectErasedEventArgs e)
    {
        EnqueueLabelEvent(sender, LabelEventKind.Erased, replacePending: false);
    }

    private static void HandleLabelGoodbyeAsync(object sender, EventArgs e)
    {
        EnqueueLabelEvent(sender, LabelEventKind.Goodbye, replacePending: false);
    }

    /// <summary>
    /// Marks the result entry flagged by this label as Valid and clears its Error, matching the
    /// entry whose FlagHandleId equals the label's handle string. For list results, the container
    /// becomes Valid only when no entry is still Invalid. For example, nodes [Invalid flagged by A,
    /// Valid, Invalid flagged by B]: clearing A leaves B Invalid, so NodesResult keeps its state,
    /// and a later clear for B sets it to Valid.
    /// </summary>
    private static void UpdateEdgeAttribute(EdgeWrapperBase edge, ObjectId labelId,
        ProcessType attributeType)
    {
        if (edge == null)
        {
            return;
        }

        var logger = GradingFeatureLinesLogger.Instance;
        try
        {
            switch (attributeType)
            {
                case ProcessType.Nodes:
                    if (edge.Attributes.NodesResult.Value is List<OperationResult> nodes)
                    {
                        // FlagHandleId is compared with == against Handle.ToString(), so the
                        // stored text must match exactly, including case.
                        var result = nodes.FirstOrDefault(n => n.FlagHandleId == labelId.Handle.ToString());
                        if (result != null)
                        {
                            result.ActionResultType = ActionResultType.Valid;
                            result.Error = string.Empty;

                            if (nodes.All(n => n.ActionResultType != ActionResultType.Invalid))
                            {
                                edge.Attributes.NodesResult.ActionResultType = ActionResultType.Valid;
                            }
                        }
                    }

                    break;

                case ProcessType.Splits:
                    // Splits keep a single result with one flag handle, so only a direct match on
                    // SplitResult is cleared.
                    if (edge.Attributes.SplitResult.FlagHandleId == labelId.Handle.ToString())
                    {
                        edge.Attributes.SplitResult.ActionResultType = ActionResultType.Valid;
                        edge.Attributes.SplitResult.Error = string.Empty;
                    }

                    break;

                case ProcessType.Extensions:
                    // Handle both new single extension and legacy multiple extensions
                    if (edge.Attributes.ExtendResult.FlagHandleId == labelId.Handle.ToString())
                    {
                        edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                        edge.Attributes.ExtendResult.Error = string.Empty;
                    }
                    else if (edge.Attributes.ExtendResult.Value is List<EdgeExtension> extensions)
                    {
                        // Fallback for backward compatibility during transition
                        foreach (var extension in extensions)
                        {
                            if (edge.Attributes.ExtendResult.FlagHandleId == labelId.Handle.ToString())
                            {
                                extension.ActionResultType = ActionResultType.Valid;
                                extension.Error = string.Empty;

                                if (extensions.All(ext => ext.ActionResultType != ActionResultType.Invalid))
                                {
                                    edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                                }

                                break;
                            }
                        }
                    }
                    break;

                case ProcessType.FeatureLines:
                    if (edge.Attributes.FeatureLineResult.FlagHandleId == labelId.Handle.ToString())
                    {
                        edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Valid;
                        edge.Attributes.FeatureLineResult.Error = string.Empty;
                    }

                    break;

                // A match on the top-level ElevationResult flag is tried first. Otherwise the loop
                // clears the first elevation whose own FlagHandleId matches and then stops.
                case ProcessType.Elevations:
                    if (edge.Attributes.ElevationResult.FlagHandleId == labelId.Handle.ToString())
                    {
                        edge.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                        edge.Attributes.ElevationResult.Error = string.Empty;
                    }
                    else if (edge.Attributes.ElevationResult.Value is List<EdgeElevation> elevations)
                    {
                        foreach (var elevation in elevations)
                        {
                            if (elevation.FlagHandleId == labelId.Handle.ToString())
                            {
                                elevation.ActionResultType = ActionResultType.Valid;
                                elevation.Error = string.Empty;

                                if (elevations.All(elev =>
                                        elev.ActionResultType != ActionResultType.Invalid))
                                {
                                    edge.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                                }

                                break;
                            }
                        }
                    }

                    break;
            }

                // The update is logged after the switch, even when no entry matched or the process
                // type has no case.
                logger.LogOperation(
                "LabelObjectEventMonitor.UpdateEdgeAttribute",
                "Edge attribute updated after label deletion", new Dictionary<string, object>
                {
                    { "EdgeId", edge.ObjectId.Handle.Value },
                    { "AttributeType", attributeType.ToString() },
                    { "LabelId", labelId.Handle.Value }
                });
        }
        catch (Exception ex)
        {
            logger.LogError(
                "LabelObjectEventMonitor.UpdateEdgeAttribute",
                "Error updating edge attribute",
                ex,
                new Dictionary<string, object>
                {
                    { "EdgeId", edge?.ObjectId.Handle.Value },
                    { "AttributeType", attributeType.ToString() },
                    { "LabelId", labelId.Handle.Value }
                });
        }
    }

    /// <summary>
    ///     Raise the LabelDeleted event.
    /// </summary>
    private static void RaiseLabelDeletedEvent(LabelDeletedEventArgs e)
    {
        // The event is invoked on the thread doing the queued processing. An exception thrown by a
        // subscriber surfaces in the caller; DeleteLabel and RestoreLabel catch and log it.
        LabelDeleted?.Invoke(null, e);
    }

    /// <summary>
    ///     Raise the LabelRestored event.
    /// </summary>
    private static void RaiseLabelRestoredEvent(LabelRestoredEventArgs e)
    {
        LabelRestored?.Invoke(null, e);
    }

    /// <summary>
    /// Runs inside the database notification. The erased and valid state is read now and stored in
    /// the work item, together with the id, because the object may no longer be usable when the
    /// item is processed; the DBObject itself is not queued.
    /// </summary>
    private static void EnqueueLabelEvent(object sender, LabelEventKind eventKind, bool replacePending)
    {
        if (sender is not DBObject dbObj)
        {
            return;
        }

        var database = dbObj.Database;
        // An event is dropped with a log entry when the object has no database or CadCommandGate
        // reports no current session for that database.
        if (database == null || !CadCommandGate.TryGetCurrentSession(database, out var documentSession))
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.EnqueueLabelEvent",
                "Dropping label event outside its owning active document session",
                new Dictionary<string, object>
                {
                    { "EventType", eventKind.ToString() }
                });
            return;
        }

        var labelId = dbObj.ObjectId;
        // An object whose id reports a different database than the object itself is dropped
        // without logging.
        if (labelId.Database != database)
        {
            return;
        }

        // The suppression check happens before enqueueing, so suppressed events never reach the
        // queue or the processors.
        if (TrySuppressIntentionalDeleteEvent(dbObj, eventKind))
        {
            return;
        }

        var workItem = new LabelEventWorkItem
        {
            DocumentSession = documentSession,
            EventKind = eventKind,
            IsErased = TryGetLabelErasedState(dbObj),
            IsValid = labelId.IsValid,
            LabelId = labelId
        };

        // The returned task is handed off without being awaited; ObserveQueuedLabelEvent only logs
        // it if it faults.
        ObserveQueuedLabelEvent(_labelEventQueue.EnqueueAsync(workItem.LabelId, workItem, replacePending), workItem);
    }

    /// <summary>
    /// When the handle has a suppression entry, the label is also removed from both tracking maps.
    /// After the scope ends, later events for that label find no LabelInfo: the erased and goodbye
    /// processors log and drop them, and modified, unappended and reappended events are only
    /// logged.
    /// </summary>
    private static bool TrySuppressIntentionalDeleteEvent(DBObject dbObj, LabelEventKind eventKind)
    {
        if (dbObj == null || !dbObj.ObjectId.IsValid)
        {
            return false;
        }

        var handle = NormalizeHandle(dbObj.ObjectId.Handle.ToString());
        if (string.IsNullOrEmpty(handle))
        {
            return false;
        }

        LabelEventSuppression suppression = null;
        lock (_suppressedLabelEventLock)
        {
            _suppressedLabelEventHandles.TryGetValue(handle, out suppression);
        }

        if (suppression == null)
        {
            return false;
        }

        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.Remove(dbObj.ObjectId);
        }

        lock (_deletedLabelMap)
        {
            _deletedLabelMap.Remove(dbObj.ObjectId);
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.TrySuppressIntentionalDeleteEvent",
            "Dropping label lifecycle event generated by intentional review flag cleanup",
            new Dictionary<string, object>
            {
                { "LabelId", handle },
                { "EventType", eventKind.ToString() },
                { "Reason", suppression.Reason ?? string.Empty },
                { "SuppressionCount", suppression.Count }
            });

        return true;
    }

    /// <summary>
    /// Only surrounding whitespace is trimmed and case is kept; case-insensitive matching comes
    /// from the dictionary's comparer.
    /// </summary>
    private static string NormalizeHandle(string handle)
    {
        return string.IsNullOrWhiteSpace(handle)
            ? string.Empty
            : handle.Trim();
    }

    /// <summary>
    /// With OnlyOnFaulted, the continuation runs only when the queued processing throws. It then
    /// logs the inner exception when there is one, or else the aggregate. Tasks that succeed or are
    /// cancelled produce no log entry.
    /// </summary>
    private static void ObserveQueuedLabelEvent(Task<bool> queuedTask, LabelEventWorkItem workItem)
    {
        _ = queuedTask.ContinueWith(continuation =>
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.ObserveQueuedLabelEvent",
                "Queued label event processing failed",
                continuation.Exception?.InnerException ?? continuation.Exception,
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                        { "EventType", workItem.EventKind.ToString() }
                });
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Each dequeued item is passed on to CadCommandGate with the session captured at enqueue time,
    /// no coalescing key, no cancellation and the RequireQuiescence policy. ConfigureAwait(false)
    /// keeps the continuation from resuming on the captured context.
    /// </summary>
    private static async Task ProcessQueuedLabelEventAsync(LabelEventWorkItem workItem)
    {
        await CadCommandGate.EnqueueAsync(
            workItem.DocumentSession,
            coalescingKey: null,
            action: _ => ProcessQueuedLabelEventOnApplicationThread(workItem),
            cancellationToken: CancellationToken.None,
            policy: CadWorkPolicy.RequireQuiescence).ConfigureAwait(false);
    }

    /// <summary>
    /// Dispatches on the captured kind; a value outside the five cases does nothing.
    /// </summary>
    private static void ProcessQueuedLabelEventOnApplicationThread(LabelEventWorkItem workItem)
    {
        switch (workItem.EventKind)
        {
            case LabelEventKind.Erased:
                ProcessQueuedLabelErased(workItem);
                break;
            case LabelEventKind.Goodbye:
                ProcessQueuedLabelGoodbye(workItem);
                break;
            case LabelEventKind.Modified:
                ProcessQueuedLabelModified(workItem);
                break;
            case LabelEventKind.Unappended:
                ProcessQueuedLabelUnappended(workItem);
                break;
            case LabelEventKind.Reappended:
                ProcessQueuedLabelReappended(workItem);
                break;
        }
    }

    /// <summary>
    /// Only labels still in the active map are deleted. An erase for an untracked label is logged
    /// together with whether the label is in the deleted map, which tells an erase already
    /// processed apart from an unknown label.
    /// </summary>
    private static void ProcessQueuedLabelErased(LabelEventWorkItem workItem)
    {
        if (!ShouldProcessQueuedLabelEvent(workItem, nameof(HandleLabelErasedAsync)))
        {
            return;
        }

        LabelInfo labelInfo;
        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.TryGetValue(workItem.LabelId, out labelInfo);
        }

        if (labelInfo == null)
        {
            bool wasDeleted;
            lock (_deletedLabelMap)
            {
                wasDeleted = _deletedLabelMap.ContainsKey(workItem.LabelId);
            }

            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.HandleLabelErasedAsync",
                "Dropping erased label event because label is no longer actively tracked",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "EventType", LabelEventKind.Erased.ToString() },
                    { "DeletedTracked", wasDeleted }
                });
            return;
        }

        DeleteLabel(workItem.LabelId, labelInfo, "Erase operation");
    }

    /// <summary>
    /// Goodbye removes the label from the active map but does not add it to _deletedLabelMap. A
    /// later Modified or Unappended event therefore cannot restore it. The event is raised directly
    /// rather than through DeleteLabel, so no catch surrounds it here.
    /// </summary>
    private static void ProcessQueuedLabelGoodbye(LabelEventWorkItem workItem)
    {
        if (!ShouldProcessQueuedLabelEvent(workItem, nameof(HandleLabelGoodbyeAsync)))
        {
            return;
        }

        LabelInfo labelInfo;
        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.TryGetValue(workItem.LabelId, out labelInfo);
        }

        if (labelInfo == null)
        {
            bool wasDeleted;
            lock (_deletedLabelMap)
            {
                wasDeleted = _deletedLabelMap.ContainsKey(workItem.LabelId);
            }

            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.HandleLabelGoodbyeAsync",
                "Dropping goodbye label event because label is no longer actively tracked",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "EventType", LabelEventKind.Goodbye.ToString() },
                    { "DeletedTracked", wasDeleted }
                });
            return;
        }

        lock (_labelToEdgeMap)
        {
            _labelToEdgeMap.Remove(workItem.LabelId);
        }

        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.HandleLabelGoodbyeAsync",
            "Label goodbye event detected", new Dictionary<string, object>
            {
                { "LabelId", workItem.LabelId.Handle.Value },
                { "EdgeId", labelInfo.EdgeId.Handle.Value },
                { "AttributeType", labelInfo.AttributeType.ToString() },
                { "EventType", LabelEventKind.Goodbye.ToString() }
            });

        RaiseLabelDeletedEvent(new LabelDeletedEventArgs
        {
            AttributeType = labelInfo.AttributeType,
            EdgeId = labelInfo.EdgeId,
            LabelId = workItem.LabelId
        });
    }

    private static void ProcessQueuedLabelModified(LabelEventWorkItem workItem)
    {
        if (!ShouldProcessQueuedLabelEvent(workItem, nameof(HandleLabelModifiedAsync)))
        {
            return;
        }

        // Check if this is a UNDO operation on a deleted label
        // When UNDO restores an erased label, it triggers Modified event (not Unappended)
        LabelInfo deletedLabelInfo = null;
        // The outcome depends on the deleted map and the captured erased flag. Listed in deleted
        // and not erased: the label is restored. Listed in deleted and still erased: nothing
        // happens. Not listed: only a log entry is written.
        bool isRestorationScenario = false;

        lock (_deletedLabelMap)
        {
            if (_deletedLabelMap.TryGetValue(workItem.LabelId, out deletedLabelInfo))
            {
                isRestorationScenario = !workItem.IsErased; // Label is no longer erased
            }
        }

        if (isRestorationScenario && deletedLabelInfo != null)
        {
            // UNDO operation detected on a deleted label via Modified event
            RestoreLabel(workItem.LabelId, deletedLabelInfo, "Modified event restoration");
        }
        else if (deletedLabelInfo == null)
        {
            // Normal modification of tracked label - log for debugging but don't handle as deletion
            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.HandleLabelModifiedAsync",
                "Label modified but not found in deleted tracking - normal modification",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "IsErased", workItem.IsErased }
                });
        }
    }

    /// <summary>
    /// Unlike the erased, goodbye and modified paths, this one skips ShouldProcessQueuedLabelEvent
    /// and goes straight to the map lookup. The restoration rule is the same as for Modified.
    /// </summary>
    private static void ProcessQueuedLabelUnappended(LabelEventWorkItem workItem)
    {
        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.HandleLabelUnappendedAsync",
            "Label unappended event detected (UNDO operation)", new Dictionary<string, object>
            {
                { "LabelId", workItem.LabelId.Handle.Value },
                { "IsErased", workItem.IsErased },
                { "IsValid", workItem.IsValid },
                { "EventType", LabelEventKind.Unappended.ToString() }
            });

        // Check if this is a UNDO operation on a deleted label
        LabelInfo deletedLabelInfo = null;
        bool isRestorationScenario = false;

        lock (_deletedLabelMap)
        {
            if (_deletedLabelMap.TryGetValue(workItem.LabelId, out deletedLabelInfo))
            {
                isRestorationScenario = !workItem.IsErased; // Label is no longer erased
            }
        }

        if (isRestorationScenario && deletedLabelInfo != null)
        {
            // UNDO operation detected - restore the label to active tracking
            RestoreLabel(workItem.LabelId, deletedLabelInfo, "UNDO operation");
        }
        else if (deletedLabelInfo == null)
        {
            // Normal unappend of active label - log for debugging but don't handle as deletion
            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.HandleLabelUnappendedAsync",
                "Label unappended but not found in deleted tracking - may be new object",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "IsErased", workItem.IsErased }
                });
        }
    }

    /// <summary>
    /// Mirrors the unappend path. A label that is in the active map and was captured as erased is
    /// deleted again. An active label that is not erased is left alone. A label missing from the
    /// active map is only logged.
    /// </summary>
    private static void ProcessQueuedLabelReappended(LabelEventWorkItem workItem)
    {
        GradingFeatureLinesLogger.Instance.LogOperation(
            "LabelObjectEventMonitor.HandleLabelReappendedAsync",
            "Label reappended event detected (REDO operation)", new Dictionary<string, object>
            {
                { "LabelId", workItem.LabelId.Handle.Value },
                { "IsErased", workItem.IsErased },
                { "IsValid", workItem.IsValid },
                { "EventType", LabelEventKind.Reappended.ToString() }
            });

        // Check if this is a REDO operation that re-applies a deletion
        LabelInfo activeLabelInfo = null;
        bool isDeleteRedo = false;

        lock (_labelToEdgeMap)
        {
            if (_labelToEdgeMap.TryGetValue(workItem.LabelId, out activeLabelInfo))
            {
                isDeleteRedo = workItem.IsErased; // Label is in erased state together with active tracking
            }
        }

        if (isDeleteRedo && activeLabelInfo != null)
        {
            // REDO operation that re-deletes the label
            DeleteLabel(workItem.LabelId, activeLabelInfo, "REDO operation");
        }
        else if (activeLabelInfo == null)
        {
            // Normal reappend - log for debugging but don't handle as deletion
            GradingFeatureLinesLogger.Instance.LogOperation(
                "LabelObjectEventMonitor.HandleLabelReappendedAsync",
                "Label reappended but not found in active tracking - may be new object",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "IsErased", workItem.IsErased }
                });
        }
    }

    /// <summary>
    /// Two filters apply to the captured snapshot: an invalid id or invalid captured flag drops the
    /// event, and a goodbye for a label already erased is skipped. The goodbye check compares
    /// context with nameof(HandleLabelGoodbyeAsync), so callers must pass the handler's name. For
    /// example, context Erased with IsErased true passes, while Goodbye with IsErased true returns
    /// false.
    /// </summary>
    private static bool ShouldProcessQueuedLabelEvent(LabelEventWorkItem workItem, string context)
    {
        if (!workItem.IsValid || !workItem.LabelId.IsValid)
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                $"LabelObjectEventMonitor.{context}",
                "Label event filtered out based on captured object state",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.IsValid ? workItem.LabelId.Handle.Value : 0L },
                    { "IsErased", workItem.IsErased },
                    { "IsValid", workItem.IsValid }
                });
            return false;
        }

        if (string.Equals(context, nameof(HandleLabelGoodbyeAsync), StringComparison.Ordinal) &&
            workItem.IsErased)
        {
            GradingFeatureLinesLogger.Instance.LogOperation(
                $"LabelObjectEventMonitor.{context}",
                "Skipping queued goodbye event because label was already erased",
                new Dictionary<string, object>
                {
                    { "LabelId", workItem.LabelId.Handle.Value },
                    { "IsErased", workItem.IsErased },
                    { "IsValid", workItem.IsValid }
                });
            return false;
        }

        return true;
    }

    /// <summary>
    /// Any exception while reading IsErased yields true, so the object is treated as erased.
    /// </summary>
    private static bool TryGetLabelErasedState(DBObject dbObj)
    {
        try
        {
            return dbObj.IsErased;
        }
        catch
        {
            // If the label has already been destroyed by AutoCAD, just treat it as erased/deleted.
            return true;
        }
    }

    private static void HandleLabelModifiedAsync(object sender, EventArgs e)
    {
        EnqueueLabelEvent(sender, LabelEventKind.Modified, replacePending: true);
    }

    private static void HandleLabelUnappendedAsync(object sender, EventArgs e)
    {
        EnqueueLabelEvent(sender, LabelEventKind.Unappended, replacePending: false);
    }

    /// <summary>
    ///     Restores a label from deleted tracking to active tracking.
    /// </summary>
    /// <param name="labelId">The label ID to restore</param>
    /// <param name="labelInfo">The label information</param>
    /// <param name="operationType">Description of the operation that triggered the restoration</param>
    private static void RestoreLabel(ObjectId labelId, LabelInfo labelInfo, string operationType)
    {
        try
        {
            var logger = GradingFeatureLinesLogger.Instance;

            // Move from deleted tracking back to active tracking
            lock (_deletedLabelMap)
            {
                _deletedLabelMap.Remove(labelId);
            }

            lock (_labelToEdgeMap)
            {
                _labelToEdgeMap[labelId] = labelInfo;
            }

            logger.LogOperation(
                "LabelObjectEventMonitor.RestoreLabelAsync",
                $"Label restored via {operationType}", new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "EdgeId", labelInfo.EdgeId.Handle.Value },
                    { "AttributeType", labelInfo.AttributeType.ToString() },
                    { "OperationType", operationType }
                });

            RaiseLabelRestoredEvent(new LabelRestoredEventArgs
            {
                LabelId = labelId,
                EdgeId = labelInfo.EdgeId,
                AttributeType = labelInfo.AttributeType
            });
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.RestoreLabelAsync",
                $"Error restoring label via {operationType}", ex, new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "OperationType", operationType }
                });
        }
    }

    /// <summary>
    ///     Deletes a label from active tracking and moves to deleted tracking.
    /// </summary>
    /// <param name="labelId">The label ID to delete</param>
    /// <param name="labelInfo">The label information</param>
    /// <param name="operationType">Description of the operation that triggered the deletion</param>
    private static void DeleteLabel(ObjectId labelId, LabelInfo labelInfo, string operationType)
    {
        try
        {
            var logger = GradingFeatureLinesLogger.Instance;

            // Move from active tracking to deleted tracking
            lock (_labelToEdgeMap)
            {
                _labelToEdgeMap.Remove(labelId);
            }

            lock (_deletedLabelMap)
            {
                _deletedLabelMap[labelId] = labelInfo;
            }

            logger.LogOperation(
                "LabelObjectEventMonitor.DeleteLabelAsync",
                $"Label deleted via {operationType}", new Dictionary<string, object>
                {
                    { "LabelId", labelId.Handle.Value },
                    { "EdgeId", labelInfo.EdgeId.Handle.Value },
                    { "AttributeType", labelInfo.AttributeType.ToString() },
                    { "OperationType", operationType }
                });

            RaiseLabelDeletedEvent(new LabelDeletedEventArgs
            {
                LabelId = labelId,
                EdgeId = labelInfo.EdgeId,
                AttributeType = labelInfo.AttributeType
            });
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.DeleteLabelAsync", 
                $"Error deleting label via {operationType}", ex, new Dictionary<string, object>
                { 
                    { "LabelId", labelId.Handle.Value },
                    { "OperationType", operationType }
                });
        }
    }

    private static void HandleLabelReappendedAsync(object sender, EventArgs e)
    {
        EnqueueLabelEvent(sender, LabelEventKind.Reappended, replacePending: false);
    }

    /// <summary>
    /// An immutable snapshot of a label event; the init-only properties are set once in
    /// EnqueueLabelEvent and only read afterwards.
    /// </summary>
    private sealed class LabelEventWorkItem
    {
        public CadDocumentSession DocumentSession { get; init; }
        public LabelEventKind EventKind { get; init; }
        public bool IsErased { get; init; }
        public bool IsValid { get; init; }
        public ObjectId LabelId { get; init; }
    }

    /// <summary>
    /// Count is the number of open suppression scopes that cover this handle; Reason is the last
    /// non-null reason supplied.
    /// </summary>
    private sealed class LabelEventSuppression
    {
        public int Count { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Disposing twice is harmless because _disposed returns early. Each handle's count goes down
    /// by one, and the entry is removed when the count reaches zero or below. A handle whose entry
    /// is already gone is skipped.
    /// </summary>
    private sealed class LabelEventSuppressionScope : IDisposable
    {
        private readonly List<string> _handles;
        private bool _disposed;

        public LabelEventSuppressionScope(List<string> handles)
        {
            _handles = handles;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_handles == null || _handles.Count == 0)
            {
                return;
            }

            lock (_suppressedLabelEventLock)
            {
                foreach (var handle in _handles)
                {
                    if (!_suppressedLabelEventHandles.TryGetValue(handle, out var suppression))
                    {
                        continue;
                    }

                    suppression.Count--;
                    if (suppression.Count <= 0)
                    {
                        _suppressedLabelEventHandles.Remove(handle);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shared instance returned when there is nothing to suppress; disposing it does nothing.
    /// </summary>
    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();

        private NoopDisposable()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    ///     Determines whether a label event should be processed based on the object's state.
    /// </summary>
    private static bool ShouldProcessLabelEvent(DBObject dbObj, string eventType)
    {
        try
        {
            if (dbObj == null || !dbObj.ObjectId.IsValid)
            {
                return false;
            }

            // Check if the temporary object is in a safe state to access
            // Test multiple properties to ensure the object is truly accessible
            var isAccessible = true;
            try
            {
                // Test basic property access to validate object state
                _ = dbObj.IsErased;
                _ = dbObj.ObjectId.IsValid;
            }
            catch (Exception)
            {
                // Any exception during property access indicates the object is not safe to access
                isAccessible = false;
            }

            if (!isAccessible)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "LabelObjectEventMonitor.ShouldProcessLabelEvent",
                    "Label object not safe to access - skipping event",
                    new Dictionary<string, object>
                    {
                        { "LabelId", dbObj?.ObjectId.Handle.ToString() ?? "null" },
                        { "EventType", eventType }
                    });
                return false;
            }

            // Check if there's an active modification command
            var doc = DocumentManager.ActiveDocument;
            var currentCommand = doc?.CommandInProgress;

            // Handle specific event types
            switch (eventType)
            {
                case "Modified":
                    if (dbObj.IsErased)
                    {
                        GradingFeatureLinesLogger.Instance.LogOperation(
                            "LabelObjectEventMonitor.ShouldProcessLabelEvent",
                            "Skipping modified event - label is erased", new Dictionary<string, object>
                            {
                                { "LabelId", dbObj.ObjectId.Handle.Value },
                                { "EventType", eventType }
                            });
                        return false;
                    }

                    break;

                case "Unappended":
                    // Always allow unappend events - validation is handled in HandleLabelUnappendedAsync
                    return dbObj.ObjectId.IsValid;

                case "Reappended":
                    // Similar to unappend - validation is handled in HandleLabelReappendedAsync
                    return dbObj.ObjectId.IsValid;

                case "Erased":
                    // Allow erasure events - deletion should always be processed
                    return dbObj.ObjectId.IsValid;

                case "Goodbye":
                    // Allow goodbye events - final cleanup
                    return !dbObj.IsErased; // Don't process goodbye on already erased objects
            }

            return true;
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError(
                "LabelObjectEventMonitor.ShouldProcessLabelEvent",
                "Error checking object state for label event filtering", ex,
                new Dictionary<string, object>
                {
                    { "LabelId", dbObj?.ObjectId.Handle.ToString() ?? "null" },
                    { "EventType", eventType }
                });
            return false;
        }
    }

    #endregion

    #region Nested Classes

    /// <summary>
    /// The same instance is moved between the two maps by DeleteLabel and RestoreLabel, so changing
    /// its properties affects whichever map currently holds it.
    /// </summary>
    public class LabelInfo
    {
        public ObjectId EdgeId { get; set; }

        public ProcessType AttributeType { get; set; }
    }

    /// <summary>
    /// The five database notifications the monitor subscribes to; each work item carries one of
    /// them to pick its processing method.
    /// </summary>
    private enum LabelEventKind
    {
        Erased,
        Goodbye,
        Modified,
        Unappended,
        Reappended
    }

    #endregion
}
