// Stand-in for Autodesk.AutoCAD.Geometry.Matrix3d (the host's API), written for this project.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    // A 4x4 matrix acting on column vectors (p' = M * p), row-major; default(Matrix3d) is all zeros.
    public struct Matrix3d : IEquatable<Matrix3d>
    {
        private readonly double[] _m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("A Matrix3d needs 16 values.", nameof(data));
            _m = (double[])data.Clone();
        }

        public double this[int row, int column] => _m == null ? 0.0 : _m[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double factor, Point3d center) =>
            new Matrix3d(new double[]
            {
                factor, 0, 0, center.X * (1 - factor),
                0, factor, 0, center.Y * (1 - factor),
                0, 0, factor, center.Z * (1 - factor),
                0, 0, 0, 1,
            });

        // Rotation by angle (counter-clockwise seen from the tip of axis) about the axis through center.
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            var r = new Matrix3d(new double[]
            {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1,
            });
            Vector3d c0 = center.GetAsVector();
            return Displacement(c0) * r * Displacement(-c0);
        }

        // Maps the plane's own coordinates to world coordinates.
        public static Matrix3d PlaneToWorld(Plane plane) =>
            AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                plane.Origin, plane.XAxis, plane.YAxis, plane.Normal);

        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));

        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            Matrix3d from = Frame(fromOrigin, fromXAxis, fromYAxis, fromZAxis);
            Matrix3d to = Frame(toOrigin, toXAxis, toYAxis, toZAxis);
            return to * from.Inverse();
        }

        private static Matrix3d Frame(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });

        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;

        // Gauss-Jordan inversion with partial pivoting.
        public Matrix3d Inverse()
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                a[i, 4 + i] = 1;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-300) throw new InvalidOperationException("Matrix3d is singular.");
                if (pivot != col)
                    for (int j = 0; j < 8; j++) { double tmp = a[col, j]; a[col, j] = a[pivot, j]; a[pivot, j] = tmp; }
                double p = a[col, col];
                for (int j = 0; j < 8; j++) a[col, j] /= p;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    double f = a[r, col];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[col, j];
                }
            }
            var res = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    res[i * 4 + j] = a[i, 4 + j];
            return new Matrix3d(res);
        }

        /// <summary>
        /// Internal to this stub; outside its assembly, points are transformed through
        /// Point3d.TransformBy or the Matrix3d * Point3d operator, and both of those call this.
        /// </summary>
        internal Point3d Apply(Point3d p)
        {
            double x = this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3];
            double y = this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3];
            double z = this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3];
            double w = this[3, 0] * p.X + this[3, 1] * p.Y + this[3, 2] * p.Z + this[3, 3];
            return w == 1.0 || w == 0.0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
        }

        /// <summary>
        /// Internal to this stub; outside its assembly, vectors are transformed through
        /// Vector3d.TransformBy or the Matrix3d * Vector3d operator, and both of those call this.
        /// </summary>
        internal Vector3d ApplyVector(Vector3d v) => new Vector3d(
            this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
            this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
            this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

        // Uniform scale factor of the linear part (1 for rigid motions).
        internal double ScaleFactor => ApplyVector(Vector3d.XAxis).Length;

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        public bool IsEqualTo(Matrix3d other) => IsEqualTo(other, Tolerance.Global);
        public bool IsEqualTo(Matrix3d other, Tolerance tolerance)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (Math.Abs(this[i, j] - other[i, j]) > tolerance.EqualVector) return false;
            return true;
        }

        public double[] ToArray()
        {
            var r = new double[16];
            for (int i = 0; i < 16; i++) r[i] = this[i / 4, i % 4];
            return r;
        }

        public static bool operator ==(Matrix3d a, Matrix3d b) => a.IsEqualTo(b);
        public static bool operator !=(Matrix3d a, Matrix3d b) => !a.IsEqualTo(b);
        public bool Equals(Matrix3d other) => IsEqualTo(other);
        public override bool Equals(object obj) => obj is Matrix3d m && IsEqualTo(m);
        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 16; i++) h = h * 31 + this[i / 4, i % 4].GetHashCode();
            return h;
        }
        public override string ToString() => "(" + string.Join(",", ToArray()) + ")";
    }
}
