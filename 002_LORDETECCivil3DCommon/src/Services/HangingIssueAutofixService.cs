/*
 * Moves curves that sit in xref definitions, block inserts or outside the host drawing's current
 * space into that space, and then trims or extends a pair of them so they meet at a hanging node.
 * PromoteCurvesInTransaction does the promotion and rewrites the caller's id list in place. Both
 * public entry points open a TransactionContext and pass the top transaction to it.
 * RunPromoteAndTrimExtend then hands the first two rewritten ids to HangingIssueResolver, so
 * promotion has to finish before the trim or extend step. FindOwnerEdgeForCurve links each curve
 * to its grading edge, which tells the promotion where the curve came from.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Resolvers;
using System;
using System.Collections.Generic;
using System.Linq;
using AcDbObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using AcDbTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    ///     Promotes xref / non-host curves into the host current space, then trims or extends them to meet each other.
    ///     Reuses <see cref="BlockExtractReviewGeometryHelper" /> for the promotion.
    /// </summary>
    public static class HangingIssueAutofixService
    {
        /// <summary>
        ///     Promotes curves that are xref-definition or not entity in the host current space within a single transaction.
        /// </summary>
        public static void PromoteTrimExtendCurvesToHostSpace(List<AcDbObjectId> curveIds,
            IEnumerable<EdgeWrapperBase>? gradingEdges)
        {
            // A null or empty list returns without starting a transaction.
            if (curveIds == null || curveIds.Count == 0)
            {
                return;
            }

            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc?.Database == null)
            {
                return;
            }

            // The edges are materialised once because the owner lookup scans them again for every
            // curve.
            List<EdgeWrapperBase>? edgeList = gradingEdges?.ToList();

            using TransactionContext txCtx =
                TransactionContext.StartTransaction(doc, "HangingIssueAutofix.PromoteCurves");
            // If the context leaves no top transaction, promotion is skipped and the caller's ids
            // stay as they were.
            AcDbTransaction? trForPromote = doc.Database.TransactionManager?.TopTransaction;
            if (trForPromote == null)
            {
                txCtx.Complete();
                return;
            }

            // The entries of curveIds may be replaced with host-space ids, so the caller sees the
            // promoted ids after this returns.
            PromoteCurvesInTransaction(trForPromote, doc, curveIds, edgeList);
            txCtx.Complete();
        }

        /// <summary>
        ///     Promote then trim or extend merged curves per hanging-issue description (overhang vs underhang).
        /// </summary>
        public static HangingIssueResolver.TrimExtendResult RunPromoteAndTrimExtend(
            List<AcDbObjectId> curveIds,
            IEnumerable<EdgeWrapperBase>? gradingEdges,
            EdgeWrapperBase? associatedEdge,
            Point3d? hangNodeReferenceWcs,
            string? issueDescriptionLower)
        {
            // A trim or extend needs one curve to change and one to meet, so fewer than two ids is
            // an error result. Ids after index 1 are still promoted but are never trimmed.
            if (curveIds == null || curveIds.Count < 2)
            {
                return new HangingIssueResolver.TrimExtendResult
                {
                    Success = false, Status = PromptStatus.Error,
                    ErrorMessage = "At least two curve ObjectIds are required for hanging-issue autofix."
                };
            }

            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc?.Database == null)
            {
                return new HangingIssueResolver.TrimExtendResult
                {
                    Success = false, Status = PromptStatus.Error,
                    ErrorMessage = "No active document is available for hanging-issue autofix."
                };
            }

            List<EdgeWrapperBase>? edgeList = gradingEdges?.ToList();
            // A null description becomes empty, which falls through to the default shorten branch
            // below.
            string desc = issueDescriptionLower ?? string.Empty;

            using TransactionContext txCtx =
                TransactionContext.StartTransaction(doc, "HangingIssueAutofix.PromoteAndTrim");
            try
            {
                // tr0 can be null; promotion then returns at once and the trim or extend runs on
                // the original ids.
                AcDbTransaction? tr0 = doc.Database.TransactionManager?.TopTransaction;
                // This must run before the resolver call, because it swaps curveIds[0] and
                // curveIds[1] for their host-space copies.
                PromoteCurvesInTransaction(tr0, doc, curveIds, edgeList);

                // Contains is a case-sensitive match, so the text must already be lower case.
                // "overhang" is checked first, so text that contains both words is shortened. Text
                // that contains neither word, or uses capitals such as "Underhang", is also
                // shortened.
                HangingIssueResolver.TrimExtendResult? result =
                    desc.Contains("overhang")
                        ? HangingIssueResolver.ShortenCurveAtIntersection(curveIds[0], curveIds[1], associatedEdge,
                            hangNodeReferenceWcs, false)
                        : desc.Contains("underhang")
                            ? HangingIssueResolver.ExtendCurveToIntersection(curveIds[0], curveIds[1], associatedEdge,
                                hangNodeReferenceWcs, false)
                            : HangingIssueResolver.ShortenCurveAtIntersection(curveIds[0], curveIds[1], associatedEdge,
                                hangNodeReferenceWcs, false);

                // Any result that is not a success with PromptStatus.OK, including a null result,
                // aborts the context before the Complete call below.
                if (result == null || !result.Success || result.Status != PromptStatus.OK)
                {
                    txCtx.Abort();
                }

                txCtx.Complete();
                // A null result from the resolver is turned into an error result, so callers never
                // receive null.
                return result ?? new HangingIssueResolver.TrimExtendResult
                {
                    Success = false, Status = PromptStatus.Error,
                    ErrorMessage = "Trim/extend operation did not return a result."
                };
            }
            catch
            {
                // Any exception aborts the context and is rethrown unchanged.
                txCtx.Abort();
                throw;
            }
        }

        /// <summary>
        /// Shared with PromoteTrimExtendCurvesToHostSpace and needs a transaction the caller
        /// already has open. Each index of curveIds is replaced only when a host-space id is
        /// obtained. Every other entry, such as an invalid id, a curve with no owner edge or a
        /// curve that was not promoted, is left unchanged.
        /// </summary>
        internal static void PromoteCurvesInTransaction(AcDbTransaction? trForPromote, Document doc,
            List<AcDbObjectId> curveIds, List<EdgeWrapperBase>? edgeList)
        {
            if (trForPromote == null || curveIds == null || curveIds.Count == 0)
            {
                return;
            }

            // Promotion may return a new ObjectId for the host entity; reuse it when the same original id appears again.
            Dictionary<AcDbObjectId, AcDbObjectId> promotedByOriginal = new();

            for (int i = 0; i < curveIds.Count; i++)
            {
                AcDbObjectId cid = curveIds[i];
                // Invalid or null ids stay in the list untouched.
                if (!cid.IsValid || cid.IsNull)
                {
                    continue;
                }

                // A curve listed twice is promoted only once. For example, with [A, A], the first
                // A becomes B, and the second entry is then set to B from this map.
                if (promotedByOriginal.TryGetValue(cid, out AcDbObjectId alreadyHost))
                {
                    curveIds[i] = alreadyHost;
                    continue;
                }

                EdgeWrapperBase? owner = FindOwnerEdgeForCurve(cid, edgeList);
                // Without an owning edge the helper has no source to promote from, so the curve is
                // left as is.
                if (owner == null)
                {
                    continue;
                }

                bool isDef =
                    BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(cid, doc.Database);
                bool inHostSpace =
                    BlockExtractReviewGeometryHelper.IsCurveInHostCurrentSpace(trForPromote, doc.Database,
                        cid);

                // A curve that is not from a block insert, not an xref definition and already in
                // host current space can be edited as it is.
                if (!owner.IsGeometryFromBlockInsert && !isDef && inHostSpace)
                {
                    continue;
                }

                AcDbObjectId target = cid;
                // target starts as the original id and may come back as the id of a new host-space
                // entity.
                if (!BlockExtractReviewGeometryHelper.TryEnsureEditableCurrentSpaceCurve(trForPromote,
                        doc.Database, owner, ref target, out _))
                {
                    continue;
                }

                // An xref-definition curve whose id did not change was not copied, so it is not
                // recorded or substituted.
                if (isDef && target == cid)
                {
                    continue;
                }

                promotedByOriginal[cid] = target;
                curveIds[i] = target;
            }
        }

        /// <summary>
        /// Returns the first edge whose ObjectId equals the curve id. Failing that, it returns the
        /// first edge that DtoHandleMatchesEdge matches by the curve's handle string. It returns
        /// null when there are no edges or no match.
        /// </summary>
        private static EdgeWrapperBase? FindOwnerEdgeForCurve(AcDbObjectId curveId, List<EdgeWrapperBase>? edgeList)
        {
            if (edgeList == null || edgeList.Count == 0)
            {
                return null;
            }

            EdgeWrapperBase? exact = edgeList.FirstOrDefault(e => e.ObjectId == curveId);
            if (exact != null)
            {
                return exact;
            }

            string handleString = curveId.Handle.ToString();
            return edgeList.FirstOrDefault(e => EdgeWrapperBase.DtoHandleMatchesEdge(handleString, e));
        }
    }
}
