/*
 * Finds overlapping edges in the shared geometry list, flags their nodes, and records each
 * reported overlap as an invalid operation on one edge of the pair, with an optional leader label.
 * Inside one transaction it reads curve extents into a uniform grid and pre-caches polylines. It
 * then walks the edges in batches of 100 and compares each edge only with edges that share its
 * grid cells. For each pair it reuses a segment already stored on either edge or runs
 * OverlapDetector, then filters by length and by operations already attached. A final pass flags
 * nodes inside overlaps. Edge wrappers carry shared state: their overlap segments and
 * Attributes.OverlapResult, which later pairs read to avoid duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Text;
using Utils.CurveUtils;
using OverlapSegmentDto = Dtos.OverlapSegmentDto;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handles the Overlaps process. The base class supplies the editor, the layer and label
    /// managers, the geometry list, the display flag, cancellation and throttled progress
    /// reporting.
    /// </summary>
    public class OverlapErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Overlaps;

        public OverlapErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager,
                                   List<GeometryWrapperBase> geometryBase, bool displayFlags)
            : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        public override void Execute()
        {
            AddOverlapLabelsAction();
        }

        /// <summary>
        /// Returns true when the geometry list holds any item, even if none is an edge, in which
        /// case the run starts and ends with zero edges.
        /// </summary>
        public override bool CanRun()
        {
            return _geometryBase.Any();
        }

        private void AddOverlapLabelsAction()
        {
            // The template from the base class is formatted with ProcessType as its only argument,
            // and the result is used as the progress caption for both phases.
            string message = string.Format(_addingMessage.Clone() as string, ProcessType);

            // This exit comes before the try block, so the finally below does not run, and the end
            // of processing has to be signalled here.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int processedCount = 0;
            int overlapsFound = 0;
            int errorCount = 0;
            int totalComparisons = 0;
            var logBuilder = new StringBuilder();

            // Get all edges from geometry base
            var edges = _geometryBase.OfType<EdgeWrapperBase>()
                                   .Where(edge => edge != null && edge.ObjectId.IsValid && !edge.ObjectId.IsErased)
                                   .ToList();

            // Only valid, non-erased edge wrappers take part. Other wrapper kinds are dropped
            // here, and the count is the progress total for the indexing phase until the total is
            // reset for the comparison phase.
            OnProcessingStarted(message, edges.Count, true);

            // The builder is flushed at once so that the start line reaches the log before the
            // long comparison work begins.
            logBuilder.AppendLine($"\nStarting overlap validation for {edges.Count} lines");
            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            logBuilder.Clear();

            // Track current edge for error logging
            EdgeWrapperBase currentEdgeForLogging = null;

            try
            {
                // A transaction is always started (nested in the command's own where one is open,
                // as the sibling handlers do), and it becomes the top transaction used for all
                // reads.
                Transaction transaction;
                {
                    using (var trans = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddOverlapLabelsAction"))
                    {
                        // If any link in this chain is null, transaction is null, and the first
                        // GetObject during indexing throws a NullReferenceException that the outer
                        // catch logs.
                        transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

                        // Create spatial lookup optimization for better performance
                        long indexStartTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                        // With tolerance 1.0 the minimum cell size is 3. Edges whose object is not
                        // a Curve get no cached bounds, so they never receive candidates and never
                        // appear as candidates.
                        var (spatialLookup, boundsCache, gridCellSize) = CreateSpatialLookupForOverlaps(edges, transaction, 1.0);
                        // Elapsed milliseconds are computed from Stopwatch ticks as ticks × 1000 /
                        // Frequency. For example, 2,500,000 ticks at a frequency of 10,000,000
                        // give 250 ms. The sink is optional, and nothing is sent when it is null.
                        OverlapDetector.LiveMarkSink?.Invoke(
                            $"OVERLAP spatialIndex edges={edges.Count} cells={spatialLookup.Count} cellSize={gridCellSize.ToString("G4", System.Globalization.CultureInfo.InvariantCulture)} ms={(long)((System.Diagnostics.Stopwatch.GetTimestamp() - indexStartTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency)}");
                        UpdateProgressWithThrottling($"Spatial index created for {edges.Count} edges");

                        // Pre-cache polylines for all edges to avoid repeated conversions
                        UpdateProgressWithThrottling("Pre-caching polylines for overlap detection...");
                        int cachedCount = 0;
                        foreach (var edge in edges)
                        {
                            if (_cancel)
                                break;

                            // The return value is discarded because only the side effect on the
                            // wrapper matters. If cancellation stops this loop, the comparison
                            // loop below does not start either, because its condition also checks
                            // _cancel.
                            edge.GetCachedPolyline(); // This will cache if not already cached
                            cachedCount++;

                            if (cachedCount % 100 == 0)
                            {
                                UpdateProgressWithThrottling($"Pre-cached polylines: {cachedCount}/{edges.Count}");
                            }
                        }
                        UpdateProgressWithThrottling($"Pre-cached {cachedCount} polylines");

                        // Optimized batch processing for overlap detection
                        int batchSize = 100;
                        // For example, 250 edges give ceil(2.5) = 3 batches covering the index
                        // ranges 0–100, 100–200 and 200–250, with the last batch shorter.
                        int totalBatches = (int)Math.Ceiling(edges.Count / (double)batchSize);
                        // This is n(n−1)/2, so 250 edges give 31,125. It only sets the progress
                        // total. The real comparisons are limited to grid neighbours, and each
                        // pair can be met once from each side, so totalComparisons can differ from
                        // this figure.
                        int totalPossibleComparisons = (edges.Count * (edges.Count - 1)) / 2;

                        // Update progress for comparison phase
                        OnProcessingStarted(message, totalPossibleComparisons, true);

                        for (int batchNum = 0; batchNum < totalBatches && !_cancel; batchNum++)
                        {
                            int startIdx = batchNum * batchSize;
                            // Math.Min clips the last batch to the list end.
                            int endIdx = Math.Min(startIdx + batchSize, edges.Count);

                            UpdateProgressWithThrottling($"Processing overlap batch {batchNum + 1}/{totalBatches} ({startIdx}-{endIdx})");

                            for (int i = startIdx; i < endIdx && !_cancel; i++)
                            {
                                // The count is raised before the try, so edges that throw are
                                // still counted as processed in the summary.
                                processedCount++;

                                // Log initial line processing with line ID
                                if (processedCount % 15 == 0)
                                {
                                    UpdateProgressWithThrottling($"Processing line {processedCount} of {edges.Count}");
                                }

                                try
                                {
                                    var currentEdge = edges[i];
                                    // The variable keeps its value after the loops end. The outer
                                    // catch therefore reports the last edge whose turn began, even
                                    // when the failure happens later, for example in the
                                    // node-flagging pass.
                                    currentEdgeForLogging = currentEdge; // Track for error logging

                                    // Get candidate edges for overlaps using spatial lookup
                                    var candidateEdges = GetCandidateEdgesForOverlaps(spatialLookup, boundsCache, currentEdge, 1.0, gridCellSize);
                                    // The set is created anew for each current edge, so it only
                                    // filters repeats among that edge's candidates. The same pair
                                    // is met again during the other edge's turn, and there the
                                    // HasExistingOverlapOperation check below stops a second
                                    // operation from being added.
                                    var comparedPairIds = new HashSet<(string, string)>();
                                    foreach (var otherEdge in candidateEdges)
                                    {
                                        if (_cancel)
                                            break;

                                        totalComparisons++;

                                        // Update progress for comparisons
                                        if (totalComparisons % 5000 == 0)
                                        {
                                            UpdateProgressWithThrottling($"Made {totalComparisons} comparisons, found {overlapsFound} overlaps");
                                        }

                                        // Candidates already exclude the current edge by ObjectId,
                                        // so this check is a second guard on the same rule.
                                        if (!currentEdge.ObjectId.Equals(otherEdge.ObjectId))
                                        {
                                            // Create a canonical pair ID (smaller handle first)
                                            var currentHandle = currentEdge.HandleId;
                                            var otherHandle = otherEdge.HandleId;
                                            // Ordering the two handles gives the same tuple from
                                            // either side. For example, handles "1A" and "2F" give
                                            // ("1A", "2F") whether the current edge is the first
                                            // or the second.
                                            var canonicalPair = string.Compare(currentHandle, otherHandle) < 0
                                                ? (currentHandle, otherHandle)
                                                : (otherHandle, currentHandle);

                                            // Skip if this pair was already compared
                                            if (comparedPairIds.Contains(canonicalPair))
                                                continue;
                                            comparedPairIds.Add(canonicalPair);

                                            OverlapSegmentDto overlapError = null;

                                            // FIRST: Check if these curves already have a detected overlap
                                            if (currentEdge.HasOverlapWith(otherEdge))
                                            {
                                                // Get the existing overlap - check both directions
                                                overlapError = GetExistingOverlapSegment(currentEdge, otherEdge)
                                                            ?? GetExistingOverlapSegment(otherEdge, currentEdge);

                                                // If we found the overlap, ensure it's in both curves (redundant but safe)
                                                if (overlapError != null)
                                                {
                                                    currentEdge.AddOverlapSegment(overlapError);
                                                    otherEdge.AddOverlapSegment(overlapError);

                                                    // Nodes are flagged here, before the length filter
                                                    // below. An overlap that is later skipped as too
                                                    // short or too long still leaves its nodes flagged,
                                                    // even though it gets no operation or label.
                                                    int immediateFlaggedNodes = FlagOverlapPairNodes(currentEdge, otherEdge, overlapError);
                                                    if (immediateFlaggedNodes > 0)
                                                    {
                                                        logBuilder.AppendLine($"Immediately flagged {immediateFlaggedNodes} nodes for {overlapError.OverlapType} overlap between {currentEdge.HandleId} and {otherEdge.HandleId}");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // SECOND: If no existing overlap found, run the overlap detection
                                                overlapError = OverlapDetector.CheckForOverlappingSegments(
                                                    currentEdge, otherEdge, DocumentManager.GlobalEqualPointTolerance);

                                                // A null result leaves both edges untouched for this
                                                // pair on this visit.
                                                if (overlapError != null)
                                                {
                                                    int immediateFlaggedNodes = FlagOverlapPairNodes(currentEdge, otherEdge, overlapError);
                                                    if (immediateFlaggedNodes > 0)
                                                    {
                                                        logBuilder.AppendLine($"Immediately flagged {immediateFlaggedNodes} nodes for newly detected {overlapError.OverlapType} overlap between {currentEdge.HandleId} and {otherEdge.HandleId}");
                                                    }
                                                }
                                            }

                                            // THIRD: If we have overlap data and it's not already flagged, create visual indicators
                                            if (overlapError != null && overlapError.OverlapCurve != null)
                                            {
                                                // The overlap counts as already flagged if either
                                                // edge holds an operation whose segment names the
                                                // same two handles in either order. This is what
                                                // stops the reverse visit of a pair from adding a
                                                // second operation.
                                                bool isAlreadyFlagged = HasExistingOverlapOperation(currentEdge, overlapError)
                                                    || HasExistingOverlapOperation(otherEdge, overlapError);

                                                // Skip overlaps that are too short, and geometrical errors that are too long
                                                double overlapLength = overlapError.OverlapLength;
                                                bool isTooShortForIssue = overlapLength < DocumentManager.MinIssueLengthToFlag;
                                                bool isTooLongForGeometricalError = overlapLength > DocumentManager.MaxIssueLengthToFlag
                                                    && overlapError.OverlapType == OverlapErrorType.GeomtricalError;
                                                // For example, with a minimum of 0.1 and a maximum
                                                // of 50, an overlap of length 0.05 is skipped
                                                // whatever its type. An overlap of length 80 is
                                                // skipped only when its type is GeomtricalError, so
                                                // a FullyEnclosed overlap of length 80 is still
                                                // reported.
                                                bool shouldSkipFlagging = isTooShortForIssue || isTooLongForGeometricalError;

                                                if (!isAlreadyFlagged && !shouldSkipFlagging)
                                                {

                                                    // Only overlaps that pass both filters and are not
                                                    // yet attached are counted in the summary.
                                                    overlapsFound++;

                                                    ObjectId leaderObjectId = ObjectId.Null;

                                                    // Prefer the shorter curve
                                                    double currentLength = currentEdge.GetLength();
                                                    double compareLength = otherEdge.GetLength();
                                                    // When both lengths are equal the comparison is
                                                    // false, so the other edge is preferred.
                                                    bool preferCurrentCurve = currentLength < compareLength;

                                                    // The current edge is marked Invalid even when the
                                                    // operation goes to the other edge. The preferred
                                                    // edge is also marked Invalid inside
                                                    // AttachOverlapOperation.
                                                    currentEdge.Attributes.OverlapResult.ActionResultType = ActionResultType.Invalid;

                                                    OperationResult overlapOperationResult;
                                                    EdgeWrapperBase preferredEdgeWrapper;

                                                    if (_displayFlags)
                                                    {
                                                        // Create label at the midpoint of the OVERLAP using original curve parameters
                                                        Point3d overlapMidpoint;
                                                        try
                                                        {
                                                            // Both entities are read through the method's
                                                            // transaction. The "as Curve" cast yields null for
                                                            // non-curve entities, which sends the code to the
                                                            // length-based fallback.
                                                            var originalCurve1 = transaction.GetObject(currentEdge.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                                                            var originalCurve2 = transaction.GetObject(otherEdge.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;

                                                            if (originalCurve1 != null && originalCurve2 != null)
                                                            {
                                                                // The midpoint is located only on the current edge's
                                                                // original curve. The second curve is read only to
                                                                // require that both entities resolve before this
                                                                // path is used.
                                                                overlapMidpoint = MidPoint.GetOverlapMidpointOnOriginalCurve(
                                                                    originalCurve1,
                                                                    overlapError.OverlapCurve,
                                                                    DocumentManager.GlobalEqualPointTolerance);
                                                            }
                                                            else
                                                            {
                                                                // Fallback to old method if curves can't be retrieved
                                                                overlapMidpoint = MidPoint.GetMidpointByLength(overlapError.OverlapCurve);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Fallback to old method on error
                                                            overlapMidpoint = MidPoint.GetMidpointByLength(overlapError.OverlapCurve);
                                                            logBuilder.AppendLine($"Error calculating midpoint on original curve: {ex.Message}");
                                                        }
                                                        var overlapLocation = new Point3dWrapper(overlapMidpoint.X,
                                                                                                overlapMidpoint.Y,
                                                                                                overlapMidpoint.Z);

                                                        // The leader runs from the overlap midpoint to a
                                                        // point offset by 0.3 in X and in Y at the same Z.
                                                        // For example, (100, 200, 5) leads to (100.3, 200.3,
                                                        // 5). The label is tied to the current edge's
                                                        // ObjectId even when the operation is stored on the
                                                        // other edge.
                                                        _labelManager.CreateLeaderLabel(overlapError,
                                                                                       overlapLocation,
                                                                                       new Point3dWrapper(overlapLocation.X + 0.3, overlapLocation.Y + 0.3, overlapLocation.Z),
                                                                                       LayerManager.InvalidOverlapLayerName,
                                                                                       LayerManager.OverlappingCurvesLayerColor,
                                                                                       out leaderObjectId,
                                                                                       currentEdge.ObjectId,
                                                                                       ProcessType);

                                                        // FlagHandleId stays empty when the leader could not
                                                        // be made or flags are off. With flags on, the next
                                                        // AttachOverlapOperation call for the same edge
                                                        // drops entries whose FlagHandleId is empty.
                                                        if (leaderObjectId.IsValid && !leaderObjectId.IsNull && !leaderObjectId.IsErased)
                                                        {
                                                            overlapError.FlagHandleId = leaderObjectId.Handle.ToString();
                                                        }
                                                        else
                                                        {
                                                            logBuilder.AppendLine($"Warning: Failed to create leader label for overlap between {currentEdge.ObjectId.Handle.Value} and {otherEdge.ObjectId.Handle.Value}");
                                                            overlapError.FlagHandleId = string.Empty;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        overlapError.FlagHandleId = string.Empty;
                                                    }

                                                    // HandleId names the preferred, shorter edge. Value
                                                    // is the segment itself, whose handle pair
                                                    // HasExistingOverlapOperation compares on later
                                                    // visits.
                                                    overlapOperationResult = new OperationResult(ProcessType)
                                                    {
                                                        HandleId = preferCurrentCurve ? currentEdge.HandleId : otherEdge.HandleId,
                                                        FlagHandleId = overlapError.FlagHandleId,
                                                        ActionResultType = ActionResultType.Invalid,
                                                        Value = overlapError
                                                    };

                                                    preferredEdgeWrapper = preferCurrentCurve ? currentEdge : otherEdge;
                                                    AttachOverlapOperation(preferredEdgeWrapper, overlapOperationResult);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception ends the current edge's turn, so its remaining
                                    // candidates are skipped and the loop moves on to the next
                                    // edge.
                                    errorCount++;
                                    logBuilder.AppendLine($"Error processing overlap for line {edges[i].ObjectId.Handle.Value}: {ex.Message}");

                                    // Log periodically to prevent memory buildup from exceptions
                                    if (errorCount % 50 == 0)
                                    {
                                        GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                        logBuilder.Clear();
                                    }
                                }
                            }

                            // Update progress after batch completion
                            UpdateProgressWithThrottling($"Batch {batchNum + 1}/{totalBatches}: {endIdx - startIdx} edges processed");
                        }

                        // Post-process: Flag all nodes that are inside overlap curves
                        long postOverlapStartTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                        // This runs after every pair has been compared, so it sees all segments
                        // gathered in the loop. The callback forwards the detector's progress
                        // messages to the throttled progress display.
                        var (flaggedNodesCount, totalNodesChecked) = OverlapDetector.FlagNodesInsideOverlaps(
                            edges,
                            DocumentManager.GlobalEqualPointTolerance,
                            message => UpdateProgressWithThrottling(message));
                        OverlapDetector.LiveMarkSink?.Invoke(
                            $"OVERLAP flagNodes edges={edges.Count} nodesFlagged={flaggedNodesCount} totalNodes={totalNodesChecked} ms={(long)((System.Diagnostics.Stopwatch.GetTimestamp() - postOverlapStartTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency)}");

                        // Final summary
                        logBuilder.AppendLine($"\nNode flagging complete: {flaggedNodesCount} nodes flagged as overlapping out of {totalNodesChecked} total nodes\n");

                        logBuilder.AppendLine($"\nOverlap validation complete: {processedCount} processed, {overlapsFound} overlaps found, {totalComparisons} comparisons made, {errorCount} errors\n");
                        GradingFeatureLinesLogger.Debug(logBuilder.ToString());

                        // Complete is also reached after cancellation, because the loops only stop
                        // early. Only an exception skips it.
                        trans.Complete();
                    }
                }

                // This writes out whatever the summary step did not clear.
                if (logBuilder.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                    logBuilder.Clear();
                }
            }
            catch (Exception ex)
            {
                // The null-conditional leaves the handle blank when the failure came before any
                // edge's turn began.
                logBuilder.AppendLine($"\nFailed to process overlaps: {ex.Message} - {currentEdgeForLogging?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                OnProcessingEnded();
            }
            finally
            {
                // The finally runs after both normal and failed runs.
                OnProcessingEnded();
            }
        }
        /// <summary>
        /// Called once for each reported overlap, on the preferred edge. It marks the edge's
        /// overlap result Invalid and keeps the stored list current, so HasExistingOverlapOperation
        /// sees the new entry for later pairs. For example, with flags on, the list [A(segment,
        /// "2B"), B(segment, ""), C(non-segment)] becomes [A, new]. With flags off it becomes [A,
        /// B, new]. Null inputs leave the edge unchanged.
        /// </summary>
        private void AttachOverlapOperation(EdgeWrapperBase edge, OperationResult operation)
        {
            if (edge?.Attributes?.OverlapResult == null || operation == null)
                return;

            var overlapResult = edge.Attributes.OverlapResult;
            overlapResult.ActionResultType = ActionResultType.Invalid;

            // The existing list is rebuilt rather than appended to. Entries that hold an overlap
            // segment are kept, and with flags on they must also have a leader handle; then the
            // new operation is added. Any other stored value is replaced by a one-item list.
            if (overlapResult.Value is List<OperationResult> resultsList)
            {
                var newResults = _displayFlags
                    ? ResetNullList(resultsList)
                    : resultsList.Where(result => result?.Value is OverlapSegmentDto).ToList();
                newResults.Add(operation);
                overlapResult.Value = newResults;
            }
            else
            {
                overlapResult.Value = new List<OperationResult>() { operation };
            }
        }

        /// <summary>
        /// Keeps only entries that have a non-empty FlagHandleId and an overlap segment as their
        /// value. Entries must be non-null, because FlagHandleId is read without a null check.
        /// </summary>
        protected List<OperationResult> ResetNullList(List<OperationResult> listA)
        {
            var newList = new List<OperationResult>();
            foreach (var result in listA)
            {
                if (!string.IsNullOrEmpty(result.FlagHandleId))
                {
                    if (result.Value is OverlapSegmentDto)
                        newList.Add(result);
                }
            }
            return newList;
        }

        /// <summary>
        /// Create spatial lookup dictionary for efficient overlap detection
        /// </summary>
        protected (Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>, Dictionary<ObjectId, Extents3d>, double) CreateSpatialLookupForOverlaps(
            List<EdgeWrapperBase> edges, Transaction transaction, double tolerance)
        {
            // Keys are integer (x, y) cell indices. An edge is added to the list of every cell
            // that its XY extents touch, so the same wrapper can appear in many lists.
            var spatialLookup = new Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>();
            var boundsCache = new Dictionary<ObjectId, Extents3d>();
            int processedCount = 0;
            int totalCount = edges.Count;

            // Update progress for spatial indexing phase
            UpdateProgressWithThrottling("Creating spatial index for overlaps...");

            // First pass: collect all bounds
            foreach (var edge in edges)
            {
                // Objects that do not cast to Curve get no bounds entry and are skipped in the
                // second pass.
                var curve = transaction.GetObject(edge.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                if (curve != null)
                {
                    boundsCache[edge.ObjectId] = curve.GeometricExtents;
                }
            }

            // For example, tolerance 1.0 gives a minimum cell of 3, and tolerance 0.2 gives
            // max(0.6, 1) = 1.
            double minCellSize = Math.Max(tolerance * 3.0, 1.0);
            double gridCellSize = ComputeAdaptiveGridCellSize(boundsCache.Values, minCellSize);

            // Second pass: create spatial lookup using bounds
            foreach (var edge in edges)
            {
                processedCount++;

                // Update progress periodically
                if (processedCount % 100 == 0)
                {
                    UpdateProgressWithThrottling($"Indexing edges for overlaps: {processedCount}/{totalCount}");
                }

                if (boundsCache.TryGetValue(edge.ObjectId, out var bounds))
                {
                    // Create grid cells for this component based on bounds
                    int minCellX = (int)Math.Floor((bounds.MinPoint.X) / gridCellSize);
                    int minCellY = (int)Math.Floor((bounds.MinPoint.Y) / gridCellSize);
                    int maxCellX = (int)Math.Ceiling((bounds.MaxPoint.X) / gridCellSize);
                    int maxCellY = (int)Math.Ceiling((bounds.MaxPoint.Y) / gridCellSize);

                    // The number of cells per edge grows with its extents divided by the cell
                    // size, so long edges on a small grid fill many cells.
                    for (int x = minCellX; x <= maxCellX; x++)
                    {
                        for (int y = minCellY; y <= maxCellY; y++)
                        {
                            var cellKey = Tuple.Create(x, y);
                            if (!spatialLookup.TryGetValue(cellKey, out var cellComponents))
                            {
                                cellComponents = new List<EdgeWrapperBase>();
                                spatialLookup[cellKey] = cellComponents;
                            }
                            cellComponents.Add(edge);
                        }
                    }
                }
            }

            return (spatialLookup, boundsCache, gridCellSize);
        }

        /// <summary>
        /// Compute a grid cell size that scales with the average bounding-box diagonal of the edges,
        /// never smaller than the given minimum.
        /// </summary>
        private static double ComputeAdaptiveGridCellSize(IEnumerable<Extents3d> boundsList, double minCellSize)
        {
            // Only X and Y spans are used; Z does not affect the cell size.
            double sumDiagonal = 0.0;
            int count = 0;

            foreach (Extents3d bounds in boundsList)
            {
                double dx = bounds.MaxPoint.X - bounds.MinPoint.X;
                double dy = bounds.MaxPoint.Y - bounds.MinPoint.Y;
                sumDiagonal += Math.Sqrt(dx * dx + dy * dy);
                count++;
            }

            // With no bounds, for example when no edge resolved to a Curve, the minimum size is
            // used.
            if (count == 0)
            {
                return minCellSize;
            }

            double avgDiagonal = sumDiagonal / count;
            // One eighth of the average XY diagonal is used. For example, an average of 40 gives
            // 5, and an average of 16 gives 2, which the minimum of 3 then raises to 3.
            double density = avgDiagonal / 8.0;
            return Math.Max(minCellSize, density);
        }

        /// <summary>
        /// Get candidate edges using spatial lookup for efficient overlap detection.
        /// Iterator: candidates are yielded one at a time and deduplicated.
        /// </summary>
        protected IEnumerable<EdgeWrapperBase> GetCandidateEdgesForOverlaps(
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
            Dictionary<ObjectId, Extents3d> boundsCache,
            EdgeWrapperBase currentEdge,
            double tolerance,
            double cellSize)
        {
            // As an iterator, the body runs only as the caller's foreach pulls items. An edge with
            // no cached bounds yields no candidates.
            if (!boundsCache.TryGetValue(currentEdge.ObjectId, out var bounds))
            {
                yield break;
            }

            // The cell size must match the one used to build the lookup, or the cell indices will
            // not line up. This fallback reproduces the builder's minimum for the same tolerance.
            if (cellSize <= 0)
            {
                cellSize = Math.Max(tolerance * 3.0, 1.0);
            }

            // Get grid cells for current edge using bounds
            int minCellX = (int)Math.Floor((bounds.MinPoint.X - tolerance) / cellSize);
            int minCellY = (int)Math.Floor((bounds.MinPoint.Y - tolerance) / cellSize);
            int maxCellX = (int)Math.Ceiling((bounds.MaxPoint.X + tolerance) / cellSize);
            int maxCellY = (int)Math.Ceiling((bounds.MaxPoint.Y + tolerance) / cellSize);

            // Use a HashSet to avoid duplicates
            var processedIds = new HashSet<ObjectId>();

            // Check every cell covered by the expanded bounds
            for (int x = minCellX; x <= maxCellX; x++)
            {
                for (int y = minCellY; y <= maxCellY; y++)
                {
                    var cellKey = Tuple.Create(x, y);
                    if (spatialLookup.TryGetValue(cellKey, out var cellComponents))
                    {
                        foreach (var component in cellComponents)
                        {
                            // Avoid processing the same edge multiple times
                            if (!processedIds.Contains(component.ObjectId))
                            {
                                processedIds.Add(component.ObjectId);

                                // Don't include the current edge itself
                                if (!component.ObjectId.Equals(currentEdge.ObjectId))
                                {
                                    yield return component;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flag the nodes of both edges of an overlap pair. Fully enclosed overlaps flag nothing.
        /// </summary>
        private static int FlagOverlapPairNodes(EdgeWrapperBase currentEdge, EdgeWrapperBase otherEdge, OverlapSegmentDto overlapError)
        {
            // A null argument gives a count of 0, and no node is flagged.
            if (currentEdge == null || otherEdge == null || overlapError == null)
            {
                return 0;
            }

            // A FullyEnclosed overlap returns 0 without calling either edge, so its nodes are not
            // flagged here.
            if(overlapError.OverlapType == OverlapErrorType.FullyEnclosed)
            {
                return 0;
            }

            // The result is the sum of the counts reported by each edge for this overlap type.
            return currentEdge.FlagNodesForOverlap(overlapError.OverlapType)
                 + otherEdge.FlagNodesForOverlap(overlapError.OverlapType);
        }

        /// <summary>
        /// Find overlap data already stored on the first edge for this pair of curves
        /// </summary>
        private static OverlapSegmentDto GetExistingOverlapSegment(EdgeWrapperBase edgeA, EdgeWrapperBase edgeB)
        {
            // Returns null when the first wrapper has no stored segments or the second wrapper is
            // null.
            if (edgeA?.OverlappingSegments == null || !edgeA.OverlappingSegments.Any() || edgeB == null)
            {
                return null;
            }

            var handleA = edgeA.HandleId;
            var handleB = edgeB.HandleId;

            // Returns the first stored segment that names the two handles in either order. Any
            // further segments for the same pair are ignored.
            return edgeA.OverlappingSegments.FirstOrDefault(overlap =>
                (overlap.CurrentCurveHandleId == handleA && overlap.TestingCurveHandleId == handleB) ||
                (overlap.CurrentCurveHandleId == handleB && overlap.TestingCurveHandleId == handleA));
        }

        /// <summary>
        /// Check if this edge already has an overlap operation for this overlap segment
        /// </summary>
        protected static bool HasExistingOverlapOperation(EdgeWrapperBase edge, OverlapSegmentDto overlapSegment)
        {
            // The "is not" pattern also returns false when Value holds something other than a list
            // of results.
            if (edge?.Attributes?.OverlapResult?.Value is not List<OperationResult> overlapResults || !overlapResults.Any())
            {
                return false;
            }

            // Check if any existing overlap operation refers to the same overlap segment
            return overlapResults.Any(result =>
                result.Value is OverlapSegmentDto existingOverlap &&
                AreSameOverlapHandles(existingOverlap, overlapSegment));
        }

        /// <summary>
        /// Check if two overlap segments refer to the same overlap by comparing handle IDs
        /// </summary>
        private static bool AreSameOverlapHandles(OverlapSegmentDto first, OverlapSegmentDto second)
        {
            // A null on either side counts as no match.
            if (first == null || second == null)
            {
                return false;
            }

            // Check if they refer to the same curve pair (regardless of order)
            var samePairForward = first.CurrentCurveHandleId == second.CurrentCurveHandleId &&
                                  first.TestingCurveHandleId == second.TestingCurveHandleId;
            var samePairReverse = first.CurrentCurveHandleId == second.TestingCurveHandleId &&
                                  first.TestingCurveHandleId == second.CurrentCurveHandleId;

            // Only the handle pair is compared, not the geometry. Two different overlap segments
            // between the same two curves therefore count as the same, which limits each edge pair
            // to one operation.
            return samePairForward || samePairReverse;
        }
    }
}
