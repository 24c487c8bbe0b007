/*
 * Splits drawing edges where other boundary curves cross or touch them, then rebuilds each split
 * edge as a polyline with sub-segments. CreateSpatialLookupForSplits builds a plan grid and a
 * bounds cache once for all boundary lines. SplitWithOtherCurves uses that grid through
 * GetCandidateBoundaryLinesForSplits to pick nearby candidates for one edge, intersects the edge
 * with each usable candidate, and stores the interior distances along the edge in a SplitInfo
 * attached to the edge. ProcessSplitPoints then reads that SplitInfo, inserts vertices at those
 * distances, explodes the result into segments and rebinds nodes to the old edge's nodes by plan
 * position. Static counters accumulate across calls until ResetInstrumentation clears them, and
 * both main methods read the active document's top transaction.
 */
namespace Utils.CurveUtils
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using LORDETEC.Civil3D.Common;
    using LORDETEC.Civil3D.Common.Contracts;
    using LORDETEC.Civil3D.Common.Dtos;
    using LORDETEC.Civil3D.Common.Loggers;
    using LORDETEC.Civil3D.Common.Managers;
    using LORDETEC.Civil3D.Common.Types;
    using LORDETEC.Civil3D.Common.Wrappers;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Holds no per-instance state. Every member is static, so the logger, the comparer, the
    /// counters and the progress throttle timestamp are shared by all callers in the process.
    /// </summary>
    internal class Splitter
    {
        /// <summary>
        /// Shared logger singleton. Operation entries are written through this instance, while the
        /// one-line debug traces go through the static Debug method.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Built once at type initialization from the global equal-point tolerance. The tolerance
        /// is passed as a number, so a later change to DocumentManager.GlobalEqualPointTolerance
        /// does not reach this comparer.
        /// </summary>
        public static CustomPoint3dComparer _comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

        // ── Instrumentation ────────────────────────────────────────
        // PairsTested counts every usable (sourceEdge, candidate) pair reaching the
        // intersection work in the split loop. IntersectPointsFound counts every Point3d
        // returned by Curve.IntersectWith before per-point filtering. All counters are
        // reset by ResetInstrumentation and summarised by DescribeInstrumentation.
        internal static long PairsTested;
        internal static long IntersectPointsFound;
        /// <summary>
        /// TouchTestsRun counts endpoint touch tests that passed the bounding-box gate and reached
        /// the point-on-curve check. TouchHits counts the tests among them where the boundary
        /// endpoint was located on the edge.
        /// </summary>
        internal static long TouchTestsRun;
        internal static long TouchHits;
        /// <summary>
        /// Counts usable pairs whose extents overlap in plan but are separated in Z by more than
        /// the tolerance. It is only a statistic and does not change which pairs are intersected.
        /// </summary>
        internal static long ZPlanOnlyPairs;
        /// <summary>
        /// Incremented at the end of a split call when PairsTested did not change during that call.
        /// That happens when there were no candidates, every candidate was skipped by the policy,
        /// or every candidate curve was unusable.
        /// </summary>
        internal static long EdgesWithNoCandidates;
        /// <summary>
        /// Counts boundary endpoints that the touch pass rejected because they lie outside the
        /// edge's extents grown by the tolerance, so no point-on-curve test ran for them.
        /// </summary>
        internal static long TouchTestsBoundsRejected;
        /// <summary>
        /// Counts split calls that got past the preparation checks and built a candidate list.
        /// Calls that return early are not counted.
        /// </summary>
        internal static long EdgesProcessed;
        /// <summary>
        /// Counts pairs whose IntersectWith result had more than MaxIntersectPointsToProcess
        /// points, so none of those points became split points.
        /// </summary>
        internal static long DenseIntersectPairsSkipped;

        /// <summary>
        /// The test is strictly greater than, so a pair with exactly 24 intersection points is
        /// still processed point by point, and a pair with 25 is skipped whole.
        /// </summary>
        private const int MaxIntersectPointsToProcess = 24;

        /// <summary>
        /// Optional progress callback. When it is null, MarkLiveProgress returns at once and no
        /// progress messages are built.
        /// </summary>
        internal static Action<string> LiveMarkSink;
        /// <summary>
        /// Stopwatch timestamp of the last progress message sent. ResetInstrumentation sets it back
        /// to zero, so the next check compares the current timestamp against zero.
        /// </summary>
        private static long _lastLiveMarkTicks;
        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so this is half a second. For example, with a
        /// frequency of 10,000,000 the throttle is 5,000,000 ticks.
        /// </summary>
        private static readonly long LiveMarkThrottleTicks = Stopwatch.Frequency / 2L;

        /// <summary>
        /// Sends at most one progress message per throttle window to LiveMarkSink. The message is
        /// built only when a sink is set and more than half a second has passed since the last one.
        /// It is called once per edge and once per tested pair, so the throttle keeps a dense run
        /// from flooding the sink.
        /// </summary>
        private static void MarkLiveProgress(EdgeWrapperBase current, int candidatesForThisEdge)
        {
            if (LiveMarkSink == null)
            {
                return;
            }

            long now = Stopwatch.GetTimestamp();
            // A gap equal to the throttle still counts as too soon. The message goes out only when
            // the gap is strictly larger than half a second.
            if (now - _lastLiveMarkTicks <= LiveMarkThrottleTicks)
            {
                return;
            }

            // The timestamp is stored before the sink is invoked, so the next window is measured
            // from this attempt.
            _lastLiveMarkTicks = now;
            // The counters in the message are running totals since the last reset, not per-edge
            // values. Only the candidate count belongs to the current edge, and the handle falls
            // back to "?" when no edge is given.
            LiveMarkSink.Invoke(
                "SPLIT progress edges=" + EdgesProcessed + " pairs=" + PairsTested + " intersectPts=" + IntersectPointsFound +
                " touchTests=" + TouchTestsRun + " candidates=" + candidatesForThisEdge + " current=" + (current?.ObjectId.Handle.ToString() ?? "?"));
        }

        /// <summary>
        /// Clears every counter and the throttle timestamp but leaves LiveMarkSink in place. Call
        /// it before a run so that the totals reported by DescribeInstrumentation cover only that
        /// run.
        /// </summary>
        internal static void ResetInstrumentation()
        {
            EdgesProcessed = 0;
            _lastLiveMarkTicks = 0;
            PairsTested = 0;
            IntersectPointsFound = 0;
            TouchTestsRun = 0;
            TouchHits = 0;
            ZPlanOnlyPairs = 0;
            EdgesWithNoCandidates = 0;
            TouchTestsBoundsRejected = 0;
            DenseIntersectPairsSkipped = 0;
        }

        /// <summary>
        /// Builds a one-line summary of the counters. EdgesProcessed is not included in the text,
        /// although MarkLiveProgress reports it.
        /// </summary>
        internal static string DescribeInstrumentation()
        {
            return $"SPLIT pairsTested={PairsTested} intersectPts={IntersectPointsFound} touchTests={TouchTestsRun}" +
                $" touchBoundsRejected={TouchTestsBoundsRejected} touchHits={TouchHits} zPlanOnlyPairs={ZPlanOnlyPairs}" +
                $" denseIntersectPairsSkipped={DenseIntersectPairsSkipped}" +
                $" edgesWithNoCandidates={EdgesWithNoCandidates}";
        }

        /// <summary>
        /// Compares only the X and Y ranges, each widened by the global tolerance, and ignores Z
        /// entirely. For example, with a tolerance of 0.001, a box ending at X 5.0 overlaps one
        /// starting at X 5.0005.
        /// </summary>
        private static bool DoExtentsOverlapInPlan(Extents3d a, Extents3d b)
        {
            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            return a.MinPoint.X <= b.MaxPoint.X + tolerance &&
                   a.MaxPoint.X >= b.MinPoint.X - tolerance &&
                   a.MinPoint.Y <= b.MaxPoint.Y + tolerance &&
                   a.MaxPoint.Y >= b.MinPoint.Y - tolerance;
        }

        /// <summary>
        /// Finds the closest point on the curve in 3D without extending it. The point is accepted
        /// only when that point and the query point, both dropped to Z = 0, are within the
        /// tolerance. It returns the curve's own 3D point, with its Z kept, together with its
        /// distance along the curve. Any exception, an unusable curve, or a distance outside the
        /// curve's start and end distances gives null.
        /// </summary>
        private static (Point3d point, double distance)? PointOnCurveInPlan(Curve curve, Point3d point, double tolerance)
        {
            if (curve is null)
                return null;

            try
            {
                if (!Checker.IsCurveGeometryUsable(curve))
                    return null;

                // Passing false keeps the result on the curve itself rather than on its extension,
                // so points beyond an end are clamped to that end.
                Point3d closestPoint = curve.GetClosestPointTo(point, false);
                var xyClosest = new Point3d(closestPoint.X, closestPoint.Y, 0);
                var xyPoint = new Point3d(point.X, point.Y, 0);

                if (xyClosest.DistanceTo(xyPoint) > tolerance)
                    return null;

                // The distance is taken at the 3D closest point, so it is a length measured along
                // the curve, not along its plan projection.
                double distance = curve.GetDistAtPoint(closestPoint);
                double startDistance = curve.GetDistanceAtParameter(curve.StartParam);
                double endDistance = curve.GetDistanceAtParameter(curve.EndParam);

                // The 1e-8 slack keeps points at an end from being dropped by rounding in the
                // distance calls.
                if (distance < startDistance - 1e-8 || distance > endDistance + 1e-8)
                    return null;

                return (closestPoint, distance);
            }
            catch
            {
                // Any failure in the geometry calls is treated the same as the point not lying on
                // the curve.
                return null;
            }
        }

        /// <summary>
        /// Picks the point-location rule that matches the policy. The plan mode uses
        /// PointOnCurveInPlan. The 3D mode uses Checker.IsPointOnCurve without extension and
        /// repackages its Item1 and Item2 into the point and distance pair that the split loop
        /// reads.
        /// </summary>
        private static (Point3d point, double distance)? PointOnCurveForPolicy(
            Curve curve,
            Point3d point,
            double tolerance,
            ISplitPolicy policy)
        {
            if (policy.IntersectInPlan)
                return PointOnCurveInPlan(curve, point, tolerance);

            var located = Checker.IsPointOnCurve(curve, point, false, tolerance);
            if (!located.HasValue)
                return null;

            return (located.Value.Item1, located.Value.Item2);
        }

        /// <summary>
        /// True when the two boxes overlap in X and Y within the tolerance but their Z ranges are
        /// apart by more than the tolerance. For example, with Z ranges 0..1 and 2..3 and a
        /// tolerance of 0.01, 1 + 0.01 &lt; 2, so the result is true. It only feeds ZPlanOnlyPairs.
        /// </summary>
        private static bool CrossesInPlanButNotInZ(Extents3d a, Extents3d b, double tolerance)
        {
            return a.MinPoint.X <= b.MaxPoint.X + tolerance && b.MinPoint.X <= a.MaxPoint.X + tolerance && a.MinPoint.Y <= b.MaxPoint.Y + tolerance && b.MinPoint.Y <= a.MaxPoint.Y + tolerance &&
                   (a.MaxPoint.Z + tolerance < b.MinPoint.Z || b.MaxPoint.Z + tolerance < a.MinPoint.Z);
        }

        /// <summary>
        /// Builds the plan grid in two passes. The first pass caches the geometric extents of every
        /// valid, unerased curve. The second pass registers each cached edge in every grid cell its
        /// extents span. Only EdgeWrapperBase entries are indexed. The returned GridCellSize must
        /// be passed as spatialCellSize to SplitWithOtherCurves, because candidate lookup
        /// recomputes cell indices with that value and its default of 10 may differ from the
        /// adaptive size.
        /// </summary>
        public static (Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> SpatialLookup,
                      Dictionary<ObjectId, Extents3d> BoundsCache,
                      double GridCellSize) CreateSpatialLookupForSplits(
            List<GeometryWrapperBase> boundaryLines,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            double minCellSize = 10.0d)
        {
            // Create a spatial grid with both lookup and bounds cache
            var spatialLookup = new Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>();
            // Keyed by ObjectId. An object that is not a curve gets no entry here, and the second
            // pass then skips it as well.
            var boundsCache = new Dictionary<ObjectId, Extents3d>();

            foreach (var bl in boundaryLines.OfType<EdgeWrapperBase>())
            {
                // Invalid or erased ids are left out of both the cache and the grid, so they can
                // never become candidates.
                if (!bl.ObjectId.IsValid || bl.ObjectId.IsErased)
                    continue;

                // Opened for read only. The `as` cast gives null for entities that are not curves,
                // and those are skipped.
                var curve = transaction.GetObject(bl.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                if (curve is null)
                    continue;

                // Cache the bounds
                boundsCache[bl.ObjectId] = curve.GeometricExtents;
            }

            // The minimum is raised to at least 1.0, so a caller passing 0 or a negative value
            // still gets a usable cell size.
            double cellSize = ComputeAdaptiveGridCellSize(boundsCache.Values, Math.Max(minCellSize, 1.0d));

            // Create lookup based on bounds
            foreach (var bl in boundaryLines.OfType<EdgeWrapperBase>())
            {
                if (!boundsCache.TryGetValue(bl.ObjectId, out var bounds))
                    continue;

                // Calculate grid cell ranges this object spans
                int startCellX = (int)Math.Floor(bounds.MinPoint.X / cellSize);
                int startCellY = (int)Math.Floor(bounds.MinPoint.Y / cellSize);
                int endCellX = (int)Math.Ceiling(bounds.MaxPoint.X / cellSize);
                int endCellY = (int)Math.Ceiling(bounds.MaxPoint.Y / cellSize);

                // Add object to all cells it spans
                for (int x = startCellX; x <= endCellX; x++)
                {
                    for (int y = startCellY; y <= endCellY; y++)
                    {
                        var key = Tuple.Create(x, y);
                        if (!spatialLookup.TryGetValue(key, out var list))
                        {
                            // A new list is created the first time a cell is used, so every key in
                            // the grid has at least one edge.
                            list = [];
                            spatialLookup[key] = list;
                        }
                        list.Add(bl);
                    }
                }
            }

            return (spatialLookup, boundsCache, cellSize);
        }

        /// <summary>
        /// Sets the grid cell to one eighth of the mean plan diagonal of all cached extents, but
        /// never below the minimum. For example, diagonals of 80, 160 and 240 give a mean of 160
        /// and a cell size of 20. A mean of 40 would give 5, so the minimum of 10 is used instead.
        /// With no extents, the minimum is returned.
        /// </summary>
        private static double ComputeAdaptiveGridCellSize(IEnumerable<Extents3d> boundsList, double minCellSize)
        {
            double totalDiagonal = 0.0d;
            int count = 0;

            foreach (var b in boundsList)
            {
                // Only X and Y enter the diagonal, so vertical spread does not enlarge the cells.
                double dx = b.MaxPoint.X - b.MinPoint.X;
                double dy = b.MaxPoint.Y - b.MinPoint.Y;
                totalDiagonal += Math.Sqrt(dx * dx + dy * dy);
                count++;
            }

            if (count == 0)
                return minCellSize;

            return Math.Max(minCellSize, totalDiagonal / count / 8.0d);
        }

        /// <summary>
        /// Returns a lazy, de-duplicated sequence of edges sharing any grid cell with the current
        /// edge's extents. Nothing runs until the sequence is enumerated, which includes the
        /// fallback database read. The current edge itself can appear in the result, and the caller
        /// filters it out. If the edge is neither cached nor a curve, the sequence is empty.
        /// </summary>
        public static IEnumerable<EdgeWrapperBase> GetCandidateBoundaryLinesForSplits(
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
            Dictionary<ObjectId, Extents3d> boundsCache,
            EdgeWrapperBase currentEdge,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            double cellSize = 10.0d)
        {
            // Get current edge bounds
            if (!boundsCache.TryGetValue(currentEdge.ObjectId, out Extents3d bounds))
            {
                // Fallback: get bounds from transaction
                var curve = transaction.GetObject(currentEdge.ObjectId, OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.Curve;
                if (curve is null)
                    yield break;

                bounds = curve.GeometricExtents;
            }

            // Find all cells this object spans
            int startCellX = (int)Math.Floor((bounds.MinPoint.X - 0.1) / cellSize);
            int startCellY = (int)Math.Floor((bounds.MinPoint.Y - 0.1) / cellSize);
            int endCellX = (int)Math.Ceiling((bounds.MaxPoint.X + 0.1) / cellSize);
            int endCellY = (int)Math.Ceiling((bounds.MaxPoint.Y + 0.1) / cellSize);

            // Track processed entities to avoid duplicates
            var seen = new HashSet<ObjectId>();

            // Gather candidates from all cells the object spans
            for (int x = startCellX; x <= endCellX; x++)
            {
                for (int y = startCellY; y <= endCellY; y++)
                {
                    var key = Tuple.Create(x, y);
                    if (spatialLookup.TryGetValue(key, out var list))
                    {
                        // The seen set is checked as each item is yielded. An edge registered in
                        // several cells is therefore returned only from the first cell visited.
                        foreach (var candidate in list.Where(c => !seen.Contains(c.ObjectId)))
                        {
                            seen.Add(candidate.ObjectId);
                            yield return candidate;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes the split points of one edge against the candidate boundary lines. It seeds the
        /// SplitInfo with the edge's start and end distances, intersects the edge with each usable
        /// overlapping candidate, re-locates each hit on both curves, and then adds boundary
        /// endpoints that touch the edge. Distances along the edge are the keys. The result is
        /// Valid only if at least one interior point was added. Early returns give a SplitInfo
        /// without those seeds and do not attach it to the edge.
        /// </summary>
        public static SplitInfo SplitWithOtherCurves(
            EdgeWrapperBase edgeWrapperBase,
            List<GeometryWrapperBase> boundaryLines,
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup = null,
            Dictionary<ObjectId, Extents3d> boundsCache = null,
            ISplitPolicy policy = null,
            double spatialCellSize = 10.0d,
            Dictionary<ObjectId, bool> boundaryUsabilityCache = null)
        {
            // With no policy given, the shared grading policy decides which pairs are skipped, the
            // tolerance, plan versus 3D intersection, endpoint handling and node placement.
            policy ??= GradingSplitPolicy.Instance;

            // Log entry into split method
            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Start",
                $"Starting split with other curves for edge {edgeWrapperBase.ObjectId.Handle}",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                    ["EdgeType"] = edgeWrapperBase.GetType().Name
                });


            _logger.LogOperation("CurveUtils.SplitWithOtherCurves", "Starting split operation for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                    ["EdgeType"] = edgeWrapperBase.GetType().Name,
                    ["LayerName"] = edgeWrapperBase.LayerName,
                    ["BoundaryLinesCount"] = boundaryLines?.Count ?? 0
                });

            GradingFeatureLinesLogger.Debug($"\nProcessing split for {edgeWrapperBase.GetType().Name} on layer {edgeWrapperBase.LayerName} (ID: {edgeWrapperBase.ObjectId.Handle})\n");

            // The result starts as None, so an edge that gets no interior split point is reported
            // as not split rather than as invalid.
            var splitInfo = new SplitInfo(edgeWrapperBase);
            splitInfo.ToggleIsValid(ActionResultType.None);
            // A null list becomes empty. Without a spatial lookup, that leaves no candidates to
            // test.
            if (boundaryLines is null)
                boundaryLines = [];

            // All database reads go through the top transaction of the active document. Without
            // one, the method stops before touching any geometry.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction is null)
            {
                string error = "No active transaction found.";
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error", "Failed to split curve during preparation check",
                    new Dictionary<string, object> {
                        ["ProcessContext"] = "PreparationCheck",
                        ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                        ["ErrorType"] = "NoActiveTransaction",
                        ["Error"] = error
                    });

                GradingFeatureLinesLogger.Debug($"\nFailed to split curve: No active transaction found for edge {edgeWrapperBase.ObjectId.Handle}\n");
                return splitInfo;
            }

            var curve = transaction.GetObject(edgeWrapperBase.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
            // The ObjectId checks run on the opened object as well as on the cast, so an erased or
            // null id stops the split before any geometry call.
            if (curve is null || !curve.ObjectId.IsValid || curve.ObjectId.IsErased || curve.ObjectId.IsNull)
            {
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error", "Invalid curve during preparation check",
                    new Dictionary<string, object> {
                        ["ProcessContext"] = "PreparationCheck",
                        ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                        ["ErrorType"] = "InvalidCurve",
                        ["IsNull"] = (curve is null),
                        ["IsValid"] = curve?.ObjectId.IsValid.ToString() ?? "N/A",
                        ["IsErased"] = curve?.ObjectId.IsErased.ToString() ?? "N/A"
                    });

                GradingFeatureLinesLogger.Debug($"\nInvalid curve for split operation: {edgeWrapperBase.ObjectId.Handle}\n");
                return splitInfo;
            }

            // Unusable curves return here with the None result and no endpoint seeds. They are not
            // counted in EdgesProcessed.
            if (!Checker.IsCurveUsable(curve))
            {
                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Error", "Curve is not usable for split distance calculation",
                    new Dictionary<string, object>
                    {
                        ["ProcessContext"] = "PreparationCheck",
                        ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                        ["CurveType"] = curve.GetType().Name
                    });
                return splitInfo;
            }

            // From here on, the cached trimmed polyline replaces the database curve for distances,
            // extents, endpoints and intersections. Candidate lookup still uses the edge's
            // ObjectId and the bounds cached for the database object.
            if (edgeWrapperBase.HasTrimmedGeometry)
            {
                var cachedTrimmed = edgeWrapperBase.GetCachedPolyline();
                if (cachedTrimmed is not null)
                {
                    curve = cachedTrimmed;
                }
            }

            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.CurveInfo", "Curve information for split during preparation check", new Dictionary<string, object>
            {
                ["ProcessContext"] = "PreparationCheck",
                ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                ["StartPoint"] = $"{curve.StartPoint.X},{curve.StartPoint.Y},{curve.StartPoint.Z}",
                ["EndPoint"] = $"{curve.EndPoint.X},{curve.EndPoint.Y},{curve.EndPoint.Z}",
                ["StartParam"] = curve.StartParam,
                ["EndParam"] = curve.EndParam,
                ["CurveType"] = curve.GetType().Name,
            });

            // Distances at the curve's start and end parameters bound every split distance. For an
            // open curve these are usually 0 and its length.
            double startDistance = curve.GetDistanceAtParameter(curve.StartParam);
            double endDistance = curve.GetDistanceAtParameter(curve.EndParam);

            // The dictionary is keyed by distance along the edge. The index initializer uses the
            // setter, so a zero-length edge whose start and end distances are equal ends up with a
            // single entry instead of throwing.
            splitInfo.ParameterPointPairs = new Dictionary<double, PointDistancePair>
            {
                [startDistance] = new(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.StartPoint)), startDistance),
                [endDistance] = new(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.EndPoint)), endDistance)
            };

            // One tolerance from the policy drives the point matching, the endpoint checks and the
            // touch-test bounds gate.
            double tolerance = policy.PointOnCurveTolerance;
            // Extents and endpoints are read once here, so every candidate pair compares against
            // the same edge geometry.
            var edgeExtents = curve.GeometricExtents;
            var edgeStartPoint = curve.StartPoint;
            var edgeEndPoint = curve.EndPoint;

            // Counting valid boundary lines walks the whole list, so it is done only when debug
            // logging is on.
            if (DocumentManager.EnableDebugLogging)
            {
                int validBoundaryLines = boundaryLines.Count(bl => bl is EdgeWrapperBase edge &&
                                                 !edge.ObjectId.Equals(edgeWrapperBase.ObjectId) &&
                                                 edge.ObjectId.IsValid &&
                                                 !edge.ObjectId.IsErased);

                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.BoundaryLines", "Valid boundary lines for split during preparation check",
                    new Dictionary<string, object>
                    {
                        ["ProcessContext"] = "PreparationCheck",
                        ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                        ["TotalBoundaryLines"] = boundaryLines.Count,
                        ["ValidBoundaryLines"] = validBoundaryLines
                    });
            }

            // Initialize counters for logging
            int intersectPointsFound = 0;
            int boundaryLinesProcessed = 0;
            int splitPointsAdded = 0;
            // Snapshot the pair counter so an edge that contributes no pair tests is counted
            // in EdgesWithNoCandidates.
            long pairsBeforeThisEdge = PairsTested;

            // Get candidate boundary lines using optimized spatial indexing
            IEnumerable<EdgeWrapperBase> candidateBoundaryLines;

            // Use enhanced spatial lookup with cache
            if (spatialLookup != null && boundsCache != null)
            {
                // The cell size passed here must be the GridCellSize the lookup was built with, or
                // the computed cell ranges will miss or over-cover the cells where candidates are
                // stored.
                candidateBoundaryLines = GetCandidateBoundaryLinesForSplits(
                    spatialLookup, boundsCache, edgeWrapperBase, transaction, spatialCellSize);

                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.UsingSpatialIndex",
                    "Using spatial index for split candidate lookup", new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                        ["TotalBoundaryLines"] = boundaryLines.Count
                    });
            }
            else
            {
                // Fall back to all boundary lines if no spatial lookup available
                candidateBoundaryLines = boundaryLines.Cast<EdgeWrapperBase>();
            }

            // Materializes the candidates once, leaving out nulls, the edge itself, and invalid or
            // erased ids. In the fallback path Cast throws when the list holds a non-null entry
            // that is not an EdgeWrapperBase, so that path expects every boundary line to be an
            // edge.
            var candidateList = candidateBoundaryLines
                .Where(bl => bl != null && !bl.ObjectId.Equals(edgeWrapperBase.ObjectId) &&
                            bl.ObjectId.IsValid && !bl.ObjectId.IsErased)
                .ToList();

            // Counted once per edge that reaches the candidate loop, before any pair is tested.
            EdgesProcessed++;
            MarkLiveProgress(edgeWrapperBase, candidateList.Count);

            // Process each boundary line that's a candidate for intersection
            foreach (var boundaryLine in candidateList)
            {
                // Pairs the policy skips are not counted in PairsTested, and they do not count
                // toward boundaryLinesProcessed either.
                if (policy.ShouldSkipBoundary(edgeWrapperBase, boundaryLine))
                {
                    if (DocumentManager.EnableDebugLogging)
                    {
                        _logger.LogOperation("CurveUtils.SplitWithOtherCurves.SkipBoundary",
                            "Skipping boundary line due to overlapping segments during preparation check",
                            new Dictionary<string, object> {
                                ["ProcessContext"] = "PreparationCheck",
                                ["SourceEdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                                ["BoundaryEdgeId"] = boundaryLine.ObjectId.Handle.Value,
                                ["Reason"] = "OverlappingSegments"
                            });
                    }
                    continue;
                }

                boundaryLinesProcessed++;
                var boundaryLineCurve = transaction.GetObject(boundaryLine.ObjectId, OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.Curve;

                // Hot read on every (edge x candidate) pair. Check the per-split
                // usability memo first; on a miss fall back to the live check and
                // write the result back so the next pair short-circuits.
                bool boundaryIsUsable;
                // The memo is keyed by ObjectId and remembers false as well as true, so an
                // unusable boundary is checked live only once per cache. A null cache means every
                // pair checks live.
                if (boundaryUsabilityCache is null || !boundaryUsabilityCache.TryGetValue(boundaryLine.ObjectId, out boundaryIsUsable))
                {
                    boundaryIsUsable = Checker.IsCurveUsable(boundaryLineCurve);
                    if (boundaryUsabilityCache is not null)
                        boundaryUsabilityCache[boundaryLine.ObjectId] = boundaryIsUsable;
                }
                if (boundaryIsUsable)
                {
                    // Check if extents overlap before attempting intersection
                    var boundaryLineExtents = boundaryLineCurve.GeometricExtents;
                    // The pair is counted before the extents test, so PairsTested includes pairs
                    // that the overlap test then rejects.
                    PairsTested++;
                    MarkLiveProgress(edgeWrapperBase, candidateList.Count);
                    if (CrossesInPlanButNotInZ(edgeExtents, boundaryLineExtents, tolerance))
                        ZPlanOnlyPairs++;
                    // In plan mode only X and Y overlap is needed, so curves at different
                    // elevations can still be intersected. Otherwise Checker.DoExtentsOverlap
                    // decides.
                    bool extentsOverlap = policy.IntersectInPlan
                        ? DoExtentsOverlapInPlan(edgeExtents, boundaryLineExtents)
                        : Checker.DoExtentsOverlap(edgeExtents, boundaryLineExtents);
                    if (extentsOverlap)
                    {
                        if (DocumentManager.EnableDebugLogging)
                        {
                            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.ProcessingBoundary",
                                "Processing boundary line for potential intersection during preparation check",
                                new Dictionary<string, object>
                                {
                                    ["ProcessContext"] = "PreparationCheck",
                                    ["SourceEdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                                    ["BoundaryEdgeId"] = boundaryLine.ObjectId.Handle.Value,
                                    ["BoundaryType"] = boundaryLine.GetType().Name,
                                    ["BoundaryLayer"] = boundaryLine.LayerName,
                                    ["ExtentsOverlap"] = true,
                                    ["BoundaryIndex"] = boundaryLinesProcessed
                                });
                        }

                        // Create a collection to store intersection points
                        using Point3dCollection intersectionPoints = new();

                        try
                        {
                            if (policy.IntersectInPlan)
                            {
                                // A projection plane through the origin with a Z normal makes
                                // IntersectWith find crossings of the curves' plan views. Each
                                // returned point is then re-located on both curves by the plan
                                // point test.
                                using var planZ = new Plane(Point3d.Origin, Vector3d.ZAxis);
                                curve.IntersectWith(boundaryLineCurve, Intersect.OnBothOperands, planZ!, intersectionPoints!, IntPtr.Zero, IntPtr.Zero);
                            }
                            else
                            {
                                curve.IntersectWith(boundaryLineCurve, Intersect.OnBothOperands, intersectionPoints!, IntPtr.Zero, IntPtr.Zero);
                            }
                            // The local count feeds this edge's logs, and the static one feeds
                            // DescribeInstrumentation. Both include points later rejected and
                            // points from dense pairs.
                            intersectPointsFound += intersectionPoints.Count;
                            IntersectPointsFound += intersectionPoints.Count;

                            if (DocumentManager.EnableDebugLogging)
                            {
                                _logger.LogOperation("CurveUtils.SplitWithOtherCurves.IntersectionCheck",
                                    "Intersection check results during preparation check",
                                    new Dictionary<string, object>
                                    {
                                        ["ProcessContext"] = "PreparationCheck",
                                        ["SourceEdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                                        ["BoundaryEdgeId"] = boundaryLine.ObjectId.Handle.Value,
                                        ["IntersectionPointsFound"] = intersectionPoints.Count,
                                        ["BoundaryStartPoint"] = $"{boundaryLineCurve.StartPoint.X},{boundaryLineCurve.StartPoint.Y},{boundaryLineCurve.StartPoint.Z}",
                                        ["BoundaryEndPoint"] = $"{boundaryLineCurve.EndPoint.X},{boundaryLineCurve.EndPoint.Y},{boundaryLineCurve.EndPoint.Z}"
                                    });
                            }

                            // Dense results are skipped; only sparse crossing results get the
                            // per-point distance work below.
                            if (intersectionPoints.Count > MaxIntersectPointsToProcess)
                            {
                                DenseIntersectPairsSkipped++;
                            }
                            else
                            {

                                // Process each intersection point
                                foreach (Point3d intersectionPoint in intersectionPoints)
                                {
                                    // Each intersection point is located on the edge and on the
                                    // boundary separately. A point that either curve cannot claim
                                    // within the tolerance is dropped.
                                    var srcPointAndParam = PointOnCurveForPolicy(curve, intersectionPoint, tolerance, policy);
                                    var otherPointAndParam = PointOnCurveForPolicy(boundaryLineCurve, intersectionPoint, tolerance, policy);

                                    if (srcPointAndParam.HasValue && otherPointAndParam.HasValue)
                                    {
                                        // The value is a distance along the edge, not a curve
                                        // parameter. It becomes the SplitInfo key and the basis of
                                        // the endpoint checks.
                                        double param = srcPointAndParam.Value.distance;
                                        Point3d srcSplitPoint = srcPointAndParam.Value.point;

                                        Point3d p1 = srcPointAndParam.Value.point;
                                        Point3d p2 = otherPointAndParam.Value.point;
                                        // In plan mode the gap ignores Z. For example, located
                                        // points (10, 5, 2) and (10, 5, 7) are 0 apart in plan and
                                        // are accepted, while in 3D mode their gap of 5 would
                                        // reject the point.
                                        double distance = policy.IntersectInPlan
                                            ? new Point3d(p1.X, p1.Y, 0).DistanceTo(new Point3d(p2.X, p2.Y, 0))
                                            : p1.DistanceTo(p2);

                                        if (DocumentManager.EnableDebugLogging)
                                        {
                                            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.PointAnalysis",
                                                "Analyzing intersection point during preparation check",
                                                new Dictionary<string, object>
                                                {
                                                    ["ProcessContext"] = "PreparationCheck",
                                                    ["SourceEdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                                                    ["BoundaryEdgeId"] = boundaryLine.ObjectId.Handle.Value,
                                                    ["PointDistance"] = param,
                                                    ["Point"] = $"{srcSplitPoint.X},{srcSplitPoint.Y},{srcSplitPoint.Z}"
                                                });
                                        }

                                        // Rejects intersection points whose two located positions
                                        // are farther apart than the tolerance, so only points
                                        // both curves agree on remain.
                                        if (distance > tolerance)
                                        {
                                            if (DocumentManager.EnableDebugLogging)
                                            {
                                                GradingFeatureLinesLogger.Debug($"\nSkipping endpoint: {srcSplitPoint.X},{srcSplitPoint.Y},{srcSplitPoint.Z}\n");
                                            }
                                            continue;
                                        }

                                        // Avoid splitting at curve endpoints (directly or close)
                                        Point3d startPt = edgeStartPoint;
                                        Point3d endPt = edgeEndPoint;
                                        double startParam = startDistance;
                                        double endParam = endDistance;

                                        // A point counts as the start either by distance along the
                                        // edge within 1e-6 or by 3D position within the tolerance.
                                        // For example, with a start distance of 0 and a tolerance
                                        // of 0.01, a hit at distance 0.005 is 0.005 from the start
                                        // point on a straight edge, so it counts as the start.
                                        bool isEqualToStart = Math.Abs(param - startParam) <= 1e-6 || srcSplitPoint.DistanceTo(startPt) <= tolerance;
                                        bool isEqualToEnd = Math.Abs(param - endParam) <= 1e-6 || srcSplitPoint.DistanceTo(endPt) <= tolerance;

                                        // The policy decides whether an endpoint hit is dropped.
                                        // The endpoint entries already exist from the seeding, so
                                        // adding one again depends on AddParameterPointPair.
                                        if (!policy.ShouldSuppressSplitAtEndpoint(edgeWrapperBase, isEqualToStart, isEqualToEnd))
                                        {
                                            // The node sits either at the raw intersection point
                                            // shared with the boundary or at the point located on
                                            // this edge, as the policy chooses. Either way the key
                                            // is the edge distance.
                                            var pwd = new PointDistancePair(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(
                                                    policy.UseSharedIntersectionPointForNodes ? intersectionPoint : srcSplitPoint)), param);

                                            // Counters and the Valid state change only when
                                            // AddParameterPointPair accepts the pair. The first
                                            // accepted point switches the result from None to
                                            // Valid.
                                            if (splitInfo.AddParameterPointPair(pwd))
                                            {
                                                splitInfo.ToggleIsValid(ActionResultType.Valid);
                                                splitPointsAdded++;

                                                if (DocumentManager.EnableDebugLogging)
                                                {
                                                    _logger.LogOperation("CurveUtils.SplitWithOtherCurves.AddedSplitPoint",
                                                        "Added split point during preparation check",
                                                        new Dictionary<string, object>
                                                        {
                                                            ["ProcessContext"] = "PreparationCheck",
                                                            ["SourceEdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                                                            ["BoundaryEdgeId"] = boundaryLine.ObjectId.Handle.Value,
                                                            ["PointDistance"] = param,
                                                            ["Point"] = $"{srcSplitPoint.X},{srcSplitPoint.Y},{srcSplitPoint.Z}",
                                                            ["TotalSplitPoints"] = splitInfo.ParameterPointPairs.Count
                                                        });

                                                    GradingFeatureLinesLogger.Debug($"\nAdded split point at {srcSplitPoint.X},{srcSplitPoint.Y},{srcSplitPoint.Z} (distance: {param})\n");
                                                }
                                            }
                                        }

                                    }
                                }
                            }

                            // Second pass: pick up boundary endpoints that touch this edge, which
                            // IntersectWith can miss. Only runs when the policy asks for it.
                            if (policy.ShouldSplitAtTouchingEndpoint(edgeWrapperBase, boundaryLine))
                            {
                                // Tests the boundary's start point and then its end point. This
                                // pass also runs for pairs whose intersection result was skipped
                                // as dense, because it sits outside that branch.
                                for (int endIdx = 0; endIdx < 2; endIdx++)
                                {
                                    var test = endIdx == 0 ? boundaryLineCurve.StartPoint : boundaryLineCurve.EndPoint;
                                    // Bounds gate before the more expensive point-on-curve test.
                                    if (test.X < edgeExtents.MinPoint.X - tolerance ||
                                        test.X > edgeExtents.MaxPoint.X + tolerance ||
                                        test.Y < edgeExtents.MinPoint.Y - tolerance ||
                                        test.Y > edgeExtents.MaxPoint.Y + tolerance ||
                                        (!policy.IntersectInPlan &&
                                            (test.Z < edgeExtents.MinPoint.Z - tolerance ||
                                                test.Z > edgeExtents.MaxPoint.Z + tolerance)))
                                    {
                                        // Counted for endpoints outside the edge's extents plus
                                        // the tolerance. In plan mode Z is not part of this gate.
                                        TouchTestsBoundsRejected++;
                                        continue;
                                    }

                                    // Only endpoints inside the gate reach the point-on-curve
                                    // test, which uses the same plan or 3D rule as the
                                    // intersection pass.
                                    TouchTestsRun++;
                                    var located = PointOnCurveForPolicy(curve, test, tolerance, policy);
                                    if (!located.HasValue)
                                        continue;
                                    TouchHits++;

                                    double param = located.Value.distance;
                                    Point3d srcSplitPoint = located.Value.point;

                                    // A touching endpoint that lands on the edge's own start or
                                    // end is always skipped here, without asking the policy as the
                                    // intersection pass does.
                                    bool atStart = Math.Abs(param - startDistance) <= 1e-6 || srcSplitPoint.DistanceTo(edgeStartPoint) <= tolerance;
                                    bool atEnd = Math.Abs(param - endDistance) <= 1e-6 || srcSplitPoint.DistanceTo(edgeEndPoint) <= tolerance;
                                    if (atStart || atEnd)
                                        continue;

                                    // With shared nodes, the boundary's own endpoint becomes the
                                    // node position, so both edges can refer to the same
                                    // coordinate.
                                    var pwd = new PointDistancePair(
                                        new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(
                                            policy.UseSharedIntersectionPointForNodes ? test : srcSplitPoint)),
                                        param);
                                    // A rejected pair adds nothing and leaves the Valid state and
                                    // the counters unchanged.
                                    if (!splitInfo.AddParameterPointPair(pwd))
                                        continue;
                                    splitInfo.ToggleIsValid(ActionResultType.Valid);
                                    splitPointsAdded++;
                                }
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception autoCadException)
                        {
                            // Only AutoCAD runtime exceptions are caught, and only for this pair.
                            // Split points added before the failure stay, the loop goes on with
                            // the next candidate, and other exception types propagate.
                            _logger.LogError("CurveUtils.SplitWithOtherCurves.IntersectionError", $"Intersection failed during preparation check: {edgeWrapperBase.ObjectId.Handle.Value}", autoCadException,
                                new Dictionary<string, object> {
                                    ["ProcessContext"] = "PreparationCheck",
                                    ["SourceEdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                                    ["BoundaryEdgeId"] = boundaryLine.ObjectId.Handle.Value,
                                    ["ErrorType"] = autoCadException.GetType().Name,
                                    ["ErrorMessage"] = autoCadException.Message
                                });

                            GradingFeatureLinesLogger.Debug($"\nIntersection failed: {autoCadException.Message}\n");

                            _logger.LogError("CurveUtils.SplitWithOtherCurves.IntersectionError", $"Intersection failed: {autoCadException.Message}", autoCadException,
                                new Dictionary<string, object> { ["EdgeId"] = edgeWrapperBase.ObjectId.Handle.Value, ["ErrorMessage"] = autoCadException.Message });
                        }
                    }
                }
            }

            // No pair reached the intersection work for this edge, so it is counted as having no
            // candidates.
            if (PairsTested == pairsBeforeThisEdge)
                EdgesWithNoCandidates++;

            // Log summary of split operation
            _logger.LogOperation("CurveUtils.SplitWithOtherCurves.Complete",
                "Split operation completed during preparation check", new Dictionary<string, object> {
                    ["ProcessContext"] = "PreparationCheck",
                    ["SourceEdgeId"] = edgeWrapperBase.ObjectId.Handle.Value,
                    ["TotalSplitPointsAdded"] = splitInfo.ParameterPointPairs.Count - 2, // Subtract start/end points
                    ["SplitInfoValid"] = splitInfo.IsValid
                });

            // The reported count subtracts the two seeded endpoint entries. After this line the
            // SplitInfo is stored on the edge, which is where ProcessSplitPoints reads it.
            GradingFeatureLinesLogger.Debug($"\nSplit operation completed with {splitInfo.ParameterPointPairs.Count - 2} split points for {edgeWrapperBase.GetType().Name} on layer {edgeWrapperBase.LayerName}\n");

            // Ensure SplitInfo is assigned to the EdgeWrapperBase
            edgeWrapperBase.SplitInfo = splitInfo;

            // Return the updated SplitInfo
            return splitInfo;
        }


        /// <summary>
        /// Rebuilds an edge from its SplitInfo as a polyline with a vertex at each split distance.
        /// It then wraps the polyline, explodes it into sub-segments, copies identity, nodes and
        /// trimmed geometry from the old edge, and rebinds sub-edge nodes by plan position. It
        /// needs an active top transaction and a non-null SplitInfo on the old edge. When addToDb
        /// is true the new polyline is kept and its ObjectId is used. Otherwise it is disposed at
        /// the end and the wrapper keeps the old id and curve.
        /// </summary>
        public static void ProcessSplitPoints(out EdgeWrapperBase edgeWrapper, EdgeWrapperBase oldEdgeWrapper, bool addToDb)
        {
            // Log entry into split processing method
            _logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints", "Starting to process split points for preparation check",
                new Dictionary<string, object>
                {
                    ["ProcessContext"] = "PreparationCheck",
                    ["EdgeId"] = oldEdgeWrapper.ObjectId.Handle.Value,
                    ["EdgeType"] = oldEdgeWrapper.GetType().Name,
                    ["LayerName"] = oldEdgeWrapper.LayerName,
                    ["SplitInfoValid"] = oldEdgeWrapper.SplitInfo?.IsValid ?? false,
                    ["SplitPointCount"] = oldEdgeWrapper.SplitInfo?.ParameterPointPairs?.Count ?? 0,
                    ["AddToDb"] = addToDb
                });

            GradingFeatureLinesLogger.Debug($"\nProcessing split points for {oldEdgeWrapper.GetType().Name} on layer {oldEdgeWrapper.LayerName} (ID: {oldEdgeWrapper.ObjectId.Handle})\n");

            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            // The start time is used for the Duration reported in the completion log.
            DateTime nowTime = DateTime.Now;

            _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.ConstructPolyline_{oldEdgeWrapper.Index}",
                "Constructing polyline for preparation check",
                new Dictionary<string, object> {
                    ["ProcessContext"] = "PreparationCheck",
                    ["EdgeId"] = oldEdgeWrapper.ObjectId.Handle.Value,
                    ["EdgeType"] = oldEdgeWrapper.GetType().Name,
                    ["SplitPointCount"] = oldEdgeWrapper.SplitInfo?.ParameterPointPairs?.Count ?? 0,
                    ["AddToDb"] = addToDb
                });

            // The source is opened for write only when results go to the database. Otherwise a
            // read is enough.
            var openMode = addToDb ? OpenMode.ForWrite : OpenMode.ForRead;
            // The curve is taken from the edge recorded in the SplitInfo, which
            // SplitWithOtherCurves sets to the edge it split.
            var curve = transaction.GetObject(oldEdgeWrapper.SplitInfo.EdgeWrapperBase.ObjectId, openMode) as Autodesk.AutoCAD.DatabaseServices.Curve;
            var existingPolyline = curve as Autodesk.AutoCAD.DatabaseServices.Polyline;
            // Curves that are not 2D polylines are converted to a temporary polyline.
            var polyline = curve is Autodesk.AutoCAD.DatabaseServices.Polyline ? null : Converter.ConvertToPolyline(curve);
            // Geometry priority is the cached trimmed polyline, then the source when it is already
            // a polyline, then the converted copy.
            var cachedTrimmed = oldEdgeWrapper.HasTrimmedGeometry ? oldEdgeWrapper.GetCachedPolyline() : null;
            var polylineToUse = cachedTrimmed ?? existingPolyline ?? polyline;
            // Converted curves get node parameters added by Point3dUtils. Source polylines and
            // trimmed geometry use the recorded SplitInfo as it is.
            var autoEdgeSplitInfo = (existingPolyline is not null || cachedTrimmed is not null)
                ? oldEdgeWrapper.SplitInfo
                : Point3dUtils.AddNodeParametersToSplitInfo(oldEdgeWrapper.SplitInfo, curve);
            // Pairs are ordered by distance along the edge, and duplicate points are removed
            // before the point list is used.
            var orderedPairs = autoEdgeSplitInfo.GetParameterPointPairsOrderedByDistance();
            var pointsWrapper = orderedPairs.Select(ppp => ppp.Point).ToList();
            pointsWrapper = Point3dUtils.RemoveDuplicatePoints(pointsWrapper, oldEdgeWrapper.Index);

            _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.PolylinePoints_{oldEdgeWrapper.Index}",
                "Creating polyline from points during preparation check",
                new Dictionary<string, object> {
                    ["ProcessContext"] = "PreparationCheck",
                    ["PointCount"] = pointsWrapper.Count,
                    ["CurveId"] = curve.ObjectId.Handle.ToString(),
                    ["CurveType"] = curve.GetType().Name,
                    ["IsPolyline"] = (existingPolyline is not null),
                    ["AddToDb"] = addToDb
                });

            GradingFeatureLinesLogger.Debug($"\nCreating polyline from {pointsWrapper.Count} points for curve {curve.ObjectId.Handle}\n");

            Autodesk.AutoCAD.DatabaseServices.Polyline polylineWithVertices;
            // With a polyline available, vertices are inserted at the recorded station distances
            // and null pairs are skipped. The de-duplicated point list is used only when no
            // polyline could be obtained.
            if (polylineToUse is not null)
            {
                var stationDistances = new List<double>(orderedPairs.Count);
                foreach (var pair in orderedPairs)
                {
                    if (pair is not null)
                        stationDistances.Add(pair.Distance);
                }
                polylineWithVertices = PolyEdgeWrapperUtils.CreatePolylineWithSplitVerticesFromDistances(
                    polylineToUse, stationDistances);
            }
            else
            {
                polylineWithVertices = PolyEdgeWrapperUtils.CreatePolylineFromPoints(
                    pointsWrapper,
                    curve,
                    false);
            }
            // Release the temporary converted polyline.
            polyline?.Dispose();

            // A using statement on null does nothing, so with addToDb the new polyline outlives
            // this block. Otherwise it is disposed at the end, after the wrapper and the segments
            // have been built from it.
            using (addToDb ? null : polylineWithVertices)
            {
                // Copies the common entity properties, such as layer and color, from the source
                // curve onto the rebuilt polyline.
                polylineWithVertices.SetPropertiesFrom(curve);

                // Keep the source polyline's closed state when no cached trimmed geometry is used.
                if (existingPolyline is not null && cachedTrimmed is null)
                    polylineWithVertices.Closed = existingPolyline.Closed;

                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.CreateWrapper_{oldEdgeWrapper.Index}",
                    "Creating poly edge wrapper during preparation check",
                    new Dictionary<string, object> {
                        ["ProcessContext"] = "PreparationCheck",
                        ["PolylineVertexCount"] = polylineWithVertices.NumberOfVertices,
                        ["HasFeatureLine"] = oldEdgeWrapper.FeatureLineObjectId.HasValue,
                        ["AddToDb"] = addToDb
                    });

                // The id is the new polyline's when writing to the database and the old edge's
                // otherwise. The same choice is applied again to the wrapper, its attributes and
                // its curve below.
                var wrapperId = addToDb ? polylineWithVertices.ObjectId : oldEdgeWrapper.ObjectId;

                // Feature-line edges are wrapped with the source curve's id and the feature-line
                // reference. Other edges get wrapperId.
                edgeWrapper = oldEdgeWrapper.FeatureLineObjectId.HasValue
                    ? PolyEdgeWrapperUtils.CreatePolyEdgeWrapperFromFeatureline(polylineWithVertices, oldEdgeWrapper.FeatureLineObjectId.Value, oldEdgeWrapper.FeatureLineReference, oldEdgeWrapper.SplitInfo,
                            curve.ObjectId, oldEdgeWrapper.Attributes, oldEdgeWrapper.JsonLayerName, oldEdgeWrapper)
                    : PolyEdgeWrapperUtils.CreatePolyEdgeWrapper(polylineWithVertices, oldEdgeWrapper.SplitInfo,
                        wrapperId,
                        oldEdgeWrapper.Attributes, oldEdgeWrapper.JsonLayerName, oldEdgeWrapper);

                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.ExplodePolyline_{oldEdgeWrapper.Index}",
                    "Exploding polyline into segments during preparation check",
                    new Dictionary<string, object> {
                        ["ProcessContext"] = "PreparationCheck",
                        ["PolylineVertexCount"] = polylineWithVertices.NumberOfVertices,
                        ["EdgeId"] = wrapperId.Handle.Value,
                        ["AddToDb"] = addToDb
                    });

                // The segments become the wrapper's sub-edges further down, and their nodes are
                // later resynced against the old edge.
                var segments = Exploder.ExplodePolyline(polylineWithVertices, curve, oldEdgeWrapper, "ProcessSplitPoints");

                _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.SegmentResults_{oldEdgeWrapper.Index}",
                    "Segment creation completed during preparation check",
                    new Dictionary<string, object> {
                        ["ProcessContext"] = "PreparationCheck",
                        ["SegmentCount"] = segments.Count,
                        ["WrapperHandle"] = wrapperId.Handle.ToString(),
                        ["SegmentTypes"] = string.Join(", ", segments.Select(s => s.GetType().Name).Distinct()),
                        ["AddToDb"] = addToDb
                    });

                GradingFeatureLinesLogger.Debug($"\n{autoEdgeSplitInfo.ParameterPointPairs.Count} points constructed for Curve {wrapperId.Handle}\n");

                // Preserve the original SplitInfo instead of overwriting it with a potentially incorrect one
                if (autoEdgeSplitInfo != null && edgeWrapper.SplitInfo != null)
                {
                    // For non-Polyline cases (like Line->Polyline conversion), the edgeWrapper might have an incorrect SplitInfo
                    // Preserve the original split info to maintain proper split point relationships
                    edgeWrapper.SplitInfo = autoEdgeSplitInfo;

                    _logger.LogOperation($"EdgeWrapperBase.ProcessSplitPoints.PreserveSplitData_{oldEdgeWrapper.Index}",
                        "Preserved split data during edge reconstruction",
                        new Dictionary<string, object> {
                            ["ProcessContext"] = "PreparationCheck",
                            ["SplitPairsPreserved"] = edgeWrapper.SplitInfo.ParameterPointPairs.Count,
                            ["RemovedSplitPairsPreserved"] = edgeWrapper.SplitInfo.RemovedParameterPointPairs.Count,
                            ["UpdatedSplitInfoUsed"] = true,
                            ["AddToDb"] = addToDb
                        });
                }


                // Without addToDb, the wrapper keeps pointing at the old database object and
                // curve, so the rebuilt polyline is used only for the segments.
                edgeWrapper.Attributes.ObjectId = addToDb ? polylineWithVertices.ObjectId : oldEdgeWrapper.ObjectId;
                edgeWrapper.ObjectId = addToDb ? polylineWithVertices.ObjectId : oldEdgeWrapper.ObjectId;
                edgeWrapper.Curve = addToDb ? polylineWithVertices : oldEdgeWrapper.Curve;
                // The trimmed geometry is re-applied so that the next split reads the same cached
                // polyline.
                if (oldEdgeWrapper.HasTrimmedGeometry)
                {
                    edgeWrapper.ApplyTrimmedGeometry(oldEdgeWrapper.TrimmedGeometry);
                }

                // A split result still at None or Empty becomes Valid, and its value is the old
                // pair count including both seeded endpoints. For example, 3 interior points give
                // 5.
                if (edgeWrapper.Attributes.SplitResult.ActionResultType == ActionResultType.None || edgeWrapper.Attributes.SplitResult.ActionResultType == ActionResultType.Empty)
                {
                    edgeWrapper.Attributes.SplitResult.ActionResultType = ActionResultType.Valid;
                    edgeWrapper.Attributes.SplitResult.Value = oldEdgeWrapper.SplitInfo.ParameterPointPairs.Count;
                }
                // The index, the sub-segments and the end nodes carry over from the old edge.
                // Start and end points are overwritten only when the old values are set.
                edgeWrapper.Index = oldEdgeWrapper.Index;
                (edgeWrapper as IPolySubEdgeContainer)?.AddSubSegments(segments);
                edgeWrapper.StartNode = oldEdgeWrapper.StartNode;
                edgeWrapper.EndNode = oldEdgeWrapper.EndNode;

                // Preserve original start and end points from source edge
                if (oldEdgeWrapper.StartPoint != null)
                {
                    edgeWrapper.StartPoint = oldEdgeWrapper.StartPoint;
                }
                if (oldEdgeWrapper.EndPoint != null)
                {
                    edgeWrapper.EndPoint = oldEdgeWrapper.EndPoint;
                }

                // Ensure edgeWrapper has the updated SplitInfo
                edgeWrapper.SplitInfo = autoEdgeSplitInfo;

                // Elapsed wall-clock seconds since the start of the method, covering construction,
                // wrapping and exploding.
                double processingTime = (DateTime.Now - nowTime).TotalSeconds;

                // Log completion of split processing
                _logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints.Complete", "Split point processing completed for preparation check",
                    new Dictionary<string, object> {
                        ["ProcessContext"] = "PreparationCheck",
                        ["EdgeId"] = wrapperId.Handle.Value,
                        ["EdgeType"] = oldEdgeWrapper.GetType().Name,
                        ["PointsProcessed"] = autoEdgeSplitInfo.ParameterPointPairs.Count,
                        ["SegmentsCreated"] = segments.Count,
                        ["Duration"] = processingTime,
                        ["AddToDb"] = addToDb
                    });

                // Re-bind each sub-segment's StartNode/EndNode to the old edge's node at the same
                // plan location, then rebuild the parent's node list from the sub-segments.
                if (edgeWrapper is IPolySubEdgeContainer newPolySub)
                {
                    // Times only the node rebinding and merging for the adjacency log.
                    DateTime resyncStart = DateTime.Now;
                    int resynced = 0;

                    // Plan keys compare within the global tolerance. When several old nodes share
                    // a location, the first one listed wins.
                    var planComparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);
                    var oldNodesByPlan = new Dictionary<Point2dWrapper, NodeWrapper>(planComparer);
                    if (oldEdgeWrapper.Nodes != null)
                    {
                        foreach (var oldNode in oldEdgeWrapper.Nodes.Where(n => n?.OriginalPosition != null))
                        {
                            var key = new Point2dWrapper { X = oldNode.OriginalPosition.X, Y = oldNode.OriginalPosition.Y };
                            if (!oldNodesByPlan.ContainsKey(key))
                                oldNodesByPlan[key] = oldNode;
                        }
                    }

                    // Both ends of every sub-edge are checked, so shared interior nodes are looked
                    // up twice, once from each neighboring sub-edge.
                    foreach (var subEdge in newPolySub.SubEdgeWrappers)
                    {
                        TryResyncSubEdgeNodeByPlan(subEdge, true, oldNodesByPlan, planComparer, ref resynced);
                        TryResyncSubEdgeNodeByPlan(subEdge, false, oldNodesByPlan, planComparer, ref resynced);
                    }

                    // Rebuilds the parent's node list after the rebinding, so it reuses the same
                    // old node objects that the sub-edges now point at.
                    MergeSplitEdgeNodes(edgeWrapper, oldEdgeWrapper, newPolySub, oldNodesByPlan, planComparer);

                    // Carry dense feature-line section nodes forward.
                    if (oldEdgeWrapper is IPolySubEdgeContainer { HasDenseFeatureLineNodes: true })
                        newPolySub.PreserveDenseFeatureLineNodes(oldEdgeWrapper.Nodes);

                    // Measures only the rebinding and merge step, separate from the overall
                    // processing time.
                    double adjTime = (DateTime.Now - resyncStart).TotalSeconds;
                    _logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints.AdjacencyResync",
                        "Node adjacency resyncing completed",
                        new Dictionary<string, object>
                        {
                            ["ProcessContext"] = "PreparationCheck",
                            ["EdgeId"] = wrapperId.Handle.Value,
                            ["NewNodesCount"] = edgeWrapper.Nodes.Count,
                            ["OldNodesCount"] = oldEdgeWrapper.Nodes?.Count ?? 0,
                            ["AdjacenciesResynced"] = resynced,
                            ["Duration"] = adjTime,
                            ["AddToDb"] = addToDb
                        });
                }

                GradingFeatureLinesLogger.Debug($"\nCompleted processing split points for {oldEdgeWrapper.GetType().Name} on layer {oldEdgeWrapper.LayerName} in {processingTime:F2} seconds\n");
            }
        }

        /// <summary>
        /// Replaces one end node of a sub-edge with the old edge's node at the same plan position
        /// and copies that node's position into the sub-edge's end point. It returns false, leaving
        /// the sub-edge unchanged, when the sub-edge or its node position is missing or no old node
        /// matches. Each replacement adds one to the counter.
        /// </summary>
        private static bool TryResyncSubEdgeNodeByPlan(
            EdgeWrapperBase subEdge,
            bool isStart,
            Dictionary<Point2dWrapper, NodeWrapper> oldNodesByPlan,
            CustomPoint2dComparer planComparer,
            ref int adjacenciesResynced)
        {
            if (subEdge is null) return false;
            var node = isStart ? subEdge.StartNode : subEdge.EndNode;
            if (node?.OriginalPosition is null) return false;
            // Look the node up by plan coordinate in the old edge's node set.
            var key = new Point2dWrapper { X = node.OriginalPosition.X, Y = node.OriginalPosition.Y };
            if (!oldNodesByPlan.TryGetValue(key, out var replacement))
                return false;
            if (isStart)
            {
                subEdge.StartNode = replacement;
                // Lookup entries are built only from nodes with a position, so the guard normally
                // passes and the end point follows the replacement node.
                if (replacement.OriginalPosition is not null) subEdge.StartPoint = replacement.OriginalPosition;
            }
            else
            {
                subEdge.EndNode = replacement;
                if (replacement.OriginalPosition is not null) subEdge.EndPoint = replacement.OriginalPosition;
            }
            adjacenciesResynced = adjacenciesResynced + 1;
            return true;
        }

        /// <summary>
        /// Collects one node per plan position, taking old nodes first and new sub-edge nodes only
        /// where no old node exists. It then replaces the edge's node list with these nodes in
        /// sub-edge order. Nothing changes when the edge, the old edge or the sub-edge list is
        /// null.
        /// </summary>
        private static void MergeSplitEdgeNodes(
            EdgeWrapperBase edgeWrapper,
            EdgeWrapperBase oldEdgeWrapper,
            IPolySubEdgeContainer newPolySub,
            Dictionary<Point2dWrapper, NodeWrapper> oldNodesByPlan,
            CustomPoint2dComparer planComparer)
        {
            if (edgeWrapper is null || oldEdgeWrapper is null || newPolySub?.SubEdgeWrappers is null) return;

            var mergedNodes = new Dictionary<Point2dWrapper, NodeWrapper>(planComparer);
            if (oldEdgeWrapper.Nodes != null)
            {
                foreach (var oldNode in oldEdgeWrapper.Nodes.Where(n => n?.OriginalPosition != null))
                {
                    var key = new Point2dWrapper { X = oldNode.OriginalPosition.X, Y = oldNode.OriginalPosition.Y };
                    if (!mergedNodes.ContainsKey(key))
                        mergedNodes[key] = oldNode;
                }
            }

            foreach (var subEdge in newPolySub.SubEdgeWrappers)
            {
                AddNodeByPlan(mergedNodes, subEdge?.StartNode, planComparer);
                AddNodeByPlan(mergedNodes, subEdge?.EndNode, planComparer);
            }

            edgeWrapper.Nodes = BuildOrderedNodesAlongSubEdges(newPolySub, mergedNodes, planComparer);
        }

        /// <summary>
        /// Walks the non-null sub-edges in list order, taking the first one's start node and every
        /// sub-edge's end node, each resolved through the merged set. For example, sub-edges
        /// covering 0 to 5 and 5 to 9 give nodes at 0, 5 and 9. An empty or null list gives no
        /// nodes.
        /// </summary>
        private static List<NodeWrapper> BuildOrderedNodesAlongSubEdges(
            IPolySubEdgeContainer newPolySub,
            Dictionary<Point2dWrapper, NodeWrapper> mergedNodes,
            CustomPoint2dComparer planComparer)
        {
            var orderedNodes = new List<NodeWrapper>();
            if (newPolySub?.SubEdgeWrappers is null) return orderedNodes;

            bool isFirst = true;
            foreach (var subEdge in newPolySub.SubEdgeWrappers.Where(subEdge => subEdge != null))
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
        /// Returns the merged node at the same plan position within tolerance, or the node itself
        /// when none is stored. A node without a position gives null, which the append step
        /// ignores.
        /// </summary>
        private static NodeWrapper ResolveMergedNode(
            Dictionary<Point2dWrapper, NodeWrapper> mergedNodes,
            NodeWrapper node,
            CustomPoint2dComparer planComparer)
        {
            if (node?.OriginalPosition is null) return null;
            // The plan-coordinate key matches within the comparer's tolerance.
            var key = new Point2dWrapper { X = node.OriginalPosition.X, Y = node.OriginalPosition.Y };
            if (mergedNodes is not null && mergedNodes.TryGetValue(key, out var merged))
                return merged;
            return node;
        }

        /// <summary>
        /// Appends the node unless it has the same plan position as the current last node. Only the
        /// tail is compared, so a closed chain such as 0, 5, 9, 0 keeps its repeated first position
        /// at the end.
        /// </summary>
        private static void AppendNodeIfDistinct(
            List<NodeWrapper> orderedNodes,
            NodeWrapper node,
            CustomPoint2dComparer planComparer)
        {
            if (node is null) return;
            // Compare the tail and the new node by plan coordinate with CustomPoint2dComparer.
            if (orderedNodes.Count > 0)
            {
                var tail = orderedNodes[orderedNodes.Count - 1];
                if (tail?.OriginalPosition is not null && node.OriginalPosition is not null)
                {
                    var tailKey = new Point2dWrapper { X = tail.OriginalPosition.X, Y = tail.OriginalPosition.Y };
                    var nodeKey = new Point2dWrapper { X = node.OriginalPosition.X, Y = node.OriginalPosition.Y };
                    if (planComparer.Equals(tailKey, nodeKey)) return;
                }
            }
            orderedNodes.Add(node);
        }

        /// <summary>
        /// Adds a node only when no node is stored at its plan position, so earlier entries, the
        /// old edge's nodes, always win. Nodes without a position are ignored.
        /// </summary>
        private static void AddNodeByPlan(
            Dictionary<Point2dWrapper, NodeWrapper> mergedNodes,
            NodeWrapper node,
            CustomPoint2dComparer planComparer)
        {
            if (mergedNodes is null || node?.OriginalPosition is null) return;
            var key = new Point2dWrapper { X = node.OriginalPosition.X, Y = node.OriginalPosition.Y };
            if (!mergedNodes.ContainsKey(key))
                mergedNodes[key] = node;
        }
    }
}
