/*
 * Finds where boundary edges cross or touch a grading edge, records those spots as distances along
 * it, and later rebuilds the edge as a polyline split into sub-edges. CreateSpatialLookupForSplits
 * builds a plan-view grid of boundary edges. SplitWithOtherCurves takes candidates from that grid
 * or from the full list, intersects them with one edge and stores the results in a SplitInfo on
 * that edge. ProcessSplitPoints reads that SplitInfo, builds and explodes the split polyline and
 * reattaches the old nodes by plan position. Both main methods need an active top transaction, and
 * static counters accumulate until ResetInstrumentation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Holds no instance state. The counters, throttle timestamp, sink and comparer are all static,
    /// so every call in the process adds to the same totals and sees the same sink.
    /// </summary>
    internal class Splitter
    {
        /// <summary>
        /// Shared logger used for the structured operation and error entries written during both
        /// the split search and the rebuild.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Counts boundary candidates that passed the policy skip and the usability check and
        /// reached the extents test, summed over all calls since the last reset.
        /// SplitWithOtherCurves compares it before and after its loop to detect an edge that had
        /// nothing to test.
        /// </summary>
        internal static long PairsTested;

        /// <summary>
        /// Total raw points returned by IntersectWith. They are counted before the dense-pair cap
        /// and before any point is checked against the tolerance, so this can exceed the number of
        /// split points by a wide margin.
        /// </summary>
        internal static long IntersectPointsFound;

        /// <summary>
        /// Counts boundary endpoints that fell inside the source edge's widened extents and were
        /// then projected onto the source curve.
        /// </summary>
        internal static long TouchTestsRun;

        /// <summary>
        /// Counts touch tests whose endpoint lay on the source curve within tolerance. It is
        /// incremented before the check for the source's own start or end, so hits that add no
        /// split point are included.
        /// </summary>
        internal static long TouchHits;

        /// <summary>
        /// Counts tested pairs whose boxes overlap in plan but are apart in Z by more than the
        /// tolerance. It only feeds the summary and never changes whether the pair is intersected.
        /// </summary>
        internal static long ZPlanOnlyPairs;

        /// <summary>
        /// Counts calls in which PairsTested did not grow, meaning every candidate was skipped by
        /// policy, unusable, or there were none at all.
        /// </summary>
        internal static long EdgesWithNoCandidates;

        /// <summary>
        /// Counts boundary endpoints dropped by the cheap box test before any closest-point query
        /// was made.
        /// </summary>
        internal static long TouchTestsBoundsRejected;

        /// <summary>
        /// Counts every SplitWithOtherCurves call that reached the candidate loop, including calls
        /// with zero candidates. It appears in progress lines but not in DescribeInstrumentation.
        /// </summary>
        internal static long EdgesProcessed;

        /// <summary>
        /// Counts pairs whose intersection produced more points than MaxIntersectPointsToProcess.
        /// None of those points are used as splits.
        /// </summary>
        internal static long DenseIntersectPairsSkipped;

        /// <summary>
        /// Per-pair cap on intersection points. A pair returning 25 or more points is skipped whole
        /// rather than trimmed, so it contributes no crossing splits, although the endpoint touch
        /// test for that pair still runs afterwards.
        /// </summary>
        private const int MaxIntersectPointsToProcess = 24;

        /// <summary>
        /// Optional progress callback. When it is null, MarkLiveProgress returns before reading the
        /// clock or building any string.
        /// </summary>
        internal static Action<string> LiveMarkSink;

        /// <summary>
        /// Half a second expressed in Stopwatch ticks, since Stopwatch.Frequency is the number of
        /// ticks per second.
        /// </summary>
        private static readonly long LiveMarkThrottleTicks = Stopwatch.Frequency / 2;

        /// <summary>
        /// Timestamp of the last progress line actually sent. ResetInstrumentation sets it to zero,
        /// so the next check measures against zero instead of the previous run.
        /// </summary>
        private static long _lastLiveMarkTicks;

        /// <summary>
        /// Sends a one-line snapshot of the counters to LiveMarkSink at most once per throttle
        /// window. Calls inside the window are dropped, not queued. It is called once per edge and
        /// again for every tested pair, so a single long edge with many candidates still produces
        /// output.
        /// </summary>
        private static void MarkLiveProgress(EdgeWrapperBase current, int candidatesForThisEdge)
        {
            if (LiveMarkSink == null)
            {
                return;
            }
            long now = Stopwatch.GetTimestamp();
            // A gap exactly equal to the throttle still counts as too soon. For example, with
            // 10,000,000 ticks per second the next line needs a gap of at least 5,000,001 ticks.
            if (now - _lastLiveMarkTicks <= LiveMarkThrottleTicks)
            {
                return;
            }
            // The stamp is updated before the sink runs, so the throttle window restarts even if
            // the sink throws and the exception reaches the caller.
            _lastLiveMarkTicks = now;
            LiveMarkSink(string.Concat(new string[]
            {
                "SPLIT progress edges=",
                EdgesProcessed.ToString(),
                " pairs=",
                PairsTested.ToString(),
                " intersectPts=",
                IntersectPointsFound.ToString(),
                " touchTests=",
                TouchTestsRun.ToString(),
                " candidates=",
                candidatesForThisEdge.ToString(),
                " current=",
                current?.ObjectId.Handle.ToString() ?? "?"
            }));
        }

        /// <summary>
        /// Zeroes every counter and the throttle timestamp but leaves LiveMarkSink as it is.
        /// Without this call the counters keep growing across runs, so a later summary would
        /// include all earlier work.
        /// </summary>
        internal static void ResetInstrumentation()
        {
            EdgesProcessed = 0L;
            _lastLiveMarkTicks = 0L;
            PairsTested = 0L;
            IntersectPointsFound = 0L;
            TouchTestsRun = 0L;
            TouchHits = 0L;
            ZPlanOnlyPairs = 0L;
            EdgesWithNoCandidates = 0L;
            TouchTestsBoundsRejected = 0L;
            DenseIntersectPairsSkipped = 0L;
        }

        /// <summary>
        /// Builds one summary line from the counters. Reading them here does not reset them.
        /// </summary>
        internal static string DescribeInstrumentation()
        {
            return "SPLIT pairsTested=" + PairsTested.ToString()
                + " intersectPts=" + IntersectPointsFound.ToString()
                + " touchTests=" + TouchTestsRun.ToString()
                + " touchBoundsRejected=" + TouchTestsBoundsRejected.ToString()
                + " touchHits=" + TouchHits.ToString()
                + " zPlanOnlyPairs=" + ZPlanOnlyPairs.ToString()
                + " denseIntersectPairsSkipped=" + DenseIntersectPairsSkipped.ToString()
                + " edgesWithNoCandidates=" + EdgesWithNoCandidates.ToString();
        }

        /// <summary>
        /// Tests only X and Y box overlap, with each side widened by the global equal-point
        /// tolerance, so boxes at very different elevations still match. For example, with
        /// tolerance 0.01, a box ending at X=5.00 and another starting at X=5.005 overlap, because
        /// 5.00 &gt;= 5.005 - 0.01.
        /// </summary>
        private static bool DoExtentsOverlapInPlan(Extents3d a, Extents3d b)
        {
            double tolerance = LORDETEC.Civil3D.Common.Managers.DocumentManager.GlobalEqualPointTolerance;
            if (a.MinPoint.X <= b.MaxPoint.X + tolerance && a.MaxPoint.X >= b.MinPoint.X - tolerance &&
                a.MinPoint.Y <= b.MaxPoint.Y + tolerance && a.MaxPoint.Y >= b.MinPoint.Y - tolerance)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the curve's closest point to the query and its distance along the curve. The point
        /// is accepted only if the two lie within tolerance in plan, so elevation is ignored. This
        /// lets a plan intersection point map onto a curve at a different height. A null or
        /// unusable curve gives null, and any exception is swallowed into null, so callers treat
        /// failure as no match.
        /// </summary>
        private static (Point3d Point, double Distance)? PointOnCurveInPlan(Curve curve, Point3d point, double tolerance)
        {
            if (curve == null)
            {
                return null;
            }
            try
            {
                if (!Checker.IsCurveGeometryUsable(curve))
                {
                    return null;
                }
                // Passing false keeps the result on the curve itself, not on its extension. The
                // search is done in 3D before the plan comparison below.
                Point3d curvePoint = curve.GetClosestPointTo(point, false);
                // Both points are dropped to Z=0 so the test is a pure plan distance. For example,
                // curve point (10,5,100) and query (10,5,0) are 0 apart and accepted.
                Point3d curvePointPlan = new Point3d(curvePoint.X, curvePoint.Y, 0.0);
                Point3d pointPlan = new Point3d(point.X, point.Y, 0.0);
                if (curvePointPlan.DistanceTo(pointPlan) > tolerance)
                {
                    return null;
                }
                double distance = curve.GetDistAtPoint(curvePoint);
                double start = curve.GetDistanceAtParameter(curve.StartParam);
                double end = curve.GetDistanceAtParameter(curve.EndParam);
                // Rejects distances outside the curve's start and end distances, allowing 1e-8 of
                // slack for rounding just past either end.
                if (distance < start - 1E-08 || distance > end + 1E-08)
                {
                    return null;
                }
                return (curvePoint, distance);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Picks the plan-only projection when policy.IntersectInPlan is set, and
        /// Checker.IsPointOnCurve otherwise. This way each intersection point is verified in the
        /// same space that produced it. Both branches return the matched point with its distance
        /// along the curve, or null.
        /// </summary>
        private static (Point3d Point, double Distance)? PointOnCurveForPolicy(Curve curve, Point3d point, double tolerance, ISplitPolicy policy)
        {
            if (policy.IntersectInPlan)
            {
                return PointOnCurveInPlan(curve, point, tolerance);
            }
            (Point3d, double)? pointOnCurve = Checker.IsPointOnCurve(curve, point, false, tolerance);
            if (!pointOnCurve.HasValue)
            {
                return null;
            }
            return (pointOnCurve.Value.Item1, pointOnCurve.Value.Item2);
        }

        /// <summary>
        /// True when the boxes overlap in X and Y within tolerance but one box's top is more than
        /// the tolerance below the other's bottom. For example, with tolerance 0.01, Z ranges 0–1
        /// and 1.02–2 qualify (1.01 &lt; 1.02), while 0–1 and 1.005–2 do not. It is used only for
        /// counting.
        /// </summary>
        private static bool CrossesInPlanButNotInZ(Extents3d a, Extents3d b, double tolerance)
        {
            bool overlapsInPlan = a.MinPoint.X <= b.MaxPoint.X + tolerance && b.MinPoint.X <= a.MaxPoint.X + tolerance && a.MinPoint.Y <= b.MaxPoint.Y + tolerance && b.MinPoint.Y <= a.MaxPoint.Y + tolerance;
            if (!overlapsInPlan)
            {
                return false;
            }
            bool separated = a.MaxPoint.Z + tolerance < b.MinPoint.Z || b.MaxPoint.Z + tolerance < a.MinPoint.Z;
            return separated;
        }

        /// <summary>
        /// Builds a plan-view uniform grid that maps each (x, y) cell to every boundary edge whose
        /// box touches it. It also returns a per-id box cache and the cell size used. All three
        /// must be passed together to the lookup, because cell indexes only mean something with the
        /// same size. Wrappers that are not edges, invalid or erased ids, and objects that are not
        /// curves are left out of both maps.
        /// </summary>
        public static (Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> LookupGrid, Dictionary<ObjectId, Extents3d> BoundsCache, double CellSize) CreateSpatialLookupForSplits(List<GeometryWrapperBase> boundaryLines, Transaction transaction, double minCellSize = 10.0)
        {
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> lookupGrid = new Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>();
            Dictionary<ObjectId, Extents3d> boundsCache = new Dictionary<ObjectId, Extents3d>();
            // The first pass reads each curve's extents once, so the cell size can be derived from
            // all boxes before any edge is placed in the grid.
            foreach (EdgeWrapperBase boundaryEdge in boundaryLines.OfType<EdgeWrapperBase>())
            {
                if (!boundaryEdge.ObjectId.IsValid || boundaryEdge.ObjectId.IsErased)
                {
                    continue;
                }
                if (transaction.GetObject(boundaryEdge.ObjectId, OpenMode.ForRead) is Curve boundaryCurve)
                {
                    boundsCache[boundaryEdge.ObjectId] = boundaryCurve.GeometricExtents;
                }
            }
            // The minimum is raised to at least 1.0 even if the caller passes zero or a negative
            // value. Together with ComputeAdaptiveGridCellSize this keeps cellSize at 1.0 or more
            // for the divisions below.
            double cellSize = ComputeAdaptiveGridCellSize(boundsCache.Values, Math.Max(minCellSize, 1.0));
            foreach (EdgeWrapperBase boundaryEdge in boundaryLines.OfType<EdgeWrapperBase>())
            {
                if (!boundsCache.TryGetValue(boundaryEdge.ObjectId, out var bounds))
                {
                    continue;
                }
                // Floor on the minimum and ceiling on the maximum can register one extra cell on
                // the high side. For example, with cell size 10 and X from 12 to 27 the cells are
                // 1 to 3. An edge ending exactly at X=20 still gets cells 1 to 2, so it is found
                // from either side of that line.
                int minCellX = (int)Math.Floor(bounds.MinPoint.X / cellSize), minCellY = (int)Math.Floor(bounds.MinPoint.Y / cellSize);
                int maxCellX = (int)Math.Ceiling(bounds.MaxPoint.X / cellSize), maxCellY = (int)Math.Ceiling(bounds.MaxPoint.Y / cellSize);
                for (int cellX = minCellX; cellX <= maxCellX; cellX++)
                {
                    for (int cellY = minCellY; cellY <= maxCellY; cellY++)
                    {
                        Tuple<int, int> cellKey = Tuple.Create(cellX, cellY);
                        if (!lookupGrid.TryGetValue(cellKey, out var gridEdges))
                        {
                            gridEdges = new List<EdgeWrapperBase>();
                            lookupGrid[cellKey] = gridEdges;
                        }
                        // A long edge is added to every cell it covers, so lookups must remove
                        // repeats, which GetCandidateBoundaryLinesForSplits does with its seen
                        // set.
                        gridEdges.Add(boundaryEdge);
                    }
                }
            }
            return (lookupGrid, boundsCache, cellSize);
        }

        /// <summary>
        /// Uses one eighth of the average plan diagonal of the boxes, but never less than the
        /// minimum. For example, diagonals of 80 and 240 average 160, giving 20, which beats a
        /// minimum of 10. With no boxes the minimum is returned, so no division by zero happens.
        /// </summary>
        private static double ComputeAdaptiveGridCellSize(IEnumerable<Extents3d> boundsList, double minCellSize)
        {
            double totalDiagonal = 0.0;
            int edgeCount = 0;
            foreach (Extents3d bounds in boundsList)
            {
                double dx = bounds.MaxPoint.X - bounds.MinPoint.X;
                double dy = bounds.MaxPoint.Y - bounds.MinPoint.Y;
                totalDiagonal += Math.Sqrt(dx * dx + dy * dy);
                edgeCount++;
            }
            if (edgeCount == 0)
            {
                return minCellSize;
            }
            return Math.Max(minCellSize, totalDiagonal / (double)edgeCount / 8.0);
        }

        /// <summary>
        /// Lazily yields each distinct edge registered in any cell that the current edge's box
        /// overlaps, after widening that box by 0.1 on each side. The results are coarse
        /// candidates, not checked intersections, and may include the current edge itself. An edge
        /// missing from the cache has its extents read through the transaction, and a non-curve
        /// yields nothing. As an iterator it runs only when enumerated, so the transaction must
        /// still be open then.
        /// </summary>
        public static IEnumerable<EdgeWrapperBase> GetCandidateBoundaryLinesForSplits(Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup, Dictionary<ObjectId, Extents3d> boundsCache, EdgeWrapperBase currentEdge, Transaction transaction, double cellSize = 10.0)
        {
            if (!boundsCache.TryGetValue(currentEdge.ObjectId, out var currentBounds))
            {
                if (!(transaction.GetObject(currentEdge.ObjectId, OpenMode.ForRead) is Curve currentCurve))
                {
                    yield break;
                }
                currentBounds = currentCurve.GeometricExtents;
            }
            // cellSize must be the value returned with the grid, or these indexes address the
            // wrong cells. The 0.1 padding also pulls in boundaries that stop just short of the
            // current edge's box.
            int minCellX = (int)Math.Floor((currentBounds.MinPoint.X - 0.1) / cellSize);
            int minCellY = (int)Math.Floor((currentBounds.MinPoint.Y - 0.1) / cellSize);
            int maxCellX = (int)Math.Ceiling((currentBounds.MaxPoint.X + 0.1) / cellSize);
            int maxCellY = (int)Math.Ceiling((currentBounds.MaxPoint.Y + 0.1) / cellSize);
            HashSet<ObjectId> seen = new HashSet<ObjectId>();
            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
            {
                for (int cellY = minCellY; cellY <= maxCellY; cellY++)
                {
                    Tuple<int, int> cellKey = Tuple.Create(cellX, cellY);
                    if (!spatialLookup.TryGetValue(cellKey, out var gridEdges))
                    {
                        continue;
                    }
                    // The filter is evaluated lazily for each element, so an edge added to seen
                    // earlier, whether from another cell or from this same list, is skipped.
                    foreach (EdgeWrapperBase candidate in gridEdges.Where((EdgeWrapperBase c) => !seen.Contains(c.ObjectId)))
                    {
                        seen.Add(candidate.ObjectId);
                        yield return candidate;
                    }
                }
            }
        }

        /// <summary>
        /// Collects split points on one edge from crossings and endpoint touches with boundary
        /// edges. They are stored by distance along the curve in a new SplitInfo, which is also
        /// assigned to the edge on success. The SplitInfo is seeded with the start and end
        /// distances and stays at ActionResultType.None until an extra point is accepted, which
        /// turns it Valid. A null policy falls back to GradingSplitPolicy.Instance. Early exits
        /// return the bare SplitInfo without setting it on the edge.
        /// </summary>
        public static SplitInfo SplitWithOtherCurves(EdgeWrapperBase edgeWrapperBase, List<GeometryWrapperBase> boundaryLines, Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup = null, Dictionary<ObjectId, Extents3d> boundsCache = null, ISplitPolicy policy = null, double spatialCellSize = 10.0, Dictionary<ObjectId, bool> boundaryUsabilityCache = null)
        {
            if (policy == null)
            {
                policy = GradingSplitPolicy.Instance;
            }
            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Start", $"Starting split with other curves for edge {edgeWrapperBase.ObjectId.Handle}", new Dictionary<string, object>
            {
                { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                { "EdgeType", edgeWrapperBase.GetType().Name }
            });
            _logger.LogOperation("CurveUtils.SplitWithOtherCurves", "Starting split operation for preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                { "EdgeType", edgeWrapperBase.GetType().Name },
                { "LayerName", edgeWrapperBase.LayerName },
                { "BoundaryLinesCount", boundaryLines?.Count ?? 0 }
            });
            GradingFeatureLinesLogger.Debug($"\nProcessing split for {edgeWrapperBase.GetType().Name} on layer {edgeWrapperBase.LayerName} (ID: {edgeWrapperBase.ObjectId.Handle})\n");
            SplitInfo newSplitInfo = new SplitInfo(edgeWrapperBase);
            // Starting at None lets a caller tell "nothing to split" apart from a successful
            // split. Only an accepted extra point below flips it to Valid.
            newSplitInfo.ToggleIsValid(LORDETEC.Civil3D.Common.Types.ActionResultType.None);
            if (boundaryLines == null)
            {
                boundaryLines = new List<GeometryWrapperBase>();
            }
            // The transaction is not a parameter. The top transaction of the active document is
            // used, so the caller must already have one started. Without it the method logs and
            // returns an unassigned result.
            Transaction actTrans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (actTrans == null)
            {
                string message = "No active transaction found.";
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error", "Failed to split curve during preparation check", new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "ErrorType", "NoActiveTransaction" },
                    { "Error", message }
                });
                GradingFeatureLinesLogger.Debug($"\nFailed to split curve: No active transaction found for edge {edgeWrapperBase.ObjectId.Handle}\n");
                return newSplitInfo;
            }
            Curve curve = actTrans.GetObject(edgeWrapperBase.ObjectId, OpenMode.ForWrite) as Curve;
            // The as cast gives null for an object that is not a curve, so this guard also catches
            // wrappers that point at other entity types.
            if (curve == null || !curve.ObjectId.IsValid || curve.ObjectId.IsErased || curve.ObjectId.IsNull)
            {
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error", "Invalid curve during preparation check", new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "ErrorType", "InvalidCurve" },
                    { "IsNull", curve == null },
                    { "IsValid", curve?.ObjectId.IsValid.ToString() ?? "N/A" },
                    { "IsErased", curve?.ObjectId.IsErased.ToString() ?? "N/A" }
                });
                GradingFeatureLinesLogger.Debug($"\nInvalid curve for split operation: {edgeWrapperBase.ObjectId.Handle}\n");
                return newSplitInfo;
            }
            if (!Checker.IsCurveUsable(curve))
            {
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error", "Curve is not usable for split distance calculation", new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "CurveType", ((object)curve).GetType().Name }
                });
                return newSplitInfo;
            }
            // With trimmed geometry, the cached polyline replaces the database curve for all
            // extents, distances and intersections below. Split distances are then measured along
            // the trimmed shape, while the usability check above applied only to the database
            // curve.
            if (edgeWrapperBase.HasTrimmedGeometry)
            {
                Polyline trimmedPolyline = edgeWrapperBase.GetCachedPolyline();
                if (trimmedPolyline != null)
                {
                    curve = trimmedPolyline;
                }
            }
            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.CurveInfo", "Curve information for split during preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                { "StartPoint", $"{curve.StartPoint.X},{curve.StartPoint.Y},{curve.StartPoint.Z}" },
                { "EndPoint", $"{curve.EndPoint.X},{curve.EndPoint.Y},{curve.EndPoint.Z}" },
                { "StartParam", curve.StartParam },
                { "EndParam", curve.EndParam },
                { "CurveType", ((object)curve).GetType().Name }
            });
            // The start and end distances are stored first as keys, and later endpoint tests
            // compare against them. For example, a curve 100 long gives keys 0 and 100, and a
            // crossing at distance 40 becomes a third entry.
            double startDistance = curve.GetDistanceAtParameter(curve.StartParam);
            double endDistance = curve.GetDistanceAtParameter(curve.EndParam);
            newSplitInfo.ParameterPointPairs = new Dictionary<double, PointDistancePair>
            {
                [startDistance] = new PointDistancePair(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.StartPoint)), startDistance),
                [endDistance] = new PointDistancePair(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.EndPoint)), endDistance)
            };
            // This one policy tolerance drives point-on-curve acceptance, endpoint matching, the
            // Z-separation count and the widening of the touch box.
            double pointOnCurveTolerance = policy.PointOnCurveTolerance;
            // Extents and endpoints are captured once here because every boundary pair below
            // reuses them.
            Extents3d curveExtents = curve.GeometricExtents;
            Point3d curveStart = curve.StartPoint;
            Point3d curveEnd = curve.EndPoint;
            if (DocumentManager.EnableDebugLogging)
            {
                // This count is only logged. It is computed only with debug logging on because it
                // scans the whole boundary list.
                int validBoundaryLinesCount = boundaryLines.Count((GeometryWrapperBase bl) => bl is EdgeWrapperBase boundaryEdge && !boundaryEdge.ObjectId.Equals((object)edgeWrapperBase.ObjectId) && boundaryEdge.ObjectId.IsValid && !boundaryEdge.ObjectId.IsErased);
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.BoundaryLines", "Valid boundary lines for split during preparation check", new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "TotalBoundaryLines", boundaryLines.Count },
                    { "ValidBoundaryLines", validBoundaryLinesCount }
                });
            }
            int intersectionPointsCount = 0;
            int boundaryLinesTested = 0;
            int splitPointsAdded = 0;
            // Snapshot of the shared counter. If no pair is tested during this call it stays
            // equal, and EdgesWithNoCandidates is incremented at the end.
            long pairsBefore = PairsTested;
            IEnumerable<EdgeWrapperBase> candidateBoundaryLines;
            // The grid is used only when both grid and cache are given. Otherwise every boundary
            // line is a candidate, and any non-null entry that is not an EdgeWrapperBase makes the
            // Cast throw when the list is materialised.
            if (spatialLookup != null && boundsCache != null)
            {
                candidateBoundaryLines = GetCandidateBoundaryLinesForSplits(spatialLookup, boundsCache, edgeWrapperBase, actTrans, spatialCellSize);
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.UsingSpatialIndex", "Using spatial index for split candidate lookup", new Dictionary<string, object>
                {
                    { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                    { "TotalBoundaryLines", boundaryLines.Count }
                });
            }
            else
            {
                candidateBoundaryLines = boundaryLines.Cast<EdgeWrapperBase>();
            }
            // Materialising here runs the lazy grid lookup now, inside the transaction. It also
            // drops nulls, the edge itself, and invalid or erased ids.
            List<EdgeWrapperBase> validCandidates = (from bl in candidateBoundaryLines
                where bl != null && !bl.ObjectId.Equals((object)edgeWrapperBase.ObjectId) && bl.ObjectId.IsValid && !bl.ObjectId.IsErased
                select bl).ToList();
            EdgesProcessed++;
            MarkLiveProgress(edgeWrapperBase, validCandidates.Count);
            foreach (EdgeWrapperBase boundaryEdgeWrapper in validCandidates)
            {
                // The policy can exclude a pair before any geometry is read. Such skips do not
                // count toward PairsTested.
                if (policy.ShouldSkipBoundary(edgeWrapperBase, boundaryEdgeWrapper))
                {
                    if (DocumentManager.EnableDebugLogging)
                    {
                        _logger.LogOperation("CurveUtils.SplitWithOtherCurves.SkipBoundary", "Skipping boundary line due to overlapping segments during preparation check", new Dictionary<string, object>
                        {
                            { "ProcessContext", "PreparationCheck" },
                            { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                            { "BoundaryEdgeId", boundaryEdgeWrapper.ObjectId.Handle.Value },
                            { "Reason", "OverlappingSegments" }
                        });
                    }
                    continue;
                }
                boundaryLinesTested++;
                Curve boundaryCurve = actTrans.GetObject(boundaryEdgeWrapper.ObjectId, OpenMode.ForRead) as Curve;
                bool boundaryUsable;
                // When a cache dictionary is passed, each boundary id is checked once and the
                // stored answer is reused by later calls that share the same dictionary.
                if (boundaryUsabilityCache == null || !boundaryUsabilityCache.TryGetValue(boundaryEdgeWrapper.ObjectId, out boundaryUsable))
                {
                    boundaryUsable = Checker.IsCurveUsable(boundaryCurve);
                    if (boundaryUsabilityCache != null)
                    {
                        boundaryUsabilityCache[boundaryEdgeWrapper.ObjectId] = boundaryUsable;
                    }
                }
                if (!boundaryUsable)
                {
                    continue;
                }
                Extents3d boundaryExtents = boundaryCurve.GeometricExtents;
                PairsTested++;
                MarkLiveProgress(edgeWrapperBase, validCandidates.Count);
                // This is only a counter. Pairs separated in Z still go on to the overlap test
                // below, which in plan mode accepts them.
                if (CrossesInPlanButNotInZ(curveExtents, boundaryExtents, pointOnCurveTolerance))
                {
                    ZPlanOnlyPairs++;
                }
                // Extents prefilter: plan-only overlap when intersecting in plan, otherwise
                // Checker.DoExtentsOverlap decides. Only pairs that pass are intersected or
                // touch-tested.
                if ((policy.IntersectInPlan ? DoExtentsOverlapInPlan(curveExtents, boundaryExtents) : Checker.DoExtentsOverlap(curveExtents, boundaryExtents)))
                {
                    if (DocumentManager.EnableDebugLogging)
                    {
                        _logger.LogOperation("CurveUtils.SplitWithOtherCurves.ProcessingBoundary", "Processing boundary line for potential intersection during preparation check", new Dictionary<string, object>
                        {
                            { "ProcessContext", "PreparationCheck" },
                            { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                            { "BoundaryEdgeId", boundaryEdgeWrapper.ObjectId.Handle.Value },
                            { "BoundaryType", boundaryEdgeWrapper.GetType().Name },
                            { "BoundaryLayer", boundaryEdgeWrapper.LayerName },
                            { "ExtentsOverlap", true },
                            { "BoundaryIndex", boundaryLinesTested }
                        });
                    }
                    using Point3dCollection intersectionPoints = new Point3dCollection();
                    try
                    {
                        // In plan mode both curves are intersected as projected onto the XY plane
                        // through the origin, so crossings are found regardless of elevation.
                        // Intersect.OnBothOperands extends neither curve. Each raw point is then
                        // projected back onto both curves below, so the stored point and distance
                        // come from the curve itself.
                        if (policy.IntersectInPlan)
                        {
                            using Plane intersectPlane = new Plane(Point3d.Origin, Vector3d.ZAxis);
                            curve.IntersectWith(boundaryCurve, Intersect.OnBothOperands, intersectPlane, intersectionPoints, IntPtr.Zero, IntPtr.Zero);
                        }
                        else
                        {
                            curve.IntersectWith(boundaryCurve, Intersect.OnBothOperands, intersectionPoints, IntPtr.Zero, IntPtr.Zero);
                        }
                        intersectionPointsCount += intersectionPoints.Count;
                        IntersectPointsFound += intersectionPoints.Count;
                        if (DocumentManager.EnableDebugLogging)
                        {
                            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.IntersectionCheck", "Intersection check results during preparation check", new Dictionary<string, object>
                            {
                                { "ProcessContext", "PreparationCheck" },
                                { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                { "BoundaryEdgeId", boundaryEdgeWrapper.ObjectId.Handle.Value },
                                { "IntersectionPointsFound", intersectionPoints.Count },
                                { "BoundaryStartPoint", $"{boundaryCurve.StartPoint.X},{boundaryCurve.StartPoint.Y},{boundaryCurve.StartPoint.Z}" },
                                { "BoundaryEndPoint", $"{boundaryCurve.EndPoint.X},{boundaryCurve.EndPoint.Y},{boundaryCurve.EndPoint.Z}" }
                            });
                        }
                        // A dense pair is counted and its points ignored, but control still falls
                        // through to the touch test after this try block.
                        if (intersectionPoints.Count > MaxIntersectPointsToProcess)
                        {
                            DenseIntersectPairsSkipped++;
                        }
                        else
                        {
                            // Each raw point must project onto both curves within tolerance, or it
                            // is dropped. The source projection supplies the split distance.
                            foreach (Point3d intersectionPoint in intersectionPoints)
                            {
                                (Point3d, double)? pointOnSourceCurve = PointOnCurveForPolicy(curve, intersectionPoint, pointOnCurveTolerance, policy);
                                (Point3d, double)? pointOnBoundaryCurve = PointOnCurveForPolicy(boundaryCurve, intersectionPoint, pointOnCurveTolerance, policy);
                                if (!pointOnSourceCurve.HasValue || !pointOnBoundaryCurve.HasValue)
                                {
                                    continue;
                                }
                                double distance = pointOnSourceCurve.Value.Item2;
                                Point3d curveIntersectPoint = pointOnSourceCurve.Value.Item1;
                                Point3d sourcePoint = pointOnSourceCurve.Value.Item1;
                                Point3d boundaryIntersectPoint = pointOnBoundaryCurve.Value.Item1;
                                // Gap between the two projections, measured in plan or in 3D to
                                // match the policy. For example, with tolerance 0.01, projections
                                // 0.02 apart mean the point is not a shared crossing and it is
                                // skipped.
                                double distanceToBoundary = (policy.IntersectInPlan ? new Point3d(sourcePoint.X, sourcePoint.Y, 0.0).DistanceTo(new Point3d(boundaryIntersectPoint.X, boundaryIntersectPoint.Y, 0.0)) : sourcePoint.DistanceTo(boundaryIntersectPoint));
                                if (DocumentManager.EnableDebugLogging)
                                {
                                    _logger.LogOperation("CurveUtils.SplitWithOtherCurves.PointAnalysis", "Analyzing intersection point during preparation check", new Dictionary<string, object>
                                    {
                                        { "ProcessContext", "PreparationCheck" },
                                        { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                        { "BoundaryEdgeId", boundaryEdgeWrapper.ObjectId.Handle.Value },
                                        { "PointDistance", distance },
                                        { "Point", $"{curveIntersectPoint.X},{curveIntersectPoint.Y},{curveIntersectPoint.Z}" }
                                    });
                                }
                                if (distanceToBoundary > pointOnCurveTolerance)
                                {
                                    if (DocumentManager.EnableDebugLogging)
                                    {
                                        GradingFeatureLinesLogger.Debug($"\nSkipping endpoint: {curveIntersectPoint.X},{curveIntersectPoint.Y},{curveIntersectPoint.Z}\n");
                                    }
                                    continue;
                                }
                                // A point is flagged as an endpoint when its distance is within
                                // 1e-6 of the start or end distance, or when it lies within
                                // tolerance of that end point. For example, with length 100 and
                                // tolerance 0.01, a crossing at distance 99.995 is flagged as the
                                // end, and the policy decides whether such end splits are dropped.
                                bool isStartPoint = Math.Abs(distance - startDistance) <= 1E-06 || curveIntersectPoint.DistanceTo(curveStart) <= pointOnCurveTolerance;
                                bool isEndPoint = Math.Abs(distance - endDistance) <= 1E-06 || curveIntersectPoint.DistanceTo(curveEnd) <= pointOnCurveTolerance;
                                if (policy.ShouldSuppressSplitAtEndpoint(edgeWrapperBase, isStartPoint, isEndPoint))
                                {
                                    continue;
                                }
                                // The node position is either the raw intersection point, which
                                // the boundary's own split can share, or the source curve
                                // projection, depending on policy. The key is always the source
                                // distance.
                                PointDistancePair splitPointData = new PointDistancePair(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(policy.UseSharedIntersectionPointForNodes ? intersectionPoint : curveIntersectPoint)), distance);
                                // AddParameterPointPair reports whether the pair was taken. Only
                                // then is the result marked Valid and counted.
                                if (newSplitInfo.AddParameterPointPair(splitPointData))
                                {
                                    newSplitInfo.ToggleIsValid(LORDETEC.Civil3D.Common.Types.ActionResultType.Valid);
                                    splitPointsAdded++;
                                    if (DocumentManager.EnableDebugLogging)
                                    {
                                        _logger.LogOperation("CurveUtils.SplitWithOtherCurves.AddedSplitPoint", "Added split point during preparation check", new Dictionary<string, object>
                                        {
                                            { "ProcessContext", "PreparationCheck" },
                                            { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                                            { "BoundaryEdgeId", boundaryEdgeWrapper.ObjectId.Handle.Value },
                                            { "PointDistance", distance },
                                            { "Point", $"{curveIntersectPoint.X},{curveIntersectPoint.Y},{curveIntersectPoint.Z}" },
                                            { "TotalSplitPoints", newSplitInfo.ParameterPointPairs.Count }
                                        });
                                        GradingFeatureLinesLogger.Debug($"\nAdded split point at {curveIntersectPoint.X},{curveIntersectPoint.Y},{curveIntersectPoint.Z} (distance: {distance})\n");
                                    }
                                }
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception curveIntersectEx)
                    {
                        _logger.LogError("CurveUtils.SplitWithOtherCurves.IntersectionError", $"Intersection failed during preparation check: {edgeWrapperBase.ObjectId.Handle.Value}", curveIntersectEx, new Dictionary<string, object>
                        {
                            { "ProcessContext", "PreparationCheck" },
                            { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                            { "BoundaryEdgeId", boundaryEdgeWrapper.ObjectId.Handle.Value },
                            { "ErrorType", curveIntersectEx.GetType().Name },
                            { "ErrorMessage", curveIntersectEx.Message }
                        });
                        GradingFeatureLinesLogger.Debug("\nIntersection failed: " + curveIntersectEx.Message + "\n");
                        _logger.LogError("CurveUtils.SplitWithOtherCurves.IntersectionError", "Intersection failed: " + curveIntersectEx.Message, curveIntersectEx, new Dictionary<string, object>
                        {
                            { "EdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                            { "ErrorMessage", curveIntersectEx.Message }
                        });
                        continue;
                    }
                    // Looks for boundary endpoints lying on the source edge, such as a boundary
                    // that ends on it, and splits there when the policy allows it for this pair.
                    if (policy.ShouldSplitAtTouchingEndpoint(edgeWrapperBase, boundaryEdgeWrapper))
                    {
                        for (int endpointIndex = 0; endpointIndex < 2; endpointIndex++)
                        {
                            Point3d endpoint = ((endpointIndex == 0) ? boundaryCurve.StartPoint : boundaryCurve.EndPoint);
                            // Cheap box test first. The endpoint must lie within the source
                            // extents widened by the tolerance, with Z included unless working in
                            // plan. Far endpoints are rejected without a closest-point query.
                            bool endpointInBounds = endpoint.X >= curveExtents.MinPoint.X - pointOnCurveTolerance && endpoint.X <= curveExtents.MaxPoint.X + pointOnCurveTolerance && endpoint.Y >= curveExtents.MinPoint.Y - pointOnCurveTolerance && endpoint.Y <= curveExtents.MaxPoint.Y + pointOnCurveTolerance && (policy.IntersectInPlan || (endpoint.Z >= curveExtents.MinPoint.Z - pointOnCurveTolerance && endpoint.Z <= curveExtents.MaxPoint.Z + pointOnCurveTolerance));
                            if (!endpointInBounds)
                            {
                                TouchTestsBoundsRejected++;
                                continue;
                            }
                            TouchTestsRun++;
                            (Point3d, double)? endpointOnSourceCurve = PointOnCurveForPolicy(curve, endpoint, pointOnCurveTolerance, policy);
                            if (!endpointOnSourceCurve.HasValue)
                            {
                                continue;
                            }
                            TouchHits++;
                            double touchDistance = endpointOnSourceCurve.Value.Item2;
                            Point3d foundPoint = endpointOnSourceCurve.Value.Item1;
                            bool touchIsStart = Math.Abs(touchDistance - startDistance) <= 1E-06 || foundPoint.DistanceTo(curveStart) <= pointOnCurveTolerance;
                            bool touchIsEnd = Math.Abs(touchDistance - endDistance) <= 1E-06 || foundPoint.DistanceTo(curveEnd) <= pointOnCurveTolerance;
                            // Unlike crossings, touches at the source's own start or end are
                            // dropped here without asking the policy, because those distances are
                            // already seeded.
                            if (!(touchIsStart || touchIsEnd))
                            {
                                PointDistancePair touchPointData = new PointDistancePair(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(policy.UseSharedIntersectionPointForNodes ? endpoint : foundPoint)), touchDistance);
                                if (newSplitInfo.AddParameterPointPair(touchPointData))
                                {
                                    newSplitInfo.ToggleIsValid(LORDETEC.Civil3D.Common.Types.ActionResultType.Valid);
                                    splitPointsAdded++;
                                }
                            }
                        }
                    }
                }
            }
            if (PairsTested == pairsBefore)
            {
                EdgesWithNoCandidates++;
            }
            // Subtracting two removes the seeded start and end entries from the logged split
            // count.
            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Complete", "Split operation completed during preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "SourceEdgeId", edgeWrapperBase.ObjectId.Handle.Value },
                { "TotalSplitPointsAdded", newSplitInfo.ParameterPointPairs.Count - 2 },
                { "SplitInfoValid", newSplitInfo.IsValid }
            });
            GradingFeatureLinesLogger.Debug($"\nSplit operation completed with {newSplitInfo.ParameterPointPairs.Count - 2} split points for {edgeWrapperBase.GetType().Name} on layer {edgeWrapperBase.LayerName}\n");
            // The edge is updated only on this path. The early exits above leave its previous
            // SplitInfo in place.
            edgeWrapperBase.SplitInfo = newSplitInfo;
            return newSplitInfo;
        }

        /// <summary>
        /// Built once, when the class is first used, from the global tolerance at that moment. A
        /// later change to that tolerance does not reach this comparer.
        /// </summary>
        public static CustomPoint3dComparer _comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

        /// <summary>
        /// Rebuilds an edge from the split points in its SplitInfo. It builds a polyline with
        /// vertices at those distances, wraps it as a poly edge (linked to the feature line when
        /// the old edge has one), explodes it into sub-edges, and reattaches the old edge's nodes
        /// by plan position. With addToDb the polyline's id becomes the edge id and it is not
        /// disposed here. Otherwise the old id and curve are kept and the polyline is disposed. An
        /// active top transaction and a non-null old SplitInfo are required.
        /// </summary>
        public static void ProcessSplitPoints(out EdgeWrapperBase edgeWrapper, EdgeWrapperBase oldEdgeWrapper, bool addToDb)
        {
            _logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints", "Starting to process split points for preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "EdgeId", oldEdgeWrapper.ObjectId.Handle.Value },
                { "EdgeType", oldEdgeWrapper.GetType().Name },
                { "LayerName", oldEdgeWrapper.LayerName },
                { "SplitInfoValid", oldEdgeWrapper.SplitInfo?.IsValid ?? false },
                { "SplitPointCount", oldEdgeWrapper.SplitInfo?.ParameterPointPairs?.Count ?? 0 },
                { "AddToDb", addToDb }
            });
            GradingFeatureLinesLogger.Debug($"\nProcessing split points for {oldEdgeWrapper.GetType().Name} on layer {oldEdgeWrapper.LayerName} (ID: {oldEdgeWrapper.ObjectId.Handle})\n");
            Transaction actTrans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            // Wall-clock start, used for the duration logged at the end.
            DateTime processingStartTime = DateTime.Now;
            _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.ConstructPolyline_{oldEdgeWrapper.Index}", "Constructing polyline for preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "EdgeId", oldEdgeWrapper.ObjectId.Handle.Value },
                { "EdgeType", oldEdgeWrapper.GetType().Name },
                { "SplitPointCount", oldEdgeWrapper.SplitInfo?.ParameterPointPairs?.Count ?? 0 },
                { "AddToDb", addToDb }
            });
            OpenMode openMode = (addToDb ? OpenMode.ForWrite : OpenMode.ForRead);
            // Opens the object named by the SplitInfo's own edge wrapper, in write mode only when
            // results go to the database.
            Curve originalCurve = actTrans.GetObject(oldEdgeWrapper.SplitInfo.EdgeWrapperBase.ObjectId, openMode) as Curve;
            Polyline originalPolyline = originalCurve as Polyline;
            // A curve that is not a polyline is converted into a temporary polyline, which is
            // disposed once the new polyline exists. Trimmed geometry takes precedence over both
            // as the source.
            Polyline originalConvertedPolyline = ((originalPolyline == null) ? Converter.ConvertToPolyline(originalCurve) : null);
            Polyline geometryPolyline = (oldEdgeWrapper.HasTrimmedGeometry ? oldEdgeWrapper.GetCachedPolyline() : null);
            Polyline sourcePolyline = geometryPolyline ?? originalPolyline ?? originalConvertedPolyline;
            // With a polyline source, original or trimmed, the SplitInfo is used as it is. For
            // other curves, Point3dUtils.AddNodeParametersToSplitInfo adds entries from the
            // original curve first.
            SplitInfo splitInfoToUse = ((originalPolyline != null || geometryPolyline != null) ? oldEdgeWrapper.SplitInfo : Point3dUtils.AddNodeParametersToSplitInfo(oldEdgeWrapper.SplitInfo, originalCurve));
            List<PointDistancePair> pointsOrderedByDistance = splitInfoToUse.GetParameterPointPairsOrderedByDistance();
            List<Point3dWrapper> pointslist = pointsOrderedByDistance.Select((PointDistancePair ppp) => ppp.Point).ToList();
            // The point list is cleaned of repeats for the point-based fallback. The distance list
            // below is built from all ordered pairs instead.
            pointslist = Point3dUtils.RemoveDuplicatePoints(pointslist, oldEdgeWrapper.Index);
            _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.PolylinePoints_{oldEdgeWrapper.Index}", "Creating polyline from points during preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "PointCount", pointslist.Count },
                { "CurveId", ((DBObject)originalCurve).ObjectId.Handle.ToString() },
                { "CurveType", ((object)originalCurve).GetType().Name },
                { "IsPolyline", originalPolyline != null },
                { "AddToDb", addToDb }
            });
            GradingFeatureLinesLogger.Debug($"\nCreating polyline from {pointslist.Count} points for curve {((DBObject)originalCurve).ObjectId.Handle}\n");
            Polyline polyline;
            // Preferred path: vertices are inserted at the split distances along the source
            // polyline, so its existing shape is kept rather than rebuilt from points only.
            if (sourcePolyline != null)
            {
                List<double> splitDistances = new List<double>(pointsOrderedByDistance.Count);
                foreach (PointDistancePair pair in pointsOrderedByDistance)
                {
                    if (pair != null)
                    {
                        splitDistances.Add(pair.Distance);
                    }
                }
                polyline = PolyEdgeWrapperUtils.CreatePolylineWithSplitVerticesFromDistances(sourcePolyline, splitDistances);
            }
            else
            {
                polyline = PolyEdgeWrapperUtils.CreatePolylineFromPoints(pointslist, originalCurve, false, null);
            }
            originalConvertedPolyline?.Dispose();
            // Using a null resource is allowed. When addToDb is false the polyline is disposed at
            // the end of this block, which is why the wrapper's Curve is set to the old curve in
            // that case.
            using (addToDb ? null : polyline)
            {
                polyline.SetPropertiesFrom(originalCurve);
                // The closed flag is copied only from a stored polyline. Trimmed or converted
                // sources keep whatever closure the builder produced.
                if (originalPolyline != null && geometryPolyline == null)
                {
                    polyline.Closed = originalPolyline.Closed;
                }
                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.CreateWrapper_{oldEdgeWrapper.Index}", "Creating poly edge wrapper during preparation check", new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "PolylineVertexCount", polyline.NumberOfVertices },
                    { "HasFeatureLine", oldEdgeWrapper.FeatureLineObjectId.HasValue },
                    { "AddToDb", addToDb }
                });
                ObjectId resultObjectId = (addToDb ? ((DBObject)polyline).ObjectId : oldEdgeWrapper.ObjectId);
                // Feature-line edges get a wrapper tied to the feature line and receive the
                // original curve's id. Other edges receive resultObjectId.
                edgeWrapper = ((!oldEdgeWrapper.FeatureLineObjectId.HasValue) ? PolyEdgeWrapperUtils.CreatePolyEdgeWrapper(polyline, oldEdgeWrapper.SplitInfo, resultObjectId, oldEdgeWrapper.Attributes, oldEdgeWrapper.JsonLayerName, oldEdgeWrapper) : PolyEdgeWrapperUtils.CreatePolyEdgeWrapperFromFeatureline(polyline, oldEdgeWrapper.FeatureLineObjectId.Value, oldEdgeWrapper.FeatureLineReference, oldEdgeWrapper.SplitInfo, ((DBObject)originalCurve).ObjectId, oldEdgeWrapper.Attributes, oldEdgeWrapper.JsonLayerName, oldEdgeWrapper));
                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.ExplodePolyline_{oldEdgeWrapper.Index}", "Exploding polyline into segments during preparation check", new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "PolylineVertexCount", polyline.NumberOfVertices },
                    { "EdgeId", resultObjectId.Handle.Value },
                    { "AddToDb", addToDb }
                });
                // Sub-edges are cut from the new polyline and later handed to the wrapper as its
                // segments.
                List<EdgeWrapperBase> subs = Exploder.ExplodePolyline(polyline, originalCurve, oldEdgeWrapper, "ProcessSplitPoints");
                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.SegmentResults_{oldEdgeWrapper.Index}", "Segment creation completed during preparation check", new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "SegmentCount", subs.Count },
                    { "WrapperHandle", resultObjectId.Handle.ToString() },
                    { "SegmentTypes", string.Join(", ", subs.Select((EdgeWrapperBase s) => s.GetType().Name).Distinct()) },
                    { "AddToDb", addToDb }
                });
                GradingFeatureLinesLogger.Debug($"\n{splitInfoToUse.ParameterPointPairs.Count} points constructed for Curve {resultObjectId.Handle}\n");
                if (splitInfoToUse != null && edgeWrapper.SplitInfo != null)
                {
                    edgeWrapper.SplitInfo = splitInfoToUse;
                    _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.PreserveSplitData_{oldEdgeWrapper.Index}", "Preserved split data during edge reconstruction", new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "SplitPairsPreserved", edgeWrapper.SplitInfo.ParameterPointPairs.Count },
                        { "RemovedSplitPairsPreserved", edgeWrapper.SplitInfo.RemovedParameterPointPairs.Count },
                        { "UpdatedSplitInfoUsed", true },
                        { "AddToDb", addToDb }
                    });
                }
                // With addToDb the wrapper points at the new polyline. Otherwise it keeps the old
                // id and curve, because the polyline is about to be disposed.
                edgeWrapper.Attributes.ObjectId = (addToDb ? ((DBObject)polyline).ObjectId : oldEdgeWrapper.ObjectId);
                edgeWrapper.ObjectId = (addToDb ? ((DBObject)polyline).ObjectId : oldEdgeWrapper.ObjectId);
                edgeWrapper.Curve = (addToDb ? polyline : oldEdgeWrapper.Curve);
                if (oldEdgeWrapper.HasTrimmedGeometry)
                {
                    edgeWrapper.ApplyTrimmedGeometry(oldEdgeWrapper.TrimmedGeometry);
                }
                // A split result still at None becomes Valid, with Value set to the entry count of
                // the old SplitInfo, start and end included.
                if (edgeWrapper.Attributes.SplitResult.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.None || (int)edgeWrapper.Attributes.SplitResult.ActionResultType == 0)
                {
                    edgeWrapper.Attributes.SplitResult.ActionResultType = LORDETEC.Civil3D.Common.Types.ActionResultType.Valid;
                    edgeWrapper.Attributes.SplitResult.Value = oldEdgeWrapper.SplitInfo.ParameterPointPairs.Count;
                }
                // Index and end nodes are carried over so links to this edge stay intact. Start
                // and end points are copied only when the old edge has them.
                edgeWrapper.Index = oldEdgeWrapper.Index;
                (edgeWrapper as IPolySubEdgeContainer)?.AddSubSegments(subs);
                edgeWrapper.StartNode = oldEdgeWrapper.StartNode;
                edgeWrapper.EndNode = oldEdgeWrapper.EndNode;
                if (oldEdgeWrapper.StartPoint != null)
                {
                    edgeWrapper.StartPoint = oldEdgeWrapper.StartPoint;
                }
                if (oldEdgeWrapper.EndPoint != null)
                {
                    edgeWrapper.EndPoint = oldEdgeWrapper.EndPoint;
                }
                // The SplitInfo chosen above, which may include added node parameters, replaces
                // whatever the wrapper factory stored.
                edgeWrapper.SplitInfo = splitInfoToUse;
                double processingTime = (DateTime.Now - processingStartTime).TotalSeconds;
                _logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints.Complete", "Split point processing completed for preparation check", new Dictionary<string, object>
                {
                    { "ProcessContext", "PreparationCheck" },
                    { "EdgeId", resultObjectId.Handle.Value },
                    { "EdgeType", oldEdgeWrapper.GetType().Name },
                    { "PointsProcessed", splitInfoToUse.ParameterPointPairs.Count },
                    { "SegmentsCreated", subs.Count },
                    { "Duration", processingTime },
                    { "AddToDb", addToDb }
                });
                // Node resync runs only for wrappers that hold sub-edges.
                IPolySubEdgeContainer edgeWrapperPolySub = edgeWrapper as IPolySubEdgeContainer;
                if (edgeWrapperPolySub != null)
                {
                    DateTime adjacencyStartTime = DateTime.Now;
                    int adjacenciesResynced = 0;
                    int missingAdjacencies = 0;
                    CustomPoint2dComparer planComparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);
                    // Old nodes are keyed by plan XY through a tolerance comparer. When two old
                    // nodes match one key, the first one is kept.
                    Dictionary<Point2dWrapper, NodeWrapper> oldNodesByPlan = new Dictionary<Point2dWrapper, NodeWrapper>(planComparer);
                    if (oldEdgeWrapper.Nodes != null)
                    {
                        foreach (NodeWrapper originalNode in oldEdgeWrapper.Nodes.Where((NodeWrapper n) => n?.OriginalPosition != null))
                        {
                            Point2dWrapper key = new Point2dWrapper
                            {
                                X = originalNode.OriginalPosition.X,
                                Y = originalNode.OriginalPosition.Y
                            };
                            if (!oldNodesByPlan.ContainsKey(key))
                            {
                                oldNodesByPlan[key] = originalNode;
                            }
                        }
                    }
                    // Each sub-edge end that matches an old node in plan is replaced by that old
                    // node object, so links already held by it are reused. Unmatched ends keep
                    // their new node.
                    foreach (EdgeWrapperBase newSegment in edgeWrapperPolySub.SubEdgeWrappers)
                    {
                        if (!TryResyncSubEdgeNodeByPlan(newSegment, isStart: true, oldNodesByPlan, planComparer, ref adjacenciesResynced) && newSegment.StartNode?.OriginalPosition != null)
                        {
                            missingAdjacencies++;
                        }
                        if (!TryResyncSubEdgeNodeByPlan(newSegment, isStart: false, oldNodesByPlan, planComparer, ref adjacenciesResynced) && newSegment.EndNode?.OriginalPosition != null)
                        {
                            missingAdjacencies++;
                        }
                    }
                    // Rebuilds the edge's node list from the sub-edges, with old node objects
                    // taking priority.
                    MergeSplitEdgeNodes(edgeWrapper, oldEdgeWrapper, edgeWrapperPolySub, oldNodesByPlan, planComparer);
                    // Dense feature-line nodes from the old edge are passed on only when the old
                    // wrapper reports having them.
                    if (oldEdgeWrapper is IPolySubEdgeContainer oldPolySub && oldPolySub.HasDenseFeatureLineNodes)
                    {
                        edgeWrapperPolySub.PreserveDenseFeatureLineNodes(oldEdgeWrapper.Nodes);
                    }
                    double adjacencyTime = (DateTime.Now - adjacencyStartTime).TotalSeconds;
                    _logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints.AdjacencyResync", "Node adjacency resyncing completed", new Dictionary<string, object>
                    {
                        { "ProcessContext", "PreparationCheck" },
                        { "EdgeId", resultObjectId.Handle.Value },
                        { "NewNodesCount", edgeWrapper.Nodes.Count },
                        { "OldNodesCount", oldEdgeWrapper.Nodes?.Count ?? 0 },
                        { "AdjacenciesResynced", adjacenciesResynced },
                        { "Duration", adjacencyTime },
                        { "AddToDb", addToDb }
                    });
                }
                GradingFeatureLinesLogger.Debug($"\nCompleted processing split points for {oldEdgeWrapper.GetType().Name} on layer {oldEdgeWrapper.LayerName} in {processingTime:F2} seconds\n");
            }
        }

        /// <summary>
        /// Replaces one end node of a sub-edge with the old node at the same plan position and
        /// copies that node's position into the matching end point. It returns false when the
        /// sub-edge, its node, the node's position or a match is missing, and increments the
        /// counter only on success.
        /// </summary>
        private static bool TryResyncSubEdgeNodeByPlan(EdgeWrapperBase subEdge, bool isStart, Dictionary<Point2dWrapper, NodeWrapper> oldNodesByPlan, CustomPoint2dComparer planComparer, ref int adjacenciesResynced)
        {
            if (subEdge == null)
            {
                return false;
            }
            NodeWrapper nodeToResync = (isStart ? subEdge.StartNode : subEdge.EndNode);
            if (nodeToResync?.OriginalPosition == null)
            {
                return false;
            }
            Point2dWrapper nodeKey = new Point2dWrapper
            {
                X = nodeToResync.OriginalPosition.X,
                Y = nodeToResync.OriginalPosition.Y
            };
            if (!oldNodesByPlan.TryGetValue(nodeKey, out var matchingNode))
            {
                return false;
            }
            if (isStart)
            {
                subEdge.StartNode = matchingNode;
                if (matchingNode.OriginalPosition != null)
                {
                    subEdge.StartPoint = matchingNode.OriginalPosition;
                }
            }
            else
            {
                subEdge.EndNode = matchingNode;
                if (matchingNode.OriginalPosition != null)
                {
                    subEdge.EndPoint = matchingNode.OriginalPosition;
                }
            }
            adjacenciesResynced++;
            return true;
        }

        /// <summary>
        /// Builds a plan-keyed node map in which old nodes take priority, adds any new sub-edge
        /// nodes not yet present, and sets edgeWrapper.Nodes to those nodes in sub-edge order. Old
        /// nodes that sit on no sub-edge end are left out of the result. Null inputs leave the
        /// nodes unchanged.
        /// </summary>
        private static void MergeSplitEdgeNodes(EdgeWrapperBase edgeWrapper, EdgeWrapperBase oldEdgeWrapper, IPolySubEdgeContainer newPolySub, Dictionary<Point2dWrapper, NodeWrapper> oldNodesByPlan, CustomPoint2dComparer planComparer)
        {
            if (edgeWrapper == null || oldEdgeWrapper == null || newPolySub?.SubEdgeWrappers == null)
            {
                return;
            }
            Dictionary<Point2dWrapper, NodeWrapper> mergedNodes = new Dictionary<Point2dWrapper, NodeWrapper>(planComparer);
            if (oldEdgeWrapper.Nodes != null)
            {
                foreach (NodeWrapper originalNode in oldEdgeWrapper.Nodes.Where((NodeWrapper n) => n?.OriginalPosition != null))
                {
                    Point2dWrapper key = new Point2dWrapper
                    {
                        X = originalNode.OriginalPosition.X,
                        Y = originalNode.OriginalPosition.Y
                    };
                    if (!mergedNodes.ContainsKey(key))
                    {
                        mergedNodes[key] = originalNode;
                    }
                }
            }
            foreach (EdgeWrapperBase subEdge in newPolySub.SubEdgeWrappers)
            {
                AddNodeByPlan(mergedNodes, subEdge?.StartNode, planComparer);
                AddNodeByPlan(mergedNodes, subEdge?.EndNode, planComparer);
            }
            List<NodeWrapper> orderedNodes = BuildOrderedNodesAlongSubEdges(newPolySub, mergedNodes, planComparer);
            edgeWrapper.Nodes = orderedNodes;
        }

        /// <summary>
        /// Walks the sub-edges in stored order, taking the first start node and then each end node,
        /// and collapses consecutive plan duplicates. For example, sub-edges A→B and B→C give A, B,
        /// C. Null sub-edges are skipped.
        /// </summary>
        private static List<NodeWrapper> BuildOrderedNodesAlongSubEdges(IPolySubEdgeContainer newPolySub, Dictionary<Point2dWrapper, NodeWrapper> mergedNodes, CustomPoint2dComparer planComparer)
        {
            List<NodeWrapper> orderedNodes = new List<NodeWrapper>();
            if (newPolySub?.SubEdgeWrappers == null)
            {
                return orderedNodes;
            }
            bool isFirst = true;
            foreach (EdgeWrapperBase subEdge in newPolySub.SubEdgeWrappers.Where((EdgeWrapperBase subEdge) => subEdge != null))
            {
                if (isFirst)
                {
                    AppendNodeIfDistinct(orderedNodes, ResolveMergedNode(mergedNodes, subEdge.StartNode, planComparer), planComparer);
                    isFirst = false;
                }
                AppendNodeIfDistinct(orderedNodes, ResolveMergedNode(mergedNodes, subEdge.EndNode, planComparer), planComparer);
            }
            return orderedNodes;
        }

        /// <summary>
        /// Returns the mapped node at the same plan position, or the node itself when none is
        /// mapped. A node without a position gives null, so it is left out of the ordered list.
        /// </summary>
        private static NodeWrapper ResolveMergedNode(Dictionary<Point2dWrapper, NodeWrapper> mergedNodes, NodeWrapper node, CustomPoint2dComparer planComparer)
        {
            if (node?.OriginalPosition == null)
            {
                return null;
            }
            Point2dWrapper nodeKey = new Point2dWrapper
            {
                X = node.OriginalPosition.X,
                Y = node.OriginalPosition.Y
            };
            if (mergedNodes != null && mergedNodes.TryGetValue(nodeKey, out var mergedNode))
            {
                return mergedNode;
            }
            return node;
        }

        /// <summary>
        /// Drops null and any node equal in plan to the one just before it. Repeats that are not
        /// adjacent are kept, so a loop of sub-edges lists its first node again at the end.
        /// </summary>
        private static void AppendNodeIfDistinct(List<NodeWrapper> orderedNodes, NodeWrapper node, CustomPoint2dComparer planComparer)
        {
            if (node == null)
            {
                return;
            }
            if (orderedNodes.Count > 0)
            {
                NodeWrapper lastNode = orderedNodes[orderedNodes.Count - 1];
                if (lastNode?.OriginalPosition != null && node.OriginalPosition != null)
                {
                    Point2dWrapper lastKey = new Point2dWrapper
                    {
                        X = lastNode.OriginalPosition.X,
                        Y = lastNode.OriginalPosition.Y
                    };
                    Point2dWrapper nodeKey = new Point2dWrapper
                    {
                        X = node.OriginalPosition.X,
                        Y = node.OriginalPosition.Y
                    };
                    if (planComparer.Equals(lastKey, nodeKey))
                    {
                        return;
                    }
                }
            }
            orderedNodes.Add(node);
        }

        /// <summary>
        /// Adds a node only when no node already sits at that plan position, so entries added
        /// earlier, the old nodes, win. Nodes without a position are ignored.
        /// </summary>
        private static void AddNodeByPlan(Dictionary<Point2dWrapper, NodeWrapper> mergedNodes, NodeWrapper node, CustomPoint2dComparer planComparer)
        {
            if (mergedNodes == null || node?.OriginalPosition == null)
            {
                return;
            }
            Point2dWrapper key = new Point2dWrapper
            {
                X = node.OriginalPosition.X,
                Y = node.OriginalPosition.Y
            };
            if (!mergedNodes.ContainsKey(key))
            {
                mergedNodes[key] = node;
            }
        }
    }
}
