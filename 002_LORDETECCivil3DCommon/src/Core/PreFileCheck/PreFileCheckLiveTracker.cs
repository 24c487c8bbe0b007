/*
 * Keeps the live pre file check report of one active document in step with edits made after the
 * check. Note is called for each modified object and only records flags per ObjectId under a
 * shared lock. Reconcile later drains up to 400 ids per call. Under the session entry's own lock,
 * it advances per-handle states, marks the drawing as changed, re-checks the defects on touched
 * handles and stores their verdicts. It then builds a snapshot and posts it only when it differs
 * from the last one. Activate must precede Note for edits to be kept; BeginRun and EndRun suspend
 * tracking around the add-in's own runs. A true return from Reconcile means ids remain and it
 * should be called again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Tracks the drawing edits made while a pre file check report is live and reconciles the
    /// stored report in place. Edits are coalesced per object id; defects on changed handles are
    /// re-checked one by one, and the live snapshot is posted whenever it changes.
    /// </summary>
    internal static class PreFileCheckLiveTracker
    {
        /// <summary>
        /// Guards _activeDocument, _pending, _runInProgress and _overflowed. The session entry is
        /// locked separately inside Reconcile, and the two locks are never held at once.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>The document whose edits are currently being tracked; null when nothing is tracked.</summary>
        private static Document _activeDocument;
        /// <summary>
        /// Keyed by ObjectId, so many edits to one object collapse into one entry whose flags
        /// accumulate until the next reconcile.
        /// </summary>
        private static readonly Dictionary<ObjectId, PendingChange> _pending = new Dictionary<ObjectId, PendingChange>();
        private static bool _runInProgress;
        /// <summary>
        /// Once this many distinct ids are pending, new ids are dropped and _overflowed is set. The
        /// next reconcile then marks the live state CollapsedToRecheck.
        /// </summary>
        private const int MaxPendingIds = 5000;
        /// <summary>
        /// Bounds the work of one pass. For example, 1000 pending ids take three calls of 400, 400
        /// and 200; the first two return true.
        /// </summary>
        private const int MaxIdsPerReconcile = 400;
        private static bool _overflowed;

        private sealed class PendingChange
        {
            public bool Modified;
            public bool ModifiedOutsideUndo; // at least one of the edits since the last reconcile was outside an undo/redo
        }

        public static void Activate(Document document)
        {
            lock (_lock)
            {
                // Switching documents discards ids noted for the previous one, since their
                // ObjectIds belong to another database.
                _activeDocument = document;
                ClearPendingLocked();
            }
        }

        public static void Deactivate()
        {
            lock (_lock)
            {
                _activeDocument = null;
                ClearPendingLocked();
            }
        }

        /// <summary>
        /// Our own command (pre file check / repair) runs against the drawing — ignore its edits.
        /// </summary>
        public static void BeginRun()
        {
            lock (_lock)
            {
                _runInProgress = true;
                // Clearing here also drops edits noted before the run, and Note ignores everything
                // until EndRun.
                ClearPendingLocked();
            }
        }

        public static void EndRun()
        {
            lock (_lock)
            {
                _runInProgress = false;
                ClearPendingLocked();
            }
        }

        /// <summary>
        /// ObjectModified handler body. Cheap: coalesces per object id, never opens the entity here.
        /// The flags are taken at modification time.
        /// </summary>
        public static void Note(ObjectId objectId, bool modified, bool isUndoing)
        {
            // Null ids are rejected before the lock is taken.
            if (objectId.IsNull)
            {
                return;
            }

            lock (_lock)
            {
                if (_activeDocument == null || _runInProgress)
                {
                    return;
                }

                if (!_pending.TryGetValue(objectId, out var change))
                {
                    // The cap blocks only new ids. An id already pending keeps collecting flags.
                    if (_pending.Count >= MaxPendingIds)
                    {
                        _overflowed = true;
                        return;
                    }

                    change = new PendingChange();
                    _pending[objectId] = change;
                }

                // An event with modified false still registers the id, so Reconcile looks at it,
                // but it sets no flag.
                if (modified)
                {
                    change.Modified = true;
                    // Once set, this flag stays true until the batch is drained, even if later
                    // edits come from undo.
                    if (!isUndoing)
                    {
                        change.ModifiedOutsideUndo = true;
                    }
                }
            }
        }

        /// <summary>
        /// Folds the drawing edits captured since the last reconcile into the stored report and
        /// recomputes its summary. Returns true when edits are still pending for another pass.
        /// </summary>
        public static bool Reconcile(Document document)
        {
            List<KeyValuePair<ObjectId, PendingChange>> batch;
            bool overflowed;
            bool keepPolling;
            lock (_lock)
            {
                // For a document other than the active one, or during a run, nothing is drained,
                // so pending ids stay for a later call.
                if (document == null || !ReferenceEquals(document, _activeDocument) || _runInProgress)
                {
                    return false;
                }

                // An overflow with nothing pending still proceeds, so CollapsedToRecheck gets
                // applied.
                if (_pending.Count == 0 && !_overflowed)
                {
                    return false;
                }

                // Takes the first 400 ids in dictionary enumeration order. They are copied to a
                // list before removal, because the dictionary cannot change while it is being
                // enumerated.
                batch = _pending.Take(MaxIdsPerReconcile).ToList();
                foreach (var pair in batch)
                {
                    _pending.Remove(pair.Key);
                }

                // The overflow flag is consumed by this pass and reset, so it is applied once.
                overflowed = _overflowed;
                _overflowed = false;
                keepPolling = _pending.Count > 0;
            }

            // Ids already drained are discarded here, and false is returned even when more are
            // pending.
            if (!PreFileCheckSessionStore.TryGet(document.Name, out var entry) || entry?.Result == null)
            {
                return false;
            }

            var stopwatch = Stopwatch.StartNew();
            var verdictsRerun = 0;
            PreFileCheckLiveSnapshot snapshot;
            bool posted;
            try
            {
                // The entry is locked only while its live state is mutated and captured; the event
                // is recorded and the result is posted after the unlock, so a slow callback never
                // blocks a reader.
                lock (entry)
                {
                    verdictsRerun = Apply(document, entry, batch, overflowed);
                    snapshot = PreFileCheckLiveState.Build(entry.Result.Defects, entry.Live);
                    // Posting happens only when the new snapshot differs from the stored one, and
                    // the stored snapshot is replaced only then.
                    posted = !PreFileCheckLiveState.AreEquivalent(snapshot, entry.Live.Snapshot);
                    if (posted)
                    {
                        entry.Live.Snapshot = snapshot;
                    }
                }
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException)
                                              && !(exception is StackOverflowException)
                                              && !(exception is System.Threading.ThreadAbortException)
                                              && !(exception is AccessViolationException))
            {
                // Reached for AutoCAD and other non-fatal exceptions. The drained batch is not
                // restored, nothing is posted, and polling continues if ids remain.
                _logger.LogError(
                    $"{nameof(PreFileCheckLiveTracker)}.{nameof(Reconcile)}",
                    "Failed to apply drawing edits to the pre file check report",
                    exception);
                return keepPolling;
            }

            // Recorded after the entry lock is released, with the batch size, re-check count,
            // live-state count and elapsed time.
            Civil3dE2EEventSink.Record(
                "pre-file-check-live-reconcile",
                document,
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ids"] = batch.Count,
                    ["verdicts"] = verdictsRerun,
                    ["liveStates"] = snapshot.LiveStates.Count,
                    ["drawingChangedSinceCheck"] = snapshot.DrawingChangedSinceCheck,
                    ["posted"] = posted,
                    ["elapsedMs"] = stopwatch.ElapsedMilliseconds
                });

            if (posted)
            {
                PreFileCheckDismissService.PostLiveState(entry.Result, snapshot);
            }

            return keepPolling;
        }

        /// <summary>Applies one batch under one document lock + one short transaction.</summary>
        private static int Apply(
            Document document,
            PreFileCheckSessionStore.Entry entry,
            List<KeyValuePair<ObjectId, PendingChange>> batch,
            bool overflowed)
        {
            var live = entry.Live;
            if (overflowed)
            {
                // An overflow means some edits were never recorded, so the live state is flagged
                // CollapsedToRecheck instead of trusting per-handle tracking.
                live.CollapsedToRecheck = true;
            }

            // handle → defect rows keeping that handle (main entity and pair partner).
            var byHandle = new Dictionary<string, List<PreFileCheckDefect>>(StringComparer.OrdinalIgnoreCase);
            // Dismissed defects are left out, so edits to their handles fall through to the
            // checked-layer test below.
            foreach (var defect in entry.Result.Defects.Where(d => d != null && !d.Dismissed))
            {
                // Each defect is indexed under its own handle and its partner's, so an edit to
                // either side re-checks it.
                AddByHandle(byHandle, defect.Handle, defect);
                AddByHandle(byHandle, defect.PartnerHandle, defect);
            }

            // An empty set makes IsEntityOnCheckedLayer return false for every id.
            var checkedLayers = new HashSet<string>(
                entry.Summary?.CheckedLayers ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);

            // Keyed by defect Key, so a defect reached through both its handles is re-checked
            // once.
            var toRecheck = new Dictionary<string, PreFileCheckDefect>(StringComparer.Ordinal);
            var verdictsRerun = 0;

            using (document.LockDocument(DocumentLockMode.Read, null, null, false))
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var pair in batch)
                {
                    var objectId = pair.Key;
                    // Ids that are no longer valid or belong to another database are skipped
                    // without changing any state.
                    if (!objectId.IsValid || objectId.Database != document.Database)
                    {
                        continue;
                    }

                    var handleKey = objectId.Handle.ToString();
                    if (byHandle.TryGetValue(handleKey, out var defectsForHandle))
                    {
                        // The state comes from the recorded modification flags and the erased bit;
                        // the entity itself is not re-read here.
                        var change = pair.Value;
                        var previous = PreFileCheckLiveState.StateOf(live, handleKey);
                        // The new state is derived from the previous one plus the erased bit and
                        // both recorded flags.
                        live.HandleStates[handleKey] = PreFileCheckLiveState.Advance(
                            previous,
                            objectId.IsErased,
                            change.Modified,
                            change.ModifiedOutsideUndo);
                        live.DrawingChangedSinceCheck = true;

                        // Defects with an empty Key are neither re-checked nor given a verdict.
                        foreach (var defect in defectsForHandle.Where(d => !string.IsNullOrEmpty(d.Key)))
                        {
                            toRecheck[defect.Key] = defect;
                        }
                        continue;
                    }

                    // No defect on this handle: only a change on a layer the check covered counts.
                    if (!live.DrawingChangedSinceCheck && IsEntityOnCheckedLayer(transaction, objectId, checkedLayers))
                    {
                        live.DrawingChangedSinceCheck = true;
                    }
                }

                foreach (var defect in toRecheck.Values)
                {
                    var handleState = PreFileCheckLiveState.StateOf(live, defect.Handle);
                    var pairState = PreFileCheckLiveState.StateOf(live, defect.PartnerHandle);
                    // A defect that needs no verdict in its current handle and partner states
                    // loses any stored one.
                    if (!PreFileCheckLiveState.NeedsVerdict(defect, handleState, pairState))
                    {
                        // No verdict needed for this defect: drop any stored one.
                        live.Verdicts.Remove(defect.Key);
                        continue;
                    }

                    live.Verdicts[defect.Key] = Recheck(document.Database, transaction, entry, defect);
                    verdictsRerun++;
                }

                transaction.Commit();
            }

            return verdictsRerun;
        }

        private static void AddByHandle(
            Dictionary<string, List<PreFileCheckDefect>> byHandle,
            string handle,
            PreFileCheckDefect defect)
        {
            if (string.IsNullOrEmpty(handle))
            {
                return;
            }

            if (!byHandle.TryGetValue(handle, out var list))
            {
                list = new List<PreFileCheckDefect>();
                byHandle[handle] = list;
            }

            // Prevents a defect from being listed twice under one handle, for example when its
            // Handle and PartnerHandle are equal.
            if (!list.Contains(defect))
            {
                list.Add(defect);
            }
        }

        private static bool IsEntityOnCheckedLayer(
            Transaction transaction,
            ObjectId objectId,
            HashSet<string> checkedLayers)
        {
            if (checkedLayers.Count == 0)
            {
                return false;
            }

            try
            {
                // The true argument opens erased objects too, so an erased entity is still judged
                // by its layer. AutoCAD exceptions count as not on a checked layer.
                var entity = transaction.GetObject(objectId, OpenMode.ForRead, true) as Entity;
                return entity != null && checkedLayers.Contains(entity.Layer);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Re-checks one defect against the current drawing, driven by the record's own rule id and
        /// error type. Anything it can't resolve stays Unknown rather than guessing a Fixed.
        /// </summary>
        private static PreFileCheckRecheckVerdict Recheck(
            Database database,
            Transaction transaction,
            PreFileCheckSessionStore.Entry entry,
            PreFileCheckDefect defect)
        {
            try
            {
                // Overlap is handled first because it needs both curves and is not limited to the
                // role-layer check.
                if (string.Equals(defect.RuleId, "overlap", StringComparison.Ordinal))
                {
                    return RecheckOverlap(database, transaction, entry, defect);
                }

                var entity = OpenEntity(database, transaction, defect.Handle);
                // A missing entity, or one moved off its role's layers, stays Unknown.
                if (entity == null || !IsOnRoleLayer(entry, defect.LayerName, entity))
                {
                    return PreFileCheckRecheckVerdict.Unknown;
                }

                if (string.Equals(defect.RuleId, "closed-polyline-policy", StringComparison.Ordinal))
                {
                    // Under this rule the defect is present when the entity is closed: closed
                    // gives Present, open gives Gone, and a non-curve gives Unknown.
                    return Verdict(IsClosed(entity));
                }

                switch (defect.ErrorType)
                {
                    case GradingErrorType.OpenBoundary:
                        var closed = IsClosed(entity);
                        // Present when the boundary is still open. A non-curve entity gives
                        // Unknown.
                        return closed == null ? PreFileCheckRecheckVerdict.Unknown : Verdict(!closed.Value);
                    case GradingErrorType.NotFeatureLineBoundary:
                        // Gone once the entity is a feature line.
                        return Verdict(!(entity is FeatureLine));
                    case GradingErrorType.ZeroElevationBoundary:
                        return Verdict(HasZeroElevation(transaction, entity));
                    default:
                        return PreFileCheckRecheckVerdict.Unknown;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exception)
            {
                // Only AutoCAD exceptions are caught here, logged at info level and turned into
                // Unknown. Others reach the catch in Reconcile.
                _logger.LogMessage(
                    $"{nameof(PreFileCheckLiveTracker)}: re-check failed for {defect.Key}: {exception.Message}",
                    Common.Loggers.LogLevel.Info);
                return PreFileCheckRecheckVerdict.Unknown;
            }
        }

        private static PreFileCheckRecheckVerdict RecheckOverlap(
            Database database,
            Transaction transaction,
            PreFileCheckSessionStore.Entry entry,
            PreFileCheckDefect defect)
        {
            var entity = OpenEntity(database, transaction, defect.Handle) as Curve;
            var partner = OpenEntity(database, transaction, defect.PartnerHandle) as Curve;
            if (entity == null || partner == null)
            {
                return PreFileCheckRecheckVerdict.Unknown;
            }

            var regions = PreFileCheckOverlapResolver.ResolvePair(entity, partner, entry.ExclusionZones);
            // Present while the resolver still finds any overlap region between the pair, taking
            // exclusion zones into account; otherwise Gone.
            return regions.Count > 0 ? PreFileCheckRecheckVerdict.Present : PreFileCheckRecheckVerdict.Gone;
        }

        private static Entity OpenEntity(Database database, Transaction transaction, string handle)
        {
            // A handle that does not resolve gives null, which the callers turn into Unknown.
            if (!ObjectHelpers.TryGetObjectIdFromHandle(database, handle, out var id))
            {
                return null;
            }

            // Opened without the erased flag, so an erased object throws an AutoCAD exception,
            // which Recheck turns into Unknown.
            return transaction.GetObject(id, OpenMode.ForRead) as Entity;
        }

        /// <summary>
        /// An entity that is no longer on one of its role's layers gets no verdict, so the report
        /// stays unconfirmed instead of silently reporting Fixed.
        /// </summary>
        private static bool IsOnRoleLayer(PreFileCheckSessionStore.Entry entry, string role, Entity entity)
        {
            // The defect's LayerName value is used as a role key into LayersByRole. An unknown
            // role or a null layer list gives false.
            if (string.IsNullOrEmpty(role)
                || !entry.LayersByRole.TryGetValue(role, out var layers)
                || layers == null)
            {
                return false;
            }

            return layers.Any(layer => string.Equals(layer, entity.Layer, StringComparison.OrdinalIgnoreCase));
        }

        private static bool? IsClosed(Entity entity)
        {
            if (entity is FeatureLine featureLine)
            {
                // A feature line reports its own Closed flag only, without the endpoint tolerance
                // test below.
                return ((Curve)featureLine).Closed;
            }

            if (!(entity is Curve curve))
            {
                return null;
            }

            // A curve flagged closed, or any circle, is closed without comparing its endpoints.
            if (curve.Closed || curve is Circle)
            {
                return true;
            }

            // Endpoints coincident in plan within the closed-ring tolerance count as closed.
            var startPoint = curve.StartPoint;
            var endPoint = curve.EndPoint;
            // Only X and Y are compared, so an open polyline whose ends meet in plan within the
            // tolerance counts as closed even if their elevations differ.
            return PlanClosureMath.ArePlanCoincident(
                startPoint.X,
                startPoint.Y,
                endPoint.X,
                endPoint.Y,
                DocumentManager.ClosedRingEqualPointTolerance);
        }

        private static bool? HasZeroElevation(Transaction transaction, Entity entity)
        {
            if (entity is FeatureLine surfaceFeatureLine)
            {
                var points = FeatureLineUtils.SnapshotFeatureLinePoints(surfaceFeatureLine, "pre-file-check-live-recheck");
                if (points == null || points.Length == 0)
                {
                    return null;
                }

                // A point counts as zero elevation when |Z| ≤ 1e-6. For example, Z = 0.0000005
                // counts and Z = 0.00001 does not. Any one such point means the defect is present.
                return points.Any(point => Math.Abs(point.Z) <= 1e-6);
            }

            if (entity is Polyline3d polyline3d)
            {
                foreach (ObjectId vertexId in polyline3d)
                {
                    // Returns true at the first vertex at zero elevation; false only after every
                    // vertex has been checked.
                    if (transaction.GetObject(vertexId, OpenMode.ForRead) is PolylineVertex3d vertex
                        && Math.Abs(vertex.Position.Z) <= 1e-6)
                    {
                        return true;
                    }
                }

                return false;
            }

            // Other entity types cannot be judged, so the null result becomes Unknown.
            return null;
        }

        private static PreFileCheckRecheckVerdict Verdict(bool? defectPresent)
        {
            if (defectPresent == null)
            {
                return PreFileCheckRecheckVerdict.Unknown;
            }

            return defectPresent.Value ? PreFileCheckRecheckVerdict.Present : PreFileCheckRecheckVerdict.Gone;
        }

        private static void ClearPendingLocked()
        {
            // Callers must already hold _lock; every caller in this class does.
            _pending.Clear();
            _overflowed = false;
        }
    }
}
