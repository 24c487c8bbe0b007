/*
 * Walks the geometry list once inside a single transaction, assigns attributes to each edge, and
 * reports progress and counts through the base handler's events and the debug logger. Execute runs
 * AddAttributesAction, which exits at once when the list is empty or a cancel is already pending.
 * Items that are not edges are skipped. A listener that sets Cancel on a progress event sets the
 * shared _cancel flag, which each later edge checks before it is processed.
 */
using System.Text;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers;

public class AttributeErrorHandler( Editor editor,
                                    LayerManager layerManager,
                                    LabelManager labelManager,
                                    List<GeometryWrapperBase>
                                        geometryBase,
                                    bool displayFlags )
    : BaseErrorHandler( editor,
        layerManager,
        labelManager,
        geometryBase,
        displayFlags )
{
    #region Properties
    public override ProcessType ProcessType => ProcessType.AddAttributes;

    #endregion

    #region Public Methods

    public override void Execute() { AddAttributesAction(); }

    /// <summary>
    /// An empty list makes AddAttributesAction raise the ended event straight away without opening
    /// a transaction.
    /// </summary>
    public override bool CanRun() { return _geometryBase.Any(); }

    #endregion

    #region Action Methods

    private void AddAttributesAction()
    {
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        var processedCount = 0;
        var successCount = 0;
        var errorCount = 0;
        var logMessages = new StringBuilder();

        var message = "Adding Attributes";
        OnProcessingStarted(description: message,
            loopCount: _geometryBase.Count,
            true);

        logMessages.AppendLine($"\nStarting attribute assignment for {_geometryBase.Count} lines");
        GradingFeatureLinesLogger.Debug(logMessages.ToString());
        logMessages.Clear();

        // Track the current edge for error reporting
        EdgeWrapperBase currentEdge = null;

        try
        {
            using var transaction = TransactionContext.StartTransaction(
                DocumentManager.ActiveDocument,
                "AddAttributesAction");
            
            // Process all edges
            for (var i = 0; i < _geometryBase.Count; i++)
            {
                // Counts every item, nodes included, so the final summary's denominator is the
                // list size, not the number of edges.
                processedCount++;

                // Skip non-edge geometry like nodes
                if (_geometryBase[ i ] is not EdgeWrapperBase edge)
                {
                    continue;
                }
                
                currentEdge = edge;
                
                // Update progress less frequently
                if (i % PROGRESS_UPDATE_FREQUENCY == 0 || i == _geometryBase.Count - 1)
                {
                    var progressMessage =
                        $"Assigning attributes: {i + 1} of {_geometryBase.Count} complete ({Math.Round((double)(i + 1) / _geometryBase.Count * 100)}%)";

                    OnProcessingProgressed(progressMessage);
                }

                // Calls Complete on the transaction before returning, just as a full run does at
                // its end.
                if (_cancel)
                {
                    OnProcessingEnded();
                    transaction.Complete();
                    return;
                }

                // A failure on one edge is counted and logged, and the loop goes on to the next
                // edge.
                try
                {
                    // Assign attributes to the polyline that represents this edge
                    edge.Attributes.SetDxData();
                    successCount++;

                    // Log less frequently to improve performance
                    if (successCount % LOG_FREQUENCY == 0)
                    {
                        logMessages.AppendLine($"Assigned attributes to {successCount} lines");
                        GradingFeatureLinesLogger.Debug(logMessages.ToString());
                        logMessages.Clear();
                    }
                }
                catch (Exception ex)
                {
                    errorCount++;
                    logMessages.AppendLine($"Error assigning attributes to line {edge.ObjectId.Handle.Value}: {ex.Message}");

                    // LOG_FREQUENCY / 2 is 50, so error lines are flushed every 50 errors; smaller
                    // batches wait for the flush after the loop.
                    if (errorCount % ( LOG_FREQUENCY / 2 ) == 0)
                    {
                        GradingFeatureLinesLogger.Debug(logMessages.ToString());
                        logMessages.Clear();
                    }
                }
            }

            // Flush any remaining log messages
            if (logMessages.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(logMessages.ToString());
                logMessages.Clear();
            }

            logMessages.AppendLine($"\nAttribute assignment complete: {successCount} of {processedCount} successful");
            logMessages.AppendLine($"Encountered {errorCount} errors during processing\n");

            GradingFeatureLinesLogger.Debug(logMessages.ToString());
            transaction.Complete();
        }
        catch (Exception e)
        {
            // Reached only for failures outside the per-edge handler, such as starting the
            // transaction; currentEdge is the last edge reached, or null if none was.
            logMessages.AppendLine($"\nFailed assigning attributes: {e.Message} - {currentEdge?.ObjectId.Handle}\n");
            GradingFeatureLinesLogger.Debug(logMessages.ToString());
            OnProcessingEnded();
        }
        finally { OnProcessingEnded(); }
    }

    #endregion
}
