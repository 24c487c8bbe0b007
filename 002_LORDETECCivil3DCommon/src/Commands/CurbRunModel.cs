using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands
{
    // Pure geometry/elevation plan for hand-populating a parametric FeatureLine's Points collection.
    public sealed class CurbRunVertex
    {
        public CurbRunVertex(double x, double y, double bulge)
        {
            X = x;
            Y = y;
            Bulge = bulge;
        }

        public double X { get; }
        public double Y { get; }
        public double Bulge { get; }
    }

    /// <summary>
    /// The order of elevations in PiElevations goes with the vertex order from the anchor.
    /// </summary>
    public sealed class CurbRunPlan
    {
        // Vertices run from the traverse anchor to the far end; a null PI elevation is not constrained.
        public CurbRunPlan(
            IReadOnlyList<CurbRunVertex> vertices,
            double? seedElevation,
            IReadOnlyList<double?> piElevations)
        {
            // Null lists become empty so callers can enumerate them without checks.
            Vertices = vertices ?? new List<CurbRunVertex>();
            SeedElevation = seedElevation;
            PiElevations = piElevations ?? new List<double?>();
        }

        public IReadOnlyList<CurbRunVertex> Vertices { get; }
        /// <summary>
        /// A null seed means no starting elevation is given.
        /// </summary>
        public double? SeedElevation { get; }
        public IReadOnlyList<double?> PiElevations { get; }
    }
}
