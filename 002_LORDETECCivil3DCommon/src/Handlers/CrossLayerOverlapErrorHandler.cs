/*
 * Checks each lot line against curves on other layers and flags a lot line that lies fully inside
 * a longer curve. Execute gathers usable edges from both lists, builds a spatial lookup over the
 * other-layer edges and adds the lot lines' extents to the same extents cache. It then asks that
 * lookup for nearby candidates for each lot line and tests them in order, stopping at the first
 * one that encloses it. A hit marks the lot line Invalid, can draw a leader flag and appends an
 * OperationResult to the lot line's overlap attributes. All reads and flag creation share one
 * transaction, and the base class's start, progress and end events frame the run.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.FeatureLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Detects lot lines that are enclosed by another relevant feature line.
    /// </summary>
    public class CrossLayerOverlapErrorHandler : OverlapErrorHandler
    {
        private static readonly GradingFeatureLinesLogger _log = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Curves on other layers to test the lot lines against; a null argument becomes an empty
        /// list, so CanRun's Any call never sees null.
        /// </summary>
        private readonly List<GeometryWrapperBase> _otherLayerGeometry;
        /// <summary>
        /// Passed both when the spatial lookup is built and when candidates are queried, so the two
        /// use the same margin.
        /// </summary>
        private const double OverlapTolerance = 1.0;

        public CrossLayerOverlapErrorHandler(
            Editor editor,
            LayerManager layerManager,
            LabelManager labelManager,
            List<GeometryWrapperBase> lotLines,
            List<GeometryWrapperBase> otherLayerGeometry,
            bool displayFlags)
            : base(editor, layerManager, labelManager, lotLines, displayFlags)
        {
            // The {0} placeholder in the message is filled with ProcessType when the run starts.
            _otherLayerGeometry = otherLayerGeometry ?? new List<GeometryWrapperBase>();
            _addingMessage = "Checking lot lines against other layers for duplicate {0}";
        }

        /// <summary>
        /// True only when there is at least one lot line and at least one other-layer curve; with
        /// either list empty, no pair exists to compare.
        /// </summary>
        public override bool CanRun()
        {
            return _geometryBase != null
                   && _geometryBase.Any()
                   && _otherLayerGeometry.Any();
        }

        public override void Execute()
        {
            AddCrossLayerOverlapLabels();
        }

        /// <summary>
        /// OfType keeps only edge wrappers and drops nulls, so point or other geometry wrappers
        /// never reach the overlap checks. Edges whose ObjectId is invalid or already erased are
        /// removed so later GetObject calls don't fail on them.
        /// </summary>
        private static List<EdgeWrapperBase> UsableEdges(IEnumerable<GeometryWrapperBase> source)
        {
            return source
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge != null
                               && edge.ObjectId.IsValid
                               && !edge.ObjectId.IsErased)
                .ToList();
        }

        /// <summary>
        /// Every exit path calls OnProcessingEnded, including the early returns, so listeners
        /// waiting for the end event are always released.
        /// </summary>
        private void AddCrossLayerOverlapLabels()
        {
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            var lotLines = UsableEdges(_geometryBase);
            // Edges that IsLotLineEdge reports as lot lines are removed, so the other-layer list
            // holds only curves that can enclose a lot line.
            var otherEdges = UsableEdges(_otherLayerGeometry)
                .Where(edge => !PiPointsPopulator.IsLotLineEdge(edge))
                .ToList();

            if (lotLines.Count == 0 || otherEdges.Count == 0)
            {
                OnProcessingEnded();
                return;
            }

            // The message is cloned before formatting, so the shared template string itself is
            // never passed to Format.
            var description = string.Format((string)_addingMessage.Clone(), ProcessType);
            OnProcessingStarted(description, lotLines.Count, true);

            var logBuffer = new StringBuilder();
            logBuffer.AppendLine($"\nStarting cross-layer overlap validation: {lotLines.Count} lot lines vs {otherEdges.Count} other-layer curves");
            GradingFeatureLinesLogger.Debug(logBuffer.ToString());
            logBuffer.Clear();

            var comparisons = 0;
            var flagged = 0;
            var errors = 0;

            try
            {
                using (var transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(AddCrossLayerOverlapLabels)))
                {
                    var transaction = transactionContext.Transaction;
                    if (transaction == null)
                    {
                        GradingFeatureLinesLogger.Debug("\n[CrossLayerOverlap] No active transaction — skipping cross-layer overlap pass");
                        OnProcessingEnded();
                        return;
                    }
                    // Builds the lookup over other-layer edges only. The returned search tolerance
                    // is passed back into every candidate query below.
                    var (otherSpatialCache, otherExtentsCache, otherSearchTolerance) =
                        CreateSpatialLookupForOverlaps(otherEdges, transaction, OverlapTolerance);

                    // The candidate query receives this extents cache and is given each lot line.
                    // Lot-line extents are added to it here, reading the curve only when the id is
                    // not already cached and the curve passes IsCurveUsable. A lot line already
                    // cached is not read again.
                    foreach (var edge in lotLines)
                    {
                        if (_cancel) break;
                        if (!otherExtentsCache.ContainsKey(edge.ObjectId))
                        {
                            var curve = transaction.GetObject(edge.ObjectId, OpenMode.ForRead) as Curve;
                            if (global::Utils.CurveUtils.Checker.IsCurveUsable(curve))
                            {
                                otherExtentsCache[edge.ObjectId] = curve.GeometricExtents;
                            }
                        }
                    }

                    var checkedCount = 0;
                    foreach (var lotLine in lotLines)
                    {
                        if (_cancel) break;

                        checkedCount++;
                        // The throttled update fires on every 15th lot line (15, 30, 45 …), while
                        // the plain progress event below fires for each one.
                        if (checkedCount % 15 == 0)
                        {
                            UpdateProgressWithThrottling(
                                $"Checking lot line {checkedCount} of {lotLines.Count} against other layers");
                        }

                        // A failure on one lot line is counted and logged with its handle and
                        // layer, and the loop moves on to the next lot line.
                        try
                        {
                            var candidates = GetCandidateEdgesForOverlaps(
                                otherSpatialCache,
                                otherExtentsCache,
                                lotLine,
                                OverlapTolerance,
                                otherSearchTolerance);

                            foreach (var otherEdge in candidates)
                            {
                                if (_cancel) break;

                                comparisons++;
                                if (!TryRecordEnclosedLotLine(transaction, lotLine, otherEdge, logBuffer)) continue;

                                flagged++;
                                // Stops at the first enclosing curve, so a lot line is flagged at
                                // most once per run even if several curves enclose it.
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            errors++;
                            _log.LogError("CrossLayerOverlapErrorHandler.Edge",
                                "Error checking lot line against other layers", ex,
                                new Dictionary<string, object>
                                {
                                    ["EdgeId"] = lotLine.HandleId,
                                    ["LayerName"] = lotLine.LayerName
                                });
                        }

                        OnProcessingProgressed(
                            $"Checked {checkedCount}/{lotLines.Count} lot lines against other layers");
                    }

                    // Breaking out on cancel still reaches Complete, so results and flags recorded
                    // before the stop stay in the transaction.
                    transactionContext.Complete();
                }
            }
            catch (Exception ex)
            {
                errors++;
                _log.LogError("CrossLayerOverlapErrorHandler.Execute",
                    "Cross-layer overlap validation failed", ex,
                    new Dictionary<string, object>());
            }

            logBuffer.AppendLine($"\nCross-layer overlap validation complete: {lotLines.Count} lot lines processed, {flagged} enclosed in another layer, {comparisons} comparisons made, {errors} errors\n");
            GradingFeatureLinesLogger.Debug(logBuffer.ToString());

            OnProcessingEnded();
        }

        /// <summary>
        /// Returns true only when the other curve fully encloses the lot line over at least
        /// MinIssueLengthToFlag and no matching operation is recorded yet.
        /// </summary>
        private bool TryRecordEnclosedLotLine(
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            EdgeWrapperBase lotLine,
            EdgeWrapperBase otherEdge,
            StringBuilder logBuffer)
        {
            // A curve present in both lists would otherwise be found to enclose itself.
            if (lotLine.ObjectId.Equals(otherEdge.ObjectId)) return false;

            /*
             * Only the smaller lot line can be fully enclosed by another
             * relevant curve.
             */
            if (lotLine.GetLength() > otherEdge.GetLength()) return false;

            var overlap = global::Utils.CurveUtils.OverlapDetector.CheckForOverlappingSegments(
                lotLine,
                otherEdge,
                DocumentManager.GlobalEqualPointTolerance);

            if (overlap?.OverlapCurve == null) return false;

            if (overlap.OverlapType != OverlapErrorType.FullyEnclosed) return false;

            if (overlap.OverlapLength < DocumentManager.MinIssueLengthToFlag) return false;

            // Skips the pair when either the lot line or the enclosing curve already reports an
            // existing operation for this overlap.
            if (HasExistingOverlapOperation(lotLine, overlap)
                || HasExistingOverlapOperation(otherEdge, overlap))
            {
                return false;
            }

            // The lot line is marked Invalid even when flags are hidden; FlagHandleId is then an
            // empty string.
            lotLine.Attributes.OverlapResult.ActionResultType = ActionResultType.Invalid;
            var flagHandleId = _displayFlags
                ? CreateOverlapFlag(transaction, lotLine, overlap, logBuffer)
                : string.Empty;
            overlap.FlagHandleId = flagHandleId;

            var operationResult = new OperationResult(ProcessType)
            {
                HandleId = lotLine.HandleId,
                FlagHandleId = flagHandleId,
                ActionResultType = ActionResultType.Invalid,
                Value = overlap
            };

            // Appends to an existing result list. Without one, a new list is created holding
            // this result.
            if (lotLine.Attributes.OverlapResult.Value is List<OperationResult> existingResults)
            {
                ResetNullList(existingResults);
                existingResults.Add(operationResult);
            }
            else
            {
                lotLine.Attributes.OverlapResult.Value = new List<OperationResult>
                {
                    operationResult
                };
            }

            // The overlap length is written with four decimals, e.g. 3.14159 becomes 3.1416.
            logBuffer.AppendLine($"Lot line {lotLine.HandleId} is fully enclosed by {otherEdge.LayerName} {otherEdge.HandleId} over {overlap.OverlapLength:F4}");
            return true;
        }

        /// <summary>
        /// Returns the handle of the new leader label as a string, or an empty string when no
        /// usable label object came back.
        /// </summary>
        private string CreateOverlapFlag(
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            EdgeWrapperBase lotLine,
            global::Dtos.OverlapSegmentDto overlap,
            StringBuilder logBuffer)
        {
            Autodesk.AutoCAD.Geometry.Point3d overlapMidPoint;
            // Prefers a midpoint placed on the lot line itself. If the curve can't be read as a
            // Curve, or the calculation throws, the midpoint falls back to half the overlap
            // curve's length, and a thrown error is logged.
            try
            {
                var originalCurve = transaction.GetObject(lotLine.ObjectId, OpenMode.ForRead) as Curve;
                overlapMidPoint = originalCurve != null
                    ? MidPoint.GetOverlapMidpointOnOriginalCurve(originalCurve, overlap.OverlapCurve, DocumentManager.GlobalEqualPointTolerance)
                    : MidPoint.GetMidpointByLength(overlap.OverlapCurve);
            }
            catch (Exception ex)
            {
                overlapMidPoint = MidPoint.GetMidpointByLength(overlap.OverlapCurve);
                logBuffer.AppendLine($"Error calculating cross-layer overlap midpoint: {ex.Message}");
            }

            var textPosition = new Point3dWrapper(
                overlapMidPoint.X,
                overlapMidPoint.Y,
                overlapMidPoint.Z);
            // The leader point sits 0.3 units up and right of the text. Example: a midpoint at
            // (100, 50, 2) gives a leader at (100.3, 50.3, 2).
            var leaderPosition = new Point3dWrapper(
                textPosition.X + 0.3,
                textPosition.Y + 0.3,
                textPosition.Z);

            _labelManager.CreateLeaderLabel(
                overlap,
                textPosition,
                leaderPosition,
                LayerManager.InvalidOverlapLayerName,
                LayerManager.OverlappingCurvesLayerColor,
                out var flagObjectId,
                lotLine.ObjectId,
                ProcessType,
                null,
                null);

            // Only a valid, non-null, non-erased id counts as a created flag.
            if (flagObjectId.IsValid && !flagObjectId.IsNull && !flagObjectId.IsErased)
            {
                return flagObjectId.Handle.ToString();
            }

            logBuffer.AppendLine($"Warning: Failed to create leader label for cross-layer overlap on {lotLine.HandleId}");
            return string.Empty;
        }
    }
}
