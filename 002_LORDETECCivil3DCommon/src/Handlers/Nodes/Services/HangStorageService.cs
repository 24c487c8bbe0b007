/*
 * Records hang results on the edges they belong to, as OperationResult entries in each edge's
 * NodesResult list. StoreHang finds the owning edge by the hang's current-curve handle, falling
 * back to the edge being checked. It skips the hang if an equal one is already stored there, then
 * counts it, flushes a progress line every hundredth stored hang, and appends the result. The
 * caller owns the count and log buffer, so both carry over between calls.
 */
using Autodesk.AutoCAD.Runtime;
using Dtos;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Service for storing hang results in edge attributes
    /// </summary>
    public class HangStorageService
    {
        /// <summary>
        /// Stored-hang interval between progress flushes: the buffer is sent at the 100th, 200th
        /// and later stored hangs.
        /// </summary>
        private const int LOG_FREQUENCY = 100; // Progress update frequency

        /// <summary>
        /// Stores a hang result with deduplication
        /// </summary>
        public void StoreHang(EdgeWrapperBase currentEdge, PointDistanceError hang, List<EdgeWrapperBase> allEdges,
            ref int hangCount, StringBuilder logBuffer, Action<string> logCallback)
        {
            // Find the edge that actually has this hang
            EdgeWrapperBase targetEdge = FindEdgeByHandleId(hang.CurrentCurveHandleId, allEdges) ?? currentEdge;

            // Initialize NodesResult if needed
            if (targetEdge.Attributes.NodesResult.Value == null)
                targetEdge.Attributes.NodesResult.Value = new List<OperationResult>();

            // Check for duplicates
            if (targetEdge.Attributes.NodesResult.Value is List<OperationResult> existingResults)
            {
                // Duplicates are sought only among results already on the target edge, with points
                // compared using the document-wide point tolerance and distances within 1e-6.
                var comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance);
                var duplicate = existingResults.FirstOrDefault(e =>
                    e.Value is PointDistanceError existingHang &&
                    IsDuplicateHang(hang, existingHang, comparor, 0.000001));

                if (duplicate != null)
                    return; // Skip duplicate
            }

            // The count rises only after the duplicate check, so it counts stored hangs, not
            // reported ones.
            hangCount++;

            var configurationResult = new OperationResult(ProcessType.Nodes)
            {
                HandleId = targetEdge.HandleId,
                FlagHandleId = string.Empty,
                ActionResultType = ActionResultType.Invalid,
                Value = hang
            };

            // The flush happens before this hang is appended; if logCallback is null, the buffered
            // text is discarded by Clear.
            if (hangCount % LOG_FREQUENCY == 0)
            {
                logBuffer.AppendLine($"Found {hangCount} hangs so far");
                logCallback?.Invoke(logBuffer.ToString());
                logBuffer.Clear();
            }

            // Any stored hang marks the edge's whole NodesResult as Invalid.
            targetEdge.Attributes.NodesResult.ActionResultType = ActionResultType.Invalid;
            // Value was set to a list above when null, so the else branch only replaces a Value of
            // some other type.
            if (targetEdge.Attributes.NodesResult.Value is List<OperationResult> esults)
                esults.Add(configurationResult);
            else
                targetEdge.Attributes.NodesResult.Value = new List<OperationResult> { configurationResult };
        }

        /// <summary>
        /// Determines if two hangs are duplicates (same error, same location, same curves)
        /// </summary>
        private bool IsDuplicateHang(PointDistanceError hang1, PointDistanceError hang2,
            CustomPoint3dComparer pointComparor, double distanceTolerance)
        {
            // Check error type
            if (hang1.ErrorType != hang2.ErrorType)
                return false;

            // Check points
            if (hang1.Point == null || hang2.Point == null)
            {
                // Two null points count as equal; a null point and a non-null point do not.
                if (hang1.Point != null || hang2.Point != null)
                    return false;
            }
            else if (!pointComparor.Equals(hang1.Point, hang2.Point))
            {
                return false;
            }

            // Check distance
            if (Math.Abs(hang1.Distance - hang2.Distance) > distanceTolerance)
                return false;

            // Check if same curve pair (either order)
            bool sameCurves1 = string.Equals(hang1.CurrentCurveHandleId, hang2.CurrentCurveHandleId,
                StringComparison.OrdinalIgnoreCase) &&
                string.Equals(hang1.TestingCurveHandleId, hang2.TestingCurveHandleId,
                StringComparison.OrdinalIgnoreCase);

            // The reversed pair covers the same hang found from the other curve: hang1 A→B and
            // hang2 B→A match only if hang1's current element equals hang2's testing element, and
            // the reverse.
            bool sameCurves2 = string.Equals(hang1.CurrentCurveHandleId, hang2.TestingCurveHandleId,
                StringComparison.OrdinalIgnoreCase) &&
                string.Equals(hang1.TestingCurveHandleId, hang2.CurrentCurveHandleId,
                StringComparison.OrdinalIgnoreCase);

            if (!sameCurves1 && !sameCurves2)
                return false;

            // Check element matching (same order as curves)
            if (sameCurves1)
            {
                // Elements are compared in the orientation in which the curve ids matched; if both
                // orientations match, the direct one is used.
                if (hang1.CurrentElement != hang2.CurrentElement ||
                    hang1.TestingElement != hang2.TestingElement)
                    return false;
            }
            else
            {
                if (hang1.CurrentElement != hang2.TestingElement ||
                    hang1.TestingElement != hang2.CurrentElement)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Finds an edge by its handle ID
        /// </summary>
        public EdgeWrapperBase FindEdgeByHandleId(string handleId, List<EdgeWrapperBase> allEdges)
        {
            // Returns null for a null or empty handle or a null list, which makes StoreHang fall
            // back to the current edge; otherwise it returns the first edge whose handle matches,
            // ignoring case.
            if (string.IsNullOrEmpty(handleId) || allEdges == null)
                return null;

            return allEdges.FirstOrDefault(edge =>
                edge.HandleId.Equals(handleId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
