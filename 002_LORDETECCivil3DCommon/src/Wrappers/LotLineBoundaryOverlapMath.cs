/*
 * Holds PlanPoint, a readonly struct whose two plan coordinates are set once in the constructor
 * and cannot change afterwards.
 */
using Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    public static class LotLineBoundaryOverlapMath
    {
        public readonly struct PlanPoint
        {
            public readonly double X;
            public readonly double Y;

            public PlanPoint(double x, double y)
            {
                X = x;
                Y = y;
            }
        }
    }
}
