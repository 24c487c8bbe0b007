// Stand-in for Autodesk.AutoCAD.Geometry.Vector2d (the host's API), written for this project.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);

        public double this[int index] => index == 0 ? X : index == 1 ? Y : throw new ArgumentOutOfRangeException(nameof(index));

        public double Length => Math.Sqrt(X * X + Y * Y);
        public double LengthSqrd => X * X + Y * Y;
        // Angle from the X axis, 0..2π.
        public double Angle
        {
            get
            {
                double a = Math.Atan2(Y, X);
                return a < 0 ? a + 2 * Math.PI : a;
            }
        }

        public Vector2d GetNormal() => GetNormal(Tolerance.Global);
        public Vector2d GetNormal(Tolerance tolerance)
        {
            double l = Length;
            return l <= tolerance.EqualVector ? this : new Vector2d(X / l, Y / l);
        }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public Vector2d Add(Vector2d v) => new Vector2d(X + v.X, Y + v.Y);
        public Vector2d Subtract(Vector2d v) => new Vector2d(X - v.X, Y - v.Y);
        public Vector2d MultiplyBy(double s) => new Vector2d(X * s, Y * s);
        public Vector2d DivideBy(double s) => new Vector2d(X / s, Y / s);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        // Unsigned angle between the vectors, 0..π.
        public double GetAngleTo(Vector2d v)
        {
            double d = Length * v.Length;
            if (d == 0) return 0;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(v) / d)));
        }
        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
        public bool IsZeroLength(Tolerance tolerance) => Length <= tolerance.EqualVector;
        public bool IsParallelTo(Vector2d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector2d v, Tolerance tolerance)
        {
            Vector2d a = GetNormal(), b = v.GetNormal();
            return Math.Abs(a.X * b.Y - a.Y * b.X) <= tolerance.EqualVector;
        }
        public double[] ToArray() => new[] { X, Y };

        public bool IsEqualTo(Vector2d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector2d v, Tolerance tolerance) => Subtract(v).Length <= tolerance.EqualVector;

        public static Vector2d operator +(Vector2d a, Vector2d b) => a.Add(b);
        public static Vector2d operator -(Vector2d a, Vector2d b) => a.Subtract(b);
        public static Vector2d operator -(Vector2d a) => a.Negate();
        public static Vector2d operator *(Vector2d a, double s) => a.MultiplyBy(s);
        public static Vector2d operator *(double s, Vector2d a) => a.MultiplyBy(s);
        public static Vector2d operator /(Vector2d a, double s) => a.DivideBy(s);
        public static bool operator ==(Vector2d a, Vector2d b) => a.IsEqualTo(b);
        public static bool operator !=(Vector2d a, Vector2d b) => !a.IsEqualTo(b);

        public bool Equals(Vector2d other) => IsEqualTo(other);
        public override bool Equals(object obj) => obj is Vector2d v && IsEqualTo(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0},{1})", X, Y);
    }
}
