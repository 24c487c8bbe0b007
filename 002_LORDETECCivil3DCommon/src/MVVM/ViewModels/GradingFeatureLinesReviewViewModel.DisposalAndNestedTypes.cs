/*
 * Tears down the review view model along three paths and wires per-edge event monitoring on the
 * lot lines, plus small result types used elsewhere in the class. When the document closes,
 * RunDocumentCloseReferenceCleanup only drops managed references and CLR subscriptions and touches
 * no CAD object. Before the window closes or the review state is replaced, the managed flags are
 * cleared with edge events unhooked. Dispose then removes edge events, issue and window
 * subscriptions, the cleanup timer, the WebView host object and the flag manager, each in its own
 * try/catch so one failure does not stop the rest. All paths share _disposed, _isCleaningUp,
 * _gradingLotLines, _flagManager and _issueStateManager, and the document-close path sets
 * _disposed so a later Dispose returns at once.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Commands.Production;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// View navigation command names. The OrdinalIgnoreCase comparer makes "zoom", "Zoom" and
        /// "ZOOM" all match the same entry.
        /// </summary>
        private static readonly HashSet<string> ManualCadViewNavigationCommands =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ZOOM", "PAN", "3DORBIT", "ORBIT", "DVIEW", "VPOINT", "VIEW", "NAVVCUBE"
            };

        /// <summary>
        /// Static readonly, so these two durations are shared by every instance of the view model
        /// rather than set per review.
        /// </summary>
        private static readonly TimeSpan FLAG_RESTORATION_WINDOW = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan EVENT_THROTTLE_WINDOW = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Keyed by each command's CommandParameter. Every entry builds the command twice: one
        /// instance only supplies the key and the other is stored. If two commands return the same
        /// CommandParameter, the collection initializer's Add throws while the type initializes,
        /// and the whole class becomes unusable.
        /// </summary>
        private static readonly Dictionary<string, BaseCommand> CommandInstances = new Dictionary<string, BaseCommand>
        {
            { new CheckOverlapsCommand().CommandParameter, new CheckOverlapsCommand() },
            { new CheckNodesCommand().CommandParameter, new CheckNodesCommand() },
            { new CheckFeatureLinesCommand().CommandParameter, new CheckFeatureLinesCommand() },
            { new CheckExtensionsElevationsCommand().CommandParameter, new CheckExtensionsElevationsCommand() },
            { new GradingFeatureLines2DWorkCommand().CommandParameter, new GradingFeatureLines2DWorkCommand() },
            { new GradingFeatureLines3DWorkCommand().CommandParameter, new GradingFeatureLines3DWorkCommand() },
            { new LotBlockGradingCommand().CommandParameter, new LotBlockGradingCommand() }
        };

        /// <summary>
        /// Releases managed state without reaching AutoCAD objects, for use after the document has
        /// gone away. With disposeIfWizard true it also clears the static wizard slot, but only
        /// when that slot still points at this instance. It marks the instance disposed whether or
        /// not the body succeeds.
        /// </summary>
        private void RunDocumentCloseReferenceCleanup(bool disposeIfWizard)
        {
            try
            {
                // Pending autofocus and viewer-refresh work is cancelled before any reference
                // below is dropped, so queued work is stopped first.
                CancelDeferredAutofocusQuietWaitCancellation();
                CancelTrimExtendAutofocusDelayCancellation();
                CancelTrimExtendViewerRefreshWorkerCancellation();
                AbortPendingViewerRefreshDispatcherOperation("document-close");

                // Detach CLR subscriptions only — do not access any AutoCAD-owned object.
                UnsubscribeFromEdgeEvents();
                LORDETEC.Civil3D.Common.Handlers.LabelObjectEventMonitor.ClearAllTracking();
                _labelManager.ClearReferencesAfterDocumentClose();
                _flagManager.ClearReferencesAfterDocumentClose();

                if (_issueStateManager != null)
                {
                    // Unsubscribing before ClearAllIssues means any IssueStateChanged raised by
                    // the clear no longer reaches OnIssueStateChanged on this instance.
                    _issueStateManager.IssueStateChanged -= OnIssueStateChanged;
                    _issueStateManager.ClearAllIssues();
                }

                // The pattern match covers both a null _webView and a DataContext of another type;
                // in either case there is nothing to detach.
                if (_webView?.DataContext is WebView2ViewModel viewModel)
                    viewModel.WindowClosing -= OnWindowCloseRequested;

                // Drop collection reference — do NOT call RemoveEvents() on the wrappers.
                _gradingLotLines?.Clear();
                _currentFocusedIssueId = null;
                _focusedFlagObjectId = ObjectId.Null;

                // Leaves the slot alone when a different review view model has since been
                // registered there.
                if (disposeIfWizard && GradingStateManager.Wizard2DReviewViewModel == this)
                    GradingStateManager.Wizard2DReviewViewModel = null;

                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                    "Document close cleanup released managed references without CAD access", null);
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                    "Document close reference cleanup failed", ex, null);
            }
            finally
            {
                // Set in finally so a later Dispose call stops at its first check even when the
                // cleanup above threw, and the CAD-touching Dispose steps never run after a
                // document close.
                _disposed = true;
            }
        }

        /// <summary>
        /// Flag cleanup before the window closes. _isCleaningUp is set and edge events are unhooked
        /// before anything is cleared, and the flag is not reset on any path in this method.
        /// </summary>
        private void ClearManagedFlagsBeforeWindowClose()
        {
            try
            {
                _isCleaningUp = true;

                UnsubscribeFromEdgeEvents();

                var stats = _flagManager.GetStats();
                // A zero or negative total means there is nothing to clear, so the method logs and
                // returns without calling ClearAllFlagsInline.
                if (stats.totalFlags <= 0)
                {
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                        "No managed flags to clear before dispose",
                        new Dictionary<string, object>
                        {
                            { "TotalFlags", stats.totalFlags }
                        });
                    return;
                }

                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                    "Clearing managed flags before dispose",
                    new Dictionary<string, object>
                    {
                        { "TotalFlags", stats.totalFlags },
                        { "ValidFlags", stats.validFlags }
                    });

                // Passing null to ClearAllFlagsInline is the only way this method calls it. The
                // return value is the count that was actually cleared, which can differ from
                // stats.totalFlags when some flags are no longer valid.
                var cleared = _flagManager.ClearAllFlagsInline(null);
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                    "Cleared managed flags before dispose",
                    new Dictionary<string, object>
                    {
                        { "TotalFlags", stats.totalFlags },
                        { "ClearedFlags", cleared }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                    "Error clearing managed flags before dispose", ex, null);
            }
        }

        /// <summary>
        /// Same order as the window-close variant (set _isCleaningUp, unhook edge events, check
        /// stats, clear inline), but it is internal and logs once after clearing. The log text
        /// notes that handlers are suppressed because the unhook runs before the clear.
        /// </summary>
        internal void ClearManagedFlagsBeforeReplacement()
        {
            try
            {
                _isCleaningUp = true;

                UnsubscribeFromEdgeEvents();

                // GetStats is read before clearing so the log can compare total and valid counts
                // with the number actually cleared.
                var stats = _flagManager.GetStats();
                if (stats.totalFlags <= 0)
                {
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.ClearManagedFlagsBeforeReplacement",
                        "No managed flags to clear before replacing review state",
                        new Dictionary<string, object>
                        {
                            { "TotalFlags", stats.totalFlags }
                        });
                    return;
                }

                var cleared = _flagManager.ClearAllFlagsInline(null);
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.ClearManagedFlagsBeforeReplacement",
                    "Cleared managed flags before replacing review state with event handlers suppressed",
                    new Dictionary<string, object>
                    {
                        { "TotalFlags", stats.totalFlags },
                        { "ValidFlags", stats.validFlags },
                        { "ClearedFlags", cleared }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.ClearManagedFlagsBeforeReplacement",
                    "Error clearing managed flags before replacing review state", ex, null);
            }
        }

        /// <summary>
        /// Clean up events for lot lines when the 2D review modal closes
        /// </summary>
        private void CleanupLotLinesEvents()
        {
            // Errors on one lot line are caught per item, so one failing RemoveEvents neither
            // stops the loop nor keeps context.Complete from running.
            try
            {
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.CleanupLotLinesEvents",
                    "Starting cleanup of lot line events when modal closes",
                    new Dictionary<string, object>
                    {
                        { "GradingLotLinesCount", _gradingLotLines?.Count ?? 0 }
                    });

                if (_gradingLotLines != null)
                {
                    // The transaction is opened on whichever document is active at call time. If
                    // StartTransaction throws, the outer catch logs it and no events are removed.
                    using (var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CleanupLotLinesEvents"))
                    {
                        // Cast, unlike OfType in SetupEdgeEvents, throws on an item that is not an
                        // EdgeWrapperBase. That exception escapes the per-item catch, leaves the
                        // transaction uncompleted and lands in the outer catch.
                        foreach (var lotLine in _gradingLotLines.Cast<EdgeWrapperBase>())
                        {
                            try
                            {
                                lotLine.RemoveEvents();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError("GradingFeatureLinesReviewViewModel.CleanupLotLinesEvents",
                                    "Error removing events from lot line", ex,
                                    new Dictionary<string, object>
                                    {
                                        { "LotLineId", lotLine.ObjectId.Handle.ToString() }
                                    });
                            }
                        }

                        context.Complete();
                    }
                }

                _logger.LogOperation("GradingFeatureLinesReviewViewModel.CleanupLotLinesEvents",
                    "Completed cleanup of lot line events", null);
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.CleanupLotLinesEvents",
                    "Error during lot line events cleanup", ex, null);
            }
        }

        /// <summary>
        /// NavigationCompleted handler that gives the page script the serialized issues under the
        /// LOTLINETYPE name. The _hosted guard makes this run at most once per instance, even when
        /// navigation completes again.
        /// </summary>
        private void AddHostingObjects(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_hosted)
                return;

            // Serialization happens before the WebView checks, so it runs even when nothing ends
            // up hosted. A null result is logged as length 0.
            var json = SerializeIssues();
            _logger.LogOperation("SimplifiedGradingReviewViewModel.AddHostingObjects",
                "Adding host object to WebView script",
                new Dictionary<string, object>
                {
                    { "JsonLength", json?.Length ?? 0 },
                    { "WebViewNotNull", _webView != null },
                    { "CoreWebView2NotNull", _webView?.CoreWebView2 != null }
                });

            if (_webView != null && _webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.AddHostObjectToScript(LOTLINETYPE, new LotLinesTypeHost(json, null));
            }

            // Set even when CoreWebView2 was null and nothing was added, so a later navigation
            // will not retry hosting.
            _hosted = true;
        }

        /// <summary>
        /// Ignores sender and arguments, which lets Dispose call it with null args. It does not
        /// reset _hosted.
        /// </summary>
        private void RemoveHostingObjects(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_webView != null && _webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.RemoveHostObjectFromScript(LOTLINETYPE);
            }
        }

        /// <summary>
        /// Idempotent: _disposed is set before any cleanup, so a repeated or re-entrant call
        /// returns at once. Each step has its own try/catch and logs its error, so later steps
        /// still run, and base.Dispose comes last.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            // The same cancellations as the document-close path, done first so queued autofocus or
            // refresh work is stopped before teardown.
            CancelDeferredAutofocusQuietWaitCancellation();
            CancelTrimExtendAutofocusDelayCancellation();
            CancelTrimExtendViewerRefreshWorkerCancellation();
            AbortPendingViewerRefreshDispatcherOperation("dispose");

            _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose",
                "Starting disposal process",
                new Dictionary<string, object>
                {
                    { "EventsSubscribed", _eventsSubscribed },
                    { "HasIssueStateManager", _issueStateManager != null },
                    { "HasWebView", _webView != null }
                });

            try
            {
                // Processing is suspended under the reason "review-dispose" while tracking and
                // per-edge events are removed. The using block ends the suspension even if either
                // call throws.
                using (EdgeEventMonitor.SuspendProcessing("review-dispose"))
                {
                    LabelObjectEventMonitor.ClearAllTracking();
                    CleanupEdgeEvents();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error during edge cleanup", ex, null);
            }

            try
            {
                // Runs after the per-edge RemoveEvents calls and in a separate try block, so a
                // failure in edge cleanup does not skip it.
                UnsubscribeFromEdgeEvents();
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error during event unsubscription", ex, null);
            }

            try
            {
                if (_issueStateManager != null)
                {
                    _issueStateManager.IssueStateChanged -= OnIssueStateChanged;
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose",
                        "Unsubscribed from IssueStateManager events", null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose",
                    "Error unsubscribing from IssueStateManager events", ex, null);
            }

            try
            {
                if (_webView?.DataContext is WebView2ViewModel viewModel)
                {
                    viewModel.WindowClosing -= OnWindowCloseRequested;
                    _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose",
                        "Unsubscribed from WindowClosing event", null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose",
                    "Error unsubscribing from WindowClosing event", ex, null);
            }

            try
            {
                // Null-conditional calls make both steps no-ops when no timer was created. The
                // timer is stopped before it is disposed.
                _cleanupTimer?.Stop();
                _cleanupTimer?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error disposing cleanup timer", ex, null);
            }

            try
            {
                // The host object is removed only while the WebView is still alive.
                if (!IsWebViewDisposed(_webView))
                    RemoveHostingObjects(_webView, null);
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error removing hosting objects", ex, null);
            }

            try
            {
                // OnIssueStateChanged was detached in an earlier step, so clearing issues here
                // does not call back into this instance.
                _issueStateManager?.ClearAllIssues();
                _currentFocusedIssueId = null;
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error clearing issue state manager", ex, null);
            }

            try
            {
                // The flag manager is disposed directly and its flags are not cleared first.
                // Clearing them is left to the ClearManagedFlags methods, which run separately
                // from Dispose.
                _flagManager?.Dispose();
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose", "Flag manager disposed successfully", null);
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error disposing flag manager", ex, null);
            }

            try
            {
                // Uses whichever document is active at dispose time.
                AutofixTraceService.FlushForDocument(DocumentManager.ActiveDocument);
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Dispose", "Error flushing autofix trace summary", ex, null);
            }

            base.Dispose();
            _logger.LogOperation("GradingFeatureLinesReviewViewModel.Dispose", "Disposal process completed", null);
        }

        /// <summary>
        /// Registers events on every EdgeWrapperBase in _gradingLotLines. _gradingLotLines must not
        /// be null, because the first log dereferences it before any check. OfType silently skips
        /// items of other types, and a failure on one edge is logged while the rest continue.
        /// </summary>
        private void SetupEdgeEvents()
        {
            void RegisterEdgesForReview()
            {
                foreach (var edge in _gradingLotLines.OfType<EdgeWrapperBase>())
                {
                    try
                    {
                        edge.SetupEvents();
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                            "Successfully set up events for edge",
                            new Dictionary<string, object>
                            {
                                { "EdgeId", edge.ObjectId.Handle.ToString() },
                                { "EdgeType", edge.GetType().Name },
                                { "LayerName", edge.LayerName }
                            });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                            "Error setting up events for edge", ex,
                            new Dictionary<string, object>
                            {
                                { "EdgeId", edge.ObjectId.Handle.ToString() ?? "null" },
                                { "EdgeType", edge.GetType().Name },
                                { "LayerName", edge.LayerName ?? "null" }
                            });
                    }
                }
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                "Setting up event monitoring for all edges",
                new Dictionary<string, object>
                {
                    { "TotalEdges", _gradingLotLines.Count },
                    { "EdgeTypes", string.Join(", ", _gradingLotLines.Select(e => e.GetType().Name).Distinct()) }
                });

            var document = DocumentManager.ActiveDocument;
            // With no active document or database, it warns and returns, and no edge gets events.
            if (document?.Database == null)
            {
                _logger.LogWarning("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                    "Skipping review edge event setup because no active document/database is available",
                    new Dictionary<string, object>
                    {
                        { "TotalEdges", _gradingLotLines.Count },
                        { "ProcessType", _currentProcessType.ToString() }
                    });
                return;
            }

            // Reuses an open top transaction and leaves committing to its owner. Otherwise it
            // opens its own and completes it only after every edge has been tried. For example,
            // called from inside a caller's transaction, no second transaction is started here.
            if (document.Database.TransactionManager.TopTransaction != null)
            {
                RegisterEdgesForReview();
            }
            else
            {
                using (var context = TransactionContext.StartTransaction(document, "SetupEdgeEvents"))
                {
                    RegisterEdgesForReview();
                    context.Complete();
                }
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.SetupEdgeEvents",
                "Completed setting up event monitoring for all edges", null);
        }

        /// <summary>
        /// Removes events from each lot line without opening a transaction of its own. A null
        /// collection returns quietly. Cast throws on an item of another type, and that error is
        /// not caught per edge, so it reaches the caller. In Dispose, the caller's catch logs it.
        /// </summary>
        private void CleanupEdgeEvents()
        {
            if (_gradingLotLines == null)
                return;

            _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupEdgeEvents",
                "Cleaning up event monitoring for all edges",
                new Dictionary<string, object>
                {
                    { "TotalEdges", _gradingLotLines.Count },
                    { "Disposed", _disposed }
                });

            // Per-edge errors are logged with the edge handle and type, and the loop continues.
            foreach (var edge in _gradingLotLines.Cast<EdgeWrapperBase>())
            {
                try
                {
                    edge.RemoveEvents();
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupEdgeEvents",
                        "Successfully cleaned up events for edge",
                        new Dictionary<string, object>
                        {
                            { "EdgeId", edge.ObjectId.Handle.ToString() },
                            { "EdgeType", edge.GetType().Name }
                        });
                }
                catch (Exception ex)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.CleanupEdgeEvents",
                        "Error cleaning up events for edge", ex,
                        new Dictionary<string, object>
                        {
                            { "EdgeId", edge.ObjectId.Handle.ToString() ?? "null" },
                            { "EdgeType", edge.GetType().Name }
                        });
                }
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupEdgeEvents",
                "Completed cleaning up event monitoring for all edges", null);
        }

        /// <summary>
        /// Immutable pair: an OperationResult with the tip point that goes with it. Both are fixed
        /// at construction.
        /// </summary>
        private sealed class ResolvedNodeResult
        {
            public ResolvedNodeResult(OperationResult result, Point3dWrapper nakedTip)
            {
                Result = result;
                NakedTip = nakedTip;
            }

            public OperationResult Result { get; }

            public Point3dWrapper NakedTip { get; }
        }

        /// <summary>
        /// CandidateEdgeCount is settable, while the two lists are created with the object, so
        /// callers add to them and never find them null.
        /// </summary>
        private sealed class ManualCadCommandReconcileResult
        {
            public int CandidateEdgeCount { get; set; }

            public List<ManualCadCommandChangedEdge> ChangedEdges { get; } = new List<ManualCadCommandChangedEdge>();

            public List<EdgeWrapperBase> DeletedEdges { get; } = new List<EdgeWrapperBase>();
        }

        /// <summary>
        /// Records an edge's endpoints before and after a change, so both positions are kept side
        /// by side.
        /// </summary>
        private sealed class ManualCadCommandChangedEdge
        {
            public EdgeWrapperBase Edge { get; set; }

            public Point3dWrapper OriginalStartPoint { get; set; }

            public Point3dWrapper OriginalEndPoint { get; set; }

            public Point3dWrapper NewStartPoint { get; set; }

            public Point3dWrapper NewEndPoint { get; set; }
        }

        /// <summary>
        /// Success leaves Exception null and Fault sets it. Metadata stays null when the caller
        /// passes none, so readers must allow for that.
        /// </summary>
        private sealed class AutofixExecutionResult
        {
            public string Outcome { get; set; }

            public Dictionary<string, object> Metadata { get; set; }

            public Exception Exception { get; set; }

            public static AutofixExecutionResult Success(string outcome, Dictionary<string, object> metadata = null)
            {
                return new AutofixExecutionResult { Outcome = outcome, Metadata = metadata };
            }

            public static AutofixExecutionResult Fault(Exception exception, string outcome, Dictionary<string, object> metadata = null)
            {
                return new AutofixExecutionResult { Outcome = outcome, Metadata = metadata, Exception = exception };
            }
        }

        /// <summary>
        /// Completed passes the success flag through. Faulted always reports Success false with
        /// Outcome "faulted".
        /// </summary>
        private sealed class DeferredFlagCleanupResult
        {
            public bool Success { get; set; }

            public bool Skipped { get; set; }

            public string Outcome { get; set; }

            public string SkipReason { get; set; }

            public Exception Exception { get; set; }

            public static DeferredFlagCleanupResult Completed(bool success, string outcome)
            {
                return new DeferredFlagCleanupResult { Success = success, Outcome = outcome };
            }

            /// <summary>
            /// A skip counts as Success true with Skipped true, so a caller that checks only
            /// Success treats a skipped cleanup as a successful one.
            /// </summary>
            public static DeferredFlagCleanupResult SkippedResult(string skipReason)
            {
                return new DeferredFlagCleanupResult { Success = true, Skipped = true, Outcome = "skipped", SkipReason = skipReason };
            }

            public static DeferredFlagCleanupResult Faulted(Exception exception)
            {
                return new DeferredFlagCleanupResult { Success = false, Outcome = "faulted", Exception = exception };
            }
        }

        private sealed class CleanupWaitResult
        {
            public long DurationMs { get; set; }

            public int Attempts { get; set; }

            public bool TimedOut { get; set; }

            public string Outcome { get; set; }

            public string WaitReason { get; set; }

            /// <summary>
            /// A blank or whitespace outcome becomes "completed" and a null wait reason becomes an
            /// empty string. For example, Completed(120, 3, "  ") gives Outcome "completed",
            /// TimedOut false and WaitReason "".
            /// </summary>
            public static CleanupWaitResult Completed(long durationMs, int attempts, string outcome, string waitReason = null)
            {
                return new CleanupWaitResult
                {
                    DurationMs = durationMs,
                    Attempts = attempts,
                    TimedOut = false,
                    Outcome = string.IsNullOrWhiteSpace(outcome) ? "completed" : outcome,
                    WaitReason = waitReason ?? string.Empty
                };
            }

            /// <summary>
            /// Always TimedOut true with Outcome "timed_out". WaitReason is normalized the same way
            /// as in Completed.
            /// </summary>
            public static CleanupWaitResult TimedOutResult(long durationMs, int attempts, string waitReason = null)
            {
                return new CleanupWaitResult
                {
                    DurationMs = durationMs,
                    Attempts = attempts,
                    TimedOut = true,
                    Outcome = "timed_out",
                    WaitReason = waitReason ?? string.Empty
                };
            }
        }

        /// <summary>
        /// Plain settable record of gate entry details; it has no behavior of its own.
        /// </summary>
        private sealed class PublishGateOwnerInfo
        {
            public string Reason { get; set; }

            public string TraceSessionId { get; set; }

            public DateTimeOffset EnteredAtUtc { get; set; }

            public int DepthOnEnter { get; set; }

            public bool AutofixOwned { get; set; }
        }

        /// <summary>
        /// Pairs a command type with an untyped payload. EventName is the enum member's name from
        /// ToString, so renaming an enum member changes the event name.
        /// </summary>
        private sealed class ReviewInteractionCommand
        {
            public ReviewInteractionCommand(ReviewInteractionCommandType type, object payload)
            {
                Type = type;
                Payload = payload;
            }

            public ReviewInteractionCommandType Type { get; }

            public object Payload { get; }

            public string EventName => Type.ToString();
        }

        /// <summary>
        /// Shared do-nothing IDisposable. The private constructor keeps Instance as the only
        /// object, and disposing it any number of times has no effect.
        /// </summary>
        private sealed class NoopDiagnosticScope : IDisposable
        {
            public static readonly NoopDiagnosticScope Instance = new NoopDiagnosticScope();

            private NoopDiagnosticScope()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
