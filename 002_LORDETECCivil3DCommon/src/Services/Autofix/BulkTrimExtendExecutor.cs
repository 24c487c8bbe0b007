/*
 * Applies trim/extend fixes to hanging curve ends in batches: each chunk runs inside one outer
 * transaction, and each issue in it runs inside its own nested transaction. ExecuteChunk opens the
 * outer transaction and an undo capture, then calls ExecuteItem for each issue in order,
 * collecting results and firing the callback. ExecuteItem gates the issue and rebuilds its
 * request. It validates the two curves and reads the edge endpoints before and after the geometry
 * command, then hands the distances to TrimExtendResolutionVerdict.Decide. Any exception that
 * escapes an item aborts the whole chunk, and every result is then rewritten as chunk_aborted.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services.Xref;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Resolvers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Services.Autofix
{
    /// <summary>
    /// Executes single-transaction chunks of TrimExtend (overhang /
    /// underhang) fixes.
    /// </summary>
    public static class BulkTrimExtendExecutor
    {
        /// <summary>
        /// Reason used when the issue is no longer active in fresh source data.
        /// </summary>
        public const string SkipAlreadyResolved = "already_resolved";

        /// <summary>
        /// Reason used when selected curve candidates cannot be rebuilt.
        /// </summary>
        public const string SkipCurveExtractionFailed = "curve_extraction_failed";

        /// <summary>
        /// Reason used when a selected curve no longer exists before the item command.
        /// </summary>
        public const string SkipCurveErased = "curve_erased";

        /// <summary>
        /// Shared by all static methods to log chunk aborts, label-refresh failures and
        /// endpoint-read failures.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Executes one chunk inside a single host transaction. Returns outcomes
        /// for every issue passed in, in execution order; an issue that was never
        /// started (because a fault aborted the rest of the chunk) is reported
        /// as outcome <c>chunk_aborted</c> with the faulting exception attached.
        /// </summary>
        /// <param name="doc">AutoCAD document.</param>
        /// <param name="issues">Issues scheduled for this chunk.</param>
        /// <param name="buildRequest">Current geometry rebuild for one selected issue.</param>
        /// <param name="isIssueStillActive">
        /// Optional current-state gate. Return false when earlier chunk work already
        /// resolved the issue.
        /// </param>
        /// <param name="gradingEdges">
        /// Optional Grading edge wrappers passed on to the curve promotion of each item.
        /// </param>
        /// <param name="onItemComplete">
        /// Optional callback fired once per item, immediately after its nested
        /// transaction has been committed or aborted and its outcome decided.
        /// </param>
        /// <returns>Per-item outcomes in execution order.</returns>
        public static IReadOnlyList<BulkTrimExtendItemResult> ExecuteChunk(
            Document doc,
            IReadOnlyList<GradingElementPreparationStatus> issues,
            Func<GradingElementPreparationStatus, BulkTrimExtendRequest> buildRequest,
            Func<GradingElementPreparationStatus, bool> isIssueStillActive,
            IEnumerable<EdgeWrapperBase> gradingEdges,
            Action<BulkTrimExtendItemResult> onItemComplete)
        {
            // Only doc and buildRequest are required; a null isIssueStillActive, gradingEdges or
            // onItemComplete means no gate, no edges or no callback.
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));
            if (buildRequest == null)
                throw new ArgumentNullException(nameof(buildRequest));

            List<BulkTrimExtendItemResult> results = new List<BulkTrimExtendItemResult>();
            // A null or empty issue list returns before any transaction or capture is opened, so
            // the label refresh below does not run.
            if (issues == null || issues.Count == 0)
                return results;

            // Snapshot the edge wrappers; a null enumerable becomes an empty list.
            List<EdgeWrapperBase> edgeList = gradingEdges?.ToList() ?? new List<EdgeWrapperBase>();

            Database database = doc.Database;
            // This is checked before the transactions open, so a missing database throws to the
            // caller instead of producing chunk_aborted results.
            if (database?.TransactionManager == null)
                throw new InvalidOperationException("Bulk autofix has no active document database.");

            // This is set only after both the capture commit and tc.Complete have returned, and it
            // gates the label refresh after the using blocks close.
            bool chunkCommitted = false;
            using (TransactionContext tc = TransactionContext.StartTransaction(doc, "BulkAutofix.TrimExtendChunk"))
            using (XrefAutofixUndoJournal.Capture xrefCapture = XrefAutofixUndoJournal.BeginCapture(doc))
            {
                try
                {
                    // This is read once after the chunk transaction starts and passed to every
                    // item, which uses it for endpoint reads in the host database.
                    Transaction hostTransaction = database.TransactionManager.TopTransaction;
                    foreach (GradingElementPreparationStatus issue in issues)
                    {
                        // ExecuteItem turns ordinary command failures into skipped or faulted
                        // results. Exceptions from the gate, the verdict, or opening or closing
                        // the nested transaction escape to the catch below and abort the chunk.
                        BulkTrimExtendItemResult itemResult = ExecuteItem(
                            doc,
                            database,
                            hostTransaction,
                            issue,
                            buildRequest,
                            isIssueStillActive,
                            edgeList);
                        results.Add(itemResult);
                        // The result is added before the callback runs. If the callback throws,
                        // this item is already in results and gets rewritten as chunk_aborted.
                        onItemComplete?.Invoke(itemResult);
                    }

                    // The capture is committed before tc.Complete. A throw from either lands in
                    // the catch with every item already recorded.
                    xrefCapture.Commit();
                    tc.Complete();
                    chunkCommitted = true;
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // Aborting the outer transaction also drops edits from nested transactions
                    // that committed into it, so those items are reported as chunk_aborted too.
                    tc.Abort();

                    _logger.LogError(
                        nameof(BulkTrimExtendExecutor) + "." + nameof(ExecuteChunk),
                        "Chunk aborted after an item fault",
                        ex);

                    // Results already collected lose any resolved status. An item's own exception
                    // is kept if it had one; otherwise the chunk fault is attached.
                    foreach (BulkTrimExtendItemResult r in results)
                    {
                        r.Resolved = false;
                        r.Outcome = "chunk_aborted";
                        r.Reason = ex.Message;
                        r.Exception = r.Exception ?? ex;
                    }
                    // Skip(results.Count) picks up the faulting item, which never got a result,
                    // and every issue after it. For example, with three issues where the second
                    // throws, one result exists, so issues two and three are added here.
                    foreach (GradingElementPreparationStatus remaining in issues.Skip(results.Count))
                    {
                        results.Add(new BulkTrimExtendItemResult
                        {
                            Issue = remaining,
                            Outcome = "chunk_aborted",
                            Reason = ex.Message,
                            Exception = ex
                        });
                    }
                }
            }

            if (chunkCommitted)
            {
                // The refresh runs only after a committed chunk. A failure is logged and does not
                // change any item result.
                try
                {
                    LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    _logger.LogError(
                        nameof(BulkTrimExtendExecutor) + "." + nameof(ExecuteChunk),
                        "Error refreshing label event handlers after bulk chunk",
                        ex);
                }
            }

            return results;
        }

        /// <summary>
        /// Produces one result with outcome skipped, faulted, resolved or not_resolved. It throws
        /// only for failures it does not catch, which the chunk treats as fatal.
        /// </summary>
        private static BulkTrimExtendItemResult ExecuteItem(
            Document doc,
            Database database,
            Transaction hostTr,
            GradingElementPreparationStatus issue,
            Func<GradingElementPreparationStatus, BulkTrimExtendRequest> buildRequest,
            Func<GradingElementPreparationStatus, bool> isIssueStillActive,
            List<EdgeWrapperBase> edgeList)
        {
            // The timing covers the gate, the request build, the command and the verification.
            // Skip, Fault or the final stop ends it.
            Stopwatch stopwatch = Stopwatch.StartNew();
            BulkTrimExtendItemResult result = new BulkTrimExtendItemResult { Issue = issue };

            // Skip if the currently active issues no longer include this one.
            if (isIssueStillActive != null && !isIssueStillActive(issue))
                return Skip(result, SkipAlreadyResolved, stopwatch);

            // Rebuild selected curves from the current entities. null
            // means extraction failed.
            BulkTrimExtendRequest request;
            // A throw from buildRequest becomes a faulted result for this item only, so the chunk
            // keeps going.
            try
            {
                request = buildRequest(issue);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                return Fault(result, ex, stopwatch);
            }

            if (request == null)
                return Skip(result, SkipCurveExtractionFailed, stopwatch);

            // These are copied before the remaining skip checks, so skipped results still carry
            // the edge and the command.
            result.AssociatedEdge = request.AssociatedEdge;
            result.Command = request.Command;

            // A skip reason supplied by the request is passed through verbatim as the result's
            // reason.
            if (!string.IsNullOrWhiteSpace(request.SkipReason))
                return Skip(result, request.SkipReason, stopwatch);

            // Exactly two curve ids are required because RunGeometryCommand reads indexes 0 and 1.
            if (request.CurveIds == null || request.CurveIds.Count != 2)
                return Skip(result, SkipCurveExtractionFailed, stopwatch);

            // Any null, invalid or erased id skips the item before the nested transaction opens.
            if (request.CurveIds.Any(id => id.IsNull || !id.IsValid || id.IsErased))
                return Skip(result, SkipCurveErased, stopwatch);

            // Capture endpoint geometry before the command for the post-verify.
            Point3d beforeStart;
            Point3d beforeEnd;
            // When the edge is missing or unreadable, hasBefore is false and the endpoint-move
            // distances passed to the verdict become NaN.
            bool hasBefore = TryReadEdgeEndpoints(database, hostTr, request.AssociatedEdge, out beforeStart, out beforeEnd);

            // -------------------------------------------------
            // Nested per-item transaction: the curve promotion and the geometry
            // command commit or abort together.
            // -------------------------------------------------
            HangingIssueResolver.TrimExtendResult commandResult = null;
            // itemException yields a faulted result, while completionException and
            // disposalException are rethrown and abort the whole chunk.
            Exception itemException = null;
            Exception completionException = null;
            Exception disposalException = null;
            var itemTr = database.TransactionManager.StartTransaction();
            // Without a nested transaction the item cannot run in isolation, so this throws and
            // aborts the chunk.
            if (itemTr == null)
                throw new InvalidOperationException(
                    "AutoCAD did not return a nested transaction for the bulk autofix item; " +
                    "the document transaction stack is unusable.");

            try
            {
                try
                {
                    // Promotion and command share the nested transaction. If promotion throws, the
                    // command never runs, commandResult stays null and the transaction is aborted.
                    HangingIssueAutofixService.PromoteCurvesInTransaction(itemTr, doc, request.CurveIds, edgeList);
                    commandResult = RunGeometryCommand(request);
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    itemException = ex;
                }

                // Commit only the successful path. Anything else aborts the whole
                // nested transaction, taking any promotion edits with it.
                if (itemException == null
                    && commandResult != null
                    && commandResult.Success
                    && commandResult.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    itemTr.Commit();
                else
                    itemTr.Abort();
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // A failure here means Commit or Abort itself threw, not the item work.
                completionException = ex;
            }
            finally
            {
                // Disposal always runs, and any exception it returns is kept rather than thrown
                // here.
                disposalException = TransactionDisposal.SafeDispose(itemTr);
            }

            // The completion failure is checked first, so if commit or abort and disposal both
            // failed, the disposal exception is dropped.
            if (completionException != null)
                throw new InvalidOperationException(
                    "The nested bulk autofix transaction could not be closed.",
                    completionException);

            if (disposalException != null)
                throw new InvalidOperationException(
                    "Failed to dispose the nested bulk autofix transaction.",
                    disposalException);

            // A faulted result is returned only after the nested transaction has been aborted and
            // disposed without error.
            if (itemException != null)
                return Fault(result, itemException, stopwatch);

            // This repeats the commit condition, so with no item exception CommandSucceeded is
            // true exactly when the nested transaction committed.
            result.CommandSucceeded = commandResult != null
                && commandResult.Success
                && commandResult.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK;
            result.EndsMatched = commandResult?.EndsMatched;

            // -------------------------------------------------
            // Read AFTER endpoints and decide resolution.
            // -------------------------------------------------
            Point3d afterStart = default;
            Point3d afterEnd = default;
            // The && short-circuits, so after a failed command the after endpoints stay default
            // and hasAfter is false.
            bool hasAfter = result.CommandSucceeded
                && TryReadEdgeEndpoints(database, hostTr, request.AssociatedEdge, out afterStart, out afterEnd);

            // The distance to the naked node needs both the reference point and readable after
            // endpoints.
            bool hasNakedNode = request.HangNodeReferenceWcs.HasValue && hasAfter;

            // NaN marks each distance that could not be measured. For example, with the node at
            // (10,0,0) and after endpoints (0,0,0) and (9.999,0,0), NearestEndpointToNakedNode is
            // 0.001.
            TrimExtendVerdict verdict = TrimExtendResolutionVerdict.Decide(new TrimExtendVerdictInput
            {
                CommandSuccessful = result.CommandSucceeded,
                EndsMatched = commandResult?.EndsMatched,

                NakedNodeKnown = hasNakedNode,
                NearestEndpointToNakedNode = hasNakedNode
                    ? Math.Min(
                        afterStart.DistanceTo(request.HangNodeReferenceWcs.Value),
                        afterEnd.DistanceTo(request.HangNodeReferenceWcs.Value))
                    : double.NaN,

                OriginalHangDistance = request.OriginalHangDistance,

                StartEndpointMove = hasBefore && hasAfter
                    ? beforeStart.DistanceTo(afterStart)
                    : double.NaN,
                EndEndpointMove = hasBefore && hasAfter
                    ? beforeEnd.DistanceTo(afterEnd)
                    : double.NaN,

                EqualPointTolerance = LORDETEC.Civil3D.Common.Managers.DocumentManager.GlobalEqualPointTolerance,
                VerySmallNodeIssueLength = 0.001
            });

            stopwatch.Stop();
            result.DurationMs = stopwatch.ElapsedMilliseconds;
            result.Resolved = verdict.Resolved;
            // The outcome follows the verdict alone, even when the command itself failed.
            result.Outcome = verdict.Resolved
                ? "resolved"
                : "not_resolved";
            // For a failed command, the command's error message is preferred, and the verdict
            // reason is used only when that message is null.
            result.Reason = result.CommandSucceeded
                ? verdict.Reason
                : (commandResult?.ErrorMessage ?? verdict.Reason);

            return result;
        }

        private static HangingIssueResolver.TrimExtendResult RunGeometryCommand(BulkTrimExtendRequest request)
        {
            // TrimExtend family: overhang → shorten, underhang → extend.
            string descriptionLower = request.DescriptionLower ?? string.Empty;
            // Extend is chosen only when the text contains underhang and not overhang. A null or
            // empty description, one with both words, or any other text shortens. Contains is
            // case-sensitive here, so Underhang in capitals falls to the shorten branch.
            if (!descriptionLower.Contains("overhang") && descriptionLower.Contains("underhang"))
            {
                return HangingIssueResolver.ExtendCurveToIntersection(
                    request.CurveIds[0],
                    request.CurveIds[1],
                    request.AssociatedEdge,
                    request.HangNodeReferenceWcs);
            }

            return HangingIssueResolver.ShortenCurveAtIntersection(
                request.CurveIds[0],
                request.CurveIds[1],
                request.AssociatedEdge,
                request.HangNodeReferenceWcs);
        }

        /// <summary>
        /// Reads edge endpoints in world coordinates. Read-only; no
        /// transaction ownership changes.
        /// </summary>
        private static bool TryReadEdgeEndpoints(
            Database hostDatabase,
            Transaction hostTr,
            EdgeWrapperBase edge,
            out Point3d startPoint,
            out Point3d endPoint)
        {
            // The out points default to the origin on every false return, so callers must check
            // the returned flag.
            startPoint = default;
            endPoint = default;

            // Invalid ids return false before any object is opened.
            if (edge == null || edge.ObjectId.IsNull || !edge.ObjectId.IsValid || edge.ObjectId.IsErased)
                return false;

            try
            {
                Database sourceDatabase = edge.ObjectId.Database;
                if (sourceDatabase == null)
                    return false;

                // For the host database, the caller's transaction is reused and no new transaction
                // is started.
                if (ReferenceEquals(sourceDatabase, hostDatabase) && hostTr != null)
                    return TryReadEdgeEndpointsCore(hostTr, edge, out startPoint, out endPoint);

                // The entity belongs to another database: read it through a
                // read-only transaction there.
                Transaction readTransaction = sourceDatabase.TransactionManager.StartTransaction();
                // The read transaction is aborted after a successful read since nothing is
                // modified. If the read throws, the abort is skipped, disposal still runs, and the
                // catch below returns false.
                try
                {
                    bool result = TryReadEdgeEndpointsCore(readTransaction, edge, out startPoint, out endPoint);
                    readTransaction.Abort();
                    return result;
                }
                finally
                {
                    TransactionDisposal.SafeDispose(readTransaction);
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // A logged failure returns false, which the caller treats as unknown endpoints
                // (NaN distances).
                _logger.LogError(
                    nameof(BulkTrimExtendExecutor) + "." + nameof(TryReadEdgeEndpoints),
                    "Failed to read edge endpoints",
                    ex);
                return false;
            }
        }

        private static bool TryReadEdgeEndpointsCore(
            Transaction tr,
            EdgeWrapperBase edge,
            out Point3d startPoint,
            out Point3d endPoint)
        {
            startPoint = default;
            endPoint = default;

            // A non-curve entity casts to null and returns false; GetObject is called with
            // openErased set to false.
            Curve curve = tr.GetObject(edge.ObjectId, OpenMode.ForRead, false) as Curve;
            if (curve == null || curve.IsErased)
                return false;

            // Geometry taken from a block insert is transformed to world
            // coordinates unless the owning block is a layout.
            BlockTableRecord owningBlock = tr.GetObject(curve.BlockId, OpenMode.ForRead, false) as BlockTableRecord;
            // Curves owned directly by a layout are already in world coordinates, so only
            // non-layout block geometry needs the transform.
            bool isOwningBlockLayout = owningBlock != null && owningBlock.IsLayout;
            if (edge.IsGeometryFromBlockInsert && !isOwningBlockLayout)
            {
                // A clone is transformed so the database-resident curve is left untouched, and the
                // using block disposes the clone.
                using (Curve worldCurve = (Curve)curve.Clone())
                {
                    worldCurve.TransformBy(edge.BlockDefinitionToWorld);
                    startPoint = worldCurve.StartPoint;
                    endPoint = worldCurve.EndPoint;
                }
            }
            else
            {
                startPoint = curve.StartPoint;
                endPoint = curve.EndPoint;
            }

            return true;
        }

        /// <summary>
        /// The edge, command and any exception already on the result are left unchanged.
        /// </summary>
        private static BulkTrimExtendItemResult Skip(
            BulkTrimExtendItemResult result,
            string reason,
            Stopwatch stopwatch)
        {
            stopwatch.Stop();
            result.DurationMs = stopwatch.ElapsedMilliseconds;
            result.Resolved = false;
            result.Outcome = "skipped";
            result.Reason = reason;
            return result;
        }

        /// <summary>
        /// The reason tolerates a null exception and becomes null in that case.
        /// </summary>
        private static BulkTrimExtendItemResult Fault(
            BulkTrimExtendItemResult result,
            Exception exception,
            Stopwatch stopwatch)
        {
            stopwatch.Stop();
            result.DurationMs = stopwatch.ElapsedMilliseconds;
            result.Resolved = false;
            result.Outcome = "faulted";
            result.Reason = exception?.Message;
            result.Exception = exception;
            return result;
        }
    }
}
