// Helper of the stand-in for the host's API (not a host type), written for this project: intersections of
// entities made of straight and circular pieces (Entity.IntersectWith).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class CurveIntersector
    {
        private const double Eps = 1e-9;
        private const double ZTolerance = 1e-6;

        // Works in the projection plane (XY without one: then both points must also meet in Z), where a line is a line
        // and an arc seen along its normal is its circle. The points returned lie on the first entity.
        public static void Intersect(Entity first, Entity second, Intersect mode, Plane projection, Point3dCollection result)
        {
            var a = first.GetPieces();
            var b = second.GetPieces();
            if (a == null || b == null || result == null) return;
            // Turned so that the plane's normal is Z; a piece keeps its parameters.
            var toPlane = Matrix3d.WorldToPlane(projection?.Normal ?? Vector3d.ZAxis);
            var seenA = a.ConvertAll(p => p.Transformed(toPlane));
            var seenB = b.ConvertAll(p => p.Transformed(toPlane));
            bool extendA = mode == DatabaseServices.Intersect.ExtendThis || mode == DatabaseServices.Intersect.ExtendBoth;
            bool extendB = mode == DatabaseServices.Intersect.ExtendArgument || mode == DatabaseServices.Intersect.ExtendBoth;
            bool closedA = first is Curve ca && ca.Closed;
            bool closedB = second is Curve cb && cb.Closed;
            var found = new List<Point3d>();
            for (int i = 0; i < a.Count; i++)
            {
                bool aBefore = extendA && !closedA && i == 0, aAfter = extendA && !closedA && i == a.Count - 1;
                for (int j = 0; j < b.Count; j++)
                {
                    bool bBefore = extendB && !closedB && j == 0, bAfter = extendB && !closedB && j == b.Count - 1;
                    foreach (var (ta, tb) in PiecePair(seenA[i], seenB[j], aBefore, aAfter, bBefore, bAfter))
                    {
                        var pa = a[i].PointAt(ta);
                        var pb = b[j].PointAt(tb);
                        if (projection == null && Math.Abs(pa.Z - pb.Z) > ZTolerance) continue;
                        if (!found.Exists(p => p.DistanceTo(pa) < 1e-8)) found.Add(pa);
                    }
                }
            }
            foreach (var p in found) result.Add(p);
        }

        private static bool InRange(double t, bool before, bool after) => (before || t >= -Eps) && (after || t <= 1 + Eps);

        private static IEnumerable<(double, double)> PiecePair(CurvePiece p, CurvePiece q, bool pb, bool pa, bool qb, bool qa)
        {
            var list = new List<(double, double)>();
            if (!p.IsArc && !q.IsArc)
            {
                double dx1 = p.B.X - p.A.X, dy1 = p.B.Y - p.A.Y, dx2 = q.B.X - q.A.X, dy2 = q.B.Y - q.A.Y;
                double den = dx1 * dy2 - dy1 * dx2;
                double scale = Math.Sqrt((dx1 * dx1 + dy1 * dy1) * (dx2 * dx2 + dy2 * dy2));
                if (scale < 1e-24 || Math.Abs(den) < 1e-12 * scale) return list;
                double ex = q.A.X - p.A.X, ey = q.A.Y - p.A.Y;
                double t = (ex * dy2 - ey * dx2) / den;
                double u = (ex * dy1 - ey * dx1) / den;
                if (InRange(t, pb, pa) && InRange(u, qb, qa)) list.Add((Clamp(t, pb, pa), Clamp(u, qb, qa)));
                return list;
            }
            // Here an arc whose normal isn't along the projection direction gives no intersections
            // at all, unlike AutoCAD, which intersects the ellipse that such an arc projects to.
            if (!IsFlat(p) || !IsFlat(q)) return list;
            if (!p.IsArc) { foreach (var (u, t) in LineCircle(q, p, qb, qa, pb, pa)) list.Add((t, u)); return list; }
            if (!q.IsArc) return LineCircle(p, q, pb, pa, qb, qa);
            // Two circles in plan.
            double cx = q.Center.X - p.Center.X, cy = q.Center.Y - p.Center.Y;
            double d = Math.Sqrt(cx * cx + cy * cy);
            if (d < 1e-12 || d > p.Radius + q.Radius + 1e-9 || d < Math.Abs(p.Radius - q.Radius) - 1e-9) return list;
            double along = (d * d + p.Radius * p.Radius - q.Radius * q.Radius) / (2 * d);
            double h = Math.Sqrt(Math.Max(0, p.Radius * p.Radius - along * along));
            double mx = p.Center.X + along * cx / d, my = p.Center.Y + along * cy / d;
            var candidates = h < 1e-9
                ? new[] { new Point3d(mx, my, p.Center.Z) }
                : new[] { new Point3d(mx - h * cy / d, my + h * cx / d, p.Center.Z), new Point3d(mx + h * cy / d, my - h * cx / d, p.Center.Z) };
            foreach (var c in candidates)
            {
                double t = ArcT(p, c, pb, pa), u = ArcT(q, c, qb, qa);
                if (!double.IsNaN(t) && !double.IsNaN(u)) list.Add((t, u));
            }
            return list;
        }

        // A straight piece q against a flat arc p; returns (t on p, u on q).
        private static List<(double, double)> LineCircle(CurvePiece arc, CurvePiece line, bool ab, bool aa, bool lb, bool la)
        {
            var list = new List<(double, double)>();
            double dx = line.B.X - line.A.X, dy = line.B.Y - line.A.Y;
            double fx = line.A.X - arc.Center.X, fy = line.A.Y - arc.Center.Y;
            double qa = dx * dx + dy * dy;
            if (qa < 1e-24) return list;
            double qb = 2 * (fx * dx + fy * dy), qc = fx * fx + fy * fy - arc.Radius * arc.Radius;
            double disc = qb * qb - 4 * qa * qc;
            if (disc < -1e-9 * qa * arc.Radius * arc.Radius) return list;
            disc = Math.Max(0, disc);
            double s = Math.Sqrt(disc);
            var roots = s < 1e-12 ? new[] { -qb / (2 * qa) } : new[] { (-qb - s) / (2 * qa), (-qb + s) / (2 * qa) };
            foreach (double u in roots)
            {
                if (!InRange(u, lb, la)) continue;
                var pt = new Point3d(line.A.X + u * dx, line.A.Y + u * dy, arc.Center.Z);
                double t = ArcT(arc, pt, ab, aa);
                if (!double.IsNaN(t)) list.Add((t, Clamp(u, lb, la)));
            }
            return list;
        }

        // The t of a point known to be on the arc's circle, or NaN when it is off the (extended) arc.
        private static double ArcT(CurvePiece arc, Point3d p, bool before, bool after)
        {
            if (before || after)
            {
                double te = arc.ClosestT(p, before, after, Vector3d.ZAxis);
                return arc.PointAt(te).DistanceTo(new Point3d(p.X, p.Y, arc.PointAt(te).Z)) < 1e-6 ? te : double.NaN;
            }
            var v = new Vector3d(p.X - arc.Center.X, p.Y - arc.Center.Y, 0);
            double angle = CurvePiece.Normalize(Math.Atan2(v.DotProduct(arc.AxisY), v.DotProduct(arc.AxisX)) - arc.StartAngle);
            double tol = 1e-9 / Math.Max(arc.Radius, 1e-9);
            if (angle <= arc.Sweep + tol) return Math.Min(angle / arc.Sweep, 1);
            if (2 * Math.PI - angle < tol) return 0;
            return double.NaN;
        }

        private static double Clamp(double t, bool before, bool after) => !before && t < 0 ? 0 : !after && t > 1 ? 1 : t;

        private static bool IsFlat(CurvePiece p) => !p.IsArc || Math.Abs(Math.Abs(p.Normal.Z) - 1) < 1e-9;
    }
}
