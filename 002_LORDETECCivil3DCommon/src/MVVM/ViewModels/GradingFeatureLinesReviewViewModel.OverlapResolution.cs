/*
 * Runs the overlap auto-fix for one review issue and updates the review model after it.
 * InvokeOverlapResolution reads the overlap pair, clears focus, hands the edit to
 * OverlapIssueResolver, and then updates issue state, sibling rows, the deferred flag cleanup,
 * autofocus and the UI. It records diagnostics and trace events along the way. The other methods
 * turn stored overlap or node results into curve ObjectIds for focusing and into hang distances,
 * using the shared _gradingLotLines collection. If an edge is missing there, they also try the
 * 2D/3D run dictionaries and the drawing database.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using AutoCADDockPanel = Autodesk.AutoCAD.Windows.PaletteSet;
using AutoCADPaletteSet = Autodesk.AutoCAD.Windows.PaletteSet;
using AutoCADPanelStyle = Autodesk.AutoCAD.Windows.PaletteSetStyles;
using Commands.Production;
using Dtos;
using Resolvers;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region Resolution Invocation Methods

        /// <summary>
        /// Invokes the OverlapIssueResolver.TryResolveOverlapIssue method and handles UI updates
        /// </summary>
        /// <param name="issue">The Overlap issue to resolve</param>
        private async Task<AutofixExecutionResult> InvokeOverlapResolution(
            GradingElementPreparationStatus issue,
            string traceSessionId,
            CadDocumentSession originSession)
        {
            // Logs with null-safe access because issue is not yet checked. Inside the try, issue
            // is read directly, so a null issue throws there and ends in the catch as a "faulted"
            // result.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution", 
                "=== STARTING OVERLAP RESOLUTION INVOCATION ===",
                new Dictionary<string, object>
                {
                    { "IssueId", issue?.IssueId ?? "null" },
                    { "IssueType", issue?.LotLineIssueType ?? "null" },
                    { "Description", issue?.Description ?? "null" }
                });

            // These locals are filled by the out parameters of BeginAutofixDiagnosticScope. They
            // are kept so the finally block can close the same diagnostic sequence whichever path
            // returns.
            var diagnosticSequence = 0;
            var diagnosticStopwatch = default(Stopwatch);
            var diagnosticScope = BeginAutofixDiagnosticScope(
                nameof(InvokeOverlapResolution),
                issue,
                0,
                out diagnosticSequence,
                out diagnosticStopwatch);
            // Each exit path overwrites this outcome: "InvalidIssueType", "Resolved",
            // "ResolverReturnedFailure" or "Faulted". The finally block reports whichever value
            // was set last.
            var diagnosticOutcome = "Completed";

            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                    "STEP 1: Validating issue type",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "IssueType", issue.LotLineIssueType },
                        { "IsOverlap", issue.LotLineIssueType == "Overlap" }
                    });

                // A non-overlap issue is rejected before any geometry is touched. It still comes
                // back as a Success result with code "invalid_issue_type", so the caller sees a
                // normal result rather than an exception.
                if (issue.LotLineIssueType != "Overlap")
                {
                    diagnosticOutcome = "InvalidIssueType";
                    _logger.LogError("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                        "=== ISSUE TYPE IS NOT OVERLAP ===",
                        null,
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue?.IssueId ?? "null" },
                            { "IssueType", issue?.LotLineIssueType ?? "null" }
                        });
                    return AutofixExecutionResult.Success(
                        "invalid_issue_type",
                        new Dictionary<string, object>
                        {
                            { "cleanup_path", "overlap_resolution" }
                        });
                }

                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                    "STEP 2: Delegating to OverlapIssueResolver",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId },
                        { "LineId", issue.LineId }
                    });

                // The pair is read here, before the resolver edits the edge attributes. Its
                // boolean result is ignored; the two outputs stay null when nothing is found, and
                // ResolveOverlapSiblingRows then does nothing.
                TryCaptureOverlapPair(issue, out var preOverlapPairDto, out var preOtherEdgeInPair);

                // Focus is read once, before the resolver runs, and reused in the success branch.
                // After the edge is removed, asking again would no longer see the issue as
                // focused.
                var wasCurrentlyFocusedBeforeResolve = IsFocusedOnIssue(issue);
                // Focus is cleared whenever autofocus is on, even if this issue is not the focused
                // one. That way focus is released before the resolver may erase the edge.
                if (wasCurrentlyFocusedBeforeResolve || _autoFocusEnabled)
                {
                    UnfocusElement("InvokeOverlapResolution.BeforeResolve", issue.IssueId);
                }

                var overlapCleanupStopwatch = Stopwatch.StartNew();
                // The start and complete trace events share the "flag_cleanup" stage and wrap only
                // the resolver call. The elapsed time therefore covers just the resolver, not the
                // state updates after it.
                RecordAutofixTraceEvent(
                    traceSessionId,
                    "flag_cleanup_start",
                    "flag_cleanup",
                    null,
                    "started",
                    null,
                    new Dictionary<string, object>
                    {
                        { "cleanup_path", "overlap_resolution" }
                    },
                    true);

                // DELEGATE TO OVERLAP ISSUE RESOLVER
                var overlapResult = await OverlapIssueResolver.TryResolveOverlapIssue(
                    issue,
                    _gradingLotLines,
                    _issueStateManager,
                    RemoveEdgeFromCollection,
                    originSession,
                    () => EraseIssueFlagWithinAutofixStep(issue, traceSessionId));

                // The completion event records "success" or "failure" from overlapResult.Success.
                // It also records whether the edge was erased and the operation type, with an
                // empty string when that is null.
                overlapCleanupStopwatch.Stop();
                RecordAutofixTraceEvent(
                    traceSessionId,
                    "flag_cleanup_complete",
                    "flag_cleanup",
                    overlapCleanupStopwatch.ElapsedMilliseconds,
                    overlapResult.Success ? "success" : "failure",
                    null,
                    new Dictionary<string, object>
                    {
                        { "cleanup_path", "overlap_resolution" },
                        { "edge_erased", overlapResult.EdgeErased },
                        { "operation_type", overlapResult.OperationType ?? string.Empty }
                    },
                    false);

                _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                    "STEP 3: OverlapIssueResolver result received",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "Success", overlapResult.Success },
                        { "EdgeErased", overlapResult.EdgeErased },
                        { "OperationType", overlapResult.OperationType },
                        { "ErrorMessage", overlapResult.ErrorMessage ?? "none" },
                        { "EdgeEraseError", overlapResult.EdgeEraseError ?? "none" }
                    });

                // Success with EdgeErased=false is the partial path: nothing in the issue state is
                // changed, and only a log entry is written.
                if (overlapResult.Success)
                {
                    diagnosticOutcome = "Resolved";
                    bool wasCurrentlyFocused = wasCurrentlyFocusedBeforeResolve;
                    
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                        "STEP 4A: Overlap resolution successful - handling focus and UI",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "WasCurrentlyFocused", wasCurrentlyFocused },
                            { "EdgeErased", overlapResult.EdgeErased }
                        });
                        
                    // Handle successful overlap resolution
                    // CRITICAL: Check if edge was erased to trigger model cleanup
                    if (overlapResult.EdgeErased)
                    {
                        // The primary issue is resolved first. Its result decides, together with
                        // whether the flag still exists, whether a deferred flag cleanup is
                        // queued.
                        var primaryResolved = _issueStateManager.ResolveIssue(
                            issue.LineId,
                            issue.FlagId,
                            issue.LotLineIssueType,
                            "Resolved by overlap auto-fix (edge removed)");
                        // Sibling rows are resolved from the pair captured before the resolver
                        // ran. A null target list is passed, so no flag-cleanup targets are
                        // collected here.
                        var siblingRowsResolved = ResolveOverlapSiblingRows(
                            preOverlapPairDto,
                            preOtherEdgeInPair,
                            null);

                        var overlapFlagPresent = false;
                        // Breadcrumbs before and after the database check mark that step. If the
                        // application-thread call never completes, only the "queued" entry is
                        // left.
                        CadCommandGate.RecordCrashBreadcrumb(
                            "review-overlap-flag-presence-requested",
                            originSession,
                            "InvokeOverlapResolution.FlagPresenceAfterErase",
                            "queued",
                            new Dictionary<string, object>
                            {
                                { "issueId", issue.IssueId ?? string.Empty },
                                { "flagId", issue.FlagId ?? string.Empty }
                            });
                        // Database reads are sent to the application thread through
                        // ApplicationThreadExecutor. Because of ConfigureAwait(false), the code
                        // after this await may resume on a thread-pool thread rather than the
                        // caller's context.
                        await ApplicationThreadExecutor.ExecuteAsync(() =>
                        {
                            overlapFlagPresent = IsIssueFlagPresentInDatabase(issue);
                        }).ConfigureAwait(false);
                        CadCommandGate.RecordCrashBreadcrumb(
                            "review-overlap-flag-presence-completed",
                            originSession,
                            "InvokeOverlapResolution.FlagPresenceAfterErase",
                            "completed",
                            new Dictionary<string, object>
                            {
                                { "issueId", issue.IssueId ?? string.Empty },
                                { "flagId", issue.FlagId ?? string.Empty },
                                { "flagPresent", overlapFlagPresent }
                            });

                        // A cleanup is queued only when the primary state was resolved and the
                        // flag is still in the drawing. If the resolver callback already erased
                        // the flag, or the state was not resolved, nothing is queued.
                        if (primaryResolved && overlapFlagPresent)
                        {
                            QueueDeferredFlagCleanup(CreateDeferredFlagCleanupRequest(
                                issue,
                                "Resolved by overlap auto-fix (edge removed)",
                                nameof(InvokeOverlapResolution),
                                traceSessionId,
                                wasCurrentlyFocused));
                        }

                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                            "STEP 4B: Edge erased successfully - refreshing UI",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "OperationType", overlapResult.OperationType },
                                { "PrimaryStateResolved", primaryResolved },
                                { "SiblingRowsResolved", siblingRowsResolved }
                            });

                        // Show success message based on operation type
                        string operationMessage = string.Empty;
                        // The message depends on the resolver's operation type: for example,
                        // "FullyEnclosed" maps to the CFB_Erase message. A null or unknown type
                        // falls to the default text.
                        switch (overlapResult.OperationType)
                        {
                            case "FullyEnclosed":
                                operationMessage = "Fully overlapped edge removed using CFB_Erase";
                                break;
                            case "PartialOverlap":
                                operationMessage = "Partial overlap processed";
                                break;
                            default:
                                operationMessage = "Overlap issue resolved";
                                break;
                        }

                        // Auto-advance focus to the next issue when autofocus is enabled
                        if (_autoFocusEnabled)
                        {
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                                "Resolved issue - triggering autofocus to next issue",
                                new Dictionary<string, object>
                                {
                                    { "ResolvedIssueId", issue.IssueId },
                                    { "WasCurrentlyFocused", wasCurrentlyFocused },
                                    { "AutoFocusEnabled", _autoFocusEnabled }
                                });

                            RequestAutofixAutofocusAdvance(issue.IssueId, nameof(InvokeOverlapResolution) + ".ResolvedIssue", traceSessionId);
                        }
                        
                        // Refresh UI to show updated status
                        if (!string.IsNullOrEmpty(operationMessage))
                        {
                            RefreshUI(operationMessage, null);
                        }

                        // Add completion evidence at method end
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                            "=== OVERLAP RESOLUTION COMPLETED SUCCESSFULLY ===",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId },
                                { "EdgeErased", overlapResult.EdgeErased },
                                { "OperationType", overlapResult.OperationType },
                                { "WasCurrentlyFocused", wasCurrentlyFocused },
                                { "AutoFocusTriggered", wasCurrentlyFocused && _autoFocusEnabled },
                                { "Note", "OnEdgeDeleted will handle flag and issue cleanup" }
                            });
                    }
                    else
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                            "Overlap resolution successful but edge not erased (partial overlap)",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId },
                                { "EdgeErased", overlapResult.EdgeErased },
                                { "OperationType", overlapResult.OperationType }
                            });
                    }

                    // The result code is "resolved" when the edge was erased and "partial_success"
                    // otherwise. Both are tagged with the "post_command" resolution path.
                    return AutofixExecutionResult.Success(
                        overlapResult.EdgeErased ? "resolved" : "partial_success",
                        new Dictionary<string, object>
                        {
                            { "cleanup_path", "overlap_resolution" },
                            { "edge_erased", overlapResult.EdgeErased },
                            { "operation_type", overlapResult.OperationType ?? string.Empty },
                            { "issue_resolution_path", "post_command" }
                        });
                }
                else
                {
                    // On resolver failure, the issue's command status is set to "Error" with a
                    // false flag, and the issue stays unresolved.
                    diagnosticOutcome = "ResolverReturnedFailure";
                    _issueStateManager.UpdateCommandStatus(
                        issue.LineId,
                        issue.FlagId,
                        issue.LotLineIssueType,
                        "Error",
                        false,
                        null);

                    // A resolver failure is still returned as a Success-shaped result with code
                    // "resolver_returned_failure" and any edge-erase error text. Only thrown
                    // exceptions produce a Fault result.
                    return AutofixExecutionResult.Success(
                        "resolver_returned_failure",
                        new Dictionary<string, object>
                        {
                            { "cleanup_path", "overlap_resolution" },
                            { "edge_erased", overlapResult.EdgeErased },
                            { "operation_type", overlapResult.OperationType ?? string.Empty },
                            { "edge_erase_error", overlapResult.EdgeEraseError ?? string.Empty }
                        });
                }
            }
            catch (Exception ex)
            {
                diagnosticOutcome = "Faulted";
                _logger.LogError("SimplifiedGradingReviewViewModel.InvokeOverlapResolution",
                    "=== ERROR IN OVERLAP RESOLUTION INVOCATION ===",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue?.IssueId ?? "null" },
                        { "ExceptionMessage", ex.Message },
                        { "ExceptionType", ex.GetType().Name }
                    });

                // Every exception from validation, resolution, state updates or the
                // application-thread call ends here, carried in the Fault result with code
                // "faulted".
                return AutofixExecutionResult.Fault(ex, "faulted", new Dictionary<string, object>
                {
                    { "cleanup_path", "overlap_resolution" }
                });
            }
            finally
            {
                // The scope is disposed before the completion record is written, using the
                // sequence and stopwatch from the begin call and the outcome set last.
                diagnosticScope.Dispose();
                CompleteAutofixDiagnosticScope(
                    nameof(InvokeOverlapResolution),
                    issue,
                    0,
                    diagnosticSequence,
                    diagnosticStopwatch,
                    diagnosticOutcome);
            }
        }

        /// <summary>
        /// Captures the overlap pair DTO from grading (current vs. opposing Line_Id) before the resolver
        /// mutates the grading edge attribute. Must run before TryResolveOverlapIssue.
        /// </summary>
        private bool TryCaptureOverlapPair(
            GradingElementPreparationStatus issue,
            out OverlapSegmentDto pairDto,
            out EdgeWrapperBase otherEdgeInPair)
        {
            // Both outputs are cleared first so that every early return leaves them null.
            pairDto = null;
            otherEdgeInPair = null;

            // A null or empty LineId finds no edge, so overlaps is null and the method returns
            // false. Because of this, issue is never dereferenced below when it is null.
            var edge = FindGradingEdgeByIssueLineId(issue?.LineId);
            var overlaps = edge?.Attributes?.OverlapResult?.Value as List<OperationResult>;
            if (overlaps == null)
            {
                return false;
            }

            // Only the first overlap entry whose flag handle equals the issue's FlagId is used;
            // any later duplicates are ignored.
            var dtoOperation = overlaps.FirstOrDefault(o => o.FlagHandleId == issue.FlagId);
            var dto = dtoOperation?.Value as OverlapSegmentDto;
            if (dto == null)
            {
                return false;
            }

            pairDto = dto;
            string otherHandle = null;
            // The DTO stores the two curves as current and testing, and the edge may be on either
            // side. Example: if the edge matches CurrentCurveHandleId, the opposing handle is
            // TestingCurveHandleId, and the reverse.
            if (EdgeWrapperBase.DtoHandleMatchesEdge(dto.CurrentCurveHandleId, edge))
            {
                otherHandle = dto.TestingCurveHandleId;
            }
            else if (EdgeWrapperBase.DtoHandleMatchesEdge(dto.TestingCurveHandleId, edge))
            {
                otherHandle = dto.CurrentCurveHandleId;
            }

            // If the edge matches neither handle, or the opposing edge is not in _gradingLotLines,
            // otherEdgeInPair stays null. The method still returns true with pairDto set.
            if (!string.IsNullOrEmpty(otherHandle))
            {
                otherEdgeInPair = _gradingLotLines?
                    .OfType<EdgeWrapperBase>()
                    .FirstOrDefault(e => e != null && EdgeWrapperBase.DtoHandleMatchesEdge(otherHandle, e));
            }

            return true;
        }

        /// <summary>
        /// Resolves the opposing edge's matching overlap row after its partner was removed and
        /// marks that row's attribute valid. Returns 1 when the state manager reports a resolution
        /// and 0 otherwise, including when either input is null or no matching row exists.
        /// </summary>
        private int ResolveOverlapSiblingRows(
            OverlapSegmentDto pairDto,
            EdgeWrapperBase otherEdgeInPair,
            List<(string IssueNumber, string FlagHandleId)> flagCleanupTargets)
        {
            if (otherEdgeInPair == null || pairDto == null)
            {
                return 0;
            }

            // Return the same wrapper instance that _gradingLotLines uses; a fresh FirstOrDefault wrapper
            // would not share state with other rows/model.
            var siblingEdge = _gradingLotLines?
                .OfType<EdgeWrapperBase>()
                .FirstOrDefault(e => e != null && string.Equals(e.HandleId, otherEdgeInPair.HandleId, StringComparison.Ordinal));
            // The sibling must carry its own overlap list. If the wrapper has no OverlapResult
            // list, no state or attribute is changed.
            var siblingOverlaps = siblingEdge?.Attributes?.OverlapResult?.Value as List<OperationResult>;
            if (siblingOverlaps == null)
            {
                return 0;
            }

            // Only the first sibling entry that describes the same geometric pair as the captured
            // DTO is handled. Entries that are not OverlapSegmentDto are skipped.
            var siblingOperation = siblingOverlaps.FirstOrDefault(o =>
                o?.Value is OverlapSegmentDto sDto && OverlapSegmentIsSameGeometricPair(sDto, pairDto));
            if (siblingOperation == null)
            {
                return 0;
            }

            var resolvedCount = 0;
            var siblingLineId = siblingEdge.HandleId;
            // The sibling's issue state is read before resolving so its IssueNumber is still
            // available for the cleanup target.
            var siblingIssueState = _issueStateManager.GetIssue(siblingLineId, siblingOperation.FlagHandleId, "Overlap");
            // Resolution is keyed by the sibling's handle, its own flag handle and the fixed
            // "Overlap" type. The count and the cleanup target are added only when ResolveIssue
            // returns true.
            if (_issueStateManager.ResolveIssue(
                siblingLineId,
                siblingOperation.FlagHandleId,
                "Overlap",
                "Resolved: paired edge removed in overlap auto-fix"))
            {
                resolvedCount++;
                // The target list may be null, as InvokeOverlapResolution passes it. A null
                // IssueNumber is added as is when no prior state was found.
                flagCleanupTargets?.Add((siblingIssueState?.IssueNumber, siblingOperation.FlagHandleId));
            }

            // A minimal status object carrying only line, flag and type identifies the sibling row
            // for UpdateAttributeToValid.
            var siblingStatus = new GradingElementPreparationStatus
            {
                LineId = siblingLineId,
                FlagId = siblingOperation.FlagHandleId,
                LotLineIssueType = "Overlap"
            };
            // The attribute is marked valid even when ResolveIssue returned false, so the model
            // row is updated whatever the state manager reported.
            UpdateAttributeToValid(siblingStatus, siblingEdge);

            return resolvedCount;
        }

        /// <summary>
        /// Returns the first wrapper in _gradingLotLines whose handle matches lineId under
        /// DtoHandleMatchesEdge. It returns null for an empty id or a missing collection.
        /// </summary>
        private EdgeWrapperBase FindGradingEdgeByIssueLineId(string lineId)
        {
            if (string.IsNullOrEmpty(lineId) || _gradingLotLines == null)
            {
                return null;
            }

            return _gradingLotLines.OfType<EdgeWrapperBase>().FirstOrDefault(
                edge => edge != null && EdgeWrapperBase.DtoHandleMatchesEdge(lineId, edge));
        }

        /// <summary>
        /// Appends one ObjectId for each handle that can be resolved, in the order given, and skips
        /// handles that cannot. Duplicates are not removed here; ExtractCurveIdsFromIssue removes
        /// them afterwards.
        /// </summary>
        private void AppendResolvedCurveIdsFromHandleStrings(List<ObjectId> curveIds, params string[] handleStrings)
        {
            if (curveIds == null || handleStrings == null)
            {
                return;
            }

            var edgeList = _gradingLotLines?.OfType<EdgeWrapperBase>();
            foreach (var dtoHandle in handleStrings.Where(h => !string.IsNullOrEmpty(h)))
            {
                // The first source that yields an id wins. The order is: grading lot lines, then
                // the 2D/3D run dictionaries, then a direct handle lookup, then a composite
                // definition curve in the active document.
                var edge = edgeList?.FirstOrDefault(e => EdgeWrapperBase.DtoHandleMatchesEdge(dtoHandle, e));
                // The first two sources check only IsValid and IsNull, not IsErased. An erased
                // wrapper id can be appended here and is removed later by the caller's filter.
                if (edge?.ObjectId.IsValid == true && !edge.ObjectId.IsNull)
                {
                    curveIds.Add(edge.ObjectId);
                    continue;
                }

                var runEdge = FindEdgeInRunDictionaries(dtoHandle);
                if (runEdge?.ObjectId.IsValid == true && !runEdge.ObjectId.IsNull)
                {
                    curveIds.Add(runEdge.ObjectId);
                    continue;
                }

                // The direct lookup adds the id only when it is valid and not erased. Otherwise
                // the handle falls through to the composite-curve attempt.
                if (ObjectHelpers.TryGetObjectIdFromHandle(dtoHandle, out var directId, null, null, null) &&
                    directId.IsValid && !directId.IsErased)
                {
                    curveIds.Add(directId);
                    continue;
                }

                if (BlockExtractReviewGeometryHelper.TryResolveCompositeDefinitionCurve(
                        DocumentManager.ActiveDocument,
                        dtoHandle,
                        out var compositeCurveId))
                {
                    curveIds.Add(compositeCurveId);
                }
            }
        }

        /// <summary>
        /// Searches the 2D and then the 3D BlockLotObjectsDict of the grading state manager. The
        /// first wrapper whose handle matches is returned, so a match in 2D hides any match in 3D.
        /// </summary>
        private static EdgeWrapperBase FindEdgeInRunDictionaries(string dtoHandle)
        {
            if (string.IsNullOrEmpty(dtoHandle))
            {
                return null;
            }

            var dictionaries = new[]
            {
                GradingStateManager.GradingFeatureLines2DWorkInstance?.BlockLotObjectsDict,
                GradingStateManager.GradingFeatureLines3DWorkInstance?.BlockLotObjectsDict
            };

            foreach (var dict in dictionaries)
            {
                // A run instance that does not exist, or has no dictionary, is skipped rather than
                // ending the search.
                if (dict == null)
                {
                    continue;
                }

                foreach (var lineList in dict.Values)
                {
                    var found = lineList?.OfType<EdgeWrapperBase>()
                        .FirstOrDefault(e => e != null && EdgeWrapperBase.DtoHandleMatchesEdge(dtoHandle, e));
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }
// Helper method to extract CurveIds from issue context
        /// <summary>
        /// Extract curve ObjectIds from issue context for focusing
        /// </summary>
        private List<ObjectId> ExtractCurveIdsFromIssue(GradingElementPreparationStatus issue)
        {
            // Returns null instead of an empty list whenever no usable curve is found. A null
            // issue reaches the catch through the log call below and also yields null.
            try
            {
                // Find the associated edge for this issue
                var associatedEdge = FindGradingEdgeByIssueLineId(issue?.LineId);
                if (associatedEdge == null)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ExtractCurveIdsFromIssue",
                        "No associated edge found for issue",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "LineId", issue.LineId }
                        });
                    return null;
                }

                // Issue types other than Node, Overhang and Overlap fill no ids and so return
                // null.
                var curveIds = new List<ObjectId>();

                // Extract based on issue type and flag information
                if (issue.LotLineIssueType == "Node" || issue.LotLineIssueType == "Overhang")
                {
                    // For nodes, extract the conflicting edges
                    var nodesResult = associatedEdge.Attributes?.NodesResult?.Value as List<OperationResult>;
                    if (nodesResult != null)
                    {
                        // Find the matching operation result by flag handle ID
                        var matchingOperation = nodesResult.FirstOrDefault(op => op.FlagHandleId == issue.FlagId);
                        if (matchingOperation?.Value is PointDistanceError pointDistanceError)
                        {
                            var currentHandle = pointDistanceError.CurrentCurveHandleId;
                            var testingHandle = pointDistanceError.TestingCurveHandleId;
                            // The curve of the associated edge is listed first. Example: if the
                            // edge matches only the testing handle, the order is testing then
                            // current; in every other case, including no match, it is current then
                            // testing.
                            var associatedIsCurrentEdge =
                                EdgeWrapperBase.DtoHandleMatchesEdge(currentHandle, associatedEdge);

                            if (EdgeWrapperBase.DtoHandleMatchesEdge(testingHandle, associatedEdge) && !associatedIsCurrentEdge)
                            {
                                AppendResolvedCurveIdsFromHandleStrings(curveIds, testingHandle, currentHandle);
                            }
                            else
                            {
                                AppendResolvedCurveIdsFromHandleStrings(curveIds, currentHandle, testingHandle);
                            }
                        }
                    }
                }
                else if (issue.LotLineIssueType == "Overlap")
                {
                    // For overlaps, extract the overlapping edges
                    var overlapResult = associatedEdge.Attributes?.OverlapResult?.Value as List<OperationResult>;
                    if (overlapResult != null)
                    {
                        var matchingOperation = overlapResult.FirstOrDefault(op => op.FlagHandleId == issue.FlagId);
                        if (matchingOperation?.Value is OverlapSegmentDto overlapError)
                        {
                            // Overlap ids are always listed as current then testing, whichever
                            // side the associated edge is on.
                            AppendResolvedCurveIdsFromHandleStrings(
                                curveIds,
                                overlapError.CurrentCurveHandleId,
                                overlapError.TestingCurveHandleId);
                        }
                    }
                }

                // Remove duplicates and invalid ObjectIds
                curveIds = curveIds.Distinct()
                    .Where(id => id.IsValid && !id.IsErased)
                    .ToList();

                _logger.LogOperation("SimplifiedGradingReviewViewModel.ExtractCurveIdsFromIssue",
                    "Extracted curve IDs from issue",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "IssueType", issue.LotLineIssueType },
                        { "FlagId", issue.FlagId },
                        { "CurveCount", curveIds.Count },
                        { "CurveHandles", string.Join(", ", curveIds.Select(id => id.Handle.ToString())) }
                    });

                return curveIds.Count > 0 ? curveIds : null;
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.ExtractCurveIdsFromIssue",
                    "Error extracting curve IDs from issue",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue?.IssueId ?? "null" },
                        { "IssueType", issue?.LotLineIssueType ?? "null" },
                        { "FlagId", issue?.FlagId ?? "null" }
                    });
                return null;
            }
        }



        /// <summary>
        /// Finds the reference point for a Node or Overhang issue from its stored
        /// PointDistanceError. The absolute distance is placed in originalHangDistance whenever the
        /// error entry is found, even when no point can be returned.
        /// </summary>
        private static Point3d? TryResolveHangNodeReferenceWcs(
            GradingElementPreparationStatus issue,
            EdgeWrapperBase associatedEdge,
            out double originalHangDistance)
        {
            // The out value starts at 0.0, so callers see zero when the issue, edge, type or node
            // entry is missing.
            originalHangDistance = 0.0;
            if (issue == null || associatedEdge == null ||
                (issue.LotLineIssueType != "Node" && issue.LotLineIssueType != "Overhang"))
            {
                return null;
            }

            var nodesResult = associatedEdge.Attributes?.NodesResult?.Value as List<OperationResult>;
            if (nodesResult == null)
            {
                return null;
            }

            if (!(nodesResult.FirstOrDefault(op => op.FlagHandleId == issue.FlagId)?.Value is PointDistanceError pde))
            {
                return null;
            }

            // The sign is removed: a stored distance of -0.25 gives 0.25.
            originalHangDistance = Math.Abs(pde.Distance);
            // The naked node's original position takes priority over the error point. The error
            // point is used only for Underhang errors that have no original position.
            if (pde.NakedNode?.OriginalPosition != null)
            {
                return pde.NakedNode.OriginalPosition.GetAutocadPoint3d();
            }

            if (pde.ErrorType == NodeErrorType.Underhang && pde.Point != null)
            {
                return pde.Point.GetAutocadPoint3d();
            }

            return null;
        }

        /// <summary>
        /// Returns the absolute flagged distance for a Node or Overhang issue. It returns null when
        /// the edge or the matching PointDistanceError cannot be found.
        /// </summary>
        private double? TryGetFlaggedHangDistance(GradingElementPreparationStatus issue)
        {
            if (issue == null || (issue.LotLineIssueType != "Node" && issue.LotLineIssueType != "Overhang"))
            {
                return null;
            }

            var associatedEdge = FindGradingEdgeByIssueLineId(issue.LineId);
            if (associatedEdge == null)
            {
                return null;
            }

            var nodesResult = associatedEdge.Attributes?.NodesResult?.Value as List<OperationResult>;
            if (nodesResult == null)
            {
                return null;
            }

            // Uses the same first-match-by-FlagId lookup as TryResolveHangNodeReferenceWcs. Both
            // methods therefore read the distance from the same entry for the same issue.
            if (!(nodesResult.FirstOrDefault(op => op.FlagHandleId == issue.FlagId)?.Value is PointDistanceError pde))
            {
                return null;
            }

            return Math.Abs(pde.Distance);
        }
        #endregion
    }
}
