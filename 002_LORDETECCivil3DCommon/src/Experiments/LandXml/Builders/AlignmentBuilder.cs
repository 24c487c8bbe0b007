using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Common.Experiments.LandXml.Builders
{
    /// <summary>
    /// Creates a road's alignment from the export's horizontal geometry, one fixed entity per element,
    /// each attached after the one before. Returns ObjectId.Null when the road has no geometry or the
    /// alignment can't be made, so the importer skips the road.
    /// </summary>
    public static class AlignmentBuilder
    {
        public static ObjectId Build(CivilDocument civDoc, Database db, Transaction tr, RoadData road)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var geometry = road.Alignment?.CoordGeom;
            if (geometry == null || geometry.Count == 0)
            {
                ed.WriteMessage($"\n  [ERROR] No horizontal geometry for '{road.Name}'.");
                return ObjectId.Null;
            }

            try
            {
                // Siteless, on the current layer, with the drawing's default style and label set.
                var alignId = Alignment.Create(civDoc, road.Name, ObjectId.Null, db.Clayer, ObjectId.Null, ObjectId.Null);
                var alignment = (Alignment)tr.GetObject(alignId, OpenMode.ForWrite);

                foreach (var element in geometry)
                {
                    var start = ToPoint(element.Start);
                    var end = ToPoint(element.End);
                    int previous = alignment.Entities.LastEntity;
                    if (string.Equals(element.Type, "Curve", StringComparison.OrdinalIgnoreCase))
                    {
                        alignment.Entities.AddFixedCurve(previous, start, ArcMiddle(element, start, end), end);
                    }
                    else
                    {
                        // Spirals (and any other element) are kept as their chord.
                        if (!string.Equals(element.Type, "Line", StringComparison.OrdinalIgnoreCase))
                            ed.WriteMessage($"\n    [WARN] {element.Type} element replaced by its chord");
                        alignment.Entities.AddFixedLine(previous, start, end);
                    }
                }

                alignment.ReferencePointStation = road.Alignment.StaStart;
                ed.WriteMessage($"\n  ✓ Alignment '{road.Name}' created ({alignment.Entities.Count} elements, length {alignment.Length:F2})");
                return alignId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage($"\n  [ERROR] Alignment for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (InvalidOperationException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Alignment for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (ArgumentException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Alignment for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
        }

        private static Point3d ToPoint(double[] xy)
        {
            if (xy == null || xy.Length < 2)
                throw new ArgumentException("A geometry element is missing its start or end point.");
            return new Point3d(xy[0], xy[1], 0);
        }

        /// <summary>
        /// The point halfway along the arc from start to end about its center, turning clockwise for
        /// rot "cw" and counter-clockwise otherwise.
        /// </summary>
        private static Point3d ArcMiddle(RoadGeometryElement element, Point3d start, Point3d end)
        {
            var center = ToPoint(element.Center);
            double radius = center.DistanceTo(start);
            double a0 = Math.Atan2(start.Y - center.Y, start.X - center.X);
            double a1 = Math.Atan2(end.Y - center.Y, end.X - center.X);
            bool clockwise = string.Equals(element.Rot, "cw", StringComparison.OrdinalIgnoreCase);
            double sweep = clockwise ? a0 - a1 : a1 - a0;
            while (sweep <= 0) sweep += 2 * Math.PI;
            double mid = clockwise ? a0 - sweep / 2 : a0 + sweep / 2;
            return new Point3d(center.X + radius * Math.Cos(mid), center.Y + radius * Math.Sin(mid), 0);
        }
    }
}
