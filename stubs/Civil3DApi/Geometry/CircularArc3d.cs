// Stand-in for Autodesk.AutoCAD.Geometry.CircularArc3d (the host's API), written for this project.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    // The parameter is the angle from ReferenceVector, counter-clockwise about Normal;
    // the arc runs from StartAngle to EndAngle (EndAngle > StartAngle).
    public class CircularArc3d : Curve3d
    {
        public CircularArc3d(Point3d startPoint, Point3d point, Point3d endPoint)
        {
            Vector3d ab = point - startPoint, ac = endPoint - startPoint;
            Vector3d n = ab.CrossProduct(ac);
            if (n.Length == 0) throw new ArgumentException("The three points are colinear.");
            // Circumcenter of the triangle.
            Vector3d toCenter = (n.CrossProduct(ab) * ac.LengthSqrd + ac.CrossProduct(n) * ab.LengthSqrd) / (2 * n.LengthSqrd);
            Center = startPoint + toCenter;
            Normal = n.GetNormal();
            Radius = toCenter.Length;
            ReferenceVector = (startPoint - Center).GetNormal();
            StartAngle = 0;
            EndAngle = AngleOf(endPoint);
        }

        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public Vector3d ReferenceVector { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }

        private static double Normalize(double angle)
        {
            double a = angle % (2 * Math.PI);
            return a < 0 ? a + 2 * Math.PI : a;
        }

        private double AngleOf(Point3d point)
        {
            Vector3d v = point - Center;
            return Normalize(Math.Atan2(v.DotProduct(Normal.CrossProduct(ReferenceVector)), v.DotProduct(ReferenceVector)));
        }

        public override Interval GetInterval() => new Interval(StartAngle, EndAngle, 0);

        public override Point3d EvaluatePoint(double parameter) =>
            Center + ReferenceVector * (Radius * Math.Cos(parameter)) + Normal.CrossProduct(ReferenceVector) * (Radius * Math.Sin(parameter));

        public override double GetLength(double fromParameter, double toParameter) => Math.Abs(toParameter - fromParameter) * Radius;

        internal override double ClosestParameter(Point3d point)
        {
            Vector3d v = point - Center;
            if ((v - Normal * v.DotProduct(Normal)).Length == 0) return StartAngle;
            double a = StartAngle + Normalize(AngleOf(point) - StartAngle);
            if (a <= EndAngle) return a;
            return EvaluatePoint(StartAngle).DistanceTo(point) <= EvaluatePoint(EndAngle).DistanceTo(point) ? StartAngle : EndAngle;
        }
    }
}
