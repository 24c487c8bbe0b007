// Helper of the stand-in for the host's API (not a host type), written for this project: the object
// coordinate system that planar entities use (the host's "arbitrary axis" rule).
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class Ocs
    {
        public static Vector3d XAxis(Vector3d normal)
        {
            var n = normal.GetNormal();
            var x = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64
                ? new Vector3d(0, 1, 0).CrossProduct(n)
                : new Vector3d(0, 0, 1).CrossProduct(n);
            return x.GetNormal();
        }

        public static Vector3d YAxis(Vector3d normal) => normal.GetNormal().CrossProduct(XAxis(normal));

        public static bool IsWorldZ(Vector3d normal) => Math.Abs(normal.X) < 1e-12 && Math.Abs(normal.Y) < 1e-12 && normal.Z > 0;

        public static Point3d ToWorld(Vector3d normal, double x, double y, double z)
        {
            if (IsWorldZ(normal)) return new Point3d(x, y, z);
            var n = normal.GetNormal();
            return Point3d.Origin + XAxis(n) * x + YAxis(n) * y + n * z;
        }

        public static Point3d FromWorld(Vector3d normal, Point3d p)
        {
            if (IsWorldZ(normal)) return p;
            var n = normal.GetNormal();
            var v = p.GetAsVector();
            return new Point3d(v.DotProduct(XAxis(n)), v.DotProduct(YAxis(n)), v.DotProduct(n));
        }

        // The angle of a world point about a centre, measured in the plane of the normal from its OCS x axis.
        public static double AngleOf(Vector3d normal, Point3d center, Point3d p)
        {
            var v = p - center;
            return CurvePiece.Normalize(Math.Atan2(v.DotProduct(YAxis(normal)), v.DotProduct(XAxis(normal))));
        }

        public static double Determinant(Matrix3d m) =>
            m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
            - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
            + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

        // The factor by which a transform scales lengths (uniform scaling assumed, as the host requires).
        public static double Scale(Matrix3d m) => Math.Pow(Math.Abs(Determinant(m)), 1.0 / 3);
    }
}
