/*
 * Keeps edge wrappers and AutoCAD curves in step after a trim or extend.
 * UpdateEdgeWrapperAfterShortening copies a modified curve's endpoints into an EdgeWrapperBase and
 * its nodes, then hands off to UpdateTypeSpecificProperties for arc, circle and polyline data;
 * polyline wrappers get their sub-edges rebuilt by exploding the curve.
 * UpdateEdgeWrapperFromXrefDefinitionCurve does the endpoint part for a curve inside a reference
 * definition, mapping it to world space first. The other public methods work in the opposite
 * direction: TryCreateDetachedCurveCopy makes a copy outside the database that can outlive its
 * transaction, and TryReplaceDefinitionCurveFromWorldClone writes world-space geometry back into a
 * definition curve.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Handles updating EdgeWrapper geometry properties after curve operations like trimming and extending.
    /// Provides specialized methods for different curve types and ensures proper synchronization
    /// between the LORDETEC wrapper layer and the underlying AutoCAD curve entities.
    /// </summary>
    public static class CurveGeometryUpdater
    {
        /// <summary>
        /// One shared logger instance, read when the class is first used, serves every method here.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Updates an EdgeWrapper to synchronize with a shortened or modified curve.
        /// Handles both LORDETEC EdgeWrapper types (Line, Arc, Polyline) and updates
        /// all relevant properties including connection points and curve references.
        /// </summary>
        /// <param name="edgeWrapper">The EdgeWrapper to update</param>
        /// <param name="shortenedCurve">The new curve representing the shortened or modified geometry</param>
        /// <param name="tr">Current transaction context</param>
        public static void UpdateEdgeWrapperAfterShortening(EdgeWrapperBase edgeWrapper, Curve shortenedCurve, Transaction tr)
        {
            // Logged before validation so null inputs still leave a trace; the null-conditional
            // operators keep this call from throwing.
            _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                "=== STARTING UPDATE EDGE WRAPPER AFTER SHORTENING ===", 
                new Dictionary<string, object> 
                { 
                    { "EdgeWrapperNull", edgeWrapper == null },
                    { "ShortenedCurveNull", shortenedCurve == null },
                    { "EdgeWrapperHandleId", edgeWrapper?.HandleId ?? "null" },
                    { "ShortenedCurveHandle", shortenedCurve?.ObjectId.Handle.ToString() ?? "null" },
                    { "ShortenedCurveType", shortenedCurve?.GetType().Name ?? "null" }
                });
            
            // A null wrapper or curve is logged and ignored, not thrown, so callers get no sign
            // that nothing was updated.
            if (edgeWrapper == null || shortenedCurve == null)
            {
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                    "STEP 1: Input validation failed - returning early", 
                    new Dictionary<string, object> 
                    { 
                        { "EdgeWrapperNull", edgeWrapper == null },
                        { "ShortenedCurveNull", shortenedCurve == null }
                    });
                return;
            }

            // The try covers every later step, so a failure part-way can leave the wrapper half
            // updated: for example, new endpoints set but arc or sub-edge data unchanged.
            try
            {
                // Guard: odcinek po skracaniu zredukował się do zerowej długości → nie
                // nadpisuj nim istniejącej krawędzi. Punkty utrzymane bez zmian
                // (krawędź dalej istnieje).
                double claimEps = DocumentManager.EndpointMatchTolerance;
                // The length is measured in plan only; Z is ignored. A curve from (10,5,0) to
                // (10,5,3) counts as zero length and is rejected.
                double csdx = shortenedCurve.StartPoint.X - shortenedCurve.EndPoint.X;
                double csdy = shortenedCurve.StartPoint.Y - shortenedCurve.EndPoint.Y;
                // With a distance at or below the tolerance, the wrapper keeps its old endpoints,
                // nodes, curve reference and type-specific data.
                if (Math.Sqrt(csdx * csdx + csdy * csdy) <= claimEps)
                {
                    _logger.LogMessage(
                        "CurveGeometryUpdater degenerate-guard: edge " + edgeWrapper.HandleId
                        + " shortened curve collapsed "
                        + string.Format("to zero length (start≈end at {0:F3}, {1:F3}); ",
                              shortenedCurve.StartPoint.X, shortenedCurve.StartPoint.Y)
                        + "preserving prior endpoints so the edge still renders.",
                        LogLevel.Warning);
                    // Returning here also skips UpdateTypeSpecificProperties, so a collapsed
                    // polyline never has its sub-edges cleared.
                    return;
                }

                // FIRST: Update basic geometry that applies to all curve types
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                    "STEP 2: Updating basic geometry for all curve types", 
                    new Dictionary<string, object> 
                    { 
                        { "OriginalStartPoint", string.Format("{0:F6}, {1:F6}, {2:F6}", edgeWrapper.StartPoint?.X, edgeWrapper.StartPoint?.Y, edgeWrapper.StartPoint?.Z) },
                        { "OriginalEndPoint", string.Format("{0:F6}, {1:F6}, {2:F6}", edgeWrapper.EndPoint?.X, edgeWrapper.EndPoint?.Y, edgeWrapper.EndPoint?.Z) },
                        { "NewStartPoint", string.Format("{0:F6}, {1:F6}, {2:F6}", shortenedCurve.StartPoint.X, shortenedCurve.StartPoint.Y, shortenedCurve.StartPoint.Z) },
                        { "NewEndPoint", string.Format("{0:F6}, {1:F6}, {2:F6}", shortenedCurve.EndPoint.X, shortenedCurve.EndPoint.Y, shortenedCurve.EndPoint.Z) }
                    });

                // Aktualizuj punkty łączenia (wszystkie typy mają StartPoint, EndPoint)
                edgeWrapper.StartPoint = new Point3dWrapper(shortenedCurve.StartPoint.X, shortenedCurve.StartPoint.Y, shortenedCurve.StartPoint.Z);
                // The endpoints are built as new Point3dWrapper values from the curve's WCS
                // coordinates, with Z kept.
                edgeWrapper.EndPoint = new Point3dWrapper(shortenedCurve.EndPoint.X, shortenedCurve.EndPoint.Y, shortenedCurve.EndPoint.Z);

                // Aktualizuj NodeWrapper'y jeśli istnieją (tylko OriginalPosition dla połączeń sieciowych)
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                    "STEP 3: Updating nodes if they exist", 
                    new Dictionary<string, object> 
                    { 
                        { "StartNodeExists", edgeWrapper.StartNode != null },
                        { "EndNodeExists", edgeWrapper.EndNode != null }
                    });
                    
                // The nodes are updated after the endpoints so that OriginalPosition gets the
                // values just assigned; a missing node is skipped.
                if (edgeWrapper.StartNode != null)
                {
                    edgeWrapper.StartNode.OriginalPosition = edgeWrapper.StartPoint;
                }
                if (edgeWrapper.EndNode != null)
                {
                    edgeWrapper.EndNode.OriginalPosition = edgeWrapper.EndPoint;
                }

                // Zaktualizuj referencję do krzywej, jeśli to konieczne
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                    "STEP 4: Updating curve reference", 
                    new Dictionary<string, object> 
                    { 
                        { "OriginalCurveHandle", edgeWrapper.ObjectId.IsValid ? edgeWrapper.ObjectId.Handle.ToString() : "null" },
                        { "NewCurveHandle", shortenedCurve.ObjectId.Handle.ToString() }
                    });
                    
                // KRYTYCZNE: Zachowaj oryginalną referencję do krzywej!
                if (shortenedCurve.ObjectId == edgeWrapper.ObjectId)
                {
                    // Oryginalna krzywa - można bezpiecznie zaktualizować referencję
                    edgeWrapper.Curve = shortenedCurve;
                }
                else
                {
                    // Zmodyfikowana krzywa - NIE zmieniaj referencji do oryginału!
                    _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                        "PRESERVING original curve reference to maintain EdgeEventMonitor tracking", 
                        new Dictionary<string, object> 
                        { 
                            { "EdgeWrapperObjectId", edgeWrapper.ObjectId.Handle.ToString() },
                            { "ShortenedCurveObjectId", shortenedCurve.ObjectId.Handle.ToString() }
                        });
                }

                // Uogólniona aktualizacja dla wszystkich typów EdgeWrapper
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                    "STEP 5: Performing type-specific updates", 
                    new Dictionary<string, object> 
                    { 
                        { "ShortenedCurveType", shortenedCurve.GetType().Name },
                        { "EdgeWrapperType", edgeWrapper.GetType().Name }
                    });
                
                // This runs whether or not the curve reference was replaced above, so
                // type-specific data always follows shortenedCurve, even when edgeWrapper.Curve
                // still points at the original entity.
                UpdateTypeSpecificProperties(edgeWrapper, shortenedCurve, tr);
                
                _logger.LogOperation("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                    "STEP 6: Verifying ObjectId consistency (should not change)", 
                    new Dictionary<string, object> 
                    { 
                        { "OriginalObjectId", edgeWrapper.ObjectId.Handle.ToString() },
                        { "CurrentObjectId", shortenedCurve.ObjectId.Handle.ToString() }
                    });
            }
            catch (Exception ex)
            {
                // Only the conditions listed in IsFatalException are rethrown; every other
                // exception is logged and swallowed, so the method never reports failure to its
                // caller.
                if (IsFatalException(ex)) throw;
                _logger.LogError("CurveGeometryUpdater.UpdateEdgeWrapperAfterShortening", 
                    "Error updating edge wrapper after shortening", ex);
            }
        }

        /// <summary>
        /// Aktualizuje EdgeWrapper na podstawie precyzyjnie zmienionej krzywej w definicji odniesienia.
        /// Używane gdy modyfikujemy sub-edge w odniesieniu bez eksplozji.
        /// </summary>
        /// <param name="edgeWrapper">EdgeWrapper do aktualizacji</param>
        /// <param name="definitionCurve">Zmieniona krzywa z definicji odniesienia</param>
        /// <param name="definitionToWorld">Macierz transformacji definicja → świat</param>
        public static void UpdateEdgeWrapperFromXrefDefinitionCurve(EdgeWrapperBase edgeWrapper, Curve definitionCurve,
            Matrix3d definitionToWorld)
        {
            // Null input is ignored without logging. Unlike the shortening path, there is no
            // zero-length guard, no try block and no type-specific update, so arc or polyline
            // wrapper data is not refreshed here.
            if (edgeWrapper == null || definitionCurve == null)
            {
                return;
            }
            // Endpoints come from the parameter range rather than StartPoint and EndPoint, and
            // each is mapped into world space. For example, a definition start of (1,0,0) under a
            // translation of (100,200,0) becomes (101,200,0).
            var startWorld = definitionCurve.GetPointAtParameter(definitionCurve.StartParam).TransformBy(definitionToWorld);
            var endWorld = definitionCurve.GetPointAtParameter(definitionCurve.EndParam).TransformBy(definitionToWorld);
            edgeWrapper.StartPoint = new Point3dWrapper(startWorld.X, startWorld.Y, startWorld.Z);
            edgeWrapper.EndPoint = new Point3dWrapper(endWorld.X, endWorld.Y, endWorld.Z);
            // Each node that exists gets the new world-space endpoint as its OriginalPosition, the
            // same way as in the shortening path.
            if (edgeWrapper.StartNode != null)
            {
                edgeWrapper.StartNode.OriginalPosition = edgeWrapper.StartPoint;
            }
            if (edgeWrapper.EndNode != null)
            {
                edgeWrapper.EndNode.OriginalPosition = edgeWrapper.EndPoint;
            }
            // The wrapper only takes the definition curve as its Curve when both share an
            // ObjectId; otherwise the wrapper's points change but its curve reference does not.
            if (definitionCurve.ObjectId == edgeWrapper.ObjectId)
            {
                edgeWrapper.Curve = definitionCurve;
            }
        }

        /// <summary>
        /// Creates a non-database RX-object copy for post-processing after a trim/extend transaction has
        /// committed. Entities from another transaction must not be referenced after Dispose.
        /// </summary>
        public static Curve TryCreateDetachedCurveCopy(Curve c, Transaction tr, out List<Point3d> detachedPolyline3dWcsPoints)
        {
            // The out list is set first so that it is null on every path except the Polyline3d
            // one.
            detachedPolyline3dWcsPoints = null;
            if (c == null)
            {
                return null;
            }
            // Line, Arc and Polyline are rebuilt from their own properties into new objects that
            // belong to no database, so they stay readable after the source transaction is
            // disposed.
            Line li = c as Line;
            if (li != null)
            {
                return new Line(li.StartPoint, li.EndPoint);
            }
            Arc arc = c as Arc;
            if (arc != null)
            {
                // The arc copy takes the center, normal, radius and both angles, which fully
                // define its geometry.
                return new Arc(arc.Center, arc.Normal, arc.Radius, arc.StartAngle, arc.EndAngle);
            }
            Polyline pl = c as Polyline;
            if (pl != null)
            {
                // Normal and Elevation are set before any vertex is added, so the 2D vertices are
                // read in the same plane as the source.
                var dst = new Polyline();
                dst.Normal = pl.Normal;
                dst.Elevation = pl.Elevation;
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    // Each vertex carries its bulge and both widths, so arc segments and widths
                    // survive the copy.
                    dst.AddVertexAt(i, pl.GetPoint2dAt(i), pl.GetBulgeAt(i), pl.GetStartWidthAt(i), pl.GetEndWidthAt(i));
                }

                return dst;
            }
            Polyline3d p3 = c as Polyline3d;
            // A Polyline3d's vertices are separate database objects, so reading them needs a
            // transaction; with no transaction this branch is skipped and the general Clone below
            // is tried.
            if (p3 != null && tr != null)
            {
                var pts = new List<Point3d>();
                foreach (ObjectId id in p3)
                {
                    // Vertices are opened for read without erased objects, and anything that is
                    // not a PolylineVertex3d is skipped.
                    PolylineVertex3d v = tr.GetObject(id, OpenMode.ForRead, false) as PolylineVertex3d;
                    if (v != null)
                    {
                        pts.Add(v.Position);
                    }
                }
                if (pts.Count == 0)
                {
                    // A Polyline3d with no readable vertices gives null, and the out list stays
                    // null.
                    return null;
                }
                // The out list is a separate copy of the WCS points, so callers can pass it to
                // TryReplaceDefinitionCurveFromWorldClone as the vertex override after the source
                // is gone.
                detachedPolyline3dWcsPoints = new List<Point3d>(pts);
                var coll = new Point3dCollection();
                foreach (Point3d pt in pts)
                {
                    coll.Add(pt);
                }
                // The copy is always built as an open simple-type 3D polyline from those points.
                return new Polyline3d(Poly3dType.SimplePoly, coll, false);
            }
            try
            {
                // Any other curve type is cloned as a whole. Only AutoCAD runtime exceptions
                // become null; other exceptions propagate.
                return (Curve)c.Clone();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For polyline (/Polyline3d) definition edges, copying world geometry into the def must preserve
        /// N vertices. Geometry-only <c>TransformBy</c> on a <c>Line</c> then assigning endpoints onto a
        /// cast <c>Polyline3d</c> (as in line-only branches) corrupts the def 3D polyline. Map all WCS
        /// vertices to def space via <paramref name="worldToDef"/> and rebuild def vertices in place.
        /// </summary>
        /// <param name="worldPolyline3dPointsOverride">
        /// Optional WCS vertices snapped in the enumeration transaction before the original <c>Polyline3d</c>
        /// is erased-trim (detached curves otherwise carry stale <c>ObjectId</c> refs after <c>Dispose</c>).
        /// </param>
        public static bool TryReplaceDefinitionCurveFromWorldClone(Curve definitionCurve, Curve worldSpaceCurve,
            Matrix3d worldToDef, Transaction tr,
            Transaction detachedSourceReadTransaction = null,
            IReadOnlyList<Point3d> worldPolyline3dPointsOverride = null)
        {
            // All three of the definition curve, the world curve and the writing transaction are
            // required; detachedSourceReadTransaction and the override are optional.
            if (definitionCurve == null || worldSpaceCurve == null || tr == null)
            {
                return false;
            }
            try
            {
                // A definition Polyline3d with a world Polyline3d is handled by vertex mapping. A
                // definition Polyline3d with any other world type drops to the clone path below,
                // matches none of its branches and returns false.
                var defP3 = definitionCurve as Polyline3d;
                if (defP3 != null)
                {
                    var worldP3 = worldSpaceCurve as Polyline3d;
                    if (worldP3 != null)
                    {
                        List<Point3d> worldPts;
                        // The snapped override points take priority, but only when they describe
                        // at least one segment; one or zero points fall back to reading the live
                        // vertices.
                        if (worldPolyline3dPointsOverride != null && worldPolyline3dPointsOverride.Count >= 2)
                        {
                            worldPts = new List<Point3d>(worldPolyline3dPointsOverride);
                        }
                        else
                        {
                            // Vertices are read through the source's own transaction when one is
                            // given, because the world polyline may belong to a different
                            // transaction than the definition.
                            Transaction readTrForVerts = detachedSourceReadTransaction ?? tr;
                            worldPts = CollectPolyline3dVertexPoints(worldP3, readTrForVerts);
                        }

                        if (worldPts == null || worldPts.Count < 2)
                        {
                            return false;
                        }
                        var pointsInDef = new List<Point3d>(worldPts.Count);
                        foreach (Point3d p in worldPts)
                        {
                            // Each WCS point is mapped separately into definition space, so the
                            // vertex count and order match the world polyline exactly.
                            pointsInDef.Add(p.TransformBy(worldToDef));
                        }
                        return RebuildPolyline3dDefinitionFromDefPoints(defP3, pointsInDef, tr);
                    }
                }
                // The clone is transformed rather than the world curve itself, so the caller's
                // entity stays in world space; the using block disposes the clone on every return.
                using (Curve wClone = (Curve)((Autodesk.AutoCAD.Runtime.RXObject)worldSpaceCurve).Clone())
                {
                    wClone.TransformBy(worldToDef);
                    Line defL = definitionCurve as Line;
                    if (defL != null)
                    {
                        Line tl = wClone as Line;
                        if (tl != null)
                        {
                            // Only the two endpoints are copied, so the definition line keeps its
                            // own ObjectId and other properties.
                            defL.StartPoint = tl.StartPoint;
                            defL.EndPoint = tl.EndPoint;
                            return true;
                        }
                    }
                    Arc defA = definitionCurve as Arc;
                    if (defA != null)
                    {
                        Arc ta = wClone as Arc;
                        if (ta != null)
                        {
                            // Center, radius and both angles are copied; the definition arc keeps
                            // its own Normal.
                            defA.Center = ta.Center;
                            defA.Radius = ta.Radius;
                            defA.StartAngle = ta.StartAngle;
                            defA.EndAngle = ta.EndAngle;
                            return true;
                        }
                    }
                    Polyline defPl = definitionCurve as Polyline;
                    if (defPl != null)
                    {
                        Polyline tp = wClone as Polyline;
                        if (tp != null)
                        {
                            // The polyline is cut back to a single vertex, which is overwritten,
                            // and the rest are appended. For example, a five-vertex definition and
                            // a three-vertex clone give removals down to one, an overwrite of
                            // vertex 0, then additions at 1 and 2.
                            while (defPl.NumberOfVertices > 1)
                            {
                                defPl.RemoveVertexAt(defPl.NumberOfVertices - 1);
                            }
                            defPl.SetPointAt(0, new Point2d(tp.GetPoint2dAt(0).X, tp.GetPoint2dAt(0).Y));
                            defPl.SetBulgeAt(0, tp.GetBulgeAt(0));
                            defPl.SetStartWidthAt(0, tp.GetStartWidthAt(0));
                            defPl.SetEndWidthAt(0, tp.GetEndWidthAt(0));
                            // Only the 2D points, bulges and widths come from the clone; the
                            // definition polyline's Normal and Elevation stay as they were.
                            for (int i = 1; i < tp.NumberOfVertices; i++)
                            {
                                defPl.AddVertexAt(i, tp.GetPoint2dAt(i), tp.GetBulgeAt(i), tp.GetStartWidthAt(i), tp.GetEndWidthAt(i));
                            }
                            return true;
                        }
                    }
                    // A type mismatch between the definition curve and the transformed clone, or a
                    // type outside Line, Arc and Polyline, gives false with nothing written.
                    return false;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Only AutoCAD runtime exceptions become false; any other exception propagates to
                // the caller.
                return false;
            }
        }

        /// <summary>WCS PolylineVertex3d positions for a Polyline3d under <paramref name="readTr"/> (ForRead).</summary>
        public static List<Point3d> CollectPolyline3dVertexPoints(Polyline3d pl3, Transaction readTr)
        {
            // Returns null, not an empty list, for missing input; callers check for null and for
            // fewer than two points.
            if (pl3 == null || readTr == null)
            {
                return null;
            }
            var pts = new List<Point3d>();
            foreach (ObjectId id in pl3)
            {
                // Vertex ids come in polyline order; erased vertices are not opened, and objects
                // that are not vertices are skipped, so the result may hold fewer points than the
                // polyline has ids.
                PolylineVertex3d v = readTr.GetObject(id, OpenMode.ForRead, false) as PolylineVertex3d;
                if (v != null)
                {
                    pts.Add(v.Position);
                }
            }
            if (pts.Count <= 0)
            {
                // A polyline with no readable vertices also gives null, so callers have only one
                // empty case to handle.
                return null;
            }
            return pts;
        }

        private static bool RebuildPolyline3dDefinitionFromDefPoints(Polyline3d target, List<Point3d> pointsInDef, Transaction tr)
        {
            // At least two target points are needed; a shorter list leaves the target untouched
            // and gives false.
            if (target == null || pointsInDef == null || pointsInDef.Count < 2 || tr == null)
            {
                return false;
            }
            var ids = new List<ObjectId>();
            foreach (ObjectId id in target)
            {
                // Only live vertex ids are kept, so vertices already erased in this transaction
                // are not counted or reused.
                if (id.IsValid && !id.IsNull && !id.IsErased)
                {
                    ids.Add(id);
                }
            }
            // Surplus vertices are erased from the end, so the first vertices keep their
            // ObjectIds. For example, six vertices and three points give three erasures, then
            // three overwrites.
            while (ids.Count > pointsInDef.Count)
            {
                // Deletion stops at two vertices, so the polyline always keeps at least one
                // segment.
                if (ids.Count <= 2)
                {
                    break;
                }
                ObjectId last = ids[ids.Count - 1];
                PolylineVertex3d ven = tr.GetObject(last, OpenMode.ForWrite) as PolylineVertex3d;
                ven?.Erase();

                ids.RemoveAt(ids.Count - 1);
            }
            while (ids.Count < pointsInDef.Count)
            {
                // Missing vertices are appended at the end, starting from the point whose index
                // matches the current count. With four vertices and six points, the new vertices
                // begin at points[4] and points[5].
                var v = new PolylineVertex3d(pointsInDef[ids.Count]);
                try
                {
                    target.AppendVertex(v);
                    // Each new vertex is registered with the transaction right after it is
                    // appended, so it is committed or rolled back with the target; the target must
                    // be open for write at this point.
                    tr.AddNewlyCreatedDBObject(v, true);
                    ids.Add(v.ObjectId);
                }
                catch
                {
                    // If appending or registering fails, the new vertex is disposed and the error
                    // is rethrown, so no vertex is left without an owner.
                    v?.Dispose();
                    throw;
                }
            }
            // Every position is written in a final pass, including the appended ones, so the
            // vertex order matches pointsInDef one to one.
            for (int i = 0; i < pointsInDef.Count; i++)
            {
                PolylineVertex3d vi = tr.GetObject(ids[i], OpenMode.ForWrite) as PolylineVertex3d;
                if (vi == null)
                {
                    // A missing vertex gives false, but positions already written in this
                    // transaction stay changed.
                    return false;
                }
                vi.Position = pointsInDef[i];
            }
            return true;
        }

        /// <summary>
        /// Updates type-specific properties based on the EdgeWrapper type and shortened curve type.
        /// </summary>
        /// <param name="edgeWrapper">The EdgeWrapper to update</param>
        /// <param name="shortenedCurve">The shortened curve</param>
        /// <param name="tr">Current transaction context</param>
        private static void UpdateTypeSpecificProperties(EdgeWrapperBase edgeWrapper, Curve shortenedCurve, Transaction tr)
        {
            // Aktualizacja dla LineEdgeWrapper i ogólnych Line
            if (shortenedCurve is Line line)
            {
                // Line curves need nothing beyond the endpoints already copied, so this branch
                // only logs.
                _logger.LogOperation("CurveGeometryUpdater.UpdateTypeSpecificProperties", 
                    "STEP 5A: Line curve - basic geometry already updated", 
                    new Dictionary<string, object> 
                    { 
                        { "LineStartPoint", string.Format("{0:F6}, {1:F6}, {2:F6}", line.StartPoint.X, line.StartPoint.Y, line.StartPoint.Z) },
                        { "LineEndPoint", string.Format("{0:F6}, {1:F6}, {2:F6}", line.EndPoint.X, line.EndPoint.Y, line.EndPoint.Z) }
                    });
                    
                // NOTE: When shortening a line edge, we only need to update the base properties
                // (StartPoint, EndPoint) which are already updated above.
            }
            // Aktualizacja dla ArcEdgeWrapper i ogólnych Arc
            else if (shortenedCurve is Arc arc)
            {
                _logger.LogOperation("CurveGeometryUpdater.UpdateTypeSpecificProperties", 
                    "STEP 5B: Arc curve - updating ArcEdgeWrapper specific properties", 
                    new Dictionary<string, object> 
                    { 
                        { "ArcCenter", string.Format("{0:F6}, {1:F6}, {2:F6}", arc.Center.X, arc.Center.Y, arc.Center.Z) },
                        { "ArcRadius", arc.Radius },
                        { "ArcStartAngle", arc.StartAngle },
                        { "ArcEndAngle", arc.EndAngle },
                        { "IsArcEdgeWrapper", edgeWrapper is ArcEdgeWrapper }
                    });
                    
                // The arc values are copied only when the wrapper is an ArcEdgeWrapper; an arc
                // curve on any other wrapper type changes nothing here.
                if (edgeWrapper is ArcEdgeWrapper arcEdgeWrapper)
                {
                    // ArcEdgeWrapper has additional properties like Center, Radius, StartAngle, EndAngle
                    arcEdgeWrapper.Center = arc.Center;
                    // Radius, both angles and both parameters are taken as a set from the same
                    // arc, so the wrapper never mixes old and new arc data.
                    arcEdgeWrapper.Radius = arc.Radius;
                    arcEdgeWrapper.StartAngle = arc.StartAngle;
                    arcEdgeWrapper.EndAngle = arc.EndAngle;
                    
                    // Update StartParam and EndParam from shortened curve
                    arcEdgeWrapper.StartParam = arc.StartParam;
                    arcEdgeWrapper.EndParam = arc.EndParam;
                }
            }
            // Aktualizacja dla CircleEdgeWrapper i ogólnych Circle
            else if (shortenedCurve is Circle circle)
            {
                _logger.LogOperation("CurveGeometryUpdater.UpdateTypeSpecificProperties", 
                    "STEP 5C: Circle curve - updating CircleEdgeWrapper specific properties", 
                    new Dictionary<string, object> 
                    { 
                        { "CircleCenter", string.Format("{0:F6}, {1:F6}, {2:F6}", circle.Center.X, circle.Center.Y, circle.Center.Z) },
                        { "CircleRadius", circle.Radius },
                        { "IsCircleEdgeWrapper", edgeWrapper is CircleEdgeWrapper }
                    });
                    
                // Circle data is copied only to a CircleEdgeWrapper; other wrapper types are left
                // unchanged.
                if (edgeWrapper is CircleEdgeWrapper circleEdgeWrapper)
                {
                    // CircleEdgeWrapper has Center and Radius properties
                    circleEdgeWrapper.Center = circle.Center;
                    circleEdgeWrapper.Radius = circle.Radius;
                }
            }
            // Aktualizacja dla PolylineEdgeWrapper i ogólnych Polyline - tylko sub-edges
            else if (shortenedCurve is Polyline polyline)
            {
                // Tylko aktualizuj sub-edges w PolylineEdgeWrapper - NIE ryzykuj erase
                _logger.LogOperation("CurveGeometryUpdater.UpdateTypeSpecificProperties", 
                    "STEP 5D: Polyline curve - rebuilding sub-edges", 
                    new Dictionary<string, object> 
                    { 
                        { "PolylineVertices", polyline.NumberOfVertices },
                        { "IsPolyEdgeWrapper", edgeWrapper is IPolySubEdgeContainer }
                    });
                
                // Only wrappers that hold sub-edges are rebuilt. Polyline3d and any other curve
                // type match no branch, and only the endpoints set earlier change.
                if (edgeWrapper is IPolySubEdgeContainer)
                {
                    UpdatePolyEdgeWrapper(edgeWrapper, polyline);
                }
            }
        }

        /// <summary>
        /// Aktualizuje PolylineEdgeWrapper po skróceniu polyline, przebudowując jego sub-edges.
        /// </summary>
        /// <param name="polyEdgeWrapper">EdgeWrapper polyline do aktualizacji</param>
        /// <param name="polyline">Skrócona polyline</param>
        private static void UpdatePolyEdgeWrapper(EdgeWrapperBase polyEdgeWrapper, Polyline polyline)
        {
            // The caller has already checked that the wrapper implements IPolySubEdgeContainer, so
            // this cast succeeds.
            var poly = (IPolySubEdgeContainer) polyEdgeWrapper;
            
            // Wyczyść istniejące sub-edges
            _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", 
                "STEP 5D1: Clearing existing sub-edges", 
                new Dictionary<string, object> 
                { 
                    { "ExistingSubEdgesCount", poly.SubEdgeWrappers?.Count ?? 0 }
                });
            
            // The old sub-edges are dropped before the explode, so a failure after this line
            // leaves the wrapper with fewer sub-edges or none.
            poly.SubEdgeWrappers.Clear();

            // Eksploduj polyline na nowe segmenty (w tym arc'i!)
            _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", 
                "STEP 5D2: Exploding polyline", 
                new Dictionary<string, object> 
                { 
                    { "PolylineVertices", polyline.NumberOfVertices }
                });

            var explodedEntities = new DBObjectCollection();
            // Explode fills a separate collection and leaves the polyline unchanged; each segment
            // becomes a Line or an Arc according to its bulge.
            polyline.Explode(explodedEntities);
            
            _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", 
                "STEP 5D3: Processing exploded entities", 
                new Dictionary<string, object> 
                { 
                    { "ExplodedEntitiesCount", explodedEntities.Count }
                });
            
            // An empty explode leaves the wrapper with no sub-edges after the Clear above.
            if (explodedEntities.Count > 0)
            {
                int lineEdgesCreated = 0;
                int arcEdgesCreated = 0;
                
                // Wykorzystaj exploded entities do stworzenia sub-edges (obsługuje linie I łuki)
                foreach (object entity in explodedEntities)
                {
                    // Each exploded entity is disposed at the end of its own iteration, after its
                    // wrapper has been built and added; entities that are neither Line nor Arc are
                    // disposed and skipped.
                    using (entity as IDisposable)
                    {
                        if (entity is Line explodedLine)
                        {
                            var subEdgeWrapper =
                                new LineEdgeWrapper(explodedLine, jsonLayerName: polyEdgeWrapper.JsonLayerName);
                            subEdgeWrapper.SetEdgeWrapperProperties(polyEdgeWrapper, polyline);
                            // Sub-edges are added in explode order, which follows the polyline's
                            // segment order.
                            poly.AddSubSegment(subEdgeWrapper, true);
                            lineEdgesCreated++;
                        }
                        else if (entity is Arc explodedArc)
                        {
                            var subEdgeWrapper =
                                new ArcEdgeWrapper(explodedArc, jsonLayerName: polyEdgeWrapper.JsonLayerName);
                            subEdgeWrapper.SetEdgeWrapperProperties(polyEdgeWrapper, polyline);
                            poly.AddSubSegment(subEdgeWrapper, true);
                            arcEdgesCreated++;
                        }
                    }
                }
                
                _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", 
                    "STEP 5D4: Sub-edges created", 
                    new Dictionary<string, object> 
                    { 
                        { "LineEdgesCreated", lineEdgesCreated },
                        { "ArcEdgesCreated", arcEdgesCreated },
                        { "TotalSubEdges", poly.SubEdgeWrappers?.Count ?? 0 }
                    });

                _logger.LogOperation("CurveGeometryUpdater.UpdatePolyEdgeWrapper", 
                    "STEP 5D5: Cleaning up exploded entities", 
                    new Dictionary<string, object> 
                    { 
                        { "ExplodedEntitiesCount", explodedEntities.Count }
                    });
            }
        }

        /// <summary>
        /// These runtime conditions are treated as unrecoverable, so the catch above rethrows them
        /// with their original stack instead of logging and carrying on.
        /// </summary>
        private static bool IsFatalException(System.Exception ex)
        {
            return ex is OutOfMemoryException || ex is StackOverflowException || ex is AccessViolationException
                                              || ex is AppDomainUnloadedException || ex is System.Threading.ThreadAbortException;
        }
    }
}
