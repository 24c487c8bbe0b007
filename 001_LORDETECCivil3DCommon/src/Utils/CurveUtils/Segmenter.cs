using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Utils.CurveUtils
{
    public class Segmenter
    {
        public static int FindSegmentIndex(Polyline polyline, Point3d start, Point3d end)
        {
            // Stops one short of the vertex count, so the closing segment of a closed polyline is
            // never found.
            for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
            {
                Point3d segStart = polyline.GetPoint3dAt(i);
                Point3d segEnd = polyline.GetPoint3dAt(i + 1);

                // Point3d == compares coordinates exactly, with no tolerance, so a point that
                // differs only by rounding will not match.
                if ((start == segStart && end == segEnd) ||
                    (start == segEnd && end == segStart))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
