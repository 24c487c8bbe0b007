/*
 * Tracks autofix edits to curves inside xref databases for each host drawing, so that later
 * UNDO/REDO on those curves can be followed and the edits can be written back to the source
 * drawings. An autofix action calls BeginCapture, then RecordBeforeWrite before each curve write,
 * then Capture.Commit on success; disposing the capture without committing restores the snapshots
 * through Abandon. Commit stores an endpoint signature per curve in the host's journal and marks
 * its xref files dirty. After an UNDO or REDO command, Refresh compares fresh signatures with the
 * stored ones and raises CurveRestored for each difference. On a non-autosave host save, the dirty
 * files go to XrefSourceWriter. State is shared through the static _current capture and the
 * _journals map keyed by host Database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Matrix3d = Autodesk.AutoCAD.Geometry.Matrix3d;
using System.Windows.Threading;

namespace LORDETEC.Civil3D.Common.Services.Xref
{
    /// <summary>
    /// Records edits applied to existing xref definition curves, follows
    /// UNDO/REDO on them and writes them back to the referenced source
    /// drawings after the host drawing has been saved.
    /// </summary>
    public static class XrefAutofixUndoJournal
    {
        /// <summary>
        /// Raised after UNDO or REDO has restored an edited definition-curve to
        /// a different geometry. The curveId does not change, so review logic
        /// can continue following the curve without re-running autofix.
        /// </summary>
        public static event EventHandler<XrefCurveRestoredEventArgs> CurveRestored;

        static readonly GradingFeatureLinesLogger _logger =
            GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// One journal per host Database, created on the first committed capture and removed when
        /// the host document is about to be destroyed.
        /// </summary>
        static readonly Dictionary<Database, HostJournal> _journals =
            new Dictionary<Database, HostJournal>();

        /// <summary>
        /// The outer capture in progress, or null. While it is set, RecordBeforeWrite records into
        /// it and Refresh does nothing.
        /// </summary>
        static Capture _current;
        /// <summary>
        /// Makes sure the DocumentToBeDestroyed handler is attached once per session, not once per
        /// journal.
        /// </summary>
        static bool _documentEventsAttached;

        /// <summary>
        /// Starts recording the next xref definition edit in one autofix action.
        /// It returns the shared Nested capture when an outer action is already
        /// active, so the outer action keeps recording all edits.
        /// </summary>
        public static Capture BeginCapture(CadDocument hostDocument)
        {
            // A nested begin gets the shared Nested object, whose Commit and Dispose do nothing,
            // so only the outer caller's Commit or Dispose decides whether the edits are kept or
            // put back.
            if (_current != null)
                return Capture.Nested;

            _current = new Capture(hostDocument);
            return _current;
        }

        /// <summary>
        /// Records a definition-curve geometry edit immediately before the
        /// caller writes it. Repeated writes through the same object retain
        /// the first version, so the operation rolls back as one unit.
        /// </summary>
        public static void RecordBeforeWrite(
            DBObject definitionObject,
            Transaction xrefTransaction)
        {
            // Edits go to _current, not to the object returned by BeginCapture, so edits made
            // under a nested capture still land in the outer one.
            var capture = _current;
            if (capture == null ||
                definitionObject is not Curve curve ||
                xrefTransaction == null ||
                !IsXrefDatabase(curve.Database))
            {
                return; // Host-drawing edits are not xref definitions.
            }

            capture.RecordBefore(curve, xrefTransaction);
        }

        /// <summary>
        /// Re-reads xref curves affected by an autofix operation after Civil 3D
        /// or AutoCAD UNDO/REDO has reverted or restored the definition.
        /// </summary>
        public static void Refresh(CadDocument hostDocument)
        {
            // Skipped while a capture is open, so stored signatures are compared only against
            // committed or idle state and not against a half-applied autofix.
            if (_current != null || hostDocument == null || hostDocument.IsDisposed)
                return;

            if (hostDocument.Database == null ||
                !_journals.TryGetValue(hostDocument.Database, out var journal))
            {
                return;
            }

            int changed = 0;
            // A read lock is enough because RefreshXref only opens curves for read.
            using (hostDocument.LockDocument(DocumentLockMode.Read, null, null, false))
            {
                foreach (var xref in journal.Xrefs())
                {
                    changed += RefreshXref(hostDocument, xref);
                }

                // Regen runs only when at least one curve's signature differed, so an UNDO that
                // touched none of these curves costs nothing.
                if (changed > 0)
                    hostDocument.Editor.Regen();
            }

            // Marks every touched xref dirty, not just the changed ones, so the next host save
            // writes all of them with whatever UNDO or REDO left behind.
            if (changed > 0)
                journal.MarkDirty();

            CadCommandGate.RecordCrashBreadcrumb(
                "xref-undo-refresh",
                breadcrumbDetail: "XrefAutofixUndoJournal.Refresh",
                outcome: changed > 0 ? "changed" : "unchanged",
                data: new Dictionary<string, object>
                {
                    ["changedCurves"] = changed
                });
        }

        static int RefreshXref(CadDocument hostDocument, TouchedXref xref)
        {
            try
            {
                int changed = 0;
                // The open-close transaction is never committed; it is used only to read the
                // curves.
                using var tr = xref.Database.TransactionManager.StartOpenCloseTransaction();
                // The keys are copied because LastSeen is updated inside the loop.
                foreach (var id in xref.LastSeen.Keys.ToList())
                {
                    // Opening with openErased true lets an erased curve be read, so Signature can
                    // report it as "erased" instead of the open failing.
                    var curve = (Curve)tr.GetObject(id, OpenMode.ForRead, true);
                    string signature = Signature(curve);
                    // An equal signature means the UNDO/REDO left this curve as it was after the
                    // last check, so no event is raised for it.
                    if (signature == xref.LastSeen[id])
                        continue;

                    xref.LastSeen[id] = signature;
                    changed++;
                    RaiseCurveRestored(hostDocument, id, curve.IsErased ? null : curve);
                }

                return changed;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError(
                    "XrefAutofixUndoJournal.RefreshXref",
                    "Could not read autofix-touched xref curves after UNDO/REDO",
                    ex,
                    new Dictionary<string, object> { ["XrefFile"] = SafeFileName(xref.Database) });
                // A failed read for one xref counts as zero changes and does not stop the other
                // xrefs from being refreshed.
                return 0;
            }
        }

        /// <summary>
        /// The signature covers only the start and end points, written with the round-trip "R"
        /// format in invariant culture. For example, a line from (0,0,0) to (10,0,0) gives
        /// "0,0,0|10,0,0", and any change in a last digit shows up. A change that leaves both ends
        /// in place gives the same signature and is not reported.
        /// </summary>
        static string Signature(Curve curve)
        {
            if (curve.IsErased)
                return "erased";

            return FormattableString.Invariant(
                $"{curve.StartPoint.X:R},{curve.StartPoint.Y:R},{curve.StartPoint.Z:R}|{curve.EndPoint.X:R},{curve.EndPoint.Y:R},{curve.EndPoint.Z:R}");
        }

        static void RaiseCurveRestored(
            CadDocument hostDocument,
            ObjectId curveId,
            Curve definitionCurve)
        {
            try
            {
                // The event is static, so sender is null. If a subscriber throws, the multicast
                // call stops there for this curve, but the exception is caught so the caller keeps
                // processing the remaining curves.
                CurveRestored?.Invoke(
                    null,
                    new XrefCurveRestoredEventArgs(hostDocument, curveId, definitionCurve));
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError(
                    "XrefAutofixUndoJournal.RaiseCurveRestored",
                    "A review handler failed while following an xref curve",
                    ex);
            }
        }

        static void Commit(Capture capture)
        {
            // The first commit for a host creates its journal and hooks its command and save
            // events.
            var journal = GetOrCreateJournal(capture.HostDocument);
            // Grouping by xref database means one transaction per referenced drawing.
            var byXref = capture.Edits.GroupBy(e => e.XrefDatabase);

            foreach (var group in byXref)
            {
                var xref = journal.Touch(group.Key);
                using var tr = group.Key.TransactionManager.StartOpenCloseTransaction();

                foreach (var edit in group)
                {
                    // Records the geometry after the autofix wrote it. That is the baseline a
                    // later UNDO or REDO is compared against.
                    var curve = (Curve)tr.GetObject(edit.CurveId, OpenMode.ForRead, true);
                    xref.LastSeen[edit.CurveId] = Signature(curve);
                }
            }

            journal.MarkDirty();

            CadCommandGate.RecordCrashBreadcrumb(
                "xref-undo-step-recorded",
                breadcrumbDetail: "XrefAutofixUndoJournal.Commit",
                outcome: "recorded",
                data: new Dictionary<string, object>
                {
                    ["curves"] = capture.Edits.Count
                });

            // After a commit, the pre-edit snapshots are released. Rolling back is then left to
            // the CAD UNDO, and the journal keeps only signatures.
            foreach (var edit in capture.Edits)
                edit.Dispose();
        }

        /// <summary>
        /// Puts back geometry recorded before a failed or cancelled autofix
        /// and raises CurveRestored for each restored curve.
        /// </summary>
        static void Abandon(Capture capture)
        {
            var document = capture.HostDocument;
            bool allRestored = true;
            // Edits are walked newest first. The groups come out in order of each xref's most
            // recent edit, and each group keeps the reversed order.
            foreach (var group in capture.Edits
                .AsEnumerable()
                .Reverse()
                .GroupBy(e => e.XrefDatabase))
            {
                var xrefDb = group.Key;
                try
                {
                    // The xref file lock wraps the whole group. A failed restore throws before
                    // Commit, so the transaction is disposed and none of that xref's restores
                    // persist.
                    BlockExtractReviewGeometryHelper.ExecuteWithXrefFileLock(xrefDb, () =>
                    {
                        using var tr = xrefDb.TransactionManager.StartTransaction();
                        foreach (var edit in group)
                        {
                            if (tr.GetObject(edit.CurveId, OpenMode.ForWrite, true) is not Curve curve
                                || !edit.Before.ApplyTo(curve, tr))
                            {
                                // Thrown for an object that is no longer a curve or a snapshot
                                // that could not be applied, such as a null detached copy.
                                throw new InvalidOperationException(
                                    $"Could not restore xref curve {edit.CurveId.Handle}.");
                            }

                            RaiseCurveRestored(
                                document,
                                edit.CurveId,
                                curve.IsErased ? null : curve);
                        }
                        tr.Commit();
                        return true;
                    });
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // A failure is logged and the loop goes on with the next xref. The overall
                    // result only appears in the operation log below.
                    allRestored = false;
                    _logger.LogError(
                        "XrefAutofixUndoJournal.Abandon",
                        "Could not put back the xref curves of an autofix step that did not complete",
                        ex,
                        new Dictionary<string, object> { ["XrefFile"] = SafeFileName(xrefDb) });
                }
            }

            _logger.LogOperation(
                "XrefAutofixUndoJournal.Abandon",
                "Autofix step did not complete; put its xref curves back",
                new Dictionary<string, object>
                {
                    ["Curves"] = capture.Edits.Count,
                    ["Restored"] = allRestored
                });

            // Snapshots are disposed whether or not their restore succeeded.
            foreach (var edit in capture.Edits)
                edit.Dispose();
        }

        static HostJournal GetOrCreateJournal(CadDocument hostDocument)
        {
            AttachDocumentEvents();
            if (_journals.TryGetValue(hostDocument.Database, out var existing))
                return existing;

            var journal = new HostJournal(hostDocument);
            _journals[hostDocument.Database] = journal;
            // These handlers are attached once per host, because this point is reached only when
            // the host had no journal yet.
            hostDocument.CommandEnded += OnCommandFinished;
            hostDocument.CommandCancelled += OnCommandFinished;
            hostDocument.CommandFailed += OnCommandFinished;
            hostDocument.Database.SaveComplete += OnHostSaveComplete;
            return journal;
        }

        static void AttachDocumentEvents()
        {
            if (_documentEventsAttached)
                return;

            _documentEventsAttached = true;
            CadApplication.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
        }

        static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            var document = e?.Document;
            // Remove returns false for documents that never got a journal, so only hooked
            // documents are unhooked.
            if (document?.Database == null || !_journals.Remove(document.Database))
                return;

            document.CommandEnded -= OnCommandFinished;
            document.CommandCancelled -= OnCommandFinished;
            document.CommandFailed -= OnCommandFinished;
            document.Database.SaveComplete -= OnHostSaveComplete;
        }

        static void OnCommandFinished(object sender, CommandEventArgs e)
        {
            // Commands other than UNDO and REDO cannot revert these edits, so they are ignored.
            if (!DocumentManager.IsUndoOrRedoCommand(e?.GlobalCommandName))
                return;

            var document = sender as CadDocument;
            // Refresh is queued at Background priority on the current thread's dispatcher instead
            // of running inside the command event. The document is captured here and checked for
            // null and disposal inside Refresh.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    Refresh(document);
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    _logger.LogError(
                        "XrefAutofixUndoJournal.OnCommandFinished",
                        "Could not follow UNDO/REDO on xref autofix edits",
                        ex);
                }
            }), DispatcherPriority.Background);
        }

        static void OnHostSaveComplete(object sender, DatabaseIOEventArgs e)
        {
            if (sender is not Database db ||
                !_journals.TryGetValue(db, out var journal) ||
                IsAutoSave(e?.FileName))
            {
                return;
            }

            try
            {
                XrefSourceWriter.WriteAfterHostSave(
                    journal.Document,
                    journal.DirtyFiles());
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError(
                    "XrefAutofixUndoJournal.OnHostSaveComplete",
                    "Could not write autofix edits into the referenced drawings",
                    ex);
            }
        }

        static bool IsAutoSave(string fileName)
        {
            return string.Equals(
                Path.GetExtension(fileName ?? string.Empty),
                ".sv$",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A database counts as an xref when its XrefBlockId is valid and not null. A disposed
        /// database, or any non-critical exception while checking, gives false.
        /// </summary>
        internal static bool IsXrefDatabase(Database db)
        {
            try
            {
                return db != null
                    && !db.IsDisposed
                    && db.XrefBlockId.IsValid
                    && !db.XrefBlockId.IsNull;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                return false;
            }
        }

        static string SafeFileName(Database db)
        {
            // Gives an empty string instead of throwing, because it only feeds log data.
            try { return db == null || db.IsDisposed ? string.Empty : Path.GetFileName(db.Filename ?? string.Empty); }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex)) { return string.Empty; }
        }

        public sealed class Capture : IDisposable
        {
            /// <summary>
            /// Shared placeholder with no host document. It never receives edits, because
            /// RecordBeforeWrite always uses _current, which never holds this object.
            /// </summary>
            internal static readonly Capture Nested = new Capture(null);

            /// <summary>
            /// Set by the first Commit or Dispose. After that, RecordBefore ignores further writes
            /// and a second Commit or Dispose does nothing.
            /// </summary>
            bool _done;
            /// <summary>
            /// Ids already snapshotted in this capture, so only the first pre-write state of each
            /// curve is kept.
            /// </summary>
            readonly HashSet<ObjectId> _recorded = new HashSet<ObjectId>();

            internal List<CurveEdit> Edits { get; } = new List<CurveEdit>();

            internal Capture(CadDocument hostDocument)
            {
                HostDocument = hostDocument;
            }

            internal CadDocument HostDocument { get; }
            bool IsNested => ReferenceEquals(this, Nested);

            internal void RecordBefore(Curve curve, Transaction xrefTransaction)
            {
                // Example: a curve written three times in one action yields one CurveEdit holding
                // the geometry it had before the first write.
                if (_done || !_recorded.Add(curve.ObjectId))
                    return;

                Edits.Add(new CurveEdit(
                    curve.Database,
                    curve.ObjectId,
                    CurveState.Read(curve, xrefTransaction)));
            }

            public void Commit()
            {
                if (IsNested || _done)
                    return;

                _done = true;
                if (Edits.Count > 0)
                    XrefAutofixUndoJournal.Commit(this);
            }

            /// <summary>
            /// Intended for a using block: Commit on success, then Dispose. Dispose always releases
            /// _current, and it abandons only when Commit was never reached.
            /// </summary>
            public void Dispose()
            {
                if (IsNested)
                    return;

                // The check leaves _current alone if another capture has become current since this
                // one.
                if (ReferenceEquals(_current, this))
                    _current = null;

                if (_done)
                    return;

                _done = true;
                if (Edits.Count > 0)
                    XrefAutofixUndoJournal.Abandon(this);
            }
        }

        /// <summary>
        /// Pairs one pre-edit snapshot with the xref database and curve id it must be written back
        /// to. Dispose releases the snapshot's detached geometry.
        /// </summary>
        internal sealed class CurveEdit : IDisposable
        {
            public CurveEdit(Database xrefDatabase, ObjectId curveId, CurveState before)
            {
                XrefDatabase = xrefDatabase;
                CurveId = curveId;
                Before = before;
            }

            public Database XrefDatabase { get; }
            public ObjectId CurveId { get; }
            public CurveState Before { get; }

            public void Dispose()
            {
                Before?.Dispose();
            }
        }

        /// <summary>
        /// A detached copy of a curve's geometry, or the fact that it was erased.
        /// </summary>
        internal sealed class CurveState : IDisposable
        {
            /// <summary>
            /// Detached copy owned by this state and disposed with it. Null for an erased state or
            /// when the copy could not be made.
            /// </summary>
            Curve _geometry;
            /// <summary>
            /// Extra vertex data that TryCreateDetachedCurveCopy returns alongside the copy and
            /// that is passed back unchanged when the copy is applied.
            /// </summary>
            List<Point3d> _polyline3dPoints;

            public bool Erased { get; private set; }

            public static CurveState Read(Curve curve, Transaction tr)
            {
                if (curve.IsErased)
                    return new CurveState { Erased = true };

                // This may return null. ApplyTo then reports false instead of rewriting geometry.
                var geometry = CurveGeometryUpdater.TryCreateDetachedCurveCopy(
                    curve, tr, out var polyline3dPoints);
                return new CurveState
                {
                    _geometry = geometry,
                    _polyline3dPoints = polyline3dPoints
                };
            }

            /// <summary>
            /// Makes an entity present what this state describes, whether that
            /// is an erase or a geometry rewrite.
            /// </summary>
            public bool ApplyTo(Curve target, Transaction tr)
            {
                if (Erased)
                {
                    // Restoring an erased state only erases the target, and an already erased
                    // target counts as success.
                    if (!target.IsErased)
                        target.Erase();
                    return true;
                }

                // A target that the autofix erased is unerased first, so its geometry can be
                // rewritten.
                if (target.IsErased)
                    target.Erase(false);

                if (_geometry == null)
                    return false;

                // The copy was taken from this same definition curve, so it is applied with the
                // identity matrix and needs no transform.
                return CurveGeometryUpdater.TryReplaceDefinitionCurveFromWorldClone(
                    target,
                    _geometry,
                    Matrix3d.Identity,
                    tr,
                    null,
                    _polyline3dPoints);
            }

            public void Dispose()
            {
                _geometry?.Dispose();
                _geometry = null;
            }
        }

        /// <summary>
        /// Per-xref record inside a host journal: the last signature seen for each committed curve
        /// and the pending write for that xref's source file.
        /// </summary>
        sealed class TouchedXref
        {
            public TouchedXref(Database database)
            {
                Database = database;
                // One PendingFile per touched xref, reused across commits so its curve ids and
                // dirty flag accumulate.
                File = new XrefSourceWriter.PendingFile(database);
            }

            public Database Database { get; }
            public XrefSourceWriter.PendingFile File { get; }
            public Dictionary<ObjectId, string> LastSeen { get; } =
                new Dictionary<ObjectId, string>();
        }

        /// <summary>
        /// Per-host registry of touched xref databases, keyed by the xref Database object.
        /// </summary>
        sealed class HostJournal
        {
            readonly Dictionary<Database, TouchedXref> _xrefs =
                new Dictionary<Database, TouchedXref>();

            public HostJournal(CadDocument document)
            {
                Document = document;
            }

            public CadDocument Document { get; }

            public TouchedXref Touch(Database xrefDb)
            {
                if (!_xrefs.TryGetValue(xrefDb, out var xref))
                {
                    xref = new TouchedXref(xrefDb);
                    _xrefs[xrefDb] = xref;
                }

                return xref;
            }

            public IReadOnlyList<TouchedXref> Xrefs()
            {
                // Disposed xref databases are dropped on every call, so Xrefs, MarkDirty and
                // DirtyFiles never hand a disposed database onward.
                foreach (var db in _xrefs.Keys.Where(db => db.IsDisposed).ToList())
                    _xrefs.Remove(db);

                return _xrefs.Values.ToList();
            }

            public void MarkDirty()
            {
                foreach (var xref in Xrefs())
                {
                    // UnionWith keeps ids added by earlier commits, so the pending file collects
                    // every curve touched since it was created.
                    xref.File.CurveIds.UnionWith(xref.LastSeen.Keys);
                    xref.File.Dirty = true;
                }
            }

            public IReadOnlyList<XrefSourceWriter.PendingFile> DirtyFiles()
            {
                // Only files flagged dirty are passed to the writer. This code never clears the
                // flag itself.
                return Xrefs()
                    .Select(x => x.File)
                    .Where(f => f.Dirty)
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Identifies a definition-curve that now has the version restored by CAD's
    /// UNDO or REDO. A null DefinitionCurve means the restored version is
    /// erased. DefinitionCurve belongs to a short-lived xref transaction; do
    /// not retain the object after the handler returns.
    /// </summary>
    public sealed class XrefCurveRestoredEventArgs : EventArgs
    {
        public XrefCurveRestoredEventArgs(
            CadDocument hostDocument,
            ObjectId curveId,
            Curve definitionCurve)
        {
            HostDocument = hostDocument;
            CurveId = curveId;
            DefinitionCurve = definitionCurve;
        }

        public CadDocument HostDocument { get; }
        public ObjectId CurveId { get; }
        public Curve DefinitionCurve { get; }
    }
}
