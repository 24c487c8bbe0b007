/*
 * Checks which feature-line edges failed to extend and marks those failures in the drawing.
 * Execute runs AddExtensionsLabelsAction, which keeps only valid, not fully enclosed edges and
 * walks them inside one transaction. For each edge it reads the stored extension and elevation
 * results and decides per endpoint whether the failure stands: an endpoint counts as invalid only
 * when its extension is Invalid and no usable elevation can be found for it. Each edge is then
 * marked Valid, or Invalid with a label square drawn at the failing point. Elevation lookup tries
 * the stored result, then the node, then the feature line's own end point.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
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
    /// <summary>
    /// Error handler for the Extensions process; geometry, label and layer services come from
    /// BaseErrorHandler.
    /// </summary>
    public class ExtensionErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Extensions;

        public ExtensionErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags) 
            : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        public override void Execute()
        {
            AddExtensionsLabelsAction();
        }

        /// <summary>
        /// True when any geometry wrapper was supplied, of any type, so the edge filter in
        /// AddExtensionsLabelsAction may still leave nothing to check.
        /// </summary>
        public override bool CanRun()
        {
            return _geometryBase.Any();
        }

        private void AddExtensionsLabelsAction()
        {
            string addMessage = string.Format(_addingMessage.Clone() as string, ProcessType.Extensions.ToString());
            // Even when skipped, OnProcessingEnded is raised so listeners waiting on this handler
            // are released.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int processedCount = 0;
            int invalidCount = 0;
            int errorCount = 0;
            var debugBuilder = new StringBuilder();

            // Only edges that are valid and not fully enclosed are checked; other wrapper types
            // and enclosed edges keep whatever extension result they already had.
            var validEdges = _geometryBase.OfType<EdgeWrapperBase>()
                .Where(edge => edge.IsValid && !edge.FullyEnclosed)
                .ToList();

            OnProcessingStarted(addMessage, validEdges.Count(), true);
            debugBuilder.AppendLine($"\nStarting extension validation for {validEdges.Count} lines");

            GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
            debugBuilder.Clear();

            // Remembered so the outer catch can reset the edge that was being handled when an
            // exception escaped the loop.
            EdgeWrapperBase lastEdge = null;
            try
            {
                // One transaction covers all edges. TryResolveEndpointElevationZ reads feature
                // lines through the active database's top transaction while this loop runs.
                using (var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(AddExtensionsLabelsAction)))
                {
                    for (int i = 0; i < validEdges.Count; i++)
                    {
                        // Counts every edge visited, including those that leave early through
                        // continue.
                        processedCount++;

                        string message = string.Empty;
                        string layerName = string.Empty;
                        // Default colour, replaced only when the edge is flagged.
                        var labelColor = new Autodesk.AutoCAD.Colors.Color();

                        if (validEdges[i] is EdgeWrapperBase edge)
                        {
                            lastEdge = edge;
                            // Progress is reported on every 15th edge and on the last one. With 40
                            // edges it fires at i = 0, 15, 30 and 39, showing 2%, 40%, 78% and
                            // 100%, because Math.Round rounds 2.5 and 77.5 to the even neighbour.
                            if (i % 15 == 0 || i == validEdges.Count - 1)
                            {
                                var progressMessage = $"Validating extensions: {i + 1} of {validEdges.Count} complete ({Math.Round((i + 1) / (double)validEdges.Count * 100)}%)";
                                OnProcessingProgressed(progressMessage);
                            }

                            // On cancel, the edits made so far are committed before returning.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                transaction.Complete();
                                return;
                            }

                            try
                            {
                                // The stored values are cast with as, so a missing or differently
                                // typed value becomes null and falls back to the defaults below.
                                var extendResult = edge.Attributes.ExtendResult.Value as List<Dtos.EdgeExtension>;
                                var elevationResult = edge.Attributes.ElevationResult.Value as List<Dtos.EdgeElevation>;
                                // Index 0 is taken as the start endpoint and index 1 as the end.
                                // Both endpoints fall back to fresh DTOs unless the list holds at
                                // least two entries.
                                var startExtension = extendResult != null && extendResult.Count >= 2 ? extendResult[0] : new Dtos.EdgeExtension();
                                var endExtension = extendResult != null && extendResult.Count >= 2 ? extendResult[1] : new Dtos.EdgeExtension();
                                var startElevation = elevationResult != null && elevationResult.Count >= 2 ? elevationResult[0] : new Dtos.EdgeElevation();
                                var endElevation = elevationResult != null && elevationResult.Count >= 2 ? elevationResult[1] : new Dtos.EdgeElevation();

                                bool startElevationResolved = EndpointHasUsableElevation(edge, true, startElevation);
                                bool endElevationResolved = EndpointHasUsableElevation(edge, false, endElevation);
                                bool startExtensionInvalid = startExtension.ActionResultType == ActionResultType.Invalid;
                                bool endExtensionInvalid = endExtension.ActionResultType == ActionResultType.Invalid;
                                // A failed extension is forgiven when that endpoint's elevation
                                // resolves. For example, a start extension marked Invalid with a
                                // usable node elevation leaves startEndpointInvalid false.
                                bool startEndpointInvalid = startExtensionInvalid && !startElevationResolved;
                                bool endEndpointInvalid = endExtensionInvalid && !endElevationResolved;

                                // When no overall result has been set yet, the edge passes only if
                                // neither endpoint is invalid and at least one endpoint has a
                                // usable elevation. An edge with no invalid endpoint but no
                                // resolvable elevation anywhere is still flagged.
                                if (edge.Attributes.ExtendResult.ActionResultType == ActionResultType.None)
                                {
                                    if (!startEndpointInvalid && !endEndpointInvalid && (startElevationResolved || endElevationResolved))
                                    {
                                        edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                                        edge.Attributes.ExtendResult.Error = null;
                                        edge.Attributes.ExtendResult.FlagHandleId = null;
                                        edge.Attributes.SyncProcessResult(ProcessType.Extensions);
                                        // Valid edges skip the flagging below and get no label.
                                        continue;
                                    }

                                    invalidCount++;

                                    message = $"Failed Extender for: {edge.ObjectId.Handle.Value}";
                                    layerName = LayerManager.InvalidExtendLayerName;
                                    labelColor = LayerManager.InvalidExtendLayerColor;

                                    // Holds the first label drawn; if both endpoints fail, the
                                    // start label's handle is kept, though both squares are drawn.
                                    string handleId = null;
                                    if (startEndpointInvalid)
                                    {
                                        if (edge.StartNode?.OriginalPosition != null)
                                        {
                                            _labelManager.DrawLabelSquareWithLayer(edge.StartNode.OriginalPosition, layerName, labelColor, out var labelId, edge.ObjectId, ProcessType.Extensions);
                                            handleId ??= labelId.Handle.ToString();
                                        }
                                    }
                                    if (endEndpointInvalid)
                                    {
                                        if (edge.EndNode?.OriginalPosition != null)
                                        {
                                            _labelManager.DrawLabelSquareWithLayer(edge.EndNode.OriginalPosition, layerName, labelColor, out var labelId, edge.ObjectId, ProcessType.Extensions);
                                            handleId ??= labelId.Handle.ToString();
                                        }
                                    }

                                    // No endpoint label was drawn, either because no endpoint was
                                    // invalid (the no-elevation case) or because node positions
                                    // were missing. GetFailedNodePoint picks a point instead; if
                                    // it returns null, FlagHandleId stays null.
                                    if (handleId == null)
                                    {
                                        var nodePoint = GetFailedNodePoint(edge);
                                        if (nodePoint != null)
                                        {
                                            _labelManager.DrawLabelSquareWithLayer(nodePoint, layerName, labelColor, out var labelId, edge.ObjectId, ProcessType.Extensions);
                                            handleId = labelId.Handle.ToString();
                                        }
                                    }

                                    // The flag label's handle and the edge's own handle are stored
                                    // together so the flag can later be traced back to this edge.
                                    edge.Attributes.ExtendResult.FlagHandleId = handleId;
                                    edge.Attributes.ExtendResult.HandleId = edge.HandleId;
                                    edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Invalid;
                                    // Copies the updated extension result into the edge's
                                    // per-process result record.
                                    edge.Attributes.SyncProcessResult(ProcessType.Extensions);

                                    // Only every 100th invalid edge is written to the debug log,
                                    // to keep the log short on large drawings.
                                    if (invalidCount % 100 == 0)
                                    {
                                        debugBuilder.AppendLine($"Invalid extension found: {edge.ObjectId.Handle.Value}");
                                        GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                                        debugBuilder.Clear();
                                    }
                                }
                                else if (extendResult != null && extendResult.Count >= 2)
                                {
                                    // An overall result already exists and both endpoint
                                    // extensions are present. Here the edge is flagged only if an
                                    // endpoint is invalid, without the None branch's need for a
                                    // resolved elevation. Edges with an existing result but fewer
                                    // than two extension entries are left unchanged.
                                    if (startEndpointInvalid || endEndpointInvalid)
                                    {
                                        invalidCount++;

                                        message = $"Failed Extender for: {edge.ObjectId.Handle.Value}";
                                        layerName = LayerManager.InvalidExtendLayerName;
                                        labelColor = LayerManager.InvalidExtendLayerColor;

                                        string handleId = null;
                                        if (startEndpointInvalid)
                                        {
                                            if (edge.StartNode?.OriginalPosition != null)
                                            {
                                                _labelManager.DrawLabelSquareWithLayer(edge.StartNode.OriginalPosition, layerName, labelColor, out var labelId, edge.ObjectId, ProcessType.Extensions);
                                                handleId ??= labelId.Handle.ToString();
                                            }
                                        }
                                        if (endEndpointInvalid)
                                        {
                                            if (edge.EndNode?.OriginalPosition != null)
                                            {
                                                _labelManager.DrawLabelSquareWithLayer(edge.EndNode.OriginalPosition, layerName, labelColor, out var labelId, edge.ObjectId, ProcessType.Extensions);
                                                handleId ??= labelId.Handle.ToString();
                                            }
                                        }

                                        // No endpoint square could be placed, so the whole edge is
                                        // highlighted instead; HandleHighlightEdgeError returns
                                        // the label handle as a string.
                                        if (handleId == null)
                                        {
                                            HandleHighlightEdgeError(edge.ObjectId, layerName, labelColor, message, out var labelId, ProcessType.Extensions);
                                            handleId = labelId;
                                        }

                                        edge.Attributes.ExtendResult.FlagHandleId = handleId;
                                        edge.Attributes.ExtendResult.HandleId = edge.HandleId;
                                        edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Invalid;
                                        edge.Attributes.SyncProcessResult(ProcessType.Extensions);

                                        if (invalidCount % 100 == 0)
                                        {
                                            debugBuilder.AppendLine($"Invalid extension found: {edge.ObjectId.Handle.Value}");
                                            GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                                            debugBuilder.Clear();
                                        }
                                    }
                                    else
                                    {
                                        // Clears any earlier error and flag handle so a previously
                                        // flagged edge is shown as fixed.
                                        edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                                        edge.Attributes.ExtendResult.Error = null;
                                        edge.Attributes.ExtendResult.FlagHandleId = null;
                                        edge.Attributes.SyncProcessResult(ProcessType.Extensions);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one edge does not stop the loop. The edge is reset
                                // to Valid with two blank extensions, so it is not flagged, and
                                // the message is buffered.
                                errorCount++;
                                debugBuilder.AppendLine($"Error processing extension for line {edge.ObjectId.Handle.Value}: {ex.Message}");

                                edge.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                                edge.Attributes.ExtendResult.Value = new List<Dtos.EdgeExtension>
                                {
                                    new Dtos.EdgeExtension(),
                                    new Dtos.EdgeExtension()
                                };

                                // Buffered error messages are flushed every 50 errors.
                                if (errorCount % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                                    debugBuilder.Clear();
                                }
                            }
                        }
                    }

                    // Writes any messages still buffered, such as errors since the last flush of
                    // 50, before the summary is logged.
                    if (debugBuilder.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                        debugBuilder.Clear();
                    }

                    debugBuilder.AppendLine($"\nExtension validation complete: {processedCount} lines processed");
                    debugBuilder.AppendLine($"Found {invalidCount} invalid extensions");
                    debugBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");

                    GradingFeatureLinesLogger.Debug(debugBuilder.ToString());

                    // Commits only when the loop finishes normally or is cancelled.
                    transaction.Complete();
                }

            }
            catch (Exception ex)
            {
                // An exception outside the per-edge handler ends the whole run. Only the last edge
                // reached is reset to Valid; edges after it keep their previous results.
                debugBuilder.AppendLine($"\nFailed checking for extension errors: {ex.Message} - {lastEdge?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(debugBuilder.ToString());

                if (lastEdge != null)
                {
                    lastEdge.Attributes.ExtendResult.ActionResultType = ActionResultType.Valid;
                    lastEdge.Attributes.ExtendResult.Value = new List<Dtos.EdgeExtension>
                    {
                        new Dtos.EdgeExtension(),
                        new Dtos.EdgeExtension()
                    };
                }

                OnProcessingEnded();
            }
            finally
            {
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// The rule for which elevation values count as usable lives in ElevationResolutionPolicy.
        /// </summary>
        private static bool HasUsableElevation(double elevation)
        {
            return ElevationResolutionPolicy.HasResolvedElevation(elevation);
        }

        /// <summary>
        /// The stored elevation result is trusted first when it is Valid and its Distance value is
        /// usable. Otherwise the Z value is looked up from the node or the feature line.
        /// </summary>
        private static bool EndpointHasUsableElevation(EdgeWrapperBase lotLine, bool isStart, Dtos.EdgeElevation edgeElevation)
        {
            if (edgeElevation?.ActionResultType == ActionResultType.Valid && HasUsableElevation(edgeElevation.Distance))
            {
                return true;
            }

            return TryResolveEndpointElevationZ(lotLine, isStart, out double elevationZ)
                && HasUsableElevation(elevationZ);
        }

        /// <summary>
        /// Sources are tried in order: node elevation, node original position Z, then the feature
        /// line's start or end point Z. The first usable value wins.
        /// </summary>
        private static bool TryResolveEndpointElevationZ(EdgeWrapperBase lotLine, bool isStart, out double elevationZ)
        {
            // Stays 0 whenever no source gives a value.
            elevationZ = 0;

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

            // Without a linked feature line there is nothing left to read.
            if (lotLine.FeatureLineObjectId == null)
            {
                return false;
            }

            // No transaction is opened here; the lookup only works while a caller such as
            // AddExtensionsLabelsAction holds one open.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null)
            {
                return false;
            }

            try
            {
                var featureline = FeatureLineUtils.GetFeatureLineForRead(transaction, lotLine.FeatureLineObjectId.Value);
                if (featureline == null)
                {
                    return false;
                }

                // The feature line's first or last point matches the requested endpoint; the value
                // is still passed through the usability check.
                elevationZ = isStart ? featureline.StartPoint.Z : featureline.EndPoint.Z;
                return HasUsableElevation(elevationZ);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }
    }
}
