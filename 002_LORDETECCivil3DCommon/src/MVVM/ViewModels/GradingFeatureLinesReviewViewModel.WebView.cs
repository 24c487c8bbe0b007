/*
 * Sends one payload object to the WebView2 panel as a JSON web message. PostWebViewPayloadAsync
 * drops null payloads, lets TryDeferWebViewPublish hold a send back, and re-enters itself on the
 * WebView dispatcher when called from another thread, tracing the queue wait. On the owning thread
 * it serializes enums as names and keeps nulls. It posts only while the WebView and its core are
 * alive, and treats disposal or COM failures as the view model being disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Wrappers;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel
{
    /// <summary>
    /// Sends one payload to the panel as JSON; a null payload or a disposed view model sends
    /// nothing. While publishing is suppressed the send is held back for the deferred refresh.
    /// </summary>
    internal async Task PostWebViewPayloadAsync(object payload, string operation, string traceSessionId = null)
    {
        try
        {
            if (_disposed || payload == null)
                return;

            if (TryDeferWebViewPublish(operation, traceSessionId))
                return;

            // A dispatcher that is shutting down is not used: the post then runs on the calling
            // thread, so it still gets its chance to go out.
            var webViewDispatcher = GetWebViewDispatcher();
            if (webViewDispatcher != null && !webViewDispatcher.HasShutdownStarted && !webViewDispatcher.HasShutdownFinished
                && !webViewDispatcher.CheckAccess())
            {
                // The stopwatch starts before queuing, so queue_wait_ms in the started event is
                // the time spent waiting on the dispatcher.
                var dispatchStopwatch = System.Diagnostics.Stopwatch.StartNew();
                RecordAutofixUiTraceEvent(traceSessionId, "bridge_dispatch_scheduled", "bridge", phase: "scheduled",
                    data: new Dictionary<string, object> { { "operation", operation ?? string.Empty } });
                // Send is the highest WPF dispatcher priority, so this post runs ahead of queued
                // Normal-priority work such as RefreshUI's re-run. On that thread the inner call
                // has access and runs the direct path.
                await webViewDispatcher.InvokeAsync(() =>
                {
                    RecordAutofixUiTraceEvent(traceSessionId, "bridge_dispatch_started", "bridge", phase: "started",
                        data: new Dictionary<string, object> { { "operation", operation ?? string.Empty }, { "queue_wait_ms", dispatchStopwatch.ElapsedMilliseconds } });
                    return PostWebViewPayloadAsync(payload, operation, traceSessionId);
                }, DispatcherPriority.Send).Task;
                RecordAutofixUiTraceEvent(traceSessionId, "bridge_dispatch_completed", "bridge", durationMs: dispatchStopwatch.ElapsedMilliseconds, phase: "completed",
                    data: new Dictionary<string, object> { { "operation", operation ?? string.Empty } });
                return;
            }

            // Without a live WebView and an initialized CoreWebView2 nothing is serialized. The
            // skip is traced under the given session id, or else under the active autofix session.
            if (_webView == null || IsWebViewDisposed(_webView) || _webView.CoreWebView2 == null)
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId ?? _activeAutofixTraceSessionId,
                    "review_delta_skipped",
                    "post_fix_ui",
                    status: "no_webview",
                    metadata: new Dictionary<string, object>
                    {
                        { "operation", operation ?? string.Empty }
                    });
                return;
            }

            // With StringEnumConverter, enums are written by name, and with
            // NullValueHandling.Include null members stay in the output, e.g. "x":null instead of
            // the key being left out.
            var serializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                Converters = { new StringEnumConverter() },
                NullValueHandling = NullValueHandling.Include
            };

            string json = JsonConvert.SerializeObject(payload, serializerSettings);
            // An empty or whitespace result sends nothing and records no trace.
            if (string.IsNullOrWhiteSpace(json))
                return;

            // Disposal and the WebView are checked again right before posting; the "posted" trace
            // below is recorded whether or not this inner post ran.
            if (!_disposed)
            {
                if (_webView?.CoreWebView2 != null && !IsWebViewDisposed(_webView))
                {
                    _webView.CoreWebView2.PostWebMessageAsJson(json);
                }
            }

            RecordAutofixUiTraceEvent(
                traceSessionId ?? _activeAutofixTraceSessionId,
                "review_delta_posted",
                "post_fix_ui",
                status: "posted",
                metadata: new Dictionary<string, object>
                {
                    { "operation", operation ?? string.Empty }
                });
        }
        catch (ObjectDisposedException)
        {
            // The WebView or its COM core has gone away, so the view model marks itself disposed
            // and later posts return early, without a trace or log entry.
            _disposed = true;
        }
        catch (COMException)
        {
            // A COMException from the WebView2 core is handled the same way as disposal.
            _disposed = true;
        }
        catch (Exception ex)
        {
            // Other failures are traced and logged but not rethrown, so a caller awaiting this
            // method does not see an exception.
            RecordAutofixUiTraceEvent(
                traceSessionId ?? _activeAutofixTraceSessionId,
                "review_delta_fault",
                "post_fix_ui",
                status: "faulted",
                exception: ex,
                metadata: new Dictionary<string, object>
                {
                    { "operation", operation ?? string.Empty }
                });
            _logger.LogError(
                "SimplifiedGradingReviewViewModel.PostWebViewPayloadAsync",
                "Error sending review delta payload",
                ex,
                new Dictionary<string, object> { { "Operation", operation ?? "unknown" } });
        }
    }
}
