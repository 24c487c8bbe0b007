// Stand-in for Autodesk.AutoCAD.Geometry.Vector3d (the host's API), written for this project.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    // Like the host: == and Equals compare within Tolerance.Global (EqualVector); GetHashCode uses the exact components.
    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(index));

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSqrd => X * X + Y * Y + Z * Z;

        public Vector3d GetNormal() => GetNormal(Tolerance.Global);
        public Vector3d GetNormal(Tolerance tolerance)
        {
            double l = Length;
            return l <= tolerance.EqualVector ? this : new Vector3d(X / l, Y / l, Z / l);
        }
        // Some unit vector perpendicular to this one (the host's rule: the arbitrary axis algorithm).
        public Vector3d GetPerpendicularVector()
        {
            Vector3d n = GetNormal();
            Vector3d a = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? YAxis.CrossProduct(n) : ZAxis.CrossProduct(n);
            return a.GetNormal();
        }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d Add(Vector3d v) => new Vector3d(X + v.X, Y + v.Y, Z + v.Z);
        public Vector3d Subtract(Vector3d v) => new Vector3d(X - v.X, Y - v.Y, Z - v.Z);
        public Vector3d MultiplyBy(double s) => new Vector3d(X * s, Y * s, Z * s);
        public Vector3d DivideBy(double s) => new Vector3d(X / s, Y / s, Z / s);
        public Vector3d TransformBy(Matrix3d matrix) => matrix.ApplyVector(this);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        // Unsigned angle between the vectors, 0..π.
        public double GetAngleTo(Vector3d v)
        {
            double d = Length * v.Length;
            if (d == 0) return 0;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(v) / d)));
        }
        // Angle from this vector to v, counter-clockwise seen from the tip of reference, 0..2π.
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector2d Convert2d(Plane plane) => new Vector2d(DotProduct(plane.XAxis), DotProduct(plane.YAxis));
        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
        public bool IsZeroLength(Tolerance tolerance) => Length <= tolerance.EqualVector;
        public bool IsParallelTo(Vector3d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector3d v, Tolerance tolerance) => GetNormal().CrossProduct(v.GetNormal()).Length <= tolerance.EqualVector;
        public double[] ToArray() => new[] { X, Y, Z };

        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance tolerance) => Subtract(v).Length <= tolerance.EqualVector;

        public static Vector3d operator +(Vector3d a, Vector3d b) => a.Add(b);
        public static Vector3d operator -(Vector3d a, Vector3d b) => a.Subtract(b);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d a, double s) => a.MultiplyBy(s);
        public static Vector3d operator *(double s, Vector3d a) => a.MultiplyBy(s);
        public static Vector3d operator /(Vector3d a, double s) => a.DivideBy(s);
        public static Vector3d operator *(Matrix3d m, Vector3d v) => m.ApplyVector(v);
        public static bool operator ==(Vector3d a, Vector3d b) => a.IsEqualTo(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.IsEqualTo(b);

        public bool Equals(Vector3d other) => IsEqualTo(other);
        public override bool Equals(object obj) => obj is Vector3d v && IsEqualTo(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => ToString(CultureInfo.CurrentCulture);
        public string ToString(IFormatProvider provider) => string.Format(provider, "({0},{1},{2})", X, Y, Z);
    }
}
