using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using System;

namespace Utils
{
    public class AngleUtils
    {
        /// <summary>
        /// Determines if an arc is drawn clockwise or counterclockwise
        /// </summary>
        /// <param name="arc">The arc to analyze</param>
        /// <returns>True if clockwise, false if counterclockwise</returns>
        public static bool IsClockwise(Arc arc)
        {
            // Only X and Y are used, so the result describes the arc as seen from above in the XY
            // plane.
            Vector3d startVector = arc.Center.GetVectorTo(arc.StartPoint);
            Vector3d endVector = arc.Center.GetVectorTo(arc.EndPoint);

            // Use the cross product to determine orientation
            double cross = startVector.X * endVector.Y - startVector.Y * endVector.X;
            // For sweeps up to a half circle, a negative z of the cross product means the turn from
            // start to end is clockwise; for larger sweeps the sign is reversed. A cross of 0 counts
            // as counterclockwise.
            return arc.TotalAngle > Math.PI ? cross > 0 : cross < 0;
        }

        /// <summary>
        /// Normalizes an angle to 0 - 2 * PI
        /// </summary>
        /// <param name="angle">The angle to normalize</param>
        /// <returns>Normalized angle</returns>
        public static double NormalizeAngle(double angle)
        {
            // Normalize angle to 0 - 2 * PI
            while (angle < 0) angle += 2 * Math.PI;
            while (angle >= 2 * Math.PI) angle -= 2 * Math.PI;
            // Each loop steps one full turn, so very large inputs take many iterations; 7π returns
            // π.
            return angle;
        }

        /// <summary>
        /// Calculates the angle on an arc's circle at a given parameter
        /// </summary>
        /// <param name="arc">The arc</param>
        /// <param name="param">The parameter</param>
        /// <returns>Angle at the parameter</returns>
        public static double CalculateAngleAtParameter(Arc arc, double param)
        {
            //https://www.codeproject.com/Articles/12295/Identifying-Exact-Point-on-an-Arc
            return Math.Atan2(arc.Radius * Math.Sin(param), arc.Radius * Math.Cos(param));
        }
    }
}
