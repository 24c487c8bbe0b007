/*
 * Turns grading results into review labels and error descriptions, and keeps the flag manager in
 * line with the flag objects in the drawing. The process-type mappers and description builders are
 * pure lookups with no shared state. Flag registration always passes through
 * RegisterExistingFlagWithManager, whether it is called for one issue on the CAD lane after a
 * focus or for every active issue during rehydration. That method reads the flag object by handle
 * to get its anchor point and records one trace event for each outcome. Flag erasing comes in an
 * async form and an inline form; each can clear review focus just before the erase.
 * Edge-modification cleanup first resolves matching issues in _issueStateManager and only then
 * queues their flags for deferred erase, so the issue state changes before any drawing object is
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Types;
using Dtos;
using Newtonsoft.Json;
using ObjectEraser = LORDETEC.Civil3D.Common.Resolvers.ObjectEraser;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel
    {
        /// <summary>
        /// Maps ProcessType to GradingErrorType for flag color determination
        /// </summary>
        private static GradingErrorType MapProcessTypeToErrorType(ProcessType processType)
        {
            // Nodes, Overlaps and RightOfWaysOverlaps have no failure category of their own and
            // yield Unknown, as any unlisted value does; for example Splits gives SplitFailed and
            // PiPoints gives PiPointFailed.
            switch (processType)
            {
                case ProcessType.Extensions:
                    return GradingErrorType.ExtensionFailed;
                case ProcessType.Elevations:
                    return GradingErrorType.ElevationFailed;
                case ProcessType.FeatureLines:
                    return GradingErrorType.FeatureLineFailed;
                case ProcessType.Splits:
                    return GradingErrorType.SplitFailed;
                case ProcessType.Site:
                    return GradingErrorType.SiteFailed;
                case ProcessType.PiPoints:
                    return GradingErrorType.PiPointFailed;
                case ProcessType.Nodes:
                case ProcessType.Overlaps:
                case ProcessType.RightOfWaysOverlaps:
                    return GradingErrorType.Unknown;
                default:
                    return GradingErrorType.Unknown;
            }
        }

        /// <summary>
        /// Generates descriptive text for node errors (overhang/underhang)
        /// </summary>
        private string GetNodeErrorDescription(OperationResult nodeError)
        {
            // Prefer strongly-typed PointDistanceError value for accurate description
            if (nodeError.Value is global::Dtos.PointDistanceError pde)
            {
                // Example: "Overhang error for this lot line (XCUR...)"
                var desc = pde.ErrorType == Types.NodeErrorType.Overhang
                    ? "Overhang error for this lot line"
                    : pde.ErrorType == Types.NodeErrorType.Underhang
                        ? "Underhang error for this lot line"
                        : "Node error for this lot line";

                // The testing curve handle is appended only when present, so an Overhang error
                // with handle "ABC" reads "Overhang error for this lot line (ABC)" and the same
                // error without a handle ends at "lot line".
                if (!string.IsNullOrEmpty(pde.TestingCurveHandleId))
                {
                    desc += $" ({pde.TestingCurveHandleId})";
                }
                return desc;
            }

            // Fallback for legacy structures
            return "Node error for this lot line";
        }

        /// <summary>
        /// Determines the issue type for overlap errors
        /// </summary>
        private string DetermineOverlapIssueType(OperationResult overlap)
        {
            // For overlaps, we use the existing "Overlap" type but with enhanced descriptions
            return "Overlap";
        }

        /// <summary>
        /// Generates descriptive text for overlap errors with geometry details and XCUR ID
        /// </summary>
        private string GetOverlapErrorDescription(OperationResult overlap, string lineType)
        {
            // Check if this is an OverlapSegmentDto with enhanced information
            if (overlap.Value is global::Dtos.OverlapSegmentDto overlapSegment)
            {
                // The geometry phrase is computed once and embedded in every overlap variant; for
                // example PartialOverlap with LineToArc and lineType "lot line" gives "Partial
                // overlap error for this lot line (between 1 line and 1 arc)".
                var geometryDescription = GetGeometryTypeDescription(overlapSegment.GeometryType);
                var errorTypeDescription = overlapSegment.OverlapType switch
                {
                    Types.OverlapErrorType.FullyEnclosed => $"Fully enclosed overlap error for this {lineType} ({geometryDescription})",
                    Types.OverlapErrorType.PartialOverlap => $"Partial overlap error for this {lineType} ({geometryDescription})",
                    Types.OverlapErrorType.GeomtricalError => $"Geometrical error detected for this {lineType} ({geometryDescription})",
                    _ => $"Overlap error for this {lineType} ({geometryDescription})"
                };

                // The handle suffix comes after the geometry parentheses, so a description with a
                // handle ends in two parenthesised groups.
                if (!string.IsNullOrEmpty(overlapSegment.TestingCurveHandleId))
                {
                    errorTypeDescription += $" ({overlapSegment.TestingCurveHandleId})";
                }

                return errorTypeDescription;
            }

            // Fallback for legacy structures
            return $"Overlap error for this {lineType}";
        }

        /// <summary>
        /// Gets descriptive text for geometry types
        /// </summary>
        private string GetGeometryTypeDescription(Types.OverlapGeometryType geometryType)
        {
            // Unknown and any enum value without an arm both give "geometry type unknown", so a
            // new geometry kind needs its own arm here to get a specific phrase.
            return geometryType switch
            {
                Types.OverlapGeometryType.LineToLine => "between 2 lines",
                Types.OverlapGeometryType.LineToArc => "between 1 line and 1 arc",
                Types.OverlapGeometryType.LineToPolyline => "between 1 line and 1 polyline",
                Types.OverlapGeometryType.LineToCircle => "between 1 line and 1 circle",
                Types.OverlapGeometryType.ArcToArc => "between 2 arcs",
                Types.OverlapGeometryType.ArcToPolyline => "between 1 arc and 1 polyline",
                Types.OverlapGeometryType.ArcToCircle => "between 1 arc and 1 circle",
                Types.OverlapGeometryType.PolylineToPolyline => "between 2 polylines",
                Types.OverlapGeometryType.PolylineToCircle => "between 1 polyline and 1 circle",
                Types.OverlapGeometryType.CircleToCircle => "between 2 circles",
                Types.OverlapGeometryType.Mixed => "between mixed geometry types",
                Types.OverlapGeometryType.Unknown => "geometry type unknown",
                _ => "geometry type unknown"
            };
        }

        /// <summary>
        /// Determines the issue type based on the process type that generated the issue
        /// </summary>
        private string DetermineIssueTypeFromProcessType(ProcessType processType)
        {
            // Both overlap process kinds share the "Overlap" label, FeatureLines gives "Feature",
            // and PiPoints has no arm, so it falls through to the generic "Error".
            return processType switch
            {
                ProcessType.Nodes => "Node",
                ProcessType.Overlaps => "Overlap",
                ProcessType.RightOfWaysOverlaps => "Overlap",
                ProcessType.Extensions => "Extension",
                ProcessType.Splits => "Split",
                ProcessType.Elevations => "Elevation",
                ProcessType.FeatureLines => "Feature",
                ProcessType.Site => "Site",
                _ => "Error" // Generic fallback for unknown process types
            };
        }

        /// <summary>
        /// Builds the metadata shared by every flag registration trace event; null ids become empty
        /// strings, so the base keys never hold null, and session_scope is always "review".
        /// </summary>
        private Dictionary<string, object> BuildFlagRegistrationTraceMetadata(string issueId, string flagHandleId, string edgeHandleId, string operationName, string source, Dictionary<string, object> extra = null)
        {
            var metadata = new Dictionary<string, object>
            {
                ["operation_name"] = operationName ?? string.Empty,
                ["issue_id"] = issueId ?? string.Empty,
                ["flag_id"] = flagHandleId ?? string.Empty,
                ["line_id"] = edgeHandleId ?? string.Empty,
                ["registration_source"] = source ?? string.Empty,
                ["session_scope"] = "review"
            };

            // Extra entries are written after the base keys through the indexer, so an extra key
            // with a base name replaces that value instead of throwing a duplicate-key error.
            if (extra != null)
            {
                foreach (var pair in extra)
                {
                    metadata[pair.Key] = pair.Value;
                }
            }

            return metadata;
        }

        /// <summary>
        /// Resolves an anchor point for a flag object by its runtime type, returning false when the
        /// type has no supported position.
        /// </summary>
        private bool TryGetFlagPositionFromObject(DBObject flagObject, out Point3d flagPosition)
        {
            // The out value must be set on every path; Origin is what callers see whenever the
            // method returns false.
            flagPosition = Point3d.Origin;
            if (flagObject == null) return false;

            switch (flagObject)
            {
                // Circle is matched before the general Curve case, so circles report their centre
                // rather than their start point; any other curve reports its StartPoint.
                case Circle circle:
                    flagPosition = circle.Center;
                    return true;
                case DBText text:
                    flagPosition = text.Position;
                    return true;
                case Curve curve:
                    flagPosition = curve.StartPoint;
                    return true;
                // For a multileader the MText location is the anchor; the MText taken from the
                // leader is disposed after reading, and a null MText yields false with Origin.
                case MLeader mleader:
                    using (var mtext = mleader.MText)
                    {
                        flagPosition = mtext != null ? mtext.Location : Point3d.Origin;
                        return mtext != null;
                    }
                // Any other object type is unsupported, which the caller reports as
                // unsupported_object_type together with the type name.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Registers a flag that already exists in the drawing with _flagManager for one issue and
        /// returns a typed outcome. Each exit except AlreadyRegistered records exactly one
        /// "review_flag_manager_registration_complete" trace event, with an outcome string that
        /// matches the returned value.
        /// </summary>
        private FlagManagerRegistrationOutcome RegisterExistingFlagWithManager(string issueId, string flagHandleId, string edgeHandleId, string source = null)
        {
            // A blank source falls back to this method's name, so trace metadata always carries a
            // non-empty registration_source.
            source = string.IsNullOrWhiteSpace(source) ? nameof(RegisterExistingFlagWithManager) : source;

            // Both the issue id and the flag handle are required; the edge handle may be empty and
            // is passed through as is.
            if (string.IsNullOrWhiteSpace(issueId) || string.IsNullOrWhiteSpace(flagHandleId))
            {
                RecordAutofixUiTraceEvent(
                    null,
                    "review_flag_manager_registration_complete",
                    "review_flag_manager",
                    outcome: "missing_input",
                    metadata: BuildFlagRegistrationTraceMetadata(
                        issueId,
                        flagHandleId,
                        edgeHandleId,
                        nameof(RegisterExistingFlagWithManager),
                        source));
                return FlagManagerRegistrationOutcome.MissingInput;
            }

            try
            {
                // A registration counts as already done only when the manager holds a flag for
                // this issue with the same handle, compared without case; a different handle for
                // the same issue goes on to be registered.
                var existingFlagContainer = _flagManager.GetFlag(issueId);
                if (existingFlagContainer != null &&
                    string.Equals(existingFlagContainer.FlagId, flagHandleId, StringComparison.OrdinalIgnoreCase))
                {
                    return FlagManagerRegistrationOutcome.AlreadyRegistered;
                }

                // These locals are written inside the read callback; if the callback never runs
                // they keep their defaults, and positionResolved stays false.
                Point3d flagPosition = Point3d.Origin;
                string objectTypeName = string.Empty;
                bool positionResolved = false;
                // Opens the flag object read-only by its handle and captures its type name and
                // position inside the callback, so nothing is read from the object after it has
                // been closed.
                var readSucceeded = ObjectHelpers.WithObjectByHandle<DBObject>(
                    flagHandleId,
                    OpenMode.ForRead,
                    flagObject =>
                    {
                        objectTypeName = flagObject.GetType().Name;
                        positionResolved = TryGetFlagPositionFromObject(flagObject, out flagPosition);
                    },
                    documentKey: GetCurrentDocumentTraceKey(),
                    processTypeName: _currentProcessType.ToString(),
                    traceMetadata: BuildFlagRegistrationTraceMetadata(
                        issueId,
                        flagHandleId,
                        edgeHandleId,
                        nameof(RegisterExistingFlagWithManager) + ".ReadPosition",
                        source));

                // A failed read is checked before the position, so a missing object is reported as
                // flag_unavailable rather than as an unsupported type.
                if (!readSucceeded)
                {
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_flag_manager_registration_complete",
                        "review_flag_manager",
                        outcome: "flag_unavailable",
                        metadata: BuildFlagRegistrationTraceMetadata(
                            issueId,
                            flagHandleId,
                            edgeHandleId,
                            nameof(RegisterExistingFlagWithManager),
                            source));
                    return FlagManagerRegistrationOutcome.FlagUnavailable;
                }

                // The object opened but its type gave no position; the trace includes the type
                // name so the unsupported kind can be identified.
                if (!positionResolved)
                {
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_flag_manager_registration_complete",
                        "review_flag_manager",
                        outcome: "unsupported_object_type",
                        metadata: BuildFlagRegistrationTraceMetadata(
                            issueId,
                            flagHandleId,
                            edgeHandleId,
                            nameof(RegisterExistingFlagWithManager),
                            source,
                            new Dictionary<string, object>
                            {
                                ["object_type"] = objectTypeName ?? string.Empty
                            }));
                    return FlagManagerRegistrationOutcome.UnsupportedObjectType;
                }

                // The manager receives the resolved position and the edge handle; a false return
                // is mapped to Faulted with the register_failed trace outcome.
                var registered = _flagManager.RegisterExistingFlag(issueId, flagHandleId, flagPosition, edgeHandleId);
                if (!registered)
                {
                    RecordAutofixUiTraceEvent(
                        null,
                        "review_flag_manager_registration_complete",
                        "review_flag_manager",
                        outcome: "register_failed",
                        metadata: BuildFlagRegistrationTraceMetadata(
                            issueId,
                            flagHandleId,
                            edgeHandleId,
                            nameof(RegisterExistingFlagWithManager),
                            source,
                            new Dictionary<string, object>
                            {
                                ["position"] = flagPosition.ToString()
                            }));
                    return FlagManagerRegistrationOutcome.Faulted;
                }

                // The success path writes both a log entry and a trace event, and each includes
                // the position as text.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.RegisterExistingFlagWithManager",
                    "Successfully registered existing flag with FlagManager",
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issueId,
                        ["FlagId"] = flagHandleId,
                        ["EdgeId"] = edgeHandleId,
                        ["Position"] = flagPosition.ToString(),
                        ["Source"] = source
                    });
                RecordAutofixUiTraceEvent(
                    null,
                    "review_flag_manager_registration_complete",
                    "review_flag_manager",
                    outcome: "registered",
                    metadata: BuildFlagRegistrationTraceMetadata(
                        issueId,
                        flagHandleId,
                        edgeHandleId,
                        nameof(RegisterExistingFlagWithManager),
                        source,
                        new Dictionary<string, object>
                        {
                            ["position"] = flagPosition.ToString()
                        }));
                return FlagManagerRegistrationOutcome.Registered;
            }
            catch (Exception ex)
            {
                // Every exception is caught here, so callers such as the rehydration loop always
                // get an outcome back, with Faulted for any thrown error.
                RecordAutofixUiTraceEvent(
                    null,
                    "review_flag_manager_registration_complete",
                    "review_flag_manager",
                    outcome: "faulted",
                    exception: ex,
                    metadata: BuildFlagRegistrationTraceMetadata(
                        issueId,
                        flagHandleId,
                        edgeHandleId,
                        nameof(RegisterExistingFlagWithManager),
                        source));
                _logger.LogError("SimplifiedGradingReviewViewModel.RegisterExistingFlagWithManager",
                    "Error registering existing flag with FlagManager", ex,
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issueId,
                        ["FlagId"] = flagHandleId,
                        ["EdgeId"] = edgeHandleId,
                        ["Source"] = source
                    });
                return FlagManagerRegistrationOutcome.Faulted;
            }
        }

        /// <summary>
        /// Runs the single-issue registration through RunOnApplicationThreadAsync with the given
        /// CAD session and tags it with the fixed source "FocusOnIssue.PostFocus".
        /// </summary>
        private async Task<FlagManagerRegistrationOutcome> RegisterExistingFlagWithManagerOnCadLaneAsync(
            LORDETEC.Civil3D.Common.Helpers.CadDocumentSession session,
            string issueId,
            string flagHandleId,
            string edgeHandleId)
        {
            // Without a session nothing is attempted and the result is Faulted, with no log or
            // trace.
            if (session == null)
            {
                return FlagManagerRegistrationOutcome.Faulted;
            }

            try
            {
                // Registration and the stats read share one delegate, so the logged totals and
                // container check describe the manager state right after this registration.
                var outcome = await RunOnApplicationThreadAsync(() => {
                    var registrationOutcome = RegisterExistingFlagWithManager(
                        issueId,
                        flagHandleId,
                        edgeHandleId,
                        "FocusOnIssue.PostFocus");
                    // The stats and container lookup feed only the log entry; the returned value
                    // is still the registration outcome.
                    var managerStats = _flagManager.GetStats();
                    var flagContainer = _flagManager.GetFlag(issueId);
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FocusOnIssue",
                        "FlagManager state after CAD-lane registration",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = issueId ?? string.Empty,
                            ["FlagId"] = flagHandleId ?? string.Empty,
                            ["TotalFlags"] = managerStats.totalFlags,
                            ["ValidFlags"] = managerStats.validFlags,
                            ["FlagContainerFound"] = flagContainer != null,
                            ["FlagContainerIsValid"] = flagContainer?.IsValid() ?? false,
                            ["RegistrationOutcome"] = registrationOutcome.ToString()
                        });
                    return registrationOutcome;
                }, operationName: "FocusOnIssue.RegisterExistingFlag", sessionOverride: session).ConfigureAwait(false);

                return outcome;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // The exception filter lets exceptions that ExceptionHelper treats as critical
                // propagate; all others are logged with the session id and become Faulted.
                _logger.LogError("SimplifiedGradingReviewViewModel.FocusOnIssue",
                    "CAD-lane flag registration did not complete",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = issueId ?? string.Empty,
                        ["FlagId"] = flagHandleId ?? string.Empty,
                        ["EdgeId"] = edgeHandleId ?? string.Empty,
                        ["CadSessionId"] = session.Id
                    });
                return FlagManagerRegistrationOutcome.Faulted;
            }
        }

        /// <summary>
        /// Re-registers the flag of every active issue with the flag manager and reports a count
        /// for each outcome, bracketed by start and complete trace events that carry the manager
        /// stats.
        /// </summary>
        private void RehydrateActiveIssueFlagsWithManager(string source)
        {
            // The active issues are copied into a list once, so the count in both trace events and
            // the loop all use the same set even if the state manager changes during registration.
            var activeIssues = _issueStateManager.GetActiveIssues().ToList();
            var initialManagerStats = _flagManager.GetStats();

            RecordAutofixUiTraceEvent(
                null,
                "review_flag_manager_rehydrate_start",
                "review_flag_manager",
                outcome: "started",
                metadata: new Dictionary<string, object>
                {
                    ["source"] = source ?? string.Empty,
                    ["active_issue_count"] = activeIssues.Count,
                    ["initial_total_flags"] = initialManagerStats.totalFlags,
                    ["initial_valid_flags"] = initialManagerStats.validFlags
                });

            // attempted always ends equal to the active issue count; the other counters split that
            // total by outcome.
            int attempted = 0;
            int registered = 0;
            int alreadyRegistered = 0;
            int missingInput = 0;
            int flagUnavailable = 0;
            int unsupportedObjectType = 0;
            int faulted = 0;

            foreach (var issue in activeIssues)
            {
                attempted++;
                // Each issue's source is tagged with ".Rehydrate"; a null source becomes
                // "unknown.Rehydrate". Since the called method catches its own exceptions, one
                // failing issue does not stop the loop.
                var outcome = RegisterExistingFlagWithManager(
                    issue.IssueId,
                    issue.FlagId,
                    issue.LineId,
                    $"{source ?? "unknown"}.Rehydrate");

                // The switch has no default, so an outcome value not listed here would count as
                // attempted but land in no bucket.
                switch (outcome)
                {
                    case FlagManagerRegistrationOutcome.Registered:
                        registered++;
                        break;
                    case FlagManagerRegistrationOutcome.AlreadyRegistered:
                        alreadyRegistered++;
                        break;
                    case FlagManagerRegistrationOutcome.MissingInput:
                        missingInput++;
                        break;
                    case FlagManagerRegistrationOutcome.FlagUnavailable:
                        flagUnavailable++;
                        break;
                    case FlagManagerRegistrationOutcome.UnsupportedObjectType:
                        unsupportedObjectType++;
                        break;
                    case FlagManagerRegistrationOutcome.Faulted:
                        faulted++;
                        break;
                }
            }

            // Comparing the final stats with the initial ones shows how the manager's flag totals
            // changed during this pass.
            var finalManagerStats = _flagManager.GetStats();
            // Only faulted outcomes change the trace outcome to "completed_with_faults"; missing
            // input, unavailable or unsupported flags still report "completed".
            RecordAutofixUiTraceEvent(
                null,
                "review_flag_manager_rehydrate_complete",
                "review_flag_manager",
                outcome: faulted == 0 ? "completed" : "completed_with_faults",
                metadata: new Dictionary<string, object>
                {
                    ["source"] = source ?? string.Empty,
                    ["active_issue_count"] = activeIssues.Count,
                    ["attempted_count"] = attempted,
                    ["registered_count"] = registered,
                    ["already_registered_count"] = alreadyRegistered,
                    ["missing_input_count"] = missingInput,
                    ["flag_unavailable_count"] = flagUnavailable,
                    ["unsupported_object_type_count"] = unsupportedObjectType,
                    ["fault_count"] = faulted,
                    ["final_total_flags"] = finalManagerStats.totalFlags,
                    ["final_valid_flags"] = finalManagerStats.validFlags
                });
        }

        /// <summary>
        /// Erases one flag through ObjectEraser.EraseFlagAsync and returns its Success value; an
        /// empty id returns false right away, with no trace.
        /// </summary>
        private async Task<bool> EraseFlagDirectly(string flagId, ObjectEraser.EraseTraceObserver traceObserver = null, Dictionary<string, object> traceMetadata = null, bool allowFocusCleanupBeforeErase = false, bool executeInlineOnCurrentThread = false)
        {
            if (string.IsNullOrEmpty(flagId)) return false;

            try
            {
                var stopwatch = Stopwatch.StartNew();
                // The focus-clearing callback is built only when allowFocusCleanupBeforeErase is
                // set, with no issue, so focus is checked by flag id; executeInlineOnCurrentThread
                // is passed through to the eraser as is.
                var eraseResult = await ObjectEraser.EraseFlagAsync(
                    flagId,
                    allowFocusCleanupBeforeErase
                        ? CreateBeforeFlagEraseCallback(null, flagId, $"{nameof(EraseFlagDirectly)}.BeforeErase")
                        : null,
                    traceObserver,
                    traceMetadata,
                    executeInlineOnCurrentThread);
                stopwatch.Stop();
                // The completion event reports the elapsed milliseconds around the erase call and
                // adds status and error message to the caller's trace metadata.
                traceObserver?.Invoke(
                    "flag_cleanup_direct_erase_complete",
                    stopwatch.ElapsedMilliseconds,
                    eraseResult.Success ? "completed" : "failed",
                    null,
                    MergeCleanupTraceMetadata(traceMetadata, new Dictionary<string, object>
                    {
                        ["status"] = eraseResult.Status.ToString(),
                        ["error_message"] = eraseResult.ErrorMessage ?? string.Empty
                    }));

                return eraseResult.Success;
            }
            catch (Exception ex)
            {
                // The fault event carries no elapsed time and only the caller's original metadata;
                // the exception is logged and the method returns false rather than rethrowing.
                traceObserver?.Invoke(
                    "flag_cleanup_direct_erase_fault",
                    null,
                    "faulted",
                    ex,
                    traceMetadata);
                _logger.LogError("SimplifiedGradingReviewViewModel.EraseFlagDirectly",
                    "Error in direct flag cleanup", ex, new Dictionary<string, object> { ["FlagId"] = flagId });
                return false;
            }
        }

        /// <summary>
        /// Synchronous counterpart of EraseFlagDirectly, built on EraseFlagInline; its completion
        /// metadata also records execution_mode "inline_sync" to tell the two paths apart in
        /// traces.
        /// </summary>
        private bool EraseFlagDirectlyInline(string flagId, ObjectEraser.EraseTraceObserver traceObserver = null, Dictionary<string, object> traceMetadata = null, bool allowFocusCleanupBeforeErase = false)
        {
            if (string.IsNullOrEmpty(flagId)) return false;

            try
            {
                var stopwatch = Stopwatch.StartNew();
                var eraseResult = ObjectEraser.EraseFlagInline(
                    flagId,
                    allowFocusCleanupBeforeErase
                        ? CreateBeforeFlagEraseCallback(null, flagId, $"{nameof(EraseFlagDirectlyInline)}.BeforeErase")
                        : null,
                    traceObserver,
                    traceMetadata);
                stopwatch.Stop();

                if (traceObserver != null)
                {
                    traceObserver(
                        "flag_cleanup_direct_erase_complete",
                        stopwatch.ElapsedMilliseconds,
                        eraseResult.Success ? "completed" : "failed",
                        null,
                        MergeCleanupTraceMetadata(traceMetadata, new Dictionary<string, object>
                        {
                            ["status"] = eraseResult.Status.ToString(),
                            ["error_message"] = eraseResult.ErrorMessage ?? string.Empty,
                            ["execution_mode"] = "inline_sync"
                        }));
                }

                return eraseResult.Success;
            }
            catch (Exception ex)
            {
                // As in the async form, a fault is traced when an observer exists, always logged,
                // and turned into a false result.
                if (traceObserver != null)
                {
                    traceObserver(
                        "flag_cleanup_direct_erase_fault",
                        null,
                        "faulted",
                        ex,
                        traceMetadata);
                }

                _logger.LogError("SimplifiedGradingReviewViewModel.EraseFlagDirectlyInline",
                    "Error in inline direct flag cleanup", ex, new Dictionary<string, object> { ["FlagId"] = flagId });
                return false;
            }
        }

        /// <summary>
        /// Decides now, not at erase time, whether review focus must be cleared; it returns null
        /// when nothing relevant is focused, so the eraser then gets no callback.
        /// </summary>
        private Action CreateBeforeFlagEraseCallback(GradingElementPreparationStatus issue, string flagId, string caller)
        {
            // With an issue, focus is matched against that issue; without one, only the flag id is
            // available, so focus is matched by flag.
            var shouldClearFocus = issue is not null
                ? IsFocusedOnIssue(issue)
                : IsFocusedOnIssueFlag(flagId);

            if (!shouldClearFocus)
            {
                return null;
            }

            // The returned action runs later when the eraser invokes it, so its log reads
            // _currentFocusedIssueId as it stands at that moment, not at creation.
            return () =>
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CreateBeforeFlagEraseCallback",
                    "Clearing review focus before flag erase", new Dictionary<string, object>
                {
                    ["Caller"] = caller ?? "unknown",
                    ["IssueId"] = issue?.IssueId ?? "none",
                    ["FlagId"] = flagId ?? issue?.FlagId ?? "none",
                    ["CurrentFocusedIssueId"] = _currentFocusedIssueId ?? "none"
                });

                // With an issue, unfocusing is conditional on that issue; without one,
                // UnfocusElement clears focus unconditionally, since the focus check was already
                // done when the callback was built.
                if (issue is not null)
                {
                    UnfocusIfFocusedOnIssue(issue, caller ?? "BeforeFlagErase");
                }
                else
                {
                    UnfocusElement(caller ?? "BeforeFlagErase");
                }
            };
        }

        /// <summary>
        /// Cleans up flags when an edge is modified using the EdgeModifiedEventArgs data.
        /// This checks if flags are still positioned correctly and resolves issues whose flags are no longer valid.
        /// </summary>
        /// <param name="edge">The modified edge</param>
        /// <param name="modificationType">The type of modification: Moved, Resized, Modified, NoChange, Undo, or Redo</param>
        private void CleanupFlagsForEdgeModification(EdgeWrapperBase edge, string modificationType)
        {
            // A null edge is ignored without logging.
            if (edge == null)
                return;

            // Skip cleanup during auto-fix operations; the auto-fix flow handles the edge modification itself.
            if (_trimExtendAutofixInProgress)
            {
                return;
            }
            // The edge id comes from the ObjectId handle, while trace events also record
            // edge.HandleId separately, so both forms of the identifier appear in traces.
            var edgeId = edge.ObjectId.Handle.ToString();

            _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification",
                "Checking flag positions after edge modification", new Dictionary<string, object>
                {
                    ["EdgeId"] = edgeId,
                    ["ModificationType"] = modificationType
                });

            // Skip cleanup for non-geometric changes
            if (modificationType == "NoChange" || modificationType == "Undo")
            {
                // Only NoChange and Undo are skipped; Redo, Moved, Resized and Modified all go on
                // to issue evaluation.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification",
                    "Skipping flag cleanup for non-geometric change", new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeId,
                        ["ModificationType"] = modificationType
                    });
                return;
            }

            // Find all active issues for this edge in IssueStateManager
            var activeIssuesForEdge = GetActiveIssuesForEdgeModification(edge);

            // Use the EdgeModifiedEventArgs to get precise endpoint movement data
            if (edge.ModifiedEventArgs == null)
            {
                // The active issues are fetched before this check only so this skip log can report
                // how many were left unevaluated.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification",
                    "No modification event args available - skipping flag cleanup", new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeId,
                        ["ActiveIssuesCount"] = activeIssuesForEdge.Count
                    });
                return;
            }

            // Counts only issues whose resolve call in the state manager succeeded, not every
            // resolve candidate.
            int resolvedCount = 0;

            // Process each active issue that references this edge
            foreach (var issue in activeIssuesForEdge)
            {
                // Decide whether to resolve and capture the reason for the audit log
                bool shouldResolve = ShouldResolveIssueForManualEdgeModification(issue, edge, modificationType, out var resolutionStrategy);

                // Per-candidate evaluation event so we can see exactly which issue(s) flipped
                // to "resolve_candidate" vs "kept_active" the instant Undo/Redo/manual-edit landed.
                RecordAutofixUiTraceEvent(
                    null,
                    "manual_edge_issue_evaluated",
                    "manual_edge_monitor",
                    outcome: shouldResolve ? "resolve_candidate" : "kept_active",
                    metadata: new Dictionary<string, object>
                    {
                        ["edge_id"] = edgeId,
                        ["edge_handle_id"] = edge.HandleId ?? string.Empty,
                        ["issue_id"] = issue.IssueId ?? string.Empty,
                        ["line_id"] = issue.LineId ?? string.Empty,
                        ["flag_id"] = issue.FlagId ?? string.Empty,
                        ["issue_type"] = issue.LotLineIssueType ?? string.Empty,
                        ["modification_type"] = modificationType ?? string.Empty,
                        ["resolution_strategy"] = resolutionStrategy ?? string.Empty
                    });

                // For example, a modificationType of "Moved" gives the reason "Flag position no
                // longer valid after moved".
                if (shouldResolve)
                {
                    string resolutionReason = $"Flag position no longer valid after {modificationType.ToLower()}";

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification.ResolveFlag",
                        "Cleaning up flag due to invalid position", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["FlagId"] = issue.FlagId,
                            ["IssueType"] = issue.LotLineIssueType,
                            ["Reason"] = resolutionReason
                        });

                    // Focus is captured before unfocusing, because after UnfocusElement the issue
                    // would no longer read as focused; the deferred cleanup request needs the
                    // original value.
                    bool wasFocusedBeforeCleanup = IsFocusedOnIssue(issue);
                    // With auto-focus enabled, focus is cleared even when this issue is not the
                    // focused one, ahead of the later autofocus chain.
                    if (wasFocusedBeforeCleanup || _autoFocusEnabled)
                    {
                        UnfocusElement(
                            $"{nameof(CleanupFlagsForEdgeModification)}.BeforeFlagCleanup",
                            issue.IssueId);
                    }

                    // The issue state is resolved first and the flag is not erased here; the
                    // attribute update, the queued cleanup and the autofocus happen only when the
                    // resolve returns true.
                    if (_issueStateManager.ResolveIssue(issue.LineId, issue.FlagId, issue.LotLineIssueType, resolutionReason))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification.ResolveAfterQueue",
                            "Issue resolved immediately - deferring flag cleanup to serialized host reconciliation", new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                                ["IssueType"] = issue.LotLineIssueType,
                                ["Reason"] = resolutionReason
                            });

                        // Marks the edge attribute valid for this issue before queuing the flag
                        // cleanup.
                        UpdateAttributeToValid(issue, edge);
                        // The deferred request is tagged with OnEdgeModified as its source and the
                        // current autofix trace session id, and it carries the focus state
                        // captured before unfocusing.
                        QueueDeferredFlagCleanup(
                            CreateDeferredFlagCleanupRequest(
                                issue,
                                resolutionReason,
                                nameof(OnEdgeModified),
                                _activeAutofixTraceSessionId,
                                wasFocusedBeforeCleanup));
                        resolvedCount++;

                        // Autofocus moves on from the resolved issue only after its cleanup has
                        // been queued.
                        if (_autoFocusEnabled)
                        {
                            TriggerAutofixChainAutofocus(issue.IssueId);
                        }
                    }
                    else
                    {
                        // When the state manager declines the resolve, no cleanup is queued and
                        // the flag stays in the drawing.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlagsForEdgeModification.ResolveSkipped",
                            "Issue state was not updated during deferred cleanup scheduling", new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["FlagId"] = issue.FlagId,
                                ["IssueType"] = issue.LotLineIssueType
                            });
                    }
                }
            }

            // The summary reports "resolved" once at least one issue was resolved, along with the
            // counts of active and resolved issues for the edge.
            RecordAutofixUiTraceEvent(
                null,
                "manual_edge_cleanup_complete",
                "manual_edge_monitor",
                outcome: resolvedCount > 0 ? "resolved" : "no_resolution",
                metadata: new Dictionary<string, object>
                {
                    ["edge_id"] = edgeId,
                    ["edge_handle_id"] = edge.HandleId ?? string.Empty,
                    ["modification_type"] = modificationType ?? string.Empty,
                    ["active_issue_count"] = activeIssuesForEdge.Count,
                    ["resolved_count"] = resolvedCount
                });
        }
    }
}
