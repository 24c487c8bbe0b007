/*
 * Validates feature lines and marks each invalid one in the drawing. Execute runs a single pass
 * over the wrapped edges that are valid and not fully enclosed, raising the started, progressed
 * and ended events around it. For each edge whose feature line result is Invalid, the pass places
 * a leader label at the curve midpoint, falls back to the midpoint between the edge's nodes, or
 * otherwise highlights the whole edge. The flag's handle is written back onto the edge's result.
 * The static HandleException is what sets that Invalid state when feature line creation throws, so
 * it has to run before this pass for those edges to be flagged.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class FeatureLineErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.FeatureLines;

        public FeatureLineErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags) 
            : base(editor, layerManager, labelManager, geometryBase, displayFlags) { }

        public override void Execute()
        {
            AddFeatureLineLabelsAction();
        }

        public override bool CanRun()
        {
            // Checks the unfiltered list, so this can be true even when the filter in
            // AddFeatureLineLabelsAction leaves nothing to process.
            return _geometryBase.Any();
        }

        /// <summary>
        /// Progress for the item at index (zero-based) of count: its one-based number and the
        /// whole percentage done, every PROGRESS_UPDATE_FREQUENCY items and for the last one;
        /// null for the items in between.
        /// </summary>
        private static (int originalIndex, int percentage)? GetProcessProgress(int index, int count)
        {
            int number = index + 1;
            // Integer division truncates the percentage, so item 1 of 3 reports 33. The last item
            // always reports 100 because number equals count. A count of zero or less returns null
            // before the division can run.
            if (count <= 0 || (number % PROGRESS_UPDATE_FREQUENCY != 0 && number != count))
            {
                return null;
            }

            return (number, number * 100 / count);
        }

        private void AddFeatureLineLabelsAction()
        {
            // The message template is filled with the process type's name to form the text shown
            // when processing starts.
            string initialMessage = (string)_addingMessage.Clone();
            string progressMessage = string.Format(initialMessage, ProcessType.FeatureLines.ToString());
            
            // When the run is not allowed or was already cancelled, only the ended event is
            // raised, without a matching started event.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int countForValidations = 0;
            int erroredFeatureLines = 0;
            int errors = 0;
            StringBuilder logBuffer = new StringBuilder();

            // Edges that are invalid or fully enclosed are skipped entirely. The progress total,
            // the log counts and the loop all use this filtered count rather than the full
            // geometry list.
            List<EdgeWrapperBase> geometryBase = _geometryBase.OfType<EdgeWrapperBase>().Where(edge => edge.IsValid && !edge.FullyEnclosed).ToList();
            OnProcessingStarted(progressMessage, geometryBase.Count, canStop: true);

            logBuffer.AppendLine($"\nStarting feature line validation for {geometryBase.Count} lines");
            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
            logBuffer.Clear();

            EdgeWrapperBase? currentProcessing = null;
            try
            {
                // One outer transaction spans the whole loop. It is completed on cancel and after
                // the last edge, but the code does not call Complete when an exception escapes the
                // loop.
                using (TransactionContext transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument))
                {
                    for (int i = 0; i < geometryBase.Count; i++)
                    {
                        countForValidations++;
                        string textNotValid = string.Empty;
                        string layerNotValids = string.Empty;
                        Color colorNotValid = new Color();

                        if (geometryBase[i] is EdgeWrapperBase basicWrapper)
                        {
                            // This edge is remembered so the outer catch can log the handle of the
                            // edge that was being processed when the failure happened.
                            currentProcessing = basicWrapper;
                            
                            (int originalIndex, int percentage)? progressInfo = GetProcessProgress(i, geometryBase.Count);
                            if (progressInfo is not null)
                            {
                                string message = $"Validating feature lines: {progressInfo.Value.originalIndex} of {geometryBase.Count} complete ({progressInfo.Value.percentage}%)";
                                OnProcessingProgressed(message);
                            }

                            // Cancellation is checked once per edge, after its progress report.
                            // Edges already labelled stay in the committed transaction, and the
                            // finally block still runs after this return.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                transaction.Complete();
                                return;
                            }
                            
                            try
                            {
                                // Only results already marked Invalid, for example by
                                // HandleException, get a marker. Valid or unset results pass
                                // through untouched.
                                if (basicWrapper.Attributes.FeatureLineResult.ActionResultType == ActionResultType.Invalid)
                                {
                                    erroredFeatureLines++;
                                    textNotValid = @$"Failed Feature line for: {basicWrapper.ObjectId.Handle.Value}";
                                    layerNotValids = LayerManager.InvalidFeatureLineLayerName;
                                    colorNotValid = LayerManager.InvalidFeatureLineLayerColor;
                                    
                                    // Try to find midpoint of the edge
                                    Point3dWrapper? errorLocation = null;
                                    try
                                    {
                                        // A nested transaction is opened, and the curve is read
                                        // through the database's current top transaction. If the
                                        // object is not a Curve, errorLocation stays null and the
                                        // edge is highlighted instead, because the node fallback
                                        // below runs only when an exception is thrown.
                                        using (var tr = TransactionContext.StartTransaction(DocumentManager.ActiveDocument))
                                        {
                                            var dbTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                                            if (dbTransaction is not null)
                                            {
                                                // Try to get the curve and calculate midpoint
                                                if (dbTransaction.GetObject(basicWrapper.ObjectId, OpenMode.ForRead) is Curve curve)
                                                {
                                                    Point3d midPoint = MidPoint.GetMidpointByLength(curve);
                                                    errorLocation = new Point3dWrapper(midPoint.X, midPoint.Y, midPoint.Z);
                                                }
                                            }
                                            tr.Complete();
                                        }
                                    }
                                    catch 
                                    {
                                        // If can't get curve midpoint, try using nodes
                                        if (basicWrapper?.StartNode?.OriginalPosition is not null && 
                                            basicWrapper?.EndNode?.OriginalPosition is not null)
                                        {
                                            // The fallback location is the plain average of the
                                            // two node positions. For example, start (0,0,0) and
                                            // end (10,4,2) give (5,2,1).
                                            Point3dWrapper start = basicWrapper.StartNode.OriginalPosition;
                                            Point3dWrapper end = basicWrapper.EndNode.OriginalPosition;
                                            errorLocation = new Point3dWrapper(
                                                (start.X + end.X) / 2,
                                                (start.Y + end.Y) / 2,
                                                (start.Z + end.Z) / 2);
                                        }
                                    }

                                    if (errorLocation is not null)
                                    {
                                        OperationResult errorResult = new OperationResult(ProcessType.FeatureLines)
                                        {
                                            ActionResultType = ActionResultType.Invalid,
                                            HandleId = basicWrapper.HandleId,
                                            Value = "Failed to create feature line",
                                        };
                                        
                                        // The label's second point is offset by 0.3 in X and Y at
                                        // the same Z, so an error at (100,50,10) gets its second
                                        // point at (100.3,50.3,10). The new label is associated
                                        // with the edge's ObjectId.
                                        _labelManager.CreateLeaderLabel(errorResult, 
                                                                 errorLocation,
                                                                 new Point3dWrapper(errorLocation.X + 0.3, 
                                                                                  errorLocation.Y + 0.3, 
                                                                                  errorLocation.Z), 
                                                                 layerNotValids, 
                                                                 colorNotValid, 
                                                                 out ObjectId errorId,
                                                                 associatedEdgeId: basicWrapper.ObjectId);
                                        errorResult.FlagHandleId = errorId.Handle.ToString();
                                        // The flag handle is stored on both the transient
                                        // errorResult and the edge's persistent result, so later
                                        // steps can find the label from the edge.
                                        basicWrapper.Attributes.FeatureLineResult.FlagHandleId = errorId.Handle.ToString();
                                    }
                                    else
                                    {
                                        // If we couldn't find a position for the error marker, just highlight the edge
                                        HandleHighlightEdgeError(basicWrapper.ObjectId, layerNotValids, colorNotValid, textNotValid, out string flagHandleId, ProcessType.FeatureLines);
                                        basicWrapper.Attributes.FeatureLineResult.FlagHandleId = flagHandleId;
                                    }   
                                    
                                    // This is set in both branches, so every flagged result
                                    // carries the handle of its edge.
                                    basicWrapper.Attributes.FeatureLineResult.HandleId = basicWrapper.HandleId;

                                    // To keep the log short, only every hundredth invalid line
                                    // (the 100th, 200th and so on) is written.
                                    if (erroredFeatureLines % 100 == 0)
                                    {
                                        logBuffer.AppendLine($"Invalid feature line found: {basicWrapper.ObjectId.Handle.Value}");
                                        GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                                        logBuffer.Clear();
                                    }
                                }   
                            }
                            catch (Exception ex)
                            {
                                // A failure on one edge is counted and logged, and the loop moves
                                // on to the next edge. The buffer is flushed every 50 errors, and
                                // any remainder is flushed after the loop.
                                errors++;
                                logBuffer.AppendLine($"Error processing feature line {basicWrapper.ObjectId.Handle.Value}: {ex.Message}");
                                if (errors % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                                    logBuffer.Clear();
                                }
                            }
                        }
                    }

                    if (logBuffer.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                        logBuffer.Clear();
                    }

                    logBuffer.AppendLine($"\nFeature line validation complete: {countForValidations} lines processed");
                    logBuffer.AppendLine($"Found {erroredFeatureLines} invalid feature lines");
                    logBuffer.AppendLine($"Encountered {errors} errors during processing\n");
                    GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                    transaction.Complete();
                }
            }
            catch (Exception ex)
            {
                // This catches failures that escape the loop, such as a failure while opening the
                // outer transaction. currentProcessing is null if no edge was reached yet.
                logBuffer.AppendLine($"\nFailed checking for errors: {ex.Message} - {currentProcessing?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                OnProcessingEnded();
            }
            finally
            {
                OnProcessingEnded();
            }
        }

        public static void HandleException(Exception ex, Editor editor, EdgeWrapperBase lotLine)
        {
            // Messages are matched by exact text. A non-planar entity gets a specific hint, the
            // other two known messages are not logged, and any other message is logged as a
            // generic error.
            if (ex.Message != "eNotNewlyCreated" &&
                   ex.Message != "The feature line name is duplicated." &&
                   ex.Message != "The entity isn't planar to the World Coordinate System and can't be converted.")
            {
                GradingFeatureLinesLogger.Debug("\nError creating Feature Line: " + ex.Message + "\n");
            }
            else if (ex.Message == "The entity isn't planar to the World Coordinate System and can't be converted.")
            {
                GradingFeatureLinesLogger.Debug($"\nTry flattening manually the curve or draw manually the feature line of curve: {lotLine.ObjectId.Handle} - {ex.Message}\n");
            }

            // Whatever the message, the edge is marked Invalid and keeps the message as its value,
            // which is what the label pass later checks.
            lotLine.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
            lotLine.Attributes.FeatureLineResult.Value = ex.Message;
        }
    }
}
