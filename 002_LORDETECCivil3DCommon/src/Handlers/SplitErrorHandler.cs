/*
 * Marks each edge whose split result is Invalid, using a leader label on the invalid-split layer
 * or a highlight when no label position can be found. The resulting flag handle is recorded on the
 * edge's SplitResult. Only edges that are valid and not fully enclosed are checked, all inside one
 * transaction on the active document. Log output is batched in a StringBuilder and flushed at set
 * counts and at the end. The edge being handled is kept so that a failure outside the per-edge
 * catch can name it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers;

public class SplitErrorHandler : BaseErrorHandler
{
    public override ProcessType ProcessType => ProcessType.Splits;

    public SplitErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
        : base(editor, layerManager, labelManager, geometryBase, displayFlags)
    {
    }

    public override void Execute()
    {
        AddSplitLabelsAction();
    }

    public override bool CanRun()
    {
        return _geometryBase.Any();
    }

    private void AddSplitLabelsAction()
    {
        var addingMessage = (string)_addingMessage.Clone();
        string message = string.Format(addingMessage, ProcessType.Splits.ToString());

        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        int numberOfChecks = 0;
        int invalidSplitCount = 0;
        int errorCount = 0;
        var logBuffer = new StringBuilder();

        // This filtered count drives both the progress total and the percentage, and edges left
        // out here are never checked or counted.
        var validEdges = _geometryBase
            .OfType<EdgeWrapperBase>()
            .Where(edge => edge.IsValid && !edge.FullyEnclosed)
            .ToList();

        // Starts the meter with stopping allowed, sized to the filtered edge count rather than the
        // full geometry list.
        OnProcessingStarted(message, validEdges.Count, true);
        logBuffer.AppendLine($"\nStarting splits validation for {validEdges.Count} lines");
        GradingFeatureLinesLogger.Debug(logBuffer.ToString());
        logBuffer.Clear();

        // Declared outside the transaction so the outer catch can report which edge was in
        // progress.
        EdgeWrapperBase currentEdge = null;
        try
        {
            using (var transaction = TransactionContext.StartTransaction(
                DocumentManager.ActiveDocument,
                nameof(AddSplitLabelsAction)))
            {
                for (int i = 0; i < validEdges.Count; i++)
                {
                    numberOfChecks++;
                    string labelText = string.Empty;
                    string layerName = string.Empty;
                    Color color = new Color();

                    if (validEdges[i] is not EdgeWrapperBase edgeWrapper)
                    {
                        continue;
                    }

                    // Cancelling completes the transaction, which keeps labels drawn so far, and
                    // skips the summary log.
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        transaction.Complete();
                        return;
                    }

                    currentEdge = edgeWrapper;

                    // Uses the zero-based index. With 30 edges it reports at i = 0, 15 and 29, as
                    // "1 of 30 (3%)", "16 of 30 (53%)" and "30 of 30 (100%)".
                    if (i % 15 == 0 || i == validEdges.Count - 1)
                    {
                        string progressMessage = $"Validating splits: {i + 1} of {validEdges.Count} complete ({Math.Round((double)(i + 1) / validEdges.Count * 100)}%)";
                        OnProcessingProgressed(progressMessage);
                    }

                    try
                    {
                        if (edgeWrapper.Attributes.SplitResult.ActionResultType == ActionResultType.Invalid)
                        {
                            invalidSplitCount++;
                            labelText = $"Failed Splits for: {edgeWrapper.ObjectId.Handle.Value}";
                            layerName = LayerManager.InvalidSplitLayerName;
                            color = LayerManager.InvalidSplitLayerColor;

                            Point3dWrapper labelPosition = null;

                            // The preferred position is the midpoint by length along the curve,
                            // read through the current top transaction.
                            try
                            {
                                var activeTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                                if (activeTransaction != null)
                                {
                                    var curve = activeTransaction.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                                    if (curve != null)
                                    {
                                        var midpoint = MidPoint.GetMidpointByLength(curve);
                                        labelPosition = new Point3dWrapper(midpoint.X, midpoint.Y, midpoint.Z);
                                    }
                                }
                            }
                            catch
                            {
                                // This fallback runs only when reading the curve throws. It uses
                                // the straight-line midpoint of the start and end node positions,
                                // so (0,0,0) and (10,4,2) give (5,2,1). A non-curve object comes
                                // back as null without throwing and leaves no position at all.
                                if (edgeWrapper?.StartNode?.OriginalPosition != null && edgeWrapper?.EndNode?.OriginalPosition != null)
                                {
                                    var startPoint = edgeWrapper.StartNode.OriginalPosition;
                                    var endPoint = edgeWrapper.EndNode.OriginalPosition;
                                    labelPosition = new Point3dWrapper(
                                        (startPoint.X + endPoint.X) / 2.0,
                                        (startPoint.Y + endPoint.Y) / 2.0,
                                        (startPoint.Z + endPoint.Z) / 2.0
                                    );
                                }
                            }

                            // When a position exists, a leader is drawn from it to a point 0.3
                            // units further along X and Y. Without a position, the edge is
                            // highlighted instead.
                            if (labelPosition != null)
                            {
                                OperationResult result = new OperationResult(ProcessType.Splits)
                                {
                                    ActionResultType = ActionResultType.Invalid,
                                    HandleId = edgeWrapper.HandleId,
                                    Value = "Failed to split line"
                                };

                                _labelManager.CreateLeaderLabel<OperationResult>(result,
                                    labelPosition,
                                    new Point3dWrapper(labelPosition.X + 0.3, labelPosition.Y + 0.3, labelPosition.Z),
                                    layerName, color, out ObjectId dbResult, edgeWrapper.ObjectId, ProcessType.Splits);

                                // The new label's handle is stored on both the result object and
                                // the edge's SplitResult so the flag can be found again.
                                result.FlagHandleId = dbResult.Handle.ToString();
                                edgeWrapper.Attributes.SplitResult.FlagHandleId = dbResult.Handle.ToString();
                            }
                            else
                            {
                                HandleHighlightEdgeError(edgeWrapper.ObjectId, layerName, color,
                                    labelText, out string flagHandleId, ProcessType.Splits);

                                edgeWrapper.Attributes.SplitResult.FlagHandleId = flagHandleId;
                            }

                            // Set in both branches so the split result points back to its own
                            // edge.
                            edgeWrapper.Attributes.SplitResult.HandleId = edgeWrapper.HandleId;

                            // Only every 100th invalid split (100, 200, ...) is logged one by one;
                            // the rest appear only in the summary count.
                            if (invalidSplitCount % 100 == 0)
                            {
                                logBuffer.AppendLine($"Invalid split found: {edgeWrapper.ObjectId.Handle.Value}");
                                GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                                logBuffer.Clear();
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        errorCount++;
                        logBuffer.AppendLine($"Error processing split for line {edgeWrapper.ObjectId.Handle.Value}: {ex.Message}");

                        // Error lines build up and are flushed every 50 errors, and whatever
                        // remains is flushed after the loop.
                        if (errorCount % 50 == 0)
                        {
                            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                            logBuffer.Clear();
                        }
                    }
                }

                if (logBuffer.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                    logBuffer.Clear();
                }

                logBuffer.AppendLine($"\nSplit validation complete: {numberOfChecks} lines processed");
                logBuffer.AppendLine($"Found {invalidSplitCount} invalid splits");
                logBuffer.AppendLine($"Encountered {errorCount} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logBuffer.ToString());

                transaction.Complete();
            }
        }
        catch (System.Exception ex)
        {
            // Reached for failures outside the per-edge catch, such as starting the transaction.
            // The transaction is not completed on this path.
            logBuffer.AppendLine($"\nFailed checking for split errors: {ex.Message} - {currentEdge?.ObjectId.Handle}\n");
            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
            OnProcessingEnded();
        }
        finally
        {
            OnProcessingEnded();
        }
    }
}
