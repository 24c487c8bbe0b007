/*
 * Decides whether one flagged grading issue can be auto-fixed by a trim or extend command and, if
 * so, hands it to RunTrimExtendAutofixAsync. Control passes through a chain of gates: an active
 * CAD session, an editor, an issue type of Overhang or Node, a hang length inside the document's
 * fixable range, exactly two extracted curves, and a determined command of _TRIM or _EXTEND. After
 * the session gate, each rejection calls ReportAutofixCommandFailure and returns a Success result
 * whose reason code names the gate that stopped it. A missing session or any thrown exception
 * returns a Fault instead.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Diagnostics;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the outcome of one autofix attempt. traceSessionId is not used for any decision here
    /// and is only forwarded to RunTrimExtendAutofixAsync, together with the session captured
    /// below.
    /// </summary>
    private async Task<AutofixExecutionResult> InvokeCommandForErrorType(GradingElementPreparationStatus issue, string? traceSessionId)
    {
        // The entry log reads issue fields through null-conditional access, so it is still written
        // when issue is null.
        this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "=== STARTING COMMAND INVOCATION FOR ERROR TYPE ===", new Dictionary<string, object>
        {
            ["IssueId"] = (object?)issue?.IssueId ?? "null",
            ["IssueType"] = (object?)issue?.LotLineIssueType ?? "null",
            ["Description"] = (object?)issue?.Description ?? "null"
        });

        try
        {
            // The session is fetched once and reused when the trim/extend run is launched, so the
            // whole attempt works against the same session.
            CadDocumentSession? session = CadCommandGate.GetActiveSession();
            // Without a session nothing is reported against the issue. The result is a Fault, not
            // a Success with a reason code, so callers can tell an environment failure from a
            // declined fix.
            if (session == null)
            {
                return AutofixExecutionResult.Fault(
                    new InvalidOperationException("Autofix command has no active CAD document session."),
                    "cad_session_missing",
                    new Dictionary<string, object> { ["resolution_path"] = "command_dispatch" });
            }

            // STEP 1: Check if we have an active document and editor
            this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 1: Checking editor availability", new Dictionary<string, object>
            {
                ["IssueId"] = issue.IssueId,
                ["ActiveDocumentExists"] = DocumentManager.ActiveDocument != null,
                ["EditorExists"] = DocumentManager.ActiveDocument?.Editor != null
            });

            // A document with no editor is treated as a declined fix: the failure is reported on
            // the issue and a Success result coded "editor_not_available" is returned, not a
            // Fault.
            if (DocumentManager.ActiveDocument?.Editor == null)
            {
                ReportAutofixCommandFailure(issue, "Editor not available for command invocation");
                this._logger.LogError("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "=== EDITOR NOT AVAILABLE FOR COMMAND INVOCATION ===", null, new Dictionary<string, object>
                {
                    ["IssueId"] = issue?.IssueId ?? "null",
                    ["ActiveDocumentExists"] = DocumentManager.ActiveDocument != null
                });
                return AutofixExecutionResult.Success(
                    "editor_not_available",
                    new Dictionary<string, object> { ["resolution_path"] = "command_dispatch" });
            }

            this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 2: Editor available - clearing active command state", new Dictionary<string, object>
            {
                ["IssueId"] = issue.IssueId,
                ["IssueType"] = issue.LotLineIssueType
            });


            // STEP 3: Check if this issue type requires curve extraction
            this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 3: Checking if issue type supports curve extraction", new Dictionary<string, object>
            {
                ["IssueId"] = issue.IssueId,
                ["IssueType"] = issue.LotLineIssueType,
                ["IsNodeOrOverlap"] = issue.LotLineIssueType == "Node" || issue.LotLineIssueType == "Overlap"
            });

            // Only Overhang and Node issues reach curve extraction. Every other type, including
            // Overlap, drops to the else branch and returns "unsupported_issue_type".
            if (issue.LotLineIssueType == "Overhang" || issue.LotLineIssueType == "Node")
            {
                this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 4A: Extracting curve IDs from issue", new Dictionary<string, object>
                {
                    ["IssueId"] = issue.IssueId,
                    ["IssueType"] = issue.LotLineIssueType
                });

                // If the flagged hang length is outside the fixable range,
                // skip the curve operation entirely — it is not auto-fixable.
                double? flaggedHangDistance = TryGetFlaggedHangDistance(issue);
                // When no hang distance can be read from the issue, the range filter is skipped
                // entirely and extraction goes ahead as if the length were acceptable.
                if (flaggedHangDistance.HasValue)
                {
                    // Both bounds are inclusive. For example, with a minimum of 0.01 and a maximum
                    // of 1.0, a hang of 0.005 or 1.5 is rejected, while 0.01 and 1.0 pass on to
                    // curve extraction.
                    if (flaggedHangDistance.Value < DocumentManager.MinIssueLengthToFlag ||
                        flaggedHangDistance.Value > DocumentManager.MaxIssueLengthToFlag)
                    {
                        // The flagged value is formatted to six decimals and the bounds to four.
                        // This keeps near-boundary values distinguishable in the failure message.
                        ReportAutofixCommandFailure(
                            issue,
                            $"Hang length {flaggedHangDistance.Value:F6} is outside the fixable range " +
                            $"[{DocumentManager.MinIssueLengthToFlag:F4}, {DocumentManager.MaxIssueLengthToFlag:F4}] — " +
                            "not auto-fixable by trim/extend.");
                        this._logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.InvokeCommandForErrorType",
                            "STEP 4A-FILTER: Hang length outside [MinIssueLengthToFlag, MaxIssueLengthToFlag] — skipping trim/extend",
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["IssueType"] = issue.LotLineIssueType,
                                ["FlaggedHangDistance"] = flaggedHangDistance.Value,
                                ["MinIssueLengthToFlag"] = DocumentManager.MinIssueLengthToFlag,
                                ["MaxIssueLengthToFlag"] = DocumentManager.MaxIssueLengthToFlag
                            });
                        // This branch is the only one that returns resolution_path
                        // "min_max_length_filter"; all the other declined paths report
                        // "command_dispatch". The payload carries the measured distance and both
                        // bounds so the decision can be reproduced from the result alone.
                        return AutofixExecutionResult.Success(
                            "hang_length_out_of_range",
                            new Dictionary<string, object>
                            {
                                ["resolution_path"] = "min_max_length_filter",
                                ["flagged_hang_distance"] = flaggedHangDistance.Value,
                                ["min_len"] = DocumentManager.MinIssueLengthToFlag,
                                ["max_len"] = DocumentManager.MaxIssueLengthToFlag
                            });
                    }
                }

                // The result may be null, empty or any size. The branches below split these cases
                // and never assume a count.
                List<ObjectId>? curveIds = ExtractCurveIdsFromIssue(issue);

                // Handles are joined into one string so the exact curves chosen can be matched
                // against the drawing later.
                this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 4B: Curve extraction result", new Dictionary<string, object>
                {
                    ["IssueId"] = issue.IssueId,
                    ["CurveIdsNull"] = curveIds == null,
                    ["CurveCount"] = curveIds?.Count ?? 0,
                    ["CurveHandles"] = curveIds != null ? string.Join(", ", curveIds.Select(id => id.Handle.ToString())) : "null"
                });

                // The trim/extend run is launched only with exactly two curves. Any other count,
                // including null, goes to the else branch.
                if (curveIds != null && curveIds.Count == 2)
                {
                    this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 5A: Determining appropriate command based on error type", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["Description"] = issue.Description
                    });

                    // The returned command may be null, empty or some other command name, so it is
                    // validated before use.
                    string commandToInvoke = DetermineCommandForErrorType(issue);

                    this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 5B: Command determination result", new Dictionary<string, object>
                    {
                        ["IssueId"] = issue.IssueId,
                        ["CommandToInvoke"] = commandToInvoke ?? "null",
                        ["IsTrimOrExtend"] = !string.IsNullOrEmpty(commandToInvoke) && (commandToInvoke == "_TRIM" || commandToInvoke == "_EXTEND")
                    });

                    // The comparison is exact and case-sensitive, so only the literal strings
                    // "_TRIM" and "_EXTEND" launch a run; for example "_trim" would fall through
                    // to the unsupported branch.
                    if (!string.IsNullOrEmpty(commandToInvoke) && (commandToInvoke == "_TRIM" || commandToInvoke == "_EXTEND"))
                    {
                        this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 6: Launching trim/extend command with pre-selected curves", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["Command"] = commandToInvoke,
                            ["CurveCount"] = curveIds.Count,
                            ["CurveHandles"] = string.Join(", ", curveIds.Select(id => id.Handle.ToString()))
                        });

                        // The awaited result is returned unchanged, so the run's own outcome
                        // becomes this method's outcome. An exception thrown during the run is
                        // caught below and turned into a Fault.
                        return await RunTrimExtendAutofixAsync(commandToInvoke, curveIds, issue, traceSessionId, session);
                    }
                    else
                    {
                        // Null, empty and any non-trim/extend command all land here. A null
                        // command is logged as "null" and stored in the result as an empty string.
                        ReportAutofixCommandFailure(issue, $"Command '{commandToInvoke ?? "null"}' is not trim/extend — cannot auto-fix this issue");
                        this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 6: Command is not TRIM/EXTEND - skipping curve operation", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["CommandToInvoke"] = commandToInvoke ?? "null"
                        });
                        return AutofixExecutionResult.Success(
                            "unsupported_command",
                            new Dictionary<string, object>
                            {
                                ["resolution_path"] = "command_dispatch",
                                ["command"] = commandToInvoke ?? string.Empty
                            });
                    }
                }
                else
                {
                    // This check separates two reason codes. One curve, or three or more, gives
                    // "invalid_curve_count" with the count attached; a null list or an empty list
                    // gives "curve_extraction_failed".
                    if (curveIds != null && curveIds.Count > 0)
                    {
                        ReportAutofixCommandFailure(issue, $"Expected 2 curves for trim/extend, got {curveIds.Count}");
                        this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 4C: Invalid curve count for trim/extend", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["CurveCount"] = curveIds.Count
                        });
                        return AutofixExecutionResult.Success(
                            "invalid_curve_count",
                            new Dictionary<string, object>
                            {
                                ["resolution_path"] = "command_dispatch",
                                ["curve_count"] = curveIds.Count
                            });
                    }
                    else
                    {
                        ReportAutofixCommandFailure(issue, "No valid curve IDs extracted for trim/extend");
                        this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 4C: No valid curve IDs extracted - cannot proceed with curve operation", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["CurveIdsNull"] = curveIds == null,
                            ["CurveCount"] = curveIds?.Count ?? 0
                        });
                        return AutofixExecutionResult.Success(
                            "curve_extraction_failed",
                            new Dictionary<string, object> { ["resolution_path"] = "command_dispatch" });
                    }
                }
            }
            else
            {
                // Message and reason code carry the rejected type so the issue list shows why it
                // was skipped.
                ReportAutofixCommandFailure(issue, $"Issue type '{issue.LotLineIssueType}' does not support curve extraction");
                this._logger.LogOperation("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "STEP 4: Issue type does not support curve extraction", new Dictionary<string, object>
                {
                    ["IssueId"] = issue.IssueId,
                    ["IssueType"] = issue.LotLineIssueType
                });
                // A null issue type is stored as an empty string, which keeps every value in the
                // result dictionary non-null.
                return AutofixExecutionResult.Success(
                    "unsupported_issue_type",
                    new Dictionary<string, object>
                    {
                        ["resolution_path"] = "command_dispatch",
                        ["issue_type"] = issue.LotLineIssueType ?? string.Empty
                    });
            }
        }
        catch (Exception ex)
        {
            // A null issue passes the entry log but throws at the first direct dereference in the
            // STEP 1 log and ends here. For that reason the report is guarded, while the log still
            // uses null-safe field reads.
            if (issue != null)
            {
                ReportAutofixCommandFailure(issue, $"Command invocation error: {ex.Message}");
            }
            this._logger.LogError("SimplifiedGradingReviewViewModel.InvokeCommandForErrorType", "=== ERROR INVOKING AUTOCAD COMMAND FOR ERROR TYPE ===", ex, new Dictionary<string, object>
            {
                ["IssueId"] = issue?.IssueId ?? "null",
                ["IssueType"] = issue?.LotLineIssueType ?? "null",
                ["Description"] = issue?.Description ?? "null",
                ["ExceptionMessage"] = ex.Message,
                ["ExceptionType"] = ex.GetType().Name
            });
            // Every exception, from the gates or from the awaited trim/extend run, ends in a Fault
            // carrying the exception and the reason code "faulted".
            return AutofixExecutionResult.Fault(
                ex,
                "faulted",
                new Dictionary<string, object> { ["resolution_path"] = "command_dispatch" });
        }
    }
}
