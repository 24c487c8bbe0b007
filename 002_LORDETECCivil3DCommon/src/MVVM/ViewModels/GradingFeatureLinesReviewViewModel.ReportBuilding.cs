/*
 * Turns the validation results attached to each grading edge into issue records held by an issue
 * state manager, and keeps the review UI in step when those records change.
 * BuildGradingFeatureLinesReport clears the manager and walks every grading lot line. Each
 * non-null edge goes either to the right-of-way overlap path or to the lot-line path, which reads
 * node, extension, elevation, site, feature-line, overlap and remaining process results; each
 * invalid result that passes its filter becomes one AddOrUpdateIssue call followed by
 * RegisterExistingFlagWithManager with the returned id. OnIssueStateChanged reacts to later status
 * changes by refreshing, deferring while WebView publishing is suppressed, or queueing autofocus
 * on a restored issue, while OnCleanupTimer prunes the shared restoration timestamp dictionary
 * under a lock. Two static helpers translate node and overlap error kinds into the
 * GradingErrorType stored in an issue's extra data.
 */
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;

using GeoJsonNewtonJsonConvert = Newtonsoft.Json.JsonConvert;
using JsonArrayAttribute = Newtonsoft.Json.JsonArrayAttribute;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using JsonIgnoreAttribute = Newtonsoft.Json.JsonIgnoreAttribute;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadLayerTable = Autodesk.AutoCAD.DatabaseServices.LayerTable;
using AcadLayerTableRecord = Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Handles status changes raised by the issue state manager. The checks run in a fixed
        /// order: disposal, then null arguments, then the suppressed-publish window, then an
        /// in-progress trim/extend autofix. Only after all of these does it refresh and, for
        /// restorations, request autofocus. Any exception is logged and followed by one best-effort
        /// refresh so the view is not left showing the old state.
        /// </summary>
        private void OnIssueStateChanged(object? sender, IssueStateManager.IssueStateChangedEventArgs e)
        {
            // Events can still arrive after disposal while this handler is subscribed; the log
            // uses null-conditional access because the arguments have not been checked yet at this
            // point.
            if (_disposed)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnIssueStateChanged", "Event received after disposal - ignoring",
                    new Dictionary<string, object>
                    {
                        ["EventKey"] = e?.Key.ToString() ?? "null",
                        ["Disposed"] = _disposed
                    });
                return;
            }

            try
            {
                // Null arguments are logged and ignored here, before any UI work, so the
                // catch-block refresh is not triggered for this case.
                if (e == null)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnIssueStateChanged", "Event args are null", null);
                    return;
                }

                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnIssueStateChanged", "Issue state changed - forcing UI refresh", new Dictionary<string, object>
                {
                    ["IssueKey"] = e.Key.ToString() ?? "null",
                    ["OldStatus"] = e.OldStatus.ToString(),
                    ["NewStatus"] = e.NewStatus.ToString(),
                    ["Reason"] = e.ChangeReason ?? "No reason provided",
                    ["IsUpdatingFromEvent"] = _isUpdatingFromEvent
                });

                // While publishing to the WebView is suppressed, the refresh is handed to
                // TryDeferWebViewPublish instead of running now, and the restoration autofocus
                // further down is skipped entirely for this event.
                if (IsWebViewPublishSuppressed())
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnIssueStateChanged", "Issue state change observed during suppressed publish window - deferring UI work", new Dictionary<string, object>
                    {
                        ["IssueKey"] = e.Key.ToString() ?? "null",
                        ["Reason"] = e.ChangeReason ?? "No reason provided",
                        ["SuppressionDepth"] = Volatile.Read(ref _webViewPublishSuppressionDepth),
                        ["TrimExtendInProgress"] = _trimExtendAutofixInProgress,
                        ["IsCleaningUp"] = _isCleaningUp
                    });
                    TryDeferWebViewPublish($"Issue state changed: {e.ChangeReason ?? "Issue state changed"}");
                    return;
                }

                // During a trim/extend autofix the handler returns with no refresh and no
                // autofocus, so any UI update for state changes made by the autofix has to come
                // from the code running it.
                if (_trimExtendAutofixInProgress)
                {
                    return;
                }

                string reason = e.ChangeReason ?? "Issue state changed";
                // Re-checks disposal immediately before touching the UI.
                if (!_disposed)
                {
                    RefreshUI($"Issue state changed: {reason}");
                }

                // A restoration is a move to Active from Resolved or Deleted. Example: Resolved to
                // Active queues autofocus, while Active to Resolved, or a move to Active from any
                // other status, only refreshes.
                if (e.NewStatus == IssueStateManager.IssueStatus.Active &&
                    (e.OldStatus == IssueStateManager.IssueStatus.Resolved || e.OldStatus == IssueStateManager.IssueStatus.Deleted))
                {
                    // Finds the restored record by matching line id, flag id and issue type from
                    // the event key against the active list; the first match wins, and when
                    // nothing matches the id is null and is still passed on unchanged.
                    string restoredIssueId = _issueStateManager.GetActiveIssues()
                        .FirstOrDefault(i => i.LineId == e.Key.LineId &&
                                           i.FlagId == e.Key.FlagId &&
                                           i.LotLineIssueType == e.Key.IssueType)?.IssueId;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnIssueStateChanged", "Issue restored - triggering autofocus on specific restored issue", new Dictionary<string, object>
                    {
                        ["IssueKey"] = e.Key.ToString(),
                        ["AutoFocusEnabled"] = _autoFocusEnabled,
                        ["RestoredIssueId"] = restoredIssueId ?? "not found",
                        ["ChangeReason"] = e.ChangeReason ?? "no reason"
                    });

                    // The autofocus task is handed to QueueBackgroundTask with a label, so the
                    // event handler returns without waiting for it to finish.
                    QueueBackgroundTask(
                        TriggerAutoFocusIfEnabledAsync(restoredIssueId, null, false, false),
                        "RestoredIssueAutofocus");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.OnIssueStateChanged", "Error handling issue state change", ex, new Dictionary<string, object>
                {
                    ["HasEventArgs"] = e != null,
                    ["IsUpdatingFromEvent"] = _isUpdatingFromEvent
                });

                // Fallback refresh after a failure; its own exceptions are caught separately so
                // the handler never throws back into the issue state manager that raised the
                // event.
                try
                {
                    if (!_disposed)
                    {
                        RefreshUI("Issue state changed (error in event handling)");
                    }
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnIssueStateChanged", "Error refreshing UI after state change error", fallbackEx, null);
                }
            }
        }

        /// <summary>
        /// Timer callback that drops restoration timestamps older than FLAG_RESTORATION_WINDOW.
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the dictionary is locked;
        /// other code reading or writing it must lock the same instance for the lock to exclude it.
        /// </summary>
        private void OnCleanupTimer(object? sender, ElapsedEventArgs e)
        {
            if (_disposed)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnCleanupTimer", "Timer event received after disposal - stopping timer and ignoring",
                    new Dictionary<string, object> { ["Disposed"] = _disposed });

                // After disposal the sender is cast back to the timer and stopped so later ticks
                // stop arriving; a failed stop is only logged.
                try
                {
                    ((System.Timers.Timer?)sender)?.Stop();
                }
                catch (Exception stopEx)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnCleanupTimer", "Error stopping timer after disposal", stopEx, null);
                }
                return;
            }

            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnCleanupTimer", "Starting flag restoration cleanup", new Dictionary<string, object>
                {
                    ["CurrentEntries"] = _recentFlagRestorations?.Count ?? 0,
                    ["WindowSeconds"] = FLAG_RESTORATION_WINDOW.TotalSeconds
                });

                if (_recentFlagRestorations != null)
                {
                    lock (_recentFlagRestorations)
                    {
                        try
                        {
                            // Entries stamped earlier than now minus the window are expired.
                            // Example: with a 30-second window, an entry recorded 31 seconds ago
                            // falls before the cutoff and is removed, while one recorded 29
                            // seconds ago stays. DateTime.Now is local time and DateTime
                            // comparison ignores Kind, so stored timestamps must also be local for
                            // this to hold.
                            DateTime cutoff = DateTime.Now.Subtract(FLAG_RESTORATION_WINDOW);
                            // Keys are collected first and removed in a second loop because
                            // removing from a Dictionary while enumerating it throws
                            // InvalidOperationException.
                            var expiredKeys = new List<string>();

                            foreach (var kvp in _recentFlagRestorations)
                            {
                                if (kvp.Value < cutoff)
                                {
                                    expiredKeys.Add(kvp.Key);
                                }
                            }

                            foreach (var key in expiredKeys)
                            {
                                _recentFlagRestorations.Remove(key);
                            }

                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnCleanupTimer", "Flag restoration cleanup completed", new Dictionary<string, object>
                            {
                                ["RemovedEntries"] = expiredKeys.Count,
                                ["RemainingEntries"] = _recentFlagRestorations.Count
                            });
                        }
                        catch (Exception cleanupEx)
                        {
                            // A failure during pruning is logged inside the lock; leaving the lock
                            // block still releases it, so the next tick can try again.
                            _logger.LogError("SimplifiedGradingReviewViewModel.OnCleanupTimer", "Error during flag restoration cleanup", cleanupEx, null);
                        }
                    }
                }
                else
                {
                    // A null dictionary is only logged; nothing here recreates it, so while it
                    // stays null each later tick logs this same error.
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnCleanupTimer", "CRITICAL: _recentFlagRestorations is null during cleanup", null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.OnCleanupTimer", "Error during periodic cleanup", ex, null);
            }
        }

        /// <summary>
        /// Rebuilds the issue list from the validation attributes already attached to
        /// _gradingLotLines. The steps keep a fixed order: clear the manager, add issues edge by
        /// edge, rehydrate flags once every issue exists, then refresh the UI.
        /// </summary>
        public void BuildGradingFeatureLinesReport()
        {
            // With no lot lines the method returns before clearing the manager, so issues from an
            // earlier build are left as they were and no refresh is requested.
            if (!_gradingLotLines.Any())
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.BuildGradingFeatureLinesReport", "No grading lot lines to process", null);
                return;
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.BuildGradingFeatureLinesReport",
                $"Starting issue processing", new Dictionary<string, object> { ["LotLineCount"] = _gradingLotLines.Count });

            // Called once, before any edge is processed, so every add in this pass comes after it.
            _issueStateManager.ClearAllIssues();

            foreach (var geometry in _gradingLotLines)
            {
                // Only EdgeWrapperBase entries whose IsNull is false are processed; any other
                // geometry in the list is skipped without logging.
                if (geometry is EdgeWrapperBase edge && !edge.IsNull)
                {
                    ProcessEdgeForIssues(edge);
                }
            }

            // Flag rehydration runs after the loop so it sees every issue registered during this
            // pass.
            RehydrateActiveIssueFlagsWithManager("BuildGradingFeatureLinesReport");

            _logger.LogOperation("SimplifiedGradingReviewViewModel.BuildGradingFeatureLinesReport",
                $"Completed issue processing", new Dictionary<string, object> {
                    ["TotalIssues"] = _issueStateManager.GetActiveIssues().Count,
                    ["Diagnostics"] = _issueStateManager.GetDiagnostics()
                });

            RefreshUI("BuildGradingFeatureLinesReport completed");
        }

        /// <summary>
        /// Routes an edge by its JSON layer name: the right-of-way layer contributes only overlap
        /// issues, while every other layer goes through the full lot-line check. string.Equals here
        /// is ordinal and case-sensitive.
        /// </summary>
        private void ProcessEdgeForIssues(EdgeWrapperBase edge)
        {
            if (edge.JsonLayerName.Equals(LayerManager.RIGHT_OF_WAY_JSON_NAME))
            {
                ProcessRightOfWayOverlaps(edge);
            }
            else
            {
                ProcessLotLineAttributes(edge);
            }
        }

        /// <summary>
        /// Turns each invalid right-of-way overlap that carries a flag handle into one issue keyed
        /// by the right-of-way edge's handle and the overlap's flag handle.
        /// </summary>
        private void ProcessRightOfWayOverlaps(EdgeWrapperBase edge)
        {
            var rightOfWayOverlaps = edge.Attributes.OverlapResult?.Value as List<OperationResult>;
            // The whole edge is skipped when OverlapResult is missing or its value is not a
            // List<OperationResult>.
            if (rightOfWayOverlaps == null) return;

            foreach (var overlap in rightOfWayOverlaps)
            {
                // Valid results, and invalid ones without a flag handle, produce no issue, because
                // there would be no drawing flag to register.
                if (overlap.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid && !string.IsNullOrEmpty(overlap.FlagHandleId))
                {
                    var issueType = DetermineOverlapIssueType(overlap);
                    string rowTag = GetOverlapErrorDescription(overlap, "right of way");
                    // The narrative keeps its wording and only the short form swaps the phrase.
                    // Example: a narrative such as "Overlap error for this right of way" becomes
                    // "Overlap right of ways issue"; text without that phrase passes through
                    // unchanged.
                    var shortError = rowTag.Replace("error for this right of way", "right of ways issue");

                    // Extract overlap length from OperationResult.Value for distance calculation
                    double overlapLength = 0;
                    GradingErrorType? gradingErrorType = null;
                    string testingCurveHandleId = string.Empty;
                    // Distance and error kind come only from an OverlapSegmentDto value; any other
                    // value leaves the distance at 0 and the grading error type unset.
                    if (overlap.Value is global::Dtos.OverlapSegmentDto overlapSegmentDto)
                    {
                        overlapLength = overlapSegmentDto.OverlapLength;
                        gradingErrorType = MapOverlapErrorType(overlapSegmentDto.OverlapType);
                        testingCurveHandleId = overlapSegmentDto.TestingCurveHandleId ?? string.Empty;

                        _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessRightOfWayOverlaps",
                            "Extracted overlap length from OverlapSegmentDto", new Dictionary<string, object>
                            {
                                ["IssueId"] = overlap.HandleId,
                                ["OverlapLength"] = overlapLength,
                                ["GradingErrorType"] = gradingErrorType.ToString()
                            });
                    }

                    // Enhance the short error with the specific testing curve handle so the message reads as a
                    // unique issue identifier (lot/testing-curve pairing) rather than just the right-of-way name.
                    if (!string.IsNullOrEmpty(testingCurveHandleId) && !shortError.Contains(testingCurveHandleId))
                    {
                        // Example: short error "Overlap right of ways issue" with testing curve
                        // handle "2A4F" becomes "Overlap right of ways issue (2A4F)"; the Contains
                        // check keeps the handle from appearing twice when the text already names
                        // it.
                        shortError = $"{shortError} ({testingCurveHandleId})";
                    }

                    var extraData = new Dictionary<string, object> { ["Distance"] = overlapLength };
                    // Distance is always stored, as 0 when no DTO was found, but GradingErrorType
                    // only when the DTO was present, in which case it is set even when the mapping
                    // gave Unknown; readers of extraData must not assume that key exists.
                    if (gradingErrorType.HasValue) extraData["GradingErrorType"] = gradingErrorType.Value;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessRightOfWayOverlaps", "Right of way overlap error distance extraction",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = overlap.HandleId,
                            ["FlagId"] = overlap.FlagHandleId,
                            ["Distance"] = overlapLength,
                            ["ValueType"] = overlap.Value?.GetType().Name ?? "null"
                        });

                    // The returned id ties the issue to its existing drawing flag in the next
                    // call; the flag handle is non-empty thanks to the filter above, which is why
                    // the null-forgiving operator is safe to apply here.
                    var issueId = _issueStateManager.AddOrUpdateIssue(
                        edge.ObjectId.Handle.ToString(),
                        overlap.FlagHandleId!,
                        issueType,
                        rowTag,
                        shortError,
                        extraData);

                    RegisterExistingFlagWithManager(issueId, overlap.FlagHandleId, edge.ObjectId.Handle.ToString());
                }
            }
        }

        /// <summary>
        /// Collects the lot-line issues for one edge in six passes: node, extension and elevation
        /// lists inside ProcessAttributes; the site result; the feature-line result; the
        /// NodesResult list; the OverlapResult list; and a last pass over other invalid process
        /// attributes. Each pass adds an issue and then registers its flag, with line and flag keys
        /// chosen per pass.
        /// </summary>
        private void ProcessLotLineAttributes(EdgeWrapperBase edge)
        {
            foreach (var processAttribute in edge.Attributes.ProcessAttributes)
            {
                // Node lists add one issue per invalid result with a flag handle, keyed by the
                // node result's own handle rather than the edge handle.
                if (processAttribute.ProcessType == LORDETEC.Civil3D.Common.Types.ProcessType.Nodes &&
                    processAttribute.Value is List<OperationResult> nodeErrorIssues)
                {
                    foreach (var nodeError in nodeErrorIssues)
                    {
                        if (nodeError.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid && !string.IsNullOrEmpty(nodeError.FlagHandleId))
                        {
                            var issueType = DetermineNodeIssueType(nodeError);
                            // Without a PointDistanceError value the distance stays 0, no
                            // GradingErrorType is recorded and no testing curve suffix is added.
                            double nodeErrorDistance = 0;
                            GradingErrorType? nodeGradingErrorType = null;
                            bool hasNodeDistance = false;
                            string testingCurveHandleId = string.Empty;
                            if (nodeError.Value is global::Dtos.PointDistanceError pde)
                            {
                                hasNodeDistance = true;
                                nodeErrorDistance = pde.Distance;
                                nodeGradingErrorType = MapNodeErrorType(pde.ErrorType);
                                testingCurveHandleId = pde.TestingCurveHandleId ?? string.Empty;
                            }
                            string narrative = GetNodeErrorDescription(nodeError);
                            // Example: a node narrative ending in "error for this lot line" has
                            // that phrase turned into "lot lines issue" for the short form shown
                            // in compact views.
                            var shortError = narrative.Replace("error for this lot line", "lot lines issue");
                            // Enhance the short error with the specific testing curve handle so the message reads as a
                            // unique issue identifier (lot/testing-curve pairing) rather than just the lot-line name.
                            if (hasNodeDistance && !string.IsNullOrEmpty(testingCurveHandleId) && !shortError.Contains(testingCurveHandleId))
                            {
                                shortError = $"{shortError} ({testingCurveHandleId})";
                            }
                            var nodeExtraData = new Dictionary<string, object> { ["Distance"] = nodeErrorDistance };
                            if (nodeGradingErrorType.HasValue) nodeExtraData["GradingErrorType"] = nodeGradingErrorType.Value;

                            _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Node error distance extraction",
                                new Dictionary<string, object>
                                {
                                    ["IssueId"] = nodeError.HandleId,
                                    ["FlagId"] = nodeError.FlagHandleId,
                                    ["Distance"] = nodeErrorDistance,
                                    ["ValueType"] = nodeError.Value?.GetType().Name ?? "null"
                                });

                            var issueId = _issueStateManager.AddOrUpdateIssue(
                                nodeError.HandleId,
                                nodeError.FlagHandleId!,
                                issueType,
                                narrative,
                                shortError,
                                nodeExtraData);

                            RegisterExistingFlagWithManager(issueId, nodeError.FlagHandleId, nodeError.HandleId);
                        }
                    }
                }
                else if (processAttribute.ProcessType == LORDETEC.Civil3D.Common.Types.ProcessType.Extensions &&
                         processAttribute.Value is List<EdgeExtension> extensionIssues)
                {
                    // Extension results qualify on their own HandleId, not on a flag handle.
                    foreach (var extension in extensionIssues)
                    {
                        if (extension.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid && !string.IsNullOrEmpty(extension.HandleId))
                        {
                            // The flag comes from the edge's ExtendResult when it has one;
                            // otherwise the extension's own handle is used as the flag id as well
                            // as the line id.
                            var correctFlagId = edge.Attributes.ExtendResult.FlagHandleId ?? extension.HandleId;

                            var issueType = DetermineIssueTypeFromProcessType(LORDETEC.Civil3D.Common.Types.ProcessType.Extensions);
                            var narrative = extension.Error ?? "Extension validation failed";
                            var shortError = narrative.Replace("error for this lot line", "lot lines issue");

                            _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Extension error processing", new Dictionary<string, object>
                            {
                                ["IssueId"] = extension.HandleId,
                                ["FlagId"] = edge.Attributes.ExtendResult.FlagHandleId,
                                ["Error"] = narrative
                            });

                            // Extension and elevation issues carry only GradingErrorType in
                            // extraData and have no Distance entry.
                            var extensionExtraData = new Dictionary<string, object>
                            {
                                ["GradingErrorType"] = MapProcessTypeToErrorType(LORDETEC.Civil3D.Common.Types.ProcessType.Extensions)
                            };

                            var issueId = _issueStateManager.AddOrUpdateIssue(
                                extension.HandleId,
                                correctFlagId,
                                issueType,
                                narrative,
                                shortError,
                                extensionExtraData);

                            RegisterExistingFlagWithManager(issueId, correctFlagId, extension.HandleId);
                        }
                    }
                }
                else if (processAttribute.ProcessType == LORDETEC.Civil3D.Common.Types.ProcessType.Elevations &&
                         processAttribute.Value is List<EdgeElevation> elevationIssues)
                {
                    foreach (var elevation in elevationIssues)
                    {
                        // Elevation results also qualify on HandleId alone; their flag handle is
                        // resolved separately below.
                        if (elevation.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid && !string.IsNullOrEmpty(elevation.HandleId))
                        {
                            // CRITICAL: Use the dictionary customer flag ID for EdgeElevation
                            // NOT the testing curve flag ID from ElevationResult
                            var correctFlagId = elevation.FlagHandleId ?? edge.Attributes.ElevationResult.FlagHandleId ?? elevation.HandleId;

                            var issueType = DetermineIssueTypeFromProcessType(LORDETEC.Civil3D.Common.Types.ProcessType.Elevations);
                            var narrative = elevation.Error ?? "Elevation validation failed";
                            var shortError = narrative.Replace("error for this lot line", "lot lines issue");

                            _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Elevation error processing", new Dictionary<string, object>
                            {
                                ["IssueId"] = elevation.HandleId,
                                ["FlagId"] = correctFlagId,
                                ["Error"] = narrative
                            });

                            var elevationExtraData = new Dictionary<string, object>
                            {
                                ["GradingErrorType"] = MapProcessTypeToErrorType(LORDETEC.Civil3D.Common.Types.ProcessType.Elevations)
                            };

                            var issueId = _issueStateManager.AddOrUpdateIssue(
                                elevation.HandleId,
                                correctFlagId,
                                issueType,
                                narrative,
                                shortError,
                                elevationExtraData);

                            RegisterExistingFlagWithManager(issueId, correctFlagId, elevation.HandleId);
                        }
                    }
                }
            }

            // SITE: Direct mapping to SITE_FAILED
            // Suppressed in LineWork2D mode because performing a full closed-plot site test
            // on a 2D rubber-band polyline (open, possibly self-intersecting, never
            // converted to a closed lot site) produces noise -- no closed lot site or
            // feature line lists exist for this mode, so site/FL results are meaningless
            // and should not surface as user-facing issues.
            if (_currentProcessType != LORDETEC.Civil3D.Common.Types.ProcessType.LineWork2D &&
                edge.Attributes.SiteResult != null && edge.Attributes.SiteResult.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid)
            {
                // Site issues use the edge handle as both line id and flag id, carry no Distance
                // entry, and fall back to a fixed narrative when the result has no error text.
                var issueType = "SITE_FAILED";
                var narrative = edge.Attributes.SiteResult.Error ?? "Site validation failed";
                var shortError = narrative.Replace("error for this lot line", "lot lines issue");

                _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Site error processing", new Dictionary<string, object>
                {
                    ["IssueId"] = edge.ObjectId.Handle.ToString(),
                    ["Error"] = narrative
                });

                var siteExtraData = new Dictionary<string, object>
                {
                    ["GradingErrorType"] = GradingErrorType.SiteFailed
                };

                var issueId = _issueStateManager.AddOrUpdateIssue(
                    edge.ObjectId.Handle.ToString(),
                    edge.ObjectId.Handle.ToString(),
                    issueType,
                    narrative,
                    shortError,
                    siteExtraData);

                RegisterExistingFlagWithManager(issueId, edge.ObjectId.Handle.ToString(), edge.ObjectId.Handle.ToString());
            }

            // FEATURE LINES: Direct mapping to FEATURE_LINE_FAILED
            // Suppressed in LineWork2D mode for the same reason as site results above:
            // feature lines are not produced for open 2D rubber-band polylines, so any
            // FL entries from the validation pipeline are not meaningful.
            if (_currentProcessType != LORDETEC.Civil3D.Common.Types.ProcessType.LineWork2D &&
                edge.Attributes.FeatureLineResult != null && edge.Attributes.FeatureLineResult.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid)
            {
                // Keyed the same way as the site issue, by the edge handle for both line and flag.
                var issueType = "FEATURE_LINE_FAILED";
                var narrative = edge.Attributes.FeatureLineResult.Error ?? "Feature line creation failed";
                var shortError = narrative.Replace("error for this lot line", "lot lines issue");

                _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Feature line error processing", new Dictionary<string, object>
                {
                    ["IssueId"] = edge.ObjectId.Handle.ToString(),
                    ["Error"] = narrative
                });

                var featureExtraData = new Dictionary<string, object> { ["GradingErrorType"] = GradingErrorType.FeatureLineFailed };
                var issueId = _issueStateManager.AddOrUpdateIssue(
                    edge.ObjectId.Handle.ToString(),
                    edge.ObjectId.Handle.ToString(),
                    issueType,
                    narrative,
                    shortError,
                    featureExtraData);

                RegisterExistingFlagWithManager(issueId, edge.ObjectId.Handle.ToString(), edge.ObjectId.Handle.ToString());
            }

            // Check legacy NodesResult.Value for additional node errors
            var nodeErrorIssues2 = edge.Attributes.NodesResult?.Value as List<OperationResult>;
            // Applies the same rules as the node list in ProcessAttributes: invalid results with a
            // flag handle, keyed by the node's own handle, with distance and error kind read from
            // a PointDistanceError value.
            if (nodeErrorIssues2 != null)
            {
                foreach (var nodeError in nodeErrorIssues2.Where(e => e.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid && !string.IsNullOrEmpty(e.FlagHandleId)))
                {
                    var issueType = DetermineNodeIssueType(nodeError);
                    double nodeErrorDistance = 0;
                    GradingErrorType? nodeGradingErrorType = null;
                    bool hasNodeDistance = false;
                    string testingCurveHandleId = string.Empty;
                    if (nodeError.Value is global::Dtos.PointDistanceError pde2)
                    {
                        hasNodeDistance = true;
                        nodeErrorDistance = pde2.Distance;
                        nodeGradingErrorType = MapNodeErrorType(pde2.ErrorType);
                        testingCurveHandleId = pde2.TestingCurveHandleId ?? string.Empty;
                    }
                    string narrative2 = GetNodeErrorDescription(nodeError);
                    var shortError = narrative2.Replace("error for this lot line", "lot lines issue");
                    // Enhance the short error with the specific testing curve handle so the message reads as a
                    // unique issue identifier (lot/testing-curve pairing) rather than just the lot-line name.
                    if (hasNodeDistance && !string.IsNullOrEmpty(testingCurveHandleId) && !shortError.Contains(testingCurveHandleId))
                    {
                        shortError = $"{shortError} ({testingCurveHandleId})";
                    }
                    var nodeExtraData = new Dictionary<string, object> { ["Distance"] = nodeErrorDistance };
                    if (nodeGradingErrorType.HasValue) nodeExtraData["GradingErrorType"] = nodeGradingErrorType.Value;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Node error from NodesResult.Value processing", new Dictionary<string, object>
                    {
                        ["IssueId"] = nodeError.HandleId,
                        ["FlagId"] = nodeError.FlagHandleId,
                        ["Distance"] = nodeErrorDistance,
                        ["ValueType"] = nodeError.Value?.GetType().Name ?? "null"
                    });

                    var issueId = _issueStateManager.AddOrUpdateIssue(
                        nodeError.HandleId,
                        nodeError.FlagHandleId!,
                        issueType,
                        narrative2,
                        shortError,
                        nodeExtraData);

                    RegisterExistingFlagWithManager(issueId, nodeError.FlagHandleId, nodeError.HandleId);
                }
            }

            // Lot-line overlaps come from OverlapResult; unlike the right-of-way path, the
            // description names a "lot line" and the short form replaces "error for this lot
            // line". Issues are keyed by the edge handle and the overlap's flag handle.
            var overlapAttributes = edge.Attributes.OverlapResult?.Value as List<OperationResult>;
            if (overlapAttributes != null)
            {
                foreach (var overlap in overlapAttributes.Where(o => o.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid && !string.IsNullOrEmpty(o.FlagHandleId)))
                {
                    var issueType = DetermineOverlapIssueType(overlap);
                    string rowTag = GetOverlapErrorDescription(overlap, "lot line");
                    var shortError = rowTag.Replace("error for this lot line", "lot lines issue");

                    // Extract overlap length from OperationResult.Value for distance calculation
                    double overlapLength = 0;
                    GradingErrorType? gradingErrorType2 = null;
                    string testingCurveHandleId = string.Empty;
                    if (overlap.Value is global::Dtos.OverlapSegmentDto overlapSegmentDto)
                    {
                        overlapLength = overlapSegmentDto.OverlapLength;
                        gradingErrorType2 = MapOverlapErrorType(overlapSegmentDto.OverlapType);
                        testingCurveHandleId = overlapSegmentDto.TestingCurveHandleId ?? string.Empty;

                        _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Extracted overlap length from OverlapSegmentDto",
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = overlap.HandleId,
                                ["OverlapLength"] = overlapLength,
                                ["GradingErrorType"] = gradingErrorType2.ToString()
                            });
                    }

                    // Enhance the short error with the specific testing curve handle so the message reads as a
                    // unique issue identifier (lot/testing-curve pairing) rather than just the lot-line name.
                    if (!string.IsNullOrEmpty(testingCurveHandleId) && !shortError.Contains(testingCurveHandleId))
                    {
                        // Same suffix rule as the right-of-way path: the testing curve handle is
                        // appended in parentheses unless the text already contains it.
                        shortError = $"{shortError} ({testingCurveHandleId})";
                    }

                    // Same extraData shape as right-of-way overlaps: Distance always present,
                    // GradingErrorType only when an OverlapSegmentDto was found.
                    var extraData = new Dictionary<string, object> { ["Distance"] = overlapLength };
                    if (gradingErrorType2.HasValue) extraData["GradingErrorType"] = gradingErrorType2.Value;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Overlap error distance extraction",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = overlap.HandleId,
                            ["FlagId"] = overlap.FlagHandleId,
                            ["Distance"] = overlapLength,
                            ["ValueType"] = overlap.Value?.GetType().Name ?? "null"
                        });

                    var issueId = _issueStateManager.AddOrUpdateIssue(
                        edge.ObjectId.Handle.ToString(),
                        overlap.FlagHandleId!,
                        issueType,
                        rowTag,
                        shortError,
                        extraData);

                    RegisterExistingFlagWithManager(issueId, overlap.FlagHandleId, edge.ObjectId.Handle.ToString());
                }
            }

            // Last pass for process types without a dedicated branch. Nodes, Overlaps,
            // RightOfWaysOverlaps, Elevations and Extensions are excluded because their results
            // are read from their own lists above; the attribute itself must be invalid and carry
            // a flag handle.
            foreach (var processAttribute in edge.Attributes.ProcessAttributes)
            {
                if (processAttribute.ProcessType != LORDETEC.Civil3D.Common.Types.ProcessType.Nodes &&
                    processAttribute.ProcessType != LORDETEC.Civil3D.Common.Types.ProcessType.Overlaps &&
                    processAttribute.ProcessType != LORDETEC.Civil3D.Common.Types.ProcessType.RightOfWaysOverlaps &&
                    processAttribute.ProcessType != LORDETEC.Civil3D.Common.Types.ProcessType.Elevations &&
                    processAttribute.ProcessType != LORDETEC.Civil3D.Common.Types.ProcessType.Extensions &&
                    processAttribute.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid &&
                    !string.IsNullOrEmpty(processAttribute.FlagHandleId))
                {
                    // All text is built from the enum name. Example: a process type named X gives
                    // issue type "X", narrative "X error for this lot line" and short error "X lot
                    // lines issue".
                    var issueType = processAttribute.ProcessType.ToString();
                    string narrative = $"{issueType} error for this lot line";
                    var shortError = $"{issueType} lot lines issue";

                    var otherErrorType = MapProcessTypeToErrorType(processAttribute.ProcessType);
                    var otherExtraData = new Dictionary<string, object> { ["GradingErrorType"] = otherErrorType };

                    // Keyed by the attribute's own handle and flag handle, with only the mapped
                    // GradingErrorType in extraData.
                    var issueId = _issueStateManager.AddOrUpdateIssue(
                        processAttribute.HandleId,
                        processAttribute.FlagHandleId!,
                        issueType,
                        narrative,
                        shortError,
                        otherExtraData);

                    RegisterExistingFlagWithManager(issueId, processAttribute.FlagHandleId, processAttribute.HandleId);
                }
            }
        }

        /// <summary>
        /// Returns the same type string for every node result.
        /// </summary>
        private string DetermineNodeIssueType(OperationResult nodeError)
        {
            return "Node";
        }

        /// <summary>
        /// Maps NodeErrorType to specific GradingErrorType for proper distance retrieval
        /// </summary>
        /// <param name="nodeErrorType">The node error type from the Node object</param>
        /// <returns>The corresponding GradingErrorType</returns>
        private static GradingErrorType MapNodeErrorType(NodeErrorType nodeErrorType)
        {
            // The method is static, so the local takes the logger singleton because the instance
            // logger field is not reachable here.
            var _logger = GradingFeatureLinesLogger.Instance;
            _logger.LogOperation("GradingFeatureLinesReviewViewModel.MapNodeErrorType", "Mapping NodeErrorType to GradingErrorType", new Dictionary<string, object>
            {
                ["InputNodeErrorType"] = nodeErrorType.ToString(),
                ["InputNodeErrorTypeValue"] = (int)nodeErrorType
            });

            // Only Overhang and Underhang map to specific kinds; None and any value not listed
            // fall to Unknown, so an integer cast to NodeErrorType with no named member also gives
            // Unknown rather than throwing.
            var result = nodeErrorType switch
            {
                NodeErrorType.Overhang => GradingErrorType.NodeOverhang,
                NodeErrorType.Underhang => GradingErrorType.NodeUnderhang,
                NodeErrorType.None => GradingErrorType.Unknown,
                _ => GradingErrorType.Unknown
            };

            // Input and output are logged with their integer values so a mismatch between the two
            // enums shows in the log.
            _logger.LogOperation("GradingFeatureLinesReviewViewModel.MapNodeErrorType", "Mapping result", new Dictionary<string, object>
            {
                ["InputNodeErrorType"] = nodeErrorType.ToString(),
                ["OutputGradingErrorType"] = result.ToString(),
                ["OutputGradingErrorTypeValue"] = (int)result
            });

            return result;
        }

        /// <summary>
        /// Maps OverlapErrorType to specific GradingErrorType for proper distance retrieval
        /// </summary>
        /// <param name="overlapErrorType">The overlap error type from the OverlapSegment object</param>
        /// <returns>The corresponding GradingErrorType</returns>
        private static GradingErrorType MapOverlapErrorType(OverlapErrorType overlapErrorType)
        {
            // Static for the same reason as MapNodeErrorType, so it also logs through the
            // singleton.
            var _logger = GradingFeatureLinesLogger.Instance;
            _logger.LogOperation("GradingFeatureLinesReviewViewModel.MapOverlapErrorType", "Mapping OverlapErrorType to GradingErrorType", new Dictionary<string, object>
            {
                ["InputOverlapErrorType"] = overlapErrorType.ToString(),
                ["InputOverlapErrorTypeValue"] = (int)overlapErrorType
            });

            // Each of the four listed overlap kinds maps to its own GradingErrorType, with
            // GeomtricalError keeping its enum spelling; anything else becomes Unknown, which
            // callers still store in extraData.
            var result = overlapErrorType switch
            {
                OverlapErrorType.Overlap => GradingErrorType.OverlapGeneric,
                OverlapErrorType.FullyEnclosed => GradingErrorType.OverlapFullyEnclosed,
                OverlapErrorType.PartialOverlap => GradingErrorType.OverlapPartial,
                OverlapErrorType.GeomtricalError => GradingErrorType.OverlapGeometricalError,
                _ => GradingErrorType.Unknown
            };

            _logger.LogOperation("GradingFeatureLinesReviewViewModel.MapOverlapErrorType", "Mapping result", new Dictionary<string, object>
            {
                ["InputOverlapErrorType"] = overlapErrorType.ToString(),
                ["OutputGradingErrorType"] = result.ToString(),
                ["OutputGradingErrorTypeValue"] = (int)result
            });

            return result;
        }
    }
}
