using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Two points are equal when both X and Y differ by at most the tolerance. A null point never
    /// equals anything, including another null.
    /// </summary>
    public class CustomPoint2dComparer : IEqualityComparer<Point2dWrapper>
    {
        private readonly double tolerance;

        public CustomPoint2dComparer(double tolerance)
        {
            this.tolerance = tolerance;
        }

        public bool Equals(Point2dWrapper x, Point2dWrapper y)
        {
            if (x == null || y == null)
                return false;

            // Approximate comparison with tolerance
            return Math.Abs(x.X - y.X) <= tolerance && Math.Abs(x.Y - y.Y) <= tolerance;
        }

        public int GetHashCode(Point2dWrapper obj)
        {
            if (obj == null)
                return 0;

            // Equality within tolerance is not transitive, so no hash derived from X and Y can
            // keep every pair of equal points in the same bucket; a constant hash leaves the decision to Equals.
            return 1;
        }
    }
}
