/*
 * Finds the index of the vertex closest in plan to a point, provided it lies within a tolerance.
 */
namespace LORDETEC.Civil3D.Common.Commands;

internal static class PayloadPointMatching
{
    internal const double PlanTolerance = 0.05d;

    internal static int FindNearestVertex(
        System.Collections.Generic.IReadOnlyList<(double X, double Y)> vertices,
        double x,
        double y,
        double tolerance)
    {
        var bestIndex = -1;
        // Squared distances avoid a square root. With tolerance 0.05 the bound is 0.0025, and a
        // vertex exactly that far away still qualifies.
        double bestDistanceSquared = tolerance * tolerance;

        for (var i = 0; i < vertices.Count; i++)
        {
            var deltaX = vertices[i].X - x;
            var deltaY = vertices[i].Y - y;
            var distanceSquared = deltaX * deltaX + deltaY * deltaY;
            // Only strictly farther vertices are skipped, so on a tie the later index wins, and -1
            // is returned when none qualify.
            if (distanceSquared > bestDistanceSquared)
            {
                continue;
            }

            bestIndex = i;
            bestDistanceSquared = distanceSquared;
        }

        return bestIndex;
    }
}
