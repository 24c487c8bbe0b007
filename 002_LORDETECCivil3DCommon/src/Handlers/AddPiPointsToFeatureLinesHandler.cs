/*
 * Adds PI points to the feature line behind each lot-line edge of a BlockLotElements set. When
 * elevations are enabled and a road surface is given, it also assigns elevations from that
 * surface, and it records a per-edge result in the edge attributes. Execute runs all edges inside
 * one transaction. Erased edges and edges without a feature line count as skipped; edges that
 * throw are marked Invalid and the loop moves on. Running counts feed throttled progress events,
 * batched debug text and operation logs, and the base class's _cancel flag, set when a progress
 * listener cancels, stops the loop between edges.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.FeatureLine;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// roadSurface defaults to null, so elevations are assigned only when a surface is passed and
/// computeElevations is true.
/// </summary>
public class AddPiPointsToFeatureLinesHandler(
    BlockLotElements blockLotElements, 
    SurfaceWrapper roadSurface = null,
    bool computeElevations = false) 
    : BaseFeatureLineHandler(blockLotElements), IAddPiPointsHandler
{
    private readonly SurfaceWrapper _roadSurface = roadSurface;
    private bool _computeElevations = computeElevations;
    public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.AddPiPoints;

    /// <summary>
    /// The flag is read for each edge inside the loop, and it has no effect unless a road surface
    /// was supplied.
    /// </summary>
    public bool ComputeElevations
    {
        get => _computeElevations;
        set => _computeElevations = value;
    }

    public override void Execute()
    {
        AddPiPointsAction();
    }

    /// <summary>
    /// LotLines is nullable, and only its presence is checked, not whether it holds any edges.
    /// </summary>
    public override bool CanRun()
    {
        // Can run if we have lot lines to process
        return _blockLotElements.LotLines.HasValue;
    }

    private void AddPiPointsAction()
    {
        // Leaving early still raises ProcessingEnded, so listeners that opened a progress display
        // get a close signal.
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        var progressText = "Adding pi and elevation points for each grading feature line";

        _logger.LogOperation("AddPiPoints", "Starting PI point addition");

        // Keeps edges that are valid and not fully enclosed. If LotLines is null, the whole chain
        // yields null and the fallback gives an empty list, so the loop runs zero times.
        var edges = _blockLotElements.LotLines?.Item1
            .Where(e => e.IsValid && !e.FullyEnclosed)
            .Select(ed => ed as EdgeWrapperBase)
            .ToList() ?? [];

        // This is the same list as edges, so the filtered count logged below always equals the
        // total.
        var edgesNeedingPiPoints = edges;
        var needsPiPointsCount = edgesNeedingPiPoints.Count;

        GradingFeatureLinesLogger.Debug($"\nProcessing {needsPiPointsCount} edges needing PI points out of {edges.Count} total edges\n");
        _logger.LogOperation("AddPiPoints_Filtered", "Filtered edges for PI point addition", 
            new Dictionary<string, object>
            {
                ["FilteredEdgeCount"] = needsPiPointsCount,
                ["TotalEdges"] = edges.Count
            });

        // Passing canStop as true lets the progress UI request cancellation, which
        // OnProcessingProgressed turns into _cancel.
        OnProcessingStarted(progressText, needsPiPointsCount, true);

        var processedCount = 0;
        var successfulCount = 0;
        var skippedCount = 0;
        var errorCount = 0;

        var debugBuilder = new StringBuilder();

        try
        {
            // A single transaction covers every edge, and the using declaration disposes it when
            // the try block exits.
            using var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddPiPointsAction");

            for (var i = 0; i < needsPiPointsCount; i++)
            {
                EdgeWrapperBase edge = null;

                try
                {
                    // Cancellation is only noticed between edges, after a progress event has set
                    // _cancel; Complete is called on the transaction before returning.
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        transaction.Complete();
                        return;
                    }

                    edge = edgesNeedingPiPoints[i];
                    processedCount++;

                    // Check if edge has valid feature line reference
                    if (edge.ObjectId.IsErased || edge.FeatureLineReference == null)
                    {
                        skippedCount++;
                        // Skip and error messages share one buffer, which is flushed whenever a
                        // counter reaches a multiple of LOG_FREQUENCY (for example, the 50th
                        // skip).
                        debugBuilder.AppendLine($"Skipping edge without feature line: {edge.ObjectId.Handle.Value}");
                        
                        if (skippedCount % LOG_FREQUENCY == 0)
                        {
                            GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                            debugBuilder.Clear();
                        }
                        continue;
                    }

                    try
                    {
                        // Add PI points to feature line
                        PiPointsPopulator.AddPiPointsToFeatureLine(edge);
                        
                        // Elevation assignment runs only after PI points were added without an
                        // AutoCAD runtime exception.
                        if (_computeElevations && _roadSurface is not null)
                            PiPointsPopulator.AssignElevationFromSurface(edge, _roadSurface);
                            
                        successfulCount++;

                        // Update edge attributes with results
                        edge.Attributes.PiPointsResult.ActionResultType = ActionResultType.Valid;
                        // The result value is the edge's node count after insertion, or 0 when
                        // Nodes is null.
                        edge.Attributes.PiPointsResult.Value = edge.Nodes?.Count ?? 0;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // Only AutoCAD runtime exceptions land here. The edge is marked Invalid,
                        // and continue also skips the progress check for this edge.
                        errorCount++;
                        debugBuilder.AppendLine($"Error adding PI points to feature line {edge.ObjectId.Handle.Value}: {ex.Message}");
                        
                        if (errorCount % LOG_FREQUENCY == 0)
                        {
                            GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                            debugBuilder.Clear();
                        }
                        
                        // Set error result on edge
                        edge.Attributes.PiPointsResult.Value = "Failed to add PI points";
                        edge.Attributes.PiPointsResult.Error = ex.Message;
                        edge.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                        continue;
                    }

                    // Update progress periodically
                    if (processedCount % PROGRESS_UPDATE_FREQUENCY == 0 || i == needsPiPointsCount - 1)
                    {
                        // Progress fires when processedCount is a multiple of
                        // PROGRESS_UPDATE_FREQUENCY, or on the last index: with 45 edges it fires
                        // at 20, 40 and 45. A skipped or failed edge continues earlier, so its
                        // multiple produces no update. UpdateProgressWithThrottling also drops
                        // messages sent within 150 ms of the previous one.
                        var progressMessage = $"Adding PI points: {processedCount} of {needsPiPointsCount} processed";
                        UpdateProgressWithThrottling(progressMessage);

                        _logger.LogOperation($"AddPiPoints_Batch_{i}", "PI point addition progress", 
                            new Dictionary<string, object>
                            {
                                ["Processed"] = processedCount,
                                ["Successful"] = successfulCount,
                                ["Skipped"] = skippedCount,
                                ["Errors"] = errorCount,
                                ["CurrentEdge"] = edge.ObjectId.Handle.Value,
                                ["PointsAdded"] = edge.Nodes?.Count ?? 0
                            });
                    }
                }
                catch (Exception ex) // NOSONAR
                {
                    // Catches any other exception from the edge body, including from the skip
                    // check or logging calls. edge is still null if the failure came before it was
                    // assigned, hence the null-conditional accesses.
                    errorCount++;
                    
                    var errorMessage = $"Failed to process PI points for edge. EdgeId: {edge?.ObjectId.Handle.Value}";
                    _logger.LogError($"AddPiPoints_{i}_Process", errorMessage, ex);

                    debugBuilder.AppendLine($"Critical error adding PI points to edge: {edge?.ObjectId.Handle.Value} {ex.Message}");
                    
                    if (errorCount % LOG_FREQUENCY == 0)
                    {
                        GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                        debugBuilder.Clear();
                    }

                    if (edge is not null)
                    {
                        edge.Attributes.PiPointsResult.Value = "Failed to process PI points";
                        edge.Attributes.PiPointsResult.Error = ex.Message;
                        edge.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                    }
                }
            }

            // Log any remaining debug messages
            if (debugBuilder.Length > 0)
            {
                // Flushes messages that never reached the LOG_FREQUENCY threshold.
                GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
            }

            var completionMessage = new Dictionary<string, object>
            {
                ["TotalProcessed"] = processedCount,
                ["Successful"] = successfulCount,
                ["Skipped"] = skippedCount,
                ["Errors"] = errorCount,
                ["TotalEdges"] = needsPiPointsCount
            };

            _logger.LogOperation("AddPiPoints_Complete", "PI point addition completed", completionMessage);

            GradingFeatureLinesLogger.Debug($"\nPI points addition complete: {successfulCount} feature lines processed, {skippedCount} skipped, {errorCount} errors\n");

            // Complete is reached here only after every edge has been visited.
            transaction.Complete();
        }
        catch (Exception ex)
        {
            // This handler covers exceptions raised outside the per-edge try, such as starting the
            // transaction or the final logging. The exception is logged and then propagates to the
            // caller.
            var criticalError = "Critical failure in PI points addition process";
            _logger.LogError("AddPiPoints_Critical", criticalError, ex);
            
            GradingFeatureLinesLogger.Debug($"\nCritical error in PI points addition: {ex.Message}\n");
            
            OnProcessingEnded();
            throw; // Rethrow to maintain original exception behavior
        }
        finally
        {
            // The finally block runs on every exit from the try, including the cancellation return
            // inside the loop and the rethrow above.
            OnProcessingEnded();
        }
    }
}
