/*
 * Checks the extension results of open lot-line edges and marks in the drawing each edge whose
 * extension failed at an endpoint that has no elevation to fall back on. Execute runs one pass. It
 * keeps the valid edges that are not fully enclosed, walks them inside a single transaction
 * context, and reads the extension and elevation results stored on each edge's attributes. An
 * endpoint counts as missing only when its extension is Invalid and no resolved elevation comes
 * from its elevation result, its node or its feature line. Missing endpoints get square labels on
 * the invalid-extend layer. Edges with nothing missing are set to Valid, and in the normal path
 * each changed result is followed by SyncProcessResult.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Interfaces;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Utils.Extensions;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handles extension validation and error reporting for lot lines and feature lines
    /// </summary>
    public class ExtensionErrorHandler : BaseErrorHandler
    {
        /// <summary>
        /// Gets the process type this handler is responsible for
        /// </summary>
        public override ProcessType ProcessType => ProcessType.Extensions;

        /// <summary>
        /// Initializes a new instance of the ExtensionErrorHandler
        /// </summary>
        /// <param name="editor">Autocad editor</param>
        /// <param name="layerManager">Layer manager instance</param>
        /// <param name="labelManager">Label manager instance</param>
        /// <param name="geometryBase">Collection of geometry wrappers to process</param>
        /// <param name="displayFlags">Whether to display visual flags for errors</param>
        public ExtensionErrorHandler(
            Editor editor,
            LayerManager layerManager,
            LabelManager labelManager,
            List<GeometryWrapperBase> geometryBase,
            bool displayFlags) : base(editor, layerManager, labelManager, geometryBase,
                displayFlags)
        {
        }
        /// <summary>
        /// Executes the extension error handling process
        /// </summary>
        public override void Execute()
        {
            // Execute does all its work in AddExtensionsLabelsAction, which checks the _canRun and
            // _cancel fields at its start.
            AddExtensionsLabelsAction();
        }

        /// <summary>
        /// Determines if the handler can run based on current state
        /// </summary>
        /// <returns>True if the handler can run, false otherwise</returns>
        public override bool CanRun()
        {
            // True as soon as the geometry list holds any wrapper of any kind, even if no edge
            // survives the filter in AddExtensionsLabelsAction; an empty filtered list just gives
            // a pass with zero iterations.
            return _geometryBase.Any();
        }

        /// <summary>
        /// Processes extensions for all valid geometry wrappers
        /// </summary>
        private void AddExtensionsLabelsAction()
        {
            // Builds the start message by filling the shared _addingMessage format with the
            // process name "Extensions".
            var processMessage = string.Format((string)_addingMessage.Clone(), 
                                              ProcessType.Extensions.ToString());

            // Leaving early still raises OnProcessingEnded, so listeners see the pass finish even
            // though OnProcessingStarted was never raised.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // Counters for the final summary: lines visited, edges flagged as invalid, and edges
            // whose processing threw.
            int totalFeatureLinesProcessed = 0;
            int totalErrorsFound = 0;
            int totalProcessingErrors = 0;
            // One builder is reused for all log output and cleared after each flush, so entries
            // are written in batches rather than one by one.
            var logEntry = new StringBuilder();

            // Only valid edges that are not fully enclosed are checked; other geometry types and
            // enclosed edges keep whatever extension result they already have.
            var lotLine =
                _geometryBase
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge.IsValid && !edge.FullyEnclosed)
                .ToList();

            // The total is the filtered count, so progress percentages are relative to the checked
            // edges, not to the whole geometry list.
            OnProcessingStarted(processMessage, lotLine.Count, true);

            logEntry.AppendLine(string.Format("\nStarting extension validation for {0} lines",
                lotLine.Count));
            GradingFeatureLinesLogger.Debug(logEntry.ToString());
            logEntry.Clear();

            // Declared outside the try so the outer catch can log and reset the edge that was
            // being processed when an unhandled exception escaped.
            EdgeWrapperBase currentEdge = null;
            try
            {
                // All label drawing and the feature-line reads in TryResolveEndpointElevationZ
                // happen while this context is open; that method reads the database's top
                // transaction and gives up if there is none.
                using (var doc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, 
                                              nameof(AddExtensionsLabelsAction)))
                {
                    for (int i = 0; i < lotLine.Count; i++)
                    {
                        totalFeatureLinesProcessed++;

                        string nodeId = string.Empty;
                        string layerName = string.Empty;
                        var layerColor = new Color();

                        // Always true after the OfType filter; the pattern only gives the item a
                        // typed name.
                        if (lotLine[i] is EdgeWrapperBase edge)
                        {
                            currentEdge = edge;

                            // Progress is reported at every 15th index and at the last one. For 30
                            // edges it fires at i = 0, 15 and 29, giving "1 of 30 complete (3%)",
                            // "16 of 30 complete (53%)" and "30 of 30 complete (100%)".
                            if (i % 15 == 0 || i == lotLine.Count - 1)
                            {
                                var progressMessage = string.Format(
                                    "Validating extensions: {0} of {1} complete ({2}%)",
                                    i + 1,
                                    lotLine.Count,
                                    Math.Round((double)(i + 1) / lotLine.Count * 100d));
                                OnProcessingProgressed(progressMessage);
                            }

                            // Cancellation is checked once per edge, before that edge is touched;
                            // the context is completed before returning, and the finally block
                            // below still runs on this return.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                doc.Complete();
                                return;
                            }

                            try
                            {
                                // Both results are expected as two-entry lists, with index 0 for
                                // the start endpoint and index 1 for the end; a null value,
                                // another type or fewer than two entries falls back to the
                                // placeholders below.
                                var extendValue =
                                    edge.Attributes.ExtendResult.Value
                                    as List<EdgeExtension>;
                                var elevationValue =
                                    edge.Attributes.ElevationResult.Value
                                    as List<EdgeElevation>;

                                // The placeholder extension has result type None, so it never
                                // counts as failed; the default EdgeElevation is still passed to
                                // EndpointHasUsableElevation, which can resolve the endpoint from
                                // the node or the feature line.
                                var startExtension = extendValue != null && extendValue.Count >= 2
                                    ? extendValue[0]
                                    : new EdgeExtension(null, double.NaN, null, ActionResultType.None);
                                var endExtension = extendValue != null && extendValue.Count >= 2
                                    ? extendValue[1]
                                    : new EdgeExtension(null, double.NaN, null, ActionResultType.None);
                                var startElevation = elevationValue != null && elevationValue.Count >= 2
                                    ? elevationValue[0]
                                    : new EdgeElevation();
                                var endElevation = elevationValue != null && elevationValue.Count >= 2
                                    ? elevationValue[1]
                                    : new EdgeElevation();

                                // An endpoint is missing only when its own extension is Invalid
                                // and no elevation can be found for it. Example: start extension
                                // Invalid with a resolved start node elevation, and end extension
                                // Valid, gives startMissing and endMissing both false.
                                bool startHasElevation = EndpointHasUsableElevation(edge, true, startElevation);
                                bool endHasElevation = EndpointHasUsableElevation(edge, false, endElevation);
                                bool startFailed = startExtension.ActionResultType == Types.ActionResultType.Invalid;
                                bool endFailed = endExtension.ActionResultType == Types.ActionResultType.Invalid;
                                bool startMissing = startFailed && !startHasElevation;
                                bool endMissing = endFailed && !endHasElevation;

                                // When the edge-level result is already Invalid, the endpoint
                                // flags decide whether it stays Invalid. Otherwise only an edge
                                // with a full two-entry extension list is re-evaluated, and an
                                // edge without one is left unchanged.
                                if (edge.Attributes.ExtendResult.ActionResultType ==
                                    Types.ActionResultType.Invalid)
                                {
                                    // Endpoints that already resolve an elevation are not failures.
                                    if (!startMissing && !endMissing && (startHasElevation || endHasElevation))
                                    {
                                        // Example: the edge is marked Invalid, its start extension
                                        // is Invalid but the start node has a resolved elevation,
                                        // and its end extension is None with no end elevation.
                                        // Nothing is missing and one end has an elevation, so the
                                        // edge becomes Valid and its error and flag are cleared
                                        // before moving on.
                                        edge.Attributes.ExtendResult.ActionResultType =
                                            Types.ActionResultType.Valid;
                                        edge.Attributes.ExtendResult.Error = null;
                                        edge.Attributes.ExtendResult.FlagHandleId = null;
                                        edge.Attributes.SyncProcessResult(ProcessType.Extensions);
                                        continue;
                                    }

                                    // Reached when an endpoint is missing, or when neither
                                    // endpoint has an elevation; in the second case no endpoint
                                    // label is drawn and the fallback point below is used instead.
                                    totalErrorsFound++;

                                    nodeId =
                                        string.Format("Failed Extender for: {0}",
                                        edge.ObjectId.Handle.Value);

                                    // The failure is drawn on the invalid-extend layer, using its
                                    // colour from LayerManager.
                                    layerName = LayerManager.InvalidExtendLayerName;
                                    layerColor = LayerManager.InvalidExtendLayerColor;

                                    string objectIds = null;

                                    // A label is drawn at each missing endpoint that has an
                                    // original position; ??= keeps the first handle, so when both
                                    // ends are labelled the flag records the start label.
                                    if (startMissing && edge.StartNode?.OriginalPosition != null)
                                    {
                                        _labelManager.DrawLabelSquareWithLayer(
                                           edge.StartNode.OriginalPosition,
                                           layerName,
                                           layerColor,
                                           out ObjectId startLabelId,
                                            edge.ObjectId,
                                            ProcessType.Extensions);

                                        objectIds ??= startLabelId.Handle.ToString();
                                    }

                                    if (endMissing && edge.EndNode?.OriginalPosition != null)
                                    {
                                        _labelManager.DrawLabelSquareWithLayer(
                                            edge.EndNode.OriginalPosition,
                                            layerName,
                                            layerColor, 
                                            out ObjectId endLabelId,
                                            edge.ObjectId,
                                            ProcessType.Extensions);

                                        objectIds ??= endLabelId.Handle.ToString();
                                    }

                                    if (objectIds == null)
                                    {
                                       // With no endpoint label drawn, GetFailedNodePoint supplies
                                       // the position; if it returns null, no label is drawn and
                                       // FlagHandleId is stored as null.
                                       var failedNodePosition = GetFailedNodePoint(edge);

                                        if (failedNodePosition != null)
                                        {
                                            _labelManager.DrawLabelSquareWithLayer(
                                                failedNodePosition,
                                                layerName,
                                                layerColor,
                                                out ObjectId nodeObjectId,
                                                edge.ObjectId,
                                                ProcessType.Extensions);

                                            objectIds = nodeObjectId.Handle.ToString();
                                        }
                                    }

                                    // The flag handle links the edge's result to its drawn label
                                    // and HandleId ties the result to the edge, before
                                    // SyncProcessResult is called for the Extensions process type.
                                    edge.Attributes.ExtendResult.FlagHandleId = objectIds;
                                    edge.Attributes.ExtendResult.HandleId = edge.HandleId;
                                    edge.Attributes.SyncProcessResult(ProcessType.Extensions);

                                    // Only every 100th invalid edge is logged (the 100th, 200th,
                                    // and so on), which keeps the debug log short on large
                                    // drawings.
                                    if (totalErrorsFound % 100 == 0)
                                    {
                                        logEntry.AppendLine(string.Format("Invalid extension found: {0}",
                                            edge.ObjectId.Handle.Value));
                                        GradingFeatureLinesLogger.Debug(logEntry.ToString());
                                        logEntry.Clear();
                                    }
                                }
                                else if (extendValue != null && extendValue.Count >= 2)
                                {
                                    // The edge is not already Invalid but has a full extension
                                    // list, so the same missing-endpoint rule is applied, and a
                                    // hit turns the edge Invalid here.
                                    if (startMissing || endMissing)
                                    {
                                        totalErrorsFound++;

                                        nodeId =
                                            string.Format("Failed Extender for: {0}",
                                            edge.ObjectId.Handle.Value);

                                        layerName = LayerManager.InvalidExtendLayerName;
                                        layerColor = LayerManager.InvalidExtendLayerColor;

                                        string objectIds = null;

                                        if (startMissing && edge.StartNode?.OriginalPosition != null)
                                        {
                                            _labelManager.DrawLabelSquareWithLayer(
                                                edge.StartNode.OriginalPosition,
                                                layerName,
                                                layerColor,
                                                out ObjectId startLabelId,
                                                edge.ObjectId,
                                                ProcessType.Extensions);

                                            objectIds ??= startLabelId.Handle.ToString();
                                        }

                                        if (endMissing && edge.EndNode?.OriginalPosition != null)
                                        {
                                            _labelManager.DrawLabelSquareWithLayer(
                                                edge.EndNode.OriginalPosition,
                                                layerName,
                                                layerColor,
                                                out ObjectId endLabelId,
                                                edge.ObjectId,
                                                ProcessType.Extensions);

                                            objectIds ??= endLabelId.Handle.ToString();
                                        }

                                        // Unlike the Invalid branch, the fallback here is
                                        // HandleHighlightEdgeError, which hands back the flag
                                        // handle through its out parameter.
                                        if (objectIds == null)
                                        {
                                            HandleHighlightEdgeError(
                                                edge.ObjectId,
                                                layerName,
                                                layerColor,
                                                nodeId,
                                                out objectIds,
                                                ProcessType.Extensions);
                                        }

                                        edge.Attributes.ExtendResult.FlagHandleId = objectIds;
                                        edge.Attributes.ExtendResult.HandleId = edge.HandleId;
                                        // Set explicitly because this branch starts from a result
                                        // that was not Invalid.
                                        edge.Attributes.ExtendResult.ActionResultType =
                                            Types.ActionResultType.Invalid;
                                        edge.Attributes.SyncProcessResult(ProcessType.Extensions);

                                        if (totalErrorsFound % 100 == 0)
                                        {
                                            logEntry.AppendLine(string.Format("Invalid extension found: {0}",
                                                edge.ObjectId.Handle.Value));
                                            GradingFeatureLinesLogger.Debug(logEntry.ToString());
                                            logEntry.Clear();
                                        }
                                    }
                                    else
                                    {
                                        // Nothing is missing, so the result is set to Valid and
                                        // any earlier error and flag handle are cleared, leaving
                                        // the stored result without a reference to an earlier
                                        // flag.
                                        edge.Attributes.ExtendResult.ActionResultType =
                                            Types.ActionResultType.Valid;
                                        edge.Attributes.ExtendResult.Error = null;
                                        edge.Attributes.ExtendResult.FlagHandleId = null;
                                        edge.Attributes.SyncProcessResult(ProcessType.Extensions);
                                    }
                                }
                           }
                            catch (Exception ex)
                            {
                                // A failure on one edge does not stop the batch. The edge is
                                // counted and logged, and its extension result is replaced by a
                                // Valid result holding two None placeholders with NaN distances,
                                // without calling SyncProcessResult.
                                totalProcessingErrors++;
                                logEntry.AppendLine(string.Format("Error processing extension for line {0}: {1}",
                                    edge.ObjectId.Handle.Value, ex.Message));

                                edge.Attributes.ExtendResult.ActionResultType =
                                    Types.ActionResultType.Valid;
                                edge.Attributes.ExtendResult.Value =
                                    new List<EdgeExtension>()
                                    {
                                        new(null,
                                        double.NaN,
                                        null,
                                        ActionResultType.None),
                                        new(null,
                                        double.NaN,
                                        null,
                                        ActionResultType.None)
                                    };

                                // Error lines are flushed every 50 processing errors; the
                                // remainder is flushed after the loop.
                                if (totalProcessingErrors % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(logEntry.ToString());
                                    logEntry.Clear();
                                }
                            }
                        }
                    }

                    // Flushes any per-edge messages still buffered before the summary is written.
                    if (logEntry.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(logEntry.ToString());
                        logEntry.Clear();
                    }

                    logEntry.AppendLine(string.Format("\nExtension validation complete: {0} lines processed",
                        totalFeatureLinesProcessed));
                    logEntry.AppendLine(string.Format("Found {0} invalid extensions", totalErrorsFound));
                    logEntry.AppendLine(string.Format("Encountered {0} errors during processing\n",
                                                    totalProcessingErrors));
                    GradingFeatureLinesLogger.Debug(logEntry.ToString());

                    // Reached only when the loop finishes without cancellation.
                    doc.Complete();
                }
            }
            catch (Exception ex)
            {
                // An exception outside the per-edge try, for example from opening the context,
                // lands here; the message includes the handle of the last edge reached, or nothing
                // if none was reached.
                logEntry.AppendLine(string.Format("\nFailed checking for extension errors: {0} - {1}\n",
                    ex.Message, currentEdge?.ObjectId.Handle));
                GradingFeatureLinesLogger.Debug(logEntry.ToString());

                if (currentEdge != null)
                {
                    // The last edge reached gets the same Valid result with two placeholders as in
                    // the per-edge catch.
                    currentEdge.Attributes.ExtendResult.ActionResultType =
                        Types.ActionResultType.Valid;
                    currentEdge.Attributes.ExtendResult.Value =
                        new List<EdgeExtension>()
                            {
                                new(null,
                                    double.NaN,
                                    null,
                                    ActionResultType.None),
                                new(null,
                                    double.NaN,
                                    null,
                                    ActionResultType.None)
                            };
                }

                OnProcessingEnded();
            }
            finally
            {
                // Runs on every exit from the try, including the cancel return inside the loop and
                // the path through the catch above.
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// Determines whether an elevation value has been resolved
        /// </summary>
        private static bool HasUsableElevation(double elevation)
        {
            // All elevation checks in this class go through
            // ElevationResolutionPolicy.HasResolvedElevation, so changing what counts as resolved
            // there changes every endpoint decision here.
            return ElevationResolutionPolicy.HasResolvedElevation(elevation);
        }

        /// <summary>
        /// Determines whether the given endpoint of a lot line has a usable elevation
        /// </summary>
        private static bool EndpointHasUsableElevation(
            EdgeWrapperBase lotLine,
            bool isStart,
            EdgeElevation edgeElevation)
        {
            // The stored elevation result wins when it is Valid and its Distance passes the check;
            // a null entry or any other state falls through to resolving the Z directly.
            if (edgeElevation?.ActionResultType == Types.ActionResultType.Valid &&
                HasUsableElevation(edgeElevation.Distance))
            {
                return true;
            }

            return TryResolveEndpointElevationZ(lotLine, isStart, out double elevationZ) &&
                   HasUsableElevation(elevationZ);
        }

        /// <summary>
        /// Tries to resolve the elevation of an endpoint from its node or its feature line
        /// </summary>
        private static bool TryResolveEndpointElevationZ(
            EdgeWrapperBase lotLine,
            bool isStart,
            out double elevationZ)
        {
            // The out value is 0 on the early false returns, but after a feature-line read it
            // holds that endpoint's Z even when false is returned because the Z is not resolved.
            elevationZ = 0d;

            // Sources are tried in order: the node's Elevation, then the Z of its original
            // position, then the matching endpoint of the linked feature line.
            var node = isStart ? lotLine.StartNode : lotLine.EndNode;
            if (node != null)
            {
                if (HasUsableElevation(node.Elevation))
                {
                    elevationZ = node.Elevation;
                    return true;
                }

                if (node.OriginalPosition != null && HasUsableElevation(node.OriginalPosition.Z))
                {
                    elevationZ = node.OriginalPosition.Z;
                    return true;
                }
            }

            // Without a linked feature line there is nothing left to try.
            if (!lotLine.FeatureLineObjectId.HasValue)
                return false;

            // No transaction is opened here; the feature line is read only through the active
            // document's current top transaction.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null)
                return false;

            try
            {
                var featureLine = FeatureLineUtils.GetFeatureLineForRead(
                    transaction,
                    lotLine.FeatureLineObjectId.Value);

                if (featureLine == null)
                    return false;

                // The start and end of the lot line map to the StartPoint and EndPoint of the
                // feature line.
                elevationZ = isStart ? featureLine.StartPoint.Z : featureLine.EndPoint.Z;
                return HasUsableElevation(elevationZ);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Only AutoCAD runtime exceptions are turned into false. Any other exception
                // propagates to the caller, which in AddExtensionsLabelsAction is the per-edge
                // catch.
                return false;
            }
        }
    }
}
