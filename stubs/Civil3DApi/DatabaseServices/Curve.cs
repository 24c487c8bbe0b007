// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Curve), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A curve is the sequence of pieces that GetPieces() gives (straight or circular, each spanning a range
    // of the curve's parameter). Everything below works from them; a subclass gives its pieces and, for
    // splitting, how to build one of its kind from pieces (CreateFromPieces).
    public abstract class Curve : Entity
    {
        internal const double PointTolerance = 1e-6;

        internal List<CurvePiece> Pieces()
        {
            var pieces = GetPieces();
            if (pieces == null || pieces.Count == 0) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
            return pieces;
        }

        public virtual Point3d StartPoint
        {
            get => GetPointAtParameter(StartParam);
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        public virtual Point3d EndPoint
        {
            get => GetPointAtParameter(EndParam);
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        public virtual double StartParam => Pieces()[0].Param0;
        public virtual double EndParam { get { var p = Pieces(); return p[p.Count - 1].Param1; } }
        public bool Closed => IsClosedCurve;
        internal virtual bool IsClosedCurve => false;

        // The plan area enclosed by the curve, closed by a straight line from its end to its start.
        public virtual double Area
        {
            get
            {
                // Only the X and Y of the pieces count, so a curve lying in a tilted plane gives
                // its projected plan area; AutoCAD measures a planar curve's area in its own
                // plane. An Arc does not override this, so a tilted arc gives a different area
                // here than in AutoCAD.
                double twice = 0;
                foreach (var piece in Pieces())
                {
                    twice += piece.A.X * piece.B.Y - piece.B.X * piece.A.Y;
                    if (piece.IsArc)
                    {
                        double segment = piece.Radius * piece.Radius * (piece.Sweep - Math.Sin(piece.Sweep));
                        twice += segment * Math.Sign(piece.Normal.Z);
                    }
                }
                var last = Pieces()[Pieces().Count - 1];
                var first = Pieces()[0];
                twice += last.B.X * first.A.Y - first.A.X * last.B.Y;
                return Math.Abs(twice) / 2;
            }
        }

        private CurvePiece PieceAtParam(double param, out double t) => PieceAtParam(Pieces(), param, out t);

        private CurvePiece PieceAtParam(List<CurvePiece> pieces, double param, out double t)
        {
            double tol = 1e-9 * Math.Max(1, Math.Abs(EndParam - StartParam));
            if (param < pieces[0].Param0 - tol || param > pieces[pieces.Count - 1].Param1 + tol)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Parameter out of range: " + param);
            foreach (var piece in pieces)
            {
                if (param <= piece.Param1 + tol)
                {
                    t = Math.Max(0, Math.Min(1, piece.TAt(param)));
                    return piece;
                }
            }
            var lastPiece = pieces[pieces.Count - 1];
            t = 1;
            return lastPiece;
        }

        public virtual Point3d GetPointAtParameter(double value)
        {
            var piece = PieceAtParam(value, out double t);
            return piece.PointAt(t);
        }

        public virtual double GetDistanceAtParameter(double value)
        {
            double distance = 0;
            // The pieces are built anew on each call, so the target is looked up in the same list.
            var pieces = Pieces();
            var target = PieceAtParam(pieces, value, out double t);
            foreach (var piece in pieces)
            {
                if (ReferenceEquals(piece, target)) return distance + piece.Length * t;
                distance += piece.Length;
            }
            return distance;
        }

        public virtual double GetParameterAtDistance(double dist)
        {
            var pieces = Pieces();
            double total = pieces.Sum(p => p.Length);
            if (dist < -PointTolerance || dist > total + PointTolerance)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Distance out of range: " + dist);
            double walked = 0;
            foreach (var piece in pieces)
            {
                if (dist <= walked + piece.Length || ReferenceEquals(piece, pieces[pieces.Count - 1]))
                {
                    double t = piece.Length <= 0 ? 0 : Math.Max(0, Math.Min(1, (dist - walked) / piece.Length));
                    return piece.ParamAt(t);
                }
                walked += piece.Length;
            }
            return EndParam;
        }

        public virtual Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));

        public virtual double GetParameterAtPoint(Point3d point)
        {
            var (piece, t) = Closest(point, false);
            if (piece.PointAt(t).DistanceTo(point) > PointTolerance)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Point is not on the curve.");
            return piece.ParamAt(t);
        }

        public virtual double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));

        public virtual Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            var (piece, t) = Closest(givenPoint, extend);
            return piece.PointAt(t);
        }

        // The nearest point seen along a direction: the point of the curve whose projection along it is nearest the
        // given point's.
        public virtual Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            var (piece, t) = Closest(givenPoint, extend, direction.IsZeroLength() ? direction : direction.GetNormal());
            return piece.PointAt(t);
        }

        private (CurvePiece, double) Closest(Point3d point, bool extend, Vector3d along = default(Vector3d))
        {
            var pieces = Pieces();
            bool open = !IsClosedCurve;
            CurvePiece best = pieces[0];
            double bestT = 0, bestDist = double.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                bool before = extend && open && i == 0, after = extend && open && i == pieces.Count - 1;
                double t = pieces[i].ClosestT(point, before, after, along);
                var gap = pieces[i].PointAt(t) - point;
                double d = (gap - along * gap.DotProduct(along)).Length;
                if (d < bestDist - 1e-12) { bestDist = d; best = pieces[i]; bestT = t; }
            }
            return (best, bestT);
        }

        public virtual Vector3d GetFirstDerivative(double value)
        {
            var piece = PieceAtParam(value, out double t);
            return piece.ParamSpan == 0 ? piece.DerivAt(t) : piece.DerivAt(t) / piece.ParamSpan;
        }

        public virtual Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));

        // Pieces between two parameters (p0 < p1, both within the curve), their own parameters kept.
        internal List<CurvePiece> PiecesBetween(double p0, double p1)
        {
            var result = new List<CurvePiece>();
            foreach (var piece in Pieces())
            {
                double lo = Math.Max(p0, piece.Param0), hi = Math.Min(p1, piece.Param1);
                if (hi - lo <= 1e-12 && !(piece.ParamSpan == 0 && lo <= hi + 1e-12)) continue;
                if (lo > hi) continue;
                result.Add(piece.Sub(piece.TAt(lo), piece.TAt(hi), lo, hi));
            }
            return result;
        }

        // Builds a curve of this kind from consecutive pieces (for splits); null where the kind can't.
        internal virtual Curve CreateFromPieces(List<CurvePiece> pieces) => null;

        public virtual DBObjectCollection GetSplitCurves(DoubleCollection value)
        {
            double start = StartParam, end = EndParam;
            double tol = 1e-9 * Math.Max(1, end - start);
            var cuts = value.Cast<double>().Where(p => p >= start - tol && p <= end + tol)
                .Select(p => Math.Max(start, Math.Min(end, p))).OrderBy(p => p).ToList();
            var distinct = new List<double>();
            foreach (double c in cuts) if (distinct.Count == 0 || c - distinct[distinct.Count - 1] > tol) distinct.Add(c);
            var result = new DBObjectCollection();
            var ranges = new List<List<CurvePiece>>();
            if (IsClosedCurve && distinct.Count > 0)
            {
                // A closed curve opens at the first cut; its last part runs through the start to that cut.
                for (int i = 0; i + 1 < distinct.Count; i++) ranges.Add(PiecesBetween(distinct[i], distinct[i + 1]));
                var wrap = PiecesBetween(distinct[distinct.Count - 1], end);
                wrap.AddRange(PiecesBetween(start, distinct[0]));
                ranges.Add(wrap);
            }
            else
            {
                var bounds = new List<double> { start };
                bounds.AddRange(distinct.Where(c => c - start > tol && end - c > tol));
                bounds.Add(end);
                for (int i = 0; i + 1 < bounds.Count; i++) ranges.Add(PiecesBetween(bounds[i], bounds[i + 1]));
            }
            foreach (var pieces in ranges)
            {
                pieces.RemoveAll(p => p.Length < 1e-12 && pieces.Count > 1);
                if (pieces.Count == 0) continue;
                var curve = CreateFromPieces(pieces) ?? throw new Runtime.Exception(ErrorStatus.NotApplicable);
                curve.SetPropertiesFrom(this);
                result.Add(curve);
            }
            return result;
        }

        public virtual DBObjectCollection GetSplitCurves(Point3dCollection points)
        {
            var parameters = new DoubleCollection();
            foreach (Point3d p in points) parameters.Add(GetParameterAtPoint(GetClosestPointTo(p, false)));
            return GetSplitCurves(parameters);
        }

        public virtual void Extend(double newParameter) => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        public virtual void Extend(bool extendStart, Point3d toPoint) => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        public virtual void ReverseCurve() => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        internal override Extents3d? ComputeExtents()
        {
            var pieces = GetPieces();
            if (pieces == null || pieces.Count == 0) return null;
            Extents3d? ext = null;
            foreach (var piece in pieces) piece.AddToExtents(ref ext);
            return ext;
        }
    }
}
