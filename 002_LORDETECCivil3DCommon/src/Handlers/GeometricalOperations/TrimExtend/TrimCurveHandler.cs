/*
 * Trims a curve back to the point where it crosses a cutting curve and rewrites the trimmed
 * geometry into the existing entity rather than creating a new one. ShortenCurveAtIntersection is
 * the single public entry: it checks the database, then sends xref block-definition curves to the
 * xref path and all other curves to the host-space path, reusing the live top transaction or
 * opening, committing and aborting its own. The host-space path intersects, picks a candidate away
 * from the curve's ends, splits there, lets HangSideResolver choose the kept piece and copies it
 * into the original by curve type. The xref path either trims a temporary host clone by
 * re-entering the public method with forceHostSpaceTrim and writes the result back under the xref
 * file lock, or trims directly inside the xref database. Both report how closely one end now meets
 * the intersection, compared against DocumentManager.HangResolvedTolerance.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using static LORDETEC.Civil3D.Common.Resolvers.HangingIssueResolver;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services.Xref;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Handles curve trimming operations (shortening curves at intersections)
    /// </summary>
    public class TrimCurveHandler : BaseTrimExtendHandler
    {
        /// <summary>
        /// Shortens a curve at the point where it intersects with another curve
        /// </summary>
        /// <param name="currentCurveId">The curve to be shortened</param>
        /// <param name="testingCurveId">The curve to intersect with</param>
        /// <param name="edgeWrapper">Optional EdgeWrapper to update after shortening</param>
        /// <param name="hangNodeReferenceWcs"> World point near the host grading node (e.g. HangLocationPoint). When
        /// trimming a block xref lot line, used after transforming into definition space so PickSegmentToKeepAfterSplit
        /// can choose the correct split piece. Null for host-space curves (lenshot and similar).</param>
        /// <param name="forceHostSpaceTrim">When true, always trims in host space even for xref definition curves.</param>
        /// <returns>TrimExtendResult indicating success/failure</returns>
        public TrimExtendResult ShortenCurveAtIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper = null,
            Point3d? hangNodeReferenceWcs = null,
            bool forceHostSpaceTrim = false)
        {
            // Logs the call before any validation so that failed runs still leave the two handles
            // in the log; a missing wrapper is written as the text "null" rather than throwing.
            _logger.LogOperation(
                "TrimCurveHandler.ShortenCurveAtIntersection",
                "=== STARTING SHORTEN CURVE AT INTERSECTION ===",
                new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() },
                    { "EdgeWrapperNull", edgeWrapper == null },
                    { "EdgeWrapperHandleId", edgeWrapper?.HandleId ?? "null" }
                });

            // Validate database and transaction manager
            if (Database == null)
            {
                // Without a database nothing has been opened yet, so the method can return an
                // Error result directly with nothing to roll back.
                _logger.LogError(
                    "TrimCurveHandler.ShortenCurveAtIntersection",
                    "=== DATABASE IS NULL ===",
                    null,
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Database is not available. An active document is required."
                };
            }
            // Checked before any TopTransaction or StartTransaction access below, which would
            // otherwise dereference a null manager.
            if (Database.TransactionManager == null)
            {
                _logger.LogError(
                    "TrimCurveHandler.ShortenCurveAtIntersection",
                    "=== TRANSACTION MANAGER IS NULL ===",
                    null,
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Transaction manager is not available."
                };
            }

            // === XREF/BLOCK CURVE ROUTING ===
            // The xref trim path is taken ONLY for a genuine xref-definition curve.
            if (!forceHostSpaceTrim && BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(currentCurveId, Database))
            {
                // Reusing the caller's outer transaction means the cutting-curve read and the
                // temporary host clone join it, and committing or aborting stays with the caller.
                var topXrefTx = Database.TransactionManager.TopTransaction;
                if (topXrefTx != null)
                {
                    // The xref result is passed straight back; this method does not commit or
                    // abort a transaction it did not start.
                    return ShortenXrefDefinitionCurveAtIntersection(
                        currentCurveId, testingCurveId, edgeWrapper,
                        topXrefTx, hangNodeReferenceWcs);
                }

                // No live TopTransaction: open one just for the cutting-curve read and the xref write.
                _logger.LogOperation(
                    "TrimCurveHandler.ShortenCurveAtIntersection",
                    "Xref trim: no host TopTransaction — starting host transaction for cutting-curve read",
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });

                // `using var` disposes the transaction when the method returns; the explicit
                // Commit or Abort below decides whether the xref trim's host-side edits survive.
                using var xrefHostTx = Database.TransactionManager.StartTransaction();
                var r = ShortenXrefDefinitionCurveAtIntersection(
                    currentCurveId, testingCurveId, edgeWrapper,
                    xrefHostTx, hangNodeReferenceWcs);
                // Committing only on success keeps a failed xref trim from leaving host-side
                // edits, such as the temporary clone, in the drawing.
                if (r.Success) xrefHostTx.Commit(); else xrefHostTx.Abort();
                return r;
            }

            // === HOST-SPACE CURVE ROUTING ===
            // Non-xref path (lenshot, host-space lot lines). The host transaction can be null; in that
            // case start our own short host transaction so the trim never has to bail.
            var testTxForHost = Database.TransactionManager.TopTransaction;
            // Same reuse rule as the xref branch: with an outer transaction present, the caller
            // owns commit and abort.
            if (testTxForHost != null)
            {
                return ShortenHostSpaceCurveAtIntersection(testTxForHost, currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs);
            }

            _logger.LogOperation(
                "TrimCurveHandler.ShortenCurveAtIntersection",
                "No TopTransaction — starting document transaction for LORDETEC trim",
                new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() }
                });

            // Own transaction for a standalone call; it is disposed when the method returns, so
            // the Commit or Abort below is the only thing that decides whether the trim persists.
            using var ownHostTx = Database.TransactionManager.StartTransaction();
            var hostResult = ShortenHostSpaceCurveAtIntersection(ownHostTx, currentCurveId, testingCurveId, edgeWrapper, hangNodeReferenceWcs);
            if (hostResult.Success) ownHostTx.Commit(); else ownHostTx.Abort();
            return hostResult;
        }

        /// <summary>
        /// Host-space trim body: all geometry lives directly in the host's coordinate system (lenshot
        /// extension lines, host closing links, etc.). Makes the current curve editable, intersects it with
        /// the testing curve, splits at the selected intersection and keeps the piece chosen relative to
        /// the hang node reference.
        /// </summary>
        private TrimExtendResult ShortenHostSpaceCurveAtIntersection(
            Transaction tr,
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Point3d? hangNodeReferenceWcs)
        {

            // Only AutoCAD runtime, argument and null-reference exceptions are turned into failure
            // results here; any other exception type propagates to the caller.
            try
            {
                // Copied so that TryEnsureEditableCurrentSpaceCurve can replace it through ref
                // with an editable current-space id while currentCurveId keeps the caller's handle
                // for logging.
                var editableCurveId = currentCurveId;
                if (!BlockExtractReviewGeometryHelper.TryEnsureEditableCurrentSpaceCurve(
                        tr,
                        Database,
                        edgeWrapper,
                        ref editableCurveId,
                        out var editableCurveError))
                {
                    // The helper's own message is preferred; the fixed text is used only when it
                    // reports failure without one.
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = editableCurveError ?? "Block/xref curve could not be prepared for trim."
                    };
                }

                // Either cast yields null when the object is not a Curve; both results go to
                // ValidateCurves, and any non-null result from it ends the trim.
                var currentCurve = tr.GetObject(editableCurveId, OpenMode.ForWrite) as Curve;
                var testingCurve = tr.GetObject(testingCurveId, OpenMode.ForRead) as Curve;

                // Validate curves
                var validationError = ValidateCurves(currentCurve, testingCurve, "TrimCurveHandler");
                if (validationError != null) return validationError;

                // Find intersection
                Point3d? selectedIntersection;
                int trimCandidateCount;
                using (Point3dCollection pts = new Point3dCollection())
                {
                    // Intersect.OnBothOperands returns only points lying on both curves as drawn,
                    // without extending either one, so a cutter that stops short of the curve
                    // gives zero points.
                    currentCurve.IntersectWith(testingCurve, Intersect.OnBothOperands,
                        pts, IntPtr.Zero, IntPtr.Zero);
                    // The raw count is saved before the collection is disposed so the failure
                    // message can tell "no intersection" from "only unusable intersections".
                    trimCandidateCount = pts.Count;
                    selectedIntersection = SelectTrimIntersection(pts, currentCurve, testingCurve, hangNodeReferenceWcs);
                }

                // Null here means SelectTrimIntersection rejected every candidate, or that
                // IntersectWith found none at all.
                if (selectedIntersection == null)
                {
                    _logger.LogError(
                        "TrimCurveHandler.ShortenCurveAtIntersection",
                        "=== NO USABLE INTERSECTION FOUND ===",
                        null,
                        new Dictionary<string, object>
                        {
                            { "CurrentCurveId", currentCurveId.Handle.ToString() },
                            { "TestingCurveId", testingCurveId.Handle.ToString() },
                            { "CandidateCount", trimCandidateCount }
                        });
                    // A count of zero gives the plain no-intersection message; any other count
                    // means candidates existed but none survived selection, reported as the
                    // endpoint case.
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = trimCandidateCount == 0
                            ? "No intersection found between the curves."
                            : "Every intersection sits on an endpoint of the curve being trimmed, so trimming would remove nothing.",
                        EndsMatched = false
                    };
                }

                // From here on the selected point is a non-null Point3d already projected onto the
                // curve when snapping moved it.
                var intersection = selectedIntersection.Value;

                // Split + pick + write.
                var splitParam0 = currentCurve.GetClosestPointTo(intersection, false);
                var param0 = currentCurve.GetParameterAtPoint(splitParam0);
                // Splitting at the start or end parameter would leave one piece identical to the
                // whole curve, so the trim is refused before GetSplitCurves is called.
                if (HangSideResolver.IsSplitParameterAtCurveEnd(currentCurve, param0))
                {
                    _logger.LogError(
                        "TrimCurveHandler.ShortenCurveAtIntersection",
                        "=== SPLIT PARAMETER LIES ON A CURVE ENDPOINT — TRIM WOULD REMOVE NOTHING ===",
                        null,
                        new Dictionary<string, object>
                        {
                            { "CurrentCurveId", currentCurveId.Handle.ToString() },
                            { "TestingCurveId", testingCurveId.Handle.ToString() },
                            { "IntersectionParam", param0 },
                            { "StartParam", currentCurve.StartParam },
                            { "EndParam", currentCurve.EndParam }
                        });
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "Intersection lies on an endpoint of the curve being trimmed, so the split would remove nothing.",
                        EndsMatched = false
                    };
                }

                // One split parameter, so an ordinary open curve is expected to come back as
                // exactly two pieces.
                var splitParams = new DoubleCollection();
                splitParams.Add(param0);

                var splitCurves = currentCurve.GetSplitCurves(splitParams);
                // Any piece count other than two is rejected, and the pieces are disposed first
                // because they are in-memory objects not owned by the database.
                if (splitCurves.Count != 2)
                {
                    CleanupSplitCurves(splitCurves);
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = $"Expected 2 curves after split, got {splitCurves.Count}."
                    };
                }

                // The pieces are not database-resident; `as Curve` leaves a null reference if an
                // element is some other object type.
                var piece0 = splitCurves[0] as Curve;
                var piece1 = splitCurves[1] as Curve;

                // The hang reference is already in host coordinates here, so it is compared with
                // the pieces without any transformation.
                var segmentToKeep = HangSideResolver.PickSegmentToKeepAfterSplit(
                    piece0,
                    piece1,
                    hangNodeReferenceWcs);

                // Copying the kept piece's geometry into the existing entity keeps its ObjectId
                // and properties, instead of erasing it and appending a new entity.
                var updateSuccess = UpdateCurveGeometry(currentCurve, segmentToKeep, intersection, tr);

                // Disposal must follow UpdateCurveGeometry, since that method still reads vertices
                // and points from the kept piece.
                CleanupSplitCurves(splitCurves);

                // Quantify what the trim achieved so callers can verify (for host-space curves the
                // "WCS" coordinates here are already host-space coords).
                var intersectionWcs = intersection;
                // After a successful trim one end of the curve should sit on the intersection; the
                // nearer end's distance measures that. Example: ends 0.002 and 35.7 away give a
                // coincidence of 0.002.
                var kept1a = intersectionWcs.DistanceTo(currentCurve.StartPoint);
                var kept1b = intersectionWcs.DistanceTo(currentCurve.EndPoint);
                var coincidenceWcs = System.Math.Min(kept1a, kept1b);
                // EndsMatched needs both a successful geometry update and a coincidence within the
                // tolerance; a failed update is never reported as matched.
                var endsMatchedWcs = updateSuccess && coincidenceWcs <= DocumentManager.HangResolvedTolerance;
                _logger.LogOperation(
                    "TrimCurveHandler.Coincidence",
                    "Measured end coincidence after trim",
                    new Dictionary<string, object>
                    {
                        { "Coincidence", coincidenceWcs },
                        { "Threshold", DocumentManager.HangResolvedTolerance },
                        { "EndsMatched", endsMatchedWcs },
                        { "Updated", updateSuccess }
                    });

                if (updateSuccess)
                {
                    // The wrapper is refreshed from the already-updated curve inside the same
                    // transaction, so it sees the shortened geometry.
                    if (edgeWrapper != null)
                    {
                        CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening(edgeWrapper, currentCurve, tr);
                    }

                    // Length is computed only for the debug message and does not affect the
                    // result.
                    var finalPartLength = global::Utils.Length.GetCurveLength(currentCurve);
                    GradingFeatureLinesLogger.Debug($"\nCurve successfully shortened in-place. Kept segment length: {finalPartLength:F2}");

                    return new TrimExtendResult
                    {
                        Success = true,
                        Status = PromptStatus.OK,
                        ErrorMessage = null,
                        CoincidenceDistance = coincidenceWcs,
                        EndsMatched = endsMatchedWcs
                    };
                }
                else
                {
                    // The failure result still carries the measured coincidence so callers can
                    // inspect how far off the curve ended up.
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "Failed to update curve geometry in-place.",
                        CoincidenceDistance = coincidenceWcs,
                        EndsMatched = false
                    };
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception acEx)
            {
                // AutoCAD runtime errors are written only to the debug logger, unlike the argument
                // and null-reference cases, which also go to the structured log.
                GradingFeatureLinesLogger.Debug($"\nError in ShortenCurveAtIntersection: {acEx.Message}");
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = acEx.Message
                };
            }
            catch (ArgumentException argEx)
            {
                _logger.LogError(
                    "TrimCurveHandler.ShortenCurveAtIntersection",
                    "=== ERROR IN SHORTEN CURVE AT INTERSECTION ===",
                    argEx,
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() },
                        { "ExceptionMessage", argEx.Message }
                    });
                GradingFeatureLinesLogger.Debug($"\nError in ShortenCurveAtIntersection: {argEx.Message}");
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = argEx.Message
                };
            }
            catch (NullReferenceException nullEx)
            {
                _logger.LogError(
                    "TrimCurveHandler.ShortenCurveAtIntersection",
                    "=== ERROR IN SHORTEN CURVE AT INTERSECTION ===",
                    nullEx,
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() },
                        { "ExceptionMessage", nullEx.Message }
                    });
                GradingFeatureLinesLogger.Debug($"\nError in ShortenCurveAtIntersection: {nullEx.Message}");
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = nullEx.Message
                };
            }
        }

        /// <summary>
        /// Builds trim target points from testing-curve WCS segments only (no <see cref="Curve.IntersectWith"/> against the testing entities).
        /// </summary>
        private static Point3d? TryWcsIntersectEdgeWrapperWithHostPlanSegments(
            EdgeWrapperBase edgeWrapper,
            IReadOnlyList<(Point3d A, Point3d B)> hostPlanSegs)
        {
            // Returns null when the wrapper or either endpoint is missing, or when there are no
            // host segments to intersect against.
            if (edgeWrapper?.StartPoint == null || edgeWrapper.EndPoint == null
                || hostPlanSegs == null || hostPlanSegs.Count == 0)
                return null;

            // Rebuilds the wrapper endpoints as Point3d values from their X, Y and Z so they can
            // be passed to the intersection proxy.
            var p0 = new Point3d(
                edgeWrapper.StartPoint.X,
                edgeWrapper.StartPoint.Y,
                edgeWrapper.StartPoint.Z);
            var p1 = new Point3d(
                edgeWrapper.EndPoint.X,
                edgeWrapper.EndPoint.Y,
                edgeWrapper.EndPoint.Z);
            // The wrapper's endpoints form a chord that is intersected with the host plan
            // segments; the resulting point is in world coordinates, like the segments.
            if (XrefTrimIntersectionProxy.TryIntersectPlanLotWithHostSegments(
                    p0, p1, hostPlanSegs, out var ip))
                return ip;
            return null;
        }

        /// <summary>
        /// Trims a lot-line curve that lives inside a block definition (xref). When the host cutting curve
        /// can be read, the trim runs on a host clone and is written back into the xref definition;
        /// otherwise it runs in definition space inside the xref database.
        /// </summary>
        private TrimExtendResult ShortenXrefDefinitionCurveAtIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Transaction hostTr,
            Point3d? hangNodeReferenceWcs = null)
        {
            // The xref database is taken from the curve's own ObjectId, not from the handler's
            // host Database property.
            var xrefDb = currentCurveId.Database;
            // Without a wrapper or transform, the identity matrix is used and definition
            // coordinates are treated as world coordinates.
            var defToWorld = edgeWrapper?.BlockDefinitionToWorld ?? Matrix3d.Identity;
            Matrix3d worldToDef;
            try
            {
                // Inverse throws for a singular matrix, for example a zero scale; that case ends
                // the trim with an Error result instead of an exception.
                worldToDef = defToWorld.Inverse();
            }
            catch (System.Exception)
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Could not map between xref definition and world coordinates for trim."
                };
            }

            // The host database is made the working database for the whole xref trim, and the
            // finally block sets it again, so this method always leaves the host as the working
            // database.
            var hostDbSav = Database;
            try
            {
                if (!object.ReferenceEquals(
                        HostApplicationServices.WorkingDatabase,
                        hostDbSav))
                    HostApplicationServices.WorkingDatabase = hostDbSav;

                // ----- Try to read the host cutting curve and build host-space testing points -----
                bool haveHostCuttingChord = false;
                bool haveHostCuttingCurve = false;
                var hostPlanSegments = new List<(Point3d A, Point3d B)>();
                try
                {
                    // A null transaction or an invalid or null testing id skips the host read
                    // entirely and leaves both flags false.
                    if (hostTr != null && testingCurveId.IsValid && !testingCurveId.IsNull)
                    {
                        // Passing false for openErased means an erased cutting curve is not opened
                        // and counts as unavailable.
                        if (hostTr.GetObject(testingCurveId, OpenMode.ForRead, false)
                                is Curve hostCut)
                        {
                            haveHostCuttingCurve = true;
                            XrefTrimIntersectionProxy.CollectPlanSegmentsFromHostCurve(
                                hostCut,
                                hostPlanSegments);
                            haveHostCuttingChord = hostPlanSegments.Count > 0;
                        }
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // A failed host read only logs; the flags stay false and the definition-space
                    // fallback can still run.
                    _logger.LogOperation(
                        "TrimCurveHandler.XrefHostCuttingChord",
                        "Failed to read host cutting curve or collect plan segments (continuing without host chord).",
                        new Dictionary<string, object> { { "Message", ex.Message } });
                }

                // A cutting curve that opens but yields no segments is treated as degenerate and
                // fails outright, instead of falling back to definition space.
                if (haveHostCuttingCurve && !haveHostCuttingChord)
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage =
                            "The cutting curve in the host drawing is degenerate (no usable span for intersection)."
                    };
                }

                // The clone write-back path is chosen when a host chord exists, or when the
                // testing curve opens in the host as a Curve that is not itself an xref-definition
                // curve; otherwise the xref-database-only path runs.
                var finalizeOnHostWritebackPath = false;
                if (hostTr != null)
                {
                    if (haveHostCuttingChord)
                        finalizeOnHostWritebackPath = true;
                    else
                    {
                        // This probe reopens the testing curve even after the first read produced
                        // no chord; an AutoCAD error here only logs and leaves the fallback path
                        // selected.
                        try
                        {
                            if (hostTr.GetObject(testingCurveId, OpenMode.ForRead, false) is Curve)
                            {
                                if (!BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(testingCurveId, Database))
                                    finalizeOnHostWritebackPath = true;
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            _logger.LogOperation(
                                "TrimCurveHandler.XrefHostCloneWritebackProbe",
                                "Host clone writeback probe failed (falling back to definition-space shorten).",
                                new Dictionary<string, object> { { "Message", ex.Message } });
                        }
                    }
                }

                // Any exception from either trim path becomes a failure result, and the finally
                // block still restores the working database.
                try
                {
                    if (finalizeOnHostWritebackPath)
                    {
                        return ShortenXrefViaHostCloneWriteback(
                            currentCurveId,
                            testingCurveId,
                            edgeWrapper,
                            hostTr,
                            hangNodeReferenceWcs,
                            xrefDb,
                            defToWorld,
                            worldToDef);
                    }

                    // Fallback: no usable host-side cutting curve / no host tr. Work inside the xref
                    // database and intersect against the definition lot line directly.
                    return ShortenXrefDefinitionCurveInXrefDatabaseOnly(
                        currentCurveId: currentCurveId,
                        testingCurveId: testingCurveId,
                        edgeWrapper: edgeWrapper,
                        hangNodeReferenceWcs: hangNodeReferenceWcs,
                        xrefDb: xrefDb,
                        defToWorld: defToWorld,
                        worldToDef: worldToDef,
                        haveHostCuttingChord: haveHostCuttingChord,
                        hostPlanSegments: hostPlanSegments);
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nError shortening xref definition curve: {ex.Message}");
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = ex.Message
                    };
                }
            }
            finally
            {
                if (!object.ReferenceEquals(
                        HostApplicationServices.WorkingDatabase,
                        hostDbSav))
                    HostApplicationServices.WorkingDatabase = hostDbSav;
            }
        }

        /// <summary>
        /// Clones the xref definition curve into the host drawing (transformed by defToWorld), trims the
        /// clone with the host-space workflow, erases the clone and writes the trimmed geometry back onto
        /// the xref definition curve.
        /// </summary>
        private TrimExtendResult ShortenXrefViaHostCloneWriteback(
            ObjectId xrefDefinitionCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Transaction hostTr,
            Point3d? hangNodeReferenceWcs,
            Database xrefDb,
            Matrix3d defToWorld,
            Matrix3d worldToDef)
        {
            // The clone is the definition curve transformed by defToWorld into host coordinates;
            // if it cannot be created, nothing has been modified yet.
            if (!BlockExtractReviewGeometryHelper.TryAppendXrefDefinitionCurveCloneToHost(
                    hostTr,
                    Database,
                    xrefDefinitionCurveId,
                    defToWorld,
                    out var hostCloneId,
                    out var cloneError))
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = cloneError ?? "Could not clone the xref lot line into the host drawing for trim."
                };
            }

            // Point the wrapper at the host clone for the duration of the trim.
            var savedWrapperObjectId = ObjectId.Null;
            if (edgeWrapper != null)
            {
                savedWrapperObjectId = edgeWrapper.ObjectId;
                edgeWrapper.ObjectId = hostCloneId;
            }

            TrimExtendResult trimResult;
            try
            {
                // forceHostSpaceTrim skips the xref routing check, so this re-entry goes straight
                // to the host-space path and cannot loop back into the xref path.
                trimResult = ShortenCurveAtIntersection(
                    hostCloneId,
                    testingCurveId,
                    edgeWrapper,
                    hangNodeReferenceWcs,
                    forceHostSpaceTrim: true);
            }
            finally
            {
                if (edgeWrapper != null)
                    edgeWrapper.ObjectId = savedWrapperObjectId;
            }

            // Snapshot the trimmed clone before erasing it.
            Curve trimmedWorldCopy = null;
            List<Point3d> detachedPl3Wcs = null;
            try
            {
                if (trimResult.Success)
                {
                    if (hostTr.GetObject(hostCloneId, OpenMode.ForRead, false)
                            is Curve hc)
                    {
                        // The helper returns an independent curve and fills detachedPl3Wcs for use
                        // in the later write-back; it is called only after a successful trim.
                        trimmedWorldCopy = CurveGeometryUpdater.TryCreateDetachedCurveCopy(
                            hc, hostTr, out detachedPl3Wcs);
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // A failed copy is logged here and surfaces below as a null trimmedWorldCopy
                // despite a successful trim.
                _logger.LogError(
                    "TrimCurveHandler.ShortenXrefViaHostCloneWriteback",
                    "Failed to create detached curve copy for xref write-back.",
                    ex,
                    null);
            }

            // Erase the temporary host clone so the host database stays clean.
            try
            {
                // The clone is erased whether or not the trim succeeded, so a failed trim leaves
                // no extra entity in the host once the transaction commits.
                hostTr.GetObject(hostCloneId, OpenMode.ForWrite, false)?.Erase();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError(
                    "TrimCurveHandler.ShortenXrefViaHostCloneWriteback",
                    "Failed to erase temporary host clone after trim (non-fatal).",
                    ex,
                    null);
            }

            // A failed trim is returned only now, after cleanup, so that the clone has already
            // been erased.
            if (!trimResult.Success)
                return trimResult;

            // A successful trim whose clone could not be copied cannot be written back, so it is
            // reported as a failure.
            if (trimmedWorldCopy == null)
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage =
                        "Trim reported success but the host clone could not be copied for write-back to the xref."
                };
            }

            // Disposes the detached copy after the locked write-back callback has finished with
            // it.
            using (trimmedWorldCopy)
            {
                // Re-open the xref definition curve for write and replace its geometry.
                return BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(
                    xrefDb,
                    () =>
                    {
                        // A separate transaction on the xref database; every early return disposes
                        // it uncommitted, which discards any partial write.
                        using var writebackTx = xrefDb.TransactionManager.StartTransaction();
                        var defLotForWriteback = writebackTx.GetObject(
                                xrefDefinitionCurveId, OpenMode.ForWrite)
                            as Curve;
                        // The undo journal entry is recorded before any geometry on the definition
                        // curve changes.
                        XrefAutofixUndoJournal.RecordBeforeWrite(defLotForWriteback, writebackTx);
                        if (defLotForWriteback == null)
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not open xref definition curve for write-back."
                            };
                        }

                        // Maps the world-space trimmed clone back into definition space with
                        // worldToDef and replaces the definition curve's geometry; the host
                        // transaction and vertex list from the copy step are passed along.
                        if (!CurveGeometryUpdater.TryReplaceDefinitionCurveFromWorldClone(
                                defLotForWriteback,
                                trimmedWorldCopy,
                                worldToDef,
                                writebackTx,
                                hostTr,
                                detachedPl3Wcs))
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage =
                                    "Could not apply trimmed geometry to the xref definition curve."
                            };
                        }

                        if (edgeWrapper != null)
                        {
                            // The wrapper is rebuilt from the written definition curve mapped
                            // through defToWorld, so it reflects what was actually stored in the
                            // xref.
                            CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(
                                edgeWrapper,
                                defLotForWriteback,
                                defToWorld);
                        }

                        // Committing here is the only point at which the xref definition change
                        // becomes permanent.
                        writebackTx.Commit();

                        // Coincidence and EndsMatched come from the host-clone trim, measured in
                        // host coordinates.
                        return new TrimExtendResult
                        {
                            Success = true,
                            Status = PromptStatus.OK,
                            ErrorMessage = null,
                            CoincidenceDistance = trimResult.CoincidenceDistance,
                            EndsMatched = trimResult.EndsMatched
                        };
                    });
            }
        }

        /// <summary>
        /// Definition-space-only trim path for cases where the trim cannot run on a host clone (no host
        /// transaction or no host cutting curve available). Works inside the xref database under the xref
        /// file lock.
        /// </summary>
        private TrimExtendResult ShortenXrefDefinitionCurveInXrefDatabaseOnly(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Point3d? hangNodeReferenceWcs,
            Database xrefDb,
            Matrix3d defToWorld,
            Matrix3d worldToDef,
            bool haveHostCuttingChord,
            List<(Point3d A, Point3d B)> hostPlanSegments)
        {
            // The whole definition-space trim, reads included, runs inside the xref file lock, and
            // the callback's result is returned unchanged.
            return BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(
                xrefDb,
                () =>
                {
                    using var tr = xrefDb.TransactionManager.StartTransaction();

                    // The lot is first opened only for reading to work out the intersection; it is
                    // reopened for write further down.
                    if (tr.GetObject(currentCurveId, OpenMode.ForRead)
                            is not Curve defLot)
                    {
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Could not open xref definition curve for read."
                        };
                    }

                    // transformTestingWcsToDef records that the intersection found is in world
                    // coordinates and must be mapped back into definition space before splitting.
                    Point3d? intersectionDef = null;
                    var transformTestingWcsToDef = false;

                    // Prefer the host chord: intersect the xref lot chord, mapped into WCS, with the
                    // host cutting segments; fall back to the edge wrapper's endpoints.
                    if (haveHostCuttingChord)
                    {
                        transformTestingWcsToDef = true;
                        // The lot is reduced to chord endpoints by the proxy; if it has no usable
                        // span the trim fails rather than trying another method.
                        if (!XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(
                                defLot, out var defB0, out var defB1))
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage =
                                    "The lot line in the xref is degenerate (no usable span for intersection)."
                            };
                        }

                        // The chord is moved into world coordinates so it can be intersected with
                        // the host segments, which are already in world coordinates.
                        var chordWcs0 = defB0.TransformBy(defToWorld);
                        var chordWcs1 = defB1.TransformBy(defToWorld);
                        if (XrefTrimIntersectionProxy.TryIntersectPlanLotWithHostSegments(
                                chordWcs0, chordWcs1, hostPlanSegments, out var inDef))
                        {
                            intersectionDef = inDef;
                        }

                        if (!intersectionDef.HasValue)
                        {
                            // The edge wrapper's endpoints are the second attempt; they are also
                            // world points, so the transform flag set above still applies.
                            intersectionDef = TryWcsIntersectEdgeWrapperWithHostPlanSegments(
                                edgeWrapper, hostPlanSegments);
                        }
                    }
                    else
                    {
                        // No host chord: read the testing curve from the xref database and intersect
                        // in definition space.
                        if (tr.GetObject(testingCurveId, OpenMode.ForRead, false)
                                is not Curve testDef)
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage =
                                    "Could not read testing curve in host transaction or in the xref source drawing."
                            };
                        }

                        Point3d defA0;
                        Point3d defA1;
                        Point3d defB0;
                        Point3d defB1;
                        // When both curves reduce to chords, two temporary Lines are intersected
                        // instead of the full curves; the using declarations dispose them at the
                        // end of this block.
                        if (XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(
                                defLot, out defA0, out defA1)
                            && XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(
                                testDef, out defB0, out defB1))
                        {
                            using var lotLine = new Line(defA0, defA1);
                            using var testingLine = new Line(defB0, defB1);
                            intersectionDef =
                                FindIntersection(lotLine, testingLine, out _);
                        }
                        else
                        {
                            // When either chord is unavailable, the full curves are intersected
                            // and an AutoCAD error is treated as no intersection.
                            try
                            {
                                intersectionDef = FindIntersection(
                                    defLot, testDef, out _);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                intersectionDef = null;
                            }
                        }
                    }

                    // Covers every route above: chord, wrapper and definition-space intersection
                    // all failed to produce a point.
                    if (!intersectionDef.HasValue)
                    {
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "No intersection found between the curves."
                        };
                    }

                    // Example: with defToWorld a translation of (1000, 500, 0), a world
                    // intersection at (1010, 520, 0) becomes (10, 20, 0) in definition space.
                    Point3d splitPointDef = transformTestingWcsToDef
                        ? intersectionDef.Value.TransformBy(worldToDef)
                        : intersectionDef.Value;

                    // Re-acquire for write inside the same xref transaction so the written entity
                    // still belongs to tr when GetSplitCurves / lock-off commit.
                    var currentCurve = tr.GetObject(currentCurveId, OpenMode.ForWrite) as Curve;
                    // The undo journal captures the definition curve before the split and in-place
                    // rewrite below.
                    XrefAutofixUndoJournal.RecordBeforeWrite(currentCurve, tr);
                    if (currentCurve == null)
                    {
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Could not open xref definition curve for write."
                        };
                    }

                    // STEP 6: Find the split point on the definition-space curve.
                    var splitParam0 = currentCurve.GetClosestPointTo(splitPointDef, false);
                    // Same endpoint guard as the host path, applied to definition-space
                    // parameters.
                    var param0 = currentCurve.GetParameterAtPoint(splitParam0);
                    if (HangSideResolver.IsSplitParameterAtCurveEnd(currentCurve, param0))
                    {
                        _logger.LogError(
                            "TrimCurveHandler.ShortenXrefDefinitionCurveInXrefDatabaseOnly",
                            "=== SPLIT PARAMETER LIES ON A CURVE ENDPOINT — TRIM WOULD REMOVE NOTHING ===",
                            null,
                            new Dictionary<string, object>
                            {
                                { "IntersectionParam", param0 },
                                { "StartParam", currentCurve.StartParam },
                                { "EndParam", currentCurve.EndParam }
                            });
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Intersection lies on an endpoint of the xref curve being trimmed, so the split would remove nothing.",
                            EndsMatched = false
                        };
                    }

                    // One split parameter, so exactly two pieces are expected back.
                    var splitParams = new DoubleCollection();
                    splitParams.Add(param0);

                    // STEP 7: SPLIT THE CURVE
                    var splitCurves = currentCurve.GetSplitCurves(splitParams);
                    if (splitCurves.Count != 2)
                    {
                        CleanupSplitCurves(splitCurves);
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = $"Expected 2 curves after split, got {splitCurves.Count}."
                        };
                    }

                    var piece0 = splitCurves[0] as Curve;
                    var piece1 = splitCurves[1] as Curve;

                    // STEP 8: Pick the segment to KEEP and IN-PLACE update the existing curve geometry.
                    Point3d? hangNodeRefDef = null;
                    if (hangNodeReferenceWcs.HasValue)
                    {
                        hangNodeRefDef = hangNodeReferenceWcs.Value.TransformBy(worldToDef);
                    }

                    var segmentToKeep = HangSideResolver.PickSegmentToKeepAfterSplit(
                        piece0,
                        piece1,
                        hangNodeRefDef);

                    // The split point passed here is in definition space, matching the curve being
                    // rewritten.
                    var updateSuccess = UpdateCurveGeometry(currentCurve, segmentToKeep, splitPointDef, tr);

                    CleanupSplitCurves(splitCurves);

                    // Measure end coincidence in WCS.
                    var intersectionWcs = splitPointDef.TransformBy(defToWorld);
                    var endAWcs = currentCurve.StartPoint.TransformBy(defToWorld);
                    var endBWcs = currentCurve.EndPoint.TransformBy(defToWorld);
                    var coincidenceWcs = System.Math.Min(
                        intersectionWcs.DistanceTo(endAWcs),
                        intersectionWcs.DistanceTo(endBWcs));
                    var endsMatchedWcs = updateSuccess && coincidenceWcs <= DocumentManager.HangResolvedTolerance;

                    // Returning before Commit leaves the transaction to dispose uncommitted,
                    // discarding the partial xref edit.
                    if (!updateSuccess)
                    {
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Failed to update xref curve geometry in-place.",
                            CoincidenceDistance = coincidenceWcs,
                            EndsMatched = false
                        };
                    }

                    // The wrapper is refreshed from the updated definition curve before the
                    // commit, in world coordinates through defToWorld.
                    if (edgeWrapper != null)
                    {
                        CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(
                            edgeWrapper,
                            currentCurve,
                            defToWorld);
                    }

                    // Without this Commit the in-place write is rolled back when tr disposes.
                    tr.Commit();

                    return new TrimExtendResult
                    {
                        Success = true,
                        Status = PromptStatus.OK,
                        ErrorMessage = null,
                        CoincidenceDistance = coincidenceWcs,
                        EndsMatched = endsMatchedWcs
                    };
                });
        }

        /// <summary>
        /// Moves the line end nearest the intersection onto the intersection's XY, keeping that end's elevation.
        /// </summary>
        /// <param name="line">Line to adjust.</param>
        /// <param name="intersection">The intersection point.</param>
        private static void SnapLineEndToIntersection(Line line, Point3d intersection)
        {
            // A null line is a no-op.
            if (line == null) return;

            // A tie in distance snaps the start. Example: start (0,0,5), end (10,0,7),
            // intersection (9.99,0.01,6.2): the end is nearer and becomes (9.99,0.01,7), keeping
            // its own Z.
            var snapStart = line.StartPoint.DistanceTo(intersection) <= line.EndPoint.DistanceTo(intersection);
            var z = snapStart ? line.StartPoint.Z : line.EndPoint.Z;
            var corrected = new Point3d(intersection.X, intersection.Y, z);

            if (snapStart)
                line.StartPoint = corrected;
            else
                line.EndPoint = corrected;
        }

        /// <summary>
        /// Moves the polyline end vertex nearest the intersection onto the intersection's XY.
        /// </summary>
        /// <param name="polyline">Polyline to adjust.</param>
        /// <param name="intersection">The intersection point.</param>
        private static void SnapPolylineEndToIntersection(Polyline polyline, Point3d intersection)
        {
            // A polyline with fewer than two vertices is left unchanged.
            if (polyline == null || polyline.NumberOfVertices < 2) return;

            // The last vertex index; together with index 0 these are the only two vertices that
            // can be moved.
            var vertexIndex = polyline.NumberOfVertices - 1;
            var intersection2d = new Point2d(intersection.X, intersection.Y);
            // Distances are compared in 2D using the intersection's X and Y only; a tie moves
            // vertex 0.
            var snapStart =
                polyline.GetPoint2dAt(0).GetDistanceTo(intersection2d)
                <= polyline.GetPoint2dAt(vertexIndex).GetDistanceTo(intersection2d);

            // Only the chosen end vertex's position changes; its bulge and widths are left as they
            // were.
            polyline.SetPointAt(snapStart ? 0 : vertexIndex, intersection2d);
        }

        /// <summary>
        /// Updates the current curve geometry to match the segment we want to keep
        /// </summary>
        /// <param name="currentCurve">The current curve to update</param>
        /// <param name="segmentToKeep">The segment that represents the part we want to keep</param>
        /// <param name="intersection">The intersection point</param>
        /// <param name="tr">The active transaction for opening curves</param>
        /// <returns>True if successful, false otherwise</returns>
        private bool UpdateCurveGeometry(Curve currentCurve, Curve segmentToKeep, Point3d intersection, Transaction tr)
        {
            // The logged types make a mismatch between the current curve and the kept piece
            // visible before the unsupported-type branch is reached.
            _logger.LogOperation(
                "TrimCurveHandler.UpdateCurveGeometry",
                "STEP 12: Updating curve geometry in-place",
                new Dictionary<string, object>
                {
                    { "CurrentCurveType", currentCurve.GetType().Name },
                    { "SegmentToKeepType", segmentToKeep?.GetType().Name ?? "null" }
                });

            // For Line curves, update both start and end points, then snap the end nearest the
            // intersection onto its XY.
            if (currentCurve is Line currentLine && segmentToKeep is Line keepLine)
            {
                // Both ends are copied from the kept piece first, and the snap then corrects the
                // end at the cut to the exact intersection in XY.
                currentLine.StartPoint = keepLine.StartPoint;
                currentLine.EndPoint = keepLine.EndPoint;
                SnapLineEndToIntersection(currentLine, intersection);
                MarkCurveGraphicsModified(currentLine, "TrimCurveHandler.UpdateCurveGeometry");
                return true;
            }

            // For Arc curves, update the entire geometry
            if (currentCurve is Arc currentArc && segmentToKeep is Arc keepArc)
            {
                // Arcs get the kept piece's center, radius and angles with no snap step, so the
                // cut end lies wherever the split placed it.
                currentArc.Center = keepArc.Center;
                currentArc.Radius = keepArc.Radius;
                currentArc.StartAngle = keepArc.StartAngle;
                currentArc.EndAngle = keepArc.EndAngle;
                MarkCurveGraphicsModified(currentArc, "TrimCurveHandler.UpdateCurveGeometry");
                return true;
            }

            // For Polyline curves, rebuild the vertices from the kept segment, then snap the end
            // nearest the intersection.
            if (currentCurve is Polyline currentPoly && segmentToKeep is Polyline keepPoly)
            {
                // Strips the polyline down to vertex 0, which is overwritten in place rather than
                // removing every vertex.
                while (currentPoly.NumberOfVertices > 1)
                {
                    currentPoly.RemoveVertexAt(currentPoly.NumberOfVertices - 1);
                }

                // Vertex 0 takes only the point and bulge of the kept piece; its widths are left
                // as they were, unlike the vertices added in the loop below.
                currentPoly.SetPointAt(0, new Point2d(keepPoly.GetPoint2dAt(0).X, keepPoly.GetPoint2dAt(0).Y));
                currentPoly.SetBulgeAt(0, keepPoly.GetBulgeAt(0));

                // At step i the polyline holds i vertices, so inserting at index i appends to the
                // end; the bulge and widths of each added vertex are copied too.
                for (var i = 1; i < keepPoly.NumberOfVertices; i++)
                {
                    currentPoly.AddVertexAt(
                        i,
                        keepPoly.GetPoint2dAt(i),
                        keepPoly.GetBulgeAt(i),
                        keepPoly.GetStartWidthAt(i),
                        keepPoly.GetEndWidthAt(i));
                }

                // After the rebuild, whichever end is nearer the intersection in XY is moved onto
                // it.
                SnapPolylineEndToIntersection(currentPoly, intersection);
                MarkCurveGraphicsModified(currentPoly, "TrimCurveHandler.UpdateCurveGeometry");
                return true;
            }

            // For Polyline3d curves, update vertices
            if (currentCurve is Polyline3d currentPoly3d && segmentToKeep is Polyline3d keepPoly3d)
            {
                // For 3D polylines the vertices are rebuilt from the kept piece, then the end
                // vertex at the cut is moved onto the intersection.
                var success = UpdatePolyline3dGeometry(currentPoly3d, keepPoly3d, intersection, tr);
                // Graphics are flagged as modified only when the vertex rebuild and the end move
                // both succeeded.
                if (success)
                {
                    MarkCurveGraphicsModified(currentPoly3d, "TrimCurveHandler.UpdateCurveGeometry");
                }

                return success;
            }

            _logger.LogError(
                "TrimCurveHandler.UpdateCurveGeometry",
                "=== UNSUPPORTED CURVE TYPE ===",
                null,
                new Dictionary<string, object>
                {
                    { "CurrentCurveType", currentCurve.GetType().Name },
                    { "SegmentToKeepType", segmentToKeep?.GetType().Name ?? "null" }
                });

            // Any other curve type, or a mismatched pair, reports failure without changing the
            // entity.
            return false;
        }

        /// <summary>
        /// Updates Polyline3d geometry by rebuilding its vertices from the kept piece and moving the end vertex nearest to the intersection onto it
        /// </summary>
        /// <param name="currentPoly3d">The current Polyline3d to update</param>
        /// <param name="keepPoly3d">The Polyline3d containing kept geometry</param>
        /// <param name="intersection">The intersection point</param>
        /// <param name="tr">The active transaction for opening vertices</param>
        /// <returns>True if successful, false otherwise</returns>
        private bool UpdatePolyline3dGeometry(Polyline3d currentPoly3d, Polyline3d keepPoly3d, Point3d intersection, Transaction tr)
        {
            _logger.LogOperation(
                "TrimCurveHandler.UpdatePolyline3dGeometry",
                "STEP 12D: Updating Polyline3d geometry",
                new Dictionary<string, object>
                {
                    { "OriginalVertices", currentPoly3d.Length },
                    { "SegmentToKeepVertices", keepPoly3d.Length }
                });

            // Which end to move is decided from the kept piece before the rebuild, with a tie
            // choosing the start.
            var startDist = intersection.DistanceTo(keepPoly3d.StartPoint);
            var endDist = intersection.DistanceTo(keepPoly3d.EndPoint);
            var moveStartVertex = startDist <= endDist;

            // The kept piece is not in the database, so its vertices are read by parameter (one per vertex).
            var keptPoints = new List<Point3d>();
            // Reads parameters 0 through the truncated EndParam inclusive; for example, an
            // EndParam of 3.0 gives four points.
            for (var i = 0; i <= (int)keepPoly3d.EndParam; i++) keptPoints.Add(keepPoly3d.GetPointAtParameter(i));
            // The rebuild may replace the vertex objects, so vertex ids are collected only after
            // it has run.
            if (!CurveGeometryUpdater.RebuildPolyline3dDefinitionFromDefPoints(currentPoly3d, keptPoints, tr)) return false;

            var vertexIds = new List<ObjectId>();
            // Enumerating a Polyline3d yields its vertex ObjectIds; invalid, erased or null ids
            // are skipped.
            foreach (ObjectId vid in currentPoly3d)
            {
                if (vid.IsValid && !vid.IsErased && !vid.IsNull)
                {
                    vertexIds.Add(vid);
                }
            }

            if (vertexIds.Count == 0)
            {
                _logger.LogError("TrimCurveHandler.UpdatePolyline3dGeometry", "Polyline3d has no valid vertices", null, null);
                return false;
            }

            // Unlike the Line snap, the chosen vertex takes the full 3D intersection, including
            // its Z.
            if (moveStartVertex)
            {
                var startVertexId = vertexIds[0];
                if (tr.GetObject(startVertexId, OpenMode.ForWrite) is PolylineVertex3d startVertex)
                {
                    startVertex.Position = intersection;
                    return true;
                }
            }
            else
            {
                var endVertexId = vertexIds[vertexIds.Count - 1];
                if (tr.GetObject(endVertexId, OpenMode.ForWrite) is PolylineVertex3d endVertex)
                {
                    endVertex.Position = intersection;
                    return true;
                }
            }

            // Reached when the end vertex does not open as a PolylineVertex3d; the rebuilt
            // vertices are kept, but the end has not been moved.
            return false;
        }

        /// <summary>
        /// Cleans up an in-memory DBObjectCollection returned by GetSplitCurves, tolerating non-disposable elements.
        /// </summary>
        /// <param name="splitCurves">The collection of split curves</param>
        private void CleanupSplitCurves(DBObjectCollection splitCurves)
        {
            // Called on every exit after a split, so the in-memory pieces are released whether the
            // trim succeeds or fails.
            foreach (var obj in splitCurves)
            {
                if (obj is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// Selects an intersection (snapped toward nearby testing-curve endpoints) that does not sit on an end
        /// of the trimmed curve; with a reference point, the nearest such intersection wins.
        /// </summary>
        /// <param name="pts">Raw intersection points from AutoCAD.</param>
        /// <param name="currentCurve">Curve being trimmed.</param>
        /// <param name="testingCurve">Curve used as the cut.</param>
        /// <param name="preferNear">Hang node on the same plane, or null to take the first point.</param>
        /// <returns>The split-friendly point on the trimmed curve, or null when none qualify.</returns>
        private static Point3d? SelectTrimIntersection(
            Point3dCollection pts,
            Curve currentCurve,
            Curve testingCurve,
            Point3d? preferNear)
        {
            // A null or empty collection means no candidate.
            if (pts == null || pts.Count == 0) return null;

            Point3d? best = null;
            var bestDistance = double.MaxValue;

            for (var i = 0; i < pts.Count; i++)
            {
                var candidate = pts[i];
                // Each raw point is first snapped toward a nearby endpoint of the testing curve;
                // if that moves it, the snapped point is projected back onto the curve being
                // trimmed.
                var snapped = HangSideResolver.SnapToNearbyEndpoint(candidate, testingCurve);
                if (snapped != candidate)
                {
                    try
                    {
                        candidate = currentCurve.GetClosestPointTo(snapped, false);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // If the projection throws, the raw intersection point is used unchanged.
                        candidate = pts[i];
                    }
                }

                // Candidates whose parameter cannot be read are skipped instead of failing the
                // whole selection.
                if (!TryGetSplitParameter(currentCurve, candidate, out var param))
                    continue;

                // Candidates at either end of the trimmed curve are dropped, since splitting there
                // would remove nothing.
                if (HangSideResolver.IsSplitParameterAtCurveEnd(currentCurve, param))
                    continue;

                // With no reference point, the first qualifying candidate in IntersectWith's order
                // wins.
                if (preferNear == null)
                    return candidate;

                var distance = candidate.DistanceTo(preferNear.Value);
                // Strict less-than keeps the earlier candidate on a tie. Example: qualifying
                // distances of 3.0 and 12.5 select the one at 3.0.
                if (best == null || distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Reads the parameter at a point on a curve when the point lies on the curve's closest-point path.
        /// </summary>
        /// <param name="curve">Curve to query.</param>
        /// <param name="point">3D intersection candidate.</param>
        /// <param name="param">Out: curve parameter.</param>
        /// <returns>True when the parameter read succeeded.</returns>
        private static bool TryGetSplitParameter(Curve curve, Point3d point, out double param)
        {
            // The parameter is 0.0 whenever the method returns false, so callers must check the
            // return value before using it.
            param = 0.0;
            try
            {
                // No extension: a point beyond the curve projects onto its nearest end, giving an
                // end parameter that the caller's endpoint check then rejects.
                var cp = curve.GetClosestPointTo(point, false);
                param = curve.GetParameterAtPoint(cp);
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }
    }
}
