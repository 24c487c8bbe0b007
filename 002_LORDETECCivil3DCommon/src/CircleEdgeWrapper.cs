/*
 * Wraps a curve through the base class and, when the curve is a circle, also keeps its radius and
 * its center converted by ProjectCopiedPoint. For any other curve both stay at their defaults:
 * radius 0 and the origin.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common
{
    public class CircleEdgeWrapper : EdgeWrapperBase
    {
        public double Radius { get; set; }
        public Point3d Center { get; set; }
        public CircleEdgeWrapper(Curve curve, bool flatten, string jsonLayerName) : base(curve, flatten, jsonLayerName)
        {
            Circle circle = curve as Circle;
            if (circle != null)
            {
                Center = ProjectCopiedPoint(circle.Center);
                Radius = circle.Radius;
            }
        }
    }
}
