// Stand-in for Autodesk.AutoCAD.Geometry.CompositeCurve3d (the host's API), written for this project.
using System;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    // Pieces joined end to end; the parameter runs through each piece's own interval in turn, from 0.
    public class CompositeCurve3d : Curve3d
    {
        private readonly Curve3d[] _curves;

        public CompositeCurve3d(Curve3d[] curves)
        {
            if (curves == null || curves.Length == 0) throw new ArgumentException("A composite curve needs pieces.", nameof(curves));
            _curves = (Curve3d[])curves.Clone();
        }

        public Curve3d[] GetCurves() => (Curve3d[])_curves.Clone();

        public override Interval GetInterval() => new Interval(0, _curves.Sum(c => c.GetInterval().Length), 0);

        // The piece holding a composite parameter, and the parameter local to that piece.
        private (Curve3d curve, double local) Locate(double parameter)
        {
            double offset = 0;
            for (int i = 0; i < _curves.Length; i++)
            {
                Interval range = _curves[i].GetInterval();
                if (parameter <= offset + range.Length || i == _curves.Length - 1)
                    return (_curves[i], range.LowerBound + Math.Max(0, parameter - offset));
                offset += range.Length;
            }
            throw new InvalidOperationException();
        }

        public override Point3d EvaluatePoint(double parameter)
        {
            var (curve, local) = Locate(parameter);
            return curve.EvaluatePoint(local);
        }

        public override double GetLength(double fromParameter, double toParameter)
        {
            double lo = Math.Min(fromParameter, toParameter), hi = Math.Max(fromParameter, toParameter), offset = 0, length = 0;
            foreach (var curve in _curves)
            {
                Interval range = curve.GetInterval();
                double a = Math.Max(lo, offset), b = Math.Min(hi, offset + range.Length);
                if (b > a) length += curve.GetLength(range.LowerBound + a - offset, range.LowerBound + b - offset);
                offset += range.Length;
            }
            return length;
        }

        internal override double ClosestParameter(Point3d point)
        {
            double best = double.MaxValue, bestParameter = 0, offset = 0;
            foreach (var curve in _curves)
            {
                Interval range = curve.GetInterval();
                double local = curve.ClosestParameter(point);
                double distance = curve.EvaluatePoint(local).DistanceTo(point);
                if (distance < best)
                {
                    best = distance;
                    bestParameter = offset + local - range.LowerBound;
                }
                offset += range.Length;
            }
            return bestParameter;
        }
    }
}
