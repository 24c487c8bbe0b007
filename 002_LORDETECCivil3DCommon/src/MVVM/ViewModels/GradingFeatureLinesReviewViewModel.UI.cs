/*
 * Handles an edge being restored, cleans up when the review window closes, and pushes the current
 * review state to the embedded WebView. OnEdgeRestored adds the edge back, rebuilds the JSON data
 * and then asks RefreshUI to publish it. While it awaits, it uses _isUpdatingFromEvent and
 * _restoringEdgeHandles to keep overlapping edge and label events out. RunWindowCloseCleanupAsync
 * lets only one cleanup run at a time through a semaphore. When the document is closing it takes a
 * reference-only path; otherwise it waits for pending publication and runs the rest on the
 * application thread. RefreshUI re-runs itself on the WebView dispatcher when called off that
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.Wrappers;
using Microsoft.Web.WebView2.Wpf;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    /// <summary>
    /// Handle Edge Restored event
    /// This ViewModel just adds the edge back to collection and refreshes
    /// </summary>
    private async void OnEdgeRestored(object sender, EdgeEventArgs e)
    {
        // Early exit if disposed
        if (_disposed)
        {
            // The log reads the edge with null-conditional access, so this path writes "null"
            // instead of throwing when the event carries no edge.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeRestored", "Event received after disposal - ignoring",
                new Dictionary<string, object> { { "EdgeId", e?.Edge?.ObjectId.Handle.ToString() ?? "null" }, { "Disposed", _disposed } });
            return;
        }

        // Prevent re-entrance. While other edge or label events are being handled the restore is
        // ignored; among restores only a second one of the same edge, arriving while the first
        // awaits, is dropped rather than adding the edge twice. Another edge's restore still runs.
        var restoredEdgeHandle = e.Edge.HandleId;
        // Example: while edge A's restore awaits, the set is {A} and the flag is true. A restore
        // of B finds a count of 1, so the first test is false, and Add(B) succeeds, so B runs. A
        // second restore of A fails Add and returns.
        if ((_isUpdatingFromEvent && _restoringEdgeHandles.Count == 0) || !_restoringEdgeHandles.Add(restoredEdgeHandle))
            return;

        // The flag is set before the first await so other edge and label events arriving while a
        // restore awaits are ignored.
        _isUpdatingFromEvent = true;
        try
        {
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeRestored", "Edge restored - adding back to collection, individual flags will restore via label events",
                new Dictionary<string, object> { { "EdgeId", e.Edge.ObjectId.Handle.Value } });

            // Add edge back - individual flags will be restored via label events
            AddEdgeToCollection(e.Edge);

            // Update JSON and UI
            await UpdateJsonDataAsync("OnEdgeRestored");

            // The view model may be disposed during the awaited JSON update, so it is checked
            // again before refreshing.
            if (!_disposed)
            {
                // The returned task is not awaited, so the handler can reach its finally and clear
                // its guard before a refresh that was posted to the dispatcher has run.
                RefreshUI("Edge restored");
            }

        }
        finally
        {
            // Cleared in finally so a throw from the add or JSON update cannot leave later restore
            // events ignored for good; it stays set while another edge's restore still awaits.
            _restoringEdgeHandles.Remove(restoredEdgeHandle);
            // Example: with {A, B} in flight, A finishing leaves {B}, so the flag stays true. When
            // B finishes the set is empty and the flag becomes false.
            _isUpdatingFromEvent = _restoringEdgeHandles.Count > 0;
        }
    }

    /// <summary>
    /// Runs close cleanup one caller at a time. A second call waits on the semaphore and then
    /// returns at once if the view model is disposed by then. waitForPendingStatePublish chooses
    /// whether pending state publication is awaited first, and disposeIfWizard is passed to
    /// whichever cleanup path runs.
    /// </summary>
    internal async Task RunWindowCloseCleanupAsync(bool waitForPendingStatePublish = true, bool disposeIfWizard = true)
    {
        // ConfigureAwait(false) lets the rest of the method resume on any thread, which is why the
        // final cleanup is handed to ApplicationThreadExecutor below.
        await _windowCloseCleanupSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
                return;

            // Set before either cleanup path runs; this method does not clear it.
            _isCleaningUp = true;

            // When a document close or shutdown is under way, or there is no active database, only
            // references are released. The zoom teardown, the publication wait and the
            // application-thread cleanup are all skipped.
            if (DocumentManager.IsDocumentCloseOrShutdownInProgress || DocumentManager.ActiveDocument?.Database == null)
            {
                RunDocumentCloseReferenceCleanup(disposeIfWizard);
                return;
            }

            _logger.LogOperation(
                "GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                "Window close cleanup started",
                new Dictionary<string, object>
                {
                    { "WaitForPendingStatePublish", waitForPendingStatePublish },
                    { "DisposeIfWizard", disposeIfWizard }
                });

            // Teardown mode is entered before pending focus operations are invalidated and is left
            // in the finally, so a throw from the wait or the cleanup cannot leave ZoomHelpers
            // stuck in teardown.
            ZoomHelpers.EnterReviewTeardown();
            try
            {
                ZoomHelpers.InvalidatePendingFocusOperations();
                ReleaseTrimExtendFocusTracking();

                if (waitForPendingStatePublish)
                {
                    _logger.LogOperation(
                        "GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                        "Waiting for pending review state publication before close");

                    await AwaitPendingStatePublishOnCancelAsync().ConfigureAwait(false);

                    _logger.LogOperation(
                        "GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                        "Pending review state publication completed before close");
                }

                // Awaited through the executor so that ExecuteWindowCloseCleanup runs on the
                // application thread even when the earlier await resumed elsewhere.
                await ApplicationThreadExecutor.ExecuteAsync(
                    new Action(() => ExecuteWindowCloseCleanup(disposeIfWizard))).ConfigureAwait(false);

                _logger.LogOperation(
                    "GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup",
                    "Window close cleanup completed");
            }
            finally
            {
                ZoomHelpers.ExitReviewTeardown();
            }
        }
        finally
        {
            // Released in the outer finally, so early returns for disposal or a closing document,
            // and any exception, still let the next waiting caller in.
            _windowCloseCleanupSemaphore.Release();
        }
    }

    /// <summary>
    /// Refresh UI, marshalling to the WebView dispatcher when called from another thread
    /// </summary>
    private async Task RefreshUI(string operation, string traceSessionId = null)
    {
        // The whole body is guarded so that a cross-thread InvalidOperationException can be caught
        // and the refresh posted again, while other errors are logged instead of thrown.
        try
        {
            if (_disposed)
                return;

            var webViewDispatcher = GetWebViewDispatcher();
            // Off the WebView's thread, the method queues itself on that dispatcher at Normal
            // priority. The re-run then has access and takes the direct path below.
            if (webViewDispatcher != null && !webViewDispatcher.CheckAccess())
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "ui_refresh_dispatch_posted",
                    "post_fix_ui",
                    status: "posted",
                    metadata: new Dictionary<string, object>
                    {
                        { "operation", operation ?? string.Empty },
                        { "execution_path", "dispatcher" }
                    });
                await webViewDispatcher.InvokeAsync(() => RefreshUI(operation, traceSessionId), DispatcherPriority.Normal).Task;
                return;
            }

            // The direct path publishes only when a WebView exists and is not disposed, and the
            // stopwatch times that one publish for the trace.
            if (_webView != null && !IsWebViewDisposed(_webView))
            {
                try
                {
                    var overallStopwatch = Stopwatch.StartNew();
                    PostWebMessageAsJson();
                    overallStopwatch.Stop();
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "ui_refresh_direct_complete",
                        "post_fix_ui",
                        overallStopwatch.ElapsedMilliseconds,
                        status: "completed",
                        metadata: new Dictionary<string, object>
                        {
                            { "operation", operation ?? string.Empty },
                            { "execution_path", webViewDispatcher != null ? "dispatcher_direct" : "direct" }
                        });
                }
                catch (ObjectDisposedException)
                {
                    // The WebView went away during the publish, so the view model marks itself
                    // disposed; later refreshes and payload posts then return at their first
                    // check.
                    _disposed = true;
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "ui_refresh_fault",
                        "post_fix_ui",
                        status: "disposed",
                        metadata: new Dictionary<string, object>
                        {
                            { "operation", operation ?? string.Empty }
                        });
                }
                catch (Exception ex)
                {
                    // Any other publish error is traced and logged but leaves the view model
                    // usable for the next refresh.
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "ui_refresh_fault",
                        "post_fix_ui",
                        status: "dispatcher_fault",
                        exception: ex,
                        metadata: new Dictionary<string, object>
                        {
                            { "operation", operation ?? string.Empty }
                        });
                    _logger.LogError("SimplifiedGradingReviewViewModel.RefreshUI", "Error while publishing UI refresh", ex);
                }
            }
            else
            {
                // Skip UI refresh when WebView is not available or disposed
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "ui_refresh_skipped",
                    "post_fix_ui",
                    status: "skipped",
                    metadata: new Dictionary<string, object>
                    {
                        { "operation", operation ?? string.Empty },
                        { "has_web_view", _webView != null },
                        { "has_dispatcher", webViewDispatcher != null }
                    });
                _logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshUI", "WebView not available or disposed - skipping UI refresh",
                    new Dictionary<string, object> { { "Operation", operation }, { "HasWebView", _webView != null }, { "HasCoreWebView2", _webView?.CoreWebView2 != null }, { "IsWebViewDisposed", IsWebViewDisposed(_webView) }, { "ViewModelDisposed", _disposed } });
            }
        }
        catch (Exception refreshException)
        {
            // Matches the WPF cross-thread access message. The refresh is then queued on the
            // application dispatcher without being awaited, and it is dropped when no WPF
            // Application exists.
            if (refreshException is InvalidOperationException && refreshException.Message.Contains("The calling thread cannot access this object because a different thread owns it"))
            {
                var applicationDispatcher = System.Windows.Application.Current?.Dispatcher;
                if (applicationDispatcher != null)
                {
                    // The discard drops the task, so nothing observes how the requeued refresh
                    // ends.
                    applicationDispatcher.BeginInvoke(new Action(() => _ = RefreshUI(operation, traceSessionId)));
                }
            }
            else
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.RefreshUI", "Error refreshing UI", refreshException,
                    new Dictionary<string, object>
                    {
                        { "Operation", operation ?? "null" },
                        { "HasWebView", _webView != null },
                        { "HasCoreWebView2", _webView?.CoreWebView2 != null },
                        { "ApplicationCurrent", System.Windows.Application.Current != null },
                        { "ApplicationDispatcher", System.Windows.Application.Current?.Dispatcher != null },
                        { "ViewModelDisposed", _disposed }
                    });
            }
        }
    }
}
