/*
 * Tests whether a point lies within the document's global equal-point tolerance of any point in a
 * list or a point collection.
 */
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Managers;
using System.Collections.Generic;

namespace Utils.Node
{
    public class Checker
    {
        /// <summary>
        /// The generic parameter only chooses between List&lt;Point3d&gt; and Point3dCollection by
        /// type test; any other type, or null, returns false without checking anything. The
        /// distance is full 3D, so points with equal X and Y but different Z can fail to match.
        /// </summary>
        public static bool IsNodeInPoints<T>(Point3d node, T points)
        {

            if (points is List<Point3d> listOfPoints)
            {
                foreach (var listOfPoint in listOfPoints)
                {
                    if (node.DistanceTo(listOfPoint) <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        return true;
                    }
                }
            }
            else if (points is Point3dCollection point3DCollection)
            {
                foreach (Point3d listOfPoint in point3DCollection)
                {
                    if (node.DistanceTo(listOfPoint) <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
