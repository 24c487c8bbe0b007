/*
 * Turns the issue ordering sent by the embedded web review table into stored navigation order and
 * uses that order to choose which grading issue the drawing view moves to next. OnUpdateIssueOrder
 * normalizes the payload, drops empty or repeated updates, saves the new order and keeps the one
 * before it under _uiIssueOrderLock, and may schedule a one-time or sort-driven autofocus on the
 * first listed issue. TriggerAutoFocusIfEnabledAsync picks either a requested issue or the next
 * one after an anchor, skips issues whose flag entity is gone from the drawing database, and hands
 * the result to FocusOnIssueAsync. Next-issue lookup walks the current UI order, then the previous
 * one, then falls back to a wrap-around index over the active issues, using _currentFocusedIssueId
 * when no anchor is passed.
 */
using System;
using System.Data;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using AcCore = Autodesk.Aec.ApplicationServices;
using LORDETEC.Civil3D.Common.Loggers;
using System.Threading;
using System.Web;
using Acadap = Autodesk.AutoCAD.ApplicationServices.Application;
using LORDETEC.Civil3D.Common.Dtos;


namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the simplified Grading Feature Lines Review UI.
    /// Manages autofocus behavior and state synchronization for the simplified dashboard.
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Accepts the ordering in five shapes: null, a JObject, a JArray, a JSON string, or any
        /// other object that is serialized to JSON first. Object forms carry issueIds and
        /// sortOption in camelCase or PascalCase, while array forms carry only ids and leave the
        /// sort option null. Any exception is traced as "faulted" and logged instead of being
        /// thrown, so a payload that fails to parse leaves the stored order as it was.
        /// </summary>
        private void OnUpdateIssueOrder(object? rawOrder)
        {
            try
            {
                List<string>? incomingIssueIds = null;
                string? incomingSortOption = null;

                // A null payload counts as an empty list, so it reaches the empty-update guard
                // below like any other empty order.
                if (rawOrder == null)
                {
                    incomingIssueIds = new List<string>();
                }
                else if (rawOrder is JObject incomingObject)
                {
                    // The camelCase key is read first and the PascalCase key is the fallback; if
                    // neither exists the ids stay null and turn into an empty list during
                    // sanitizing.
                    incomingIssueIds = incomingObject["issueIds"]?.ToObject<List<string>>()
                                      ?? incomingObject["IssueIds"]?.ToObject<List<string>>();
                    incomingSortOption = incomingObject["sortOption"]?.ToString()
                                         ?? incomingObject["SortOption"]?.ToString();
                }
                else if (rawOrder is JArray incomingArray)
                {
                    incomingIssueIds = incomingArray.ToObject<List<string>>();
                }
                else if (rawOrder is string raw)
                {
                    // Whitespace before a leading brace is allowed. Text starting with a brace is
                    // read as an object payload, and any other text must deserialize as a string
                    // array or the catch block takes over.
                    if (raw.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    {
                        var parsedObject = JObject.Parse(raw);
                        incomingIssueIds = parsedObject["issueIds"]?.ToObject<List<string>>()
                                          ?? parsedObject["IssueIds"]?.ToObject<List<string>>();
                        incomingSortOption = parsedObject["sortOption"]?.ToString()
                                             ?? parsedObject["SortOption"]?.ToString();
                    }
                    else
                    {
                        incomingIssueIds = JsonConvert.DeserializeObject<List<string>>(raw);
                    }
                }
                else
                {
                    // Values of other types, such as DTOs or anonymous objects, are round-tripped
                    // through JSON so the same object-or-array rule applies to them.
                    var rawJson = JsonConvert.SerializeObject(rawOrder);
                    if (rawJson.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    {
                        var parsedObject = JObject.Parse(rawJson);
                        incomingIssueIds = parsedObject["issueIds"]?.ToObject<List<string>>()
                                          ?? parsedObject["IssueIds"]?.ToObject<List<string>>();
                        incomingSortOption = parsedObject["sortOption"]?.ToString()
                                             ?? parsedObject["SortOption"]?.ToString();
                    }
                    else
                    {
                        incomingIssueIds = JsonConvert.DeserializeObject<List<string>>(rawJson);
                    }
                }

                // Sanitizing removes blank ids, trims the rest and removes case-insensitive
                // duplicates, keeping the first one seen. For example [" A1", "a1", "", "B2"]
                // becomes ["A1", "B2"].
                var sanitizedIssueIds = (incomingIssueIds ?? new List<string>())
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Guard against transient empty updates while active issues still exist.
                var activeIssues = _issueStateManager.GetActiveIssues().ToList();
                // An empty order is ignored while active issues exist, so nothing is stored and no
                // autofocus runs. When there are no active issues, an empty order goes on and is
                // stored.
                if (sanitizedIssueIds.Count == 0 && activeIssues.Count > 0)
                {
                    var ignoredData = new Dictionary<string, object>
                    {
                        ["issue_count"] = sanitizedIssueIds.Count,
                        ["active_issue_count"] = activeIssues.Count,
                        ["sort_option"] = incomingSortOption ?? string.Empty
                    };
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_issue_order_received",
                        "review_interaction",
                        outcome: "ignored_empty",
                        data: ignoredData,
                        isPromotionCritical: true);
                    return;
                }

                // Counts as a change only when a sort option was already known and the new one is
                // different, ignoring case; the first sort option ever received is never a change.
                var sortOptionChanged = !string.IsNullOrEmpty(_uiSortOption)
                                        && !string.IsNullOrEmpty(incomingSortOption)
                                        && !string.Equals(_uiSortOption, incomingSortOption, StringComparison.OrdinalIgnoreCase);

                // A payload with no sort option keeps the last known _uiSortOption, so a plain id
                // array does not clear it.
                if (!string.IsNullOrEmpty(incomingSortOption))
                {
                    _uiSortOption = incomingSortOption;
                }

                // The signature joins the sort option and the ids with '|', for example
                // "name|A1|B2". The comparison below is ordinal, so a difference only in letter
                // case still counts as a new order.
                var orderSignature = $"{incomingSortOption ?? string.Empty}|{string.Join("|", sanitizedIssueIds)}";
                // The order fields are read under the same lock by the navigation helpers, so
                // swapping current and previous order here happens as one step for them.
                lock (_uiIssueOrderLock)
                {
                    // The same sort and the same ids as last time means nothing is stored and no
                    // autofocus is considered. Only the log and trace record the repeat.
                    if (string.Equals(_lastUiIssueOrderSignature, orderSignature, StringComparison.Ordinal))
                    {
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.OnUpdateIssueOrder",
                            "Ignoring duplicate issue ordering from UI",
                            new Dictionary<string, object>
                            {
                                ["SanitizedIdsCount"] = sanitizedIssueIds.Count,
                                ["FirstIds"] = sanitizedIssueIds.Take(5).ToList(),
                                ["SortOption"] = incomingSortOption ?? "none"
                            });
                        var duplicateData = new Dictionary<string, object>
                        {
                            ["issue_count"] = sanitizedIssueIds.Count,
                            ["sort_option"] = incomingSortOption ?? string.Empty
                        };
                        RecordAutofixUiTraceEvent(
                            null,
                            "review_issue_order_received",
                            "review_interaction",
                            outcome: "duplicate",
                            data: duplicateData,
                            isPromotionCritical: true);
                        return;
                    }

                    // The outgoing order is kept as a copy so the next-issue walk can still place
                    // an anchor that was dropped from the new order.
                    _previousUiIssueOrder = _uiIssueOrder?.ToList() ?? new List<string>();
                    _uiIssueOrder = sanitizedIssueIds;
                    _lastUiIssueOrderSignature = orderSignature;
                }

                var activeIdSet = new HashSet<string>(activeIssues.Select(i => i.IssueId), StringComparer.OrdinalIgnoreCase);
                var staleOrderedIds = sanitizedIssueIds.Where(id => !activeIdSet.Contains(id)).Take(8).ToList();
                var missingActiveIds = activeIssues
                    .Select(i => i.IssueId)
                    .Where(id => !sanitizedIssueIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    .Take(8)
                    .ToList();

                // The target for either autofocus kind is the first id in the new order; it is
                // null when the order is empty, which turns off both kinds.
                var firstIssueIdForAutofocus = sanitizedIssueIds.FirstOrDefault();

                // Launch autofix is deferred until both GetIssuesMaps completes and publish settles
                // (see SimplifiedGradingReviewCommands.LaunchSimplifiedGradingReviewAutofixFlow).
                // If sort-resync fires before that, suppressed viewport autofocus is missed and the
                // first nav uses the wrong "next" walk (NextAfter(first) instead of NextAfter(current)).
                // This initial ordering handoff selects the first issue exactly once in the then-current
                // sort; it must run regardless of AutoFocusEnabled so the flagged drawing always lands on
                // the FIRST issue. Subsequent ordering updates come from the column sorters
                // and use the sort-resync path below, which still requires AutoFocusEnabled.
                bool shouldAutofocusInitialOrder = !_receivedUiIssueOrderForAutofocus
                                                   && !string.IsNullOrEmpty(firstIssueIdForAutofocus);
                // A sort-resync autofocus needs autofocus enabled, a real sort-option change and
                // no autofix chain in progress.
                bool shouldAutofocusAfterSortChange = AutoFocusEnabled
                                                      && sortOptionChanged
                                                      && !IsInAutofixChain()
                                                      && !string.IsNullOrEmpty(firstIssueIdForAutofocus);

                // Each of these conditions blocks both autofocus kinds. The initial-order flag is
                // only set when focus is actually scheduled, so a suppressed first order leaves
                // the initial autofocus available for a later update.
                var suppressUiOrderAutofocus = IsAutofixPublishBatchActive()
                                               || _trimExtendAutofixInProgress
                                               || _bulkAutofixInProgress
                                               || _holdAutofocusAfterUndoRedo;

                if (!suppressUiOrderAutofocus && (shouldAutofocusInitialOrder || shouldAutofocusAfterSortChange))
                {
                    // The flag is set for either kind, so a sort resync that is scheduled first
                    // also uses up the one-time initial autofocus. When both conditions hold, the
                    // "SortResync" label wins.
                    _receivedUiIssueOrderForAutofocus = true;
                    ScheduleUiOrderAutofocus(
                        firstIssueIdForAutofocus,
                        shouldAutofocusAfterSortChange ? "SortResync" : "InitialOrder");
                }

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnUpdateIssueOrder",
                    "Received updated issue ordering from UI",
                    new Dictionary<string, object>
                    {
                        ["TotalIdsReceived"] = incomingIssueIds?.Count ?? 0,
                        ["SanitizedIdsCount"] = sanitizedIssueIds.Count,
                        ["FirstIds"] = sanitizedIssueIds.Take(5).ToList(),
                        ["SortOption"] = incomingSortOption ?? "none",
                        ["SortChanged"] = sortOptionChanged,
                        ["UiOrderAutofocusSuppressed"] = suppressUiOrderAutofocus,
                        ["InitialAutofocusScheduled"] = shouldAutofocusInitialOrder && !suppressUiOrderAutofocus,
                        ["SortResyncAutofocusScheduled"] = shouldAutofocusAfterSortChange && !suppressUiOrderAutofocus
                    });
                // The scheduled flags recorded here are combined with the suppression flag, so
                // they match what the block above actually did.
                var autofixData = new Dictionary<string, object>
                {
                    ["issue_count"] = sanitizedIssueIds.Count,
                    ["sort_option"] = incomingSortOption ?? string.Empty,
                    ["sort_changed"] = sortOptionChanged,
                    ["autofocus_suppressed"] = suppressUiOrderAutofocus,
                    ["initial_autofocus_scheduled"] = shouldAutofocusInitialOrder && !suppressUiOrderAutofocus,
                    ["sort_resync_autofocus_scheduled"] = shouldAutofocusAfterSortChange && !suppressUiOrderAutofocus
                };
                RecordAutofixUiTraceEvent(
                    null,
                    "review_issue_order_received",
                    "review_interaction",
                    outcome: "applied",
                    data: autofixData,
                    isPromotionCritical: true);
            }
            catch (Exception ex)
            {
                // Only the payload's runtime type goes into the trace; the raw payload text goes
                // only to the error log below.
                var autofixData = new Dictionary<string, object>
                {
                    ["raw_order_type"] = rawOrder?.GetType().FullName ?? "null"
                };
                RecordAutofixUiTraceEvent(
                    null,
                    "review_issue_order_received",
                    "review_interaction",
                    outcome: "faulted",
                    ex: ex,
                    data: autofixData,
                    isPromotionCritical: true);
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnUpdateIssueOrder",
                    "Failed to process issue order update",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["RawOrderType"] = rawOrder?.GetType().FullName ?? "null",
                        ["RawOrder"] = rawOrder?.ToString() ?? "null"
                    });
            }
        }

        /// <summary>
        /// Triggers autofocus on an issue based on autofocus settings.
        /// Uses active issues from state manager rather than diff-based detection.
        /// </summary>
        private async Task TriggerAutoFocusIfEnabledAsync(string? specificIssueId = null, string? anchorIssueIdForNavigation = null, bool forceUiSelectionOnly = false, bool forceViewportWork = false, string? traceSessionId = null)
        {
            // The flow id comes from an atomic counter and ties together every focus-flow log
            // entry written during this call.
            var flowId = BeginFocusFlow("TriggerAutoFocusIfEnabled");

            // When autofocus is disabled or a bulk autofix is running, the call returns before the
            // issue state is read, and _currentFocusedIssueId is left unchanged.
            if (!_autoFocusEnabled || _bulkAutofixInProgress)
            {
                LogFocusFlow(flowId, "AutoFocus.Skipped", _bulkAutofixInProgress
                    ? "AutoFocus suspended during bulk autofix - skipping trigger"
                    : "AutoFocus is disabled - skipping trigger",
                    BuildFocusFlowSnapshot(action: "TriggerAutoFocus"));
                return;
            }

            // Wear-out guard: don't move the viewer onto a new issue while a publish
            // response wear-out burst is still in flight. The survivors handler re-fires
            // autofocus when the suppression window expires, so deferring loses nothing.
            if (IsWebViewPublishSuppressed())
            {
                LogFocusFlow(flowId, "AutoFocus.Deferred",
                    "Autofocus deferred during suppressed publish window",
                    BuildFocusFlowSnapshot(
                        action: "TriggerAutoFocus",
                        issueId: specificIssueId,
                        anchorIssueId: anchorIssueIdForNavigation));
                return;
            }

            try
            {
                var activeIssues = _issueStateManager.GetActiveIssues().ToList();

                // With no active issues the tracked focus is cleared, so the next navigation has
                // no anchor and starts from the first issue.
                if (!activeIssues.Any())
                {
                    LogFocusFlow(flowId, "AutoFocus.NoIssues",
                        "No active issues available for autofocus",
                        BuildFocusFlowSnapshot(action: "TriggerAutoFocus"));
                    _currentFocusedIssueId = null;
                    return;
                }

                GradingElementPreparationStatus? issueToFocus = null;
                // An explicit anchor takes priority over the tracked focused issue. The anchor
                // only decides what comes after it and is never focused itself.
                var navigationAnchorIssueId = !string.IsNullOrEmpty(anchorIssueIdForNavigation)
                    ? anchorIssueIdForNavigation
                    : _currentFocusedIssueId;

                // If specific issue requested, try to focus on it
                if (!string.IsNullOrEmpty(specificIssueId))
                {
                    // A requested id that is not among the active issues gives null, and no other
                    // issue is tried in its place, so nothing gets focused.
                    issueToFocus = activeIssues.FirstOrDefault(i =>
                        string.Equals(i.IssueId, specificIssueId, StringComparison.OrdinalIgnoreCase));
                    
                    LogFocusFlow(flowId, "AutoFocus.SpecificIssue",
                        "Focusing on specific requested issue",
                        BuildFocusFlowSnapshot(
                            action: "TriggerAutoFocus",
                            issueId: specificIssueId,
                            anchorIssueId: navigationAnchorIssueId));
                }
                else
                {
                    // Default behavior: find next issue to focus on
                    // Uses previously focused issue as anchor for seamless navigation during live updates
                    issueToFocus = GetNextFocusableIssue(activeIssues, navigationAnchorIssueId);
                    
                    LogFocusFlow(flowId, "AutoFocus.NextIssue",
                        issueToFocus != null ? "Selected next issue for autofocus" : "No suitable next issue",
                        BuildFocusFlowSnapshot(
                            action: "TriggerAutoFocus",
                            issueId: issueToFocus?.IssueId,
                            anchorIssueId: navigationAnchorIssueId));
                }

                // When the chosen issue, including a requested one, has no live flag, the walk
                // moves on from it. GetNextFocusableIssue itself skips any further flagless issues
                // and may return null.
                if (issueToFocus != null && !IsIssueFlagPresentInDatabase(issueToFocus))
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.TriggerAutoFocusIfEnabled",
                        "Selected issue flag missing - advancing autofocus without resolving",
                        new Dictionary<string, object>
                        {
                            ["FocusFlowId"] = flowId,
                            ["IssueId"] = issueToFocus.IssueId,
                            ["FlagId"] = issueToFocus.FlagId
                        });

                    issueToFocus = GetNextFocusableIssue(activeIssues, issueToFocus.IssueId);
                }

                if (issueToFocus != null)
                {
                    List<string> uiOrderSnapshot;
                    // Only the first eight ids are copied, under the lock, and they are used just
                    // for the log entry below.
                    lock (_uiIssueOrderLock)
                    {
                        uiOrderSnapshot = (_uiIssueOrder ?? new List<string>()).Take(8).ToList();
                    }

                    var msSinceLastAutofixActivity = GetMsSinceLastAutofixActivity();
                    // forceUiSelectionOnly turns viewport work off in every case. Otherwise
                    // viewport work happens when it is forced or when no autofix chain is running.
                    // For example, inside a chain with neither flag set, only the table selection
                    // changes.
                    var inAutofixChain = IsInAutofixChain();
                    // Only move the drawing at trim/extend safe points when this path owns it
                    // (user navigation or extend completion), never during that autofix's own walk.
                    // Critical-upload stragglers reuse the user path and get forceViewportWork so
                    // a follow-on ordering re-drive still advances the view.
                    var performViewportWork = !forceUiSelectionOnly && (forceViewportWork || !inAutofixChain);

                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.TriggerAutoFocusIfEnabled",
                        "Triggering autofocus on selected issue",
                        new Dictionary<string, object>
                        {
                            ["FocusFlowId"] = flowId,
                            ["IssueId"] = issueToFocus.IssueId,
                            ["IssueType"] = issueToFocus.LotLineIssueType,
                            ["FlagId"] = issueToFocus.FlagId,
                            ["TotalActiveIssues"] = activeIssues.Count,
                            ["TrackedFocusedIssue"] = _currentFocusedIssueId ?? "none",
                            ["NavigationAnchor"] = navigationAnchorIssueId ?? "none",
                            ["SpecificIssueRequested"] = !string.IsNullOrEmpty(specificIssueId),
                            ["PreferCommandZoomOnly"] = true,
                            ["ForceUiSelectionOnly"] = forceUiSelectionOnly,
                            ["ForceViewportWork"] = forceViewportWork,
                            ["InAutofixChain"] = inAutofixChain,
                            ["MsSinceLastAutofix"] = msSinceLastAutofixActivity,
                            ["PerformViewportWork"] = performViewportWork,
                            ["UiIssueOrderPreview"] = uiOrderSnapshot,
                            ["SelectedIssueStillActive"] = activeIssues.Any(i => string.Equals(i.IssueId, issueToFocus.IssueId, StringComparison.OrdinalIgnoreCase))
                        });

                    // Live updates should move the user to the newly selected issue regardless of who prompted update.
                    // The selected navigation anchor only controls which issue comes next when transitioning away.
                    // Selecting the issue in the UI table must not kick off a viewport walk while an autofix
                    // chain is converging, otherwise the host publish loses a target and navigates elsewhere.
                    await FocusOnIssueAsync(issueToFocus, preferCommandZoomOnly: true, allowSetCurrentViewFallback: false, allowCommandZoomFallback: true, applyHighlight: false, performViewportWork: performViewportWork, traceSessionId: traceSessionId);
                }
                else
                {
                    // With nothing to focus, the tracked focused issue keeps its old value and the
                    // viewer stays where it is.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.TriggerAutoFocusIfEnabled",
                        "No suitable issue found for autofocus",
                        new Dictionary<string, object>
                        {
                            ["FocusFlowId"] = flowId,
                            ["TotalActiveIssues"] = activeIssues.Count,
                            ["TrackedFocusedIssue"] = _currentFocusedIssueId ?? "none",
                            ["NavigationAnchor"] = navigationAnchorIssueId ?? "none",
                            ["SpecificIssueRequested"] = specificIssueId ?? "none"
                        });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers that await this method never see
                // an autofocus failure.
                LogFocusFlow(flowId, "AutoFocus.Error",
                    "Error during autofocus trigger",
                    BuildFocusFlowSnapshot(
                        action: "TriggerAutoFocus",
                        error: ex.Message));
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.TriggerAutoFocusIfEnabled",
                    "Error during autofocus trigger",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["FocusFlowId"] = flowId,
                        ["AutoFocusEnabled"] = _autoFocusEnabled,
                        ["ActiveIssuesCount"] = _issueStateManager?.GetActiveIssues()?.Count ?? 0,
                        ["SpecificIssueId"] = specificIssueId ?? "null",
                        ["NavigationAnchor"] = anchorIssueIdForNavigation ?? "null"
                    });
            }
        }

        /// <summary>
        /// Returns true only when the issue's StatusMark flag still resolves to a live entity in the
        /// database. A short-lived stale flag entity may survive a batch publish (its stale-erase
        /// callback was deferred or dropped), so the flag-id record alone is not enough to trust.
        /// </summary>
        private bool IsIssueFlagPresentInDatabase(GradingElementPreparationStatus issue)
        {
            // A null issue or one without a flag id can't be looked up and counts as absent.
            if (issue == null || string.IsNullOrEmpty(issue.FlagId))
            {
                return false;
            }

            // A resolved id must still be non-null, valid and not erased; any one failing check
            // marks the flag as missing.
            return TryResolveIssueFlagObjectId(issue, nameof(IsIssueFlagPresentInDatabase), out var flagObjId)
                && flagObjId != ObjectId.Null
                && flagObjId.IsValid
                && !flagObjId.IsErased;
        }

        /// <summary>
        /// Marks an issue as resolved in the state manager, first by line id, flag id and issue
        /// type, then by flag id alone. Returns false for a null issue or when neither lookup
        /// resolves it.
        /// </summary>
        private bool TryResolveIssueInState(GradingElementPreparationStatus issue, string resolutionMethod)
        {
            if (issue == null)
            {
                return false;
            }

            // The primary match uses the line id, flag id and issue type together.
            if (_issueStateManager.ResolveIssue(issue.LineId, issue.FlagId, issue.LotLineIssueType, resolutionMethod))
            {
                return true;
            }

            // Fallback for id drift: if line id is stale/missing we can still resolve by FlagId
            // when exactly one active row carries it.
            return _issueStateManager.ResolveActiveIssueByFlagId(issue.FlagId, resolutionMethod);
        }

        /// <summary>
        /// Gets the next focusable issue that still has a live StatusMark flag in the database.
        /// Issues whose flag is absent (resolution/re-creation race) are skipped so autofocus never
        /// dead-ends. Returns null when no active issue has a live flag.
        /// </summary>
        private GradingElementPreparationStatus? GetNextFocusableIssue(List<GradingElementPreparationStatus> activeIssues, string? navigationAnchorIssueId = null)
        {
            // A null or empty list gives null before any order or anchor is looked at.
            if (activeIssues == null || !activeIssues.Any())
            {
                return null;
            }

            // The loop runs at most once per active issue, so a full cycle of flagless issues
            // still ends. For example, with three issues that all lack flags, at most three more
            // walks are made before the final check.
            var candidate = GetNextIssueToFocus(activeIssues, navigationAnchorIssueId);
            for (var guard = 0; candidate != null && !IsIssueFlagPresentInDatabase(candidate) && guard < activeIssues.Count; guard++)
            {
                candidate = GetNextIssueToFocus(activeIssues, candidate.IssueId);
            }

            // Checked again because the loop can stop at its limit while still holding a flagless
            // candidate. A null candidate also fails this check, so the result is null.
            return IsIssueFlagPresentInDatabase(candidate) ? candidate : null;
        }

        /// <summary>
        /// Gets the next issue to focus on following UI order when available.
        /// </summary>
        private GradingElementPreparationStatus? GetNextIssueToFocus(List<GradingElementPreparationStatus> activeIssues, string? navigationAnchorIssueId = null)
        {
            if (activeIssues == null || !activeIssues.Any())
            {
                return null;
            }

            // usedUiOrder is only written to the logs here; the index fallback below walks
            // orderedIssues whatever order it ended up in.
            var orderedIssues = ApplyUiIssueOrder(activeIssues, out var usedUiOrder);
            // The same anchor precedence as the caller: an explicit anchor first, then the tracked
            // focused issue.
            var anchorIssueId = !string.IsNullOrEmpty(navigationAnchorIssueId)
                ? navigationAnchorIssueId
                : _currentFocusedIssueId;

            // No anchor - start with first issue
            if (string.IsNullOrEmpty(anchorIssueId))
            {
                // Without any anchor the first issue in the ordered list is chosen, which is also
                // how navigation starts after the tracked focus is cleared.
                var firstIssue = orderedIssues.First();
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.GetNextIssueToFocus",
                    "No navigation anchor - selecting first available",
                    new Dictionary<string, object>
                    {
                        ["FirstIssueId"] = firstIssue.IssueId,
                        ["TotalIssues"] = orderedIssues.Count,
                        ["UiOrderApplied"] = usedUiOrder
                    });
                return firstIssue;
            }

            // The UI-order walk takes priority; the index-based wrap-around below is used only
            // when neither the current nor the previous UI order can place the anchor.
            var nextAfterUiOrderedCurrent = GetNextActiveIssueAfterAnchorInUiOrder(anchorIssueId, activeIssues);
            if (nextAfterUiOrderedCurrent != null)
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.GetNextIssueToFocus",
                    "Selected next issue using UI order anchor",
                    new Dictionary<string, object>
                    {
                        ["AnchorIssueId"] = anchorIssueId,
                        ["NextIssueId"] = nextAfterUiOrderedCurrent.IssueId,
                        ["TotalIssues"] = orderedIssues.Count,
                        ["UiOrderApplied"] = usedUiOrder
                    });
                return nextAfterUiOrderedCurrent;
            }

            // Find current issue index
            var currentIndex = orderedIssues.FindIndex(i => 
                string.Equals(i.IssueId, anchorIssueId, StringComparison.OrdinalIgnoreCase));

            // An anchor found in neither UI order nor the ordered active list means navigation
            // starts again from the first issue.
            if (currentIndex == -1)
            {
                var uiNext = GetNextActiveIssueAfterAnchorInUiOrder(anchorIssueId, activeIssues);
                if (uiNext != null)
                {
                    return uiNext;
                }

                // Current issue not found in list (may have been resolved) - start from first
                var firstAvailable = orderedIssues.First();
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.GetNextIssueToFocus",
                    "Anchor not in ordered active list - selecting first available",
                    new Dictionary<string, object>
                    {
                        ["AnchorIssueId"] = anchorIssueId,
                        ["NextIssueId"] = firstAvailable.IssueId,
                        ["TotalIssues"] = orderedIssues.Count,
                        ["UiOrderApplied"] = usedUiOrder
                    });
                return firstAvailable;
            }

            // Get next issue (circular navigation)
            var nextIndex = (currentIndex + 1) % orderedIssues.Count;
            // The index wraps around, so the last issue is followed by the first. For example,
            // with three issues and the anchor at index 2, (2+1)%3 = 0.
            var nextIssue = orderedIssues[nextIndex];
            
            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.GetNextIssueToFocus",
                "Found next issue in ordered active list",
                new Dictionary<string, object>
                {
                    ["AnchorIssueId"] = anchorIssueId,
                    ["CurrentIndex"] = currentIndex,
                    ["NextIndex"] = nextIndex,
                    ["NextIssueId"] = nextIssue.IssueId,
                    ["TotalIssues"] = orderedIssues.Count,
                    ["UiOrderApplied"] = usedUiOrder
                });
            
            return nextIssue;
        }

        /// <summary>
        /// Tries the current UI order first and the previous one second, so an anchor that vanished
        /// from a fresh sort can still lead to the issue that followed it before.
        /// </summary>
        private GradingElementPreparationStatus? GetNextActiveIssueAfterAnchorInUiOrder(string anchorIssueId, List<GradingElementPreparationStatus> activeIssues)
        {
            if (string.IsNullOrEmpty(anchorIssueId) || activeIssues == null || !activeIssues.Any())
            {
                return null;
            }

            List<string>? uiOrderSnapshot;
            List<string>? previousUiOrderSnapshot;
            // Both lists are copied under the lock, so the walks work on stable lists while
            // OnUpdateIssueOrder swaps the stored ones.
            lock (_uiIssueOrderLock)
            {
                uiOrderSnapshot = _uiIssueOrder?.ToList();
                previousUiOrderSnapshot = _previousUiIssueOrder?.ToList();
            }

            var inCurrentOrder = WalkNextActiveIssueInUiOrder(uiOrderSnapshot, anchorIssueId, activeIssues);
            if (inCurrentOrder != null)
            {
                return inCurrentOrder;
            }

            // The previous order is only walked when its content differs from the current one,
            // because an equal list would give the same null result again.
            if (previousUiOrderSnapshot != null
                && !ReferenceEquals(previousUiOrderSnapshot, uiOrderSnapshot)
                && !previousUiOrderSnapshot.SequenceEqual(uiOrderSnapshot ?? new List<string>()))
            {
                return WalkNextActiveIssueInUiOrder(previousUiOrderSnapshot, anchorIssueId, activeIssues);
            }

            return null;
        }

        /// <summary>
        /// Finds the anchor in the snapshot and steps forward with wrap-around, returning the first
        /// id that matches an active issue, ignoring case. Returns null for an empty snapshot, a
        /// missing anchor, or when no listed id is active.
        /// </summary>
        private static GradingElementPreparationStatus? WalkNextActiveIssueInUiOrder(
            List<string>? orderSnapshot,
            string anchorIssueId,
            List<GradingElementPreparationStatus> activeIssues)
        {
            if (orderSnapshot == null || orderSnapshot.Count == 0)
            {
                return null;
            }

            var anchorIndex = orderSnapshot.FindIndex(id =>
                string.Equals(id, anchorIssueId, StringComparison.OrdinalIgnoreCase));
            if (anchorIndex < 0)
            {
                return null;
            }

            // The step count reaches the full length, so the anchor itself is the last candidate.
            // For example, with order [A,B,C], anchor B and active {A,B}, C is skipped and A is
            // returned; with only B active, B is returned.
            for (var step = 1; step <= orderSnapshot.Count; step++)
            {
                var candidateId = orderSnapshot[(anchorIndex + step) % orderSnapshot.Count];
                var candidate = activeIssues.FirstOrDefault(issue =>
                    string.Equals(issue.IssueId, candidateId, StringComparison.OrdinalIgnoreCase));
                if (candidate != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Generates a unique flow ID for autofocus operations.
        /// </summary>
        private int BeginFocusFlow(string operation)
        {
            // Interlocked.Increment gives each concurrent caller its own id, and past int.MaxValue
            // it wraps around to int.MinValue.
            return System.Threading.Interlocked.Increment(ref _focusFlowCounter);
        }
    }
}
