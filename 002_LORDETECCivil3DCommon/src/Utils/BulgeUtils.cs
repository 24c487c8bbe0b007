using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace Utils
{
    public class BulgeUtils
    {
        /// <summary>
        /// Calculates the bulge value for an arc segment between two points on a curve.
        /// </summary>
        /// <param name="curve">The curve containing the arc.</param>
        /// <param name="startPoint">The start point of the arc.</param>
        /// <param name="endPoint">The end point of the arc.</param>
        /// <returns>The bulge value for the arc segment.</returns>
        public static double CalculateBulgeForArcSegment(Curve curve, Point3d startPoint, Point3d endPoint)
        {
            if (curve is Arc arc)
            {
                double startParam = arc.GetParameterAtPoint(startPoint);
                double endParam = arc.GetParameterAtPoint(endPoint);

                double startAngle = AngleUtils.CalculateAngleAtParameter(arc, startParam); 
                double endAngle = AngleUtils.CalculateAngleAtParameter(arc, endParam);

                // Calculate the angle between start and end points
                double sweep = endAngle - startAngle;
                // The sweep follows the arc's own direction between the points, so the bulge
                // describes the actual arc segment, including one longer than a half circle.
                if (endParam < startParam && sweep > 0)
                {
                    sweep -= 2 * Math.PI;
                }
                else if (endParam >= startParam && sweep < 0)
                {
                    sweep += 2 * Math.PI;
                }

                // Return the bulge
                return Math.Tan(sweep / 4);
            }
            else
            {
                // Any curve that is not an Arc is treated as straight with zero bulge.
                return 0.0;
            }
        }
    }
}
