/*
 * Tracks what a CAD export run does to one drawing and undoes it on cancel, together with the
 * static grading and zone state the run changed. The private constructor, reached through Begin,
 * notes the database handseed, copies the static bookkeeping and attaches three database event
 * handlers that fill the created, erased, feature-line and surface collections. Restore detaches
 * those handlers and then works in four stages. It collects the created entities in a read-only
 * transaction, then erases, un-erases, restores feature lines and rebuilds surfaces in one write
 * transaction. It then retries refused erases one transaction at a time and counts the residue in
 * a final read-only transaction. The bookkeeping copy is written back after the drawing work even
 * when that work threw or was skipped, and Dispose only detaches the handlers.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace LORDETEC.Civil3D.Common.Cancellation.Export
{
    /// <summary>
    /// Makes a cancelled CAD export leave no trace, and does it without copying the drawing.
    ///
    /// While an export runs it records, as a database reactor, every entity that is appended,
    /// every pre-existing entity that is erased and every feature line or tin surface opened for
    /// modify. On cancel it walks those records back: objects the run appended are erased,
    /// erased objects are restored, feature lines get their captured vertices back and touched
    /// surfaces are rebuilt.
    ///
    /// Erases that are refused inside the restore transaction are retried afterwards, each in
    /// its own transaction.
    /// </summary>
    internal sealed class CadExportRollback : IDisposable
    {
        /// <summary>
        /// Database the handlers are attached to; Restore only touches the drawing when the
        /// document passed to it still has this same database.
        /// </summary>
        private readonly Database _database;
        /// <summary>
        /// Lets the erase and modify handlers skip run-made objects that are missing from
        /// _createdSet, such as non-entity objects, which OnObjectAppended never records.
        /// </summary>
        private readonly long _firstRunHandle;
        /// <summary>
        /// Taken in the constructor before the handlers are attached, and written back as the last
        /// step of Restore.
        /// </summary>
        private readonly BookkeepingSnapshot _bookkeeping;

        /// <summary>
        /// Elevation differences up to 1e-9 count as equal, so SetPointElevation is not called for
        /// vertices that already hold their captured Z.
        /// </summary>
        private const double RestoreElevationTolerance = 1e-9;
        /// <summary>
        /// Used by SamePlan to match elevation points on X and Y only: points 0.0000005 apart on X
        /// match, points 0.00001 apart do not.
        /// </summary>
        private const double RestorePlanTolerance = 1e-6;

        /// <summary>
        /// The list keeps append order so CollectDrawnCreated can walk it newest first, while the
        /// set rejects duplicate appends of the same id.
        /// </summary>
        private readonly List<ObjectId> _created = new List<ObjectId>();
        private readonly HashSet<ObjectId> _createdSet = new HashSet<ObjectId>();
        /// <summary>
        /// Same pairing for pre-existing entities erased by the run, kept in first-erase order.
        /// </summary>
        private readonly List<ObjectId> _erased = new List<ObjectId>();
        private readonly HashSet<ObjectId> _erasedSet = new HashSet<ObjectId>();
        /// <summary>
        /// A key is added on the first open for modify only, so each capture is the line before the
        /// run changed it; a null value marks a capture that failed.
        /// </summary>
        private readonly Dictionary<ObjectId, FeatureLineCapture> _featureLines = new Dictionary<ObjectId, FeatureLineCapture>();
        /// <summary>
        /// Filled by the modify handler and by UnEraseErased; RebuildSurfaces rebuilds only the
        /// members that are out of date.
        /// </summary>
        private readonly HashSet<ObjectId> _touchedSurfaces = new HashSet<ObjectId>();

        /// <summary>
        /// True from construction until the first StopRecording, which makes stopping a one-time
        /// step whether reached through Dispose or Restore.
        /// </summary>
        private bool _recording;
        /// <summary>
        /// Set while the modify handler reads a feature line's points, so any open-for-modify event
        /// raised during that read is ignored.
        /// </summary>
        private bool _inHandler;

        // ---- recording ----------------------------------------------------

        private CadExportRollback(Database database)
        {
            _database = database;

            // Everything below this handseed value was created before the run. That is what
            // tells a run's own work apart from pre-existing geometry.
            _firstRunHandle = database.Handseed.Value;

            _bookkeeping = CadExportRollback.BookkeepingSnapshot.Capture();

            // From here on every append, erase and open for modify in this database reaches the
            // handlers until StopRecording detaches them.
            _database.ObjectAppended += OnObjectAppended;
            _database.ObjectErased += OnObjectErased;
            _database.ObjectOpenedForModify += OnObjectOpenedForModify;
            _recording = true;
        }

        /// <summary>
        /// Returns null instead of throwing when the document, its database or a disposed database
        /// is given, so callers must allow for a missing rollback.
        /// </summary>
        internal static CadExportRollback Begin(Document document)
        {
            Database database = document?.Database;
            return database == null || database.IsDisposed ? null : new CadExportRollback(database);
        }

        /// <summary>
        /// Stops the reactors. Safe to call whether or not restore has run - on
        /// success there is nothing to restore, but the reactors must still stop.
        /// </summary>
        public void Dispose() => StopRecording();

        // ---- restore ------------------------------------------------------

        internal CadExportRollbackReport Restore(Document document)
        {
            // Detaching first means the erases, un-erases and opens done by the restore itself are
            // not recorded as run work while the lists are being walked.
            StopRecording();

            CadExportRollbackReport report = new CadExportRollbackReport();
            Stopwatch totalTimer = Stopwatch.StartNew();
            Stopwatch phase = Stopwatch.StartNew();
            // Stores the time since the previous mark under the given phase name and restarts the
            // phase timer; for example, a 12 ms collect adds ("collect", 12).
            void Mark(string name)
            {
                report.PhaseMs.Add(new KeyValuePair<string, long>(name, phase.ElapsedMilliseconds));
                phase.Restart();
            }

            try
            {
                // A different database object means the drawing was switched or reopened, so no
                // drawing work is done, but the bookkeeping below is still restored.
                if (document == null || document.Database != _database)
                {
                    report.FailureMessage = "The drawing the export ran in is no longer active.";
                }
                else
                {
                    // Pass 1 - collect, and apply nothing. The set of things to undo is fixed
                    // before any restore work is done.
                    List<ObjectId> drawnCreated;
                    // The erase list is fixed in a read-only pass, so it does not depend on
                    // changes made while erasing.
                    using (TransactionContext readContext = TransactionContext.StartReadOnlyTransaction(document, "Restore"))
                    {
                        drawnCreated = CollectDrawnCreated(readContext.Transaction);
                    }
                    Mark("collect");

                    // Receives ids whose erase threw inside the main transaction; they are tried
                    // again only after that transaction commits.
                    List<ObjectId> eraseRetry = new List<ObjectId>();
                    int unrestoredFeatureLines;

                    // Each step below catches failures per object, so one bad object does not stop
                    // the others from being handled in this shared transaction.
                    using (TransactionContext context = TransactionContext.StartTransaction(document, "Restore"))
                    {
                        Transaction tr = context.Transaction;

                        report.ErasedCount = EraseAll(tr, drawnCreated, eraseRetry);
                        Mark("erase");
                        // Runs after the erase step and before RestoreFeatureLines, so a
                        // pre-existing feature line the run erased is resident again when its
                        // vertices are restored.
                        report.RestoredCount = UnEraseErased(tr);
                        Mark("unerase");
                        report.FeatureLinesRestored = RestoreFeatureLines(tr, report, out unrestoredFeatureLines);
                        Mark("feature-lines");
                        // Rebuild comes last because UnEraseErased can add un-erased surfaces to
                        // the rebuild set.
                        RebuildSurfaces(tr, report);
                        Mark("rebuild-surfaces");

                        context.Complete();
                    }
                    Mark("commit");

                    // Entities whose erase was refused are tried again after the commit. Each
                    // erase gets its own transaction, so one refusal does not forfeit the rest.
                    report.ErasedCount += RetryErase(document, eraseRetry);
                    Mark("retry-erase");

                    // Counted in a fresh read-only transaction after the commit and the retries,
                    // so the figure reflects the final state of the drawing.
                    using (TransactionContext readContext = TransactionContext.StartReadOnlyTransaction(document, "Restore"))
                    {
                        // Feature lines with a failed capture, a changed vertex count or a restore
                        // error are counted as residue alongside erased and still-drawn objects.
                        report.ResidueCount = unrestoredFeatureLines
                            + CountResidue(readContext.Transaction, drawnCreated);
                    }
                    Mark("residue");
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Counts already set on the report are kept; the message tells the caller the
                // restore stopped early.
                report.FailureMessage = ex.Message;
                WebView2InitLogger.Instance.LogMessage("[CAD Export][cancel] Rollback failed.", ex);
            }

            // Restarting here keeps the time spent in the catch block out of the bookkeeping
            // phase.
            phase.Restart();
            // Runs after success, after failure and after the wrong-document case alike.
            _bookkeeping.Restore();
            Mark("bookkeeping");

            // Total time covers every phase, including bookkeeping, and is logged with the counts
            // in one line.
            report.ElapsedMs = totalTimer.ElapsedMilliseconds;
            WebView2InitLogger.Instance.LogMessage(
                $"[CAD Export][cancel] Rollback timing: {report.DescribeTimings()} " +
                $"| erased={report.ErasedCount} restored={report.RestoredCount} " +
                $"featureLines={report.FeatureLinesRestored} residue={report.ResidueCount}", null);

            return report;
        }

        /// <summary>
        /// True when the object's handle was handed out during the run.
        /// </summary>
        private bool CreatedByRun(ObjectId id) => id.Handle.Value >= _firstRunHandle;

        /// <summary>
        /// The flag is cleared before detaching, so a detach that throws is only logged and never
        /// attempted again.
        /// </summary>
        private void StopRecording()
        {
            if (!_recording)
            {
                return;
            }
            _recording = false;
            try
            {
                _database.ObjectAppended -= OnObjectAppended;
                _database.ObjectErased -= OnObjectErased;
                _database.ObjectOpenedForModify -= OnObjectOpenedForModify;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                GradingFeatureLinesLogger.Debug($"\n[CAD Export][cancel] Could not stop recording: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Only entities go into the created lists; an id seen twice is kept once, at its first
        /// position.
        /// </summary>
        private void OnObjectAppended(object sender, ObjectEventArgs e)
        {
            if (!(e.DBObject is Entity))
            {
                return;
            }
            ObjectId id = e.DBObject.ObjectId;
            if (_createdSet.Add(id))
            {
                _created.Add(id);
            }
        }

        /// <summary>
        /// Records pre-existing entities that the run erased, so that restore can bring them back.
        /// </summary>
        private void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            // A false Erased flag is an un-erase; it is ignored, so an entity erased and then
            // un-erased during the run stays listed, and the IsErased checks during restore skip
            // it.
            if (!e.Erased)
            {
                return;
            }
            if (e.DBObject is Entity)
            {
                ObjectId id = e.DBObject.ObjectId;
                // Entities the run itself made are left out, since erasing them is already what
                // the rollback does.
                if (_createdSet.Contains(id) || CreatedByRun(id))
                {
                    return;
                }
                if (_erasedSet.Add(id))
                {
                    _erased.Add(id);
                }
            }
        }

        /// <summary>
        /// Snapshots feature lines before the first in-place modification and remembers which
        /// tin surfaces the export touched.
        /// </summary>
        private void OnObjectOpenedForModify(object sender, ObjectEventArgs e)
        {
            // Re-entrant events raised while points are being read are dropped here.
            if (_inHandler)
            {
                return;
            }
            DBObject changed = e.DBObject;
            if (changed == null)
            {
                return;
            }
            ObjectId id = changed.ObjectId;
            // Objects made by the run are erased on restore, so their state is never captured.
            if (_createdSet.Contains(id) || CreatedByRun(id))
            {
                return;
            }

            // Surfaces are only remembered, not copied; restore rebuilds them instead of restoring
            // their data.
            if (changed is TinSurface)
            {
                _touchedSurfaces.Add(id);
                return;
            }

            if (!(changed is FeatureLine))
            {
                return;
            }
            // Only the first open is captured; a later open would see points the run had already
            // changed.
            if (_featureLines.ContainsKey(id))
            {
                return;
            }

            _inHandler = true;
            try
            {
                // AllPoints drives the vertex-by-vertex comparison and the Z restore, while
                // ElevationPoints drives the plan matching in RestoreFeatureLine.
                _featureLines[id] = new FeatureLineCapture
                {
                    AllPoints = ToList(((FeatureLine)changed).GetPoints(FeatureLinePointType.AllPoints)),
                    ElevationPoints = ToList(((FeatureLine)changed).GetPoints(FeatureLinePointType.ElevationPoint))
                };
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Could not capture: remember that, so restore reports it instead of claiming
                // the line needed nothing.
                _featureLines[id] = null;
                // The null entry is added to RestoreFeatureLines's unrestored count later on.
                GradingFeatureLinesLogger.Debug(
                    $"\n[CAD Export][cancel] Could not snapshot feature line {id.Handle}: {ex.Message}\n");
            }
            finally
            {
                // Cleared in finally so a failed capture does not leave the handler ignoring all
                // later events.
                _inHandler = false;
            }
        }

        // ---- phase 1: collect --------------------------------------------

        /// <summary>
        /// Created objects that are still there and drawn in a layout, newest first. Anything
        /// erased within the run is already gone, and erasing it again would fail.
        /// </summary>
        private List<ObjectId> CollectDrawnCreated(Transaction tr)
        {
            List<ObjectId> ids = new List<ObjectId>();
            // Walks the append list backwards, so the most recently created entity is first in the
            // result and is erased first.
            for (int i = _created.Count - 1; i >= 0; i--)
            {
                ObjectId id = _created[i];
                // Entities the run both created and erased, or whose id is no longer valid, are
                // skipped.
                if (!IsResident(id))
                {
                    continue;
                }
                try
                {
                    Entity created = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    // Only entities owned by a layout block table record are kept; created
                    // entities owned by any other block table record are not collected.
                    if (created != null && IsInLayout(tr, created.OwnerId))
                    {
                        ids.Add(id);
                    }
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // When the entity cannot be read, its id is still kept so the erase pass tries
                    // it.
                    ids.Add(id);
                }
            }
            return ids;
        }

        // ---- phase 2a: erase what the run created ------------------------

        private static int EraseAll(Transaction tr, IEnumerable<ObjectId> ids, List<ObjectId> failures)
        {
            // Counts only objects actually erased here; an object that is already erased is
            // neither counted nor retried.
            int erased = 0;
            foreach (ObjectId id in ids)
            {
                if (!IsResident(id))
                {
                    continue;
                }
                try
                {
                    DBObject obj = tr.GetObject(id, OpenMode.ForWrite, false);
                    if (obj != null && !obj.IsErased)
                    {
                        obj.Erase();
                        erased++;
                    }
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // A refused erase is recorded for RetryErase instead of aborting the shared
                    // transaction's loop.
                    failures.Add(id);
                }
            }

            return erased;
        }

        /// <summary>
        /// Retries erases refused inside the restore transaction. Each erase is committed on its
        /// own, so one refusal does not forfeit the rest.
        /// </summary>
        private static int RetryErase(Document document, List<ObjectId> ids)
        {
            // Skips ids that became erased or invalid since the main pass, and counts only objects
            // it actually erased.
            int erased = 0;
            List<string> notes = new List<string>();
            foreach (ObjectId id in ids)
            {
                if (!IsResident(id))
                {
                    continue;
                }
                try
                {
                    // Completes only when the erase did not throw, so each object succeeds or
                    // fails on its own.
                    using (TransactionContext context = TransactionContext.StartTransaction(document, "RetryErase"))
                    {
                        DBObject obj = context.Transaction.GetObject(id, OpenMode.ForWrite, false);
                        if (obj != null && !obj.IsErased)
                        {
                            obj.Erase();
                            erased++;
                        }
                        context.Complete();
                    }
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // Each note holds the handle, the DXF class name or "?" and the error message.
                    notes.Add($"{id.Handle} {id.ObjectClass?.DxfName ?? "?"}: {ex.Message}");
                }
            }
            if (notes.Count > 0)
            {
                // The count covers every failure, but only the first 20 notes are listed; 25
                // failures log "25 ..." with 20 details.
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][cancel] {notes.Count} created entit(ies) could not be erased: " +
                    string.Join("; ", notes.Take(20)), null);
            }
            return erased;
        }

        // ---- phase 2b: un-erase what was erased --------------------------

        /// <summary>
        /// Un-erases the pre-existing entities the run erased. Candidates that fail in the first
        /// pass are attempted once more after it has settled; only failures of the second pass
        /// are logged.
        /// </summary>
        private int UnEraseErased(Transaction tr)
        {
            int restored = 0;
            // Works on a copy of _erased, so the recorded list is unchanged and CountResidue can
            // check it afterwards.
            List<ObjectId> pending = _erased.ToList();
            // At most two passes; ids that fail the first pass form the second pass's pending
            // list.
            for (int pass = 0; pass < 2 && pending.Count > 0; pass++)
            {
                List<ObjectId> retry = new List<ObjectId>();
                foreach (ObjectId id in pending)
                {
                    // Ids no longer erased, such as ones the run un-erased itself, are skipped
                    // without counting.
                    if (id.IsNull || !id.IsValid || !id.IsErased)
                    {
                        continue;
                    }
                    try
                    {
                        // Opening with openErased set to true is required here because the target
                        // is still erased.
                        DBObject obj = tr.GetObject(id, OpenMode.ForWrite, true);
                        if (obj.IsErased)
                        {
                            // Erase(false) un-erases the object.
                            obj.Erase(false);
                            restored++;
                            if (obj is TinSurface)
                            {
                                // A surface brought back is queued so RebuildSurfaces can bring it
                                // up to date.
                                _touchedSurfaces.Add(id);
                            }
                        }
                    }
                    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                    {
                        // After the second pass these ids are dropped; CountResidue reports them
                        // because they are still erased.
                        retry.Add(id);
                        if (pass == 1)
                        {
                            GradingFeatureLinesLogger.Debug(
                                $"\n[CAD Export][cancel] Could not restore {id.Handle}: {ex.Message}\n");
                        }
                    }
                }

                pending = retry;
            }
            return restored;
        }

        // ---- phase 2c: feature line geometry -----------------------------

        private int RestoreFeatureLines(Transaction tr, CadExportRollbackReport report, out int unrestored)
        {
            int restored = 0;
            unrestored = 0;
            foreach (KeyValuePair<ObjectId, FeatureLineCapture> pair in _featureLines)
            {
                ObjectId id = pair.Key;
                // Lines that are erased or invalid at this point are skipped and not counted
                // either way.
                if (!IsResident(id))
                {
                    continue;
                }
                // A failed capture cannot be restored, so it counts as unrestored.
                if (pair.Value == null)
                {
                    unrestored++;
                    continue;
                }
                try
                {
                    FeatureLine featureLine = tr.GetObject(id, OpenMode.ForRead, false) as FeatureLine;
                    if (featureLine == null)
                    {
                        continue;
                    }
                    // Unchanged lines stay open for read and are neither counted nor written.
                    if (Matches(featureLine, pair.Value))
                    {
                        continue;
                    }

                    featureLine.UpgradeOpen();
                    Stopwatch sw = Stopwatch.StartNew();
                    if (RestoreFeatureLine(featureLine, pair.Value))
                    {
                        restored++;
                    }
                    else
                    {
                        // The vertex count no longer matches the capture.
                        unrestored++;
                    }

                    // Lines that take longer than one second are listed on the report by handle
                    // with their time.
                    if (sw.ElapsedMilliseconds > 1000)
                    {
                        report.SlowFeatureLineMs.Add(new KeyValuePair<string, long>(id.Handle.ToString(), sw.ElapsedMilliseconds));
                    }
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    unrestored++;
                    GradingFeatureLinesLogger.Debug(
                        $"\n[CAD Export][cancel] Could not restore feature line {id.Handle}: {ex.Message}\n");
                }
            }

            return restored;
        }

        /// <summary>
        /// Deletes the elevation points the run added, reinserts the ones it removed and then
        /// sets each vertex back to its captured elevation. Points are matched in plan within a
        /// small tolerance.
        /// </summary>
        private static bool RestoreFeatureLine(FeatureLine featureLine, FeatureLineCapture capture)
        {
            // Elevation points are compared in plan only, so a point the run merely raised or
            // lowered is kept and fixed later by SetPointElevation.
            List<Point3d> current = ToList(featureLine.GetPoints(FeatureLinePointType.ElevationPoint));
            // Example: with captured points at (0,0) and (10,0) and current points at (0,0), (5,0)
            // and (10,0), only (5,0) is deleted and nothing is inserted.
            List<Point3d> toDelete = current.Where(p => !capture.ElevationPoints.Any(c => SamePlan(c, p))).ToList();
            foreach (Point3d point in toDelete)
            {
                featureLine.DeleteElevationPoint(point);
            }

            foreach (Point3d point in capture.ElevationPoints.Where(c => !current.Any(p => SamePlan(c, p))))
            {
                featureLine.InsertElevationPoint(point);
            }

            // Vertex elevations are copied by index, so this works only when the edited line has
            // exactly as many vertices as the capture.
            List<Point3d> after = ToList(featureLine.GetPoints(FeatureLinePointType.AllPoints));
            if (after.Count != capture.AllPoints.Count)
            {
                // A count mismatch leaves the elevations untouched and is reported as unrestored.
                return false;
            }
            for (int i = 0; i < capture.AllPoints.Count; i++)
            {
                if (Math.Abs(after[i].Z - capture.AllPoints[i].Z) <= RestoreElevationTolerance)
                {
                    continue;
                }
                try
                {
                    featureLine.SetPointElevation(i, capture.AllPoints[i].Z);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // The vertex is refused; the rest of the line is still restored.
                }
            }

            // True even when some vertices were refused, as long as the vertex counts matched.
            return true;
        }

        /// <summary>
        /// Z is ignored, so two points at the same X and Y but different elevations count as the
        /// same.
        /// </summary>
        private static bool SamePlan(Point3d a, Point3d b)
            => Math.Abs(a.X - b.X) <= RestorePlanTolerance
                && Math.Abs(a.Y - b.Y) <= RestorePlanTolerance;

        /// <summary>
        /// Point order matters: the i-th current point must equal the i-th captured point under the
        /// default geometric tolerance, and any count difference fails at once.
        /// </summary>
        private static bool Matches(FeatureLine featureLine, FeatureLineCapture capture)
        {
            List<Point3d> current = ToList(featureLine.GetPoints(FeatureLinePointType.AllPoints));
            if (current.Count != capture.AllPoints.Count)
            {
                return false;
            }
            for (int i = 0; i < current.Count; i++)
            {
                if (!current[i].IsEqualTo(capture.AllPoints[i]))
                {
                    return false;
                }
            }
            return true;
        }

        // ---- phase 2d: rebuild surfaces ----------------------------------

        /// <summary>
        /// Rebuilds every touched surface that is out of date and records how long each took.
        /// </summary>
        private void RebuildSurfaces(Transaction tr, CadExportRollbackReport report)
        {
            // Surfaces that are erased, invalid or not TIN surfaces are skipped, and surfaces that
            // are up to date are left alone without timing.
            foreach (ObjectId id in _touchedSurfaces)
            {
                if (!IsResident(id))
                {
                    continue;
                }
                try
                {
                    TinSurface surface = tr.GetObject(id, OpenMode.ForRead, false) as TinSurface;
                    if (surface == null || !surface.IsOutOfDate)
                    {
                        continue;
                    }
                    // The recorded time includes upgrading the open as well as the rebuild.
                    Stopwatch sw = Stopwatch.StartNew();
                    surface.UpgradeOpen();
                    surface.Rebuild();
                    report.SurfaceRebuildMs.Add(new KeyValuePair<string, long>(id.Handle.ToString(), sw.ElapsedMilliseconds));
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    GradingFeatureLinesLogger.Debug(
                        $"\n[CAD Export][cancel] Could not rebuild surface {id.Handle}: {ex.Message}\n");
                }
            }
        }

        // ---- phase 3: verify ---------------------------------------------

        /// <summary>
        /// Counts what survived the restore. Anything still reported here is a leak: a
        /// pre-existing object that could not be brought back, or a created object that is still
        /// drawn. Both are named by type rather than left as a bare count.
        /// </summary>
        private int CountResidue(Transaction tr, IEnumerable<ObjectId> drawn)
        {
            // Pre-existing entities from _erased that are still erased after both un-erase passes.
            List<ObjectId> unrestored = _erased.Where(id => id.IsValid && id.IsErased).ToList();
            // Created entities from the collect pass that are still resident after the main erase
            // and RetryErase.
            List<ObjectId> stillDrawn = drawn.Where(IsResident).ToList();
            if (unrestored.Count > 0)
            {
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][cancel] {unrestored.Count} pre-existing entit(ies) could not be restored: " +
                    DescribeByType(unrestored), null);
            }
            if (stillDrawn.Count > 0)
            {
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][cancel] {stillDrawn.Count} created entit(ies) are still in the drawing: " +
                    DescribeByType(stillDrawn), null);
            }
            // The feature-line part of the residue is added by Restore, not here.
            return unrestored.Count + stillDrawn.Count;
        }

        /// <summary>
        /// Groups ids by DXF class name, giving "?" when the class is missing; three lines and a
        /// text give "LINE x3 (e.g. &lt;first handle&gt;), TEXT x1 (e.g. &lt;handle&gt;)".
        /// </summary>
        private static string DescribeByType(IEnumerable<ObjectId> ids)
            => string.Join(", ", ids
                .GroupBy(id => id.ObjectClass?.DxfName ?? "?")
                .Select(group => $"{group.Key} x{group.Count()} (e.g. {group.First().Handle})"));

        /// <summary>
        /// False when the owner is not resident, is not a block table record, or is a block table
        /// record that is not a layout.
        /// </summary>
        private static bool IsInLayout(Transaction tr, ObjectId ownerId)
        {
            if (!IsResident(ownerId))
            {
                return false;
            }
            BlockTableRecord owner = tr.GetObject(ownerId, OpenMode.ForRead, false) as BlockTableRecord;
            return owner != null && owner.IsLayout;
        }

        /// <summary>
        /// Used throughout as the gate before opening an id: not null, valid, not erased and bound
        /// to a database.
        /// </summary>
        private static bool IsResident(ObjectId id)
            => !id.IsNull && id.IsValid && !id.IsErased && id.Database != null;

        /// <summary>
        /// A null collection gives an empty list, so callers can compare counts without checking
        /// for null.
        /// </summary>
        private static List<Point3d> ToList(Point3dCollection points)
        {
            List<Point3d> result = new List<Point3d>(points?.Count ?? 0);
            if (points == null)
            {
                return result;
            }
            foreach (Point3d p in points)
            {
                result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Point lists read in the modify handler before the run's first change to that feature
        /// line.
        /// </summary>
        private sealed class FeatureLineCapture
        {
            internal List<Point3d> AllPoints;
            internal List<Point3d> ElevationPoints;
        }

        /// <summary>
        /// The run-scoped bookkeeping collections are copied on start and written back on cancel.
        /// The keyed lists are restored in place, so the collection instances stay the same.
        /// </summary>
        private sealed class BookkeepingSnapshot
        {
            /// <summary>
            /// Copies of the static grading and zone collections; the copies are made in Capture,
            /// so later changes to the live collections do not reach them.
            /// </summary>
            private Dictionary<string, List<ObjectId>> _setbackFeatureline;
            private Dictionary<string, List<ObjectId>> _curbsFeatureline;
            private Dictionary<string, List<ObjectId>> _swalesFeatureline;
            private Dictionary<string, List<ObjectId>> _setbackLabels;
            private Dictionary<string, List<ObjectId>> _wallLabels;
            private List<ObjectId> _featureLineIds;
            private List<List<double>> _drainagePoints;
            private Dictionary<ObjectId, HashSet<Point2dWrapper>> _surfaceElevationLabelPoints;
            private HashSet<ObjectId> _reconciledFeatureLineIds;
            private HashSet<ObjectId> _unresolvedElevationFeatureLineIds;
            private (string WorkingKey, HashSet<string> Handles) _blockLotHistory;
            private InsertedPointLedger.Snapshot _insertedPoints;

            private Dictionary<string, List<LORDETEC.Civil3D.Common.Commands.FeatureLineHandle>> _zoneFeaturelines;
            private Dictionary<string, List<ZonePoint>> _zoneCogoPoints;
            private Dictionary<string, int> _zoneExpectedCountAdjustments;
            private Dictionary<string, List<LORDETEC.Civil3D.Common.Commands.SurfaceHandle>> _zoneSurfaces;

            /// <summary>
            /// Dictionaries of lists are copied one level deep, label-point sets keep their
            /// original comparer, and the block-lot history and inserted-point ledger use their own
            /// capture methods.
            /// </summary>
            internal static BookkeepingSnapshot Capture() => new BookkeepingSnapshot
            {
                _setbackFeatureline = Copy(GradingStateManager.SetbackFeatureline),
                _curbsFeatureline = Copy(GradingStateManager.CurbsFeatureline),
                _swalesFeatureline = Copy(GradingStateManager.SwalesFeatureline),
                _setbackLabels = Copy(GradingStateManager.SetbackLabels),
                _wallLabels = Copy(GradingStateManager.WallLabels),
                _featureLineIds = GradingStateManager.FeatureLineIds == null
                    ? null : GradingStateManager.FeatureLineIds.ToList(),
                _drainagePoints = GradingStateManager.DrainagePoints == null
                    ? null : GradingStateManager.DrainagePoints.Select(point => point == null ? null : point.ToList()).ToList(),
                _surfaceElevationLabelPoints = GradingStateManager.SurfaceElevationLabelPoints
                    .ToDictionary(kv => kv.Key, kv => new HashSet<Point2dWrapper>(kv.Value, kv.Value.Comparer)),
                _reconciledFeatureLineIds = new HashSet<ObjectId>(GradingStateManager.ReconciledFeatureLineIds),
                _unresolvedElevationFeatureLineIds = new HashSet<ObjectId>(GradingStateManager.UnresolvedElevationFeatureLineIds),
                _blockLotHistory = GradingStateManager.CaptureBlockLotHistory(),
                _insertedPoints = LORDETEC.Civil3D.Common.Commands.InsertedPointLedger.Shared.Capture(),
                _zoneFeaturelines = Copy(ZoneStateManager.ZoneFeaturelines),
                _zoneCogoPoints = Copy(ZoneStateManager.ZoneCogoPoints),
                _zoneExpectedCountAdjustments = new Dictionary<string, int>(ZoneStateManager.ZoneExpectedCountAdjustments),
                _zoneSurfaces = Copy(ZoneStateManager.ZoneSurfaces)
            };

            /// <summary>
            /// Most collections are cleared and refilled so existing references to them stay valid;
            /// FeatureLineIds and DrainagePoints are replaced with new lists instead.
            /// </summary>
            internal void Restore()
            {
                RestoreInPlace(GradingStateManager.SetbackFeatureline, _setbackFeatureline);
                RestoreInPlace(GradingStateManager.CurbsFeatureline, _curbsFeatureline);
                RestoreInPlace(GradingStateManager.SwalesFeatureline, _swalesFeatureline);
                RestoreInPlace(GradingStateManager.SetbackLabels, _setbackLabels);
                RestoreInPlace(GradingStateManager.WallLabels, _wallLabels);
                GradingStateManager.FeatureLineIds = _featureLineIds == null
                    ? null : _featureLineIds.ToList();
                // A null snapshot comes back as an empty list, not as null.
                GradingStateManager.DrainagePoints = _drainagePoints == null
                    ? new List<List<double>>()
                    : _drainagePoints.Select(point => point == null ? null : point.ToList()).ToList();

                // The snapshot's own sets are put back into the live dictionary, not copies of
                // them.
                GradingStateManager.SurfaceElevationLabelPoints.Clear();
                foreach (KeyValuePair<ObjectId, HashSet<Point2dWrapper>> pair in _surfaceElevationLabelPoints)
                {
                    GradingStateManager.SurfaceElevationLabelPoints[pair.Key] = pair.Value;
                }

                ReplaceContents(GradingStateManager.ReconciledFeatureLineIds, _reconciledFeatureLineIds);
                ReplaceContents(GradingStateManager.UnresolvedElevationFeatureLineIds, _unresolvedElevationFeatureLineIds);

                GradingStateManager.RestoreBlockLotHistory(_blockLotHistory.WorkingKey, _blockLotHistory.Handles);
                InsertedPointLedger.Shared.Restore(_insertedPoints);

                RestoreInPlace(ZoneStateManager.ZoneFeaturelines, _zoneFeaturelines);
                RestoreInPlace(ZoneStateManager.ZoneCogoPoints, _zoneCogoPoints);
                // Cleared and refilled in place, so keys added during the run are removed and
                // changed counts go back to their captured values.
                ZoneStateManager.ZoneExpectedCountAdjustments.Clear();
                foreach (KeyValuePair<string, int> pair in _zoneExpectedCountAdjustments)
                {
                    ZoneStateManager.ZoneExpectedCountAdjustments[pair.Key] = pair.Value;
                }
                RestoreInPlace(ZoneStateManager.ZoneSurfaces, _zoneSurfaces);
            }

            /// <summary>
            /// A null source gives an empty dictionary and a null list gives an empty list, so
            /// RestoreInPlace never meets a null in the snapshot.
            /// </summary>
            private static Dictionary<string, List<T>> Copy<T>(Dictionary<string, List<T>> source)
            {
                return source == null
                    ? new Dictionary<string, List<T>>()
                    : source.ToDictionary(kv => kv.Key, kv => kv.Value == null ? new List<T>() : kv.Value.ToList());
            }

            /// <summary>
            /// A null live dictionary is left as it is; otherwise keys added during the run
            /// disappear and each list is copied again, so the snapshot's lists are never handed to
            /// live state.
            /// </summary>
            private static void RestoreInPlace<T>(Dictionary<string, List<T>> target, Dictionary<string, List<T>> source)
            {
                if (target == null)
                {
                    return;
                }
                target.Clear();
                foreach (KeyValuePair<string, List<T>> pair in source)
                {
                    target[pair.Key] = pair.Value.ToList();
                }
            }

            /// <summary>
            /// Keeps the live set instance and makes its contents equal to the captured set.
            /// </summary>
            private static void ReplaceContents(HashSet<ObjectId> target, HashSet<ObjectId> source)
            {
                target.Clear();
                target.UnionWith(source);
            }
        }
    }
}
