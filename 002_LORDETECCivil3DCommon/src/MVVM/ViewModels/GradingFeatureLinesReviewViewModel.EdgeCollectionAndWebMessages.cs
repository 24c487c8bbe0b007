/*
 * Keeps the review view model's edge list in step with AutoCAD geometry and turns WebView messages
 * into review work. Edge wrappers are refreshed from the drawing, cloning and transforming
 * block-definition curves into world space where needed, and extension distances that now fall on
 * a refreshed endpoint are zeroed. Xref edges removed from the list are parked by ObjectId so that
 * UNDO/REDO notifications can put them back. Incoming JSON messages are screened against teardown
 * and autofix-busy state, then either become review interaction commands queued onto the UI
 * dispatcher or are handled directly. A single interlocked gate admits one autofix request at a
 * time, and any further request is dropped and traced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services.Xref;
using LORDETEC.Civil3D.Common.Wrappers;

using Microsoft.Web.WebView2.Core;

using Newtonsoft.Json;

using Commands.Production;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    #region Public Handling Methods

    /// <summary>
    /// Refreshes edge geometry from AutoCAD.
    /// </summary>
    private void RefreshEdgeGeometry(EdgeWrapperBase edge)
    {
        // An invalid or erased id cannot be opened, so the wrapper is left untouched and only the
        // state is logged; the null-conditional operators keep this log safe when edge itself is
        // null.
        if (edge == null || !edge.ObjectId.IsValid || edge.ObjectId.IsErased)
        {
            _logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry", "Edge is invalid or erased - cannot refresh", new Dictionary<string, object>
            {
                { "EdgeId", edge?.ObjectId.Handle.ToString() ?? "null" },
                { "IsValid", edge?.ObjectId.IsValid ?? false },
                { "IsErased", edge?.ObjectId.IsErased ?? true }
            });
            return;
        }

        try
        {
            // Store current values for comparison
            Point3dWrapper oldStartPoint = edge.StartPoint;
            // The old endpoints are kept only so the success log can show the before and after
            // values.
            Point3dWrapper oldEndPoint = edge.EndPoint;

            // Copies world endpoints into new Point3dWrapper instances, points the node positions
            // at those same instances, zeroes extension distances that now sit on an endpoint,
            // then copies arc or circle data; normalization must come after the endpoint update
            // because it compares against the new points.
            void UpdateFromCurve(Curve curve)
            {
                if (curve == null || curve.IsErased)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry", "Current curve is null or erased - cannot refresh geometry", new Dictionary<string, object>
                    {
                        { "EdgeId", edge.ObjectId.Handle.ToString() }
                    });
                    return;
                }

                // Update edge properties from AutoCAD
                Point3dWrapper updatedStartPoint = new Point3dWrapper(curve.StartPoint.X, curve.StartPoint.Y, curve.StartPoint.Z);
                Point3dWrapper updatedEndPoint = new Point3dWrapper(curve.EndPoint.X, curve.EndPoint.Y, curve.EndPoint.Z);

                edge.StartPoint = updatedStartPoint;
                edge.EndPoint = updatedEndPoint;

                // Update node positions
                if (edge.StartNode != null)
                {
                    edge.StartNode.OriginalPosition = updatedStartPoint;
                }

                if (edge.EndNode != null)
                {
                    edge.EndNode.OriginalPosition = updatedEndPoint;
                }

                // Example: an extension with ClosestDistance 5.0 whose intersection now lies on
                // the new start point, within tolerance, is set to 0.
                NormalizeExtensionInfoDistances(edge, updatedStartPoint, updatedEndPoint);

                // Update arc-specific properties if applicable
                if (edge is ArcEdgeWrapper arcEdge && curve is Arc arc)
                {
                    // In the block-insert branch these values come from the transformed clone, so
                    // center and angles are in world space.
                    arcEdge.Center = arc.Center;
                    arcEdge.Radius = arc.Radius;
                    arcEdge.StartAngle = arc.StartAngle;
                    arcEdge.EndAngle = arc.EndAngle;
                    arcEdge.StartParam = arc.StartParam;
                    arcEdge.EndParam = arc.EndParam;
                }
                else if (edge is CircleEdgeWrapper circleEdge && curve is Circle circle)
                {
                    circleEdge.Center = circle.Center;
                    circleEdge.Radius = circle.Radius;
                }

                _logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry", "Successfully refreshed edge geometry from AutoCAD", new Dictionary<string, object>
                {
                    { "EdgeId", edge.ObjectId.Handle.ToString() },
                    { "OldStartPoint", $"({oldStartPoint.X:F3}, {oldStartPoint.Y:F3}, {oldStartPoint.Z:F3})" },
                    { "NewStartPoint", $"({updatedStartPoint.X:F3}, {updatedStartPoint.Y:F3}, {updatedStartPoint.Z:F3})" },
                    { "OldEndPoint", $"({oldEndPoint.X:F3}, {oldEndPoint.Y:F3}, {oldEndPoint.Z:F3})" },
                    { "NewEndPoint", $"({updatedEndPoint.X:F3}, {updatedEndPoint.Y:F3}, {updatedEndPoint.Z:F3})" },
                });
            }

            // Refresh wrapper geometry from the active database. Entity geometry is world-space, but
            // commands such as Array update the block-definition copy of each inserted item. Clone and
            // transform only those shared entities instead of using the block-qualified DBObject directly.
            void RefreshFromDb(Transaction? tr)
            {
                // Without a transaction nothing can be read, so the wrapper keeps its current
                // geometry.
                if (tr == null)
                {
                    return;
                }

                // Any object that is not a Curve leaves the wrapper unchanged.
                Curve? curve = tr.GetObject(edge.ObjectId, OpenMode.ForRead) as Curve;
                if (curve == null)
                {
                    return;
                }

                // The owning block table record tells whether the curve lives in a layout (model
                // or paper space) or inside a block definition.
                BlockTableRecord? owner = (BlockTableRecord?)tr.GetObject(curve.BlockId, OpenMode.ForRead);
                bool ownedByLayout = owner != null && owner.IsLayout;
                // Only a curve that sits in a block definition is transformed; an edge flagged as
                // coming from a block insert whose curve is owned by a layout is already in world
                // space and is used as is, so it is never transformed twice.
                if (edge.IsGeometryFromBlockInsert && !ownedByLayout)
                {
                    using Curve worldCurve = (Curve)curve.Clone();
                    worldCurve.TransformBy(edge.BlockDefinitionToWorld);
                    UpdateFromCurve(worldCurve);
                }
                else
                {
                    UpdateFromCurve(curve);
                }
            }

            // An open top transaction is reused, so the refresh sees changes made earlier inside
            // that transaction.
            Document? doc = DocumentManager.ActiveDocument;

            // Get the current transaction from the active document
            Transaction? tr = doc?.Database?.TransactionManager?.TopTransaction;

            // If no transaction is open, start a read-only one
            if (tr == null)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry", "Opening owned read transaction for geometry refresh", new Dictionary<string, object>
                {
                    { "EdgeId", edge?.ObjectId.Handle.ToString() ?? "null" },
                    { "EdgeType", edge?.GetType().Name ?? "null" }
                });

                // The read-only transaction is started through TransactionContext and then fetched
                // again as TopTransaction; it ends when this using block exits, after the refresh
                // has finished.
                using (TransactionContext.StartReadOnlyTransaction(doc!, "ReviewManualEdgeRefresh"))
                {
                    tr = doc?.Database?.TransactionManager?.TopTransaction;
                    RefreshFromDb(tr);
                }
            }
            else
            {
                RefreshFromDb(tr);
            }
        }
        catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            // Non-critical exceptions are logged and swallowed; any wrapper fields assigned before
            // the failure keep their new values.
            _logger.LogError("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry", "Error refreshing edge geometry from AutoCAD", ex, new Dictionary<string, object>
            {
                { "EdgeId", edge?.ObjectId.Handle.ToString() ?? "null" },
                { "EdgeType", edge?.GetType().Name ?? "null" }
            });
        }
    }

    /// <summary>
    /// Zeroes extension distances whose closest intersection lies on a refreshed endpoint.
    /// </summary>
    private void NormalizeExtensionInfoDistances(EdgeWrapperBase edge, Point3dWrapper startPoint, Point3dWrapper endPoint)
    {
        // Null arguments are ignored, so callers need not check first.
        if (edge == null || startPoint == null || endPoint == null)
        {
            return;
        }

        // Ten extension categories are checked; a null list among them counts as zero in the
        // overload below.
        IEnumerable<List<ExtensionInfo>> extensionInfoSets = new[]
        {
            edge.EdgeOfPavementExtensionInfo,
            edge.RightOfWaysExtensionInfo,
            edge.SidewalkExtensionInfo,
            edge.CurbExtensionInfo,
            edge.PropertyLineExtensionInfo,
            edge.PondTopOfBankExtensionInfo,
            edge.LimitOfGradeExtensionInfo,
            edge.LimitOfExclusionExtensionInfo,
            edge.BasinExtensionInfo,
            edge.CLExtensionInfo
        };

        // The per-list counts are summed, and a log entry is written only when at least one
        // distance changed.
        int updatedEndpointExtensions = extensionInfoSets.Sum(list => NormalizeExtensionInfoDistances(list, startPoint, endPoint));
        if (updatedEndpointExtensions == 0)
        {
            return;
        }

        _logger.LogOperation("SimplifiedGradingReviewViewModel.NormalizeExtensionInfoDistances", "Normalized extension distances at refreshed endpoints", new Dictionary<string, object>
        {
            { "EdgeId", edge.ObjectId.Handle.ToString() },
            { "UpdatedCount", updatedEndpointExtensions }
        });
    }

    /// <summary>
    /// Returns how many entries in one list had their ClosestDistance set to zero.
    /// </summary>
    private int NormalizeExtensionInfoDistances(List<ExtensionInfo>? extensionInfos, Point3dWrapper startPoint, Point3dWrapper endPoint)
    {
        if (extensionInfos == null)
        {
            return 0;
        }

        int updatedCount = 0;
        // One tolerance serves both tests: "distance already zero" and "intersection coincides
        // with an endpoint".
        double tolerance = DocumentManager.GlobalEqualPointTolerance;
        var start = startPoint.GetAutocadPoint3d();
        var end = endPoint.GetAutocadPoint3d();

        foreach (var extensionInfo in extensionInfos)
        {
            var intersection = extensionInfo?.ClosestIntersection?.OriginalPosition;
            // Entries without an intersection point are skipped, as are entries already within
            // tolerance of zero, so they are not counted again.
            if (intersection == null || extensionInfo!.ClosestDistance <= tolerance)
            {
                continue;
            }

            var point = intersection.GetAutocadPoint3d();
            // Either endpoint counts. Example: with a tolerance of 0.01, an intersection 0.004
            // from the end point and a ClosestDistance of 3.2 gives ClosestDistance 0 and a count
            // of 1.
            if (point.DistanceTo(start) <= tolerance || point.DistanceTo(end) <= tolerance)
            {
                extensionInfo.ClosestDistance = 0;
                updatedCount++;
            }
        }

        return updatedCount;
    }

    /// <summary>
    /// Removes edge from collection.
    /// </summary>
    private void RemoveEdgeFromCollection(EdgeWrapperBase edge)
    {
        // Xref edges are remembered by ObjectId so that OnXrefCurveRestored can re-add them after
        // UNDO/REDO; a second removal of the same id overwrites the earlier entry.
        if (XrefAutofixUndoJournal.IsXrefDatabase(edge.ObjectId.Database))
        {
            _xrefEdgesErasedByAutofix[edge.ObjectId] = edge;
        }

        // Matching is by HandleId with ordinal comparison, and every entry sharing that handle is
        // removed, so duplicates go too.
        int removedCount = _gradingLotLines.RemoveAll(e => e is EdgeWrapperBase e2 && string.Equals(e2.HandleId, edge.HandleId, System.StringComparison.Ordinal));
        _logger.LogOperation("SimplifiedGradingReviewViewModel.RemoveEdgeFromCollection", "Removed edge from collection", new Dictionary<string, object>
        {
            { "EdgeId", edge.ObjectId.Handle.ToString() },
            { "RemovedCount", removedCount }
        });
    }

    /// <summary>
    /// Restores xref edges from the definition on UNDO/REDO
    /// </summary>
    private void OnXrefCurveRestored(object? sender, XrefCurveRestoredEventArgs e)
    {
        // Notifications that arrive during disposal or cleanup are ignored.
        if (_disposed || _isCleaningUp)
        {
            return;
        }

        // Lookup is by ObjectId, unlike add and remove, which match on HandleId.
        EdgeWrapperBase? edge = _gradingLotLines
            .OfType<EdgeWrapperBase>()
            .FirstOrDefault(ew => ew.ObjectId == e.CurveId);

        // A null definition curve means the curve was erased in the definition; removing the
        // wrapper also parks it again for an xref database, so a later REDO can bring it back.
        if (e.DefinitionCurve == null)
        {
            // Definition curve erased (e.g. UNDO of trim/cut) — remove the wrapper edge too
            if (edge != null)
            {
                RemoveEdgeFromCollection(edge);
            }

            return;
        }

        // UNDO/REDO can restore an xref edge that an autofix earlier erased; bring its wrapper back.
        if (edge == null
            && _xrefEdgesErasedByAutofix.TryGetValue(e.CurveId, out edge))
        {
            _xrefEdgesErasedByAutofix.Remove(e.CurveId);
            _gradingLotLines.Add(edge);
        }

        if (edge == null)
        {
            return;
        }

        // Geometry is rebuilt from the definition curve using the edge's own block-to-world
        // transform.
        CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(edge, e.DefinitionCurve, edge.BlockDefinitionToWorld);
        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnXrefCurveRestored", "Xref edge follows UNDO/REDO", new Dictionary<string, object>
        {
            { "EdgeId", edge.HandleId }
        });
    }

    /// <summary>
    /// Adds edge to collection.
    /// </summary>
    private void AddEdgeToCollection(EdgeWrapperBase edge)
    {
        // Duplicates are detected by HandleId with ordinal comparison, and a duplicate add does
        // nothing and writes no log.
        bool alreadyPresent = _gradingLotLines.Any(e => e is EdgeWrapperBase e2 &&
            string.Equals(e2.HandleId, edge.HandleId, System.StringComparison.Ordinal));

        if (!alreadyPresent)
        {
            // Geometry is refreshed before the add, so the list never receives the wrapper with
            // its old coordinates.
            RefreshEdgeGeometry(edge);
            _gradingLotLines.Add(edge);
            _logger.LogOperation("SimplifiedGradingReviewViewModel.AddEdgeToCollection", "Added edge to collection with refreshed geometry", new Dictionary<string, object>
            {
                { "EdgeId", edge.ObjectId.Handle.ToString() },
                { "CollectionSize", _gradingLotLines.Count }
            });
        }
    }

    /// <summary>
    /// Handles incoming web messages from the host application.
    /// </summary>
    public override void ProcessWebMessageFromHost(string message)
    {
        // Blank messages are ignored before any JSON parsing.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var eventData = JsonConvert.DeserializeObject<EventData>(message);
        if (eventData == null)
        {
            return;
        }

        // The ignore check runs before the "received" trace, so a dropped message leaves only the
        // "ignored" event; when autofix is busy, ShouldIgnoreReviewWebMessage also records its own
        // rejection event.
        if (ShouldIgnoreReviewWebMessage(eventData.Type))
        {
            RecordAutofixUiTraceEvent(
                null,
                "review_web_message_ignored",
                "review_interaction",
                reason: "teardown_or_disposed",
                details: new Dictionary<string, object?>
                {
                    ["event_type"] = eventData.Type ?? string.Empty,
                    ["disposed"] = _disposed,
                    ["is_cleaning_up"] = _isCleaningUp,
                    ["entire_panel_closed"] = GradingStateManager.EntirePanelClosed,
                    ["review_teardown_in_progress"] = ZoomHelpers.IsReviewTeardownInProgress,
                    ["document_close_or_shutdown_in_progress"] = DocumentManager.IsDocumentCloseOrShutdownInProgress
                });
            return;
        }

        // Trace every web message received from the WebView with its payload type.
        RecordAutofixUiTraceEvent(
            null,
            "review_web_message_received",
            "review_interaction",
            reason: "received",
            details: new Dictionary<string, object?>
            {
                ["event_type"] = eventData.Type ?? string.Empty,
                ["has_object_payload"] = eventData.Object != null,
                ["has_value_payload"] = eventData.Value
            });

        // The six interaction types (Focus, AutoFix, Dismiss, DismissAll, AutoFixAll,
        // UpdateIssueOrder) take the queued path and never reach the switch below.
        if (TryCreateReviewInteractionCommand(eventData, out ReviewInteractionCommand? reviewInteractionCommand))
        {
            LogQueuedReviewInteractionCommand(reviewInteractionCommand!);
            QueueReviewInteractionCommand(reviewInteractionCommand!);
            return;
        }

        // The remaining types are matched with exact case here, while ShouldIgnoreReviewWebMessage
        // compares Close and Clear2DReview ignoring case.
        switch (eventData.Type)
        {
            case "Reprocess":
                OnReprocessErrors(eventData.Value);
                break;
            case "Submit":
                // OnSubmitAsync starts running at this call; only the returned task is handed to
                // QueueBackgroundTask.
                QueueBackgroundTask(OnSubmitAsync(eventData.Object), "OnSubmit");
                break;
            case "SetAutoFocus":
                OnSetAutoFocus(eventData.Value);
                break;
            case "Close":
                // Close runs synchronously through the window-close handler, with null sender and
                // arguments.
                OnWindowCloseRequested(null, null);
                break;
            case "Clear2DReview":
                // Explicit non-submission exit from the 2D review overlay.
                QueueBackgroundTask(RunWindowCloseCleanupAsync(),
                    "Clear2DReview.WindowCloseCleanup");
                break;
            default:
                // Any other type only unfocuses the current element.
                UnfocusElement("ProcessWebMessageFromHost.Default");
                break;
        }
    }

    /// <summary>
    /// True when a web message arrived after the review panel began tearing down or finished cleanup.
    /// </summary>
    private bool ShouldIgnoreReviewWebMessage(string? eventType)
    {
        // Disposal or document shutdown blocks every message, Close included.
        if (_disposed ||
            DocumentManager.IsDocumentCloseOrShutdownInProgress)
        {
            return true;
        }

        // A busy autofix rejects every message type, Close and Clear2DReview included, and records
        // why.
        if (IsAutofixInteractionBusy)
        {
            RecordAutofixInteractionRejected(eventType);
            return true;
        }

        bool closeOrClearRequest =
            string.Equals(eventType, "Close", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eventType, "Clear2DReview", System.StringComparison.OrdinalIgnoreCase);

        // Close and Clear2DReview still pass once the panel is closed, unless cleanup or teardown
        // is already running. Example: EntirePanelClosed true, Close, not cleaning up, gives
        // false, so the message is processed.
        if (closeOrClearRequest && !_isCleaningUp && !ZoomHelpers.IsReviewTeardownInProgress)
        {
            return false;
        }

        return _isCleaningUp ||
               ZoomHelpers.IsReviewTeardownInProgress ||
               GradingStateManager.EntirePanelClosed;
    }

    /// <summary>
    /// Emits a compact observability event when a WebView interaction is intentionally
    /// rejected while a non-reentrant autofix boundary is still running.
    /// </summary>
    internal void RecordAutofixInteractionRejected(string? eventType)
    {
        // The session id is read once, so the event is tied to the session that was active when
        // the rejection happened.
        string? traceSessionId = _activeAutofixTraceSessionId;
        RecordAutofixUiTraceEvent(
            traceSessionId,
            "review_event_ignored",
            "review_interaction",
            reason: "autofix_busy",
            details: new Dictionary<string, object?>
            {
                ["event_type"] = eventType ?? string.Empty,
                ["autofix_request_reserved"] = Volatile.Read(ref _autofixRequestGate) != 0,
                ["autofix_session_busy"] = IsAutofixSessionBusy()
            });
    }

    /// <summary>
    /// True while review clicks, hovers, keyboard input, or command dispatch must wait.
    /// </summary>
    internal bool IsAutofixInteractionBusy =>
        Volatile.Read(ref _autofixRequestGate) != 0 || IsAutofixSessionBusy();

    /// <summary>
    /// True once the review panel is tearing down, closed or disposed, so late WebView
    /// messages cannot act on it.
    /// </summary>
    internal bool IsReviewInteractionBlocked =>
        _disposed ||
        _isCleaningUp ||
        ZoomHelpers.IsReviewTeardownInProgress ||
        GradingStateManager.EntirePanelClosed ||
        DocumentManager.IsDocumentCloseOrShutdownInProgress;

    /// <summary>
    /// Maps the six interaction strings with exact case onto command types; a null Type becomes an
    /// empty string and returns false, as does any other string.
    /// </summary>
    private static bool TryCreateReviewInteractionCommand(EventData eventData, out ReviewInteractionCommand? command)
    {
        command = null;
        if (eventData == null)
        {
            return false;
        }

        ReviewInteractionCommandType commandType;
        switch (eventData.Type ?? string.Empty)
        {
            case "Focus":
                commandType = ReviewInteractionCommandType.Focus;
                break;
            case "AutoFix":
                commandType = ReviewInteractionCommandType.AutoFix;
                break;
            case "Dismiss":
                commandType = ReviewInteractionCommandType.Dismiss;
                break;
            case "DismissAll":
                commandType = ReviewInteractionCommandType.DismissAll;
                break;
            case "AutoFixAll":
                commandType = ReviewInteractionCommandType.AutoFixAll;
                break;
            case "UpdateIssueOrder":
                commandType = ReviewInteractionCommandType.UpdateIssueOrder;
                break;
            default:
                return false;
        }

        // The payload object is passed through unparsed; handlers deserialize it later.
        command = new ReviewInteractionCommand(commandType, eventData.Object);
        return true;
    }

    private void LogQueuedReviewInteractionCommand(ReviewInteractionCommand command)
    {
        if (command == null)
        {
            return;
        }

        // Only Focus, AutoFix and Dismiss start a focus-flow trace; the bulk and reorder commands
        // are queued without one.
        if (command.Type is ReviewInteractionCommandType.Focus or ReviewInteractionCommandType.AutoFix or ReviewInteractionCommandType.Dismiss)
        {
            LogFocusFlow(BeginFocusFlow($"WebMessage.{command.EventName}"), "WebMessage.Queued", $"Queued {command.EventName} event from WebView", BuildFocusFlowSnapshot(null, command.EventName));
        }
    }

    private void QueueReviewInteractionCommand(ReviewInteractionCommand command)
    {
        if (command == null)
        {
            return;
        }

        var detailsEventName = command?.EventName ?? "unknown";
        var payload = command?.Payload;

        // The blocked state is checked first and records its own reason; the autofix-busy check
        // follows and then the gate.
        if (IsReviewInteractionBlocked)
        {
            RecordAutofixUiTraceEvent(
                _activeAutofixTraceSessionId,
                "review_event_ignored",
                "review_interaction",
                reason: _disposed ? "disposed" : "teardown_or_closed",
                details: new Dictionary<string, object?>
                {
                    ["event_type"] = detailsEventName ?? string.Empty,
                    ["payload_type"] = payload?.GetType().Name ?? "null",
                    ["disposed"] = _disposed,
                    ["is_cleaning_up"] = _isCleaningUp,
                    ["entire_panel_closed"] = GradingStateManager.EntirePanelClosed,
                    ["review_teardown_in_progress"] = ZoomHelpers.IsReviewTeardownInProgress,
                    ["document_close_or_shutdown_in_progress"] = DocumentManager.IsDocumentCloseOrShutdownInProgress
                });
            return;
        }

        if (IsAutofixInteractionBusy)
        {
            RecordAutofixInteractionRejected(detailsEventName);
            return;
        }

        // Only the two autofix types take the gate; Focus, Dismiss and the rest queue without it.
        // The busy check above already read the gate, but CompareExchange can still lose to a
        // request that reserved it after that read.
        if (command.Type == ReviewInteractionCommandType.AutoFix || command.Type == ReviewInteractionCommandType.AutoFixAll)
        {
            if (!TryReserveAutofixRequestSlot(payload))
            {
                return;
            }
        }

        // The pending counter is raised before the command is dispatched, and the trace records it
        // along with the current semaphore count.
        int pendingCount = Interlocked.Increment(ref _pendingReviewInteractionCount);
        var details = new Dictionary<string, object?>
        {
            ["event_type"] = detailsEventName ?? string.Empty,
            ["payload_type"] = payload?.GetType().Name ?? "null",
            ["pending_review_event_count"] = pendingCount,
            ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
        };
        RecordAutofixUiTraceEvent(null, "review_event_queued", "review_interaction", reason: "queued", details: details);
        // DispatchReviewInteractionCommandAsync runs at this call and posts the work;
        // QueueBackgroundTask receives the task that completes when the handler does.
        QueueBackgroundTask(DispatchReviewInteractionCommandAsync(command), $"ReviewInteraction.{detailsEventName}");
    }

    /// <summary>
    /// Marshals each review command onto the owning UI dispatcher and completes once its
    /// handler has finished, so the next event is not scheduled before then.
    /// Runs inline when no usable UI dispatcher is available.
    /// </summary>
    private Task DispatchReviewInteractionCommandAsync(ReviewInteractionCommand command)
    {
        if (command == null)
        {
            return Task.CompletedTask;
        }

        // The dispatcher captured as owner is preferred; the application dispatcher is the
        // fallback.
        Dispatcher? dispatcher = _owningUiDispatcher ?? System.Windows.Application.Current?.Dispatcher;

        // With no dispatcher, or one that is shutting down, the handler runs on the calling thread
        // and its task is returned directly.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return HandleReviewInteractionCommandAsync(command);
        }

        // RunContinuationsAsynchronously keeps code awaiting this task from running inline inside
        // TrySetResult on the dispatcher thread.
        var completionSource = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // An async lambda used as an Action cannot be awaited by BeginInvoke, so every outcome is
        // routed into completionSource; a critical exception is not caught and never reaches the
        // task.
        Action dispatchAction = async () =>
        {
            try
            {
                // The panel can close between queueing and running; a blocked command then
                // completes normally without running.
                if (IsReviewInteractionBlocked)
                {
                    completionSource.TrySetResult(null);
                    return;
                }

                // After this await the code may continue off the dispatcher, which is fine because
                // only the completion call follows.
                await HandleReviewInteractionCommandAsync(command).ConfigureAwait(false);
                completionSource.TrySetResult(null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation yields a canceled task rather than a faulted one.
                completionSource.TrySetCanceled();
            }
            catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
            {
                completionSource.TrySetException(exception);
            }
        };

        try
        {
            // Background priority runs the command after pending input and render work already on
            // the dispatcher.
            dispatcher.BeginInvoke(dispatchAction, DispatcherPriority.Background);
        }
        catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
        {
            // If posting fails, the action never runs and the returned task is faulted with that
            // exception.
            completionSource.TrySetException(exception);
        }

        return completionSource.Task;
    }

    /// <summary>
    /// Autofix changes AutoCAD geometry by trim/extend, then republishes the complete
    /// issue/preview/CAD-focus state. One active slot is enough: extra clicks/messages are
    /// dropped while that boundary is unwinding instead of queueing repeated expensive work.
    /// </summary>
    private bool TryReserveAutofixRequestSlot(object? eventPayload)
    {
        // An atomic 0-to-1 swap; only the caller that finds 0 gets the slot, and every later
        // caller is dropped until the gate returns to 0.
        if (Interlocked.CompareExchange(ref _autofixRequestGate, 1, 0) == 0)
        {
            return true;
        }

        // A dropped request's payload is parsed only to put issue and flag ids into the logs and
        // trace.
        var activeIssue = TryDeserializeReviewIssue(eventPayload);
        string requestedIssueId = activeIssue?.IssueId ?? "unknown";
        int traceToken = BeginFocusFlow("ReviewInteraction.AutoFixDropped");
        LogFocusFlow(traceToken, "ReviewInteraction.Drop", "Dropping autofix request while another autofix is active or queued", BuildFocusFlowSnapshot(null, "AutoFix", null, requestedIssueId, _currentFocusedIssueId));
        _logger.LogOperation("SimplifiedGradingReviewViewModel.QueueReviewInteractionCommand", "Dropping autofix request while another autofix is active or queued", new Dictionary<string, object>
        {
            { "RequestedIssueId", requestedIssueId },
            { "RequestedFlagId", activeIssue?.FlagId ?? "unknown" },
            { "CurrentFocusedIssueId", _currentFocusedIssueId ?? "none" },
            { "TrimExtendInProgress", _trimExtendAutofixInProgress },
            { "AutofixPublishBatchDepth", Volatile.Read(ref _autofixPublishBatchDepth) },
            { "ReviewDispatchCounter", Volatile.Read(ref _reviewEventDispatchCounter) }
        });
        RecordAutofixUiTraceEvent(
            _activeAutofixTraceSessionId,
            "autofix_request_ignored",
            "autofix",
            reason: "dropped",
            details: new Dictionary<string, object?>
            {
                ["reason"] = "autofix_already_active_or_queued",
                ["requested_issue_id"] = requestedIssueId,
                ["requested_flag_id"] = activeIssue?.FlagId ?? string.Empty,
                ["current_focused_issue_id"] = _currentFocusedIssueId ?? string.Empty
            });
        return false;
    }

    /// <summary>
    /// Only a non-blank string payload is parsed; any other payload type, and any malformed JSON,
    /// yields null instead of an exception.
    /// </summary>
    private static GradingElementPreparationStatus? TryDeserializeReviewIssue(object? eventPayload)
    {
        if (eventPayload is not string serializedIssue || string.IsNullOrWhiteSpace(serializedIssue))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<GradingElementPreparationStatus>(serializedIssue);
        }
        catch (JsonException)
        {
            return null;
        }
    }
    #endregion
}
