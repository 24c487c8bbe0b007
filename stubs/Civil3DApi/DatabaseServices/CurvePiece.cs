// Helper of the stand-in for the host's API (not a host type), written for this project: one straight or
// circular piece of a curve's path, with the curve parameters it spans. Curves are sequences of pieces.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal sealed class CurvePiece
    {
        public bool IsArc;
        public Point3d A, B;                 // a straight piece from A to B
        public Point3d Center;               // an arc: Center + Radius (cos a AxisX + sin a AxisY), a from StartAngle over Sweep
        public double Radius;
        public Vector3d Normal, AxisX, AxisY;
        public double StartAngle, Sweep;
        public Vector3d Lift;                // an arc whose end is higher than its start (a feature line's): it climbs by Lift evenly along it
        public double Param0, Param1;

        public static CurvePiece Line(Point3d a, Point3d b, double p0, double p1) =>
            new CurvePiece { A = a, B = b, Param0 = p0, Param1 = p1 };

        // axisX is the direction of angle 0 in the arc's plane; sweep > 0 turns about normal.
        public static CurvePiece Arc(Point3d center, double radius, Vector3d normal, Vector3d axisX, double startAngle, double sweep, double p0, double p1,
            Vector3d lift = default(Vector3d))
        {
            var n = normal.GetNormal();
            var x = axisX.GetNormal();
            var piece = new CurvePiece
            {
                IsArc = true, Center = center, Radius = radius, Normal = n, AxisX = x, AxisY = n.CrossProduct(x),
                StartAngle = startAngle, Sweep = sweep, Lift = lift, Param0 = p0, Param1 = p1,
            };
            piece.A = piece.PointAt(0);
            piece.B = piece.PointAt(1);
            return piece;
        }

        // A polyline segment: bulge = tan(sweep / 4), positive turning counter-clockwise about +Z. An arc keeps its
        // plan arc, its elevation running evenly along it from a's to b's.
        public static CurvePiece FromBulge(Point3d a, Point3d b, double bulge, double p0, double p1)
        {
            var chord = b - a;
            double d = Math.Sqrt(chord.X * chord.X + chord.Y * chord.Y);
            if (Math.Abs(bulge) < 1e-12 || d < 1e-12) return Line(a, b, p0, p1);
            var left = new Vector3d(-chord.Y / d, chord.X / d, 0);
            var mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, a.Z);
            double h = d / 2 * (1 - bulge * bulge) / (2 * bulge);
            var center = mid + left * h;
            double radius = d * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
            var normal = bulge > 0 ? new Vector3d(0, 0, 1) : new Vector3d(0, 0, -1);
            var axis = new Vector3d(a.X - center.X, a.Y - center.Y, 0);
            var piece = Arc(center, radius, normal, axis, 0, 4 * Math.Atan(Math.Abs(bulge)), p0, p1, new Vector3d(0, 0, b.Z - a.Z));
            piece.A = a;
            piece.B = b;
            return piece;
        }

        public double Bulge => IsArc ? Math.Tan(Sweep / 4) * Math.Sign(Normal.Z == 0 ? 1 : Normal.Z) : 0;
        public double Length => IsArc ? Math.Sqrt(Radius * Sweep * Radius * Sweep + Lift.LengthSqrd) : A.DistanceTo(B);
        public double ParamSpan => Param1 - Param0;
        public double TAt(double param) => ParamSpan == 0 ? 0 : (param - Param0) / ParamSpan;
        public double ParamAt(double t) => Param0 + t * ParamSpan;

        public Point3d PointAt(double t)
        {
            if (!IsArc) return A + (B - A) * t;
            double a = StartAngle + Sweep * t;
            return Center + AxisX * (Radius * Math.Cos(a)) + AxisY * (Radius * Math.Sin(a)) + Lift * t;
        }

        // Derivatives with respect to t in [0, 1].
        public Vector3d DerivAt(double t)
        {
            if (!IsArc) return B - A;
            double a = StartAngle + Sweep * t;
            return (AxisX * (-Math.Sin(a)) + AxisY * Math.Cos(a)) * (Radius * Sweep) + Lift;
        }

        public Vector3d SecondDerivAt(double t)
        {
            if (!IsArc) return new Vector3d(0, 0, 0);
            double a = StartAngle + Sweep * t;
            return (AxisX * (-Math.Cos(a)) + AxisY * (-Math.Sin(a))) * (Radius * Sweep * Sweep);
        }

        // The t of the nearest point; an extended end lets t run past 0 or 1 (a line goes on, an arc becomes its circle).
        // Given a unit direction, the nearest as seen along it: distances are measured across it.
        public double ClosestT(Point3d p, bool extendBefore, bool extendAfter, Vector3d along = default(Vector3d))
        {
            if (!IsArc)
            {
                var dir = Across(B - A, along);
                double len2 = dir.DotProduct(dir);
                if (len2 < 1e-24) return 0;
                double t = Across(p - A, along).DotProduct(dir) / len2;
                if (t < 0 && !extendBefore) t = 0;
                if (t > 1 && !extendAfter) t = 1;
                return t;
            }
            // An arc seen along its normal, or a flat one in space, is its circle: the nearest point lies toward p from
            // the centre.
            bool circle = along.IsZeroLength() ? Lift.IsZeroLength() : Math.Abs(Math.Abs(along.DotProduct(Normal)) - 1) < 1e-9;
            if (!circle) return NearestT(p, along, extendBefore, extendAfter);
            var v = p - Center;
            double x = v.DotProduct(AxisX), y = v.DotProduct(AxisY);
            if (Math.Abs(x) < 1e-15 && Math.Abs(y) < 1e-15) return 0;
            double angle = Normalize(Math.Atan2(y, x) - StartAngle);
            if (angle <= Sweep + 1e-12) return Math.Min(angle / Sweep, 1);
            if (extendAfter && !extendBefore) return angle / Sweep;
            if (extendBefore && !extendAfter) return (angle - 2 * Math.PI) / Sweep;
            if (extendBefore) return angle - Sweep < 2 * Math.PI - angle ? angle / Sweep : (angle - 2 * Math.PI) / Sweep;
            return Across(p - A, along).Length <= Across(p - B, along).Length ? 0 : 1;
        }

        private static Vector3d Across(Vector3d v, Vector3d along) => v - along * v.DotProduct(along);

        // An arc seen askew (an ellipse) or a climbing one in space has no closed form: Newton's method on the slope
        // of the squared distance, from the nearest of evenly spread starts over the arc (over its whole circle where
        // an end is extended).
        private double NearestT(Point3d p, Vector3d along, bool extendBefore, bool extendAfter)
        {
            double gap = (2 * Math.PI - Sweep) / Sweep;
            double lo = extendBefore ? -gap * (extendAfter ? 0.5 : 1) : 0, hi = extendAfter ? 1 + gap * (extendBefore ? 0.5 : 1) : 1;
            double Squared(double t) => Across(PointAt(t) - p, along).LengthSqrd;
            const int starts = 16;
            double best = lo;
            for (int i = 1; i <= starts; i++)
            {
                double t = lo + (hi - lo) * i / starts;
                if (Squared(t) < Squared(best)) best = t;
            }
            for (int k = 0; k < 100; k++)
            {
                var d = Across(PointAt(best) - p, along);
                var d1 = Across(DerivAt(best), along);
                double slope = d1.DotProduct(d), bend = d1.DotProduct(d1) + Across(SecondDerivAt(best), along).DotProduct(d);
                if (bend <= 0) break;
                double next = Math.Max(lo, Math.Min(hi, best - slope / bend));
                while (Squared(next) > Squared(best) && Math.Abs(next - best) > 1e-15) next = (next + best) / 2;
                if (Math.Abs(next - best) <= 1e-15) break;
                best = next;
            }
            return best;
        }

        public CurvePiece Sub(double t0, double t1, double p0, double p1)
        {
            if (!IsArc) return Line(PointAt(t0), PointAt(t1), p0, p1);
            return Arc(Center + Lift * t0, Radius, Normal, AxisX, StartAngle + Sweep * t0, Sweep * (t1 - t0), p0, p1, Lift * (t1 - t0));
        }

        public CurvePiece Reversed(double p0, double p1)
        {
            if (!IsArc) return Line(B, A, p0, p1);
            return Arc(Center + Lift, Radius, -Normal, AxisX, -(StartAngle + Sweep), Sweep, p0, p1, -Lift);
        }

        // Offset to the left of the direction of travel, seen from +Z.
        public CurvePiece OffsetLeft(double d)
        {
            if (!IsArc)
            {
                var dir = B - A;
                double len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
                if (len < 1e-12) return Line(A, B, Param0, Param1);
                var left = new Vector3d(-dir.Y / len * d, dir.X / len * d, 0);
                return Line(A + left, B + left, Param0, Param1);
            }
            double r = Radius - d * Math.Sign(Normal.Z == 0 ? 1 : Normal.Z);
            if (r <= 1e-9) return null;
            return Arc(Center, r, Normal, AxisX, StartAngle, Sweep, Param0, Param1, Lift);
        }

        public CurvePiece Transformed(Matrix3d m)
        {
            if (!IsArc) return Line(A.TransformBy(m), B.TransformBy(m), Param0, Param1);
            var x = (AxisX * Radius).TransformBy(m);
            var c = Center.TransformBy(m);
            var yImage = (AxisY * Radius).TransformBy(m);
            // A mirror turns the arc the other way: keep the sweep positive about the image normal.
            var normal = x.CrossProduct(yImage).GetNormal();
            return Arc(c, x.Length, normal, x, StartAngle, Sweep, Param0, Param1, Lift.TransformBy(m));
        }

        public void AddToExtents(ref Extents3d? ext)
        {
            Add(ref ext, A);
            Add(ref ext, B);
            if (!IsArc) return;
            // The circle's extreme points along each world axis that the arc passes.
            for (int axis = 0; axis < 3; axis++)
            {
                double cx = Component(AxisX, axis), cy = Component(AxisY, axis);
                if (Math.Abs(cx) < 1e-15 && Math.Abs(cy) < 1e-15) continue;
                double a0 = Math.Atan2(cy, cx);
                foreach (double a in new[] { a0, a0 + Math.PI })
                {
                    double rel = Normalize(a - StartAngle);
                    if (rel <= Sweep) Add(ref ext, PointAt(rel / Sweep));
                }
            }
        }

        private static double Component(Vector3d v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

        private static void Add(ref Extents3d? ext, Point3d p)
        {
            if (ext == null) { ext = new Extents3d(p, p); return; }
            var e = ext.Value;
            e.AddPoint(p);
            ext = e;
        }

        public static double Normalize(double angle)
        {
            double twoPi = 2 * Math.PI;
            angle %= twoPi;
            if (angle < 0) angle += twoPi;
            return angle;
        }
    }
}
