/*
 * Extends the base edge wrapper with arc data. When the curve is an Arc, the constructor copies
 * the arc's radius, angles, parameters, direction and length. Its center and midpoint are passed
 * through the base class's ProjectCopiedPoint.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Utils;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Wraps an edge and gracefully pulls in data from a Curve object.
    /// </summary>
    public class ArcEdgeWrapper : EdgeWrapperBase
    {
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double StartParam { get; set; }
        public double EndParam { get; set; }

        // New arc properties
        public Point3d Center { get; set; }
        public bool IsClockwise { get; set; }
        public double ArcLength { get; set; }
        public Point3d ArcMidpoint { get; set; }

        /// <summary>
        /// For a curve that is not an Arc, only the base class fills data and the arc properties
        /// keep their defaults.
        /// </summary>
        public ArcEdgeWrapper(Curve curve, bool flatten, string jsonLayerName)
            : base(curve, flatten, jsonLayerName)
        {
            // Fill arc specific properties
            if (curve is Arc arc)
            {
                Center = ProjectCopiedPoint(arc.Center);
                Radius = arc.Radius;
                StartAngle = arc.StartAngle;
                EndAngle = arc.EndAngle;
                StartParam = arc.StartParam;
                EndParam = arc.EndParam;
                IsClockwise = AngleUtils.IsClockwise(arc);
                ArcLength = arc.Length;
                // The midpoint lies at half the arc length, e.g. 5.0 along an arc of length 10.0;
                // arcs no longer than 1e-9 fall back to the start point.
                ArcMidpoint = ProjectCopiedPoint(ArcLength > 1e-9 ? arc.GetPointAtDist(ArcLength / 2.0) : arc.StartPoint);
            }
        }
    }
}
