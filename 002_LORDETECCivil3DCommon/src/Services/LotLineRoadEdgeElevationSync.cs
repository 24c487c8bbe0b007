/*
 * Copies road-edge elevations onto lot line nodes that lie on a right-of-way or edge-of-pavement
 * curve in plan. Run opens each road edge's drawing curve inside one transaction and turns it into
 * a RoadEdgeProfile, which stores the road edge's elevated nodes as stations placed by distance
 * along the curve. Profiles are indexed in a square plan grid, and each lot line node is tested
 * only against the profiles in its own cell. A node on a curve is flagged as a road-edge crossing
 * and takes the interpolated elevation, or is flagged as a crossing without elevation when no
 * candidate curve yields one. Every outcome is tallied in a Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    public static class LotLineRoadEdgeElevationSync
    {
        /// <summary>
        /// Serves both as the plan distance that counts as "on the curve" and as the elevation
        /// difference that counts as agreement, in drawing units.
        /// </summary>
        private const double PlanTolerance = 0.001;
        /// <summary>
        /// Width of each square grid cell in plan; a profile is listed in every cell its padded
        /// extents touch.
        /// </summary>
        private const double CellSize = 50.0;

        /// <summary>
        /// Returns an all-zero Result with an empty Detail list, before any transaction starts,
        /// when there are no lot lines or no road edges. Lot lines and road edges are taken only
        /// from the wrappers in Item1 of each tuple.
        /// </summary>
        public static Result Run(BlockLotElements blockLotElements)
        {
            Result result = new Result { Detail = new List<string>() };
            List<EdgeWrapperBase> lotLines = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList();

            if (lotLines == null || lotLines.Count == 0)
            {
                return result;
            }

            List<EdgeWrapperBase> roadEdges = CollectRoadEdges(blockLotElements);

            if (roadEdges.Count == 0)
            {
                return result;
            }

            using TransactionContext context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "Run");
            // Curves are opened through the document's top transaction, which the
            // TransactionContext above is expected to supply; Complete is called on both the early
            // exit and the normal exit.
            Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            if (transaction == null)
            {
                context.Complete();
                return result;
            }

            // A missing elevation is a separate result bucket - "no elevation yet" must never read as
            // agreement.
            List<RoadEdgeProfile> profiles = new List<RoadEdgeProfile>();

            foreach (EdgeWrapperBase roadEdge in roadEdges)
            {
                // A road edge whose curve cannot be opened is left out without being counted
                // anywhere.
                Curve curve = OpenCurve(transaction, roadEdge);

                if (curve == null)
                {
                    continue;
                }

                // Build returns a profile even when it has no stations; such a profile still
                // catches nodes in plan but never reports an elevation.
                RoadEdgeProfile profile = RoadEdgeProfile.Build(roadEdge, curve);

                if (profile != null)
                {
                    profiles.Add(profile);
                }
            }

            // Profiles without extents are not placed in the grid, so they can never match a lot
            // line node.
            Dictionary<Tuple<int, int>, List<RoadEdgeProfile>> grid = BuildGrid(profiles);

            foreach (EdgeWrapperBase lotLine in lotLines)
            {
                // Result is a struct, so it is passed by ref and the counts from every lot line
                // accumulate in this one copy.
                SyncLotLine(lotLine, grid, ref result);
            }

            context.Complete();
            return result;
        }

        /// <summary>
        /// Right-of-way edges are listed before edge-of-pavement edges, and this order carries into
        /// the grid buckets, where the first curve that yields an elevation for a node wins.
        /// </summary>
        private static List<EdgeWrapperBase> CollectRoadEdges(BlockLotElements blockLotElements)
        {
            List<EdgeWrapperBase> roadEdges = new List<EdgeWrapperBase>();

            foreach (List<GeometryWrapperBase> geometry in new[]
                     {
                         blockLotElements.RightOfAways?.Item1,
                         blockLotElements.EdgeOfPavements?.Item1
                     })
            {
                if (geometry != null)
                {
                    roadEdges.AddRange(geometry.OfType<EdgeWrapperBase>());
                }
            }

            return roadEdges;
        }

        /// <summary>
        /// Extents are padded by PlanTolerance before flooring, so a node just outside a curve's
        /// bounding box still reaches it. Example: extents X from 99.9995 to 150.0 give
        /// floor((99.9995-0.001)/50)=1 and floor((150.0+0.001)/50)=3, so the profile goes into
        /// columns 1, 2 and 3.
        /// </summary>
        private static Dictionary<Tuple<int, int>, List<RoadEdgeProfile>> BuildGrid(List<RoadEdgeProfile> profiles)
        {
            Dictionary<Tuple<int, int>, List<RoadEdgeProfile>> grid = new Dictionary<Tuple<int, int>, List<RoadEdgeProfile>>();

            foreach (RoadEdgeProfile profile in profiles)
            {
                if (!profile.Extents.HasValue)
                {
                    continue;
                }

                Extents3d extents = profile.Extents.Value;
                int minX = (int)Math.Floor((extents.MinPoint.X - PlanTolerance) / CellSize);
                int minY = (int)Math.Floor((extents.MinPoint.Y - PlanTolerance) / CellSize);
                int maxX = (int)Math.Floor((extents.MaxPoint.X + PlanTolerance) / CellSize);
                int maxY = (int)Math.Floor((extents.MaxPoint.Y + PlanTolerance) / CellSize);

                for (int x = minX; x <= maxX; x++)
                {
                    for (int y = minY; y <= maxY; y++)
                    {
                        Tuple<int, int> key = Tuple.Create(x, y);

                        if (!grid.TryGetValue(key, out List<RoadEdgeProfile> bucket))
                        {
                            bucket = new List<RoadEdgeProfile>();
                            grid[key] = bucket;
                        }

                        bucket.Add(profile);
                    }
                }
            }

            return grid;
        }

        /// <summary>
        /// Each distinct node of the lot line, sub-edge nodes and endpoints included, is looked up
        /// in the one grid cell holding its XY; a node whose cell has no profile gets no count and
        /// no flag.
        /// </summary>
        private static void SyncLotLine(
            EdgeWrapperBase lotLine,
            Dictionary<Tuple<int, int>, List<RoadEdgeProfile>> grid,
            ref Result result)
        {
            foreach (NodeWrapper node in EnumerateNodes(lotLine).Distinct())
            {
                if (node?.OriginalPosition == null)
                {
                    continue;
                }

                Point3d planPoint = new Point3d(node.OriginalPosition.X, node.OriginalPosition.Y, 0.0);
                // The node's own cell uses no padding; for example, a node at (125.4, -10.0) gives
                // key (2, -1).
                Tuple<int, int> key = Tuple.Create((int)Math.Floor(planPoint.X / CellSize), (int)Math.Floor(planPoint.Y / CellSize));

                if (!grid.TryGetValue(key, out List<RoadEdgeProfile> candidates))
                {
                    continue;
                }

                bool foundElevation = false;
                bool onAnyCurve = false;
                double elevation = 0.0;
                RoadEdgeProfile agreed = null;

                foreach (RoadEdgeProfile candidate in candidates)
                {
                    if (!candidate.IsOnCurveInPlan(planPoint))
                    {
                        continue;
                    }

                    // NodesOnRoadEdge counts a node once, however many curves it lies on.
                    if (!onAnyCurve)
                    {
                        result.NodesOnRoadEdge++;
                    }

                    onAnyCurve = true;

                    if (!candidate.TryGetElevationAt(planPoint, out double candidateElevation))
                    {
                        // No Z at this station - policy is no guess, and "no elevation" is its own
                        // bucket, not a quiet reading of "already correct".
                        if (!foundElevation)
                        {
                            // Only curves met before the first elevation is found are counted
                            // here; a curve without elevation that comes later adds nothing.
                            result.RoadEdgesWithoutElevation++;

                            // Detail is capped at 25 entries for the whole run, while the counters
                            // keep counting past the cap.
                            if (result.Detail.Count < 25)
                            {
                                result.Detail.Add(candidate.HandleId + "=no-elevation");
                            }
                        }

                        continue;
                    }

                    // The first curve that yields an elevation fixes the value; later curves are
                    // only compared against it.
                    if (!foundElevation)
                    {
                        foundElevation = true;
                        elevation = candidateElevation;
                        agreed = candidate;
                    }
                    else if (Math.Abs(candidateElevation - elevation) > PlanTolerance)
                    {
                        // The first elevation is kept; the disagreement is counted.
                        result.AmbiguousNodes++;

                        // Each disagreeing curve counts, so a node on three curves with three
                        // different elevations adds two to AmbiguousNodes.
                        if (result.Detail.Count < 25)
                        {
                            // The entry pairs the kept handle and the disagreeing handle with both
                            // elevations at three decimals, such as 101.500vs101.520.
                            result.Detail.Add(agreed.HandleId + "/" + candidate.HandleId +
                                              "=" + elevation.ToString("F3") + "vs" + candidateElevation.ToString("F3"));
                        }
                    }
                }

                // A node on no curve gets no flag; a node on a curve but without an elevation is
                // marked, and RoadEdgeCrossingNodeRemover acts on that mark.
                if (!foundElevation)
                {
                    if (onAnyCurve)
                    {
                        node.IsRoadEdgeCrossingWithoutElevation = true;
                        result.NodesWithoutElevationMarked++;
                    }

                    continue;
                }

                // Clearing the other flag, which may already be set on the node, keeps a node from
                // carrying both flags.
                node.IsRoadEdgeCrossing = true;
                node.IsRoadEdgeCrossingWithoutElevation = false;

                // A node that already agrees is left untouched; a node with no resolvable
                // elevation is elevated but not counted as overwritten.
                bool hasCurrentElevation = NodeElevationResolver.TryGetResolvedElevation(node, out double current);

                if (hasCurrentElevation && Math.Abs(current - elevation) <= PlanTolerance)
                {
                    result.NodesAlreadyAgreed++;
                    continue;
                }

                if (hasCurrentElevation)
                {
                    result.ElevationsOverwritten++;
                }

                // Both Elevation and the Z of the original position are set, so later reads
                // through either one see the road elevation.
                node.Elevation = elevation;
                node.OriginalPosition.Z = elevation;
                result.NodesElevated++;
            }
        }

        /// <summary>
        /// Yields the edge's node list, its start and end nodes, then the nodes and endpoints of
        /// each sub-edge; the same node can appear more than once and start or end nodes may be
        /// null, so callers deduplicate or null-check.
        /// </summary>
        private static IEnumerable<NodeWrapper> EnumerateNodes(EdgeWrapperBase edge)
        {
            if (edge == null)
            {
                yield break;
            }

            if (edge.Nodes != null)
            {
                foreach (NodeWrapper node in edge.Nodes)
                {
                    yield return node;
                }
            }

            yield return edge.StartNode;
            yield return edge.EndNode;

            if (!(edge is IPolySubEdgeContainer container) || container.SubEdgeWrappers == null)
            {
                yield break;
            }

            foreach (EdgeWrapperBase subEdge in container.SubEdgeWrappers)
            {
                if (subEdge == null)
                {
                    continue;
                }

                if (subEdge.Nodes != null)
                {
                    foreach (NodeWrapper node in subEdge.Nodes)
                    {
                        yield return node;
                    }
                }

                yield return subEdge.StartNode;
                yield return subEdge.EndNode;
            }
        }

        private static Curve OpenCurve(Transaction transaction, EdgeWrapperBase edge)
        {
            // Invalid, null or erased ids, objects that are not curves, and AutoCAD errors while
            // opening all give null.
            if (edge == null || !edge.ObjectId.IsValid || edge.ObjectId.IsNull || edge.ObjectId.IsErased)
            {
                return null;
            }

            try
            {
                return transaction.GetObject(edge.ObjectId, OpenMode.ForRead) as Curve;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }

        private struct RoadStation
        {
            public double Distance;
            public double Elevation;
        }

        /// <summary>
        /// Holds one road edge's curve together with its elevated nodes, stored as stations sorted
        /// by distance along that curve.
        /// </summary>
        private sealed class RoadEdgeProfile
        {
            private Curve _curve;
            private List<RoadStation> _stations;

            internal string HandleId { get; private set; }
            internal Extents3d? Extents { get; private set; }

            /// <summary>
            /// Nodes with no position, no resolved elevation, or no distance along the curve are
            /// dropped from the stations.
            /// </summary>
            internal static RoadEdgeProfile Build(EdgeWrapperBase roadEdge, Curve curve)
            {
                List<RoadStation> stations = new List<RoadStation>();

                foreach (NodeWrapper node in EnumerateNodes(roadEdge))
                {
                    if (node?.OriginalPosition == null)
                    {
                        continue;
                    }

                    if (!NodeElevationResolver.TryGetResolvedElevation(node, out double elevation))
                    {
                        continue;
                    }

                    Point3d planPoint = new Point3d(node.OriginalPosition.X, node.OriginalPosition.Y, 0.0);

                    if (!TryGetDistanceAt(curve, planPoint, out double distance))
                    {
                        continue;
                    }

                    stations.Add(new RoadStation { Distance = distance, Elevation = elevation });
                }

                // Sorting by distance lets TryGetElevationAt walk the stations in curve order
                // whatever order the nodes were enumerated in; repeated nodes give stations at
                // equal distance.
                stations.Sort((left, right) => left.Distance.CompareTo(right.Distance));

                return new RoadEdgeProfile
                {
                    _curve = curve,
                    _stations = stations,
                    HandleId = roadEdge.HandleId,
                    Extents = TryGetExtents(curve)
                };
            }

            /// <summary>
            /// The plan point is projected onto the curve along Z and only the XY gap is measured,
            /// so a curve with elevation passes through a plan point at any height.
            /// </summary>
            internal bool IsOnCurveInPlan(Point3d planPoint)
            {
                try
                {
                    Point3d closest = _curve.GetClosestPointTo(planPoint, Vector3d.ZAxis, false);
                    double dx = closest.X - planPoint.X;
                    double dy = closest.Y - planPoint.Y;
                    return Math.Sqrt(dx * dx + dy * dy) <= PlanTolerance;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Interpolates linearly by distance along the curve and clamps to the end stations.
            /// Example: stations at distance 10 (elevation 100.0) and 30 (elevation 102.0) with a
            /// point at distance 25 give fraction 0.75 and elevation 101.5, while a point at
            /// distance 40 gives 102.0.
            /// </summary>
            internal bool TryGetElevationAt(Point3d planPoint, out double elevation)
            {
                elevation = 0.0;

                if (_stations.Count == 0)
                {
                    return false;
                }

                // A single station gives one constant elevation for the whole curve, without
                // measuring the point.
                if (_stations.Count == 1)
                {
                    elevation = _stations[0].Elevation;
                    return true;
                }

                if (!TryGetDistanceAt(_curve, planPoint, out double distance))
                {
                    return false;
                }

                if (distance <= _stations[0].Distance)
                {
                    elevation = _stations[0].Elevation;
                    return true;
                }

                RoadStation last = _stations[_stations.Count - 1];

                if (distance >= last.Distance)
                {
                    elevation = last.Elevation;
                    return true;
                }

                for (int index = 1; index < _stations.Count; index++)
                {
                    RoadStation upper = _stations[index];

                    if (distance > upper.Distance)
                    {
                        continue;
                    }

                    RoadStation lower = _stations[index - 1];
                    double span = upper.Distance - lower.Distance;

                    // Two stations at the same distance would divide by zero, so the upper
                    // station's elevation is used instead.
                    if (span <= double.Epsilon)
                    {
                        elevation = upper.Elevation;
                        return true;
                    }

                    double fraction = (distance - lower.Distance) / span;
                    elevation = lower.Elevation + fraction * (upper.Elevation - lower.Elevation);
                    return true;
                }

                elevation = last.Elevation;
                return true;
            }

            private static Extents3d? TryGetExtents(Curve curve)
            {
                try
                {
                    // GeometricExtents is read inside a try; an AutoCAD error gives null, which
                    // keeps the profile out of the grid.
                    Extents3d extents = curve.GeometricExtents;
                    return extents;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    return null;
                }
            }

            private static bool TryGetDistanceAt(Curve curve, Point3d planPoint, out double distance)
            {
                distance = 0.0;

                try
                {
                    // The point is projected onto the curve along Z first, so a plan point off the
                    // curve still maps to the distance of its closest point in plan.
                    Point3d closest = curve.GetClosestPointTo(planPoint, Vector3d.ZAxis, false);
                    distance = curve.GetDistAtPoint(closest);
                    // A NaN or infinite distance is treated as a failure.
                    return !double.IsNaN(distance) && !double.IsInfinity(distance);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Counters for one Run call; Detail holds at most 25 short diagnostic strings.
        /// </summary>
        public struct Result
        {
            public int NodesOnRoadEdge;
            public int NodesElevated;
            public int NodesAlreadyAgreed;
            public int RoadEdgesWithoutElevation;
            public int NodesWithoutElevationMarked;
            public int ElevationsOverwritten;
            public int AmbiguousNodes;
            public List<string> Detail;
        }
    }
}
