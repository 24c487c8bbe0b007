using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Pure geometry for the road-edge (curb) feature lines of a lot: the connected runs of its
    /// road boundary segments, the name every curb feature line of the lot starts with, and the
    /// plan (vertices, bulges, PI elevations) each run's feature line is built from.
    /// </summary>
    public static class CurbGeometryCore
    {
        /// <summary>Curb feature lines are named CURBLIPOINT_&lt;lot uuid&gt;_&lt;run&gt;.</summary>
        public const string FeatureLineNameStem = "CURBLIPOINT";

        public static List<List<CurbSegmentModel>> SplitIntoRuns(IEnumerable<CurbSegmentModel> segments) =>
            SetbackGeometryCore.SplitIntoRuns(segments);

        public static string BuildFeatureLineNamePrefix(Guid lotUuid) => $"{FeatureLineNameStem}_{lotUuid:N}_";

        public static string BuildFeatureLineName(Guid lotUuid, int runIndex) => BuildFeatureLineNamePrefix(lotUuid) + runIndex;

        /// <summary>
        /// The run's vertices from its first node (the traverse anchor) to the far end, with each
        /// node's elevation as its PI elevation (null when the node has no finite elevation) and
        /// the first finite elevation as the seed.
        /// </summary>
        public static CurbRunPlan BuildRunPlan(IReadOnlyList<CurbSegmentModel> run)
        {
            var vertices = SetbackGeometryCore.Vertices(run);
            var elevations = new List<double?>();
            if (run != null && run.Count > 0)
            {
                elevations.Add(Finite(run[0].StartNode.Position.Z));
                elevations.AddRange(run.Select(s => Finite(s.EndNode.Position.Z)));
            }
            return new CurbRunPlan(vertices, elevations.FirstOrDefault(e => e.HasValue), elevations);
        }

        private static double? Finite(double z) => double.IsNaN(z) || double.IsInfinity(z) ? (double?)null : z;
    }
}
