/*
 * Computes unit edge directions between nodes and angles in degrees between vectors. It also keeps
 * one static list of point wrappers that both Dispose and the static Cleanup dispose and then
 * empty.
 */
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Utils
{
    public class VectorUtils : IDisposable
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private bool _disposed = false;
        /// <summary>
        /// All instances and Cleanup share this static list, so disposing any instance empties it
        /// for every caller.
        /// </summary>
        private static readonly List<Point3dWrapper> _activePoints = new List<Point3dWrapper>();

        /// <summary>
        /// Returns the unit vector from fromNode toward the edge's opposite node, or null if either
        /// node is missing. For example, (0,0,0) to (3,4,0) gives (0.6,0.8,0).
        /// </summary>
        public static Vector3d? GetEdgeVector(EdgeWrapperBase edge, NodeWrapper fromNode)
        {
            if (fromNode == null) return null;

            using (var fromPos = fromNode.OriginalPosition)
            {
                var toNode = edge.GetOppositeNode(fromNode);
                if (toNode == null) return null;

                using (var toPos = toNode.OriginalPosition)
                {
                    return new Vector3d(
                        toPos.X - fromPos.X,
                        toPos.Y - fromPos.Y,
                        toPos.Z - fromPos.Z
                    ).GetNormal();
                }
            }
        }

        /// <summary>
        /// Calculates the angle between two vectors in degrees
        /// </summary>
        public static double GetAngleBetweenVectors(Vector3d vec1, Vector3d vec2)
        {
            try
            {
                double dotProduct = vec1.DotProduct(vec2);
                // Clamping keeps rounding from pushing the dot product outside Acos's domain,
                // which would give NaN. Unit inputs with dot 0 give 90.
                return Math.Acos(Math.Max(-1.0, Math.Min(1.0, dotProduct))) * (180.0 / Math.PI);
            }
            finally
            {
                vec1 = default;
                vec2 = default;
            }
        }

        /// <summary>
        /// Calculates the alignment angle between two vectors with normalization
        /// </summary>
        public static double GetAlignmentAngle(Vector3d vec1, Vector3d vec2)
        {
            try
            {
                double dotProduct = vec1.DotProduct(vec2);
                double angleDegrees = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dotProduct))) * (180.0 / Math.PI);
                // This reverses the angle. Parallel unit vectors (dot 1) give 180, and opposite
                // ones give 0.
                return 180.0 - angleDegrees;  // Calculate angle between 0-180
            }
            finally
            {
                vec1 = default;
                vec2 = default;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Track and dispose any Point3dWrapper instances
                    foreach (var point in _activePoints)
                    {
                        point?.Dispose();
                    }
                    _activePoints.Clear();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Empties the shared list without an instance and sets no flag, so it can be called any
        /// number of times.
        /// </summary>
        public static void Cleanup()
        {
            foreach (var point in _activePoints)
            {
                point?.Dispose();
            }
            _activePoints.Clear();
        }
    }
}
