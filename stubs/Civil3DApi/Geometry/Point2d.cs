// Stand-in for Autodesk.AutoCAD.Geometry.Point2d (the host's API), written for this project.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public static Point2d Origin => new Point2d(0, 0);

        public double this[int index] => index == 0 ? X : index == 1 ? Y : throw new ArgumentOutOfRangeException(nameof(index));

        public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));
        public Vector2d GetVectorTo(Point2d point) => new Vector2d(point.X - X, point.Y - Y);
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public Point2d Add(Vector2d vector) => new Point2d(X + vector.X, Y + vector.Y);
        public Point2d Subtract(Vector2d vector) => new Point2d(X - vector.X, Y - vector.Y);
        public Point2d MultiplyBy(double value) => new Point2d(X * value, Y * value);
        public Point2d DivideBy(double value) => new Point2d(X / value, Y / value);
        public double[] ToArray() => new[] { X, Y };

        public bool IsEqualTo(Point2d point) => IsEqualTo(point, Tolerance.Global);
        public bool IsEqualTo(Point2d point, Tolerance tolerance) => GetDistanceTo(point) <= tolerance.EqualPoint;

        public static Point2d operator +(Point2d p, Vector2d v) => p.Add(v);
        public static Point2d operator -(Point2d p, Vector2d v) => p.Subtract(v);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator *(double s, Point2d p) => p.MultiplyBy(s);
        public static Point2d operator *(Point2d p, double s) => p.MultiplyBy(s);
        public static Point2d operator /(Point2d p, double s) => p.DivideBy(s);
        public static bool operator ==(Point2d a, Point2d b) => a.IsEqualTo(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.IsEqualTo(b);

        public bool Equals(Point2d other) => IsEqualTo(other);
        public override bool Equals(object obj) => obj is Point2d p && IsEqualTo(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0},{1})", X, Y);
        public string ToString(IFormatProvider provider) => string.Format(provider, "({0},{1})", X, Y);
    }
}
