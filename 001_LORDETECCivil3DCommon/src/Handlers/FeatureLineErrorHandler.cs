/*
 * Marks in the drawing each open lot-line edge whose feature-line result is not Valid. Execute
 * runs one pass over the valid, not fully enclosed edges inside a single transaction context. Each
 * failed edge gets a leader label near the midpoint of its curve, or a highlight when no point can
 * be found, and its result is then updated and synced. The static HandleException records a
 * feature-line creation error on an edge as an Invalid result, which this pass then flags.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Interfaces;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handles feature‑line validation and error labelling for lot lines
    /// </summary>
    public class FeatureLineErrorHandler : BaseErrorHandler
    {
        /// <summary>Process type served by this handler</summary>
        public override ProcessType ProcessType => ProcessType.FeatureLines;

        /// <summary>
        /// Initializes a new instance of the FeatureLineErrorHandler
        /// </summary>
        public FeatureLineErrorHandler(
            Editor editor,
            LayerManager layerManager,
            LabelManager labelManager,
            List<GeometryWrapperBase> geometryBase,
            bool displayFlags) : base(editor, layerManager,
                   labelManager, geometryBase, displayFlags)
        {
        }

        /// <summary>Run the validation pass</summary>
        public override void Execute()
        {
            // All work happens in AddFeatureLineLabelsAction.
            AddFeatureLineLabelsAction();
        }

        /// <summary>Determines if the handler has any geometry to process</summary>
        public override bool CanRun()
        {
            // Checks only that the list is non-empty; edges are filtered later.
            return _geometryBase.Any();
        }

        /// <summary>
        /// Executes feature line validation for all valid geometry wrappers
        /// </summary>
        private void AddFeatureLineLabelsAction()
        {
            var processMessage = string.Format((string)_addingMessage.Clone(), 
                                               ProcessType.FeatureLines.ToString());

            // Ends the pass without starting it when the handler cannot run or was cancelled.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int totalFeatureLinesProcessed = 0;
            int totalErrorsFound = 0;
            int totalProcessingErrors = 0;
            var logEntry = new System.Text.StringBuilder();

            // Same filter as the extension pass: valid edges that are not fully enclosed.
            var lotLine = _geometryBase
                            .OfType<EdgeWrapperBase>()
                            .Where(edge => edge.IsValid && !edge.FullyEnclosed)
                            .ToList();

            OnProcessingStarted(processMessage, lotLine.Count, true);

            logEntry.AppendLine(string.Format("\nStarting feature line validation for {0} lines",
                                              lotLine.Count));
            GradingFeatureLinesLogger.Debug(logEntry.ToString());
            logEntry.Clear();

            EdgeWrapperBase currentEdge = null;
            try
            {
                // One context covers the whole loop, and label creation happens inside it.
                using (var doc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument,
                                                  nameof(AddFeatureLineLabelsAction)))
                {
                    for (int i = 0; i < lotLine.Count; i++)
                    {
                        totalFeatureLinesProcessed++;

                        string nodeId = string.Empty;
                        string layerName = string.Empty;
                        var layerColor = new Color();

                        if (lotLine[i] is EdgeWrapperBase edge)
                        {
                            currentEdge = edge;
                            // Progress formatting and its reporting interval are left to
                            // GradingProcessLogHelpers.LogProgress, which receives the shared log
                            // builder and the progress callback.
                            GradingProcessLogHelpers.LogProgress(
                                "feature line validation",
                                i,
                                lotLine.Count,
                                " line",
                                logEntry,
                                OnProcessingProgressed);

                            // Cancelling completes the outer context and returns, and the finally
                            // block still runs.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                doc.Complete();
                                return;
                            }

                            try
                            {
                                // Any result other than Valid, including None, is treated as a
                                // failure.
                                if (edge.Attributes.FeatureLineResult.ActionResultType ==
                                    Types.ActionResultType.Valid)
                                    continue;

                                totalErrorsFound++;

                                nodeId =
                                    string.Format("Failed Feature line for: {0}",
                                    edge.ObjectId.Handle.Value);

                                // Failures are drawn on the invalid feature-line layer, using its
                                // colour from LayerManager.
                                layerName = LayerManager.InvalidFeatureLineLayerName;
                                layerColor = LayerManager.InvalidFeatureLineLayerColor;

                                // ---- try to locate a 2‑D midpoint from the real entity first ----
                                Point3dWrapper middlePoint = null;
                                try
                                {
                                    // A nested context is opened just to read the edge entity, and
                                    // the read goes through the top transaction.
                                    using var tr = TransactionContext.StartTransaction(DocumentManager.ActiveDocument,
                                                   nameof(AddFeatureLineLabelsAction));
                                    Transaction db = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

                                    if (db != null)
                                    {
                                        // If the entity is not a Curve, or there is no top
                                        // transaction, middlePoint stays null and the edge is
                                        // highlighted instead; the endpoint average below is used
                                        // only when an exception is thrown.
                                        if (db.GetObject(edge.ObjectId,
                                                         OpenMode.ForRead) is Curve curve)
                                        {
                                            var Point2d = MidPoint.GetMidpointByLength(curve);
                                            middlePoint = new Point3dWrapper(Point2d.X, Point2d.Y, Point2d.Z);
                                        }
                                    }
                                    tr.Complete();
                                }
                                catch
                                {
                                    // fallback to endpoint average if entity read fails
                                    if (edge?.StartNode?.OriginalPosition != null &&
                                        edge.EndNode?.OriginalPosition != null)
                                    {
                                        // Example: endpoints (0, 0, 10) and (20, 10, 12) give the
                                        // midpoint (10, 5, 11).
                                        var startPt = edge.StartNode.OriginalPosition;
                                        var endPt = edge.EndNode.OriginalPosition;
                                        middlePoint = new Point3dWrapper(
                                            (startPt.X + endPt.X) / 2.0,
                                            (startPt.Y + endPt.Y) / 2.0,
                                            (startPt.Z + endPt.Z) / 2.0);
                                    }
                                }

                                // ---- draw a label if we have coordinates, otherwise just highlight ----
                                if (middlePoint != null)
                                {
                                    // The label carries its own Invalid result with the edge's
                                    // handle and a fixed message; this object is not stored on the
                                    // edge.
                                    var result =
                                        new OperationResult(ProcessType.FeatureLines)
                                        {
                                            ActionResultType =
                                                Types.ActionResultType.Invalid,
                                            HandleId = edge.HandleId,
                                            Value = "Failed to create feature line"
                                        };
                                    
                                    // The leader runs from the midpoint to a point offset 0.3 in X
                                    // and Y at the same Z, so a midpoint of (10, 5, 11) gives a
                                    // leader end of (10.3, 5.3, 11).
                                    _labelManager.CreateLeaderLabel(
                                       result,
                                        middlePoint,
                                        new Point3dWrapper(middlePoint.X + .3,
                                                           middlePoint.Y + .3,
                                                           middlePoint.Z),
                                        layerName,
                                        layerColor,
                                        out var objectId,
                                        edge.ObjectId,
                                        ProcessType.FeatureLines);

                                    result.FlagHandleId = objectId.Handle.ToString();
                                    edge.Attributes.FeatureLineResult.FlagHandleId = objectId.Handle.ToString();
                                }
                                else
                                {
                                    // Without a point, the edge itself is highlighted on the
                                    // invalid feature-line layer, and the handle from the out
                                    // parameter becomes the flag.
                                    HandleHighlightEdgeError(
                                        edge.ObjectId,
                                        layerName,
                                        layerColor,
                                        nodeId,
                                        out var failedObjectId,
                                        ProcessType.FeatureLines);

                                    edge.Attributes.FeatureLineResult.FlagHandleId = failedObjectId;
                                }

                                // The result is tied to the edge and synced for FeatureLines, and
                                // then HandlerCleanupExecutor.SyncMissingProcessFlag is called
                                // with this edge and handler.
                                edge.Attributes.FeatureLineResult.HandleId = edge.HandleId;
                                edge.Attributes.SyncProcessResult(ProcessType.FeatureLines);
                                HandlerCleanupExecutor.SyncMissingProcessFlag(edge, this);

                                // Only every 100th invalid feature line is logged.
                                if (totalErrorsFound % 100 == 0)
                                {
                                    logEntry.AppendLine(string.Format("Invalid feature line found: {0}",
                                                        edge.ObjectId.Handle.Value));
                                    GradingFeatureLinesLogger.Debug(logEntry.ToString());
                                    logEntry.Clear();
                                }
                            }
                            catch (Exception ex)
                            {
                                // keep the batch running even if one edge fails
                                totalProcessingErrors++;
                                // Unlike the extension pass, the failing edge's result is left as
                                // it was; only the count and the log change.
                                logEntry.AppendLine(string.Format("Error processing feature line {0}: {1}",
                                                    edge.ObjectId.Handle.Value,
                                                    ex.Message));

                                // Buffered error lines are flushed every 50 errors, and the rest
                                // after the loop.
                                if (totalProcessingErrors % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(logEntry.ToString());
                                    logEntry.Clear();
                                }
                            }
                        }
                    }

                    if (logEntry.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(logEntry.ToString());
                        logEntry.Clear();
                    }

                    logEntry.AppendLine(string.Format("\nFeature line validation complete: {0} lines processed",
                        totalFeatureLinesProcessed));
                    logEntry.AppendLine(string.Format("Found {0} invalid feature lines", totalErrorsFound));
                    logEntry.AppendLine(string.Format("Encountered {0} errors during processing\n",
                                                    totalProcessingErrors));
                    GradingFeatureLinesLogger.Debug(logEntry.ToString());

                    // Reached only when the loop was not cancelled.
                    doc.Complete();
                }
            }
            catch (Exception ex)
            {
                // Logs the error together with the handle of the last edge reached, if any.
                logEntry.AppendLine(string.Format("\nFailed checking for errors: {0} - {1}\n",
                    ex.Message, currentEdge?.ObjectId.Handle));
                GradingFeatureLinesLogger.Debug(logEntry.ToString());
                OnProcessingEnded();
            }
            finally
            {
                // Runs on every exit from the try, including the cancel return.
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// Handles specific feature line creation exceptions and logs appropriate messages
        /// </summary>
        /// <param name="ex">The exception that was thrown during feature line creation</param>
        /// <param name="editor">Autocad editor</param>
        /// <param name="lotLine">The edge wrapper representing the lot line</param>
        public static void HandleException(
            Exception ex,
            Editor editor,
            EdgeWrapperBase lotLine)
        {
            // Two known messages, eNotNewlyCreated and the duplicated name, are not logged at all.
            // The non-planar message gets a hint to flatten or draw the curve by hand, and any
            // other message is logged as a general creation error. Matching is on the exact
            // message text, so a reworded message falls into the general case.
            if (ex.Message != "eNotNewlyCreated" &&
                ex.Message != "The feature line name is duplicated." &&
                ex.Message != "The entity isn't planar to the World Coordinate System and can't be converted.")
            {
                GradingFeatureLinesLogger.Debug("\nError creating Feature Line: "
                                                + ex.Message + "\n");
            }
            else if (ex.Message == "The entity isn't planar to the World Coordinate System and can't be converted.")
            {
                GradingFeatureLinesLogger.Debug(
                    string.Format("\nTry flattening manually the curve or draw manually the feature line of curve: {0} - {1}\n",
                    lotLine.ObjectId.Handle, ex.Message));
            }

            // Whatever the message, the edge's feature-line result becomes Invalid with the
            // message as its Value, so AddFeatureLineLabelsAction flags this edge the next time it
            // runs.
            lotLine.Attributes.FeatureLineResult.ActionResultType =
                Types.ActionResultType.Invalid;
            lotLine.Attributes.FeatureLineResult.Value = ex.Message;
        }
    }
}
