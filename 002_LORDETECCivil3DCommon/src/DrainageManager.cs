using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Stores a block's drainage check points as [X, Y, Z] triples in the grading
    /// state.
    /// </summary>
    internal static class DrainageManager
    {
        public static List<List<double>> SaveDrainagePoints(string name, BlockLots blockLots)
        {
            // Null is returned for a missing name, missing data or an empty list, and in those
            // cases the shared grading state is left untouched.
            if (string.IsNullOrWhiteSpace(name) || blockLots?.DrainageCheck == null) return null;
            if (blockLots.DrainageCheck.Count == 0) return null;

            var points = new List<List<double>>();
            foreach (ElevationPoint point in blockLots.DrainageCheck)
            {
                points.Add(new List<double> { point.X, point.Y, point.Z });
            }
            // The shared state is replaced rather than appended to, so only the most recently
            // saved block's points remain.
            global::Commands.Production.GradingStateManager.DrainagePoints = points;
            return points;
        }
    }
}
