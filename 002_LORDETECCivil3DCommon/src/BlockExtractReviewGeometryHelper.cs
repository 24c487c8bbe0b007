/*
 * Copies curves from block or xref definitions into the host drawing's current space so they can
 * be edited there, and resolves, classifies and locks the databases those curves come from.
 * TryEnsureEditableCurrentSpaceCurve and TryAppendXrefDefinitionCurveCloneToHost both end by
 * appending a world-space copy to the host's current space. The latter first tries a
 * database-level clone and otherwise rebuilds the curve from transformed geometry through
 * BuildDetachedHostEntityFromXrefCurve and the arc angle helpers. New entities are registered with
 * the caller's host transaction, so they persist only if that transaction commits.
 * ExecuteWithXrefFileLock wraps xref edits in lock, symbol and working-database state that its
 * finally blocks unwind in reverse order, and CustomPoint3dComparer supplies tolerance-based
 * equality for wrapped points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Wrappers;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Geometry-only helper for block/xref extract-review edits.
    /// No UI, message boxes, load progress, or block-extract overlay operations.
    /// </summary>
    public static class BlockExtractReviewGeometryHelper
    {
        /// <summary>
        /// Ensures the edge's curve can be edited in the host current space: opens it for write when it
        /// already lives there, otherwise copies the block definition curve into the current space and
        /// rebinds the edge to the copy.
        /// </summary>
        public static bool TryEnsureEditableCurrentSpaceCurve(Transaction tr, Database db, EdgeWrapperBase edgeWrapper, ref ObjectId curveId, out string errorMessage)
        {
            errorMessage = null;
            // With no edge, or an id that is not the edge's own curve, there is nothing to rebind,
            // so success is reported and curveId is left untouched.
            if (edgeWrapper == null)
                return true;
            if (!curveId.IsValid || curveId.IsNull || curveId != edgeWrapper.ObjectId)
                return true;

            if (db == null)
            {
                errorMessage = "Database is not available.";
                return false;
            }

            // When the host's current space already owns the curve, opening it for write is
            // enough. If that open throws an AutoCAD exception, control falls through to the copy
            // path instead of failing.
            if (IsCurveInHostCurrentSpace(tr, db, curveId))
            {
                try
                {
                    tr.GetObject(curveId, OpenMode.ForWrite);
                    return true;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                }
            }

            try
            {
                var definitionCurve = tr.GetObject(edgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                if (definitionCurve == null)
                {
                    errorMessage = "Could not read block/xref definition curve for editing.";
                    return false;
                }

                // A definition curve from another database is left as it is: success is returned
                // with curveId still pointing at that curve, and nothing is copied.
                if (!ReferenceEquals(definitionCurve.Database, db))
                    return true;

                // Clone gives a non-resident copy and SetPropertiesFrom carries over the entity
                // properties. TransformBy then moves the copy from block-definition coordinates to
                // world coordinates, so under a pure translation of (100,0,0) a definition point
                // at (5,0,0) lands at (105,0,0).
                var clone = (Curve)definitionCurve.Clone();
                clone.SetPropertiesFrom(definitionCurve);
                clone.TransformBy(edgeWrapper.BlockDefinitionToWorld);
                // Model-space label/diagnostics: match block layer, not host Clayer.
                clone.Layer = definitionCurve.Layer;

                // CurrentSpaceId is whichever space is active, model or paper. AppendEntity and
                // AddNewlyCreatedDBObject are both needed for the caller's transaction to own the
                // new entity.
                var modelSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                modelSpace.AppendEntity(clone);
                tr.AddNewlyCreatedDBObject(clone, true);

                // The id is written back through ref only once the copy is database-resident. The
                // edge is then pointed at the copy so later edits go to it rather than to the
                // block definition.
                curveId = clone.ObjectId;
                RebindEdgeToModelSpaceCurve(edgeWrapper, clone.ObjectId, clone);
                return true;
            }
            catch (Exception ex)
            {
                // The reported CurveId is the value held when the exception was thrown, which is
                // still the original id unless the failure came after the reassignment.
                errorMessage =
                    "Failed to copy block definition curve into the host drawing for host-space editing. " +
                    $"CurveId={curveId}, " +
                    $"HasCurveDatabase={curveId.Database != null}, " +
                    $"ExceptionType={ex.GetType().Name}, Message={ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Copies an xref definition curve into the host drawing as a brand-new entity the host owns.
        /// Uses <see cref="Database.WblockCloneObjects"/> and transforms the clone to world coordinates;
        /// falls back to rebuilding the curve from its transformed geometry when the clone does not succeed.
        /// </summary>
        public static bool TryAppendXrefDefinitionCurveCloneToHost(
            Transaction hostTr,
            Database hostDb,
            ObjectId xrefDefinitionCurveId,
            Matrix3d definitionToWorld,
            out ObjectId hostCloneId,
            out string errorMessage)
        {
            hostCloneId = ObjectId.Null;
            errorMessage = null;
            // Unusable inputs return at once, before either the clone or the geometry path is
            // tried.
            if (hostTr == null || hostDb == null || !xrefDefinitionCurveId.IsValid || xrefDefinitionCurveId.IsNull)
            {
                errorMessage = "Host transaction or xref curve id is not valid.";
                return false;
            }

            try
            {
                // The collection and the mapping are both disposed at the end of this block, so
                // the clone's id is read out of the mapping inside it.
                using (var idCol = new ObjectIdCollection())
                using (var mapping = new IdMapping())
                {
                    idCol.Add(xrefDefinitionCurveId);
                    // WblockCloneObjects copies the curve from its own database into the host's
                    // current space. DuplicateRecordCloning.Ignore keeps any host symbol record
                    // that has the same name rather than overwriting it.
                    xrefDefinitionCurveId.Database.WblockCloneObjects(idCol, hostDb.CurrentSpaceId, mapping, DuplicateRecordCloning.Ignore, false);
                    // A mapping entry counts only when it is marked cloned and has a non-null
                    // target; anything else drops through to the geometry fallback below.
                    if (mapping[xrefDefinitionCurveId].IsCloned && !mapping[xrefDefinitionCurveId].Value.IsNull)
                    {
                        hostCloneId = mapping[xrefDefinitionCurveId].Value;
                        // The clone arrives in definition coordinates and is transformed to world
                        // space here. If the opened object is not an Entity it stays untransformed
                        // but success is still reported.
                        var clone = hostTr.GetObject(hostCloneId, OpenMode.ForWrite, false) as Entity;
                        clone?.TransformBy(definitionToWorld);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here is recorded and the geometry fallback is still attempted.
                var detail = "Failed to copy xref definition curve into the host drawing using WblockCloneObjects: " + ex.Message;
                errorMessage = string.IsNullOrEmpty(errorMessage) ? detail : errorMessage + Environment.NewLine + detail;
            }

            // The fallback's out parameters replace hostCloneId and errorMessage with its own
            // results.
            if (TryAppendHostCurveFromXrefDefinitionGeometry(
                    hostTr, hostDb, xrefDefinitionCurveId, definitionToWorld, out hostCloneId, out errorMessage))
            {
                return true;
            }

            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = "Could not copy xref definition curve into the host drawing " +
                               "(WblockClone and geometry fallback both failed).";
            }

            return false;
        }

        /// <summary>
        /// Fallback when WBLOCK clone does not succeed.
        /// Reads the xref definition curve, transforms its geometry to host world using
        /// <paramref name="definitionToWorld"/>, builds a new Line/Polyline/Polyline3d/Arc,
        /// and appends it to the host drawing's current space.
        /// </summary>
        private static bool TryAppendHostCurveFromXrefDefinitionGeometry(
            Transaction hostTr,
            Database hostDb,
            ObjectId xrefDefinitionCurveId,
            Matrix3d definitionToWorld,
            out ObjectId hostCloneId,
            out string errorMessage)
        {
            hostCloneId = ObjectId.Null;
            errorMessage = null;
            var xrefDb = xrefDefinitionCurveId.Database;
            try
            {
                Entity detached;
                // A separate transaction is started on the xref database because the caller's
                // transaction belongs to the host database. The entity built here is not
                // database-resident, so it remains usable after this transaction ends.
                using (var xrefTr = xrefDb.TransactionManager.StartTransaction())
                {
                    var srcCurve = xrefTr.GetObject(xrefDefinitionCurveId, OpenMode.ForRead, false) as Curve;
                    if (srcCurve == null)
                    {
                        errorMessage = "Could not read xref definition curve for geometry copy.";
                        return false;
                    }

                    detached = BuildDetachedHostEntityFromXrefCurve(srcCurve, xrefTr, definitionToWorld, out errorMessage);
                    if (detached == null)
                    {
                        errorMessage ??= "Could not build host curve from xref geometry.";
                        return false;
                    }

                    xrefTr.Commit();
                }

                // The copy gets the host's current layer and colour index 256, which is ByLayer,
                // instead of properties taken from the xref database.
                detached.LayerId = hostDb.Clayer;
                detached.ColorIndex = 256;

                var ms = (BlockTableRecord)hostTr.GetObject(hostDb.CurrentSpaceId, OpenMode.ForWrite);
                ms.AppendEntity(detached);
                hostTr.AddNewlyCreatedDBObject(detached, true);
                hostCloneId = detached.ObjectId;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage =
                    "Failed to copy xref definition curve into the host drawing using transformed geometry fallback. " +
                    $"XrefDefinitionCurveId={xrefDefinitionCurveId}, " +
                    $"HasXrefDatabase={xrefDb != null}, " +
                    $"ExceptionType={ex.GetType().Name}, Message={ex.Message}";
                return false;
            }
        }

        private static Entity BuildDetachedHostEntityFromXrefCurve(
            Curve c,
            Transaction xrefTr,
            Matrix3d definitionToWorld,
            out string errorMessage)
        {
            errorMessage = null;
            // Each supported type yields a new non-resident entity whose geometry is already in
            // world coordinates. Any other curve type returns null along with a message.
            switch (c)
            {
                case Line line:
                {
                    var a = line.StartPoint.TransformBy(definitionToWorld);
                    var b = line.EndPoint.TransformBy(definitionToWorld);
                    return new Line(a, b);
                }
                case Polyline pl:
                {
                    // Normal and elevation are set first so that the copied 2D vertices, with
                    // their bulges and widths, sit in the same plane as the source. The whole
                    // polyline is then transformed at once, which keeps its arc segments intact.
                    var np = new Polyline();
                    np.Normal = pl.Normal;
                    np.Elevation = pl.Elevation;
                    for (var i = 0; i < pl.NumberOfVertices; i++)
                    {
                        np.AddVertexAt(
                            i,
                            pl.GetPoint2dAt(i),
                            pl.GetBulgeAt(i),
                            pl.GetStartWidthAt(i),
                            pl.GetEndWidthAt(i));
                    }

                    np.TransformBy(definitionToWorld);
                    return np;
                }
                case Polyline3d pl3:
                {
                    var pts = new Point3dCollection();
                    // Enumerating a Polyline3d yields vertex ids, which are opened through the
                    // xref transaction. Entries that are not PolylineVertex3d are skipped.
                    foreach (ObjectId vid in pl3)
                    {
                        var v = xrefTr.GetObject(vid, OpenMode.ForRead, false) as PolylineVertex3d;
                        if (v != null)
                        {
                            pts.Add(v.Position.TransformBy(definitionToWorld));
                        }
                    }

                    if (pts.Count == 0)
                    {
                        errorMessage = "Polyline3d has no vertices to copy.";
                        return null;
                    }

                    // The result is a simple, open 3D polyline through the transformed points.
                    return new Polyline3d(Poly3dType.SimplePoly, pts, false);
                }
                case Arc arc:
                {
                    // The center is transformed as a point and the normal as a vector, so
                    // translation does not affect the normal. A near-zero transformed normal falls
                    // back to world Z.
                    var c0 = arc.Center.TransformBy(definitionToWorld);
                    var n = arc.Normal.TransformBy(definitionToWorld);
                    if (n.Length < 1e-12)
                    {
                        n = Vector3d.ZAxis;
                    }
                    else
                    {
                        n = n.GetNormal();
                    }

                    // u is a direction perpendicular to the source normal: normal×Z, or normal×Y
                    // when the normal is parallel to Z. The transformed distance from the center
                    // to center+u·radius gives the new radius, so a uniform scale of 2 turns
                    // radius 5 into 10.
                    var u = arc.Normal.CrossProduct(Vector3d.ZAxis);
                    if (u.Length < 1e-12)
                    {
                        u = arc.Normal.CrossProduct(Vector3d.YAxis);
                    }

                    u = u.GetNormal() * arc.Radius;
                    var a0 = (arc.Center + u).TransformBy(definitionToWorld);
                    var radius = c0.DistanceTo(a0);
                    try
                    {
                        // The transformed end points are turned into angles in the new arc's OCS
                        // axes, which are the axes the Arc constructor reads its start and end
                        // angles in.
                        var ps = arc.GetPointAtParameter(arc.StartParam).TransformBy(definitionToWorld);
                        var pe = arc.GetPointAtParameter(arc.EndParam).TransformBy(definitionToWorld);
                        GetArcOcsAxesFromNormal(n, out var xa, out var ya);
                        var sa = AngleInOcsPlane(c0, xa, ya, ps);
                        var ea = AngleInOcsPlane(c0, xa, ya, pe);
                        // The triple product of the transformed X, Y and Z axes has the sign of
                        // the matrix determinant. A negative sign means a mirroring transform,
                        // which reverses the arc's direction, so the start and end angles are
                        // swapped to keep the same span counterclockwise about n.
                        var mirrored = Vector3d.XAxis.TransformBy(definitionToWorld)
                            .CrossProduct(Vector3d.YAxis.TransformBy(definitionToWorld))
                            .DotProduct(Vector3d.ZAxis.TransformBy(definitionToWorld)) < 0.0;
                        return mirrored ? new Arc(c0, n, radius, ea, sa) : new Arc(c0, n, radius, sa, ea);
                    }
                    catch (Exception ex2)
                    {
                        errorMessage = "Arc copy failed: " + ex2.Message;
                        return null;
                    }
                }
                default:
                    errorMessage = "Unsupported curve type for geometry copy: " + c.GetType().Name;
                    return null;
            }
        }

        /// <summary>
        /// Turns the edge into a plain host curve by clearing its block-insert linkage. The matrix
        /// becomes identity because the bound curve is already in world coordinates. The Curve
        /// object is replaced only when one is supplied.
        /// </summary>
        public static void RebindEdgeToModelSpaceCurve(EdgeWrapperBase edge, ObjectId modelSpaceCurveId, Curve curve)
        {
            if (edge == null)
                return;

            edge.ObjectId = modelSpaceCurveId;
            edge.IsGeometryFromBlockInsert = false;
            edge.BlockTopInsertObjectId = ObjectId.Null;
            edge.BlockDefinitionToWorld = Matrix3d.Identity;
            edge.SkipDatabaseCurveEventSubscription = false;

            if (curve != null)
                edge.Curve = curve;
        }

        /// <summary>
        /// Resolves a "{blockref}_{definition}" composite-edge handle token to a valid
        /// curve ObjectId in either the host document database (if the backbone ends up in host
        /// model space) or the xref external reference database (via XrefBlockId). That way the
        /// same composite-edge token works for both backbone-on-host and backbone-in-xref-manifold
        /// scenarios without needing to thread the BlockReference id through WebView args.
        /// </summary>
        public static bool TryResolveCompositeDefinitionCurve(Document document, string compositeHandle, out ObjectId curveId)
        {
            curveId = ObjectId.Null;
            var hostDb = document?.Database;
            if (hostDb == null || string.IsNullOrWhiteSpace(compositeHandle))
                return false;

            // The last underscore splits the token, so "1234_567" gives block handle 1234 and
            // definition handle 567. A separator in the first or last position, as in "_567" or
            // "1234_", is rejected.
            var sep = compositeHandle.LastIndexOf('_');
            if (sep <= 0 || sep >= compositeHandle.Length - 1)
                return false;

            // Both halves must parse as decimal integers under the invariant culture and must be
            // positive.
            if (!long.TryParse(compositeHandle.Substring(0, sep), NumberStyles.Integer, CultureInfo.InvariantCulture, out var blockHandle)
                || !long.TryParse(compositeHandle.Substring(sep + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var defHandle)
                || blockHandle <= 0L || defHandle <= 0L)
                return false;

            try
            {
                using (var tr = hostDb.TransactionManager.StartTransaction())
                {
                    // If the block handle does not resolve to a BlockReference in the host, the
                    // definition handle is looked up in the host database.
                    var blockRefId = hostDb.GetObjectId(false, new Handle(blockHandle), 0);
                    var blockRef = blockRefId.IsValid && !blockRefId.IsNull
                        ? tr.GetObject(blockRefId, OpenMode.ForRead, false) as BlockReference
                        : null;

                    var resolvedDb = hostDb;
                    if (blockRef != null)
                    {
                        var btr = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                        // For xref or overlay blocks the definition handle is resolved in the
                        // xref's own database. A null result from GetXrefDatabase falls back to
                        // the host.
                        if (btr != null && (btr.IsFromExternalReference || btr.IsFromOverlayReference))
                        {
                            resolvedDb = btr.GetXrefDatabase(false) ?? hostDb;
                        }
                    }

                    var resolvedId = resolvedDb.GetObjectId(false, new Handle(defHandle), 0);
                    // Only reads take place, so committing here simply ends the transaction before
                    // the checks below.
                    tr.Commit();

                    if (!resolvedId.IsValid || resolvedId.IsNull || resolvedId.IsErased)
                        return false;

                    // ObjectClass lets the curve type be checked without opening the object.
                    var curveClass = RXClass.GetClass(typeof(Curve));
                    if (resolvedId.ObjectClass == null || !resolvedId.ObjectClass.IsDerivedFrom(curveClass))
                        return false;

                    curveId = resolvedId;
                    return true;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        public static bool IsXrefDefinitionCurve(ObjectId curveObjectId, Database hostDocumentDatabase)
        {
            // The check is reference identity of the owning Database, so any curve from a database
            // other than the host counts.
            return curveObjectId.IsValid && !curveObjectId.IsNull && hostDocumentDatabase != null
                && !ReferenceEquals(curveObjectId.Database, hostDocumentDatabase);
        }

        public static bool IsCurveInHostCurrentSpace(Transaction tr, Database hostDb, ObjectId curveObjectId)
        {
            if (tr == null || hostDb == null || !curveObjectId.IsValid || curveObjectId.IsNull)
                return false;

            if (!ReferenceEquals(curveObjectId.Database, hostDb))
                return false;

            try
            {
                var ent = tr.GetObject(curveObjectId, OpenMode.ForRead, false);
                // Curves inside a block definition are owned by that block's record, not by the
                // current space, so they fail this test.
                return ent != null && !ent.IsErased && ent.OwnerId == hostDb.CurrentSpaceId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs an edit against an xref database while its external-reference file lock is held
        /// and the xref database is the working database.
        /// </summary>
        public static T ExecuteWithXrefFileLock<T>(Database xrefDb, Func<T> edit)
        {
            if (xrefDb == null)
                throw new ArgumentNullException(nameof(xrefDb));
            if (edit == null)
                throw new ArgumentNullException(nameof(edit));

            // A database without an xref block id is not attached as an xref, so the edit runs
            // with no lock and no symbol or working-database switch.
            if (!xrefDb.XrefBlockId.IsValid || xrefDb.XrefBlockId.IsNull)
                return edit();

            // Setup runs in this order: lock, original symbols, working database. The nested
            // finally blocks undo these in reverse order even when the edit throws, and the lock
            // is released last.
            var fileLock = XrefFileLock.LockFile(xrefDb.XrefBlockId);
            try
            {
                xrefDb.RestoreOriginalXrefSymbols();
                try
                {
                    // The previous working database is saved and restored, so code that reads
                    // HostApplicationServices.WorkingDatabase sees the xref only while the edit
                    // runs.
                    var previousWds = HostApplicationServices.WorkingDatabase;
                    try
                    {
                        HostApplicationServices.WorkingDatabase = xrefDb;
                        return edit();
                    }
                    finally
                    {
                        HostApplicationServices.WorkingDatabase = previousWds;
                    }
                }
                finally
                {
                    xrefDb.RestoreForwardingXrefSymbols();
                }
            }
            finally
            {
                ReleaseXrefFileLock(fileLock);
            }
        }

        /// <summary>
        /// Releases the xref file lock; the result of <see cref="XrefFileLock.ReleaseFile"/> is not
        /// checked, and the wrapper is always finished.
        /// </summary>
        private static void ReleaseXrefFileLock(XrefFileLock fileLock)
        {
            try
            {
                fileLock.ReleaseFile(true, false);
            }
            finally
            {
                // This runs even when ReleaseFile throws.
                GC.SuppressFinalize(fileLock);
            }
        }

        public static bool IsExternalXrefSourceDatabase(Database xrefDb, Database hostDocumentDatabase)
        {
            // This compares references only, so two distinct Database objects count as different
            // even if they come from the same file.
            return xrefDb != null && hostDocumentDatabase != null && !ReferenceEquals(xrefDb, hostDocumentDatabase);
        }

        private static void GetArcOcsAxesFromNormal(Vector3d normal, out Vector3d xAxis, out Vector3d yAxis)
        {
            // This follows the arbitrary-axis rule: when the normal's X and Y are both under 1/64,
            // the X axis is Y×N, otherwise it is Z×N, and the Y axis is N×X. For normal (0,0,1)
            // this gives X=(1,0,0) and Y=(0,1,0).
            normal = normal.GetNormal();
            Vector3d a;
            if (Math.Abs(normal.X) < 1.0 / 64.0 && Math.Abs(normal.Y) < 1.0 / 64.0)
            {
                a = Vector3d.YAxis;
                a = a.CrossProduct(normal);
                xAxis = a.GetNormal();
            }
            else
            {
                a = Vector3d.ZAxis;
                a = a.CrossProduct(normal);
                xAxis = a.GetNormal();
            }

            a = normal.CrossProduct(xAxis);
            yAxis = a.GetNormal();
        }

        private static double NormalizeAngle0To2Pi(double radians)
        {
            // C# % keeps the sign of the dividend, so negative results need 2π added. For example,
            // −π/2 becomes 3π/2, and every result lies in [0, 2π).
            radians %= 2.0 * Math.PI;
            if (radians < 0.0)
            {
                radians += 2.0 * Math.PI;
            }

            return radians;
        }

        private static double AngleInOcsPlane(Point3d center, Vector3d xAxis, Vector3d yAxis, Point3d onArc)
        {
            // The offset is projected onto the two axes and passed to atan2. With world axes and
            // the center at the origin, the point (0,1,0) gives π/2 and (0,−1,0) gives 3π/2.
            var relative = onArc - center;
            var x = relative.DotProduct(xAxis);
            var y = relative.DotProduct(yAxis);
            return NormalizeAngle0To2Pi(Math.Atan2(y, x));
        }
    }

    /// <summary>
    /// Equality comparer for <see cref="Point3dWrapper"/> that treats points within a tolerance as equal,
    /// optionally ignoring Z.
    /// </summary>
    public class CustomPoint3dComparer : IEqualityComparer<Point3dWrapper>
    {
        private readonly double tolerance;

        private readonly bool ignoreZ;

        public double Tolerance { get => tolerance; }

        public CustomPoint3dComparer(double tolerance, bool ignoreZ = false)
        {
            this.tolerance = tolerance;
            this.ignoreZ = ignoreZ;
        }

        // Check if two Point3dWrapper objects are equal within the tolerance
        public bool Equals(Point3dWrapper x, Point3dWrapper y)
        {
            // A null on either side, including both null, compares as unequal.
            if (x == null || y == null)
                return false;

            // The tolerance is inclusive on each axis. With tolerance 0.01, (0,0,0) and (0.01,0,5)
            // compare equal only when ignoreZ is set.
            return Math.Abs(x.X - y.X) <= tolerance &&
                   Math.Abs(x.Y - y.Y) <= tolerance &&
                   (ignoreZ || Math.Abs(x.Z - y.Z) <= tolerance);
        }

        public int GetHashCode(Point3dWrapper obj)
        {
            if (obj == null)
                return 0;

            // The hash is a weighted coordinate sum truncated to int. For example, (1.2, 3.4, 5)
            // gives 1200+340+50 = 1590, and ignoreZ drops the Z term.
            if (!ignoreZ)
                return (int)(obj.X * 1000.0 + obj.Y * 100.0 + obj.Z * 10.0);

            return (int)(obj.X * 1000.0 + obj.Y * 100.0);
        }
    }
}
