/*
 * Moves one end of a line, arc, 2D polyline or 3D polyline onto the point where it meets a
 * boundary curve, choosing among candidate intersections the nearest one that lies on the boundary
 * but off the curve. The public entry point picks one of three paths. The first edits the curve in
 * host space. The second appends a clone of an xref definition curve to the host, extends it by
 * calling the entry point again with forceHostSpaceTrim set, writes the result back into the xref
 * database and erases the clone. The third edits the xref database directly. Host-space work joins
 * the caller's top transaction when one exists; otherwise a transaction is started, committed on
 * success and aborted on failure. Xref edits run in a transaction on the xref database inside
 * ExecuteWithXrefFileLock, and successful results carry the distance between the target point and
 * the nearer curve end.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Services.Xref;
using System;
using System.Collections.Generic;
using TrimExtendResult = LORDETEC.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult;

namespace LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Handles extending curves (line, polyline, 3D polyline, arc) to intersections
    /// </summary>
    public class ExtendCurveHandler : BaseTrimExtendHandler
    {
        /// <summary>
        /// Public method to extend a curve to intersection with any other curve
        /// </summary>
        /// <param name="currentCurveId">ObjectId of the curve to be extended</param>
        /// <param name="testingCurveId">ObjectId of the curve that will act as boundary</param>
        /// <param name="edgeWrapper">The edge wrapper being used for underhang resolution</param>
        /// <returns>TrimExtendResult with success status and details</returns>
        public TrimExtendResult ExtendCurveToIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper = null,
            Point3d? hangNodeReferenceWcs = null,
            bool forceHostSpaceTrim = false)
        {
            // The inputs are logged before any check, so even a call that ends on a null Database
            // records which handles were asked for. EdgeWrapperHandleId falls back to the text
            // "null" when no wrapper is given.
            _logger.LogOperation(
                "ExtendCurveHandler.ExtendCurveToIntersection",
                "=== STARTING EXTEND CURVE TO INTERSECTION ===",
                new Dictionary<string, object>
                {
                    { "CurrentCurveId", currentCurveId.Handle.ToString() },
                    { "TestingCurveId", testingCurveId.Handle.ToString() },
                    { "EdgeWrapperNull", edgeWrapper == null },
                    { "EdgeWrapperHandleId", edgeWrapper?.HandleId ?? "null" }
                });

            // With no Database there is nothing to open, so the call ends here with an error
            // result and no transaction is started or touched.
            if (Database == null)
            {
                _logger.LogError(
                    "ExtendCurveHandler.ExtendCurveToIntersection",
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

            // Same early exit for a null transaction manager: the transaction calls below need it.
            if (Database.TransactionManager == null)
            {
                _logger.LogError(
                    "ExtendCurveHandler.ExtendCurveToIntersection",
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

            // Curves that belong to an xref definition go to the xref path unless
            // forceHostSpaceTrim is set. The clone write-back path sets that flag when it calls
            // back into this method with a host clone, so the nested call stays on the host-space
            // path below instead of returning here.
            if (!forceHostSpaceTrim && BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(currentCurveId, Database))
            {
                // An existing top transaction is handed to the xref path, which uses it to read
                // the boundary curve and, on the clone path, to hold the temporary clone.
                // Committing it stays with whoever started it.
                var hostTr = Database.TransactionManager.TopTransaction;
                if (hostTr != null)
                {
                    return ExtendXrefDefinitionCurveToIntersection(
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        hostTr,
                        hangNodeReferenceWcs);
                }

                _logger.LogOperation(
                    "ExtendCurveHandler.ExtendCurveToIntersection",
                    "Xref extend: no host TopTransaction — starting host transaction for boundary read",
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });

                // Without a caller transaction, one is started only for the duration of the xref
                // extend. It is committed when the result reports success and aborted otherwise,
                // so a failed attempt leaves no host changes behind.
                using (var installedTr = Database.TransactionManager.StartTransaction())
                {
                    var xrefExtend = ExtendXrefDefinitionCurveToIntersection(
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        installedTr,
                        hangNodeReferenceWcs);
                    if (xrefExtend.Success)
                        installedTr.Commit();
                    else
                        installedTr.Abort();
                    return xrefExtend;
                }
            }

            // From here the curve is handled in host space, either because it is not an xref
            // definition curve or because forceHostSpaceTrim skipped that test.
            var tr = Database.TransactionManager.TopTransaction;

            if (tr == null)
            {
                _logger.LogOperation(
                    "ExtendCurveHandler.ExtendCurveToIntersection",
                    "No TopTransaction — starting document transaction for LORDETEC extend",
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() }
                    });

                // Same ownership rule as the xref branch: a transaction started here is committed
                // only on a successful result. Aborting otherwise also rolls back a geometry
                // change made before a later step failed, such as an exception in the wrapper
                // update.
                using (var installedTr = Database.TransactionManager.StartTransaction())
                {
                    var result = ExtendHostSpaceCurveToIntersection(
                        installedTr,
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        hangNodeReferenceWcs);
                    if (result.Success)
                        installedTr.Commit();
                    else
                        installedTr.Abort();
                    return result;
                }
            }

            // When the caller already has a top transaction, the work joins it and this method
            // neither commits nor aborts. A failed result then leaves any change made before the
            // failure for the caller's transaction to keep or discard.
            return ExtendHostSpaceCurveToIntersection(
                tr,
                currentCurveId,
                testingCurveId,
                edgeWrapper,
                hangNodeReferenceWcs);
        }

        /// <summary>
        /// Performs the extend on a curve opened in the given host transaction. The steps are:
        /// resolve an editable curve, collect intersections with both curves extended, pick the
        /// nearest valid underhang point, snap it, decide which end moves, move that end, then
        /// measure how close the new end sits to the target. Every expected failure returns a
        /// result with Success false, and exceptions are caught and turned into such a result
        /// carrying the exception message.
        /// </summary>
        private TrimExtendResult ExtendHostSpaceCurveToIntersection(
            Transaction tr,
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Point3d? hangNodeReferenceWcs)
        {
            try
            {
                // The helper may replace this id through the ref parameter, so the curve opened
                // for write below is resolvedCurveId. The log entries in the catch block still
                // report the id the caller passed.
                var resolvedCurveId = currentCurveId;
                if (!BlockExtractReviewGeometryHelper.TryEnsureEditableCurrentSpaceCurve(
                        tr,
                        Database,
                        edgeWrapper,
                        ref resolvedCurveId,
                        out var ensureFailure))
                {
                    // ensureFailure may be null on failure, in which case the generic message is
                    // used.
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = ensureFailure ?? "Block/xref curve could not be prepared for extend."
                    };
                }

                // The curve to move is opened for write and the boundary only for read. The 'as
                // Curve' casts yield null for non-curve objects, and a non-null result from
                // ValidateCurves ends the call with that result unchanged.
                var currentCurve = tr.GetObject(resolvedCurveId, OpenMode.ForWrite) as Curve;
                var testingCurve = tr.GetObject(testingCurveId, OpenMode.ForRead) as Curve;

                var validationResult = ValidateCurves(currentCurve, testingCurve, "ExtendCurveHandler");
                if (validationResult != null)
                {
                    return validationResult;
                }

                var pts = new Point3dCollection();
                // ExtendBoth also collects crossings on the extensions of both curves. That is
                // needed because the target lies beyond the current curve's end. It also gathers
                // points on the boundary's own extensions, which FindBestUnderhangIntersection
                // then rejects.
                currentCurve.IntersectWith(testingCurve, Intersect.ExtendBoth, pts, IntPtr.Zero, IntPtr.Zero);

                if (pts.Count == 0)
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "No intersection found between the curves."
                    };
                }

                // Only points on the boundary but off the current curve, and within
                // MaxIssueLengthToFlag of it, can be returned, the nearest winning. A null result
                // means every candidate failed one of those tests.
                var intersection = FindBestUnderhangIntersection(currentCurve, testingCurve, pts);

                if (!intersection.HasValue)
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "No valid underhang intersection found among intersection points."
                    };
                }

                // The snapped point, not the raw intersection, drives everything after this: the
                // choice of end, the new end position and the coincidence measurement.
                var snappedIntersection = HangSideResolver.SnapToNearbyEndpoint(intersection.Value, testingCurve);

                // Measured before the geometry changes, with extend false, so the distance logged
                // later is the gap that was closed. For example, a line end at (10,0,0) and a
                // target at (10.5,0,0) give 0.5.
                var closestPointOnCurrentCurve = currentCurve.GetClosestPointTo(snappedIntersection, false);

                // Edge end points are passed on only when the wrapper has both non-null. They are
                // copied into Point3d values in the same coordinates the wrapper holds.
                Point3d? edgeStartWcs = null;
                Point3d? edgeEndWcs = null;
                if (edgeWrapper != null && edgeWrapper.StartPoint != null && edgeWrapper.EndPoint != null)
                {
                    edgeStartWcs = new Point3d(edgeWrapper.StartPoint.X, edgeWrapper.StartPoint.Y, edgeWrapper.StartPoint.Z);
                    edgeEndWcs = new Point3d(edgeWrapper.EndPoint.X, edgeWrapper.EndPoint.Y, edgeWrapper.EndPoint.Z);
                }

                // Returns whether the start or the end of currentCurve moves. The hang node
                // reference and the edge end points are optional inputs passed through unchanged.
                var extendFromStart = HangSideResolver.ResolveExtendFromStart(
                    currentCurve, snappedIntersection, hangNodeReferenceWcs, edgeStartWcs, edgeEndWcs);

                // A false result covers, for example, an unsupported curve type or an end already
                // within GlobalEqualPointTolerance of the target. Both are reported as a failed
                // extend.
                if (!ExtendCurveGeometry(currentCurve, snappedIntersection, extendFromStart, tr))
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "Failed to extend curve geometry."
                    };
                }

                if (edgeWrapper != null)
                {
                    // The wrapper is refreshed from the edited curve so later steps see the new
                    // end. It runs only after the geometry change succeeded.
                    CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening(edgeWrapper, currentCurve, tr);
                }

                // The debug message reports the gap measured before the edit, in drawing units to
                // six decimals.
                var extensionDistance = closestPointOnCurrentCurve.DistanceTo(snappedIntersection);
                Loggers.GradingFeatureLinesLogger.Debug($"\n{currentCurve.GetType().Name} successfully extended by {extensionDistance:F6} units to resolve underhang.");

                // Coincidence is the distance from the target to whichever end of the edited curve
                // is nearer; after a line end is moved onto the target it is 0. EndsMatched is
                // true when it is at most HangResolvedTolerance.
                var postDistStart = snappedIntersection.DistanceTo(currentCurve.StartPoint);
                var postDistEnd = snappedIntersection.DistanceTo(currentCurve.EndPoint);
                var coincidenceDistance = Math.Min(postDistStart, postDistEnd);

                _logger.LogOperation(
                    "ExtendCurveHandler.Coincidence",
                    "Measured end coincidence after extend",
                    new Dictionary<string, object>
                    {
                        { "Coincidence", coincidenceDistance },
                        { "Threshold", DocumentManager.HangResolvedTolerance },
                        { "EndsMatched", coincidenceDistance <= DocumentManager.HangResolvedTolerance }
                    });

                // EndsMatched uses the same <= comparison as the log entry above, so the log and
                // the result always agree.
                return new TrimExtendResult
                {
                    Success = true,
                    Status = PromptStatus.OK,
                    ErrorMessage = null,
                    CoincidenceDistance = coincidenceDistance,
                    EndsMatched = coincidenceDistance <= DocumentManager.HangResolvedTolerance
                };
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from the AutoCAD API, is logged and returned as a
                // failed result. When the entry point started the transaction, it then aborts it,
                // so partial edits are discarded.
                _logger.LogError(
                    "ExtendCurveHandler.ExtendCurveToIntersection",
                    "=== ERROR IN EXTEND CURVE TO INTERSECTION ===",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveId", currentCurveId.Handle.ToString() },
                        { "TestingCurveId", testingCurveId.Handle.ToString() },
                        { "ExceptionMessage", ex.Message }
                    });
                Loggers.GradingFeatureLinesLogger.Debug("\nError in ExtendCurveToIntersection: " + ex.Message);

                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Extends the authoritative definition curve in a xref DB. When the host boundary curve yields
        /// usable plan segments (or is a plain host curve), the extend runs on a host clone and is written
        /// back; otherwise the xref database is edited directly.
        /// </summary>
        private TrimExtendResult ExtendXrefDefinitionCurveToIntersection(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Transaction hostTr,
            Point3d? hangNodeReferenceWcs = null)
        {
            // The xref database is taken from the id of the curve being extended. Both later write
            // transactions are opened on it.
            var xrefDb = currentCurveId.Database;
            // Without a wrapper or its matrix, the definition is treated as already in world
            // coordinates (identity). The inverse maps world points back into definition
            // coordinates; if inversion throws, the call ends before any database is touched.
            var defToWorld = edgeWrapper?.BlockDefinitionToWorld ?? Matrix3d.Identity;
            Matrix3d worldToDef;
            try
            {
                worldToDef = defToWorld.Inverse();
            }
            catch (Exception)
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Could not map between xref definition and world coordinates for extend."
                };
            }

            var doc = Database;
            try
            {
                // Makes the host document the working database for the xref work. The finally
                // block applies the same test, so the host is the working database on exit even if
                // a nested call changed it.
                if (!ReferenceEquals(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase, doc))
                {
                    Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = doc;
                }

                // hasHostBoundary records that the boundary opened as a curve in the host
                // transaction, and hostPlanSpans records that it also yielded at least one plan
                // segment. Together they choose among the outcomes below.
                var hostPlanSpans = false;
                var hasHostBoundary = false;
                var hostPlanSegments = new List<(Point3d s1, Point3d s2)>();
                try
                {
                    if (hostTr != null && testingCurveId.IsValid && !testingCurveId.IsNull)
                    {
                        // The boundary is opened in the host transaction without erased objects. A
                        // null or invalid id, or a non-curve object, leaves both flags false.
                        if (hostTr.GetObject(testingCurveId, OpenMode.ForRead, false) is Curve testingHost)
                        {
                            hasHostBoundary = true;
                            XrefTrimIntersectionProxy.CollectPlanSegmentsFromHostCurve(testingHost, hostPlanSegments);
                            hostPlanSpans = hostPlanSegments.Count > 0;
                        }
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // If opening the boundary throws, both flags stay false and the call moves on
                    // to the write-back probe. If collecting segments throws after the open,
                    // hasHostBoundary is already true and the degenerate check below ends the
                    // call.
                    _logger.LogError(
                        "ExtendCurveHandler.ExtendXrefDefinitionCurveToIntersection",
                        "Failed to read host cutting curve for trim/extend (non-fatal; fallback paths may apply).",
                        ex,
                        null);
                }

                // A boundary that opens in the host but gives no segments cannot be intersected in
                // plan. The call stops here instead of falling back to the xref-only path.
                if (hasHostBoundary && !hostPlanSpans)
                {
                    return new TrimExtendResult
                    {
                        Success = false,
                        Status = PromptStatus.Error,
                        ErrorMessage = "The boundary curve in the host drawing is degenerate (no usable span for intersection)."
                    };
                }

                // The clone path is used when host segments exist. The else branch is reached only
                // when the first read produced no curve, since a curve without segments already
                // returned above. It reopens the boundary and accepts the clone path when that
                // boundary is a host curve that is not itself an xref definition curve.
                var useHostCloneForWriteback = false;
                if (hostTr != null)
                {
                    if (hostPlanSpans)
                    {
                        useHostCloneForWriteback = true;
                    }
                    else
                    {
                        try
                        {
                            if (hostTr.GetObject(testingCurveId, OpenMode.ForRead, false) is Curve bh &&
                                !BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(testingCurveId, Database))
                            {
                                useHostCloneForWriteback = true;
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            _logger.LogError(
                                "ExtendCurveHandler.ExtendXrefDefinitionCurveToIntersection",
                                "Failed to probe host testing curve for clone write-back decision (non-fatal).",
                                ex,
                                null);
                        }
                    }
                }

                // Any exception from either path becomes a failed result here. The outer finally
                // still resets the working database.
                try
                {
                    if (useHostCloneForWriteback)
                    {
                        return ExtendXrefViaHostCloneWriteback(
                            currentCurveId,
                            testingCurveId,
                            edgeWrapper,
                            hostTr,
                            hangNodeReferenceWcs,
                            xrefDb,
                            defToWorld,
                            worldToDef);
                    }

                    return ExtendXrefDefinitionCurveInXrefDatabaseOnly(
                        currentCurveId,
                        testingCurveId,
                        edgeWrapper,
                        hangNodeReferenceWcs,
                        xrefDb,
                        defToWorld,
                        worldToDef,
                        hostPlanSpans,
                        hostPlanSegments);
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug("\nError extending xref definition curve: " + ex.Message);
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
                if (!ReferenceEquals(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase, doc))
                {
                    Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = doc;
                }
            }
        }

        /// <summary>
        /// Extends the host clone of the lot line (not the raw <c>Record.*.dwg</c> geometry) so
        /// <c>IntersectWith</c> and claim trim see a coherent world space; writes the result back to the
        /// xref in the xref's own transaction.
        /// </summary>
        private TrimExtendResult ExtendXrefViaHostCloneWriteback(
            ObjectId xrefDefinitionCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Transaction hostTr,
            Point3d? hangNodeReferenceWcs,
            Database xrefDb,
            Matrix3d defToWorld,
            Matrix3d worldToDef)
        {
            // The helper appends a copy of the definition curve to the host inside hostTr, placed
            // using defToWorld, and returns its id. cloneFailure may be null, so a default message
            // is used.
            if (!BlockExtractReviewGeometryHelper.TryAppendXrefDefinitionCurveCloneToHost(
                    hostTr,
                    Database,
                    xrefDefinitionCurveId,
                    defToWorld,
                    out var cloneId,
                    out var cloneFailure))
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = cloneFailure ?? "Could not clone the xref lot line into the host drawing for extend."
                };
            }

            // The wrapper's ObjectId is pointed at the clone so the nested extend and its wrapper
            // updates act on the clone. The original id is saved first.
            var savedEdgeOid = ObjectId.Null;
            if (edgeWrapper != null)
            {
                savedEdgeOid = edgeWrapper.ObjectId;
                edgeWrapper.ObjectId = cloneId;
            }

            TrimExtendResult extendResult;
            try
            {
                // Re-enters the public method with forceHostSpaceTrim set, so the clone, now a
                // host entity, goes through the host-space path, which uses the current top
                // transaction.
                extendResult = ExtendCurveToIntersection(
                    cloneId,
                    testingCurveId,
                    edgeWrapper,
                    hangNodeReferenceWcs,
                    forceHostSpaceTrim: true);
            }
            finally
            {
                // Restored in finally, so an exception in the nested call cannot leave the wrapper
                // pointing at a clone that is erased below.
                if (edgeWrapper != null)
                {
                    edgeWrapper.ObjectId = savedEdgeOid;
                }
            }

            // The copy has to be taken before the clone is erased below, and it is made only when
            // the nested extend succeeded. detachedPl3Wcs receives the point list the helper
            // returns, which goes on to the write-back call.
            Curve extendedWorldCopy = null;
            List<Point3d> detachedPl3Wcs = null;
            try
            {
                if (extendResult.Success)
                {
                    if (hostTr.GetObject(cloneId, OpenMode.ForRead, false) is Curve hostClone)
                    {
                        extendedWorldCopy = CurveGeometryUpdater.TryCreateDetachedCurveCopy(
                            hostClone,
                            hostTr,
                            out detachedPl3Wcs);
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // A failed copy is logged and leaves extendedWorldCopy null. That is reported as a
                // failure after the clone has been erased.
                _logger.LogError(
                    "ExtendCurveHandler.ExtendXrefViaHostCloneWriteback",
                    "Failed to create detached curve copy for xref write-back.",
                    ex,
                    null);
            }

            try
            {
                // The temporary clone is erased after both a successful and a failed extend,
                // before either result is returned. The null-conditional skips Erase when
                // GetObject returns null, and a failed erase is only logged.
                hostTr.GetObject(cloneId, OpenMode.ForWrite, false)?.Erase();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError(
                    "ExtendCurveHandler.ExtendXrefViaHostCloneWriteback",
                    "Failed to erase temporary host clone after extend (non-fatal).",
                    ex,
                    null);
            }

            // A failed nested extend is returned only now, after cleanup, with its own message and
            // status.
            if (!extendResult.Success)
            {
                return extendResult;
            }

            if (extendedWorldCopy == null)
            {
                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Extend reported success but the host clone could not be copied for write-back to the xref."
                };
            }

            // The detached copy is disposed once the write-back finishes, whichever way it
            // returns.
            using (extendedWorldCopy)
            {
                // The write-back runs under the helper's xref lock, in a transaction on xrefDb
                // separate from hostTr. The early returns inside leave that transaction
                // uncommitted, so disposing it drops any partial change to the xref curve.
                var writeBack = BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(xrefDb, () =>
                {
                    using (var tr = xrefDb.TransactionManager.StartTransaction())
                    {
                        var xrefCurve = tr.GetObject(xrefDefinitionCurveId, OpenMode.ForWrite) as Curve;
                        XrefAutofixUndoJournal.RecordBeforeWrite(xrefCurve, tr);
                        if (xrefCurve == null)
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not open xref definition curve for write-back."
                            };
                        }

                        // Replaces the definition curve's geometry from the extended copy, using
                        // worldToDef to map world back to definition coordinates. Both
                        // transactions and the detached point list are passed through to the
                        // helper.
                        if (!CurveGeometryUpdater.TryReplaceDefinitionCurveFromWorldClone(
                                xrefCurve,
                                extendedWorldCopy,
                                worldToDef,
                                tr,
                                hostTr,
                                detachedPl3Wcs))
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not apply extended geometry to the xref definition curve."
                            };
                        }

                        // The wrapper is refreshed from the written definition curve through
                        // defToWorld, so it describes the xref curve and not the erased clone.
                        if (edgeWrapper != null)
                        {
                            CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(
                                edgeWrapper,
                                xrefCurve,
                                defToWorld);
                        }

                        // Commit comes only after the geometry replacement and the wrapper update
                        // have both run.
                        tr.Commit();
                    }

                    // CoincidenceDistance and EndsMatched are carried over from the nested extend
                    // on the clone, not measured again on the xref curve.
                    return new TrimExtendResult
                    {
                        Success = true,
                        Status = PromptStatus.OK,
                        ErrorMessage = null,
                        CoincidenceDistance = extendResult.CoincidenceDistance,
                        EndsMatched = extendResult.EndsMatched
                    };
                });

                // The two debug messages differ only in whether the helper classes xrefDb as an
                // external source database relative to the host.
                if (writeBack.Success)
                {
                    if (BlockExtractReviewGeometryHelper.IsExternalXrefSourceDatabase(xrefDb, Database))
                    {
                        Loggers.GradingFeatureLinesLogger.Debug(
                            $"\n{extendedWorldCopy.GetType().Name} extended via host clone; geometry written back to xref.");
                    }
                    else
                    {
                        Loggers.GradingFeatureLinesLogger.Debug(
                            $"\n{extendedWorldCopy.GetType().Name} extended via host clone.");
                    }
                }

                return writeBack;
            }
        }

        /// <summary>
        /// Writes only to <paramref name="xrefDb"/> (external-reference path). The intersection is taken
        /// between the xref curve's chord and the host plan segments when available, otherwise against the
        /// boundary curve read from the xref database.
        /// </summary>
        private TrimExtendResult ExtendXrefDefinitionCurveInXrefDatabaseOnly(
            ObjectId currentCurveId,
            ObjectId testingCurveId,
            EdgeWrapperBase edgeWrapper,
            Point3d? hangNodeReferenceWcs,
            Database xrefDb,
            Matrix3d defToWorld,
            Matrix3d worldToDef,
            bool haveHostCuttingChord,
            List<(Point3d s1, Point3d s2)> hostPlanSegments)
        {
            // Everything here reads and writes through one transaction on xrefDb, held under the
            // helper's lock; the host drawing is not edited. Any early return leaves that
            // transaction uncommitted.
            return BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(xrefDb, () =>
            {
                using (var tr = xrefDb.TransactionManager.StartTransaction())
                {
                    // Opened for read for the intersection work. The same object is reopened for
                    // write below once a target point is known.
                    var currentCurve = tr.GetObject(currentCurveId, OpenMode.ForRead) as Curve;
                    if (currentCurve == null)
                    {
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Could not open xref definition curve for read."
                        };
                    }

                    Point3d? intersection = null;
                    var hasHostChord = false;
                    // With host plan segments, the xref curve is reduced to the two points
                    // TryGetNonDegenerateChordEndpoints returns. The intersection is then taken
                    // against the straight line through them rather than along the curve's own
                    // shape, so an arc or polyline is intersected as that line.
                    if (haveHostCuttingChord)
                    {
                        hasHostChord = true;
                        if (!XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(
                                currentCurve,
                                out var ep1,
                                out var ep2))
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "The lot line in the xref is degenerate (no usable span for intersection)."
                            };
                        }

                        // The chord points are in definition coordinates. They are moved to world
                        // with defToWorld and then flattened, so the plan line shares the space of
                        // the host segments it is intersected with.
                        var p1 = ep1.TransformBy(defToWorld);
                        var p2 = ep2.TransformBy(defToWorld);
                        var testPlan1 = XrefTrimIntersectionProxy.FlattenWorldToPlan(p1);
                        var testPlan2 = XrefTrimIntersectionProxy.FlattenWorldToPlan(p2);
                        using (var currentPlanLine = new Line(testPlan1, testPlan2))
                        {
                            var pts = new Point3dCollection();
                            // Each host segment becomes a temporary Line, and crossings with both
                            // lines extended are pooled. A segment whose IntersectWith throws is
                            // logged and skipped, so the other segments still count.
                            foreach (var (seg1, seg2) in hostPlanSegments)
                            {
                                using (var hostLine = new Line(seg1, seg2))
                                {
                                    var segPts = new Point3dCollection();
                                    try
                                    {
                                        currentPlanLine.IntersectWith(
                                            hostLine,
                                            Intersect.ExtendBoth,
                                            segPts,
                                            IntPtr.Zero,
                                            IntPtr.Zero);
                                        foreach (Point3d p in segPts)
                                        {
                                            pts.Add(p);
                                        }
                                    }
                                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                                    {
                                        _logger.LogOperation(
                                            "ExtendCurveHandler.XrefChordHostIntersect",
                                            "IntersectWith failed for xref chord vs host plan segment (skipped).",
                                            new Dictionary<string, object> { { "Message", ex.Message } });
                                    }
                                }
                            }

                            // Picks among the pooled points using the plan line and every segment.
                            // No endpoint snapping is applied on this branch, unlike the two
                            // below.
                            intersection = FindBestUnderhangIntersectionWithHostSegments(
                                currentPlanLine,
                                hostPlanSegments,
                                pts);
                        }
                    }
                    else
                    {
                        // Without host segments, the boundary id is opened in the xref
                        // transaction, including erased objects off; a null result ends the call.
                        var testingCurve = tr.GetObject(testingCurveId, OpenMode.ForRead, false) as Curve;
                        if (testingCurve == null)
                        {
                            return new TrimExtendResult
                            {
                                Success = false,
                                Status = PromptStatus.Error,
                                ErrorMessage = "Could not read boundary curve in host transaction or in the xref source drawing."
                            };
                        }

                        var pts = new Point3dCollection();
                        // When both curves yield chord points, the intersection is computed
                        // between the two straight lines and snapped against the boundary line.
                        // Otherwise the full curves are intersected, and an exception there is
                        // treated as no intersection.
                        if (XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(
                                currentCurve,
                                out var a1,
                                out var a2)
                            && XrefTrimIntersectionProxy.TryGetNonDegenerateChordEndpoints(
                                testingCurve,
                                out var c1,
                                out var c2))
                        {
                            using (var currentLine = new Line(a1, a2))
                            using (var boundaryLine = new Line(c1, c2))
                            {
                                currentLine.IntersectWith(boundaryLine, Intersect.ExtendBoth, pts, IntPtr.Zero, IntPtr.Zero);
                                intersection = FindBestUnderhangIntersection(currentLine, boundaryLine, pts);
                                if (intersection.HasValue)
                                {
                                    intersection = HangSideResolver.SnapToNearbyEndpoint(intersection.Value, boundaryLine);
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                currentCurve.IntersectWith(testingCurve, Intersect.ExtendBoth, pts, IntPtr.Zero, IntPtr.Zero);
                                intersection = FindBestUnderhangIntersection(currentCurve, testingCurve, pts);
                                if (intersection.HasValue)
                                {
                                    intersection = HangSideResolver.SnapToNearbyEndpoint(intersection.Value, testingCurve);
                                }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                intersection = null;
                            }
                        }
                    }

                    if (!intersection.HasValue)
                    {
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "No valid underhang intersection found among intersection points."
                        };
                    }

                    // Points from the host-segment branch are in flattened world plan and are
                    // mapped into definition coordinates. Points from the xref-only branches come
                    // from definition-space curves and are used as they are. The name wcsPt covers
                    // both cases.
                    var wcsPt = hasHostChord ? intersection.Value.TransformBy(worldToDef) : intersection.Value;

                    // Reopened for write in the same transaction that read it earlier.
                    var target = tr.GetObject(currentCurveId, OpenMode.ForWrite) as Curve;
                    XrefAutofixUndoJournal.RecordBeforeWrite(target, tr);
                    if (target == null)
                    {
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Could not open xref definition curve for write."
                        };
                    }

                    // Measured on the unchanged curve in definition coordinates, so the logged
                    // distance is the gap closed by the extend, in definition units.
                    var closestPointOnCurrentCurve = target.GetClosestPointTo(wcsPt, false);

                    // Wrapper end points and the hang reference are in world coordinates. They are
                    // mapped with worldToDef so ResolveExtendFromStart compares them with target
                    // and wcsPt in one coordinate system.
                    Point3d? edgeStartWcs = null;
                    Point3d? edgeEndWcs = null;
                    if (edgeWrapper != null && edgeWrapper.StartPoint != null && edgeWrapper.EndPoint != null)
                    {
                        edgeStartWcs = new Point3d(edgeWrapper.StartPoint.X, edgeWrapper.StartPoint.Y, edgeWrapper.StartPoint.Z)
                                            .TransformBy(worldToDef);
                        edgeEndWcs = new Point3d(edgeWrapper.EndPoint.X, edgeWrapper.EndPoint.Y, edgeWrapper.EndPoint.Z)
                                            .TransformBy(worldToDef);
                    }

                    var hangWcsRef = hangNodeReferenceWcs.HasValue
                        ? hangNodeReferenceWcs.Value.TransformBy(worldToDef)
                        : (Point3d?)null;
                    var extendFromStart = HangSideResolver.ResolveExtendFromStart(
                        target, wcsPt, hangWcsRef, edgeStartWcs, edgeEndWcs);

                    // Same geometry step as the host path. A false result returns before Commit,
                    // so nothing is written to the xref.
                    if (!ExtendCurveGeometry(target, wcsPt, extendFromStart, tr))
                    {
                        return new TrimExtendResult
                        {
                            Success = false,
                            Status = PromptStatus.Error,
                            ErrorMessage = "Failed to extend xref curve geometry."
                        };
                    }

                    if (edgeWrapper != null)
                    {
                        // Refreshes the wrapper from the edited definition curve, mapped to world
                        // with defToWorld.
                        CurveGeometryUpdater.UpdateEdgeWrapperFromXrefDefinitionCurve(edgeWrapper, target, defToWorld);
                    }

                    var extensionDistance = closestPointOnCurrentCurve.DistanceTo(wcsPt);
                    Loggers.GradingFeatureLinesLogger.Debug($"\n{target.GetType().Name} successfully extended by {extensionDistance:F6} units (xref).");

                    // Coincidence is measured in world space: the target point and both curve ends
                    // are mapped with defToWorld before the distances are taken. With an identity
                    // matrix this equals the plain definition-space distance.
                    var wcsFinal = wcsPt.TransformBy(defToWorld);
                    var d0 = wcsFinal.DistanceTo(target.StartPoint.TransformBy(defToWorld));
                    var d1 = wcsFinal.DistanceTo(target.EndPoint.TransformBy(defToWorld));
                    var coincidenceDistance = Math.Min(d0, d1);
                    // Commit follows the logging and measuring above, which read target's endpoints
                    // and need it still open.
                    tr.Commit();

                    return new TrimExtendResult
                    {
                        Success = true,
                        Status = PromptStatus.OK,
                        ErrorMessage = null,
                        CoincidenceDistance = coincidenceDistance,
                        EndsMatched = coincidenceDistance <= DocumentManager.HangResolvedTolerance
                    };
                }
            });
        }

        /// <summary>
        /// Variant of FindBestUnderhangIntersection for a plan line against a list of host
        /// segments. A candidate must lie more than GlobalEqualPointTolerance off the plan line,
        /// within that tolerance of at least one segment, and no farther than MaxIssueLengthToFlag
        /// from the line; the nearest such point wins. Null or empty inputs yield null at once.
        /// </summary>
        private Point3d? FindBestUnderhangIntersectionWithHostSegments(
            Line currentPlanLine,
            IReadOnlyList<(Point3d a, Point3d b)> hostSegs,
            Point3dCollection pts)
        {
            if (pts == null || pts.Count == 0 || hostSegs == null || hostSegs.Count == 0)
            {
                return null;
            }

            var bestIntersection = Point3d.Origin;
            var bestDistance = double.MaxValue;
            var foundValidIntersection = false;

            foreach (Point3d intersection in pts)
            {
                var closestOnCurrent = currentPlanLine.GetClosestPointTo(intersection, false);
                var currentDistance = closestOnCurrent.DistanceTo(intersection);

                // The smallest separation across all host segments, so one nearby segment is
                // enough to accept the point.
                var nearestBoundarySep = double.MaxValue;
                foreach (var (p1, p2) in hostSegs)
                {
                    using (var h = new Line(p1, p2))
                    {
                        var closestOnBoundary = h.GetClosestPointTo(intersection, false);
                        nearestBoundarySep = Math.Min(nearestBoundarySep, closestOnBoundary.DistanceTo(intersection));
                    }
                }

                // Same acceptance test as the curve variant. The strict < keeps the first of two
                // equally near candidates in pts.
                if (currentDistance > DocumentManager.GlobalEqualPointTolerance
                    && nearestBoundarySep <= DocumentManager.GlobalEqualPointTolerance
                    && currentDistance <= DocumentManager.MaxIssueLengthToFlag
                    && currentDistance < bestDistance)
                {
                    bestIntersection = intersection;
                    bestDistance = currentDistance;
                    foundValidIntersection = true;
                }
            }

            return foundValidIntersection ? bestIntersection : null;
        }

        /// <summary>
        /// Chooses the point to extend to. A point qualifies when it is off currentCurve by more
        /// than GlobalEqualPointTolerance, so it lies on the curve's extension, and on testingCurve
        /// within that tolerance, not on its extension. It must also be at most
        /// MaxIssueLengthToFlag from currentCurve. For example, candidates 0.4 and 3.0 beyond the
        /// end, both on the boundary, give 0.4 when the limit allows both. Returns null when none
        /// qualifies.
        /// </summary>
        private Point3d? FindBestUnderhangIntersection(
            Curve currentCurve,
            Curve testingCurve,
            Point3dCollection pts)
        {
            var bestIntersection = Point3d.Origin;
            var bestDistance = double.MaxValue;
            var foundValidIntersection = false;

            foreach (Point3d intersection in pts)
            {
                // Both distances use extend false, so they are measured against the actual curves,
                // not their extensions.
                var closestOnCurrent = currentCurve.GetClosestPointTo(intersection, false);
                var closestOnTesting = testingCurve.GetClosestPointTo(intersection, false);

                var currentDistance = closestOnCurrent.DistanceTo(intersection);
                var testingDistance = closestOnTesting.DistanceTo(intersection);

                if (currentDistance > DocumentManager.GlobalEqualPointTolerance
                    && testingDistance <= DocumentManager.GlobalEqualPointTolerance
                    && currentDistance <= DocumentManager.MaxIssueLengthToFlag
                    && currentDistance < bestDistance)
                {
                    bestIntersection = intersection;
                    bestDistance = currentDistance;
                    foundValidIntersection = true;
                }
            }

            return foundValidIntersection ? bestIntersection : null;
        }

        /// <summary>
        /// Moves the chosen end of the curve onto the intersection by type: line and 2D polyline
        /// ends are set directly, an arc changes one angle, and a 3D polyline moves one vertex. It
        /// returns true only when something changed, and only then are graphics marked modified.
        /// Any other curve type is logged and returns false.
        /// </summary>
        private bool ExtendCurveGeometry(Curve currentCurve, Point3d intersection, bool extendFromStart, Transaction tr)
        {
            if (currentCurve is Line line)
            {
                if (extendFromStart)
                {
                    // An end already within GlobalEqualPointTolerance of the target is not
                    // rewritten, and the caller reports this as a failed extend.
                    if (!HasPointChanged(line.StartPoint, intersection))
                    {
                        return false;
                    }

                    line.StartPoint = intersection;
                }
                else
                {
                    if (!HasPointChanged(line.EndPoint, intersection))
                    {
                        return false;
                    }

                    line.EndPoint = intersection;
                }

                MarkCurveGraphicsModified(line, "ExtendCurveHandler.ExtendCurveGeometry");
                return true;
            }
            else if (currentCurve is Arc arc)
            {
                var extended = ExtendArcGeometry(arc, intersection, extendFromStart);
                if (extended)
                {
                    MarkCurveGraphicsModified(arc, "ExtendCurveHandler.ExtendCurveGeometry");
                }

                return extended;
            }
            else if (currentCurve is Polyline polyline)
            {
                // Only X and Y of the intersection are written, and bulge values stay as they are.
                // The change test compares the full 3D point from GetPoint3dAt with the
                // intersection, so a Z difference alone counts as a change.
                if (extendFromStart)
                {
                    var newStart = new Point2d(intersection.X, intersection.Y);
                    if (!HasPointChanged(polyline.GetPoint3dAt(0), intersection))
                    {
                        return false;
                    }

                    polyline.SetPointAt(0, newStart);
                }
                else
                {
                    var newEnd = new Point2d(intersection.X, intersection.Y);
                    if (!HasPointChanged(polyline.GetPoint3dAt(polyline.NumberOfVertices - 1), intersection))
                    {
                        return false;
                    }

                    polyline.SetPointAt(polyline.NumberOfVertices - 1, newEnd);
                }

                MarkCurveGraphicsModified(polyline, "ExtendCurveHandler.ExtendCurveGeometry");
                return true;
            }
            else if (currentCurve is Polyline3d polyline3d)
            {
                var extended = ExtendPolyline3dGeometry(polyline3d, intersection, extendFromStart, tr);
                if (extended)
                {
                    MarkCurveGraphicsModified(polyline3d, "ExtendCurveHandler.ExtendCurveGeometry");
                }

                return extended;
            }
            else
            {
                _logger.LogError(
                    "ExtendCurveHandler.ExtendCurveGeometry",
                    "=== UNSUPPORTED CURVE TYPE FOR EXTENSION ===",
                    null,
                    new Dictionary<string, object>
                    {
                        { "CurrentCurveType", currentCurve.GetType().Name }
                    });
                return false;
            }
        }

        /// <summary>
        /// Moves the arc's start or end angle to the direction of the intersection seen from the
        /// centre. Atan2 gives an angle in (-π, π], which the branches below shift by 2π depending
        /// on how it compares with the other end's angle. For example, extending the start with
        /// StartAngle 0.5 and EndAngle 2.0, a point at -0.3 sets StartAngle to -0.3, while a point
        /// at 3.0 exceeds EndAngle and becomes 3.0 - 2π ≈ -3.28.
        /// </summary>
        private bool ExtendArcGeometry(Arc arc, Point3d intersection, bool extendFromStart)
        {
            var centerToIntersection = intersection - arc.Center;
            var angle = Math.Atan2(centerToIntersection.Y, centerToIntersection.X);

            var currentAngle = extendFromStart ? arc.StartAngle : arc.EndAngle;
            if (extendFromStart)
            {
                if (arc.EndAngle > arc.StartAngle)
                {
                    if (angle > arc.EndAngle)
                    {
                        angle -= 2 * Math.PI;
                    }
                }
                else
                {
                    if (angle < arc.EndAngle)
                    {
                        angle += 2 * Math.PI;
                    }
                }

                arc.StartAngle = angle;
            }
            else
            {
                // Extending the end with StartAngle 0.5 and EndAngle 2.0: a point at 0.2 lies
                // below the start and becomes 0.2 + 2π ≈ 6.48, while a point at 2.4 is used as is.
                if (arc.EndAngle > arc.StartAngle)
                {
                    if (angle < arc.StartAngle)
                    {
                        angle += 2 * Math.PI;
                    }
                }
                else
                {
                    if (angle > arc.StartAngle)
                    {
                        angle -= 2 * Math.PI;
                    }
                }

                arc.EndAngle = angle;
            }

            // Compares with the angle before the change, using a fixed 1e-10 rather than the point
            // tolerance. Only StartAngle or EndAngle is written; centre and radius stay as they
            // are.
            return Math.Abs(angle - currentAngle) > 1e-10;
        }

        /// <summary>
        /// Moves the first or last vertex of a 3D polyline, counting only vertex ids that are
        /// valid, not erased and not null, so an erased end vertex is passed over in favour of the
        /// next one. Returns false when no such vertex exists, when the chosen object is not a
        /// PolylineVertex3d, or when it already sits within tolerance of the target.
        /// </summary>
        private bool ExtendPolyline3dGeometry(Polyline3d polyline3d, Point3d intersection, bool extendFromStart, Transaction tr)
        {
            var validVertexIds = new List<ObjectId>();
            foreach (ObjectId id in polyline3d)
            {
                if (id.IsValid && !id.IsErased && !id.IsNull)
                {
                    validVertexIds.Add(id);
                }
            }

            if (validVertexIds.Count == 0)
            {
                _logger.LogError(
                    "ExtendCurveHandler.ExtendPolyline3dGeometry",
                    "Polyline3d has no valid vertices",
                    null,
                    null);
                return false;
            }

            if (extendFromStart)
            {
                var vtxId = validVertexIds[0];
                if (tr.GetObject(vtxId, OpenMode.ForWrite) is PolylineVertex3d vtx)
                {
                    if (!HasPointChanged(vtx.Position, intersection))
                    {
                        return false;
                    }

                    vtx.Position = intersection;
                    return true;
                }
            }
            else
            {
                var lastVertexIndex = validVertexIds.Count - 1;
                var vtxId = validVertexIds[lastVertexIndex];
                if (tr.GetObject(vtxId, OpenMode.ForWrite) is PolylineVertex3d vtx)
                {
                    if (!HasPointChanged(vtx.Position, intersection))
                    {
                        return false;
                    }

                    vtx.Position = intersection;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shared change test for the direct setters: true when the two points are more than
        /// GlobalEqualPointTolerance apart in 3D.
        /// </summary>
        private static bool HasPointChanged(Point3d current, Point3d next) => current.DistanceTo(next) > DocumentManager.GlobalEqualPointTolerance;
    }
}
