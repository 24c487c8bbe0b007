// Stand-in helper for Civil 3D's TIN surfaces (the host's API), written for this project: a plain Bowyer-Watson triangulation.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    // Delaunay triangles over the points' XY, each point keeping its Z; triangles are index triples into Points.
    internal sealed class TinTriangulation
    {
        public List<Point3d> Points { get; } = new List<Point3d>();
        public List<int[]> Triangles { get; } = new List<int[]>();

        // Whether the surface's boundaries leave a plan point on the surface.
        public Func<double, double, bool> Shown { get; set; } = (x, y) => true;

        public static TinTriangulation Build(IEnumerable<Point3d> points)
        {
            var tin = new TinTriangulation();
            // One vertex per XY (within 1e-6); a later point replaces an earlier one's elevation.
            var index = new Dictionary<(long, long), int>();
            foreach (var p in points)
            {
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsNaN(p.Z) || double.IsInfinity(p.X) || double.IsInfinity(p.Y)) continue;
                var key = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));
                if (index.TryGetValue(key, out int at)) tin.Points[at] = p;
                else { index[key] = tin.Points.Count; tin.Points.Add(p); }
            }
            if (tin.Points.Count >= 3) tin.Triangulate();
            return tin;
        }

        private void Triangulate()
        {
            int n = Points.Count;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in Points)
            {
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
            }
            double span = Math.Max(Math.Max(maxX - minX, maxY - minY), 1.0) * 20;
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            // Working coordinates relative to the centre keep the circumcircle tests well conditioned.
            var xs = new double[n + 3];
            var ys = new double[n + 3];
            for (int i = 0; i < n; i++) { xs[i] = Points[i].X - cx; ys[i] = Points[i].Y - cy; }
            xs[n] = -span; ys[n] = -span;
            xs[n + 1] = span; ys[n + 1] = -span;
            xs[n + 2] = 0; ys[n + 2] = span;

            var tris = new List<Tri> { new Tri(n, n + 1, n + 2, xs, ys) };
            for (int i = 0; i < n; i++)
            {
                var bad = new List<Tri>();
                foreach (var t in tris)
                    if (t.InCircle(xs[i], ys[i])) bad.Add(t);
                // The hole's border: edges of bad triangles not shared by another bad triangle.
                var edges = new Dictionary<(int, int), int>();
                foreach (var t in bad)
                {
                    foreach (var (a, b) in t.Edges())
                    {
                        var key = a < b ? (a, b) : (b, a);
                        edges[key] = edges.TryGetValue(key, out int c) ? c + 1 : 1;
                    }
                }
                var badSet = new HashSet<Tri>(bad);
                tris.RemoveAll(badSet.Contains);
                foreach (var t in bad)
                    foreach (var (a, b) in t.Edges())
                        if (edges[a < b ? (a, b) : (b, a)] == 1) tris.Add(new Tri(a, b, i, xs, ys));
            }
            foreach (var t in tris)
            {
                if (t.A >= n || t.B >= n || t.C >= n) continue;
                double area = (xs[t.B] - xs[t.A]) * (ys[t.C] - ys[t.A]) - (xs[t.C] - xs[t.A]) * (ys[t.B] - ys[t.A]);
                if (Math.Abs(area) < 1e-12) continue;
                Triangles.Add(area > 0 ? new[] { t.A, t.B, t.C } : new[] { t.A, t.C, t.B });
            }
        }

        // Keeps only the triangles whose centroid passes the test.
        public void Clip(Func<double, double, bool> keep)
        {
            Triangles.RemoveAll(t =>
            {
                double x = (Points[t[0]].X + Points[t[1]].X + Points[t[2]].X) / 3;
                double y = (Points[t[0]].Y + Points[t[1]].Y + Points[t[2]].Y) / 3;
                return !keep(x, y);
            });
        }

        // The elevation of the triangle holding (x, y), interpolated on its plane; false when no triangle holds it.
        public bool TryElevationAt(double x, double y, out double z)
        {
            const double eps = 1e-9;
            foreach (var t in Triangles)
            {
                Point3d a = Points[t[0]], b = Points[t[1]], c = Points[t[2]];
                double d = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                if (Math.Abs(d) < 1e-15) continue;
                double l1 = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / d;
                double l2 = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / d;
                double l3 = 1 - l1 - l2;
                if (l1 < -eps || l2 < -eps || l3 < -eps) continue;
                z = l1 * a.Z + l2 * b.Z + l3 * c.Z;
                return true;
            }
            z = 0;
            return false;
        }

        public IEnumerable<int> UsedVertices()
        {
            var used = new HashSet<int>();
            foreach (var t in Triangles) { used.Add(t[0]); used.Add(t[1]); used.Add(t[2]); }
            return used;
        }

        private sealed class Tri
        {
            public readonly int A, B, C;
            private readonly double _ux, _uy, _r2;

            public Tri(int a, int b, int c, double[] xs, double[] ys)
            {
                A = a; B = b; C = c;
                double ax = xs[a], ay = ys[a], bx = xs[b], by = ys[b], cx = xs[c], cy = ys[c];
                double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
                if (Math.Abs(d) < 1e-18) { _ux = 0; _uy = 0; _r2 = double.MaxValue; return; }
                double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
                _ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d;
                _uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d;
                _r2 = (ax - _ux) * (ax - _ux) + (ay - _uy) * (ay - _uy);
            }

            public bool InCircle(double x, double y) => (x - _ux) * (x - _ux) + (y - _uy) * (y - _uy) < _r2 * (1 + 1e-12);

            public IEnumerable<(int, int)> Edges()
            {
                yield return (A, B);
                yield return (B, C);
                yield return (C, A);
            }
        }
    }
}
