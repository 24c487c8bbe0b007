/*
 * Plan-view overlap tests for AutoCAD geometry. OverlapsWith asks whether two bounding boxes, each
 * grown by a threshold, intersect in X and Y. CurvesOverlapByEndpointCheck treats two curves as
 * overlapping when any of the four endpoints lies within the threshold of the other curve.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Managers;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    internal static class Overlapper
    {
        private static bool CurvesOverlapByEndpointCheck(Curve curveA, Curve curveB, double threshold)
        {
            if (curveA == null || curveB == null)
                return false;

            // Check distance from curveA's endpoints to curveB
            if (GetDistanceToClosestPoint(curveA.StartPoint, curveB) <= threshold)
                return true;
            // The order of the four endpoint checks does not affect the result; any single hit is
            // enough.
            if (GetDistanceToClosestPoint(curveA.EndPoint, curveB) <= threshold)
                return true;

            // Also check distance from curveB's endpoints to curveA
            if (GetDistanceToClosestPoint(curveB.StartPoint, curveA) <= threshold)
                return true;
            if (GetDistanceToClosestPoint(curveB.EndPoint, curveA) <= threshold)
                return true;

            return false;
        }

        private static double GetDistanceToClosestPoint(Autodesk.AutoCAD.Geometry.Point3d referencePoint, Curve curve)
        {
            try
            {
                // With extend set to true, distance is measured to the curve's extension, so a
                // point beyond the end of a line but on its continuation counts as distance zero.
                Autodesk.AutoCAD.Geometry.Point3d closestPoint = curve.GetClosestPointTo(referencePoint, extend: true);
                return referencePoint.DistanceTo(closestPoint);
            }
            catch
            {
                // Any failure yields MaxValue, so the threshold test fails and that endpoint never
                // counts as overlapping.
                return double.MaxValue;
            }
        }

        internal static bool OverlapsWith(this Extents3d ext1, Extents3d ext2, double threshold = 0.0)
        {
            // Both boxes are padded, so the gap tolerated is twice the threshold: X ranges 0..1
            // and 1.3..2 overlap with threshold 0.2 (1.1 is not greater than 1.2) but not with
            // 0.1.
            var min1 = new Autodesk.AutoCAD.Geometry.Point3d(ext1.MinPoint.X - threshold, ext1.MinPoint.Y - threshold, ext1.MinPoint.Z - threshold);
            var max1 = new Autodesk.AutoCAD.Geometry.Point3d(ext1.MaxPoint.X + threshold, ext1.MaxPoint.Y + threshold, ext1.MaxPoint.Z + threshold);

            var min2 = new Autodesk.AutoCAD.Geometry.Point3d(ext2.MinPoint.X - threshold, ext2.MinPoint.Y - threshold, ext2.MinPoint.Z - threshold);
            var max2 = new Autodesk.AutoCAD.Geometry.Point3d(ext2.MaxPoint.X + threshold, ext2.MaxPoint.Y + threshold, ext2.MaxPoint.Z + threshold);

            // Strict comparisons mean boxes that only touch still count as overlapping.
            if (min1.X > max2.X || min2.X > max1.X) return false;
            // Z is padded but never compared, so boxes at different elevations can still overlap.
            if (min1.Y > max2.Y || min2.Y > max1.Y) return false;

            return true;
        }

    }
}
