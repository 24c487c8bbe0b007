/*
 * Finds, for each edge to be split, where other edges cross it, and keeps one SplitInfo per edge
 * for a later step to use. The base class supplies the two edge lists, the split policy,
 * cancellation and progress events, and subclasses can replace any of them. Inside one transaction
 * it builds a spatial index over the cutting edges once. It then calls
 * Splitter.SplitWithOtherCurves edge by edge, passing that index and a shared result cache. A
 * failing edge is logged and marked invalid on its own attributes while the loop continues, and
 * SplitInfos is replaced at the end unless the run cancels or cannot start.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Factories;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Utils.CurveUtils;
using static LORDETEC.Civil3D.Common.Handlers.MidPoint;

namespace LORDETEC.Civil3D.Common.Handlers;

public class CollectSplitDataHandler : BaseSplitHandler, ICollectSplitDataHandler
{
    #region Public Properties

    public override SplitProcessType SplitProcessType => SplitProcessType.CollectSplitData;
    /// <summary>
    /// Starts empty so SplitInfos is never null before Execute; each completed run swaps in a fresh
    /// list rather than appending to this one.
    /// </summary>
    private List<SplitInfo> _splitInfos = new List<SplitInfo>();
    public List<SplitInfo> SplitInfos => _splitInfos;

    #endregion

    #region Constructor

    public CollectSplitDataHandler(
        BlockLotElements blockLotElements,
        bool addToDb,
        bool includeRoadEdgeSplits = true,
        bool includeLotLinePropertyLineSplits = false)
        : base(blockLotElements, addToDb, includeRoadEdgeSplits, includeLotLinePropertyLineSplits)
    {

    }

    #endregion

    #region ISplitHandler Implementation

    public override void Execute()
    {
        CollectSplitDataAction();
    }

    public override bool CanRun()
    {
        // True only when the lot-line collection exists and its first item holds at least one
        // element; a null LotLines yields null, which fails the == true test.
        return _blockLotElements.LotLines?.Item1.Any() == true;
    }

    #endregion

    #region Private Methods
    private void CollectSplitDataAction()
    {
        // Checked before any transaction is opened, so a handler that cannot run or is already
        // cancelled still raises the end event and leaves SplitInfos untouched.
        if (!_canRun || ShouldCancel)
        {
            OnProcessingEnded();
            return;
        }

        _logger.LogOperation("CollectSplitData", "Starting split data collection", null);

        var splitInfos = new List<SplitInfo>();

        // Get edges to split and edges to split with using the virtual methods
        var edgesToSplit = GetEdgesToSplit();
        // Both lists come from overridable methods, so a subclass decides which edges get cut and
        // which edges do the cutting.
        var edgesToSplitWith = GetEdgesToSplitWith();

        var filteredEdges = edgesToSplit;

        _logger.LogOperation("FilteredEdges", "Filtered edges for splitting", new Dictionary<string, object>
        {
            ["TotalEdges"] = edgesToSplit.Count,
            ["FilteredCount"] = filteredEdges.Count,
            ["TotalSplitWithEdges"] = edgesToSplitWith.Count,
            ["IncludeRoadEdgeSplits"] = _includeRoadEdgeSplits,
            ["LotLinesCount"] = _blockLotElements.LotLines?.Item1?.Count ?? 0,
            ["EOPLinesCount"] = _blockLotElements.EdgeOfPavements?.Item1?.Count ?? 0,
            ["RightOfWayLinesCount"] = _blockLotElements.RightOfAways?.Item1?.Count ?? 0,
        });

        var count = filteredEdges.Count;
        EdgeWrapperBase? currentEdge = null;
        var dbg = new StringBuilder(); // Debug output consolidation
        var progressMsg = "Computing points at crossing objects";
        OnProcessingStarted(progressMsg, count, indeterminate: true);
        int processedCount = 0;
        int errorCount = 0;

        try
        {
            // Complete is called on the normal path and on the cancellation return; when an
            // exception escapes the loop, the using block disposes the transaction without it.
            using var txK = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(CollectSplitDataAction));
            var tr = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>? segmentBuckets = null;
            Dictionary<ObjectId, Extents3d>? boundsLookup = null;
            // One cache keyed by ObjectId is shared by every SplitWithOtherCurves call in this
            // run, so entries stored while handling one edge are still there for later edges.
            var splitResultsCache = new Dictionary<ObjectId, bool>();

            // Create spatial lookup once for all splitting operations
            double cellSize = 10.0;
            // With no cutting edges the index is not built: both lookups stay null and cellSize
            // keeps its default of 10.0 when they are passed to the Splitter.
            if (edgesToSplitWith.Count > 0)
            {
                // The builder receives 10.0 as the requested cell size and returns a cell size,
                // which overwrites cellSize for every later Splitter call.
                _logger.LogOperation("CollectSplitData.SpatialIndex", "Creating spatial index for split optimization",
                    new Dictionary<string, object>
                    {
                        ["BoundaryLinesCount"] = edgesToSplitWith.Count
                    });

                (segmentBuckets, boundsLookup, cellSize) = Splitter.CreateSpatialLookupForSplits(edgesToSplitWith, tr, 10.0);

                _logger.LogOperation("CollectSplitData.SpatialIndexCreated", "Spatial index created for split optimization",
                    new Dictionary<string, object>
                    {
                        ["SpatialCells"] = segmentBuckets.Count,
                        ["BoundsCached"] = boundsLookup.Count,
                        ["CellSize"] = cellSize
                    });
            }

            for (int i = 0; i < count; i++)
            {
                try
                {
                    // Validate edge before processing
                    var edge = (EdgeWrapperBase)filteredEdges[i];
                    // Invalid or erased edges are skipped before processedCount is incremented, so
                    // they add neither to the summary count nor to SplitInfos.
                    if (edge?.ObjectId == null || edge.ObjectId.IsNull)
                    {
                        _logger.LogWarning($"Skipping null or invalid edge at index {i}", "Invalid edge skipped");
                        continue;
                    }

                    if (!edge.ObjectId.IsValid || edge.ObjectId.IsErased)
                    {
                        _logger.LogWarning($"Skipping erased edge at index {i}", "Erased edge skipped");
                        continue;
                    }

                    currentEdge = edge;
                    processedCount++;

                    // Cancellation is tested once per valid edge; the return completes the
                    // transaction but skips the final assignment, so entries gathered in this run
                    // are discarded and SplitInfos keeps its previous list.
                    if (ShouldCancel)
                    {
                        OnProcessingEnded();
                        txK.Complete();
                        return;
                    }

                    var st = edge?.GetType().Name ?? "Unknown";
                    var hid = edge?.ObjectId.Handle.ToString() ?? "Unknown";
                    var isLastEdge = i == count - 1;

                    // Progress fires on every tenth index and on the last one; with 25 edges that
                    // is at i = 0, 10, 20 and 24.
                    if (i % 10 == 0 || isLastEdge)
                    {
                        var msg = $"{i} out of {count}. {count - i} remaining...\nComputing Edge splits for: {st} - {hid}";
                        OnProcessingProgressed(msg);
                    }

                    // Use the split policy for control and pass cached data
                    var splitInfo = Splitter.SplitWithOtherCurves(edge, edgesToSplitWith, segmentBuckets!, boundsLookup!, GetSplitPolicy(), cellSize, splitResultsCache);

                    // Debug output - consolidate strings before logging
                    if (splitInfo != null && splitInfo.EdgeWrapperBase != null &&
                        splitInfo.EdgeWrapperBase.ObjectId.IsValid && !splitInfo.EdgeWrapperBase.ObjectId.IsNull)
                    {
                        // Log split result summary instead of full content for performance
                        _logger.LogOperation($"SplitResult_{i}", "Split points collected", new Dictionary<string, object>
                        {
                            ["PointCount"] = splitInfo.ParameterPointPairs?.Count ?? 0,
                            ["CurveId"] = splitInfo.EdgeWrapperBase.ObjectId.Handle.ToString()
                        });

                        // Debug text is buffered and flushed on every fiftieth index or the last
                        // one; with 120 edges the flushes fall at i = 0, 50, 100 and 119, and
                        // anything left over is written in finally.
                        dbg.AppendLine($"{splitInfo.ParameterPointPairs?.Count ?? 0} points found for Curve: {splitInfo.EdgeWrapperBase.ObjectId.Handle}");

                        // Only write to debug every 50 items or at the end to reduce console spam
                        if (i % 50 == 0 || isLastEdge)
                        {
                            GradingFeatureLinesLogger.Debug(dbg.ToString());
                            dbg.Clear();
                        }
                    }

                    // The Splitter's result is added whether or not it passed the logging check
                    // above, so entries follow the valid edges in input order.
                    splitInfos.Add(splitInfo);
                }
                catch (Exception ex)
                {
                    // The per-edge catch keeps one bad edge from ending the loop; errorCount feeds
                    // the summary written in finally.
                    errorCount++;

                    // Consolidate error message construction
                    var errorContext = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {currentEdge?.HandleId}";
                    _logger.LogError($"SplitError_{i}", errorContext, ex);

                    // Consolidate debug output
                    dbg.AppendLine($"Failed to collect splitting information at crossing objects: {currentEdge?.HandleId} {ex.Message}");
                    if (i % 50 == 0 || i == count - 1)
                    {
                        GradingFeatureLinesLogger.Debug(dbg.ToString());
                        dbg.Clear();
                    }

                    // Mark the edge as failed with detailed information
                    if (currentEdge != null && currentEdge.Attributes != null)
                    {
                        // The failure is recorded on the edge wrapper itself, so later steps can
                        // see the edge as Invalid even though no SplitInfo was added for it.
                        currentEdge.Attributes.SplitResult.Value = "Failed to collect split information";
                        currentEdge.Attributes.SplitResult.Error = ex.Message;
                        currentEdge.Attributes.SplitResult.ActionResultType = ActionResultType.Invalid;
                    }
                }
            }

            txK.Complete();
        }
        catch (Exception ex)
        {
            // Reached only for failures outside the per-edge handler, such as while building the
            // spatial index; Complete is skipped, but control still falls through to replace
            // SplitInfos with what was collected.
            var errorContext = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {currentEdge?.HandleId}";
            _logger.LogError("SplitError_", errorContext, ex);
            GradingFeatureLinesLogger.Debug("Failed to collect splitting information at crossing objects: " + currentEdge?.HandleId + " " + ex.Message);
            OnProcessingEnded();
        }
        finally
        {
            // Write any remaining debug output
            if (dbg.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(dbg.ToString());
            }

            // Log final summary
            GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedCount} objects processed, {errorCount} errors\n");

            // finally runs on every exit from the try, including the cancellation return, so the
            // summary line and end event are written once the transaction block has been entered.
            OnProcessingEnded();
        }

        // Update the class-level splitInfos
        _splitInfos = splitInfos;
    }

    #endregion
}
