// Stand-in for Autodesk.Civil.DatabaseServices.FeatureLinePoint (the host's API), written for this project.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class FeatureLinePoint
    {
        internal FeatureLinePoint(Point3d xyz, double station, double offset)
        {
            XYZ = xyz;
            Station = station;
            Offset = offset;
        }

        public Point3d XYZ { get; }
        public double Station { get; }
        public double Offset { get; }
    }
}
