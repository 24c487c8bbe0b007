/*
 * Merges AutoCAD curves into single polylines. JoinCentralLines converts the first valid central
 * line into a new polyline in the current space and erases the original. It then keeps merging any
 * other listed line whose converted polyline can join, erasing both that original and its
 * temporary copy, until a pass merges nothing. Curves that could not be joined are reported
 * through ref parameters, and the processed block-lot elements are updated. JoinPolyline is an
 * interactive two-pick variant that runs its own transaction, and TryJoinCurves joins two
 * in-memory polylines when their endpoints lie within a tolerance.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Services;
using Utils.CurveUtils;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common.Utils
{
    /// <summary>
    /// Stateless helper whose members are all static; the only shared state is the logger field.
    /// </summary>
    public class Joiner
    {
        /// <summary>
        /// Shared singleton logger, used by JoinCentralLines for every failure it logs.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Works inside the caller's transaction and never commits it; changes made here persist
        /// only if the caller commits.
        /// </summary>
        public static void JoinCentralLines(
            ref BlockLotElements blockLotElementsProcessed,
            ref Curve failedCurrentCurve,
            ref Curve failedNextCurve,
            Transaction tr,
            List<EdgeWrapperBase> centralLines)
        {
            // A missing transaction throws before anything is read, while a null or empty list is
            // treated as nothing to do.
            if (tr == null)
            {
                throw new InvalidOperationException("No active transaction found.");
            }

            if (centralLines == null || centralLines.Count == 0)
            {
                return;
            }

            EdgeWrapperBase? first = centralLines.FirstOrDefault(cl => cl != null && !cl.ObjectId.IsNull);
            // Returns when no entry has a usable id, or when every entry is non-null and shares
            // the first id, e.g. a one-line list. A single null entry makes All false, so
            // processing continues.
            if (first == null || centralLines.All(el => el != null && el.ObjectId.Equals(first.ObjectId)))
            {
                return; // nothing to join or no instance of object id found
            }

            HashSet<ObjectId> alreadyJoined = new HashSet<ObjectId>();

            // Track temporary polylines for cleanup
            List<Polyline> tempPolylines = new List<Polyline>();

            try
            {
                BlockTableRecord? btr =
                    (BlockTableRecord?)tr.GetObject(DocumentManager.ActiveDocument.Database.CurrentSpaceId, OpenMode.ForWrite);
                if (btr == null)
                    return;

                // Opened for write because, if any join is possible, this entity is erased below.
                Entity? current = tr.GetObject(first.ObjectId, OpenMode.ForWrite) as Entity;
                if (current == null)
                    return;

                // Check if current entity can join with any other line
                bool canJoinWithCurrent = false;
                // Pre-check only: it verifies that at least one other line can join the first
                // before anything is written. The converted copies live only inside the using
                // blocks and are disposed each iteration.
                foreach (var line in centralLines.Where(cl => cl != null && cl.ObjectId.IsValid && !cl.ObjectId.Equals(first.ObjectId)))
                {
                    var lineEntity = tr.GetObject(line.ObjectId, OpenMode.ForRead) as Entity;
                    if (lineEntity == null) continue;

                    using (Polyline? currentPoly = Converter.ConvertToPolyline(current))
                    using (Polyline? otherPoly = Converter.ConvertToPolyline(lineEntity))
                    {
                        if (currentPoly != null && otherPoly != null && Checker.PolylineCanJoin(currentPoly, otherPoly, DocumentManager.GlobalEqualPointTolerance))
                        {
                            canJoinWithCurrent = true;
                            break;
                        }
                    }
                }

                if (!canJoinWithCurrent)
                {
                    // Reported when nothing can join the first line; no entity has been created or
                    // erased at this point.
                    failedCurrentCurve = current as Curve;
                    return;
                }

                Polyline? currentPl = null;
                try
                {
                    // Converted again because the pre-check copies were disposed; this copy
                    // becomes the joined result.
                    currentPl = Converter.ConvertToPolyline(current);
                    if (currentPl == null)
                    {
                        failedCurrentCurve = current as Curve;
                        return;
                    }
                    
                    tempPolylines.Add(currentPl);

                    // Copies entity properties such as layer and color from the original, so the
                    // result looks like the line it replaces.
                    currentPl.SetPropertiesFrom(current);
                    // Appending gives the polyline an ObjectId, and AddNewlyCreatedDBObject hands
                    // ownership to the transaction. That is why it leaves the temp list and is not
                    // disposed in the finally block.
                    btr.AppendEntity(currentPl);
                    tr.AddNewlyCreatedDBObject(currentPl, true);
                    
                    // Remove from temp list since it's now managed by transaction
                    tempPolylines.Remove(currentPl);

                    // erase the original central line
                    if (!current.IsErased)
                    {
                        if (!current.IsWriteEnabled)
                        {
                            current.UpgradeOpen();
                        }
                        current.Erase();
                    }

                    // The new polyline id is recorded; the first original id is not, but that
                    // entity is erased, so its erased id is skipped later.
                    alreadyJoined.Add(currentPl.ObjectId);

                    // iterate: for each other central line try join with currentPl; if successful erase and mark them as joined and continue until no more
                    try
                    {
                        bool anyJoinedInPass;
                        // Each pass joins at most one line because of the break after a success.
                        // Suppose the lines are A, C, B and C meets only B's far end. Pass 1
                        // rejects C, joins B and breaks. Pass 2 joins C now that the ends have
                        // moved. Pass 3 finds no candidates and the loop ends.
                        do
                        {
                            anyJoinedInPass = false;
                            // Re-evaluate each pass
                            foreach (var currentLine in centralLines.Where(cl => cl != null && cl.ObjectId.IsValid &&
                                                                                 !cl.ObjectId.IsErased && !alreadyJoined.Contains(cl.ObjectId)))
                            {
                                // Opened for write because a joinable line is erased after its
                                // copy is appended.
                                Entity? otherEntity = tr.GetObject(currentLine.ObjectId, OpenMode.ForWrite) as Entity;
                                if (otherEntity == null)
                                    continue;

                                // Check if polylines can join before creating new polyline
                                bool canJoin = false;
                                using (Polyline? otherPoly = Converter.ConvertToPolyline(otherEntity))
                                {
                                    if (otherPoly != null && Checker.PolylineCanJoin(currentPl, otherPoly, DocumentManager.GlobalEqualPointTolerance))
                                    {
                                        canJoin = true;
                                    }
                                }

                                if (!canJoin)
                                {
                                    // Overwritten by every rejected line, so it ends up holding
                                    // the most recently rejected curve rather than the first one.
                                    failedNextCurve = otherEntity as Curve;
                                    continue; // Polylines cannot join, continue to next line
                                }

                                Polyline? otherPl = null;
                                try
                                {
                                    // Converted again because the copy used for the check was
                                    // disposed by its using block.
                                    otherPl = Converter.ConvertToPolyline(otherEntity);
                                    if (otherPl == null)
                                    {
                                        failedNextCurve = otherEntity as Curve;
                                        continue;
                                    }
                                    
                                    tempPolylines.Add(otherPl);

                                    // The copy is made database-resident first, then the original
                                    // is erased, then its geometry is merged into currentPl.
                                    btr.AppendEntity(otherPl);
                                    tr.AddNewlyCreatedDBObject(otherPl, true);
                                    
                                    // Remove from temp list since it's now managed by transaction
                                    tempPolylines.Remove(otherPl);
                                    
                                    // Erase the original central line that was converted
                                    if (!otherEntity.IsErased)
                                    {
                                        if (!otherEntity.IsWriteEnabled)
                                        {
                                            otherEntity.UpgradeOpen();
                                        }
                                        otherEntity.Erase();
                                    }

                                    // Ensure target is open for write before join to avoid eOnLockedLayer
                                    if (!currentPl.IsWriteEnabled)
                                    {
                                        currentPl.UpgradeOpen();
                                    }

                                    // Merges the copy's geometry into currentPl, which remains the
                                    // single result entity for all passes.
                                    currentPl.JoinEntity(otherPl);
                                    
                                    if (!otherPl.IsErased)
                                    {
                                        if (!otherPl.IsWriteEnabled)
                                        {
                                            otherPl.UpgradeOpen();
                                        }
                                        otherPl.Erase();
                                    }

                                    // The erased copy is recorded as joined; the original piece is
                                    // erased and its erased id is skipped on later passes.
                                    alreadyJoined.Add(otherPl.ObjectId);
                                    anyJoinedInPass = true;

                                    // Matches on handle to drop the joined line from the first
                                    // list of LotLines. FindIndex gives -1 when absent; if
                                    // LotLines is null the index is null and the lifted comparison
                                    // is false, so both cases skip removal.
                                    int? lotLineIndex = blockLotElementsProcessed.LotLines?.Item1.FindIndex(el => el.ObjectId.Handle == currentLine.ObjectId.Handle);
                                    if (lotLineIndex >= 0)
                                    {
                                        blockLotElementsProcessed.LotLines?.Item1.RemoveAt(lotLineIndex.Value);
                                    }

                                    // Restarts enumeration so the filter re-reads erased state and
                                    // alreadyJoined, and earlier rejected lines are retried
                                    // against the new ends.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // A failed join is logged but not rethrown, so the pass moves
                                    // on to the next candidate.
                                    _logger.LogError(
                                        "Joiner.JoinOperationFailed",
                                        $"Join operation failed: {ex.Message}",
                                        ex,
                                        new Dictionary<string, object> { { "ErrorMessage", ex.Message } });
                                    
                                    // Clean up on failure
                                    if (otherPl != null && !otherPl.IsDisposed)
                                    {
                                        // A database-resident copy is erased and left to the
                                        // transaction; a copy that was never appended is disposed
                                        // directly.
                                        if (!otherPl.ObjectId.IsNull)
                                        {
                                            if (!otherPl.IsErased)
                                            {
                                                otherPl.Erase();
                                            }
                                        }
                                        else
                                        {
                                            otherPl.Dispose();
                                        }
                                        tempPolylines.Remove(otherPl);
                                    }

                                    // Erase(false) unerases the original if it was already erased
                                    // before the failure, restoring that line.
                                    if (otherEntity.IsErased)
                                    {
                                        otherEntity.Erase(false);
                                    }
                                }
                            }
                        }
                        while (anyJoinedInPass);

                        // The joined polyline inherits the first line's attributes, or fresh ones
                        // built from the first line when it has none.
                        EdgeAttributes updatedEdgeAttributes = first.Attributes ?? new EdgeAttributes(first);

                        // update the central lines list with the joined curve
                        SpineUtils.UpdateCentralLinesList(blockLotElementsProcessed, currentPl, first, updatedEdgeAttributes);                        
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            "Joiner.JoinCentralLinesOperationFailed",
                            $"JoinCentralLines operation failed: {ex.Message}",
                            ex,
                            new Dictionary<string, object> { { "ErrorMessage", ex.Message } });
                        // Rethrown to the outer catch, which logs it again and passes it on to the
                        // caller.
                        throw;
                    }                    
                }
                finally
                {
                    // Clean up any remaining temporary polylines
                    foreach (Polyline tempPoly in tempPolylines)
                    {
                        // Only polylines still listed are disposed, meaning those that failed
                        // between conversion and becoming database-resident.
                        try
                        {
                            if (tempPoly != null && !tempPoly.IsDisposed)
                            {
                                tempPoly.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(
                                "Joiner.FailedToDisposePolyline",
                                $"Failed to dispose polyline: {ex.Message}",
                                ex,
                                new Dictionary<string, object> { { "ErrorMessage", ex.Message } });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "Joiner.JoinCentralLinesOperationFailed",
                    $"JoinCentralLines operation failed: {ex.Message}",
                    ex,
                    new Dictionary<string, object> { { "ErrorMessage", ex.Message } });
                throw;
            }
        }


        /// <summary>
        /// Command-style join of two user-picked entities. It commits its own transaction and
        /// reports errors only as debug output.
        /// </summary>
        internal static void JoinPolyline()
        {
            Document doc = DocumentManager.ActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // Prompt to select the first polyline or curve as the source
            PromptEntityOptions sourcePeo = new PromptEntityOptions("\nSelect source polyline or curve: ");
            sourcePeo.SetRejectMessage("\nInvalid selection...");
            // The second argument requests an exact type match, so only Line, Arc and lightweight
            // Polyline objects themselves are accepted.
            sourcePeo.AddAllowedClass(typeof(Line), true);
            sourcePeo.AddAllowedClass(typeof(Arc), true);
            sourcePeo.AddAllowedClass(typeof(Polyline), true);
            // GetEntity prompts the user; any status other than OK ends the command with no
            // change.
            PromptEntityResult sourcePer = ed.GetEntity(sourcePeo);

            if (sourcePer.Status != PromptStatus.OK)
            {
                // User cancelled or invalid selection
                return;
            }

            ObjectId sourceObjectId = sourcePer.ObjectId;

            // Prompt to select the second polyline or curve to join
            PromptEntityOptions joinPeo = new PromptEntityOptions("\nSelect polyline or curve to join: ");
            joinPeo.SetRejectMessage("\nInvalid selection...");
            joinPeo.AddAllowedClass(typeof(Line), true);
            joinPeo.AddAllowedClass(typeof(Arc), true);
            joinPeo.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult joinPer = ed.GetEntity(joinPeo);

            if (joinPer.Status != PromptStatus.OK)
            {
                // User cancelled or invalid selection
                return;
            }

            ObjectId joinObjectId = joinPer.ObjectId;

            try
            {
                // A separate transaction is used here. If it is disposed without reaching Commit,
                // it is aborted and all its changes are rolled back.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    List<Entity> tempEntities = new List<Entity>();
                    List<Entity> entitiesToErase = new List<Entity>();

                    try
                    {
                        // Get both entities
                        Entity? sourceEntity = tr.GetObject(sourceObjectId, OpenMode.ForRead) as Entity;
                        // Converted copies go into tempEntities so they can be disposed if the
                        // command exits before they enter the database.
                        Polyline? sourcePolyline = Converter.ConvertToPolyline(sourceEntity);
                        if (sourcePolyline != null)
                        {
                            tempEntities.Add(sourcePolyline);
                        }

                        Entity? joinEntity = tr.GetObject(joinObjectId, OpenMode.ForRead) as Entity;
                        Polyline? joinPolyline = Converter.ConvertToPolyline(joinEntity);
                        if (joinPolyline != null)
                        {
                            tempEntities.Add(joinPolyline);
                        }

                        // Returning here skips Commit, so no database changes are kept.
                        if (sourcePolyline == null || joinPolyline == null)
                        {
                            GradingFeatureLinesLogger.Debug(
                                "\nFailed to convert entities to polylines.");
                            return;
                        }

                        // The originals are queued for erasure only after both conversions have
                        // succeeded.
                        entitiesToErase.Add(sourceEntity!);
                        entitiesToErase.Add(joinEntity!);

                        // Add the converted polylines to the database
                        BlockTableRecord? btr =
                            (BlockTableRecord?)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        // Both copies are appended and handed to the transaction, so cleanup later
                        // skips them because their ids are valid.
                        btr!.AppendEntity(sourcePolyline);
                        tr.AddNewlyCreatedDBObject(sourcePolyline, true);

                        btr.AppendEntity(joinPolyline);
                        tr.AddNewlyCreatedDBObject(joinPolyline, true);

                        // Join the converted polylines
                        if (!sourcePolyline.IsWriteEnabled)
                        {
                            sourcePolyline.UpgradeOpen();
                        }
                        // sourcePolyline receives the merged geometry and stays as the result,
                        // while joinPolyline is queued for erasure with the originals.
                        sourcePolyline.JoinEntity(joinPolyline);
                        entitiesToErase.Add(joinPolyline);

                        // Erase the original entities and temporary polylines
                        foreach (Entity entity in entitiesToErase)
                        {
                            // Entries already erased are skipped, and read-only ones are upgraded
                            // before erasing.
                            if (entity != null && !entity.IsErased)
                            {
                                if (!entity.IsWriteEnabled)
                                {
                                    entity.UpgradeOpen();
                                }
                                entity.Erase();
                            }
                        }

                        // Commit is reached only when conversion, appending, joining and erasing
                        // all succeeded.
                        tr.Commit();
                    }
                    finally
                    {
                        // Clean up temporary entities
                        foreach (Entity entity in tempEntities)
                        {
                            if (entity != null && !entity.IsDisposed)
                            {
                                // Only entities never added to the database have an invalid id;
                                // database-resident ones belong to the transaction and are left
                                // alone.
                                if (!entity.ObjectId.IsValid)
                                {
                                    entity.Dispose();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed after a debug message, so callers never see a failure
                // from this command.
                GradingFeatureLinesLogger.Debug(
                    "\nError during join operation: " + ex.Message);
            }
        }

        /// <summary>
        ///     Attempts to join two polylines if their endpoints are within the specified tolerance.
        ///     The joined polyline is stored in polyA.
        /// </summary>
        /// <param name="polyA">First polyline (will contain the joined result)</param>
        /// <param name="polyB">Second polyline to join into polyA</param>
        /// <param name="tolerance">Maximum distance between endpoints to consider them as joined</param>
        /// <returns>true if the join added vertices to polyA, otherwise false</returns>
        public static bool TryJoinCurves(Polyline polyA, Polyline polyB, double tolerance)
        {
            // Diagnostics are captured once at entry; breadcrumbs are recorded only while an undo
            // or redo command is running.
            bool hasUndoDiagnostics = DocumentManager.TryCaptureActiveUndoDiagnosticState(out CadUndoDiagnosticState diagnostics);
            string commandInProgress = hasUndoDiagnostics ? diagnostics.CommandInProgress : string.Empty;
            bool undoRecording = hasUndoDiagnostics && diagnostics.UndoRecording;
            bool isUndoInProgress = hasUndoDiagnostics && DocumentManager.IsUndoOrRedoCommand(commandInProgress);

            if (isUndoInProgress)
            {
                SafeRecordJoinBreadcrumb(
                    "joiner-try-join-start",
                    new Dictionary<string, object?>
                    {
                        ["commandInProgress"] = commandInProgress,
                        ["undoRecording"] = undoRecording,
                        ["tolerance"] = tolerance,
                        ["polylineAIsNull"] = polyA == null,
                        ["polylineBIsNull"] = polyB == null
                    });
            }

            // Rejects nulls, joining a polyline to itself, and tolerances that are NaN, infinite
            // or negative. A tolerance of 0 is allowed and requires exactly coincident endpoints.
            if (polyA == null || polyB == null || ReferenceEquals(polyA, polyB) ||
                double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance < 0)
            {
                return false;
            }

            try
            {
                if (!IsUsablePolyline(polyA) || !IsUsablePolyline(polyB))
                {
                    return false;
                }

                // All four pairings are compared, so a polyB drawn in the opposite direction still
                // qualifies.
                Point3d startA = polyA.StartPoint;
                Point3d endA = polyA.EndPoint;
                Point3d startB = polyB.StartPoint;
                Point3d endB = polyB.EndPoint;

                // Check if polylines are already joined or within tolerance
                bool endpointsAreClose = startA.DistanceTo(startB) <= tolerance ||
                                         startA.DistanceTo(endB) <= tolerance ||
                                         endA.DistanceTo(startB) <= tolerance ||
                                         endA.DistanceTo(endB) <= tolerance;

                if (!endpointsAreClose)
                {
                    return false;
                }

                // Usability is checked again right before polyA is mutated.
                if (!IsUsablePolyline(polyA) || !IsUsablePolyline(polyB))
                {
                    return false;
                }

                int initialVertexCount = polyA.NumberOfVertices;
                // Both polylines need at least two vertices, i.e. at least one segment each.
                if (initialVertexCount < 2 || polyB.NumberOfVertices < 2)
                {
                    return false;
                }

                // Join polyB into polyA
                polyA.JoinEntity(polyB);

                // Check if the join was successful by comparing vertex counts
                int afterJoinVertexCount = polyA.NumberOfVertices;
                // If polyA had 3 vertices and gains B's 2 across a shared end, it reaches 4 and
                // the result is true. An unchanged count means nothing was merged, and the result
                // is false.
                bool joinWasSuccessful = initialVertexCount < afterJoinVertexCount;

                if (isUndoInProgress)
                {
                    SafeRecordJoinBreadcrumb(
                        "joiner-try-join-complete",
                        new Dictionary<string, object?>
                        {
                            ["commandInProgress"] = commandInProgress,
                            ["undoRecording"] = undoRecording,
                            ["initialVertexCount"] = initialVertexCount,
                            ["afterJoinVertexCount"] = afterJoinVertexCount,
                            ["endpointsAreClose"] = endpointsAreClose,
                            ["joined"] = joinWasSuccessful
                        });
                }

                return joinWasSuccessful;
            }
            catch (Exception ex)
            {
                if (isUndoInProgress)
                {
                    SafeRecordJoinBreadcrumb(
                        "joiner-try-join-failed",
                        new Dictionary<string, object?>
                        {
                            ["commandInProgress"] = commandInProgress,
                            ["undoRecording"] = undoRecording,
                            ["tolerance"] = tolerance,
                            ["polylineAIsNull"] = polyA == null,
                            ["polylineBIsNull"] = polyB == null,
                            ["exceptionType"] = ex.GetType().FullName,
                            ["exceptionMessage"] = ex.Message
                        });
                }

                // Any exception, including one thrown by JoinEntity, yields false and is never
                // rethrown.
                return false;
            }
        }

        private static bool IsUsablePolyline(Polyline polyline)
        {
            try
            {
                // Property reads are wrapped because they can throw on a bad object; any exception
                // counts as unusable.
                return polyline != null && !polyline.IsDisposed && !polyline.IsErased;
            }
            catch
            {
                return false;
            }
        }

        private static void SafeRecordJoinBreadcrumb(string eventName, IDictionary<string, object?>? details)
        {
            try
            {
                // Failures here are swallowed so that diagnostics can never change the outcome of
                // a join.
                Civil3dE2EEventSink.RecordCrashBreadcrumb(eventName, details, null);
            }
            catch
            {
            }
        }
    }
}
