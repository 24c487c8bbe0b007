/*
 * Provides static entry points that trim a curve back to, or extend it up to, its intersection
 * with a second curve. The two autofix methods take the active document and run the matching
 * operation through ExecuteDirectTrimExtendInTransaction, which wraps it in one transaction. They
 * then refresh label event handlers, log the outcome and return an already completed task, so all
 * work runs synchronously on the calling thread. The public ShortenCurveAtIntersection and
 * ExtendCurveToIntersection hand the actual geometry work to a new TrimCurveHandler or
 * ExtendCurveHandler. TrimExtendResult carries the outcome back through every layer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend;

namespace LORDETEC.Civil3D.Common.Resolvers
{
    /// <summary>
    /// Resolver helpers for hanging issues. Provides direct shorten-curve and curve extension functionality.
    /// </summary>
    public class HangingIssueResolver
    {
        /// <summary>
        /// Shared logger instance used by every method in this class, so all trim and extend steps
        /// write to the same log.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        #region Autofix Trim/Extend

        /// <summary>
        /// Shortens a curve at intersection for autofix with immediate execution and label refresh
        /// </summary>
        public static Task<HangingIssueResolver.TrimExtendResult> ShortenCurveAtIntersectionForAutofixAsync(ObjectId currentCurveId, ObjectId testingCurveId, EdgeWrapperBase? edgeWrapper = null, Point3d? hangNodeReferenceWcs = null)
        {
            // Logged before the try block, so the input handles are recorded before any document
            // or transaction work starts.
            _logger.LogOperation("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync",
                "=== STARTING SHORTEN CURVE AT INTERSECTION FOR AUTOFIX ===",
                new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() },
                    { "EdgeWrapperNull", edgeWrapper == null }
                });

            // Any exception thrown from here on is turned into a failed TrimExtendResult with
            // Status Error and the exception message, so the returned task always completes
            // normally.
            try
            {
                // May be null when no drawing is open; the transaction helper then returns a
                // failed result instead of throwing.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                const string commandName = "direct_trim";
                // The trim runs with forceHostSpaceTrim false and is passed as a delegate so that
                // it executes inside the helper's transaction.
                var result = ExecuteDirectTrimExtendInTransaction(doc, commandName, () =>
                    ShortenCurveAtIntersection(currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs, forceHostSpaceTrim: false));

                // The label refresh has its own try block, so an error there is only logged and
                // never replaces or hides the trim result. It runs whether the trim succeeded or
                // failed.
                try
                {
                    LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                    _logger.LogOperation("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync",
                        "Label event handlers refreshed after direct trim",
                        new Dictionary<string, object>
                        {
                            { "Operation", commandName },
                            { "Success", result.Success }
                        });
                }
                catch (Exception refreshEx)
                {
                    _logger.LogError("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync",
                        "Error refreshing label event handlers after direct trim", refreshEx);
                }

                _logger.LogOperation("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync",
                    "=== SHORTEN CURVE AT INTERSECTION COMPLETED WITH DIRECT TRIM ===",
                    new Dictionary<string, object>
                    {
                        { "Command", commandName },
                        { "Success", result.Success },
                        { "Status", result.Status.ToString() },
                        { "ErrorMessage", result.ErrorMessage ?? "none" }
                    });

                // Wraps the synchronous result in a completed task; awaiting callers continue
                // immediately without any thread switch.
                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                _logger.LogError("HangingIssueResolver.ShortenCurveAtIntersectionForAutofixAsync",
                    "Error in ShortenCurveAtIntersectionForAutofixAsync", ex,
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });
                // Fallback result for unexpected exceptions, shaped like the helper's own failure
                // results so callers check Success and Status the same way.
                return Task.FromResult(new HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                });
            }
        }

        /// <summary>
        /// Extends a curve to intersection for autofix with immediate execution and label refresh
        /// </summary>
        public static Task<HangingIssueResolver.TrimExtendResult> ExtendCurveToIntersectionForAutofixAsync(ObjectId currentCurveId, ObjectId testingCurveId, EdgeWrapperBase? edgeWrapper = null, Point3d? hangNodeReferenceWcs = null)
        {
            _logger.LogOperation("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync",
                "=== STARTING EXTEND CURVE TO INTERSECTION FOR AUTOFIX ===",
                new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() },
                    { "EdgeWrapperNull", edgeWrapper == null }
                });

            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                const string commandName = "direct_extend";
                // Follows the same flow as the shorten path; only the command name used in the
                // logs and the delegate differ.
                var result = ExecuteDirectTrimExtendInTransaction(doc, commandName, () =>
                    ExtendCurveToIntersection(currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs, forceHostSpaceTrim: false));

                try
                {
                    // Also refreshed after a failed or aborted extend, since the refresh does not
                    // depend on result.Success.
                    LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                    _logger.LogOperation("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync",
                        "Label event handlers refreshed after direct extend",
                        new Dictionary<string, object>
                        {
                            { "Operation", commandName },
                            { "Success", result.Success }
                        });
                }
                catch (Exception refreshEx)
                {
                    _logger.LogError("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync",
                        "Error refreshing label event handlers after direct extend", refreshEx);
                }

                _logger.LogOperation("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync",
                    "=== EXTEND CURVE TO INTERSECTION COMPLETED WITH DIRECT EXTEND ===",
                    new Dictionary<string, object>
                    {
                        { "Command", commandName },
                        { "Success", result.Success },
                        { "Status", result.Status.ToString() },
                        { "ErrorMessage", result.ErrorMessage ?? "none" }
                    });

                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                _logger.LogError("HangingIssueResolver.ExtendCurveToIntersectionForAutofixAsync",
                    "Error in ExtendCurveToIntersectionForAutofixAsync", ex,
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });
                // On an exception, neither the transaction work nor the label refresh is reported;
                // only this error result reaches the caller.
                return Task.FromResult(new HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                });
            }
        }

        /// <summary>
        /// Runs one trim or extend delegate inside a TransactionContext and aborts it when the
        /// delegate reports failure. Missing prerequisites return an error result before any
        /// transaction starts. For example, a null doc makes doc?.Database?.TransactionManager
        /// null, so the first guard returns.
        /// </summary>
        private static HangingIssueResolver.TrimExtendResult ExecuteDirectTrimExtendInTransaction(
            Document? doc,
            string operationName,
            Func<HangingIssueResolver.TrimExtendResult> operation)
        {
            if (doc?.Database?.TransactionManager == null)
            {
                return new HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Active document transaction manager is not available."
                };
            }

            // Checked after the document guard, so a missing document is reported before a missing
            // operation.
            if (operation == null)
            {
                return new HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Trim/extend operation is not available."
                };
            }

            // The using declaration disposes the context when the method returns, which happens
            // after Complete.
            using var ctx = TransactionContext.StartTransaction(doc, "ExecuteDirectTrimExtendInTransaction");
            // A null return from the delegate is replaced with an error result, so the checks and
            // logging below never dereference null and the transaction is aborted.
            var directResult = operation() ?? new HangingIssueResolver.TrimExtendResult
            {
                Success = false,
                Status = PromptStatus.Error,
                ErrorMessage = "Trim/extend operation did not return a result."
            };

            // Both conditions must hold to keep the changes. For example, Success true with Status
            // Cancel still aborts, and so does Success false with Status OK.
            if (!directResult.Success || directResult.Status != PromptStatus.OK)
            {
                // Abort does not return early; execution continues to the log entry and Complete
                // below.
                ctx.Abort();
            }

            _logger.LogOperation("HangingIssueResolver.ExecuteDirectTrimExtendInTransaction",
                "Direct trim/extend transaction completed",
                new Dictionary<string, object>
                {
                    { "Operation", operationName },
                    { "Success", directResult.Success },
                    { "Status", directResult.Status.ToString() },
                    { "ErrorMessage", directResult.ErrorMessage ?? "none" }
                });

            // Reached on both the kept and the aborted path; the context decides what Complete
            // does after an Abort.
            ctx.Complete();
            return directResult;
        }

        #endregion

        #region Part 3: Shorten Curve at Intersection

        // Deprecated - use CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening instead
        [Obsolete("Use CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening instead")]
        public static void UpdateEdgeWrapperAfterShortening(
            EdgeWrapperBase edgeWrapper,
            Curve shortenedCurve,
            Transaction tr)
        {
            // Forwards the arguments unchanged, so behaviour is whatever CurveGeometryUpdater does
            // with the same transaction.
            CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening(edgeWrapper, shortenedCurve, tr);
        }

        /// <summary>
        /// Shortens a curve at the intersection point with another curve
        /// </summary>
        /// <param name="currentCurveId">The curve to be shortened</param>
        /// <param name="testingCurveId">The curve that intersects with currentCurve</param>
        /// <param name="edgeWrapper">Optional edge wrapper to update after shortening</param>
        /// <returns>TrimExtendResult indicating success/failure and status</returns>
        public static HangingIssueResolver.TrimExtendResult ShortenCurveAtIntersection(ObjectId currentCurveId, ObjectId testingCurveId, EdgeWrapperBase? edgeWrapper = null, Point3d? hangNodeReferenceWcs = null, bool forceHostSpaceTrim = false)
        {
            // A new handler is created for each call, so this class keeps no trim state between
            // calls; the handler receives all five arguments unchanged.
            var trimHandler = new TrimCurveHandler();
            return trimHandler.ShortenCurveAtIntersection(currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs, forceHostSpaceTrim);
        }

        #endregion

        #region Part 4: Extend Curve to Intersection

        /// <summary>
        /// Extends a curve to its intersection point with another curve
        /// </summary>
        /// <param name="currentCurveId">The curve to be extended</param>
        /// <param name="testingCurveId">The curve to extend to</param>
        /// <param name="edgeWrapper">Optional edge wrapper to update after extending</param>
        /// <returns>TrimExtendResult indicating success/failure and status</returns>
        public static HangingIssueResolver.TrimExtendResult ExtendCurveToIntersection(ObjectId currentCurveId, ObjectId testingCurveId, EdgeWrapperBase? edgeWrapper = null, Point3d? hangNodeReferenceWcs = null, bool forceHostSpaceTrim = false)
        {
            // As with trimming, a new ExtendCurveHandler is created for each call and the
            // handler's result is returned as is.
            var extendHandler = new ExtendCurveHandler();
            return extendHandler.ExtendCurveToIntersection(currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs, forceHostSpaceTrim);
        }

        #endregion

        /// <summary>
        /// Result object for Trim/Extend operations
        /// </summary>
        public class TrimExtendResult
        {
            /// <summary>
            /// Must be true, and Status must be OK, for ExecuteDirectTrimExtendInTransaction to
            /// keep the changes.
            /// </summary>
            public bool Success { get; set; }
            /// <summary>
            /// Null on success paths in this class; the logging code prints none in that case.
            /// </summary>
            public string? ErrorMessage { get; set; }
            /// <summary>
            /// Failures produced in this class always use PromptStatus.Error.
            /// </summary>
            public PromptStatus Status { get; set; }
            /// <summary>
            /// Nullable and never set in this class, so it stays null unless a handler fills it in.
            /// </summary>
            public bool? EndsMatched { get; set; }
            /// <summary>
            /// Also nullable and not assigned here; null means no distance was reported.
            /// </summary>
            public double? CoincidenceDistance { get; set; }

            public TrimExtendResult() { }
        }

    }
}
