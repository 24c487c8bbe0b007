using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using Autodesk.AutoCAD.DatabaseServices;
using Dtos;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Service for analyzing and filtering hang detection results.
    /// Applies priority rules, filtering, and deduplication.
    /// </summary>
    public class HangAnalysisService
    {
        private readonly HangGroupingHandler _groupingHandler;
        private readonly HangCategorizationHandler _categorizationHandler;
        private readonly HangPriorityRulesHandler _priorityRulesHandler;

        public HangAnalysisService()
        {
            _groupingHandler = new HangGroupingHandler();
            _categorizationHandler = new HangCategorizationHandler();
            _priorityRulesHandler = new HangPriorityRulesHandler();
        }

        /// <summary>
        /// Analyzes and filters hang detection results.
        /// This does ALL the filtering, priority rules, and deduplication logic.
        /// </summary>
        /// <param name="allEdges">All edges that were analyzed</param>
        /// <returns>Dictionary of edges and their filtered hang results</returns>
        public Dictionary<EdgeWrapperBase, List<OperationResult>> AnalyzeAndFilterHangs(List<EdgeWrapperBase> allEdges)
        {
            var filteredHangs = new Dictionary<EdgeWrapperBase, List<OperationResult>>();

            // Points closer than the global equal-point tolerance count as one naked node, so
            // findings from separate edges at the same open end share a group.
            var comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

            // The boundary handle set is built once from every edge before any group is processed,
            // so categorizing one group can depend on curves found at other nodes.
            var rwEdgeHandleIds = BuildRwEdgeHandleIds(allEdges);

            // Get all hangs grouped by naked node (not location proximity!)
            var hangsByNakedNode = _groupingHandler.GroupHangsByNakedNode(allEdges, comparor);

            // Process each naked node group separately
            foreach (var nodeGroup in hangsByNakedNode.Values)
            {
                // CRITICAL: Filter by issue length FIRST (before any other logic)
                // Only process hangs within the configured issue length range
                var filteredByLength = FilterHangsByIssueLength(nodeGroup);

                // A group with nothing left after length filtering adds no entry at all to the
                // result.
                if (filteredByLength.Count == 0)
                {
                    // Skip this group if no hangs meet the length threshold
                    continue;
                }

                // Deduplicate same-curve stub overhang duplicates
                var dedupedGroup = CollapseDuplicateStubOverhangs(filteredByLength);

                // Categorize hangs within this naked node group
                var (nonBoundaryOverhangs, nonBoundaryUnderhangs, boundaryOverhangs, boundaryUnderhangs) =
                    _categorizationHandler.CategorizeHangs(dedupedGroup, rwEdgeHandleIds);

                // Apply priority rules for this naked node group
                _priorityRulesHandler.ApplyPriorityRules(
                    (nonBoundaryOverhangs, nonBoundaryUnderhangs, boundaryOverhangs, boundaryUnderhangs),
                    filteredHangs);
            }

            // Only edges that the priority rules write into this dictionary appear here; edges
            // with no surviving findings are absent rather than mapped to an empty list.
            return filteredHangs;
        }

        /// <summary>
        /// Filters hangs by issue length threshold.
        /// Only returns hangs that lie within the minimum and maximum issue length thresholds.
        /// </summary>
        private static List<(EdgeWrapperBase edge, OperationResult op)> FilterHangsByIssueLength(
            List<(EdgeWrapperBase edge, OperationResult op)> nodeGroup)
        {
            // Both limits are inclusive: a distance equal to the minimum or the maximum is kept.
            double minLength = DocumentManager.MinIssueLengthToFlag;
            double maxLength = DocumentManager.MaxIssueLengthToFlag;
            var filtered = new List<(EdgeWrapperBase edge, OperationResult op)>();

            foreach (var (edge, operation) in nodeGroup)
            {
                // A null operation or a non-PointDistanceError value skips the length check and
                // passes through unchanged.
                if (operation?.Value is PointDistanceError error)
                {
                    // Only enforce issue length threshold on Overhang and Underhang types
                    // Other error types should always be included
                    if (error.ErrorType == NodeErrorType.Overhang ||
                        error.ErrorType == NodeErrorType.Underhang)
                    {
                        // The distance sign is ignored, so -0.3 and 0.3 are tested against the
                        // range alike.
                        double overhangLength = Math.Abs(error.Distance);
                        // Skip this hang if it doesn't meet the length threshold OR exceeds the max threshold
                        if (overhangLength < minLength || overhangLength > maxLength)
                        {
                            // Skip this hang - it's too small or too large
                            continue;
                        }
                    }
                }

                // Include this hang if it passed the filter (or is not an issue type that requires filtering)
                filtered.Add((edge, operation));
            }

            return filtered;
        }

        /// <summary>
        /// Collapses duplicate stub overhang entries that arise when the same edge is
        /// processed from two wrapper types (e.g., RW + Sidewalk/Curb both contain the
        /// same edge). Duplicates share the same current curve but may differ slightly
        /// in distance.
        ///
        /// Keeps the entry with the smallest |Distance| per CurrentCurveHandleId group
        /// of Overhang errors.
        /// </summary>
        private static List<(EdgeWrapperBase edge, OperationResult op)> CollapseDuplicateStubOverhangs(
            List<(EdgeWrapperBase edge, OperationResult op)> nodeGroup)
        {
            // Group Overhang stub entries by their current edge curve handle.
            // Duplicates will share the same CurrentCurveHandleId.
            var stubOverhangsByCurve = new Dictionary<string, List<(EdgeWrapperBase edge, OperationResult op)>>(StringComparer.OrdinalIgnoreCase);
            // Underhangs, other error types, non-PointDistanceError values and overhangs with no
            // current curve handle bypass deduplication and are kept as they are.
            var nonStubOrUnique = new List<(EdgeWrapperBase edge, OperationResult op)>();

            foreach (var tuple in nodeGroup)
            {
                if (tuple.op?.Value is PointDistanceError pde
                    && pde.ErrorType == NodeErrorType.Overhang
                    && !string.IsNullOrEmpty(pde.CurrentCurveHandleId))
                {
                    // Handle keys are matched case-insensitively because of the dictionary
                    // comparer.
                    if (!stubOverhangsByCurve.TryGetValue(pde.CurrentCurveHandleId!, out var list))
                    {
                        list = new List<(EdgeWrapperBase edge, OperationResult op)>();
                        stubOverhangsByCurve[pde.CurrentCurveHandleId!] = list;
                    }
                    list.Add(tuple);
                }
                else
                {
                    nonStubOrUnique.Add(tuple);
                }
            }

            // For groups with multiple entries pointing at the same edge, keep the one with the smallest |Distance|.
            foreach (var group in stubOverhangsByCurve.Values)
            {
                // A curve with a single overhang keeps it unchanged.
                if (group.Count == 1)
                {
                    nonStubOrUnique.Add(group[0]);
                }
                else
                {
                    // Keep the entry with the smallest overhang distance
                    var best = group[0];
                    // Every entry in these groups was checked to be a PointDistanceError, so the
                    // casts cannot fail; the first entry seeds the minimum.
                    double minDist = Math.Abs(((PointDistanceError)best.op.Value).Distance);
                    foreach (var candidate in group)
                    {
                        var pde = (PointDistanceError)candidate.op.Value;
                        double d = Math.Abs(pde.Distance);
                        // Strict comparison keeps the earliest entry on a tie, e.g. distances
                        // 0.20, 0.15, 0.15 keep the first 0.15.
                        if (d < minDist)
                        {
                            minDist = d;
                            best = candidate;
                        }
                    }
                    // Deduplicated entries are appended after the non-stub entries, so output
                    // order differs from input order.
                    nonStubOrUnique.Add(best);
                }
            }

            return nonStubOrUnique;
        }

        /// <summary>
        /// Build set of RW edge handles (strings) from the complete edge wrappers.
        /// This captures all RW edges that were analyzed.
        /// </summary>
        private HashSet<string> BuildRwEdgeHandleIds(List<EdgeWrapperBase> allEdges)
        {
            // Handles are compared case-insensitively, matching the lookups made during
            // deduplication and sibling checks.
            var rwEdgeHandleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var wrapper in allEdges)
            {
                // Right of Way
                if (wrapper.RightOfWaysExtensionInfo != null)
                {
                    foreach (var extInfo in wrapper.RightOfWaysExtensionInfo)
                    {
                        // ObjectId.Null entries have no usable handle and are skipped.
                        if (extInfo.ClosestIntersectionObjectId != ObjectId.Null)
                            rwEdgeHandleIds.Add((extInfo.ClosestIntersectionObjectId).Handle.ToString());
                    }
                }

                // Property Line
                if (wrapper.PropertyLineExtensionInfo != null)
                {
                    foreach (var extInfo in wrapper.PropertyLineExtensionInfo)
                    {
                        if (extInfo.ClosestIntersectionObjectId != ObjectId.Null)
                            rwEdgeHandleIds.Add((extInfo.ClosestIntersectionObjectId).Handle.ToString());
                    }
                }

                // Pond Top of Bank
                if (wrapper.PondTopOfBankExtensionInfo != null)
                {
                    foreach (var extInfo in wrapper.PondTopOfBankExtensionInfo)
                    {
                        if (extInfo.ClosestIntersectionObjectId != ObjectId.Null)
                            rwEdgeHandleIds.Add((extInfo.ClosestIntersectionObjectId).Handle.ToString());
                    }
                }

                // Limit of Grade
                if (wrapper.LimitOfGradeExtensionInfo != null)
                {
                    foreach (var limitExtension in wrapper.LimitOfGradeExtensionInfo.Where(limitExtension => limitExtension.ClosestIntersectionObjectId != ObjectId.Null))
                        rwEdgeHandleIds.Add((limitExtension.ClosestIntersectionObjectId).Handle.ToString());
                }

                // Limit of Exclusion
                if (wrapper.LimitOfExclusionExtensionInfo != null)
                {
                    foreach (var limitExtension in wrapper.LimitOfExclusionExtensionInfo.Where(limitExtension => limitExtension.ClosestIntersectionObjectId != ObjectId.Null))
                        rwEdgeHandleIds.Add((limitExtension.ClosestIntersectionObjectId).Handle.ToString());
                }

                // Basin
                if (wrapper.BasinExtensionInfo != null)
                {
                    foreach (var extInfo in wrapper.BasinExtensionInfo)
                    {
                        if (extInfo.ClosestIntersectionObjectId != ObjectId.Null)
                            rwEdgeHandleIds.Add((extInfo.ClosestIntersectionObjectId).Handle.ToString());
                    }
                }

                // Curb, Edge of Pavement, Sidewalk, CL use ExtensionInfo lists
                AddHandlesFromExtensionList(wrapper.CurbExtensionInfo, rwEdgeHandleIds);
                // The helper also tolerates a null list and null elements, which the inline loops
                // above do not check for.
                AddHandlesFromExtensionList(wrapper.EdgeOfPavementExtensionInfo, rwEdgeHandleIds);
                AddHandlesFromExtensionList(wrapper.SidewalkExtensionInfo, rwEdgeHandleIds);
                AddHandlesFromExtensionList(wrapper.CLExtensionInfo, rwEdgeHandleIds);
            }

            // Include boundary testing handles already stored in the wrappers' node results.
            AddBoundaryTestingHandlesFromStoredNodeResults(allEdges, rwEdgeHandleIds);
            // If any of the three (RW, PropertyLines, PondTopOfBank) has a RW hang, assume the other two also have RW hangs; add their testing curve handles so all three are boundary.
            AddSiblingOverhangTestingHandlesWhenAnyBoundary(allEdges, rwEdgeHandleIds);

            // The returned set holds handles from extension intersections, from stored boundary
            // testing elements, and from sibling overhangs, in that order; the sibling step reads
            // handles the first two steps added.
            return rwEdgeHandleIds;
        }

        /// <summary>
        /// Adds the handle of each non-null extension whose closest intersection object is set; a
        /// null list adds nothing.
        /// </summary>
        private static void AddHandlesFromExtensionList(List<ExtensionInfo> list, HashSet<string> rwEdgeHandleIds)
        {
            if (list == null) return;
            foreach (var extInfo in list.Where(ext => ext != null && ext.ClosestIntersectionObjectId != ObjectId.Null))
                rwEdgeHandleIds.Add(extInfo.ClosestIntersectionObjectId.Handle.ToString());
        }

        /// <summary>
        /// Adds TestingCurveHandleId to the ID set when TestingElement is a boundary type.
        /// </summary>
        private static void AddBoundaryTestingHandlesFromStoredNodeResults(List<EdgeWrapperBase> allEdges, HashSet<string> rwEdgeHandleIds)
        {
            // Wrappers whose NodesResult is null or holds something other than a
            // List<OperationResult> are skipped.
            foreach (var wrapper in allEdges)
            {
                // AttributeNode.Value stores List<OperationResult> (not NodesResult)
                if (wrapper.Attributes?.NodesResult?.Value is not List<OperationResult> aggregated)
                    continue;
                // OfType-style filtering by value type; entries with a null Value are dropped
                // here.
                var operations = aggregated.Where(op => op.Value is PointDistanceError).ToList();
                foreach (var op in operations)
                {
                    var pde = (PointDistanceError)op.Value;
                    if (string.IsNullOrEmpty(pde.TestingCurveHandleId))
                        continue;
                    // Only the testing curve of a boundary-type testing element is added, whatever
                    // the error type.
                    if (HangAnalysisHelper.IsBoundaryTestingElement(pde.TestingElement))
                        rwEdgeHandleIds.Add(pde.TestingCurveHandleId!);
                }
            }
        }

        /// <summary>
        /// If any of the three RW/PL/PTB edges (same current curve) has a boundary testing element (RW hang),
        /// assume the other two also have RW hangs: add their testing curve handles to the boundary set;
        /// and if the sibling has any testing curve handle (e.g. PL or PTB), add it so filtering and marker
        /// creation treat all three as boundary edges.
        /// </summary>
        private static void AddSiblingOverhangTestingHandlesWhenAnyBoundary(List<EdgeWrapperBase> allEdges, HashSet<string> rwEdgeHandleIds)
        {
            // Only overhangs with a current curve handle are collected; underhangs never mark
            // siblings as boundary.
            var overhangPointDistanceErrors = new List<PointDistanceError>();
            foreach (var wrapper in allEdges)
            {
                // AttributeNode.Value stores List<OperationResult> (not NodesResult)
                if (wrapper.Attributes?.NodesResult?.Value is not List<OperationResult> aggregated)
                    continue;
                foreach (var pde in aggregated.Select(op => op.Value).OfType<PointDistanceError>().Where(pde =>
                             pde.ErrorType == NodeErrorType.Overhang
                             && !string.IsNullOrEmpty(pde.CurrentCurveHandleId)))
                    overhangPointDistanceErrors.Add(pde);
            }

            // Grouping uses the same case-insensitive comparison as the handle set.
            var groupsByCurrentCurve = overhangPointDistanceErrors
                .GroupBy(p => p.CurrentCurveHandleId!, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.ToList())
                .ToList();

            foreach (var group in groupsByCurrentCurve)
            {
                // A single overhang on a curve has no sibling to promote.
                if (group.Count < 2)
                    continue;
                // One boundary member is enough, either by testing element type or because its
                // testing curve is already in the set from the earlier steps.
                bool anySiblingHasBoundary = group.Any(p =>
                    !string.IsNullOrEmpty(p.TestingCurveHandleId)
                    && (HangAnalysisHelper.IsBoundaryTestingElement(p.TestingElement)
                        || rwEdgeHandleIds.Contains(p.TestingCurveHandleId!)));
                if (!anySiblingHasBoundary)
                    continue;

                // Every sibling testing curve is then added, so later categorization treats all of
                // that curve's overhangs as boundary.
                foreach (var p in group.Where(it => !string.IsNullOrEmpty(it.TestingCurveHandleId)))
                    rwEdgeHandleIds.Add(p.TestingCurveHandleId!);
            }
        }
    }
}
