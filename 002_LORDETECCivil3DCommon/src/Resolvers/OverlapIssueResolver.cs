/*
 * Resolves overlap issues flagged on grading lot-line edges: it finds the edge whose handle
 * matches the issue's line id, reads the overlap result whose flag handle matches the issue's flag
 * id, and acts on that result's overlap type. A fully enclosed edge is erased only while the copy
 * it duplicates still exists; a geometrical error is erased without that check; a partial overlap
 * is left in place and marked "Not Implemented"; every other case is marked "Error". Erasure runs
 * synchronously inside a transaction and undo capture on the active document, and curves owned by
 * an xref database are erased in that database under a file lock. Follow-up work then runs on the
 * application thread behind a second session check, and the outcome is written back through a
 * dynamically typed issue state manager before a result object is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Services.Xref;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Dtos;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Resolvers
{
    /// <summary>
    /// Holds no state of its own; every call works only from its arguments, the active document and
    /// the shared logger.
    /// </summary>
    public static class OverlapIssueResolver
    {
        /// <summary>
        /// Checks the session, opens a transaction and an undo capture on the active document, and
        /// erases the edge by one of two routes. Only on success does it run the flag callback,
        /// commit the capture and complete the transaction. On failure it returns before Commit and
        /// Complete are reached, so both are disposed without them.
        /// </summary>
        private static (bool success, string? error) EraseOverlapEdge(
            EdgeWrapperBase edge,
            CadDocumentSession originSession,
            Func<bool> eraseIssueFlag)
        {
            // This throws rather than returning a failure tuple, so the exception leaves
            // TryResolveOverlapIssue before any command status is written.
            if (!CadCommandGate.IsSessionCurrent(originSession))
            throw new InvalidOperationException(
                "Overlap autofix document session changed before edge erase.");

            var doc = Application.DocumentManager.MdiActiveDocument;
            using var transaction = TransactionContext.StartTransaction(doc, "AutofixOverlapErase");
            using var undoCapture = XrefAutofixUndoJournal.BeginCapture(doc);

            (bool success, string? error) result;
            // An edge whose object lives in an attached xref database is erased in that database.
            // Otherwise only the handle string is passed to ObjectEraser.EraseFlagInline, with the
            // other three arguments left null.
            if (IsXrefDatabase(edge?.ObjectId.Database))
            {
                result = EraseDefinitionCurveInOwningDatabase(edge!, doc);
            }
            else
            {
                var inlineResult = ObjectEraser.EraseFlagInline(
                        edge.ObjectId.Handle.ToString(),
                        null, null, null);
                // Reduces the eraser's result to the same (success, error) pair that the xref
                // route returns, so the code below handles both routes alike.
                result = (inlineResult.Success, inlineResult.ErrorMessage);
            }

            if (!result.success)
                return result;

            // Runs only after a successful erase and while the transaction and undo capture are
            // still open. Its bool return value is ignored.
            eraseIssueFlag?.Invoke();
            undoCapture.Commit();
            transaction.Complete();
            return result;
        }

        /// <summary>
        /// Counts a database as an xref when its XrefBlockId is both valid and non-null. Any
        /// exception while reading it is treated as "not an xref", which sends the edge down the
        /// inline erase route.
        /// </summary>
        private static bool IsXrefDatabase(Database? db)
        {
            try
            {
                return db is not null &&
                       db.XrefBlockId.IsValid &&
                       !db.XrefBlockId.IsNull;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Erases the curve an edge points at inside the database that owns it, rather than in the
        /// active drawing. Failures come back as a (false, message) pair instead of an exception.
        /// Every outcome that reaches the lock step is logged, whether it succeeded or failed.
        /// </summary>
        public static (bool success, string? error) EraseDefinitionCurveInOwningDatabase(EdgeWrapperBase edge, Document doc)
        {
            ObjectId id = edge?.ObjectId ?? ObjectId.Null;
            if (!id.IsValid || id.IsNull)
                return (false, "The edge does not reference a valid definition curve.");
            // An already erased curve counts as success, so a repeated request for the same curve
            // does not write again.
            if (id.IsErased)
                return (true, null);

            Database definitionDb = id.Database;
            if (definitionDb is null)
                return (false, "The definition curve has no owning database.");

            try
            {
                (bool success, string? error) result;
                // When doc is null no document lock is taken, since a using statement accepts a
                // null resource.
                using (doc?.LockDocument())
                {
                    // The tuple returned by the lambda passes back out through
                    // ExecuteWithXrefFileLock and becomes the method's result.
                    result = BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(
                        definitionDb,
                        () =>
                    {
                        // The transaction comes from the owning database's own manager, not the
                        // active document's, so the commit below applies to the xref database
                        // itself.
                        using (Transaction transaction = definitionDb.TransactionManager.StartTransaction())
                        {
                            // Erased objects are not opened, but the last argument forces the
                            // object open even when it sits on a locked layer.
                            DBObject definitionCurve = transaction.GetObject(id, OpenMode.ForWrite, false, true);
                            // The journal records the object before it is changed, so its state
                            // ahead of the erase is kept.
                            XrefAutofixUndoJournal.RecordBeforeWrite(definitionCurve, transaction);

                            if (definitionCurve is null)
                                return (false, "Could not open the definition curve for write.");

                            // Guards against a second Erase call on an object that is already
                            // erased.
                            if (!definitionCurve.IsErased)
                                definitionCurve.Erase();

                            transaction.Commit();
                        }

                        return (true, null);
                    });
                }

                // Logged after the locks are released, with the outcome and any error message.
                GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.EraseDefinitionCurveInOwningDatabase",
                    "Definition curve erase result", new Dictionary<string, object>
                {
                    { "EdgeId", edge.HandleId },
                    { "DefinitionHandle", id.Handle.ToString() },
                    { "Erased", result.success },
                    { "Error", result.error ?? "none" }
                });

                return result;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("OverlapIssueResolver.EraseDefinitionCurveInOwningDatabase",
                    "Failed to erase the definition curve in its owning database", ex, new Dictionary<string, object>
                {
                    { "EdgeId", edge.HandleId }
                });
                // Any exception from locking, opening or erasing is logged against the edge and
                // becomes a failure carrying the exception message.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Marshals follow-up CAD work onto the application thread and checks the session again
        /// there. If the session has changed, the thrown exception faults the returned task, so the
        /// awaiting caller stops before it updates the status.
        /// </summary>
        private static Task RunPostEraseCadWorkAsync(CadDocumentSession originSession, Action operation)
        {
            return ApplicationThreadExecutor.ExecuteAsync(() =>
            {
                if (!CadCommandGate.IsSessionCurrent(originSession))
                    throw new InvalidOperationException(
                        "Overlap autofix document session changed after edge erase.");

                operation();
            });
        }

        /// <summary>
        /// Appends one diagnostic line per partner check to a log file under the local application
        /// data folder. Every exception is swallowed, including the one thrown when the Logs folder
        /// does not exist, so tracing never changes how the issue is resolved.
        /// </summary>
        private static void TraceOverlapPartner(EdgeWrapperBase edge, OverlapSegmentDto? overlapDto, bool partnerExists)
        {
            try
            {
                var path = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Logs", "erase-trace.log");
                System.IO.File.AppendAllText(path,
                    $"[{DateTime.Now:HH:mm:ss.fff}] OVERLAP edge={edge?.HandleId}:{edge?.JsonLayerName} " +
                    $"current={overlapDto?.CurrentCurveHandleId} partner={overlapDto?.TestingCurveHandleId} " +
                    $"partnerExists={partnerExists} overlapLen={overlapDto?.OverlapLength:F4}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Traces the partner check and returns its answer unchanged.
        /// </summary>
        private static bool OverlapPartnerStillExists(
            OverlapSegmentDto? overlapDto,
            EdgeWrapperBase edge,
            List<GeometryWrapperBase>? gradingLotLines)
        {
            bool exists = OverlapPartnerStillExistsCore(overlapDto, edge, gradingLotLines);
            TraceOverlapPartner(edge, overlapDto, exists);
            return exists;
        }

        /// <summary>
        /// The partner is whichever of the DTO's two handles does not match the edge, since the
        /// record may sit on either side. Returns true when the partner cannot be ruled out: no
        /// partner handle, a partner handle equal to the edge's own handle, or any exception during
        /// lookup. Only a lookup that runs to the end without finding a live partner returns false,
        /// which blocks the erase.
        /// </summary>
        private static bool OverlapPartnerStillExistsCore(
            OverlapSegmentDto? overlapDto,
            EdgeWrapperBase edge,
            List<GeometryWrapperBase>? gradingLotLines)
        {
            // For example, with an edge handle of 2A1, TestingCurveHandleId 2A1 and
            // CurrentCurveHandleId 3B0, the partner is 3B0. When the testing handle does not match
            // the edge, the testing handle is taken as the partner.
            string? partnerHandle = EdgeWrapperBase.DtoHandleMatchesEdge(overlapDto?.TestingCurveHandleId, edge)
                ? overlapDto?.CurrentCurveHandleId : overlapDto?.TestingCurveHandleId;
            if (string.IsNullOrWhiteSpace(partnerHandle))
                return true;
            // Both handles naming the edge itself give no second copy to check, so the edge is
            // treated as duplicated and the erase goes ahead.
            if (!string.IsNullOrEmpty(edge?.HandleId)
                && string.Equals(partnerHandle, edge.HandleId, StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                // The partner is looked up in three stages: the in-memory lot-line collection,
                // then a direct handle lookup, then a composite definition curve. A collection
                // match decides the answer only when its ObjectId is valid and non-null; otherwise
                // the lookup falls through to the next stage.
                var partnerEdge = gradingLotLines?.OfType<EdgeWrapperBase>().FirstOrDefault(candidate =>
                    candidate != null && EdgeWrapperBase.DtoHandleMatchesEdge(partnerHandle, candidate));
                if (partnerEdge != null && partnerEdge.ObjectId.IsValid && !partnerEdge.ObjectId.IsNull)
                    return !partnerEdge.ObjectId.IsErased;

                // Once the handle resolves to an id, that id's validity and erased state decide
                // the answer, and the composite route is not tried.
                if (ObjectHelpers.TryGetObjectIdFromHandle(partnerHandle, out ObjectId directId))
                    return directId.IsValid && !directId.IsErased;

                // The composite route needs an active document. Without one, the lookup ends at
                // the false below.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null
                    && BlockExtractReviewGeometryHelper.TryResolveCompositeDefinitionCurve(
                        doc, partnerHandle, out ObjectId defId))
                {
                    return defId.IsValid && !defId.IsErased;
                }

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Entry point for a single overlap issue. The state manager is dynamic, so its
        /// UpdateCommandStatus calls are bound at run time. Each path that finishes normally writes
        /// exactly one status ("Success", "Error" or "Not Implemented") and returns a result naming
        /// the overlap type. The session check runs synchronously inside the erase and again on the
        /// application thread afterwards.
        /// </summary>
        public static async Task<OverlapResolutionResult> TryResolveOverlapIssue(
            GradingElementPreparationStatus issue,
            List<GeometryWrapperBase>? gradingLotLines,
            dynamic? issueStateManager,
            Action<EdgeWrapperBase> removeEdgeFromCollection,
            CadDocumentSession originSession,
            Func<bool>? eraseIssueFlag = null)
        {
            // A null collection or an unmatched line id leaves the edge null, and the method falls
            // through to the "Unknown" result at the end.
            var associatedEdge = gradingLotLines?.OfType<EdgeWrapperBase>().FirstOrDefault(edge =>
                edge != null && EdgeWrapperBase.DtoHandleMatchesEdge(issue.LineId, edge));
            if (associatedEdge != null)
            {
                // Overlap results are read only when the attribute value is a
                // List<OperationResult>. Any other value falls through to the error result.
                if (associatedEdge.Attributes?.OverlapResult?.Value is List<OperationResult> overlapResults)
                {
                    // Takes the first overlap result whose FlagHandleId equals the issue's flag
                    // id, so a later duplicate with the same flag is never examined.
                    var matchingOverlapResult = overlapResults.FirstOrDefault(op => op.FlagHandleId == issue.FlagId);
                    if (matchingOverlapResult?.Value is OverlapSegmentDto overlapDto)
                    {
                        if (overlapDto.OverlapType == OverlapErrorType.FullyEnclosed)
                        {
                            var associatedEdgeHandle = associatedEdge.ObjectId.Handle.ToString();
                            GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                "Fully overlapped edge detected - starting edge erasure with CFB_Erase",
                                new Dictionary<string, object>
                            {
                                { "EdgeId", associatedEdgeHandle },
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId }
                            });

                            // The partner check runs before anything is erased. If the duplicated
                            // copy is gone, this edge is kept and reported as an error.
                            if (!OverlapPartnerStillExists(overlapDto, associatedEdge, gradingLotLines))
                            {
                                GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                    "Preserving fully-enclosed edge: the copy it duplicates is already gone, so this is the last one carrying this geometry",
                                    new Dictionary<string, object>
                                    {
                                        { "EdgeId", associatedEdge.ObjectId.Handle.ToString() },
                                        { "IssueId", issue.IssueId },
                                        { "FlagId", issue.FlagId },
                                        { "PartnerHandleId", overlapDto.TestingCurveHandleId ?? "none" }
                                    });

                                // The status is "Error" even though keeping the edge was
                                // deliberate, so the issue stays open for the user.
                                issueStateManager.UpdateCommandStatus(
                                    issue.LineId,
                                    issue.FlagId,
                                    issue.LotLineIssueType,
                                    "Error");

                                return new OverlapResolutionResult
                                {
                                    Success = false,
                                    EdgeErased = false,
                                    OperationType = "FullyEnclosed",
                                    EdgeEraseError =
                                        "Edge preserved: the overlapping copy it duplicates no longer exists, so erasing this one would delete the geometry entirely.",
                                };
                            }

                            // The erase runs synchronously on the current thread, before the await
                            // below.
                            var eraseResult = EraseOverlapEdge(associatedEdge, originSession, eraseIssueFlag);
                            bool edgeErased = eraseResult.success;
                            string? edgeEraseError = eraseResult.error;

                            // The follow-up runs whether or not the erase succeeded. The label
                            // handlers are always refreshed, but the edge is removed from the
                            // collection only after a successful erase.
                            await RunPostEraseCadWorkAsync(originSession, () =>
                            {
                                try
                                {
                                    LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                                    GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                        "Label event handlers refreshed after edge erase command",
                                        new Dictionary<string, object> { { "IssueId", issue.IssueId }, { "EdgeId", associatedEdgeHandle } });
                                }
                                catch (System.Exception ex)
                                {
                                    // A failed refresh is logged and swallowed so that the
                                    // collection removal below it still runs.
                                    GradingFeatureLinesLogger.Instance.LogError("OverlapIssueResolver.TryResolveOverlapIssue",
                                        "Error refreshing label event handlers after edge erase", ex);
                                }

                                // Removal happens on the application thread, after the refresh,
                                // and only once the session check has passed.
                                if (edgeErased)
                                    removeEdgeFromCollection(associatedEdge);
                            });

                            GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                "Edge erase result using CFB_Erase",
                                new Dictionary<string, object>
                                {
                                    { "EdgeId", associatedEdgeHandle },
                                    { "EdgeErased", edgeErased },
                                    { "EdgeEraseError", edgeEraseError ?? "none" }
                                });

                            // The status follows the erase outcome alone. The earlier partner
                            // check is not repeated here.
                            if (edgeErased)
                            {
                                issueStateManager.UpdateCommandStatus(
                                    issue.LineId,
                                    issue.FlagId,
                                    issue.LotLineIssueType,
                                    "Success");
                                GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                    "Updated command status to Success for fully enclosed overlap", new Dictionary<string, object>
                                {
                                    { "IssueId", issue.IssueId },
                                    { "FlagId", issue.FlagId }
                                });
                            }
                            else
                            {
                                issueStateManager.UpdateCommandStatus(
                                    issue.LineId,
                                    issue.FlagId,
                                    issue.LotLineIssueType,
                                    "Error");
                                GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                    "Updated command status to Error for failed edge erasure", new Dictionary<string, object>
                                {
                                    { "IssueId", issue.IssueId },
                                    { "FlagId", issue.FlagId },
                                    { "EdgeEraseError", edgeEraseError }
                                });
                            }

                            // This only logs. The removal itself already ran inside the post-erase
                            // lambda.
                            if (edgeErased)
                            {
                                GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                    "Edge removed from collection after successful erase",
                                    new Dictionary<string, object> { { "EdgeId", associatedEdgeHandle } });
                            }

                            // Success mirrors EdgeErased on this path, so a failed erase returns
                            // Success false together with the erase error text.
                            var result = new OverlapResolutionResult
                            {
                                Success = edgeErased,
                                EdgeErased = edgeErased,
                                OperationType = "FullyEnclosed",
                                EdgeEraseError = edgeEraseError,
                            };

                            GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                "Fully enclosed overlap resolution completed", new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "Success", result.Success },
                                { "EdgeErased", result.EdgeErased },
                                { "OperationType", result.OperationType }
                            });

                            return result;
                        }

                        // A partial overlap erases nothing and leaves the edge in the collection.
                        // The result still reports Success true, while the status written is "Not
                        // Implemented".
                        if (overlapDto.OverlapType == OverlapErrorType.PartialOverlap)
                        {
                            GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                "Partial overlap detected - keeping issue open for further implementation",
                                new Dictionary<string, object>
                            {
                                { "EdgeId", associatedEdge.ObjectId.Handle.ToString() },
                                { "IssueId", issue.IssueId }
                            });

                            issueStateManager.UpdateCommandStatus(
                                issue.LineId,
                                issue.FlagId,
                                issue.LotLineIssueType,
                                "Not Implemented");

                            return new OverlapResolutionResult
                            {
                                Success = true,
                                EdgeErased = false,
                                OperationType = "PartialOverlap",
                                ErrorMessage = "Partial overlap - not yet implemented",
                            };
                        }

                        // Unlike the fully enclosed branch, this one erases the edge without
                        // checking for a surviving partner copy.
                        if (overlapDto.OverlapType == OverlapErrorType.GeomtricalError)
                        {
                            // The variable named edgeEraseError holds the edge's handle string and
                            // is used only as the EdgeId log value. The actual erase error is held
                            // in edgeEraseErrorValue.
                            var edgeEraseError = associatedEdge.ObjectId.Handle.ToString();
                            GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                "Geometrical error detected - attempting to fix by erasing problematic edge",
                                new Dictionary<string, object>
                            {
                                { "EdgeId", edgeEraseError },
                                { "IssueId", issue.IssueId },
                                { "FlagId", issue.FlagId }
                            });

                            var eraseResult = EraseOverlapEdge(associatedEdge, originSession, eraseIssueFlag);
                            bool edgeErased = eraseResult.success;
                            string? edgeEraseErrorValue = eraseResult.error;

                            // No label handler refresh happens in this branch. The
                            // application-thread step only removes the edge after a successful
                            // erase.
                            await RunPostEraseCadWorkAsync(originSession, () =>
                            {
                                if (edgeErased)
                                    removeEdgeFromCollection(associatedEdge);
                            });

                            GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                "Geometrical error edge erase result using CFB_Erase",
                                new Dictionary<string, object>
                                {
                                    { "EdgeId", edgeEraseError },
                                    { "EdgeErased", edgeErased },
                                    { "EdgeEraseError", edgeEraseErrorValue ?? "none" }
                                });

                            // Maps the erase outcome to the same "Success" or "Error" statuses as
                            // the fully enclosed branch.
                            if (edgeErased)
                            {
                                issueStateManager.UpdateCommandStatus(
                                    issue.LineId,
                                    issue.FlagId,
                                    issue.LotLineIssueType,
                                    "Success");
                                GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                    "Geometrical error resolved - edge erased and removed from collection",
                                    new Dictionary<string, object> { { "EdgeId", edgeEraseError } });
                            }
                            else
                            {
                                issueStateManager.UpdateCommandStatus(
                                    issue.LineId,
                                    issue.FlagId,
                                    issue.LotLineIssueType,
                                    "Error");
                                GradingFeatureLinesLogger.Instance.LogOperation("OverlapIssueResolver.TryResolveOverlapIssue",
                                    "Geometrical error resolution failed", new Dictionary<string, object>
                                {
                                    { "IssueId", issue.IssueId },
                                    { "FlagId", issue.FlagId },
                                    { "EdgeEraseError", edgeEraseErrorValue }
                                });
                            }

                            // The result mirrors the erase outcome, with both Success and
                            // EdgeErased set from it.
                            return new OverlapResolutionResult
                            {
                                Success = edgeErased,
                                EdgeErased = edgeErased,
                                OperationType = "GeometricalError",
                                EdgeEraseError = edgeEraseErrorValue,
                            };
                        }
                    }
                }
            }

            // Reached for every case not handled above: no edge, no overlap list, no result with a
            // matching flag, a value that is not an OverlapSegmentDto, or an overlap type none of
            // the branches handles.
            issueStateManager.UpdateCommandStatus(
                issue.LineId,
                issue.FlagId,
                issue.LotLineIssueType,
                "Error");

            return new OverlapResolutionResult
            {
                Success = false,
                EdgeErased = false,
                OperationType = "Unknown",
                ErrorMessage = "No matching overlap operation found",
            };
        }

        /// <summary>
        /// Outcome of one resolution. ErrorMessage is set only by the partial and unknown paths,
        /// while EdgeEraseError is set by the erase paths, including the preserved-edge case.
        /// OperationType is one of "FullyEnclosed", "PartialOverlap", "GeometricalError" or
        /// "Unknown".
        /// </summary>
        public class OverlapResolutionResult
        {
            /// <summary>
            /// True on a successful erase and on the partial-overlap path, where nothing is erased.
            /// It is false on the other paths.
            /// </summary>
            public bool Success { get; set; }
            public bool EdgeErased { get; set; }
            public string? ErrorMessage { get; set; }
            public string OperationType { get; set; }
            public string? EdgeEraseError { get; set; }
        }
    }
}
