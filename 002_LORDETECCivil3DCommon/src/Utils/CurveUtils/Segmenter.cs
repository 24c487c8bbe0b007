using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Utils.CurveUtils;

// ReSharper disable once InconsistentNaming
// ReSharper disable once IdentifierTypo
public class Segmenter
{
    /// <summary>
    ///     Finds the index of a segment in a polyline using start and end points
    /// </summary>
    public static int FindSegmentIndex(Polyline polyline, Point3d start, Point3d end)
    {
        // A closed polyline has one more segment, running from the last vertex back to the first.
        var segmentCount = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
        for (var i = 0; i < segmentCount; i++)
        {
            var p1 = polyline.GetPoint3dAt(i);
            var p2 = polyline.GetPoint3dAt((i + 1) % polyline.NumberOfVertices);

            // Point3d equality uses the global tolerance. Either direction matches, and -1 means
            // no segment was found.
            if ((start == p1 && end == p2) || (start == p2 && end == p1))
            {
                return i;
            }
        }

        return -1;
    }
}
