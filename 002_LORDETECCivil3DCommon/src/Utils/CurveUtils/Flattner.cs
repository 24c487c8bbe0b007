/*
 * Moves lines, arcs and lightweight polylines onto the Z=0 plane in place, and CanFlatten tells
 * callers which curve types Flatten actually changes. Flatten opens the curve for write when
 * needed, rewrites its coordinates by type, and the finally block returns it to read mode; other
 * curve types pass through untouched.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;
using LORDETEC.Civil3D.Common.Managers;

namespace Utils.CurveUtils
{
    public class Flattner
    {
        public static bool CanFlatten(Curve curve)
        {
            if (curve is Line || curve is Arc || curve is Autodesk.AutoCAD.DatabaseServices.Polyline)
                return true;
            return false;
        }

        public static void Flatten(ref Curve curve)
        {
            _ = DocumentManager.ActiveDocument.Database;
            bool isReadOnly = false;
            // The flag records that this method did the upgrade, so the finally block downgrades
            // only in that case and a curve the caller already opened for write stays writable.
            if (!curve.IsWriteEnabled)
            {
                curve.UpgradeOpen();
                isReadOnly = true;
            }
            try
            {
                if (curve is Line line)
                {
                    var startpoint = line.StartPoint;
                    var endpoint = line.EndPoint;
                    startpoint = new(startpoint.X, startpoint.Y, 0);
                    endpoint = new(endpoint.X, endpoint.Y, 0);
                    line.StartPoint = startpoint;
                    line.EndPoint = endpoint;

                    curve = line;
                    // Returning here still runs the finally block, so the downgrade happens on
                    // every path.
                    return;
                }
                if (curve is Arc arc)
                {
                    var pt1 = arc.Center;

                    pt1 = new(pt1.X, pt1.Y, 0);
                    arc.Center = pt1;
                    curve = arc;
                    return;
                }
                if (curve is Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
                {
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        var pt = polyline.GetPoint3dAt(i);
                        Autodesk.AutoCAD.Geometry.Point2d vertice = new Autodesk.AutoCAD.Geometry.Point2d(pt.X, pt.Y);
                        polyline.SetPointAt(i, vertice);
                    }
                    // Each vertex's Z comes from the elevation, so a vertex at (5, 3, 12) ends at
                    // (5, 3, 0) after this.
                    polyline.Elevation = 0;
                    curve = polyline;
                }
            }
            finally
            {
                if (isReadOnly)
                    curve.DowngradeOpen();
            }
        }
    }
}
