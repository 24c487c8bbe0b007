namespace LORDETEC.Civil3D.Common.Wrappers;

/// <summary>
/// Determines whether a plan point lies inside a closed polygon ring (for example an icon polygon in a sheet layout).
/// </summary>
public static class PlanPolygonContainment
{
    /// <param name="ringVertices">Ring vertices in order (first ring of an <see cref="Autodesk.AutoCAD.DatabaseServices.Polyline"/>).</param>
    /// <param name="tolerance">Distance tolerance for edge hits and minimum epsilon for ray-casting edge cases.</param>
    public static bool Contains(IReadOnlyList<(double X, double Y)>? ringVertices, double x, double y, double tolerance)
    {
        if (ringVertices == null || ringVertices.Count < 3)
            return false;

        // The epsilon never drops below 1e-6, so a zero or negative tolerance still counts points
        // lying on an edge.
        double eps = tolerance > 1e-6 ? tolerance : 1e-6;
        int n = ringVertices.Count;

        // Boundary points are tested first and count as inside, because ray casting gives either
        // answer for a point on an edge.
        for (int i = 0; i < n; i++)
        {
            (double ax, double ay) = ringVertices[i];
            (double bx, double by) = ringVertices[(i + 1) % n];
            if (IsOnSegment(ax, ay, bx, by, x, y, eps))
                return true;
        }

        bool inside = false;
        // Here j trails i by one vertex, so every edge is visited once, including the closing edge
        // from the last vertex back to the first.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = ringVertices[i].X;
            double yi = ringVertices[i].Y;
            double xj = ringVertices[j].X;
            double yj = ringVertices[j].Y;

            // Each edge is counted only when it straddles the ray's height. Horizontal edges never
            // pass this test, so the division below never divides by zero.
            if ((yi > y) != (yj > y))
            {
                double xCross = xi + (y - yi) / (yj - yi) * (xj - xi);
                // Each crossing to the right of the point flips the parity. An odd count means the
                // point is inside.
                if (x < xCross)
                    inside = !inside;
            }
        }

        return inside;
    }

    private static bool IsOnSegment(
        double ax,
        double ay,
        double bx,
        double by,
        double x,
        double y,
        double tolerance)
    {
        double vx = bx - ax;
        double vy = by - ay;
        double lenSq = vx * vx + vy * vy;
        double t;
        // A segment shorter than the tolerance is treated as a single point at a, which avoids
        // dividing by a near-zero length.
        if (lenSq <= tolerance * tolerance)
            t = 0.0;
        else
        {
            t = ((x - ax) * vx + (y - ay) * vy) / lenSq;
            // Clamping t to [0,1] measures distance to the nearest point of the segment, not of
            // the infinite line.
            t = Math.Max(0, Math.Min(1, t));
        }

        double projX = ax + t * vx;
        double projY = ay + t * vy;
        double dx = x - projX;
        double dy = y - projY;
        return dx * dx + dy * dy <= tolerance * tolerance;
    }
}
