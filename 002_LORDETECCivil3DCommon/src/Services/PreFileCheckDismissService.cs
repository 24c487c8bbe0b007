using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;

using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;

using Microsoft.Web.WebView2.Wpf;

using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Backs the Tool Pane's <c>dismiss_report_item</c> (user dismissal,
    /// which writes the G-FLIN-DV-PFC block) and <c>clear_dismissal</c>
    /// (stroke removal or second re-check, which clears it) messages.
    /// Dismissals resolve defects recorded in the cached
    /// PreFileCheckResult — no linework walk is re-run on dismiss.
    /// The resolve/clear outcome is posted back as a typed
    /// <c>pre_file_check_report</c> delta envelope the Wrap grading panel
    /// applies in place.
    /// </summary>
    internal static class PreFileCheckDismissService
    {
        /// <summary>
        /// Dismissal failures go to the grading feature-line log as errors, while routine outcomes
        /// below go only to the WebView2 init log.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Applies a dismissal from the wrap pane (a admitted
        /// <c>dismissable</c> item): writes the metadata block, re-emits the
        /// active scope's settled verdict to the surviving editors, then
        /// acknowledges the sender (<c>dismiss_result</c>) with the item's
        /// snapshot row. Keys resolve from the structured snapshot mirror, not
        /// message-derived identifiers.
        /// </summary>
        internal static void Dismiss(Document doc, PreFileCheckDismissPayload payload, WebView2 senderWebView)
        {
            // A null document is silently ignored: there is no session to resolve against and no
            // pane to reply to for it.
            if (doc == null) return;
            try
            {
                // Resolve by the structured snapshot key the sender echoed,
                // not a message-fragment lookup.
                string key = payload?.Key;
                // A missing key is dropped without replying to the sender, because the pane's
                // pending row cannot be identified without it.
                if (string.IsNullOrEmpty(key))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "PreFileCheckDismissService.Dismiss: missing key, ignoring");
                    return;
                }
                // The rule id is checked against the dismissable set before the session store is
                // touched, so a non-dismissable rule never writes the metadata block even if its
                // key exists.
                if (payload.RuleId == null || !PreFileCheckDismissals.DismissableRuleIds.Contains(payload.RuleId))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "PreFileCheckDismissService.Dismiss: rejected non-dismissable ruleId | " +
                        $"key={key} ruleId={payload.RuleId ?? "(null)"}");
                    PostReport(senderWebView, GetSessionEntry(doc), key, ok: false,
                        errorMessage: "This defect cannot be dismissed.");
                    return;
                }

                // The session store is the authority on whether the key exists and may be
                // dismissed; the reply still carries the current session entry so the pane can
                // resync its row.
                if (!PreFileCheckSessionStore.TryDismiss(doc.Name, key, out var entry))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "PreFileCheckDismissService.Dismiss: unknown or non-dismissable key | key=" + key);
                    PostReport(senderWebView, GetSessionEntry(doc), key, ok: false,
                        errorMessage: "Unknown or non-dismissable defect.");
                    return;
                }
                // The metadata write result is only logged; the report is re-injected and the
                // sender acknowledged with ok=true even when the write returned false.
                bool written = new GradingFeatureLineFilesOperations(doc).WritePreFileCheckMetadata(entry.Summary);
                WebView2InitLogger.Instance.LogMessage(
                    $"PreFileCheckDismissService.Dismiss: metadata write | key={key} success={written}");
                // Re-emit the settled verdict to the other editors before acknowledging the
                // sender.
                PreFileCheckReportInjector.InjectReport(entry.Result);
                PostReport(senderWebView, entry, key, ok: true);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException)
                && !(ex is System.Threading.ThreadAbortException) && !(ex is AccessViolationException))
            {
                _logger.LogError("PreFileCheckDismissService.Dismiss",
                    "Failed to dismiss pre-file-check defect", ex);
                WebView2InitLogger.Instance.LogMessage(
                    "PreFileCheckDismissService.Dismiss failed", ex);
            }
        }

        /// <summary>
        /// Returns null when the document is null or no session entry exists; callers pass that
        /// null through to Post.
        /// </summary>
        private static LORDETEC.Civil3D.Common.Core.PreFileCheck.PreFileCheckSessionStore.Entry GetSessionEntry(Document doc)
        {
            _ = PreFileCheckSessionStore.TryGet(doc?.Name, out var entry);
            return entry;
        }

        /// <summary>
        /// Posts a <c>dismiss_result</c> delta to the sender carrying the item's
        /// row snapshot (or an error when the item was not dismissed), so the
        /// pane clears its pending state for that row.
        /// </summary>
        internal static void PostReport(WebView2 senderWebView, LORDETEC.Civil3D.Common.Core.PreFileCheck.PreFileCheckSessionStore.Entry entry, string key, bool ok, string errorMessage = null)
        {
            // Passing a non-null dismiss object means Post still sends even when there is no
            // session result, so the sender always gets a reply for its pending row.
            Post(senderWebView, "dismiss_result", entry?.Result, entry?.Live.Snapshot,
                new { key, ok, error = errorMessage });
        }

        /// <summary>
        /// Broadcasts a <c>live_state</c> delta for the owning palette: per-item
        /// action state so affordances appear before the user checks
        /// and drawing-staleness so the pane can mark the result stale.
        /// Sent to every connected pane; panes ignore deltas for
        /// documents they do not own.
        /// </summary>
        internal static void PostLiveState(
            LORDETEC.Civil3D.Common.Dtos.PreFileCheckResult result,
            LORDETEC.Civil3D.Common.Dtos.PreFileCheckLiveSnapshot live)
        {
            // A null sender makes Post fall back to the resolved wizard webview; with a null
            // result and no dismiss object nothing is posted.
            Post(null, "live_state", result, live, null);
        }

        /// <summary>
        /// Serializes and posts an authoritative pre-file-check report.
        /// <paramref name="senderWebView"/> when attached, otherwise
        /// regardless of which tab it sits on (a dialog driven from the ribbon
        /// can live on a tab other than the active palette tab): the palette
        /// this document's checks pin, else a wizard tab.
        /// </summary>
        private static void Post(WebView2 senderWebView, string deltaType,
            LORDETEC.Civil3D.Common.Dtos.PreFileCheckResult result,
            LORDETEC.Civil3D.Common.Dtos.PreFileCheckLiveSnapshot live, object dismiss)
        {
            // Nothing is sent only when there is neither a result nor a dismiss acknowledgement to
            // carry.
            if (result == null && dismiss == null)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "PreFileCheckDismissService.Post: no session report, nothing to post | deltaType=" + deltaType);
                return;
            }
            try
            {
                // Use the sender only if its CoreWebView2 is initialised; otherwise fall back to a
                // resolved wizard tab.
                WebView2 webView = senderWebView?.CoreWebView2 != null
                    ? senderWebView
                    : (WizardWebViewResolver.TryResolveWizardWebView(out var found, out _) ? found : null);
                if (webView?.CoreWebView2 == null)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "PreFileCheckDismissService.Post: no WebView available | deltaType=" + deltaType);
                    return;
                }

                var dispatcher = webView.Dispatcher;
                // CoreWebView2 must be called on the WPF thread that owns the control, so
                // off-thread callers re-enter Post synchronously on the dispatcher at Send
                // priority.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() => Post(webView, deltaType, result, live, dismiss),
                        System.Windows.Threading.DispatcherPriority.Send);
                    return;
                }

                // Checked again after any marshal because the control may have been torn down
                // while waiting for the dispatcher.
                if (webView.CoreWebView2 == null)
                {
                    return;
                }

                // Missing live data is sent as empty collections and false rather than null, so
                // the pane can apply the delta without null checks.
                string json = JsonConvert.SerializeObject(new
                {
                    event_type = "pre_file_check_report",
                    deltaType,
                    sequence = System.Threading.Interlocked.Increment(ref _sequence),
                    emittedAt = DateTime.UtcNow,
                    payload = new
                    {
                        result,
                        dismiss,
                        liveStates = live?.LiveStates ?? new Dictionary<string, LORDETEC.Civil3D.Common.Dtos.PreFileCheckLiveEntry>(),
                        drawingChangedSinceCheck = live?.DrawingChangedSinceCheck ?? false,
                        erasedHandles = live?.ErasedHandles ?? new List<string>(),
                    },
                });
                webView.CoreWebView2.PostWebMessageAsJson(json);
                WebView2InitLogger.Instance.LogMessage(
                    $"PreFileCheckDismissService.Post: posted | deltaType={deltaType} length={json.Length}");
            }
            catch (ObjectDisposedException ex)
            {
                // Disposal and COM failures are expected when a pane closes mid-post; they are
                // logged, not rethrown.
                WebView2InitLogger.Instance.LogMessage(
                    "PreFileCheckDismissService.PostReport: WebView disposed", ex);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "PreFileCheckDismissService.PostReport: COM exception", ex);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException)
                && !(ex is System.Threading.ThreadAbortException) && !(ex is AccessViolationException))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "PreFileCheckDismissService.PostReport failed", ex);
            }
        }

        /// <summary>
        /// Shared by all posts in the process; starts at 0, so the first envelope carries sequence
        /// 1.
        /// </summary>
        private static long _sequence;
    }
}
