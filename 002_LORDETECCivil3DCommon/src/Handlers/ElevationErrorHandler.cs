/*
 * Checks that lot-line edges have elevations at their open endpoints and records the outcome on
 * each edge's elevation result. Execute runs one pass over the valid, not fully enclosed edges
 * inside one transaction on the active document, and raises started, progress and ended events
 * along the way. For each edge, endpoints that are naked and not claimed elsewhere are first
 * filled from node data or from the feature line's own endpoint Z. Only endpoints that still lack
 * a value mark the edge invalid. An invalid endpoint gets a square flag at its position, or the
 * whole edge is highlighted when no position can be found. Log output is batched in one
 * StringBuilder.
 */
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handler for checking elevation issues in lot lines
    /// </summary>
    public class ElevationErrorHandler : BaseErrorHandler
    {
        /// <summary>
        /// Results and flags from this handler are filed under the Elevations process type.
        /// </summary>
        public override ProcessType ProcessType => ProcessType.Elevations;

        /// <summary>
        /// All collaborators go straight to the base handler; displayFlags is only forwarded and is
        /// not read in this class.
        /// </summary>
        public ElevationErrorHandler(Editor editor, LayerManager layerManager,
            LabelManager labelManager, List<GeometryWrapperBase> geometryBase,
            bool displayFlags)
            : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        { }

        public override void Execute()
        {
            AddElevationLabelsAction();
        }

        /// <summary>
        /// Only the presence of some geometry is checked. The filter to valid, not fully enclosed
        /// edges happens later, so CanRun can be true while that list is empty; the pass then
        /// starts and ends with zero lines.
        /// </summary>
        public override bool CanRun()
        {
            return _geometryBase.Any();
        }

        /// <summary>
        /// An endpoint counts as owned elsewhere, and needs no elevation from this edge, when its
        /// node is missed, overlapping, a collinear continuation, or matches an entry in the fully
        /// enclosed endpoint index. Taken together, the first two terms amount to missed or
        /// overlapping.
        /// </summary>
        internal static bool IsEndpointOwnedElsewhere(
            NodeWrapper node,
            global::Utils.FeatureLine.FullyEnclosedEndpointIndex duplicateEndpoints)
        {
            return (node.IsMissed && !node.IsOverlapping)
                || node.IsOverlapping
                || node.IsCollinearContinuation
                || duplicateEndpoints.MeetsDuplicate(node);
        }

        /// <summary>
        /// Check if any feature lines are missing elevation data
        /// </summary>
        private void AddElevationLabelsAction()
        {
            string resultMessage = (string)_addingMessage.Clone();
            // The template is filled with the process type to form the message sent with the
            // started event.
            resultMessage = string.Format(resultMessage, ProcessType.Elevations);

            // Returning here still raises OnProcessingEnded, so the ended event fires even when no
            // lines are checked.
            if (!_canRun || _cancel) { OnProcessingEnded(); return; }

            int processedCount = 0;
            int invalidCount = 0;
            int errorCount = 0;

            // Build reusable StringBuilder for batched logging
            var logBuilder = new StringBuilder();

            // Only valid edges that are not fully enclosed are checked; their count drives the
            // progress totals and percentages.
            var validLines = _geometryBase
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge.IsValid && !edge.FullyEnclosed)
                .ToList();
            // The index is taken once per run, so every endpoint check in the loop tests against
            // the same set of duplicate endpoints.
            var duplicateEndpoints = global::Utils.FeatureLine.FullyEnclosedEndpointIndex.Current;

            OnProcessingStarted(resultMessage, validLines.Count, true);

            // Log initial count
            logBuilder.AppendLine("\nStarting elevation validation for " + validLines.Count + " lines");
            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            logBuilder.Clear();

            // Holds the edge being processed so the outer catch can log its handle and reset its
            // result.
            EdgeWrapperBase? currentLine = null;

            try
            {
                // The helper methods read feature lines through whatever top transaction is open
                // on the active database; none of them receives a transaction argument.
                var dtx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(AddElevationLabelsAction));

                try
                {
                    for (int i = 0; i < validLines.Count; i++)
                    {
                        // The counter is incremented before any skip, so processedCount counts
                        // loop iterations rather than only edges that reached validation.
                        processedCount++;
                        string resultError = string.Empty;
                        string label = string.Empty;
                        Color color = new();

                        if (validLines[i] is not EdgeWrapperBase lotLine) continue;
                        currentLine = lotLine;

                        // Batch progress updates every 15 lines instead of every iteration
                        if (i % 15 == 0 || i == validLines.Count - 1)
                        {
                            var progressMessage =
                                $"Validating elevations: {i+1} of {validLines.Count} complete ({Math.Round((double)(i + 1) / validLines.Count * 100)}%)";
                            OnProcessingProgressed(progressMessage);
                        }

                        // Cancel is checked once per line. The transaction is completed, keeping
                        // changes already made. Returning still runs both finally blocks, which
                        // dispose the transaction and raise OnProcessingEnded again.
                        if (_cancel)
                        {
                            OnProcessingEnded();
                            dtx.Complete();
                            return;
                        }

                        try
                        {
                            // A stored result with fewer than two entries, or of another type, is
                            // replaced by a fresh start/end pair. From here on, index 0 is always
                            // the start and index 1 the end.
                            var existingElevations = lotLine.Attributes.ElevationResult.Value as List<EdgeElevation>;
                            var startElevation = existingElevations is { Count: >= 2 }
                                ? existingElevations[0]
                                : new EdgeElevation();
                            var endElevation = existingElevations is { Count: >= 2 }
                                ? existingElevations[1]
                                : new EdgeElevation();
                            if (existingElevations is not { Count: >= 2 })
                            {
                                existingElevations = [startElevation, endElevation];
                            }

                            // An endpoint needs an elevation only when its node is naked and
                            // nothing else owns it; any other endpoint can never make the edge
                            // invalid.
                            bool startNodeNeedsElevation = lotLine.StartNode.IsNaked
                                && !IsEndpointOwnedElsewhere(lotLine.StartNode, duplicateEndpoints);
                            bool endNodeNeedsElevation = lotLine.EndNode.IsNaked
                                && !IsEndpointOwnedElsewhere(lotLine.EndNode, duplicateEndpoints);

                            // The sync may swap startElevation or endElevation for a new object
                            // filled from node or feature-line data. It writes that object into
                            // the same slot of existingElevations, so the list stored next stays
                            // in step with the locals.
                            SyncEdgeElevationFromResolvedSources(lotLine, isStart: true, startNodeNeedsElevation, ref startElevation, existingElevations, 0);
                            SyncEdgeElevationFromResolvedSources(lotLine, isStart: false, endNodeNeedsElevation, ref endElevation, existingElevations, 1);
                            lotLine.Attributes.ElevationResult.Value = existingElevations;

                            // An endpoint is missing only if it needs an elevation and either has
                            // a recorded error or has no resolved value from its stored entry or
                            // any live source.
                            bool startMissing = startNodeNeedsElevation
                                && !EndpointHasElevation(lotLine, isStart: true, startElevation);
                            bool endMissing = endNodeNeedsElevation
                                && !EndpointHasElevation(lotLine, isStart: false, endElevation);
                            // The second needs-elevation test repeats the one already inside
                            // startMissing and endMissing, so these flags equal those values.
                            bool startMissingElevation = startNodeNeedsElevation && startMissing;
                            bool endMissingElevation = endNodeNeedsElevation && endMissing;

                            // When both endpoints are satisfied, the synced list is kept and the
                            // edge is marked valid with nothing drawn.
                            if (!startMissingElevation && !endMissingElevation)
                            {
                                lotLine.Attributes.ElevationResult.Value = existingElevations;
                                lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                                continue;
                            }

                            invalidCount++;
                            resultError = "Failed Elevation for: " + lotLine.ObjectId.Handle.Value;
                            label = LayerManager.InvalidElevationLayerName;
                            color = LayerManager.InvalidElevationLayerColor;
                            var handleId = lotLine.ObjectId.Handle.ToString();
                            // New result objects are built so that a satisfied endpoint keeps its
                            // stored name, value, handle, status and error. A missing endpoint is
                            // marked invalid with this edge's handle and an error text. Distance
                            // carries the elevation value, as set by the sync.
                            var startResult = new EdgeElevation
                            {
                                Name = startElevation.Name ?? "Start",
                                Distance = startElevation.Distance,
                                HandleId = startMissingElevation ? handleId : startElevation.HandleId ?? handleId,
                                ActionResultType = startMissingElevation
                                    ? ActionResultType.Invalid
                                    : startElevation.ActionResultType,
                                Error = startMissingElevation
                                    ? DescribeMissingElevation(lotLine, startElevation, isStart: true)
                                    : startElevation.Error
                            };
                            var endResult = new EdgeElevation
                            {
                                Name = endElevation.Name ?? "End",
                                Distance = endElevation.Distance,
                                HandleId = endMissingElevation ? handleId : endElevation.HandleId ?? handleId,
                                ActionResultType = endMissingElevation
                                    ? ActionResultType.Invalid
                                    : endElevation.ActionResultType,
                                Error = endMissingElevation
                                    ? DescribeMissingElevation(lotLine, endElevation, isStart: false)
                                    : endElevation.Error
                            };
                            // The satisfied endpoint's copy keeps any value the sync filled in,
                            // because startElevation and endElevation were updated through ref.
                            var elevationList = new List<EdgeElevation> { startResult, endResult };
                            lotLine.Attributes.ElevationResult.Value = elevationList;
                            lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;

                            // Only flag the endpoint(s) that are missing an elevation.
                            string? firstFlagHandle = null;
                            // A flag square is drawn at each missing endpoint whose position can
                            // be found. Its handle is written to the result object after that
                            // object is already in elevationList; this works because the list
                            // holds the same EdgeElevation instances.
                            if (startMissingElevation && ResolveNakedEndpointPosition(lotLine, isStart: true) is { } startPosition)
                            {
                                _labelManager.DrawLabelSquareWithLayer(
                                    startPosition,
                                    label,
                                    color,
                                    out var startFlagId,
                                    lotLine.ObjectId,
                                    ProcessType.Elevations);
                                startResult.FlagHandleId = startFlagId.Handle.ToString();
                                // Because of ??=, the start flag's handle wins when both ends are
                                // flagged, so the edge-level FlagHandleId points at the start
                                // flag.
                                firstFlagHandle ??= startResult.FlagHandleId;
                            }
                            if (endMissingElevation && ResolveNakedEndpointPosition(lotLine, isStart: false) is { } endPosition)
                            {
                                _labelManager.DrawLabelSquareWithLayer(
                                    endPosition,
                                    label,
                                    color,
                                    out var endFlagId,
                                    lotLine.ObjectId,
                                    ProcessType.Elevations);
                                endResult.FlagHandleId = endFlagId.Handle.ToString();
                                firstFlagHandle ??= endResult.FlagHandleId;
                            }
                            // When no endpoint position could be resolved, the whole edge is
                            // highlighted instead, and that highlight's handle becomes the edge's
                            // flag handle.
                            if (firstFlagHandle == null)
                            {
                                HandleHighlightEdgeError(
                                    lotLine.ObjectId,
                                    label,
                                    color,
                                    message: resultError,
                                    out firstFlagHandle,
                                    ProcessType.Elevations);
                            }

                            lotLine.Attributes.ElevationResult.FlagHandleId = firstFlagHandle;
                            lotLine.Attributes.ElevationResult.HandleId = lotLine.HandleId;
                            lotLine.Attributes.ElevationResult.Error = resultError;
                            // This call comes after every field on the elevation result is set, so
                            // it sees the final flag handle, error and status.
                            lotLine.Attributes.SyncProcessResult(ProcessType.Elevations);

                            // Log only every 100th invalid line to avoid I/O overhead
                            if (invalidCount % 100 == 0)
                            {
                                // Runs for the 100th, 200th and later invalid edges. The buffer
                                // may also hold pending error lines, which are written out with
                                // it.
                                logBuilder.AppendLine($"Invalid elevation found: {lotLine.ObjectId.Handle.Value}");
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            // An edge that throws is recorded as valid with two empty elevations
                            // rather than as invalid, and the loop moves on to the next edge.
                            errorCount++;
                            logBuilder.AppendLine($"Error processing elevation for line {lotLine.ObjectId.Handle.Value}: {ex.Message}");
                            lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                            lotLine.Attributes.ElevationResult.Value = new List<EdgeElevation>
                            {
                                new EdgeElevation(),
                                new EdgeElevation()
                            };

                            // Batch error logging
                            if (errorCount % 50 == 0)
                            {
                                // Buffered error messages are written on every 50th error; any
                                // remainder is flushed after the loop.
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            // Handled the same way as the AutoCAD exception case above.
                            errorCount++;
                            logBuilder.AppendLine($"Error processing elevation for line {lotLine.ObjectId.Handle.Value}: {ex.Message}");
                            lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                            lotLine.Attributes.ElevationResult.Value = new List<EdgeElevation>
                            {
                                new EdgeElevation(),
                                new EdgeElevation()
                            };

                            // Batch error logging
                            if (errorCount % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }
                        }
                    }

                    // Flush any remaining batched logs
                    if (logBuilder.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                        logBuilder.Clear();
                    }

                    // Final summary log
                    logBuilder.AppendLine($"\nElevation validation complete: {processedCount} lines processed");
                    logBuilder.AppendLine($"Found {invalidCount} invalid elevations");
                    logBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");
                    GradingFeatureLinesLogger.Debug(logBuilder.ToString());

                    // Complete is reached only when the loop finishes. An exception thrown out of
                    // the loop skips it, and the finally block then only disposes the transaction.
                    dtx.Complete();
                }
                finally
                {
                    dtx?.Dispose();
                }
            }
            catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Catches anything ExceptionHelper does not treat as critical, including failures
                // while starting the transaction. Critical exceptions propagate after the finally
                // block runs.
                logBuilder.AppendLine($"\nFailed checking for elevation errors: {ex.Message} - {currentLine?.ObjectId.Handle}\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                // Only the edge in progress is reset to valid with empty elevations; edges already
                // processed keep the results they were given.
                if (currentLine != null)
                {
                    currentLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Valid;
                    currentLine.Attributes.ElevationResult.Value = new List<EdgeElevation>
                    {
                        new EdgeElevation(),
                        new EdgeElevation()
                    };
                }
                // The outer finally raises OnProcessingEnded as well, so on this path the event is
                // raised twice.
                OnProcessingEnded();
            }
            finally
            {
                // Runs on every exit from the try block, including the cancel return and normal
                // completion.
                OnProcessingEnded();
            }

        }

        private static bool HasResolvedElevation(double elevation)
        {
            // Whether a value counts as resolved is decided entirely by ElevationResolutionPolicy;
            // every check in this class goes through this wrapper.
            return ElevationResolutionPolicy.HasResolvedElevation(elevation);
        }

        private static bool HasRecordedFailure(EdgeElevation endpoint)
        {
            // A null endpoint or a blank error counts as no failure; any non-blank error text
            // counts as a failure.
            return !string.IsNullOrWhiteSpace(endpoint?.Error);
        }

        private static bool EndpointHasElevation(EdgeWrapperBase lotLine, bool isStart, EdgeElevation edgeElevation)
        {
            // A recorded error takes priority, so an endpoint with an error stays missing even if
            // its node has a usable elevation. Otherwise a valid stored value is enough, and
            // failing that a live lookup is tried.
            if (HasRecordedFailure(edgeElevation))
            {
                return false;
            }

            if (edgeElevation?.ActionResultType == ActionResultType.Valid && HasResolvedElevation(edgeElevation.Distance))
            {
                return true;
            }

            return TryResolveEndpointElevationZ(lotLine, isStart, out var elevationZ) && HasResolvedElevation(elevationZ);
        }

        private static string DescribeMissingElevation(EdgeWrapperBase lotLine, EdgeElevation endpoint, bool isStart)
        {
            // An existing error text is reused as it is. Otherwise a message naming the side and
            // the edge handle is built; for a handle value of 1234 at the end, it reads "End node
            // (naked) has no elevation for edge 1234".
            if (!string.IsNullOrWhiteSpace(endpoint?.Error))
            {
                return endpoint.Error;
            }

            var side = isStart ? "Start" : "End";
            return $"{side} node (naked) has no elevation for edge {lotLine.ObjectId.Handle.Value}";
        }

        private static void SyncEdgeElevationFromResolvedSources(
            EdgeWrapperBase lotLine,
            bool isStart,
            bool isNakedEndpoint,
            ref EdgeElevation edgeElevation,
            List<EdgeElevation> elevationList,
            int index)
        {
            // Fills an endpoint from node or feature-line data only when it needs an elevation,
            // has no recorded error and lacks a valid resolved value. In every other case, both
            // the ref argument and the list are left as they were.
            if (HasRecordedFailure(edgeElevation))
            {
                return;
            }

            if (!isNakedEndpoint || (edgeElevation.ActionResultType == ActionResultType.Valid
                && HasResolvedElevation(edgeElevation.Distance)))
            {
                return;
            }

            if (!TryResolveEndpointElevationZ(lotLine, isStart, out var elevationZ)
                || !HasResolvedElevation(elevationZ))
            {
                return;
            }

            // A new object replaces the ref argument, so fields not set here, such as Error and
            // FlagHandleId, are not carried over. The list slot must be overwritten too, because
            // it still refers to the old object.
            edgeElevation = new EdgeElevation
            {
                Name = edgeElevation.Name ?? (isStart ? "Start" : "End"),
                Distance = elevationZ,
                HandleId = lotLine.ObjectId.Handle.ToString(),
                ActionResultType = ActionResultType.Valid
            };
            elevationList[index] = edgeElevation;
        }

        private static bool TryResolveEndpointElevationZ(EdgeWrapperBase lotLine, bool isStart, out double elevationZ)
        {
            // Sources are tried in this order: the node's Elevation, the Z of its original
            // position, then the Z of the feature line's start or end point. The out value stays 0
            // if every attempt fails before the feature line is read.
            elevationZ = 0d;
            var node = isStart ? lotLine.StartNode : lotLine.EndNode;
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

            // Without a linked feature line there is no further source to try.
            if (lotLine.FeatureLineObjectId == null)
            {
                return false;
            }

            // No transaction is started here; if no top transaction is open on the active
            // database, the lookup gives up.
            var tm = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tm == null)
            {
                return false;
            }

            try
            {
                var featureLine = FeatureLineUtils.GetFeatureLineForRead(tm, lotLine.FeatureLineObjectId!.Value);
                if (featureLine == null)
                {
                    return false;
                }

                // The out value holds the feature line's Z even when the policy rejects it, so
                // callers must go by the return value.
                elevationZ = isStart ? featureLine.StartPoint.Z : featureLine.EndPoint.Z;
                return HasResolvedElevation(elevationZ);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // AutoCAD errors while opening the feature line are treated as no elevation rather
                // than passed up.
                return false;
            }
        }

        /// <summary>
        /// The flag position is the node's original position if it is set, otherwise the matching
        /// feature-line endpoint read through the top transaction. Null makes the caller highlight
        /// the whole edge instead.
        /// </summary>
        private static Point3dWrapper? ResolveNakedEndpointPosition(EdgeWrapperBase lotLine, bool isStart)
        {
            var node = isStart ? lotLine.StartNode : lotLine.EndNode;
            if (node?.OriginalPosition != null)
            {
                return node.OriginalPosition;
            }

            if (lotLine.FeatureLineObjectId == null)
            {
                return null;
            }

            var tm = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (tm == null)
            {
                return null;
            }

            try
            {
                var featureLine = FeatureLineUtils.GetFeatureLineForRead(tm, lotLine.FeatureLineObjectId!.Value);
                if (featureLine == null)
                {
                    return null;
                }

                var endpoint = isStart ? featureLine.StartPoint : featureLine.EndPoint;
                return Point3dWrapper.ToPoint3dWrapper(endpoint);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // AutoCAD errors here likewise yield null, which sends the caller to the edge
                // highlight.
                return null;
            }
        }
    }
}
