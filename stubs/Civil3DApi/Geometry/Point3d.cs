// Stand-in for Autodesk.AutoCAD.Geometry.Point3d (the host's API), written for this project.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    // Like the host: == and Equals compare within Tolerance.Global; GetHashCode uses the exact coordinates.
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(index));

        public double DistanceTo(Point3d point)
        {
            double dx = X - point.X, dy = Y - point.Y, dz = Z - point.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        public Vector3d GetVectorTo(Point3d point) => new Vector3d(point.X - X, point.Y - Y, point.Z - Z);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d Add(Vector3d v) => new Point3d(X + v.X, Y + v.Y, Z + v.Z);
        public Point3d Subtract(Vector3d v) => new Point3d(X - v.X, Y - v.Y, Z - v.Z);
        public Point3d MultiplyBy(double s) => new Point3d(X * s, Y * s, Z * s);
        public Point3d DivideBy(double s) => new Point3d(X / s, Y / s, Z / s);
        public Point3d TransformBy(Matrix3d matrix) => matrix.Apply(this);
        public Point2d Convert2d(Plane plane)
        {
            Vector3d v = this - plane.Origin;
            return new Point2d(v.DotProduct(plane.XAxis), v.DotProduct(plane.YAxis));
        }
        public double[] ToArray() => new[] { X, Y, Z };

        public bool IsEqualTo(Point3d point) => IsEqualTo(point, Tolerance.Global);
        public bool IsEqualTo(Point3d point, Tolerance tolerance) => DistanceTo(point) <= tolerance.EqualPoint;

        public static Point3d operator +(Point3d p, Vector3d v) => p.Add(v);
        public static Point3d operator -(Point3d p, Vector3d v) => p.Subtract(v);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(double s, Point3d p) => p.MultiplyBy(s);
        public static Point3d operator *(Point3d p, double s) => p.MultiplyBy(s);
        public static Point3d operator /(Point3d p, double s) => p.DivideBy(s);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static bool operator ==(Point3d a, Point3d b) => a.IsEqualTo(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.IsEqualTo(b);

        public bool Equals(Point3d other) => IsEqualTo(other);
        public override bool Equals(object obj) => obj is Point3d p && IsEqualTo(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => ToString(CultureInfo.CurrentCulture);
        public string ToString(IFormatProvider provider) => string.Format(provider, "({0},{1},{2})", X, Y, Z);
    }
}
