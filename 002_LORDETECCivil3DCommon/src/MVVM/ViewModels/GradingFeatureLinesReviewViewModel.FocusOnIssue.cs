/*
 * Brings a grading issue's flag object into view in the active drawing and records which issue is
 * focused, as one async member of the review view model. Control runs through a chain of early
 * exits: an optional command cancel and re-issue, a null issue, a flag missing from the database,
 * and a UI-only track that leaves the viewport alone. Otherwise the previous focus is torn down
 * and the flag handle is resolved. Then either a lone command zoom runs, or a zoom or highlight
 * chosen by the flag's object type. Only an Executed result updates _focusedFlagObjectId,
 * _currentFocusedIssueId and _isHighlighted and registers the flag with the flag manager;
 * exceptions are logged and not rethrown.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
#nullable enable
using System.Collections.Generic;
using System.IO.Compression;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region Issue Navigation Commands

        /// <summary>
        /// Focuses on a specific grading issue in CAD (zoom + highlight).
        /// </summary>
        /// <param name="issue">The issue to focus on.</param>
        private async Task FocusOnIssueAsync(GradingElementPreparationStatus? issue, bool performViewportWork = true, bool preferCommandZoomOnly = false, string? traceSessionId = null, bool applyHighlight = true, bool allowSetCurrentViewFallback = true, bool allowCommandZoomFallback = false)
        {
            // Stays null until viewport work starts, so RecordViewportWorkComplete emits nothing
            // for any exit taken before that point.
            System.Diagnostics.Stopwatch? viewportFocusStopwatch = null;
            // True only for the combination of viewport work, command zoom preferred and no
            // highlight; for example (true, true, false) gives true, while applyHighlight true
            // gives false. This path zooms by command without probing the flag's type or touching
            // highlight state.
            var lightweightViewportFocusPath = performViewportWork && preferCommandZoomOnly && !applyHighlight;
            try
            {
                // 2.0.9.76: Cancel any active command when focusing on an issue to prevent interference
                // This is especially important when the user is in the middle of manual feature line creation
                var activeDocument = DocumentManager.ActiveDocument;
                // The editor is only used as a presence check; with no active document both values
                // are null and the command block below is skipped.
                var editor = activeDocument?.Editor;
                
                // IMPORTANT: Only perform command cancellation/reactivation when command override is explicitly enabled.
                // This prevents unrelated commands from being canceled/reactivated when GradingFeatureLinesReview is not actively managing the workflow.
                // All command cancellation and reactivation logic below this point is conditional on _enableCommandOverride being true.
                if (_enableCommandOverride && editor != null && issue != null)
                {
                    // The null-forgiving operator holds here because editor was read from
                    // activeDocument and is non-null in this branch.
                    var previousCommand = activeDocument!.CommandInProgress;
                    
                    // A non-empty CommandInProgress means a command is running; the escape
                    // character is queued to cancel it, and the next block queues the same command
                    // name followed by a space, which the command line takes as Enter, so the user
                    // is returned to that command.
                    if (!string.IsNullOrEmpty(previousCommand))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                            "Canceling active command before focusing on issue", new Dictionary<string, object>
                            {
                                ["CurrentCommand"] = previousCommand,
                                ["IssueId"] = issue.IssueId,
                                ["CommandOverrideEnabled"] = _enableCommandOverride
                            });
                        
                        // Cancel current command using ESC (best practice - restores to original state)
                        activeDocument.SendStringToExecute("\x1b", activate: true, wrapUpInactiveDoc: false, echoCommand: false);

                    }
                    // Re-activate the previous command if it exists
                    if (!string.IsNullOrEmpty(previousCommand))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                            "Reactivating command after canceling active command", new Dictionary<string, object>
                            {
                                ["CommandToReactivate"] = previousCommand,
                                ["IssueId"] = issue.IssueId,
                                ["CommandOverrideEnabled"] = _enableCommandOverride
                            });

                        // SendStringToExecute queues text for the command line to run when the
                        // application is idle, so the cancel and the re-issue run in the order
                        // queued and not before this method continues.
                        activeDocument.SendStringToExecute($"{previousCommand} ", activate: true, wrapUpInactiveDoc: false, echoCommand: false);

                    }
                }
                else if (!_enableCommandOverride && issue != null)
                {
                    // Log that command cancellation was skipped because command override is disabled
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Command override disabled - skipping command cancellation/reactivation", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["CommandOverrideEnabled"] = _enableCommandOverride
                        });
                }

                // The command handling above needs a non-null issue, and a null issue ends here
                // before any focus state changes.
                if (issue == null)
                {
                    return;
                }

                // A flag whose object is no longer in the drawing is not zoomed to and the issue
                // is not resolved; when auto focus is enabled, TriggerAutoFocusIfEnabledAsync is
                // called with this issue's id and the trace session before returning.
                if (!IsIssueFlagPresentInDatabase(issue))
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Flag missing for issue - skipping zoom without resolving", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId
                        });
                    if (_autoFocusEnabled)
                    {
                        await TriggerAutoFocusIfEnabledAsync(null, issue.IssueId, traceSessionId: traceSessionId);
                    }
                    return;
                }

                // UI-only mode: the flag must still resolve to a non-null, valid, non-erased
                // object, but no unfocus, zoom or highlight is performed.
                if (!performViewportWork)
                {
                    if (!TryResolveIssueFlagObjectId(issue, "FocusOnIssue.UiTrack", out var trackedFlagObjectId)
                        || trackedFlagObjectId == ObjectId.Null
                        || !trackedFlagObjectId.IsValid
                        || trackedFlagObjectId.IsErased)
                    {
                        // An unresolvable flag in UI-only mode is logged as an error and leaves
                        // the tracked issue unchanged.
                        _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                            "Flag object not found for UI-only autofocus track", null,
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId
                            });
                        return;
                    }

                    // The issue becomes current while no flag object is recorded as focused, which
                    // matches a viewport that was not changed.
                    _focusedFlagObjectId = ObjectId.Null;
                    var previousUiTrack = _currentFocusedIssueId;
                    _currentFocusedIssueId = issue.IssueId;
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "UI-only autofocus track (skipped unfocus/highlight/zoom)", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["PreviousFocusedIssueId"] = previousUiTrack ?? "none"
                        });
                    return;
                }

                var isLightweightViewportFocus = lightweightViewportFocusPath;
                if (performViewportWork)
                {
                    // Timing starts here; the start event carries the same options that the
                    // completion and error events later in this method record, under the same
                    // trace session id.
                    viewportFocusStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "autofocus_viewport_work_start",
                        "post_fix_autofocus",
                        null,
                        "started",
                        null,
                        new Dictionary<string, object?>
                        {
                            ["issue_id"] = issue?.IssueId ?? string.Empty,
                            ["flag_id"] = issue?.FlagId ?? string.Empty,
                            ["prefer_command_zoom_only"] = preferCommandZoomOnly,
                            ["allow_setcurrentview_fallback"] = allowSetCurrentViewFallback,
                            ["apply_highlight"] = applyHighlight,
                            ["lightweight_focus_path"] = isLightweightViewportFocus
                        },
                        true);
                }
                // Both values are captured before teardown because the lightweight branch clears
                // _currentFocusedIssueId and _isHighlighted, and the refocus check and logs below
                // still need the earlier values.
                var previousFocusedIssueId = _currentFocusedIssueId;
                var wasHighlighted = _isHighlighted;
                // The lightweight shortcut applies only when the previous focus left no highlight;
                // a lightweight call after a highlighted focus still goes through UnfocusElement
                // so that state is torn down in full.
                if (isLightweightViewportFocus && !wasHighlighted)
                {
                    // Lightweight focus: skip the full unfocus teardown but still clear stale focus state.
                    ZoomHelpers.InvalidatePendingFocusOperations();
                    // Pending zoom work is invalidated first, then all three focus fields are
                    // reset so no stale issue or object stays marked as focused.
                    _focusedFlagObjectId = ObjectId.Null;
                    _currentFocusedIssueId = null;
                    _isHighlighted = false;
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Skipped full unfocus teardown for lightweight viewport autofocus", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["PreviousFocusedIssueId"] = previousFocusedIssueId ?? "none"
                        });
                }
                else
                {
                    // UnfocusElement receives the previous issue id and a tag naming this call
                    // site.
                    UnfocusElement("FocusOnIssue.BeforeFocus", previousFocusedIssueId);
                }
                // Compares case-insensitively against the id captured before teardown, so "A12"
                // after "a12" counts as a refocus, while an empty or null previous id gives false.
                // The result only adds a log entry on either path.
                var isRefocusingSameIssue = !string.IsNullOrEmpty(previousFocusedIssueId) &&
                    string.Equals(previousFocusedIssueId, issue.IssueId, StringComparison.OrdinalIgnoreCase);

                // Find the flag object to focus on
                if (!TryResolveIssueFlagObjectId(issue, "FocusOnIssue.ResolveFlag", out var flagObjectId)
                    || flagObjectId == ObjectId.Null
                    || !flagObjectId.IsValid
                    || flagObjectId.IsErased)
                {
                    // A failed resolution, a null id, an invalid id or an erased object all end
                    // here with completion recorded, leaving focus state as the teardown left it.
                    _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Flag object not found or invalid for issue", null,
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["IssueType"] = issue.LotLineIssueType
                        });
                    RecordViewportWorkComplete();
                    return;
                }

                // This session is passed to every zoom, highlight and flag registration call
                // below, and the handle string is how ZoomHelpers addresses the flag.
                var session = CadCommandGate.GetSession(DocumentManager.ActiveDocument);
                var handleString = flagObjectId.Handle.ToString();

                if (isLightweightViewportFocus)
                {
                    // Lightweight path: a single command zoom by handle, with no object type probe
                    // and no highlight.
                    var focused = await ZoomHelpers.TryCommandZoomToHandleAsync(
                        session,
                        handleString,
                        GetCurrentDocumentTraceKey(),
                        _currentProcessType.ToString(),
                        BuildCadTraceMetadata(issue, "FocusOnIssue.LightweightViewportFocus"));
                    // On failure the outcome goes to RecordStaleFocusOutcome and the method
                    // returns without setting focus state or recording completion.
                    if (!focused)
                    {
                        RecordStaleFocusOutcome(session, issue, "FocusOnIssue.LightweightViewportFocus", "Failed");
                        return;
                    }
                    // Focus state is set only after the zoom succeeds; _isHighlighted is false
                    // because this path never highlights, which lets the next lightweight call
                    // skip the full teardown.
                    _focusedFlagObjectId = flagObjectId;
                    _currentFocusedIssueId = issue.IssueId;
                    _isHighlighted = false;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Applied lightweight command-zoom-only focus", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["PreviousFocusedIssueId"] = previousFocusedIssueId ?? "none",
                            ["PerformViewportWork"] = performViewportWork,
                            ["PreferCommandZoomOnly"] = true,
                            ["AllowSetCurrentViewFallback"] = allowSetCurrentViewFallback,
                            ["SkippedFullUnfocusTeardown"] = !wasHighlighted,
                            ["CompletedViewportFocus"] = focused
                        });

                    // Refocusing the same issue changes nothing here beyond this log entry.
                    if (isRefocusingSameIssue)
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                            "Re-focused issue that was already focused (lightweight path)", new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                                ["PreviousFocusedIssueId"] = previousFocusedIssueId ?? "none"
                            });
                    }
                    RecordViewportWorkComplete();
                    return;
                }

                // Get flag type information for proper handling
                string? flagObjectType = null;
                // These are set only when the flag object opens inside the transaction;
                // hasObjectTypeInfo separates "opened" from "nothing opened or an exception was
                // thrown".
                var isCurve = false;
                var isMLeader = false;
                var hasObjectTypeInfo = false;

                try
                {
                    // The object is read through the active database's top transaction rather than
                    // the returned context; if there is no top transaction, nothing is read and
                    // the flags stay false.
                    using (var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "FocusOnIssueAsync"))
                    {
                        var top = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                        if (top is not null)
                        {
                            var flagObject = top.GetObject(flagObjectId, OpenMode.ForRead);
                            if (flagObject is not null)
                            {
                                // The type name is kept only for logging; the two type tests that
                                // follow decide which focus branch runs.
                                flagObjectType = flagObject.GetType().Name;
                                isCurve = flagObject is Curve;
                                isMLeader = flagObject is MLeader;
                                hasObjectTypeInfo = true;
                            }
                        }
                        // Complete is reached only when nothing was thrown; the object was opened
                        // for read only.
                        transaction.Complete();
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // AutoCAD runtime errors from opening the object are logged and leave
                    // hasObjectTypeInfo false, as are other non-critical exceptions; critical ones
                    // pass the filter below and reach the outer catch, which logs them without
                    // rethrowing.
                    _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Could not open flag object to determine type", ex,
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId
                        });
                }
                catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Unexpected error probing flag object type", ex,
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId
                        });
                }

                // False here when there was no top transaction, GetObject returned null, or either
                // catch ran.
                if (!hasObjectTypeInfo)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Flag object not found or invalid for issue", null,
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["IssueType"] = issue.LotLineIssueType
                        });
                    RecordViewportWorkComplete();
                    return;
                }

                // MLeader flags are zoomed to without highlighting; curves use the standard focus path.
                CadWorkOutcome focusOutcome;
                // Branches are checked in order: a Curve flag is zoomed and highlighted if
                // applyHighlight is set; an MLeader flag is zoomed with highlight off; any other
                // type is highlighted without zoom unless preferCommandZoomOnly is set, which
                // zooms it by command instead. For example, a curve flag with applyHighlight true
                // leads to FocusHandle with highlight and shouldHighlight true.
                bool shouldHighlight;

                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Focusing on issue flag", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["FlagId"] = issue.FlagId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["FlagType"] = flagObjectType,
                        ["IsMLeader"] = isMLeader,
                        ["IsCurve"] = isCurve,
                        ["PreferCommandZoomOnly"] = preferCommandZoomOnly,
                        ["PerformViewportWork"] = performViewportWork
                    });

                // Focus the flag according to its object type
                if (performViewportWork && isCurve)
                {
                    // For curve objects, zoom and highlight as requested
                    shouldHighlight = applyHighlight;
                    // preferCommandZoomOnly and both fallback flags come straight from the caller,
                    // and the RequireQuiescence policy is passed to every FocusHandle call in this
                    // method.
                    focusOutcome = await ZoomHelpers.FocusHandle(
                        session,
                        handleString,
                        shouldHighlight,
                        preferCommandZoomOnly: preferCommandZoomOnly,
                        allowSetCurrentViewFallback: allowSetCurrentViewFallback,
                        documentKey: GetCurrentDocumentTraceKey(),
                        processTypeName: _currentProcessType.ToString(),
                        traceMetadata: BuildCadTraceMetadata(issue, "FocusOnIssue.CurveFocus"),
                        allowCommandZoomFallback: allowCommandZoomFallback,
                        policy: CadWorkPolicy.RequireQuiescence);

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        shouldHighlight ? "Applied ZoomHelpers focus with highlighting" : "Applied command-zoom-only focus for curve (no transient highlight)",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = issue.FlagId,
                            ["CurveType"] = flagObjectType ?? string.Empty,
                            ["PreferCommandZoomOnly"] = preferCommandZoomOnly,
                            ["FocusOutcome"] = focusOutcome.ToString()
                        });
                }
                else if (performViewportWork && isMLeader)
                {
                    // shouldHighlight is fixed false for MLeader flags whatever applyHighlight
                    // says, so the next lightweight call can skip the full teardown.
                    focusOutcome = await ZoomHelpers.FocusHandle(
                        session,
                        handleString,
                        canHighlight: false,
                        preferCommandZoomOnly: preferCommandZoomOnly,
                        allowSetCurrentViewFallback: allowSetCurrentViewFallback,
                        documentKey: GetCurrentDocumentTraceKey(),
                        processTypeName: _currentProcessType.ToString(),
                        traceMetadata: BuildCadTraceMetadata(issue, "FocusOnIssue.MLeaderFocus"),
                        allowCommandZoomFallback: allowCommandZoomFallback,
                        policy: CadWorkPolicy.RequireQuiescence);
                    shouldHighlight = false;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Applied safe zoom-only focus for MLeader object", new Dictionary<string, object>
                        {
                            ["FlagId"] = issue.FlagId,
                            ["ObjectType"] = flagObjectType ?? string.Empty,
                            ["PreferCommandZoomOnly"] = preferCommandZoomOnly,
                            ["FocusOutcome"] = focusOutcome.ToString()
                        });
                }
                else if (performViewportWork && !preferCommandZoomOnly)
                {
                    // For non-curve objects, only highlight (no zoom)
                    focusOutcome = await ZoomHelpers.HighlightHandle(
                        session,
                        handleString,
                        documentKey: GetCurrentDocumentTraceKey(),
                        processTypeName: _currentProcessType.ToString(),
                        traceMetadata: BuildCadTraceMetadata(issue, "FocusOnIssue.HighlightOnly"));
                    // HighlightHandle takes no zoom or fallback options, and shouldHighlight is
                    // true, so a later focus runs the full UnfocusElement teardown.
                    shouldHighlight = true;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Applied basic highlighting for non-curve object", new Dictionary<string, object>
                        {
                            ["FlagId"] = issue.FlagId,
                            ["ObjectType"] = flagObjectType ?? string.Empty,
                            ["HighlightOutcome"] = focusOutcome.ToString()
                        });
                }
                else if (performViewportWork)
                {
                    // preferCommandZoomOnly is forced true; this branch is reached only when the
                    // caller asked for it and the flag is neither a Curve nor an MLeader.
                    focusOutcome = await ZoomHelpers.FocusHandle(
                        session,
                        handleString,
                        canHighlight: applyHighlight,
                        preferCommandZoomOnly: true,
                        allowSetCurrentViewFallback: allowSetCurrentViewFallback,
                        documentKey: GetCurrentDocumentTraceKey(),
                        processTypeName: _currentProcessType.ToString(),
                        traceMetadata: BuildCadTraceMetadata(issue, "FocusOnIssue.CommandZoomOnly"),
                        allowCommandZoomFallback: allowCommandZoomFallback,
                        policy: CadWorkPolicy.RequireQuiescence);
                    shouldHighlight = applyHighlight;

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Applied command-zoom-only focus for non-curve object", new Dictionary<string, object>
                        {
                            ["FlagId"] = issue.FlagId,
                            ["ObjectType"] = flagObjectType ?? string.Empty,
                            ["PreferCommandZoomOnly"] = true,
                            ["FocusOutcome"] = focusOutcome.ToString()
                        });
                }
                else
                {
                    focusOutcome = CadWorkOutcome.Executed;
                    shouldHighlight = false;
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Tracked autofocus issue without viewport zoom/highlight", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId
                        });
                }

                // Any outcome other than Executed is passed by name to RecordStaleFocusOutcome,
                // and the method returns before focus state is updated or the flag is registered.
                if (performViewportWork && focusOutcome != CadWorkOutcome.Executed)
                {
                    RecordStaleFocusOutcome(session, issue, "FocusOnIssue.ViewportFocus", focusOutcome.ToString());
                    return;
                }

                // Update focused issue tracking
                _focusedFlagObjectId = flagObjectId;
                // These three fields are written together and only after a successful focus;
                // _isHighlighted decides whether the next lightweight call may skip
                // UnfocusElement.
                _currentFocusedIssueId = issue.IssueId;
                _isHighlighted = shouldHighlight; // Track whether highlighting was applied

                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Registering existing flag with FlagManager for atomic management", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["FlagId"] = issue.FlagId
                    });

                // The issue's LineId is passed as the edge id for registration.
                var existingEdgeId = issue.LineId;
                // ConfigureAwait(false) lets the rest of the method resume without the captured
                // context; only logging and trace recording follow this await.
                var registrationOutcome = await RegisterExistingFlagWithManagerOnCadLaneAsync(session, issue.IssueId, issue.FlagId, existingEdgeId).ConfigureAwait(false);
                // Registered and AlreadyRegistered both count as success; any other outcome is
                // logged as an error, but the focus already applied stays in place.
                if (registrationOutcome == FlagManagerRegistrationOutcome.Registered ||
                    registrationOutcome == FlagManagerRegistrationOutcome.AlreadyRegistered)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Successfully registered flag via FlagManager", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["EdgeId"] = existingEdgeId,
                            ["RegistrationOutcome"] = registrationOutcome.ToString()
                        });
                }
                else
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Could not register existing flag via FlagManager", null,
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["EdgeId"] = existingEdgeId,
                            ["RegistrationOutcome"] = registrationOutcome.ToString()
                        });
                }

                // A refocus of the same issue is only logged; the registration above has already
                // run again for it.
                if (isRefocusingSameIssue)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "Re-focused issue that was already focused (no autofocus advance)", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["PreviousFocusedIssueId"] = previousFocusedIssueId ?? "none"
                        });
                }

                _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Successfully focused on issue with highlighting", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["FlagId"] = issue.FlagId
                    });

                // The success path records the elapsed viewport time, reached only after focus and
                // registration are done.
                RecordViewportWorkComplete();
            }
            catch (System.Exception ex)
            {
                // Any exception escaping the body lands here, including critical ones let through
                // by the inner filter; it is traced with perform_viewport_work added, logged, and
                // not rethrown. The focus fields keep whatever values they held when the exception
                // was thrown.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "autofocus_viewport_work_fault",
                    "post_fix_autofocus",
                    null,
                    "faulted",
                    ex,
                    new Dictionary<string, object?>
                    {
                        ["issue_id"] = issue?.IssueId ?? string.Empty,
                        ["flag_id"] = issue?.FlagId ?? string.Empty,
                        ["prefer_command_zoom_only"] = preferCommandZoomOnly,
                        ["allow_setcurrentview_fallback"] = allowSetCurrentViewFallback,
                        ["apply_highlight"] = applyHighlight,
                        ["perform_viewport_work"] = performViewportWork,
                        ["lightweight_focus_path"] = lightweightViewportFocusPath
                    },
                    true);
                _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "Error focusing on issue", ex, new Dictionary<string, object>
                    {
                        ["IssueId"] = issue?.IssueId ?? "null",
                        ["FlagId"] = issue?.FlagId ?? "null",
                        ["IssueType"] = issue?.LotLineIssueType ?? "null"
                    });
                // Do not rethrow to keep UI responsive
            }

            // This local function shares the method's parameters and stopwatch; every call to it
            // comes after timing began, and the null check makes it a no-op otherwise.
            void RecordViewportWorkComplete()
            {
                if (viewportFocusStopwatch == null)
                {
                    return;
                }

                // The stopwatch is stopped before ElapsedMilliseconds is read, so the recorded
                // duration ends at the point of this call.
                viewportFocusStopwatch.Stop();
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "autofocus_viewport_work_complete",
                    "post_fix_autofocus",
                    viewportFocusStopwatch.ElapsedMilliseconds,
                    "completed",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["issue_id"] = issue?.IssueId ?? string.Empty,
                        ["flag_id"] = issue?.FlagId ?? string.Empty,
                        ["prefer_command_zoom_only"] = preferCommandZoomOnly,
                        ["allow_setcurrentview_fallback"] = allowSetCurrentViewFallback,
                        ["apply_highlight"] = applyHighlight,
                        ["lightweight_focus_path"] = lightweightViewportFocusPath
                    },
                    true);
            }
        }

        #endregion Issue Navigation Commands
    }
}
