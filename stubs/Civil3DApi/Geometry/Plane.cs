// Stand-in for Autodesk.AutoCAD.Geometry.Plane (the host's API), written for this project.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public class Plane : Entity3d
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            Normal = normal.GetNormal();
            // The host's arbitrary axis rule gives the plane's own X axis.
            Vector3d n = Normal;
            XAxis = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n)).GetNormal();
            YAxis = n.CrossProduct(XAxis).GetNormal();
        }

        internal Point3d Origin { get; private set; }
        internal Vector3d XAxis { get; private set; }
        internal Vector3d YAxis { get; private set; }

        public Vector3d Normal { get; private set; }

        public double SignedDistanceTo(Point3d point) => (point - Origin).DotProduct(Normal);
        public double DistanceTo(Point3d point) => Math.Abs(SignedDistanceTo(point));
    }
}
