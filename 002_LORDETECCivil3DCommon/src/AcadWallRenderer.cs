/*
 * Draws wall geometry into the active drawing inside one transaction that Begin opens and that
 * Commit or Rollback finishes. Each RenderWall call builds a new block. The block holds a closed
 * 3D polyline through the wall's deduplicated points. For each vertex the domain allows, it also
 * holds a leader line, a small circle and an MText label, placed by a four-slot offset cycle and
 * nudged off positions already used. The block is inserted once at the origin in model space, and
 * its reference id is recorded under the wall name in GradingStateManager.WallLabels.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Commands.Production;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Contracts;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;

namespace LORDETEC.Civil3D.Common
{
    public class AcadWallRenderer : IAcadWallRenderer
    {
        /// <summary>
        /// Open between Begin and Commit or Rollback; set to null by DisposeOpenTransaction, after
        /// which Commit and Rollback return at once.
        /// </summary>
        private Transaction _tr;
        private BlockTableRecord _ms;
        private Database _db;
        /// <summary>
        /// XY keys, rounded to three decimals, of every label location handed out since Begin, so
        /// labels of different walls avoid each other; only Begin resets it.
        /// </summary>
        private HashSet<string> _occupiedLabelPositions;

        /// <summary>
        /// Must run before RenderWall: it opens the transaction and write-mode model space that
        /// every later call uses, and empties the shared label positions.
        /// </summary>
        public void Begin(string name)
        {
            var doc = DocumentManager.ActiveDocument;
            _db = doc.Database;
            _tr = _db.TransactionManager.StartTransaction();
            var bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForWrite);
            _ms = (BlockTableRecord)_tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            _occupiedLabelPositions = new HashSet<string>();
        }

        public void RenderWall(List<List<double>> points, string wallType, double bow, double tow, string name, WallLabelDomain domain, WallLabelTypes labelTypes = WallLabelTypes.All)
        {
            if (points == null || points.Count == 0) return;
            if (!domain.ShouldRenderWall(wallType, labelTypes)) return;

            // Both are per call: seenVerts drops repeated points, and pointIndexZ counts how many
            // labelled vertices share one XY.
            var seenVerts = new HashSet<string>();
            var pointIndexZ = new Dictionary<string, int>();

            BlockTable bt = (BlockTable)_tr.GetObject(_ms.Database.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord wallBlock = new BlockTableRecord();
            // The GUID suffix gives each wall a distinct block name, so walls passed the same name
            // never clash in the block table.
            wallBlock.Name = "WALL_BLOCK_" + Guid.NewGuid();
            bt.Add(wallBlock);
            _tr.AddNewlyCreatedDBObject(wallBlock, true);

            // Created closed and empty; vertices are appended in the loop only after the polyline
            // is in the block and the transaction.
            Polyline3d polyline = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(), true);

            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, domain.GetWallColorIndex(wallType));

            wallBlock.AppendEntity(polyline);
            _tr.AddNewlyCreatedDBObject(polyline, true);

            var labelColor = domain.GetLabelColorIndex(wallType);

            foreach (var p in points)
            {
                // Points equal to three decimals share a key, so only the first is kept; for
                // example (1.0001, 2, 3) and (1.0004, 2, 3) both give "1|2|3".
                var key = $"{p[0]:0.###}|{p[1]:0.###}|{p[2]:0.###}";

                if (!seenVerts.Add(key)) continue;

                var classification = domain.GetPointClassification(p[2], bow, tow);
                var loc = new Point3d(p[0], p[1], p[2]);

                var vertex = new PolylineVertex3d(loc);
                // The vertex is added before the label filters below, so a point whose label is
                // suppressed still shapes the polyline.
                polyline.AppendVertex(vertex);
                _tr.AddNewlyCreatedDBObject(vertex, true);

                if (classification == "BOW" && !domain.ShouldRenderBow(wallType, labelTypes)) continue;
                if (classification == "TOW" && !domain.ShouldRenderTow(wallType, labelTypes)) continue;
                if (classification == "MID" && !domain.ShouldRenderMid(wallType, labelTypes)) continue;

                // Cross-wall pair XY key (z-independent); 4-slot label cycle per pair
                var pairKey = $"{p[0]:0.###}|{p[1]:0.###}";
                if (!pointIndexZ.ContainsKey(pairKey)) pointIndexZ[pairKey] = 0;
                // Example: three labelled vertices at XY (10, 20) with different Z get slots 0, 1
                // and 2; a fifth one would wrap back to slot 0.
                int slot = pointIndexZ[pairKey] % 4;
                pointIndexZ[pairKey]++;

                var (dx, dy) = domain.GetOffset(slot);

                // Every label sits at tow plus the clearance, not at the vertex height, so the
                // leader runs from the vertex to that common level.
                var labelLoc = new Point3d(p[0] + dx, p[1] + dy, tow + WallLabelDomain.VerticalClearance);
                // 3.0 is the base step by which GetFreeLabelLocation moves a candidate whose XY is
                // already taken.
                labelLoc = GetFreeLabelLocation(labelLoc, 3.0);

                var line = new Line(loc, labelLoc)
                {
                    Color = Color.FromColorIndex(ColorMethod.ByAci, labelColor)
                };
                wallBlock.AppendEntity(line);
                _tr.AddNewlyCreatedDBObject(line, true);

                var circ = new Circle(loc, Vector3d.ZAxis, WallLabelDomain.LeaderCircleRadius)
                {
                    Color = Color.FromColorIndex(ColorMethod.ByAci, labelColor)
                };
                wallBlock.AppendEntity(circ);
                _tr.AddNewlyCreatedDBObject(circ, true);

                var label = new MText
                {
                    Contents = domain.BuildLabelText(classification, p[2], wallType, labelTypes),
                    TextHeight = WallLabelDomain.TextHeight,
                    Location = labelLoc,
                    Attachment = MapAttachment(domain.GetAttachment(slot)),
                    Color = Color.FromColorIndex(ColorMethod.ByAci, labelColor)
                };
                wallBlock.AppendEntity(label);
                _tr.AddNewlyCreatedDBObject(label, true);
            }

            // Inserted at the origin, so the block's coordinates equal world coordinates.
            var reference = new BlockReference(Point3d.Origin, wallBlock.ObjectId)
            {
                Color = Color.FromColorIndex(ColorMethod.ByBlock, 256)
            };
            _ms.AppendEntity(reference);
            _tr.AddNewlyCreatedDBObject(reference, true);

            // Walls that share a name accumulate their references under one entry.
            if (!GradingStateManager.WallLabels.ContainsKey(name))
                GradingStateManager.WallLabels[name] = new List<ObjectId>();
            GradingStateManager.WallLabels[name].Add(reference.ObjectId);
        }

        /// <summary>
        /// Moves away from an occupied XY with ever larger steps until a free key turns up, then
        /// claims it and keeps Z. With offset 3 the candidate moves by (-3, +3), then (+6, -6),
        /// then (-9, -9), then (+12, +12), each step measured from the previous position.
        /// </summary>
        private Point3d GetFreeLabelLocation(Point3d candidate, double offset)
        {
            var key = $"{candidate.X:0.###}|{candidate.Y:0.###}";
            int attempts = 0;

            while (_occupiedLabelPositions.Contains(key))
            {
                attempts++;

                double dx = (attempts % 2 == 0 ? 1.0 : -1.0) * offset * attempts;
                double dy = (attempts % 4 < 2 ? 1.0 : -1.0) * offset * attempts;

                candidate = new Point3d(candidate.X + dx, candidate.Y + dy, candidate.Z);
                key = $"{candidate.X:0.###}|{candidate.Y:0.###}";
            }

            _occupiedLabelPositions.Add(key);
            return candidate;
        }

        /// <summary>
        /// Any value not listed falls back to BottomLeft.
        /// </summary>
        private AttachmentPoint MapAttachment(WallAttachment att)
        {
            switch (att)
            {
                case WallAttachment.BottomLeft: return AttachmentPoint.BottomLeft;
                case WallAttachment.BottomRight: return AttachmentPoint.BottomRight;
                case WallAttachment.TopLeft: return AttachmentPoint.TopLeft;
                case WallAttachment.TopRight: return AttachmentPoint.TopRight;
                default: return AttachmentPoint.BottomLeft;
            }
        }

        public void Commit()
        {
            if (_tr == null || _tr.IsDisposed)
                return;

            // The transaction is disposed and cleared even if Commit throws.
            try { _tr.Commit(); }
            finally { DisposeOpenTransaction(); }
        }

        public void Rollback()
        {
            if (_tr == null || _tr.IsDisposed)
                return;

            // Abort errors from an already disposed or invalid transaction are ignored so the
            // cleanup in finally still runs.
            try { _tr.Abort(); }
            catch (System.ObjectDisposedException) { }
            catch (System.InvalidOperationException) { }
            finally { DisposeOpenTransaction(); }
        }

        private void DisposeOpenTransaction()
        {
            if (_tr == null) return;
            if (!_tr.IsDisposed)
            {
                try { _tr.Dispose(); }
                catch (System.ObjectDisposedException) { }
                catch (System.InvalidOperationException) { }
            }
            _tr = null;
        }
    }
}
