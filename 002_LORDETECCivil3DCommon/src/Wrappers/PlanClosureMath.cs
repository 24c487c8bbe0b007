using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Planimetric tolerance helpers shared by network closure stages.
    /// </summary>
    public static class PlanClosureMath
    {
        /// <summary>
        /// Floor for residual distance tests when no usable tolerance is given.
        /// </summary>
        public const double MinimumPlanTolerance = 1e-6;


        /// <summary>
        /// True when two plan positions are within the closure search radius.
        /// </summary>
        public static bool ArePlanCoincident(double x0, double y0, double x1, double y1, double tolerance)
        {
            // Tolerances at or below 1e-6, including zero, negative or NaN, are raised to the
            // floor.
            double t = tolerance > MinimumPlanTolerance ? tolerance : MinimumPlanTolerance;
            double dx = x0 - x1;
            double dy = y0 - y1;
            // Comparing squared distances avoids a square root. This is a true circular radius,
            // unlike the box test in PlanNodeIndex.
            return (dx * dx + dy * dy) <= t * t;
        }
    }
}
