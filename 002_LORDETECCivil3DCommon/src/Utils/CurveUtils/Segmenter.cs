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
        // Compares consecutive vertices only, so the closing segment of a closed polyline is never
        // matched.
        for (var i = 0; i < (polyline.NumberOfVertices - 1); i++)
        {
            var p1 = polyline.GetPoint3dAt(i);
            var p2 = polyline.GetPoint3dAt(i + 1);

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
