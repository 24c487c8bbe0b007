/*
 * Checks each valid, not fully enclosed edge for elevations at its naked endpoints, and flags the
 * endpoints that have none. Execute runs AddElevationLabelsAction, which walks the edges inside
 * one transaction context. For each edge it decides which endpoints are naked and not claimed by
 * other topology checks. It fills missing elevations from the node or the feature line, then
 * writes the outcome into the edge's ElevationResult. A failing endpoint gets a square label at
 * its position, or the whole edge is highlighted when no position is found. The resolver helpers
 * read the feature line through the database's top transaction, so they depend on a transaction
 * being open while the loop runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.FeatureLine;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Reports its work under ProcessType.Elevations, which tags the progress header, the drawn
    /// labels and the synced process result.
    /// </summary>
    public class ElevationErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Elevations;

        public ElevationErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags) : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        public override void Execute()
        {
            AddElevationLabelsAction();
        }


        /// <summary>
        /// Returns true as soon as any geometry exists, even if none of it is a valid, unenclosed
        /// edge; in that case the loop processes zero lines and logs a count of 0.
        /// </summary>
        public override bool CanRun()
        {
            return _geometryBase.Any();
        }

        /// Lane boundaries and mixed axial/non-axial fixtures can contain
        /// legitimate topology inside the same lane. This separates real naked misses
        /// from overlaps, collinear continuations, and duplicate-owned shared boundaries before
        /// counting an elevation failure.
        internal static bool IsEndpointOwnedElsewhere(
            NodeWrapper node,
            FullyEnclosedEndpointIndex duplicateEndpoints)
        {
            // The first two terms together equal IsMissed || IsOverlapping, so a missed node
            // counts as owned elsewhere whether or not it overlaps. Example: a node with IsMissed
            // true and IsOverlapping false returns true, so the caller never treats it as a naked
            // endpoint.
            return (node.IsMissed && !node.IsOverlapping) || node.IsOverlapping || node.IsCollinearContinuation || duplicateEndpoints.MeetsDuplicate(node);
        }

        private void AddElevationLabelsAction()
        {
            // The header is built before the early exit, from a clone of the shared format string,
            // with "Elevations" filled in.
            var header = string.Format((string)_addingMessage.Clone(), ProcessType.Elevations.ToString());
            // This exit sits outside the try block below, so it must end the processing status
            // itself; the finally block does not cover it.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            int totalProcessed = 0;
            int totalFlagged = 0;
            int totalErrors = 0;
            var logMessage = new StringBuilder();
            // Only these edges are checked, and their count is the denominator for the progress
            // messages; enclosed or invalid edges keep whatever ElevationResult they already had.
            var geometryBaseCollection = _geometryBase.OfType<EdgeWrapperBase>().Where(edge => edge.IsValid && !edge.FullyEnclosed).ToList();
            // One snapshot of the shared duplicate-endpoint index is used for every edge in this
            // pass.
            FullyEnclosedEndpointIndex duplicateEndpoints = FullyEnclosedEndpointIndex.Current;

            OnProcessingStarted(header, geometryBaseCollection.Count, true);
            logMessage.AppendLine($"\nStarting elevation validation for {geometryBaseCollection.Count} lines");
            GradingFeatureLinesLogger.Debug(logMessage.ToString());
            logMessage.Clear();
            // Holds the edge being processed so the outer catch can reset that edge's result when
            // an unexpected exception escapes the per-edge handlers.
            EdgeWrapperBase active = null;

            try
            {
                using TransactionContext context = Managers.TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(AddElevationLabelsAction));

                for (int index = 0; index < geometryBaseCollection.Count; index++)
                {
                    totalProcessed++;

                    // need these declared up here because of scoping
                    var labelText = string.Empty;
                    var labelLayerName = string.Empty;
                    var labelLayerColor = new Color();

                    // Every element matches, because the list came from OfType; the pattern only
                    // binds the typed name.
                    if (geometryBaseCollection[index] is EdgeWrapperBase lotLine)
                    {
                        active = lotLine;

                        // Update progress using the centralized status reporting method
                        if (index % 15 == 0 || index == geometryBaseCollection.Count - 1) // Report every 15 lines or at the end
                        {
                            // Example with 100 lines: reports fire at indexes 0, 15, 30 … 90 and
                            // 99, and index 15 shows "16 of 100 complete (16%)".
                            var message = $"Validating elevations: {index + 1} of {geometryBaseCollection.Count} complete ({Math.Round(((double)(index + 1) / geometryBaseCollection.Count) * 100)}%)";
                            OnProcessingProgressed(message);
                        }

                        // Check for cancellation
                        if (_cancel)
                        {
                            OnProcessingEnded();
                            // Completing here keeps the results already written to earlier edges;
                            // the finally block then calls OnProcessingEnded a second time.
                            context.Complete(); // Finalize the transaction before exiting
                            return;
                        }

                        try
                        {
                            // A missing list, or one with fewer than two entries, gets two fresh
                            // entries; only the first two entries of a longer list are read.
                            var elevationList = lotLine.Attributes.ElevationResult.Value as List<EdgeElevation>;
                            var startNode = elevationList != null && elevationList.Count >= 2 ? elevationList[0] : new EdgeElevation();
                            var endNode = elevationList != null && elevationList.Count >= 2 ? elevationList[1] : new EdgeElevation();
                            if (elevationList == null || elevationList.Count < 2)
                            {
                                elevationList = new List<EdgeElevation> { startNode, endNode };
                            }

                            // An endpoint is checked only when it is naked and no other check owns
                            // it; every other endpoint is treated as passing.
                            bool startIsNakedEndpoint = lotLine.StartNode.IsNaked && !IsEndpointOwnedElsewhere(lotLine.StartNode, duplicateEndpoints);
                            bool endIsNakedEndpoint = lotLine.EndNode.IsNaked && !IsEndpointOwnedElsewhere(lotLine.EndNode, duplicateEndpoints);

                            // Sync may swap in a new instance through ref and also write it into
                            // the matching list slot, so index 0 must pair with the start and
                            // index 1 with the end.
                            SyncEdgeElevationFromResolvedSources(lotLine, true, startIsNakedEndpoint, ref startNode, elevationList, 0);
                            SyncEdgeElevationFromResolvedSources(lotLine, false, endIsNakedEndpoint, ref endNode, elevationList, 1);
                            // Writing the list back here keeps any newly resolved elevations on
                            // the edge even when the edge later passes.
                            lotLine.Attributes.ElevationResult.Value = elevationList;

                            // Each AreaFail value equals its FailsForNakedLot value, because the
                            // naked test is already part of the failure test.
                            bool startFailsForNakedLot = startIsNakedEndpoint && !EndpointHasElevation(lotLine, true, startNode);
                            bool endFailsForNakedLot = endIsNakedEndpoint && !EndpointHasElevation(lotLine, false, endNode);
                            bool startAreaFail = startIsNakedEndpoint && startFailsForNakedLot;
                            bool endAreaFail = endIsNakedEndpoint && endFailsForNakedLot;

                            // Other topology checks own those endpoints. Elevation remains valid.
                            if (!startAreaFail && !endAreaFail)
                            {
                                lotLine.Attributes.ElevationResult.Value = elevationList;
                                lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;

                                continue;
                            }

                            // This naked lot has at least one naked endpoint without an elevation - flag it
                            totalFlagged++;
                            labelText = $"Failed Elevation for: {lotLine.ObjectId.Handle.Value}";
                            labelLayerName = LayerManager.InvalidElevationLayerName;
                            labelLayerColor = LayerManager.InvalidElevationLayerColor;

                            // Set the result value to the elevation list
                            var edgeHandleId = lotLine.ObjectId.Handle.ToString();
                            // The failing side gets the edge handle, Invalid and an error text;
                            // the passing side keeps its own values, with the edge handle used
                            // when its HandleId is null. FlagHandleId is not copied and is set
                            // only when a flag is drawn below.
                            var updatedStart = new EdgeElevation
                            {
                                Name = startNode.Name ?? "Start",
                                Distance = startNode.Distance,
                                HandleId = startAreaFail ? edgeHandleId : startNode.HandleId ?? edgeHandleId,
                                ActionResultType = startAreaFail ? ActionResultType.Invalid : startNode.ActionResultType,
                                Error = startAreaFail ? DescribeMissingElevation(lotLine, startNode, true) : startNode.Error
                            };
                            var updatedEnd = new EdgeElevation
                            {
                                Name = endNode.Name ?? "End",
                                Distance = endNode.Distance,
                                HandleId = endAreaFail ? edgeHandleId : endNode.HandleId ?? edgeHandleId,
                                ActionResultType = endAreaFail ? ActionResultType.Invalid : endNode.ActionResultType,
                                Error = endAreaFail ? DescribeMissingElevation(lotLine, endNode, false) : endNode.Error
                            };
                            // The result is replaced with exactly two entries, so any entries past
                            // the second are dropped for flagged edges.
                            var updatedList = new List<EdgeElevation> { updatedStart, updatedEnd };
                            lotLine.Attributes.ElevationResult.Value = updatedList;
                            lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;

                            // Mark ONLY the side(s) that actually fail.
                            string failureFlagHandleId = null;
                            if (startAreaFail)
                            {
                                Point3dWrapper startLocation = ResolveNakedEndpointPosition(lotLine, true);
                                if (startLocation != null)
                                {
                                    _labelManager.DrawLabelSquareWithLayer(
                                        startLocation,
                                        labelLayerName,
                                        labelLayerColor,
                                        out ObjectId startFlagId,
                                        lotLine.ObjectId,
                                        ProcessType.Elevations);
                                    // updatedStart is already inside updatedList, so setting its
                                    // flag handle here also updates the stored result entry.
                                    updatedStart.FlagHandleId = startFlagId.Handle.ToString();
                                    failureFlagHandleId = failureFlagHandleId ?? updatedStart.FlagHandleId;
                                }
                            }

                            if (endAreaFail)
                            {
                                Point3dWrapper endLocation = ResolveNakedEndpointPosition(lotLine, false);
                                if (endLocation != null)
                                {
                                    _labelManager.DrawLabelSquareWithLayer(
                                        endLocation,
                                        labelLayerName,
                                        labelLayerColor,
                                        out ObjectId endFlagId,
                                        lotLine.ObjectId,
                                        ProcessType.Elevations);
                                    updatedEnd.FlagHandleId = endFlagId.Handle.ToString();
                                    failureFlagHandleId = failureFlagHandleId ?? updatedEnd.FlagHandleId;
                                }
                            }

                            // No geometry could be resolved for the failed side; fall back to the
                            // whole-edge flag so the failure is still highlighted somewhere.
                            if (failureFlagHandleId == null)
                            {
                                // Draws an edge-wide highlight with the failure text and returns
                                // its handle, so the edge-level FlagHandleId is set on every
                                // flagged edge for which this call returns one.
                                HandleHighlightEdgeError(
                                    lotLine.ObjectId,
                                    labelLayerName,
                                    labelLayerColor,
                                    labelText,
                                    out failureFlagHandleId,
                                    ProcessType.Elevations);
                            }

                            lotLine.Attributes.ElevationResult.FlagHandleId = failureFlagHandleId;
                            lotLine.Attributes.ElevationResult.HandleId = lotLine.HandleId;
                            lotLine.Attributes.ElevationResult.Error = labelText;
                            // Called after every ElevationResult field is set, so the synced
                            // process result sees the final flag handle, handle and error.
                            lotLine.Attributes.SyncProcessResult(ProcessType.Elevations);
                            // Logs only on every 100th flagged edge; the flush also writes out any
                            // error messages still waiting in the shared buffer.
                            if (totalFlagged % 100 == 0)
                            {
                                logMessage.AppendLine($"Invalid elevation found: {lotLine.ObjectId.Handle.Value}");
                                GradingFeatureLinesLogger.Debug(logMessage.ToString());
                                logMessage.Clear();
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            // When an AutoCAD exception occurs, the edge is marked Valid with two
                            // empty entries, so an edge that could not be evaluated is not
                            // reported as an elevation error.
                            totalErrors++;
                            logMessage.AppendLine($"Error processing elevation for line {lotLine.ObjectId.Handle.Value}: {ex.Message}");
                            // Set a default value to indicate no result for this line
                            lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                            lotLine.Attributes.ElevationResult.Value = new List<EdgeElevation> { new(), new() }; // Add empty elevation results

                            // Error messages build up in the buffer and are written every 50
                            // errors; any remainder is flushed after the loop.
                            if (totalErrors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logMessage.ToString());
                                logMessage.Clear();
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            // Handled the same way as an AutoCAD exception: the edge gets two
                            // empty entries and a Valid result.
                            totalErrors++;
                            logMessage.AppendLine($"Error processing elevation for line {lotLine.ObjectId.Handle.Value}: {ex.Message}");
                            // Set a default value to indicate no result for this line
                            lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                            lotLine.Attributes.ElevationResult.Value = new List<EdgeElevation> { new(), new() }; // Add empty elevation results

                            if (totalErrors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logMessage.ToString());
                                logMessage.Clear();
                            }
                        }
                    }
                }

                // Write any remaining messages
                if (logMessage.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(logMessage.ToString());
                    logMessage.Clear();
                }

                logMessage.AppendLine($"\nElevation validation complete: {totalProcessed} lines processed");
                logMessage.AppendLine($"Found {totalFlagged} invalid elevations");
                logMessage.AppendLine($"Encountered {totalErrors} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logMessage.ToString());
                // Commits the per-edge result changes only when the whole loop finishes without an
                // escaping exception.
                context.Complete();
            }
            catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Critical exceptions are not caught here and propagate. For any other exception,
                // only the active edge is reset; edges processed before it keep their new results
                // in memory.
                logMessage.AppendLine($"\nFailed checking for elevation errors: {ex.Message} - {active?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(logMessage.ToString());
                if (active != null)
                {
                    active.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                    active.Attributes.ElevationResult.Value = new List<EdgeElevation> { new(), new() };
                }
                OnProcessingEnded();
                return;
            }
            finally
            {
                // Ensure status is cleared when done
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// What counts as a resolved elevation is decided entirely by ElevationResolutionPolicy;
        /// every check in this class goes through it.
        /// </summary>
        private static bool HasResolvedElevation(double elevation)
        {
            return ElevationResolutionPolicy.HasResolvedElevation(elevation);
        }

        private static bool HasRecordedFailure(EdgeElevation endpoint)
        {
            return !string.IsNullOrWhiteSpace(endpoint?.Error);
        }

        /// <summary>
        /// The checks run in this order. A recorded error fails the endpoint even when a valid
        /// number is present. A Valid entry whose Distance is resolved passes. Anything else passes
        /// only if the node or the feature line yields a resolved Z. Distance holds the elevation
        /// value here, which matches what Sync stores.
        /// </summary>
        private static bool EndpointHasElevation(EdgeWrapperBase lotLine, bool isStart, EdgeElevation edgeElevation)
        {
            if (HasRecordedFailure(edgeElevation))
            {
                return false;
            }

            if (edgeElevation?.ActionResultType == ActionResultType.Valid && HasResolvedElevation(edgeElevation.Distance))
            {
                return true;
            }

            return TryResolveEndpointElevationZ(lotLine, isStart, out double resolvedZ) && HasResolvedElevation(resolvedZ);
        }

        /// <summary>
        /// An error already on the entry takes precedence. Otherwise the text is built, for example
        /// "End node (naked) has no elevation for edge 4711", where the number is the handle's
        /// numeric value.
        /// </summary>
        private static string DescribeMissingElevation(EdgeWrapperBase lotLine, EdgeElevation endpoint, bool isStart)
        {
            if (!string.IsNullOrWhiteSpace(endpoint?.Error))
            {
                return endpoint.Error;
            }

            return $"{(isStart ? "Start" : "End")} node (naked) has no elevation for edge {lotLine.ObjectId.Handle.Value}";
        }

        /// <summary>
        /// Only a naked endpoint that has no recorded error and no valid resolved Distance is
        /// filled in. The new entry is Valid, stores the resolved Z in Distance and the edge handle
        /// in HandleId. It replaces both the ref variable and the list slot.
        /// </summary>
        private static void SyncEdgeElevationFromResolvedSources(
            EdgeWrapperBase lotLine,
            bool isStart,
            bool isNakedEndpoint,
            ref EdgeElevation edgeElevation,
            List<EdgeElevation> elevationList,
            int index)
        {
            // A recorded failure is terminal for the resolvers below too.
            // Without this, NodeWrapper.Elevation or the feature line Z source could resurrect a value
            // already proved unavailable and then treat the endpoint as valid.
            if (HasRecordedFailure(edgeElevation))
            {
                return;
            }

            if (!isNakedEndpoint || (edgeElevation.ActionResultType == ActionResultType.Valid && HasResolvedElevation(edgeElevation.Distance)))
            {
                return;
            }

            if (!TryResolveEndpointElevationZ(lotLine, isStart, out double resolvedZ) || !HasResolvedElevation(resolvedZ))
            {
                return;
            }

            edgeElevation = new EdgeElevation
            {
                Name = edgeElevation.Name ?? (isStart ? "Start" : "End"),
                Distance = resolvedZ,
                HandleId = lotLine.ObjectId.Handle.ToString(),
                ActionResultType = ActionResultType.Valid,
            };
            elevationList[index] = edgeElevation;
        }

        /// <summary>
        /// Tries three sources in order: the node's Elevation, then its OriginalPosition Z, then
        /// the feature line's start or end point Z. The method returns true on the first resolved
        /// value and leaves elevationZ at 0 when the node sources give nothing.
        /// </summary>
        private static bool TryResolveEndpointElevationZ(EdgeWrapperBase lotLine, bool isStart, out double elevationZ)
        {
            elevationZ = 0;

            NodeWrapper node = isStart ? lotLine.StartNode : lotLine.EndNode;

            if (node != null)
            {
                if (HasResolvedElevation(node.Elevation))
                {
                    elevationZ = node.Elevation;
                    return true;
                }

                if (node.OriginalPosition != null && HasResolvedElevation(node.OriginalPosition.Z))
                {
                    elevationZ = node.OriginalPosition.Z;
                    return true;
                }
            }

            if (!lotLine.FeatureLineObjectId.HasValue)
            {
                return false;
            }

            // Without an active document or an open top transaction, the feature line cannot be
            // read and the endpoint counts as unresolved.
            Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null)
            {
                return false;
            }

            try
            {
                var featureLine = FeatureLineUtils.GetFeatureLineForRead(transaction, lotLine.FeatureLineObjectId.Value);
                if (featureLine == null)
                {
                    return false;
                }

                // elevationZ keeps the feature line's Z even when the return is false, which is
                // why callers check the return value and not the out value.
                elevationZ = isStart ? featureLine.StartPoint.Z : featureLine.EndPoint.Z;
                return HasResolvedElevation(elevationZ);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Only AutoCAD exceptions are turned into an unresolved result; any other
                // exception reaches the caller's handlers.
                return false;
            }
        }

        /// <summary>
        /// Prefers the node's OriginalPosition, then the feature line endpoint. A null return makes
        /// the caller skip that side's square, and if no square is drawn, the edge-wide highlight
        /// is used.
        /// </summary>
        private static Point3dWrapper ResolveNakedEndpointPosition(EdgeWrapperBase lotLine, bool isStart)
        {
            NodeWrapper node = isStart ? lotLine.StartNode : lotLine.EndNode;
            if (node?.OriginalPosition != null)
            {
                return node.OriginalPosition;
            }

            if (!lotLine.FeatureLineObjectId.HasValue)
            {
                return null;
            }

            Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null)
            {
                return null;
            }

            try
            {
                var featureLine = FeatureLineUtils.GetFeatureLineForRead(transaction, lotLine.FeatureLineObjectId.Value);
                if (featureLine == null)
                {
                    return null;
                }

                var endpoint = isStart ? featureLine.StartPoint : featureLine.EndPoint;
                return Point3dWrapper.ToPoint3dWrapper(endpoint);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }
    }
}
