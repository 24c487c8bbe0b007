/*
 * Refreshes the cached geometry of edge wrappers after a curve is trimmed or extended, and moves
 * curve geometry between detached world-space copies and definition-space curves.
 * UpdateEdgeWrapperAfterShortening copies the new endpoints onto the wrapper and its nodes and
 * swaps the curve reference only when the database object is unchanged. It then dispatches on
 * curve type to refresh arc, circle or polyline sub-edge data. TryCreateDetachedCurveCopy builds a
 * free-standing copy; TryReplaceDefinitionCurveFromWorldClone writes such a copy back through a
 * world-to-definition matrix, using CollectPolyline3dVertexPoints and
 * RebuildPolyline3dDefinitionFromDefPoints for 3D polylines, while
 * UpdateEdgeWrapperFromXrefDefinitionCurve maps definition endpoints to world space.
 */
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Handles updating EdgeWrapper geometry properties after curve shortening operations.
    /// </summary>
    public static class CurveGeometryUpdater
    {
        /// <summary>
        /// Single logger instance shared by every method in this class.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Updates the EdgeWrapper's geometry properties after a curve has been shortened.
        /// This is critical for both Line and Arc edges.
        /// </summary>
        /// <param name="edgeWrapper">The EdgeWrapper to update</param>
        /// <param name="shortenedCurve">The shortened curve containing new geometry</param>
        /// <param name="tr">The active transaction</param>
        public static void UpdateEdgeWrapperAfterShortening(EdgeWrapperBase edgeWrapper, Curve shortenedCurve, Transaction tr)
        {
            // Inputs are logged before the null check, so every value uses null-conditional access
            // to keep the logging from throwing on null arguments.
            _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", "=== STARTING UPDATE EDGE WRAPPER AFTER SHORTENING ===",
                new Dictionary<string, object>
                {
                    { "EdgeWrapperNull", edgeWrapper == null },
                    { "ShortenedCurveNull", shortenedCurve == null },
                    { "EdgeWrapperHandleId", edgeWrapper?.HandleId ?? "null" },
                    { "ShortenedCurveHandle", shortenedCurve?.ObjectId.Handle.ToString() ?? "null" },
                    { "ShortenedCurveType", shortenedCurve?.GetType().Name ?? "null" }
                });

            // A null wrapper or curve leaves the wrapper untouched and raises nothing, so callers
            // cannot tell this case from success.
            if (edgeWrapper == null || shortenedCurve == null)
            {
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", "STEP 1: Input validation failed - returning early",
                    new Dictionary<string, object>
                    {
                        { "EdgeWrapperNull", edgeWrapper == null },
                        { "ShortenedCurveNull", shortenedCurve == null }
                    });
                return;
            }

            // Non-fatal exceptions are caught and only logged, so a failure part way through can
            // leave the wrapper half-updated, for example with new endpoints but stale arc values.
            try
            {
                // Degenerate-shortened-curve guard: when the shortened curve has collapsed to
                // zero length in plan (start≈end), skip the geometry update so the edge keeps
                // its previous geometry.
                double Tol = Managers.DocumentManager.EndpointMatchTolerance;
                // Squared plan distance between the endpoints; Z is ignored and the length along
                // the curve is not used. Any curve whose endpoints coincide in plan meets the
                // test, whatever its length, and so does a vertical segment from (0,0,5) to
                // (0,0,10).
                double lengthSq = (shortenedCurve.StartPoint.X - shortenedCurve.EndPoint.X) *
                                  (shortenedCurve.StartPoint.X - shortenedCurve.EndPoint.X) +
                                  (shortenedCurve.StartPoint.Y - shortenedCurve.EndPoint.Y) *
                                  (shortenedCurve.StartPoint.Y - shortenedCurve.EndPoint.Y);
                // With a tolerance t, endpoints (10,10) and (10+t/2,10) give a distance of t/2,
                // which is within t, so the method returns with the old endpoints, nodes and curve
                // reference kept.
                if (Math.Sqrt(lengthSq) <= Tol)
                {
                    _logger.LogMessage($"CurveGeometryUpdater degenerate-guard: edge {edgeWrapper.HandleId} shortened curve collapsed " +
                        $"to zero length (start≈end at {shortenedCurve.StartPoint.X:F3}, {shortenedCurve.StartPoint.Y:F3}); " +
                        $"preserving prior endpoints so the edge still renders.", LogLevel.Warning);
                    return;
                }

                // STEP 2: Update EdgeWrapper to reflect the new geometry
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", "STEP 2: Updating basic geometry for all curve types",
                    new Dictionary<string, object>
                    {
                        { "OriginalStartPoint", $"{edgeWrapper.StartPoint?.X:F6}, {edgeWrapper.StartPoint?.Y:F6}, {edgeWrapper.StartPoint?.Z:F6}" },
                        { "OriginalEndPoint", $"{edgeWrapper.EndPoint?.X:F6}, {edgeWrapper.EndPoint?.Y:F6}, {edgeWrapper.EndPoint?.Z:F6}" },
                        { "NewStartPoint", $"{shortenedCurve.StartPoint.X:F6}, {shortenedCurve.StartPoint.Y:F6}, {shortenedCurve.StartPoint.Z:F6}" },
                        { "NewEndPoint", $"{shortenedCurve.EndPoint.X:F6}, {shortenedCurve.EndPoint.Y:F6}, {shortenedCurve.EndPoint.Z:F6}" }
                    });

                // Fresh Point3dWrapper values are built from the curve's current endpoints, and
                // the node updates below read them back from the wrapper, so these two assignments
                // must come first.
                edgeWrapper.StartPoint = new Point3dWrapper(shortenedCurve.StartPoint.X, shortenedCurve.StartPoint.Y, shortenedCurve.StartPoint.Z);
                edgeWrapper.EndPoint = new Point3dWrapper(shortenedCurve.EndPoint.X, shortenedCurve.EndPoint.Y, shortenedCurve.EndPoint.Z);

                // STEP 3: Update nodes if they exist
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", "STEP 3: Updating nodes if they exist",
                    new Dictionary<string, object>
                    {
                        { "StartNodeExists", edgeWrapper.StartNode != null },
                        { "EndNodeExists", edgeWrapper.EndNode != null }
                    });

                // Nodes are optional; only their position is moved to the edge's new endpoint.
                if (edgeWrapper.StartNode != null)
                {
                    // Only update node position, ObjectId should remain unchanged
                    edgeWrapper.StartNode.OriginalPosition = edgeWrapper.StartPoint;
                }

                if (edgeWrapper.EndNode != null)
                {
                    // Only update node position, ObjectId should remain unchanged
                    edgeWrapper.EndNode.OriginalPosition = edgeWrapper.EndPoint;
                }

                // STEP 4: Update curve reference (but preserve EdgeWrapper ObjectId for EdgeEventMonitor tracking)
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", "STEP 4: Updating curve reference",
                    new Dictionary<string, object>
                    {
                        { "OriginalCurveHandle", edgeWrapper.ObjectId.IsValid ? edgeWrapper.ObjectId.Handle.ToString() : "null" },
                        { "NewCurveHandle", shortenedCurve.ObjectId.Handle.ToString() }
                    });

                // CRITICAL: We should NOT replace the ObjectId as it breaks EdgeEventMonitor tracking
                // Instead, we should only replace the Curve object reference if needed for geometry operations
                // The ObjectId must remain the same for database persistence and event tracking
                if (shortenedCurve.ObjectId == edgeWrapper.ObjectId)
                {
                    // Same database object, just updated geometry - replace curve reference
                    edgeWrapper.Curve = shortenedCurve;
                }
                else
                {
                    // Different objects - this indicates a problem with the shortening process
                    _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", "PRESERVING original curve reference to maintain EdgeEventMonitor tracking",
                        new Dictionary<string, object>
                        {
                            { "EdgeWrapperObjectId", edgeWrapper.ObjectId.Handle.ToString() },
                            { "ShortenedCurveObjectId", shortenedCurve.ObjectId.Handle.ToString() }
                        });
                    // Don't replace the curve - this would break event tracking
                    // The shortening process should have modified the original curve object in-place
                }

                // STEP 5: Type-specific updates for Line and Arc
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", "STEP 5: Performing type-specific updates",
                    new Dictionary<string, object>
                    {
                        { "ShortenedCurveType", shortenedCurve.GetType().Name },
                        { "EdgeWrapperType", edgeWrapper.GetType().Name }
                    });

                // Type-specific values are read from shortenedCurve, not from edgeWrapper.Curve,
                // so they are refreshed even when the curve reference was kept above because the
                // ObjectIds differed.
                UpdateTypeSpecificProperties(edgeWrapper, shortenedCurve, tr);

                // STEP 6: Verify ObjectId consistency (should not change during geometry updates)
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", "STEP 6: Verifying ObjectId consistency (should not change)",
                    new Dictionary<string, object>
                    {
                        { "OriginalObjectId", edgeWrapper.ObjectId.Handle.ToString() },
                        { "CurrentObjectId", shortenedCurve.ObjectId.Handle.ToString() }
                    });
            }
            catch (Exception ex)
            {
                // Fatal exceptions are rethrown with their original stack; everything else is
                // logged and swallowed.
                if (IsFatalException(ex))
                    throw;
                _logger.LogError("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening",
                    "Error updating edge wrapper after shortening", ex);
            }
        }

        /// <summary>
        /// Updates the EdgeWrapper's endpoints and nodes from a definition-space <see cref="Curve"/>,
        /// transformed to world space by <paramref name="definitionToWorld"/>.
        /// </summary>
        public static void UpdateEdgeWrapperFromXrefDefinitionCurve(EdgeWrapperBase edgeWrapper, Curve definitionCurve, Matrix3d definitionToWorld)
        {
            // Unlike the shortening path, this method has no degenerate-length guard, no logging
            // and no try block, so exceptions from the curve or transform reach the caller.
            if (edgeWrapper == null || definitionCurve == null)
            {
                return;
            }

            // Endpoints are taken by parameter and mapped with the matrix; with a pure translation
            // of (100,0,0), a definition start of (1,2,0) becomes world (101,2,0).
            Point3d wStart = definitionCurve.GetPointAtParameter(definitionCurve.StartParam).TransformBy(definitionToWorld);
            Point3d wEnd = definitionCurve.GetPointAtParameter(definitionCurve.EndParam).TransformBy(definitionToWorld);

            // StartPoint and EndPoint hold world-space values from here on, and the nodes below
            // copy them.
            edgeWrapper.StartPoint = new Point3dWrapper(wStart.X, wStart.Y, wStart.Z);
            edgeWrapper.EndPoint = new Point3dWrapper(wEnd.X, wEnd.Y, wEnd.Z);

            if (edgeWrapper.StartNode != null)
            {
                edgeWrapper.StartNode.OriginalPosition = edgeWrapper.StartPoint;
            }

            if (edgeWrapper.EndNode != null)
            {
                edgeWrapper.EndNode.OriginalPosition = edgeWrapper.EndPoint;
            }

            // When the ObjectIds match, the wrapper's Curve becomes the definition-space curve, so
            // its geometry is not in the same space as the world-space endpoints unless the matrix
            // is the identity. Arc, circle and polyline sub-edge data are not refreshed here.
            if (definitionCurve.ObjectId == edgeWrapper.ObjectId)
            {
                edgeWrapper.Curve = definitionCurve;
            }
        }

        /// <summary>
        /// Tries to create a new detached copy of the shortened curve <b>without</b> calling <see cref="Autodesk.AutoCAD.Runtime.RXObject.Clone"/>
        /// for lines, arcs and polylines. For <see cref="Polyline3d"/> the copy is rebuilt from its vertex positions
        /// using <see cref="Point3dCollection"/>.
        /// </summary>
        public static Curve TryCreateDetachedCurveCopy(
            Curve c,
            Transaction tr,
            out List<Point3d> detachedPolyline3dWcsPoints)
        {
            // The out list is cleared first so every return path leaves it assigned; only the
            // Polyline3d branch fills it.
            detachedPolyline3dWcsPoints = null;
            if (c == null)
            {
                return null;
            }

            // Copies are new objects outside any database; the caller owns them and must dispose
            // them or add them to a database. For a line only the two endpoints are carried over.
            if (c is Line line)
            {
                return new Line(line.StartPoint, line.EndPoint);
            }

            if (c is Arc arc)
            {
                // The normal is passed along with the angles because arc angles are measured in
                // the plane defined by that normal.
                return new Arc(
                    arc.Center,
                    arc.Normal,
                    arc.Radius,
                    arc.StartAngle,
                    arc.EndAngle);
            }

            // Lightweight polylines are copied vertex by vertex with bulge and both widths; normal
            // and elevation are set first because 2D vertices are interpreted in the plane they
            // define. No other polyline properties are set on the copy.
            if (c is Polyline p2d)
            {
                var copy = new Polyline { Normal = p2d.Normal, Elevation = p2d.Elevation };
                for (int i = 0; i < p2d.NumberOfVertices; i++)
                {
                    copy.AddVertexAt(
                        i,
                        p2d.GetPoint2dAt(i),
                        p2d.GetBulgeAt(i),
                        p2d.GetStartWidthAt(i),
                        p2d.GetEndWidthAt(i));
                }

                return copy;
            }

            // Polyline3d vertices are separate database objects and can only be opened through a
            // transaction, so with a null tr this branch is skipped and the curve goes to the
            // Clone fallback.
            if (c is Polyline3d pl3 && tr != null)
            {
                var collected = new List<Point3d>();
                // Enumerating a Polyline3d yields vertex ObjectIds; erased vertices are not
                // opened, and any object that is not a PolylineVertex3d is skipped.
                foreach (ObjectId vid in pl3)
                {
                    if (tr.GetObject(vid, OpenMode.ForRead, false) is PolylineVertex3d vx)
                    {
                        collected.Add(vx.Position);
                    }
                }

                // No readable vertices gives null, and the out list stays null.
                if (collected.Count == 0)
                {
                    return null;
                }

                // The positions go out through a separate list so callers such as
                // TryReplaceDefinitionCurveFromWorldClone can pass them as the override without
                // opening vertices of the unsaved copy.
                detachedPolyline3dWcsPoints = new List<Point3d>(collected);
                var wcs = new Point3dCollection();
                foreach (var p in collected)
                {
                    wcs.Add(p);
                }

                // The rebuilt copy is always a simple, open 3D polyline through the collected
                // positions.
                return new Polyline3d(Poly3dType.SimplePoly, wcs, false);
            }

            // Every other curve type, such as a circle, ellipse or spline, is cloned; AutoCAD
            // runtime exceptions give null, and other exceptions propagate.
            try
            {
                return (Curve)c.Clone();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies geometry-relevant properties from a detached world-space clone into a writable definition curve.
        /// For <see cref="Polyline3d"/>, <paramref name="worldPolyline3dPointsOverride"/> (at least two points) is used
        /// instead of reading the vertices of <paramref name="worldSpaceCurve"/>.
        /// </summary>
        public static bool TryReplaceDefinitionCurveFromWorldClone(
            Curve definitionCurve,
            Curve worldSpaceCurve,
            Matrix3d worldToDef,
            Transaction tr,
            Transaction detachedSourceReadTransaction = null,
            IReadOnlyList<Point3d> worldPolyline3dPointsOverride = null)
        {
            // A transaction is required even though the Line, Arc and Polyline branches below do
            // not use it.
            if (definitionCurve == null || worldSpaceCurve == null || tr == null)
            {
                return false;
            }

            try
            {
                // Both curves must be Polyline3d for this branch. If only the definition curve is
                // one, the code falls through to the clone path, matches no branch there and
                // returns false.
                if (definitionCurve is Polyline3d pl3def && worldSpaceCurve is Polyline3d pl3w)
                {
                    List<Point3d> wcsPoints;
                    // An override with fewer than two points is ignored, and the world polyline's
                    // vertices are read instead.
                    if (worldPolyline3dPointsOverride != null && worldPolyline3dPointsOverride.Count >= 2)
                    {
                        wcsPoints = new List<Point3d>(worldPolyline3dPointsOverride);
                    }
                    else
                    {
                        // The world copy's vertices may need a different transaction from the one
                        // that holds the definition curve open for write.
                        Transaction srcTr = detachedSourceReadTransaction ?? tr;
                        wcsPoints = CollectPolyline3dVertexPoints(pl3w, srcTr);
                    }

                    // Fewer than two points returns false before the definition polyline is
                    // touched.
                    if (wcsPoints == null || wcsPoints.Count < 2)
                    {
                        return false;
                    }

                    var defPts = new List<Point3d>(wcsPoints.Count);
                    foreach (var wp in wcsPoints)
                    {
                        // Each world point is mapped on its own; with worldToDef a translation of
                        // (-100,0,0), world (101,2,3) becomes definition (1,2,3).
                        defPts.Add(wp.TransformBy(worldToDef));
                    }

                    return RebuildPolyline3dDefinitionFromDefPoints(pl3def, defPts, tr);
                }

                // A clone is transformed so that the caller's world-space curve is left unchanged;
                // the using block disposes the clone.
                using (var worldSpaceCurveCopy = (Curve)worldSpaceCurve.Clone())
                {
                    worldSpaceCurveCopy.TransformBy(worldToDef);

                    // Each branch needs the source to be the same curve type as the definition,
                    // otherwise it returns false without writing anything.
                    if (definitionCurve is Autodesk.AutoCAD.DatabaseServices.Line dl)
                    {
                        if (!(worldSpaceCurveCopy is Autodesk.AutoCAD.DatabaseServices.Line sl))
                        {
                            return false;
                        }

                        // Only the endpoints are written; the definition line keeps its other
                        // properties.
                        dl.StartPoint = sl.StartPoint;
                        dl.EndPoint = sl.EndPoint;
                        return true;
                    }

                    if (definitionCurve is Autodesk.AutoCAD.DatabaseServices.Arc da)
                    {
                        if (!(worldSpaceCurveCopy is Autodesk.AutoCAD.DatabaseServices.Arc sa))
                        {
                            return false;
                        }

                        // Center, radius and both angles are written; the definition arc's normal
                        // is not assigned, so the angles apply in its existing plane.
                        da.Center = sa.Center;
                        da.Radius = sa.Radius;
                        da.StartAngle = sa.StartAngle;
                        da.EndAngle = sa.EndAngle;
                        return true;
                    }

                    if (definitionCurve is Autodesk.AutoCAD.DatabaseServices.Polyline dp)
                    {
                        if (!(worldSpaceCurveCopy is Autodesk.AutoCAD.DatabaseServices.Polyline sp))
                        {
                            return false;
                        }

                        // The definition polyline is cut down to one vertex, that vertex is
                        // overwritten and the rest are appended. A 5-vertex definition and a
                        // 3-vertex source lose vertices 4 to 1, get vertex 0 set, then gain
                        // indices 1 and 2, giving 3 vertices.
                        while (dp.NumberOfVertices > 1)
                        {
                            dp.RemoveVertexAt(dp.NumberOfVertices - 1);
                        }

                        // Only per-vertex data is copied; the definition polyline's own elevation
                        // and normal are not assigned.
                        dp.SetPointAt(0, new Point2d(sp.GetPoint2dAt(0).X, sp.GetPoint2dAt(0).Y));
                        dp.SetBulgeAt(0, sp.GetBulgeAt(0));
                        dp.SetStartWidthAt(0, sp.GetStartWidthAt(0));
                        dp.SetEndWidthAt(0, sp.GetEndWidthAt(0));

                        for (int i = 1; i < sp.NumberOfVertices; i++)
                        {
                            dp.AddVertexAt(i, sp.GetPoint2dAt(i), sp.GetBulgeAt(i), sp.GetStartWidthAt(i), sp.GetEndWidthAt(i));
                        }

                        return true;
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // AutoCAD runtime exceptions give false, but any writes made before the failure
                // stay on the definition curve; other exception types propagate.
                return false;
            }

            // Reached for definition curve types other than Line, Arc, Polyline and a matching
            // Polyline3d pair, for example a Circle.
            return false;
        }

        /// <summary>Reads <see cref="PolylineVertex3d"/> positions in <paramref name="pl3"/>'s native 3D space.</summary>
        public static List<Point3d> CollectPolyline3dVertexPoints(Polyline3d pl3, Transaction readTr)
        {
            // The returned points are in the polyline's own coordinates, exactly as stored on the
            // vertices, with no transform applied.
            if (pl3 == null || readTr == null)
            {
                return null;
            }

            var pts = new List<Point3d>();
            foreach (ObjectId vid in pl3)
            {
                if (readTr.GetObject(vid, OpenMode.ForRead, false) is PolylineVertex3d vx)
                {
                    pts.Add(vx.Position);
                }
            }

            // An empty result is returned as null rather than an empty list, so callers have to
            // check for null.
            return pts.Count > 0 ? pts : null;
        }

        /// <summary>Rebuilds a <see cref="Polyline3d"/> using its existing vertices: trim or append to match the point count, then move each vertex.</summary>
        internal static bool RebuildPolyline3dDefinitionFromDefPoints(Polyline3d target, List<Point3d> pointsInDef, Transaction tr)
        {
            // At least two target points are required, and tr must let the vertices be opened for
            // write and new ones be added.
            if (target == null || pointsInDef == null || pointsInDef.Count < 2 || tr == null)
            {
                return false;
            }

            var ids = new List<ObjectId>();
            foreach (ObjectId vid in target)
            {
                // Only live vertex ids are counted, so erased vertices do not take part in the
                // count match below.
                if (vid.IsValid && !vid.IsNull && !vid.IsErased)
                {
                    ids.Add(vid);
                }
            }

            // Extra vertices are erased from the end; 6 vertices and 4 points erase the last two,
            // leaving the first four to be moved.
            while (ids.Count > pointsInDef.Count)
            {
                if (ids.Count <= 2)
                {
                    break;
                }

                ObjectId last = ids[^1];
                // An id that does not open as a PolylineVertex3d is still dropped from the list,
                // just without being erased.
                if (tr.GetObject(last, OpenMode.ForWrite) is PolylineVertex3d vEnd)
                {
                    vEnd.Erase();
                }

                ids.RemoveAt(ids.Count - 1);
            }

            // Each new vertex takes the next unmatched point: 2 vertices and 4 points append
            // points[2] and then points[3]. AppendVertex needs the target open for write.
            while (ids.Count < pointsInDef.Count)
            {
                var nv = new PolylineVertex3d(pointsInDef[ids.Count]);
                try
                {
                    // The vertex is appended before it is registered with the transaction so that
                    // it becomes owned by the polyline and gets an ObjectId before that id is
                    // recorded.
                    target.AppendVertex(nv);
                    tr.AddNewlyCreatedDBObject(nv, true);
                    ids.Add(nv.ObjectId);
                }
                catch
                {
                    // A vertex that failed to attach is disposed and the exception rethrown;
                    // vertices appended earlier stay on the polyline.
                    nv?.Dispose();
                    throw;
                }
            }

            // Every vertex, including newly appended ones, is moved to its point in order. A
            // non-vertex object gives false, and the vertices before it have already been moved.
            for (int i = 0; i < pointsInDef.Count; i++)
            {
                if (tr.GetObject(ids[i], OpenMode.ForWrite) is not PolylineVertex3d v)
                {
                    return false;
                }

                v.Position = pointsInDef[i];
            }

            return true;
        }

        /// <summary>
        /// Updates type-specific properties for Line and Arc edges after shortening.
        /// </summary>
        private static void UpdateTypeSpecificProperties(EdgeWrapperBase edgeWrapper, Curve shortenedCurve, Transaction tr)
        {
            // Dispatch is on the type of the shortened curve; wrapper fields are written only when
            // the wrapper type matches, otherwise only logging happens. A Line needs nothing
            // beyond the endpoints set earlier.
            if (shortenedCurve is Autodesk.AutoCAD.DatabaseServices.Line lineEdge)
            {
                // LineEdgeWrapper uses generic properties, StartPoint/EndPoint already updated above
                _logger.LogOperation("CurveGeometryUpdater.UpdateTypeSpecificProperties", "STEP 5A: Line curve - basic geometry already updated",
                    new Dictionary<string, object>
                    {
                        { "LineStartPoint", $"{lineEdge.StartPoint.X:F6}, {lineEdge.StartPoint.Y:F6}, {lineEdge.StartPoint.Z:F6}" },
                        { "LineEndPoint", $"{lineEdge.EndPoint.X:F6}, {lineEdge.EndPoint.Y:F6}, {lineEdge.EndPoint.Z:F6}" }
                    });
            }
            else if (shortenedCurve is Autodesk.AutoCAD.DatabaseServices.Arc arcEdge)
            {
                _logger.LogOperation("CurveGeometryUpdater.UpdateTypeSpecificProperties", "STEP 5B: Arc curve - updating ArcEdgeWrapper specific properties",
                    new Dictionary<string, object>
                    {
                        { "ArcCenter", $"{arcEdge.Center.X:F6}, {arcEdge.Center.Y:F6}, {arcEdge.Center.Z:F6}" },
                        { "ArcRadius", arcEdge.Radius },
                        { "ArcStartAngle", arcEdge.StartAngle },
                        { "ArcEndAngle", arcEdge.EndAngle },
                        { "IsArcEdgeWrapper", edgeWrapper is ArcEdgeWrapper }
                    });

                // The arc wrapper's center, radius, angles and parameters are all taken from the
                // same shortened arc.
                if (edgeWrapper is ArcEdgeWrapper arcEdgeWrapper)
                {
                    arcEdgeWrapper.Center = arcEdge.Center;
                    arcEdgeWrapper.Radius = arcEdge.Radius;
                    arcEdgeWrapper.StartAngle = arcEdge.StartAngle;
                    arcEdgeWrapper.EndAngle = arcEdge.EndAngle;
                    arcEdgeWrapper.StartParam = arcEdge.StartParam;
                    arcEdgeWrapper.EndParam = arcEdge.EndParam;
                }
            }
            else if (shortenedCurve is Autodesk.AutoCAD.DatabaseServices.Circle circleEdge)
            {
                // Handle Circle edges similar to Arc edges
                _logger.LogOperation("CurveGeometryUpdater.UpdateTypeSpecificProperties", "STEP 5C: Circle curve - updating CircleEdgeWrapper specific properties",
                    new Dictionary<string, object>
                    {
                        { "CircleCenter", $"{circleEdge.Center.X:F6}, {circleEdge.Center.Y:F6}, {circleEdge.Center.Z:F6}" },
                        { "CircleRadius", circleEdge.Radius },
                        { "IsCircleEdgeWrapper", edgeWrapper is CircleEdgeWrapper }
                    });

                // Only center and radius exist to copy for a circle.
                if (edgeWrapper is CircleEdgeWrapper circleEdgeWrapper)
                {
                    circleEdgeWrapper.Center = circleEdge.Center;
                    circleEdgeWrapper.Radius = circleEdge.Radius;
                }
            }
            else if (shortenedCurve is Polyline polylineEdge)
            {
                _logger.LogOperation("CurveGeometryUpdater.UpdateTypeSpecificProperties", "STEP 5D: Polyline curve - rebuilding sub-edges",
                    new Dictionary<string, object>
                    {
                        { "PolylineVertices", polylineEdge.NumberOfVertices },
                        { "IsPolyEdgeWrapper", edgeWrapper is IPolySubEdgeContainer }
                    });

                // Sub-edges are rebuilt only for wrappers implementing IPolySubEdgeContainer;
                // other curve types, including Polyline3d, get no type-specific update.
                if (edgeWrapper is IPolySubEdgeContainer)
                {
                    UpdatePolyEdgeWrapper(edgeWrapper, polylineEdge);
                }
            }
        }

        /// <summary>
        /// Updates poly edge wrapper with new polyline geometry by rebuilding sub-edges.
        /// </summary>
        private static void UpdatePolyEdgeWrapper(EdgeWrapperBase polyEdgeWrapper, Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
        {
            // The cast succeeds because the only caller checks IPolySubEdgeContainer first.
            var bndWrapper = (IPolySubEdgeContainer)polyEdgeWrapper;

            _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", "STEP 5D1: Clearing existing sub-edges",
                new Dictionary<string, object>
                {
                    { "ExistingSubEdgesCount", bndWrapper.SubEdgeWrappers?.Count ?? 0 }
                });

            // Old sub-edges are dropped before exploding. Clear is called directly, so the
            // collection must exist, and if Explode fails the container is left empty.
            bndWrapper.SubEdgeWrappers.Clear();

            _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", "STEP 5D2: Exploding polyline",
                new Dictionary<string, object>
                {
                    { "PolylineVertices", polyline.NumberOfVertices }
                });

            var dBObjectCollection = new DBObjectCollection();
            // Explode adds one Line for each straight segment and one Arc for each bulged segment;
            // bulges 0, 0.5, 0 on an open 4-vertex polyline give line, arc, line.
            polyline.Explode(dBObjectCollection);

            _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", "STEP 5D3: Processing exploded entities",
                new Dictionary<string, object>
                {
                    { "ExplodedEntitiesCount", dBObjectCollection.Count }
                });

            if (dBObjectCollection.Count > 0)
            {
                int lineCount = 0, arcCount = 0;
                // Segment order from Explode becomes the order in which sub-segments are added.
                foreach (var item in dBObjectCollection)
                {
                    // Each exploded entity is disposed right after its wrapper is built, so a
                    // wrapper can only rely on what it takes from the entity during construction.
                    // Entities that are neither Line nor Arc are disposed without being wrapped.
                    if (item is IDisposable disposable)
                    {
                        using (disposable)
                        {
                            if (item is Autodesk.AutoCAD.DatabaseServices.Line line)
                            {
                                var subEdgeWrapper = new LineEdgeWrapper(line, false, polyEdgeWrapper.JsonLayerName);
                                // Each sub-edge is given the parent wrapper and the source
                                // polyline before it is added to the container.
                                subEdgeWrapper.SetEdgeWrapperProperties(polyEdgeWrapper, polyline);
                                bndWrapper.AddSubSegment(subEdgeWrapper);
                                lineCount++;
                            }
                            else if (item is Autodesk.AutoCAD.DatabaseServices.Arc arc)
                            {
                                var subEdgeWrapper = new ArcEdgeWrapper(arc, false, polyEdgeWrapper.JsonLayerName);
                                subEdgeWrapper.SetEdgeWrapperProperties(polyEdgeWrapper, polyline);
                                bndWrapper.AddSubSegment(subEdgeWrapper);
                                arcCount++;
                            }
                        }
                    }
                    else
                    {
                        // This branch handles items that are not IDisposable and builds the same
                        // wrappers without disposing anything.
                        if (item is Autodesk.AutoCAD.DatabaseServices.Line line)
                        {
                            var subEdgeWrapper = new LineEdgeWrapper(line, false, polyEdgeWrapper.JsonLayerName);
                            subEdgeWrapper.SetEdgeWrapperProperties(polyEdgeWrapper, polyline);
                            bndWrapper.AddSubSegment(subEdgeWrapper);
                            lineCount++;
                        }
                        else if (item is Autodesk.AutoCAD.DatabaseServices.Arc arc)
                        {
                            var subEdgeWrapper = new ArcEdgeWrapper(arc, false, polyEdgeWrapper.JsonLayerName);
                            subEdgeWrapper.SetEdgeWrapperProperties(polyEdgeWrapper, polyline);
                            bndWrapper.AddSubSegment(subEdgeWrapper);
                            arcCount++;
                        }
                    }
                }

                // TotalSubEdges is read back from the container, while the line and arc counts
                // come from this loop.
                _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", "STEP 5D4: Sub-edges created",
                    new Dictionary<string, object>
                    {
                        { "LineEdgesCreated", lineCount },
                        { "ArcEdgesCreated", arcCount },
                        { "TotalSubEdges", bndWrapper.SubEdgeWrappers?.Count ?? 0 }
                    });

                // STEP 5D5: Cleanup handled automatically by using statement
                _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", "STEP 5D5: Cleaning up exploded entities",
                    new Dictionary<string, object>
                    {
                        { "ExplodedEntitiesCount", dBObjectCollection.Count }
                    });
            }
        }

        /// <summary>
        /// Determines whether the specified exception is considered fatal and should not be caught or ignored.
        /// </summary>
        /// <param name="ex">The exception to evaluate for fatality.</param>
        /// <returns>True if the exception is fatal; otherwise, false.</returns>
        private static bool IsFatalException(Exception ex)
        {
            // Only these exception types count as fatal; UpdateEdgeWrapperAfterShortening logs and
            // swallows all others.
            return ex is OutOfMemoryException ||
                   ex is StackOverflowException ||
                   ex is AccessViolationException ||
                   ex is AppDomainUnloadedException ||
                   ex is System.Threading.ThreadAbortException;
        }
    }
}
