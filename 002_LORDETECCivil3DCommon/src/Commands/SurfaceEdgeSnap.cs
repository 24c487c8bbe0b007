using System;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Finds where a drainage marker lands on a surface: the point itself when the surface has an
    /// elevation there, else the nearest point within <see cref="MaxDistance"/> that has one
    /// (points exactly on a surface edge often read no elevation).
    /// </summary>
    internal static class SurfaceEdgeSnap
    {
        internal const double MaxDistance = 0.25;
        private const double RadiusStep = 0.005;
        private const int Directions = 72;

        /// <summary>
        /// Searches rings of growing radius (0.005 apart) around the point, 72 directions each,
        /// and returns the first position that reads an elevation; null when none does.
        /// </summary>
        internal static (double X, double Y)? Find(Func<double, double, bool> hasSurface, double x, double y)
        {
            if (hasSurface == null) return null;
            if (hasSurface(x, y)) return (x, y);
            for (double radius = RadiusStep; radius <= MaxDistance + 1e-12; radius += RadiusStep)
            {
                for (int i = 0; i < Directions; i++)
                {
                    double angle = 2 * Math.PI * i / Directions;
                    double px = x + radius * Math.Cos(angle), py = y + radius * Math.Sin(angle);
                    if (hasSurface(px, py)) return (px, py);
                }
            }
            return null;
        }
    }
}
