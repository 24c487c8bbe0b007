/*
 * Labels edges whose split operation was marked invalid, placing a leader label near each failed
 * line or, failing that, highlighting the edge itself. Only valid edges that are not fully
 * enclosed are checked, all inside one document transaction, with progress reported by edge index
 * and cancellation honoured before each edge. For each invalid split the midpoint of the actual
 * curve is preferred; if reading the curve throws, the midpoint of the edge's start and end nodes
 * is used instead. The created label's handle is written back onto the edge's split result so the
 * flag can be found later. Debug logging is buffered in a StringBuilder and flushed in batches,
 * with a summary at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Error handler for processing split validation errors
    /// </summary>
    public class SplitErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Splits;

        public SplitErrorHandler(
            Editor editor,
            LayerManager layerManager,
            LabelManager labelManager,
            List<GeometryWrapperBase> geometryBase,
            bool displayFlags) : base(editor, layerManager, labelManager, geometryBase, displayFlags)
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
            // The shared format string has the process type name substituted in to build the start
            // message.
            string addingMessage = string.Format((string)_addingMessage.Clone(), ProcessType.Splits.ToString());

            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int linesProcessed = 0;
            int invalidSplitsFound = 0;
            int errorsEncountered = 0;
            StringBuilder log = new StringBuilder();

            // Collect the edges to check for invalid splits
            var totalEdges = _geometryBase.OfType<EdgeWrapperBase>().Where(edge => edge.IsValid && !edge.FullyEnclosed).ToList();
            OnProcessingStarted(addingMessage, totalEdges.Count, true);

            log.AppendLine($"\nStarting splits validation for {totalEdges.Count} lines");
            GradingFeatureLinesLogger.Debug(log.ToString());
            log.Clear();

            EdgeWrapperBase currentEdge = null;

            try
            {
                using (var tr = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddSplitLabelsAction"))
                {
                    for(int i = 0; i < totalEdges.Count; i++)
                    {
                        // The counter is raised before the cancel check, so a cancelled run counts
                        // the edge it stopped on.
                        linesProcessed++;
                        string htmlErrors = string.Empty;
                        string layerName = string.Empty;
                        Autodesk.AutoCAD.Colors.Color layerColor = new Autodesk.AutoCAD.Colors.Color();

                        var edgeWrapper = totalEdges[i] as EdgeWrapperBase;
                        if (edgeWrapper == null) continue;

                        if (_cancel)
                        {
                            // Completing the transaction on cancel keeps the labels created for
                            // earlier edges.
                            OnProcessingEnded();
                            tr.Complete();
                            return;
                        }

                        // Kept outside the loop so the outer catch can report which edge was being
                        // processed when a failure escaped.
                        currentEdge = edgeWrapper;

                        // Report progress every few edges
                        if (i % 15 == 0 || i == totalEdges.Count - 1)
                        {
                            // Progress uses the zero-based index, so it fires on the 1st, 16th,
                            // 31st edge and the last; with 40 edges the second message reads 16 of
                            // 40 complete (40%).
                            var message = $"Validating splits: {i + 1} of {totalEdges.Count} complete ({Math.Round((double)(i + 1) / totalEdges.Count * 100)}%)";
                            OnProcessingProgressed(message);
                        }

                        try
                        {
                            // A null Attributes or SplitResult throws here and is handled by the
                            // per-edge catch below, not by the outer one.
                            if (edgeWrapper.Attributes.SplitResult.ActionResultType == ActionResultType.Invalid)
                            {
                                invalidSplitsFound++;
                                htmlErrors = $"Failed Splits for: {edgeWrapper.ObjectId.Handle.Value}";
                                layerName = LayerManager.InvalidSplitLayerName;
                                layerColor = LayerManager.InvalidSplitLayerColor;

                                // Get edge midpoint for placing the error label
                                Point3dWrapper labelLocation = null;
                                try
                                {
                                    // This reads the transaction opened by the enclosing using
                                    // block, so the curve is opened inside the same pass.
                                    var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                                    if (transaction != null)
                                    {
                                        // Try to open the actual curve for read
                                        var curve = transaction.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                                        // If there is no transaction or the object is not a curve,
                                        // no exception is thrown, the node fallback is not tried,
                                        // and the edge goes to highlighting.
                                        if (curve != null)
                                        {
                                            // Calculate midpoint
                                            Point3d midPoint = MidPoint.GetMidpointByLength(curve);
                                            labelLocation = new Point3dWrapper(midPoint.X, midPoint.Y, midPoint.Z);
                                        }
                                    }
                                }
                                catch
                                {
                                    // Fallback to edge nodes if we couldn't get the curve
                                    if (edgeWrapper?.StartNode?.OriginalPosition != null &&
                                        edgeWrapper?.EndNode?.OriginalPosition != null)
                                    {
                                        // Only reached when reading the curve threw; e.g. nodes at
                                        // (0,0,10) and (4,2,12) give a label point of (2,1,11).
                                        var startPoint = edgeWrapper.StartNode.OriginalPosition;
                                        var endPoint = edgeWrapper.EndNode.OriginalPosition;

                                        // Use simple average for midpoint
                                        labelLocation = new Point3dWrapper(
                                            (startPoint.X + endPoint.X) / 2,
                                            (startPoint.Y + endPoint.Y) / 2,
                                            (startPoint.Z + endPoint.Z) / 2);
                                    }
                                }

                                // If we found an approximate location, create a text leader label
                                if (labelLocation != null)
                                {
                                    var opResult = new OperationResult(ProcessType.Splits)
                                    {
                                        ActionResultType = ActionResultType.Invalid,
                                        HandleId = edgeWrapper.HandleId,
                                        Value = "Failed to split line"
                                    };

                                    // The label text sits 0.3 units up and right of the anchor
                                    // point in plan at the same elevation, with the leader
                                    // pointing back to the anchor.
                                    _labelManager.CreateLeaderLabel(
                                        opResult,
                                        labelLocation,
                                        new Point3dWrapper(labelLocation.X + 0.3, labelLocation.Y + 0.3, labelLocation.Z),
                                        layerName,
                                        layerColor,
                                        out ObjectId textId,
                                        linkedHandle: edgeWrapper.ObjectId,
                                        processType: ProcessType.Splits);

                                    // The text handle is stored on both the local result and the
                                    // edge's split result; only the edge copy persists past this
                                    // iteration.
                                    opResult.FlagHandleId = textId.Handle.ToString();
                                    edgeWrapper.Attributes.SplitResult.FlagHandleId = textId.Handle.ToString();
                                }
                                else
                                {
                                    // Fall back to highlighting if we couldn't determine a location
                                    string flagHandle;
                                    // The highlight path returns its own flag handle, which is
                                    // stored in the same place as the leader label's handle.
                                    HandleHighlightEdgeError(edgeWrapper.ObjectId, layerName, layerColor, htmlErrors, out flagHandle, ProcessType.Splits);
                                    edgeWrapper.Attributes.SplitResult.FlagHandleId = flagHandle;
                                }

                                // Store the handle in the split's attributes
                                edgeWrapper.Attributes.SplitResult.HandleId = edgeWrapper.HandleId;

                                // Only every 100th invalid split is logged by handle, keeping the
                                // debug log short on large drawings.
                                if (invalidSplitsFound % 100 == 0)
                                {
                                    log.AppendLine($"Invalid split found: {edgeWrapper.ObjectId.Handle.Value}");
                                    GradingFeatureLinesLogger.Debug(log.ToString());
                                    log.Clear();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errorsEncountered++;
                            log.AppendLine($"Error processing split for line {edgeWrapper.ObjectId.Handle.Value}: {ex.Message}");

                            if (errorsEncountered % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(log.ToString());
                                log.Clear();
                            }
                        }
                    }

                    // Final log update
                    if (log.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(log.ToString());
                        log.Clear();
                    }

                    // The summary is written after the buffered lines are flushed, so it appears
                    // last in the log.
                    log.AppendLine($"\nSplit validation complete: {linesProcessed} lines processed");
                    log.AppendLine($"Found {invalidSplitsFound} invalid splits");
                    log.AppendLine($"Encountered {errorsEncountered} errors during processing\n");
                    GradingFeatureLinesLogger.Debug(log.ToString());

                    // Complete is reached only when the loop finishes without an exception
                    // escaping to the outer catch.
                    tr.Complete();
                }
            }
            catch (Exception ex)
            {
                // The handle of the last edge reached is included so a failure that escaped the
                // loop can be traced to its line.
                log.AppendLine($"\nFailed checking for split errors: {ex.Message} - {currentEdge?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(log.ToString());
                OnProcessingEnded();
            }
            finally
            {
                OnProcessingEnded();
            }
        }
    }
}
