/*
 * Represents a graph node at a 3D position, together with its adjacent edges, half-edges, state
 * flags and an elevation read from a Civil 3D surface. The elevation methods form a chain.
 * TryProbeElevationAtSurface reads and validates the surface value. TryGetElevationAtSurface wraps
 * it with optional debug logging and stores the value on success. UpdateNakedNodeElevation calls
 * it only for nodes with exactly one adjacent edge.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    public class NodeWrapper : INodeServices, IDisposable
    {
        public Point2dWrapper Node2D => OriginalPosition.Convert2d();

        public double Elevation { get; set; }
        /// <summary>
        /// Uses a tolerance comparer, so positions it treats as equal within
        /// DocumentManager.GlobalEqualPointTolerance are stored once; both constructors seed it
        /// with OriginalPosition.
        /// </summary>
        public HashSet<Point3dWrapper> OriginalPositions { get; set; } = new HashSet<Point3dWrapper>(new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance));
        public Point3dWrapper OriginalPosition { get; set; }
        /// <summary>
        /// Recomputed on each read from OriginalPosition, with 2 passed as the rounding digits.
        /// </summary>
        public Point3dWrapper RoundedPosition => Point3dUtils.RoundPointCoordinates(OriginalPosition, 2);
        public List<EdgeWrapperBase> AdjacentEdges { get; set; }
        /// <summary>
        /// A node with one adjacent edge is naked and one with more than one HasAdjacent; with zero
        /// edges both are false.
        /// </summary>
        public bool IsNaked => AdjacentEdges.Count == 1;
        public bool IsRoadEdgeCrossing { get; internal set; }
        public bool IsRoadEdgeCrossingWithoutElevation { get; internal set; }
        public bool IsBoundaryCrossing { get; internal set; }
        public bool IsMissed { get; internal set; }
        public bool IsOverlapping { get; internal set; }
        public bool IsCollinearContinuation { get; internal set; }
        public List<HalfEdgeWrapper> HalfEdges { get; set; } = new();
        public bool HasAdjacent => AdjacentEdges.Count > 1;

        public bool IsErased { get; set; } = false;

        public NodeWrapper(Point3dWrapper position)
        {
            OriginalPosition = position;
            AdjacentEdges = new List<EdgeWrapperBase>();
            OriginalPositions.Add(OriginalPosition);
        }

        public NodeWrapper(Point3dWrapper position, bool flatten)
        {
            // With flatten, Z becomes 0 and X and Y are kept, so (10, 20, 35.2) is stored as (10,
            // 20, 0).
            OriginalPosition = new Point3dWrapper(position.X, position.Y, flatten ? 0 : position.Z);
            AdjacentEdges = new List<EdgeWrapperBase>();
            OriginalPositions.Add(OriginalPosition);
        }

        /// <summary>
        /// The out elevation carries the probed value even on failure, such as NaN off the surface,
        /// while the Elevation property changes only on success.
        /// </summary>
        public (bool, string) TryGetElevationAtSurface(ObjectId surfaceId, Point3dWrapper testPoint, out double elevation)
        {
            elevation = 0;
            try
            {
                if (DocumentManager.EnableDebugLogging)
                {
                    var pt = testPoint.GetAutocadPoint3d();
                    GradingFeatureLinesLogger.Instance.LogOperation("TryGetElevationAtSurface", $"Trying to elevate point ({pt.X}, {pt.Y}, {pt.Z})");
                }

                var (success, reason) = TryProbeElevationAtSurface(surfaceId, testPoint, out elevation);
                if (DocumentManager.EnableDebugLogging)
                {
                    var pt = testPoint.GetAutocadPoint3d();
                    GradingFeatureLinesLogger.Instance.LogOperation("TryGetElevationAtSurface", $"Elevation at ({pt.X}, {pt.Y}, {pt.Z}): {elevation}");
                }

                if (success)
                    Elevation = elevation;
                return (success, reason);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public static (bool, string) TryProbeElevationAtSurface(ObjectId surfaceId, Point3dWrapper testPoint, out double elevation)
        {
            elevation = 0;
            try
            {
                elevation = SurfaceUtils.GetSurfaceElevationAtPoint(surfaceId, testPoint.GetAutocadPoint3d());

                // Succeeds only for a finite value below double.MaxValue. NaN is reported as a
                // point outside the surface, and infinity or MaxValue as an invalid value.
                var success = !double.IsNaN(elevation) && !double.IsInfinity(elevation) && elevation < double.MaxValue;
                string reason = success ? string.Empty : (double.IsNaN(elevation) ? "Point outside surface." : "Invalid elevation value.");
                return (success, reason);

            }
            catch (Exception ex)
            {
                // Exceptions become a failed result carrying the exception message; elevation
                // stays 0 when the surface call itself throws.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// For a node that is not naked, nothing is probed and the result is (false, empty reason)
        /// with elevation 0.
        /// </summary>
        public (bool, string) UpdateNakedNodeElevation(ObjectId surfaceId, Point3dWrapper testPoint, out double elevation)
        {
            elevation = 0;
            var success = false;
            var reason = string.Empty;
            if (IsNaked)
            {
                (success, reason) = TryGetElevationAtSurface(surfaceId, testPoint, out var tempElevation);
                elevation = tempElevation;
            }

            return (success, reason);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
