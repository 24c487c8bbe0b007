using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Common.Experiments.LandXml.Builders
{
    /// <summary>
    /// Creates the road's TIN surface from the export's points (those the faces use, where there are
    /// faces). The faces also give the mesh's outline:
    /// its outer ring becomes the surface's outer boundary and any inner ring (a hole in the mesh) a
    /// hide boundary, so the triangulation covers what the faces cover. Returns ObjectId.Null when
    /// the road has no surface data or the surface can't be made.
    /// </summary>
    public static class SurfaceBuilder
    {
        public static ObjectId Build(CivilDocument civDoc, Database db, Transaction tr, RoadData road)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var data = road.Surface;
            if (data == null || data.Points.Count < 3)
            {
                ed.WriteMessage($"\n  [WARN] No surface data for '{road.Name}' — surface skipped.");
                return ObjectId.Null;
            }

            string surfaceName = string.IsNullOrWhiteSpace(data.Name) ? $"{road.Name}_Surface" : data.Name;
            try
            {
                var points = data.Points.Select(ToPoint).ToList();
                var rings = OutlineRings(data.Faces, points.Count);
                // With faces, the TIN is made of the points they use; without, of every point.
                var used = data.Faces.Count > 0
                    ? data.Faces.SelectMany(f => f.Take(3)).Distinct().OrderBy(i => i).Select(i => points[i]).ToArray()
                    : points.ToArray();

                var surfaceId = TinSurface.Create(db, surfaceName);
                var surface = (TinSurface)tr.GetObject(surfaceId, OpenMode.ForWrite);
                surface.AddVertices(new Point3dCollection(used));

                // The ring of largest area is the outline; the others are holes.
                var outer = rings.OrderByDescending(r => Math.Abs(PlanArea(r, points))).FirstOrDefault();
                foreach (var ring in rings)
                {
                    var boundary = new Point3dCollection(ring.Select(i => points[i]).ToArray());
                    surface.BoundariesDefinition.AddBoundaries(boundary, 0.1,
                        ReferenceEquals(ring, outer) ? SurfaceBoundaryType.Outer : SurfaceBoundaryType.Hide, true);
                }

                surface.Rebuild();
                ed.WriteMessage($"\n  ✓ Surface '{surfaceName}' created ({used.Length} points, {data.Faces.Count} faces)");
                return surfaceId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage($"\n  [ERROR] Surface for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (InvalidOperationException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Surface for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (ArgumentException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Surface for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
        }

        private static Point3d ToPoint(double[] xyz)
        {
            if (xyz == null || xyz.Length < 3)
                throw new ArgumentException("A surface point needs x, y and z.");
            return new Point3d(xyz[0], xyz[1], xyz[2]);
        }

        /// <summary>
        /// Chains the mesh's border edges (edges of exactly one face) into rings of point indexes.
        /// </summary>
        private static List<List<int>> OutlineRings(List<int[]> faces, int pointCount)
        {
            var edgeUse = new Dictionary<(int, int), int>();
            var directed = new List<(int From, int To)>();
            foreach (var face in faces)
            {
                if (face == null || face.Length < 3 || face.Take(3).Any(i => i < 0 || i >= pointCount))
                    throw new ArgumentException("A surface face needs three valid point indexes.");
                for (int k = 0; k < 3; k++)
                {
                    int a = face[k], b = face[(k + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    edgeUse[key] = edgeUse.TryGetValue(key, out int n) ? n + 1 : 1;
                    directed.Add((a, b));
                }
            }

            var next = new Dictionary<int, int>();
            foreach (var (from, to) in directed)
            {
                var key = from < to ? (from, to) : (to, from);
                if (edgeUse[key] == 1) next[from] = to;
            }

            var rings = new List<List<int>>();
            var visited = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                if (visited.Contains(start)) continue;
                var ring = new List<int>();
                int current = start;
                while (visited.Add(current) && next.TryGetValue(current, out int following))
                {
                    ring.Add(current);
                    current = following;
                }
                if (ring.Count >= 3) rings.Add(ring);
            }
            return rings;
        }

        private static double PlanArea(List<int> ring, List<Point3d> points)
        {
            double twice = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = points[ring[i]];
                var b = points[ring[(i + 1) % ring.Count]];
                twice += a.X * b.Y - b.X * a.Y;
            }
            return twice / 2;
        }
    }
}
