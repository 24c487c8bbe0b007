/*
 * Finds the index of the polyline segment whose two ends match the given points in either
 * direction. It returns -1 when no segment matches.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Utils.CurveUtils
{
    public class Segmenter
    {
        public static int FindSegmentIndex(Polyline polyline, Point3d start, Point3d end)
        {
            // A closed polyline has one more segment, running from the last vertex back to the
            // first.
            int segmentCount = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
            for (int i = 0; i < segmentCount; i++)
            {
                Point3d segStart = polyline.GetPoint3dAt(i);
                // The modulo closes the loop on a closed polyline; with 4 vertices, i = 3 pairs
                // vertex 3 with vertex 0.
                Point3d segEnd = polyline.GetPoint3dAt((i + 1) % polyline.NumberOfVertices);

                if ((start == segStart && end == segEnd) ||
                    (start == segEnd && end == segStart))
                {
                    return i;
                }
            }
            // Also reached when there are no segments to test, for example an open polyline with
            // one vertex.
            return -1;
        }
    }
}
