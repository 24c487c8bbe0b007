/*
 * Builds a Grading Feature Lines review view model from the wizard's geometry grouped by layer
 * key, serializes it, and publishes the JSON to the wizard's WebView2 page as the host object
 * "lotLinesType". The steps run in order: the JSON is checked for content, the WebView is
 * resolved, and the new view model is attached and stored in GradingStateManager. Only then is the
 * previous model cleaned up, the host object added and state pushed to the page. Each exit records
 * an autofix trace event: skipped for empty JSON or a missing WebView, injected on success,
 * faulted on an exception.
 */
using Commands.Production;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.Loggers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Injects Grading Feature Lines review report into the wizard's report HTML dialog.
    /// </summary>
    internal static class Wizard2DReportInjector
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private const string LotLinesTypeHostName = "lotLinesType";

        /// <summary>
        /// Builds the report from the wizard results and injects it into the HTML report.
        /// </summary>
        /// <param name="blockLotObjectsDict">Block lot objects from wizard result</param>
        /// <param name="projectName">Project name for the report header</param>
        /// <param name="labelManager">Label manager (can be null for LotLinesType)</param>
        /// <returns>True if injection succeeded</returns>
        public static bool InjectReport(
            Dictionary<string, List<Common.Wrappers.GeometryWrapperBase>> blockLotObjectsDict,
            string projectName,
            Managers.LabelManager labelManager)
        {
            // This overload fixes the report family to LineWork2D.
            return InjectReport(blockLotObjectsDict, projectName, labelManager, Types.ProcessType.LineWork2D);
        }

        /// <summary>
        /// Builds the report from the wizard results and injects it into the HTML report.
        /// </summary>
        /// <param name="blockLotObjectsDict">Block lot objects from wizard result</param>
        /// <param name="projectName">Project name for the report header</param>
        /// <param name="labelManager">Label manager (can be null for LotLinesType)</param>
        /// <param name="processType">Report family that owns the shared review viewmodel and host payloads.</param>
        /// <returns>True if injection succeeded</returns>
        public static bool InjectReport(
            Dictionary<string, List<Common.Wrappers.GeometryWrapperBase>> blockLotObjectsDict,
            string projectName,
            Managers.LabelManager labelManager,
            Types.ProcessType processType)
        {
            // A null dictionary returns false with no trace event; a null project name is replaced
            // by an empty string everywhere below.
            if (blockLotObjectsDict == null)
            {
                return false;
            }

            try
            {
                // Create and build the review viewmodel
                var reviewViewModel = new GradingFeatureLinesReviewViewModel(
                    blockLotObjectsDict,
                    processType,
                    projectName ?? string.Empty,
                    labelManager);
                reviewViewModel.BuildGradingFeatureLinesReport();

                // Get JSON for injection
                string reportJson = reviewViewModel.GetReportJson();
                // Stopping here leaves the previously stored review view model and the page
                // untouched.
                if (string.IsNullOrEmpty(reportJson))
                {
                    AutofixTraceService.RecordDocumentEvent(
                        DocumentManager.ActiveDocument,
                        processType,
                        "review_surface_skipped",
                        "review_surface",
                        null,
                        "empty_json",
                        null,
                        new Dictionary<string, object?>
                        {
                            ["source"] = nameof(Wizard2DReportInjector),
                            ["project_name"] = projectName ?? string.Empty
                        },
                        true);
                    return false;
                }

                const string lotLinesTypeHostName = LotLinesTypeHostName;

                // Keep WebView2 ownership aligned with the grading review tab driven by this step.
                bool hasWebView = WizardWebViewResolver.TryResolveWizardWebView(out Microsoft.Web.WebView2.Wpf.WebView2? webView, out string? resolvedTabName);
                // The requested name is copied from the resolved one, so both trace fields below
                // carry the same value.
                string? requestedTabName = resolvedTabName;
                if (!hasWebView || webView?.CoreWebView2 == null)
                {
                    AutofixTraceService.RecordDocumentEvent(
                        DocumentManager.ActiveDocument,
                        processType,
                        "review_surface_skipped",
                        "review_surface",
                        null,
                        "webview_unavailable",
                        null,
                        new Dictionary<string, object?>
                        {
                            ["source"] = nameof(Wizard2DReportInjector),
                            ["project_name"] = projectName ?? string.Empty,
                            ["requested_tab_name"] = requestedTabName ?? string.Empty,
                            ["resolved_tab_name"] = resolvedTabName ?? string.Empty
                        },
                        true);
                    return false;
                }

                // Only a non-empty name overwrites the remembered tab, which the resolver later
                // uses as its last fallback.
                if (!string.IsNullOrEmpty(resolvedTabName))
                {
                    GradingStateManager.LastWizardReportTabName = resolvedTabName;
                }
                reviewViewModel.AttachWizardWebView(webView);
                // The shared slot is switched straight from the old model to the new one before
                // the old one is cleaned up.
                GradingFeatureLinesReviewViewModel? previousReviewViewModel = GradingStateManager.Wizard2DReviewViewModel;
                GradingStateManager.Wizard2DReviewViewModel = reviewViewModel;
                try
                {
                    // The new model is already stored, so a failing cleanup of the old one is
                    // swallowed and does not stop the report from being published.
                    if (previousReviewViewModel != null)
                    {
                        previousReviewViewModel.ClearManagedFlagsBeforeReplacement();
                        previousReviewViewModel.Dispose();
                    }
                }
                catch
                {
                    // Ignore cleanup failures while replacing the editable review view model.
                }

                // The host object is registered after the new model is attached; the second
                // constructor argument is passed as null.
                webView.CoreWebView2.AddHostObjectToScript(
                    lotLinesTypeHostName,
                    new LotLinesTypeHost(reportJson, null));
                // State is pushed only after the host object exists on the page.
                reviewViewModel.PushStateToWebView();

                // The counts are only for the trace; a missing key or null list counts as 0. For
                // example, 12 lot lines, no right-of-way key and 5 items under another key give
                // 12, 0 and 17.
                int lotLineCount = blockLotObjectsDict.TryGetValue(LayerManager.LOTLINE_JSON_NAME, out List<Common.Wrappers.GeometryWrapperBase>? lotLines)
                    ? lotLines?.Count ?? 0
                    : 0;
                int rightOfWayCount = blockLotObjectsDict.TryGetValue(LayerManager.RIGHT_OF_WAY_JSON_NAME, out List<Common.Wrappers.GeometryWrapperBase>? rightOfWays)
                    ? rightOfWays?.Count ?? 0
                    : 0;
                // The total sums every list, including the lot line and right-of-way lists counted
                // above.
                int geometryCount = blockLotObjectsDict.Values.Sum(items => items?.Count ?? 0);

                // The timestamp is taken when the trace is written, in round-trip "O" format, not
                // when the view model was built.
                AutofixTraceService.RecordDocumentEvent(
                    DocumentManager.ActiveDocument,
                    processType,
                    "review_surface_injected",
                    "review_surface",
                    null,
                    "injected",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["source"] = nameof(Wizard2DReportInjector),
                        ["resolved_tab_name"] = resolvedTabName ?? string.Empty,
                        ["project_name"] = projectName ?? string.Empty,
                        ["payload_length"] = reportJson.Length,
                        ["host_object_mode"] = "com_visible_payload_host",
                        ["report_process_type"] = processType.ToString(),
                        ["report_created_at_utc"] = DateTime.UtcNow.ToString("O"),
                        ["issue_count"] = reviewViewModel.GetActiveIssueCountForTrace(),
                        ["successful_operation_count"] = reviewViewModel.GetResolvedIssueCountForTrace(),
                        ["lot_line_count"] = lotLineCount,
                        ["right_of_way_count"] = rightOfWayCount,
                        ["geometry_count"] = geometryCount
                    },
                    true);

                return true;
            }
            catch (Exception ex)
            {
                // The fault is traced with the exception and then logged, and the caller gets
                // false.
                AutofixTraceService.RecordDocumentEvent(
                    DocumentManager.ActiveDocument,
                    processType,
                    "review_surface_fault",
                    "review_surface",
                    null,
                    "faulted",
                    ex,
                    new Dictionary<string, object?>
                    {
                        ["source"] = nameof(Wizard2DReportInjector),
                        ["project_name"] = projectName ?? string.Empty
                    },
                    true);
                _logger.LogError("Wizard2DReportInjector.InjectReport", "Failed to inject report into wizard", ex);
                return false;
            }
        }
    }
}
