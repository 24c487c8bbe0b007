/*
 * Takes queued requests to split road edges where lot lines meet them, groups them by road edge
 * handle, and works through each group inside one transaction. Each road edge is either split at
 * the requested points or, when no interior split point is found, only has its node elevations
 * aligned with the lot-line elevations at those points. A split edge is cut by Splitter with
 * addToDb false. The new edge then gets lot-line elevations at the intersections and its pre-split
 * elevations back at its other ends, and it replaces the old edge in the profile's edge list and
 * in the layer dictionary. Node lookups match by plan (XY) position within the document's global
 * point tolerance, preferring a node's OriginalPosition Z over its Elevation. Apply logs a summary
 * and returns false when any group stays unresolved or an AutoCAD runtime or
 * InvalidOperationException is caught.
 */
namespace Utils.CurveUtils;

using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using LORDETEC.Civil3D;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Wrappers;

/// <summary>
/// Applies queued lot-line/road intersection splits to road edges.
/// </summary>
public static class RoadElementSplitApplicator
{
    /// <summary>
    /// Shared logger instance that Apply uses for its summary and error entries.
    /// </summary>
    private static readonly GradingFeatureLinesLogger Logger = GradingFeatureLinesLogger.Instance;
    /// <summary>
    /// Splits road edges at queued intersection points.
    /// </summary>
    public static bool Apply(
        ref BlockLotElements? blockLotElements,
        IReadOnlyList<RoadElementSplitRequest> pending,
        Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict,
        out IReadOnlyList<RoadElementSplitRequest> appliedRequests)
    {
        // Set first so the early returns below report no requests.
        appliedRequests = Array.Empty<RoadElementSplitRequest>();
        // A null element set or an empty queue counts as success, not as a failure.
        if (blockLotElements == null || pending == null || pending.Count == 0)
        {
            return true;
        }

        // Null requests and requests without a road edge handle are dropped. The rest are grouped
        // case-insensitively, so handles "2A" and "2a" land in one group and the edge is split
        // once for all their points.
        var groupedRequests = pending
            .Where(request => request != null && !string.IsNullOrEmpty(request.RoadEdgeHandleId))
            .GroupBy(
                request => request.RoadEdgeHandleId!,
                StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every request lacked a handle, so there is nothing to apply; this is treated as success.
        if (groupedRequests.Count == 0)
        {
            return true;
        }

        // These counters only feed the log entries; unresolvedGroups alone decides the return
        // value.
        var linesSplit = 0;
        var connectionPointsSynced = 0;
        var unresolvedGroups = 0;
        // Collects the requests reported back through appliedRequests. It is also handed to the
        // sync helper, so growth in its count shows whether a group synced anything.
        var stillPendingRequests = new List<RoadElementSplitRequest>();

        try
        {
            using (var transaction = TransactionContext.StartTransaction(
                DocumentManager.ActiveDocument,
                nameof(Apply)))
            {
                // The top transaction is read after the context has started and is passed to
                // TryBuildSplitInfo to open the road curve for reading.
                var tr = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                foreach (var group in groupedRequests)
                {
                    var requests = group.ToList();
                    // Only the first request's LayerName picks the profile for the whole group.
                    var profile = RoadLayer3DProfiles.FindByLayerName(requests[0].LayerName);
                    if (profile == null)
                    {
                        // A missing profile, edge list or road edge each count the group as
                        // unresolved and keep its requests out of appliedRequests.
                        unresolvedGroups++;
                        continue;
                    }

                    var edges = profile.GetEdges(blockLotElements);
                    if (edges == null || edges.Count == 0)
                    {
                        unresolvedGroups++;
                        continue;
                    }

                    var roadEdge = FindRoadEdge(edges, group.Key);
                    if (roadEdge == null)
                    {
                        unresolvedGroups++;
                        continue;
                    }

                    // Captured from the unsplit edge; after a successful split it is applied to
                    // the new edge.
                    var endpointSnapshot = CaptureRoadEndpointElevations(roadEdge);

                    // Requests without an intersection point stay in the group and in
                    // appliedRequests, but they play no part in splitting or syncing.
                    var intersectionRequests = requests
                        .Where(request => request.IntersectionPoint != null)
                        .ToList();

                    var intersectionPoints = intersectionRequests
                        .Select(request => request.IntersectionPoint)
                        .ToList();

                    // False when the curve cannot be opened or is unusable, or when no request
                    // point lies within tolerance of the curve's interior in plan. Points at the
                    // curve's ends never count, so a lot line meeting the road exactly at an end
                    // takes this path and is handled by elevation sync alone.
                    if (!TryBuildSplitInfo(roadEdge, intersectionPoints, tr, out var splitInfo, out _))
                    {
                        // Records the list size before syncing, so that a sync in this group shows
                        // up as growth of the list.
                        var syncedBeforeDeferral = stillPendingRequests.Count;
                        connectionPointsSynced += SyncLotLineElevationsAtRoadIntersections(
                            roadEdge,
                            blockLotElements,
                            intersectionRequests,
                            stillPendingRequests);

                        var groupSynced = stillPendingRequests.Count > syncedBeforeDeferral;
                        // The group is unresolved only when it had intersection points, none of
                        // them synced, and at least one lot-line elevation was available. This
                        // also covers a group whose road nodes already match the lot line within
                        // 0.001, since such a group syncs nothing.
                        if (intersectionRequests.Count > 0 && !groupSynced && HasAnyLotLineConnectionElevation(blockLotElements, intersectionRequests))
                        {
                            unresolvedGroups++;
                        }

                        // The group's requests are reported whether or not any sync happened.
                        stillPendingRequests.AddRange(requests);
                        continue;
                    }

                    roadEdge.SplitInfo = splitInfo;
                    // addToDb is false, so the original edge is left in place. The new
                    // edge is swapped into both collections further down, at the same index.
                    Splitter.ProcessSplitPoints(out var newEdge, roadEdge, addToDb: false);
                    // With no new edge, the split info is cleared so the unsplit edge carries no
                    // split data. Elevations are still synced onto that edge, and the group counts
                    // as unresolved however many points synced.
                    if (newEdge == null)
                    {
                        roadEdge.SplitInfo = null;
                        connectionPointsSynced += SyncLotLineElevationsAtRoadIntersections(
                            roadEdge,
                            blockLotElements,
                            intersectionRequests,
                            null);
                        unresolvedGroups++;
                        stillPendingRequests.AddRange(requests);
                        continue;
                    }

                    // Lot-line elevations are written onto the new edge's nodes at each
                    // intersection; null is passed because the whole group is recorded below.
                    connectionPointsSynced += SyncLotLineElevationsAtRoadIntersections(
                        newEdge,
                        blockLotElements,
                        intersectionRequests,
                        null);
                    // Runs after the sync, so lot-line values at ends that are intersections stay,
                    // while the other ends get back the elevation captured before the split.
                    RestoreNonIntersectionRoadEndpointElevations(newEdge, endpointSnapshot, intersectionRequests);

                    // The profile's edge list is updated and then written back with SetEdges.
                    ReplaceEdgeInCollection(edges, roadEdge.HandleId, newEdge);
                    profile.SetEdges(blockLotElements, edges);

                    // The dictionary is keyed by the profile's JsonLayerName; when it has no entry
                    // for that layer, only the profile's edges are updated.
                    if (blockLotObjectsDict != null &&
                        blockLotObjectsDict.TryGetValue(profile.JsonLayerName, out var layerEdges) &&
                        layerEdges != null)
                    {
                        ReplaceEdgeInCollection(layerEdges, roadEdge.HandleId, newEdge);
                    }

                    linesSplit++;
                    stillPendingRequests.AddRange(requests);
                }

                // Reached only after every group has run; an exception thrown inside the loop
                // leaves the using block without this call.
                transaction.Complete();
            }

            appliedRequests = stillPendingRequests;

            // appliedRequests is already set, so a false result still reports the groups that were
            // handled.
            if (unresolvedGroups > 0)
            {
                Logger.LogOperation(
                    $"{nameof(RoadElementSplitApplicator)}.Incomplete",
                    "Deferred road element splits were not fully applied",
                    new Dictionary<string, object>
                    {
                        { "RoadEdgesSplit", linesSplit },
                        { "ConnectionPointsSynced", connectionPointsSynced },
                        { "PendingRequests", pending.Count },
                        { "UnresolvedGroups", unresolvedGroups },
                    });
                return false;
            }

            Logger.LogOperation(
                $"{nameof(RoadElementSplitApplicator)}.Complete",
                "Deferred road element splits applied",
                new Dictionary<string, object>
                {
                    { "RoadEdgesSplit", linesSplit },
                    { "ConnectionPointsSynced", connectionPointsSynced },
                    { "PendingRequests", pending.Count },
                });

            return true;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception rxEx)
        {
            // Only these two exception types are caught; appliedRequests then holds the groups
            // finished before the failure.
            appliedRequests = stillPendingRequests;
            Logger.LogError($"{nameof(RoadElementSplitApplicator)}.Error", "Failed to apply deferred road element splits", rxEx);
            return false;
        }
        catch (InvalidOperationException invalidEx)
        {
            appliedRequests = stillPendingRequests;
            Logger.LogError($"{nameof(RoadElementSplitApplicator)}.Error", "Failed to apply deferred road element splits", invalidEx);
            return false;
        }
    }

    /// <summary>
    /// Matches first on the wrapper's HandleId and, only if none matches, on the string form of its
    /// ObjectId handle, both case-insensitively. Erased objects are skipped in both passes, so a
    /// wrapper whose object was erased yields null.
    /// </summary>
    private static EdgeWrapperBase? FindRoadEdge(List<GeometryWrapperBase> edges, string roadHandleId)
    {
        return edges
            .OfType<EdgeWrapperBase>()
            .FirstOrDefault(edge => edge != null &&
                                    !edge.ObjectId.IsErased &&
                                    string.Equals(edge.HandleId, roadHandleId, StringComparison.OrdinalIgnoreCase))
            ?? edges
                .OfType<EdgeWrapperBase>()
                .FirstOrDefault(edge => edge != null &&
                                        !edge.ObjectId.IsErased &&
                                        string.Equals(edge.ObjectId.Handle.ToString(), roadHandleId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds a SplitInfo whose ParameterPointPairs are keyed by distance along the curve and
    /// seeded with the start and end. It then adds one entry per request point that falls on the
    /// curve's interior in plan. Example: on a curve 100 long, points at distances 40 and 70 add
    /// two entries and return true with interiorPointsAdded 2. A point at an end, or one farther
    /// than the tolerance from the curve in plan, adds nothing. splitInfo may be non-null even when
    /// false is returned.
    /// </summary>
    private static bool TryBuildSplitInfo(
        EdgeWrapperBase roadEdge,
        IList<Point3dWrapper> intersectionPoints,
        Transaction tr,
        out SplitInfo? splitInfo,
        out int interiorPointsAdded)
    {
        splitInfo = null;
        interiorPointsAdded = 0;

        if (roadEdge == null || !roadEdge.ObjectId.IsValid || intersectionPoints == null || intersectionPoints.Count == 0)
            return false;

        // The curve is opened read-only through the caller's transaction; an entity that is not a
        // Curve yields false.
        var curve = tr.GetObject(roadEdge.ObjectId, OpenMode.ForRead) as Curve;
        if (curve == null)
            return false;

        if (!Checker.IsCurveUsable(curve))
            return false;

        splitInfo = new SplitInfo(roadEdge);

        // The same tolerance bounds the plan distance to the curve and decides whether a point
        // sits at an end.
        var tolerance = DocumentManager.GlobalEqualPointTolerance;
        var startParam = curve.StartParam;
        var endParam = curve.EndParam;
        // Keys are distances, not parameters, so they line up with the distanceAlongCurve values
        // computed for each point below.
        var startDist = curve.GetDistanceAtParameter(startParam);
        var endDist = curve.GetDistanceAtParameter(endParam);

        // Indexer assignment is used, so equal start and end distances overwrite one entry instead
        // of throwing.
        splitInfo.ParameterPointPairs = new Dictionary<double, PointDistancePair>
        {
            [startDist] = new(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.StartPoint)), startDist),
            [endDist] = new(new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(curve.EndPoint)), endDist),
        };

        foreach (var intersectionPoint in intersectionPoints.Where(point => point != null))
        {
            if (!TryFindPlanPointOnCurve(
                    curve,
                    intersectionPoint.X,
                    intersectionPoint.Y,
                    tolerance,
                    out var closestPoint,
                    out var distanceAlongCurve))
            {
                continue;
            }

            // A point counts as an end when its distance is within 1e-6 of that end's distance or
            // it lies within tolerance of that end point. Such points are skipped because the
            // seeded entries already cover the ends.
            var atStart = Math.Abs(distanceAlongCurve - startDist) <= 1e-6 || closestPoint.DistanceTo(curve.StartPoint) <= tolerance;
            var atEnd = Math.Abs(distanceAlongCurve - endDist) <= 1e-6 || closestPoint.DistanceTo(curve.EndPoint) <= tolerance;
            if (atStart || atEnd)
            {
                continue;
            }

            var pointDistancePair = new PointDistancePair(
                new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(closestPoint)),
                distanceAlongCurve);

            // Only accepted pairs count and mark the split info valid; a rejected pair leaves the
            // count unchanged.
            if (splitInfo.AddParameterPointPair(pointDistancePair))
            {
                splitInfo.ToggleIsValid(ActionResultType.Valid);
                interiorPointsAdded++;
            }
        }

        return interiorPointsAdded > 0;
    }

    /// <summary>
    /// Finds the curve point nearest to (x, y) and accepts it only when its XY distance from (x, y)
    /// is within tolerance, so an elevation gap between request and curve never causes a miss.
    /// Example: target (10, 5) and nearest point (10.0003, 5.0004) give a plan distance of 0.0005,
    /// accepted when the tolerance is at least that. AutoCAD runtime exceptions from the curve
    /// queries are reported as no match.
    /// </summary>
    private static bool TryFindPlanPointOnCurve(
        Curve curve,
        double x,
        double y,
        double tolerance,
        out Point3d closestPoint,
        out double distanceAlongCurve)
    {
        closestPoint = Point3d.Origin;
        distanceAlongCurve = 0;

        try
        {
            // The candidate is placed at the curve's start elevation, not at any Z from the
            // request.
            var candidate = new Point3d(x, y, curve.StartPoint.Z);
            // With extend false, the result stays on the curve itself rather than on its
            // extension.
            closestPoint = curve.GetClosestPointTo(candidate, false);

            var dx = closestPoint.X - x;
            var dy = closestPoint.Y - y;
            var distance = Math.Sqrt(dx * dx + dy * dy);

            if (distance > tolerance)
            {
                return false;
            }

            distanceAlongCurve = curve.GetDistAtPoint(closestPoint);
            return true;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// For each request with an intersection point and a known lot-line elevation, writes that
    /// elevation onto the road nodes at the intersection's plan position. Points where the road
    /// already holds an elevation within 0.001 of it are skipped. Returns how many points were
    /// written, and adds each written request to appliedRequests when that list is not null.
    /// Example: lot 101.250 against road 101.2504 means no write, while road 101.300 means a write
    /// and a count of 1.
    /// </summary>
    private static int SyncLotLineElevationsAtRoadIntersections(
        EdgeWrapperBase roadEdge,
        BlockLotElements? blockLotElements,
        IEnumerable<RoadElementSplitRequest> requests,
        List<RoadElementSplitRequest>? appliedRequests)
    {
        if (roadEdge == null || requests == null)
        {
            return 0;
        }

        var synced = 0;

        foreach (var request in requests.Where(r => r?.IntersectionPoint != null))
        {
            var intersection = request.IntersectionPoint!;
            if (!TryGetLotLineConnectionElevation(blockLotElements, request, out var lotElevation))
            {
                continue;
            }

            // When the road has no readable elevation at this point, the write is still tried; it
            // counts only if some road node lies there in plan.
            if (TryGetRoadNodeElevationAtPlan(roadEdge, intersection, out var roadElevation) &&
                !ElevationsDiffer(lotElevation, roadElevation))
            {
                continue;
            }

            // The plan point carries the lot elevation as its Z, which TrySyncRoadConnectionPoint
            // writes onto the road nodes.
            var planPoint = new Point3dWrapper(intersection.X, intersection.Y, lotElevation);
            if (TrySyncRoadConnectionPoint(roadEdge, planPoint))
            {
                synced++;
                appliedRequests?.Add(request);
            }
        }

        return synced;
    }

    /// <summary>
    /// True when at least one request has a lot-line elevation, found by the same lookup the sync
    /// uses. It is false for a null element set even if the requests carry their own elevations.
    /// </summary>
    private static bool HasAnyLotLineConnectionElevation(
        BlockLotElements? blockLotElements,
        IEnumerable<RoadElementSplitRequest> requests)
    {
        if (blockLotElements == null || requests == null)
        {
            return false;
        }

        return requests.Any(request => TryGetLotLineConnectionElevation(blockLotElements, request, out _));
    }

    /// <summary>
    /// Prefers the elevation read from the lot line's own endpoint or elevation results. Only when
    /// the lot line is missing or gives nothing does it fall back to the elevation stored on the
    /// request, and only if ElevationResolutionPolicy treats that value as resolved.
    /// </summary>
    private static bool TryGetLotLineConnectionElevation(
        BlockLotElements? blockLotElements,
        RoadElementSplitRequest request,
        out double elevation)
    {
        elevation = 0;
        if (request == null)
        {
            return false;
        }

        // Lot lines are looked up in the first item of the LotLines tuple.
        var lotLine = FindLotLineEdge(
            blockLotElements?.LotLines?.Item1,
            request.LotLineHandleId);

        if (lotLine != null &&
            TryGetLotLineEndpointElevation(lotLine, request.LotLineEndpointIndex, request.IntersectionPoint, out elevation))
        {
            return true;
        }

        if (ElevationResolutionPolicy.HasResolvedElevation(request.LotLineElevation))
        {
            elevation = request.LotLineElevation;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Index 0 selects the start point and any other index the end point. The endpoint's own Z is
    /// used when it lies on the intersection in plan and is resolved. Otherwise the entry at
    /// endpointIndex in the lot line's EdgeElevation results supplies the value from its Distance
    /// field. That entry must be Valid and resolved, and the endpoint must still coincide with the
    /// intersection in plan.
    /// </summary>
    private static bool TryGetLotLineEndpointElevation(
        EdgeWrapperBase lotLine,
        int endpointIndex,
        Point3dWrapper? intersection,
        out double elevation)
    {
        elevation = 0;
        if (lotLine == null || intersection == null)
        {
            return false;
        }

        var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);
        var intersection2d = new Point2dWrapper { X = intersection.X, Y = intersection.Y };

        var endpoint = endpointIndex == 0 ? lotLine.StartPoint : lotLine.EndPoint;
        if (TryGetEndpointElevationAtPlan(endpoint, intersection2d, comparer, out elevation))
        {
            return true;
        }

        // The fallback needs the attribute value to be a List<EdgeElevation> with an entry at this
        // index; any other value type gives false.
        if (lotLine.Attributes?.ElevationResult?.Value is not List<EdgeElevation> ranking ||
            endpointIndex < 0 ||
            endpointIndex >= ranking.Count)
        {
            return false;
        }

        var result = ranking[endpointIndex];
        if (result == null ||
            result.ActionResultType != ActionResultType.Valid ||
            !ElevationResolutionPolicy.HasResolvedElevation(result.Distance))
        {
            return false;
        }

        // An endpoint matching the intersection with a resolved Z already returned above, so this
        // path only succeeds when that Z was unresolved.
        if (endpoint == null)
        {
            return false;
        }

        var endpoint2d = new Point2dWrapper { X = endpoint.X, Y = endpoint.Y };
        if (!comparer.Equals(endpoint2d, intersection2d))
        {
            return false;
        }

        // The ranked result's Distance is taken as the elevation.
        elevation = result.Distance;
        return true;
    }

    /// <summary>
    /// Succeeds only when the endpoint lies on the intersection in plan, within the comparer's
    /// tolerance, and its Z is resolved.
    /// </summary>
    private static bool TryGetEndpointElevationAtPlan(
        Point3dWrapper? endpoint,
        Point2dWrapper intersection2d,
        CustomPoint2dComparer comparer,
        out double elevation)
    {
        elevation = 0;
        if (endpoint == null)
        {
            return false;
        }

        var endpoint2d = new Point2dWrapper { X = endpoint.X, Y = endpoint.Y };
        if (!comparer.Equals(endpoint2d, intersection2d))
        {
            return false;
        }

        if (!ElevationResolutionPolicy.HasResolvedElevation(endpoint.Z))
        {
            return false;
        }

        elevation = endpoint.Z;
        return true;
    }

    /// <summary>
    /// Captures the original elevation at each road endpoint before <see cref="Splitter.ProcessSplitPoints"/>,
    /// so it can be restored at ends that are not lot-line intersections.
    /// </summary>
    private static RoadEndpointElevationSnapshot CaptureRoadEndpointElevations(EdgeWrapperBase roadEdge)
    {
        var snapshot = new RoadEndpointElevationSnapshot();
        if (roadEdge == null)
        {
            return snapshot;
        }

        // Each end is captured on its own; an end with no resolved elevation leaves its Has flag
        // false and is not restored later.
        if (TryGetPlanAndElevationFromEndpoint(
                roadEdge.StartNode,
                roadEdge.StartPoint,
                out var startPlan,
                out var startElevation))
        {
            snapshot.StartPlan = startPlan;
            snapshot.StartElevation = startElevation;
            snapshot.HasStartElevation = true;
        }

        if (TryGetPlanAndElevationFromEndpoint(
                roadEdge.EndNode,
                roadEdge.EndPoint,
                out var endPlan,
                out var endElevation))
        {
            snapshot.EndPlan = endPlan;
            snapshot.EndElevation = endElevation;
            snapshot.HasEndElevation = true;
        }

        return snapshot;
    }

    /// <summary>
    /// After splitting, restores original elevations on road endpoints that were not
    /// lot-line/road intersection points.
    /// </summary>
    private static void RestoreNonIntersectionRoadEndpointElevations(
        EdgeWrapperBase roadEdge,
        RoadEndpointElevationSnapshot snapshot,
        IList<RoadElementSplitRequest> intersectionRequests)
    {
        if (roadEdge == null || snapshot == null)
        {
            return;
        }

        var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);

        // Ends are compared with every intersection request in plan, including points that did not
        // land on the curve.
        if (snapshot.HasStartElevation &&
            snapshot.StartPlan != null &&
            !IsPlanNearAnyLotLineIntersection(snapshot.StartPlan, intersectionRequests, comparer))
        {
            // Writes to every node of the new edge and its sub-edges at this plan position; if no
            // node lies there, nothing changes and the result is ignored.
            TrySyncRoadConnectionPoint(
                roadEdge,
                new Point3dWrapper(snapshot.StartPlan.X, snapshot.StartPlan.Y, snapshot.StartElevation));
        }

        if (snapshot.HasEndElevation &&
            snapshot.EndPlan != null &&
            !IsPlanNearAnyLotLineIntersection(snapshot.EndPlan, intersectionRequests, comparer))
        {
            TrySyncRoadConnectionPoint(
                roadEdge,
                new Point3dWrapper(snapshot.EndPlan.X, snapshot.EndPlan.Y, snapshot.EndElevation));
        }
    }

    /// <summary>
    /// Compares only plan positions, within the comparer's tolerance, against each request's
    /// intersection; Z is ignored.
    /// </summary>
    private static bool IsPlanNearAnyLotLineIntersection(
        Point2dWrapper plan,
        IList<RoadElementSplitRequest> intersectionRequests,
        CustomPoint2dComparer comparer)
    {
        if (plan == null || intersectionRequests == null)
        {
            return false;
        }

        return intersectionRequests
            .Where(r => r?.IntersectionPoint != null)
            .Select(r => new Point2dWrapper
            {
                X = r.IntersectionPoint!.X,
                Y = r.IntersectionPoint.Y,
            })
            .Any(intersection => comparer.Equals(plan, intersection));
    }

    /// <summary>
    /// Resolves an end in priority order. First comes the node's OriginalPosition when its Z is
    /// resolved. Next is the node's Elevation, placed at the first available of OriginalPosition,
    /// Node2D or the edge point. Last is the edge point's own Z. Example: a node with unresolved
    /// OriginalPosition Z, Elevation 98.4 and Node2D (12, 7) returns plan (12, 7) and elevation
    /// 98.4.
    /// </summary>
    private static bool TryGetPlanAndElevationFromEndpoint(
        NodeWrapper? node,
        Point3dWrapper? point,
        out Point2dWrapper? plan,
        out double elevation)
    {
        plan = null;
        elevation = 0;

        if (node?.OriginalPosition != null &&
            ElevationResolutionPolicy.HasResolvedElevation(node.OriginalPosition.Z))
        {
            plan = new Point2dWrapper { X = node.OriginalPosition.X, Y = node.OriginalPosition.Y };
            elevation = node.OriginalPosition.Z;
            return true;
        }

        // Reached when OriginalPosition is missing or its Z is unresolved; its XY is still
        // preferred for the plan.
        if (node != null && ElevationResolutionPolicy.HasResolvedElevation(node.Elevation))
        {
            if (node.OriginalPosition != null)
            {
                plan = new Point2dWrapper { X = node.OriginalPosition.X, Y = node.OriginalPosition.Y };
            }
            else if (node.Node2D != null)
            {
                plan = new Point2dWrapper { X = node.Node2D.X, Y = node.Node2D.Y };
            }
            else if (point != null)
            {
                plan = new Point2dWrapper { X = point.X, Y = point.Y };
            }

            // Without any plan position the node elevation cannot be used, and the edge point is
            // tried next.
            if (plan != null)
            {
                elevation = node.Elevation;
                return true;
            }
        }

        if (point != null && ElevationResolutionPolicy.HasResolvedElevation(point.Z))
        {
            plan = new Point2dWrapper { X = point.X, Y = point.Y };
            elevation = point.Z;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the same two-pass handle match as FindRoadEdge but does not skip erased lot lines; a
    /// null list or empty handle gives null.
    /// </summary>
    private static EdgeWrapperBase? FindLotLineEdge(List<GeometryWrapperBase>? lotLines, string? lotLineHandleId)
    {
        if (lotLines == null || string.IsNullOrEmpty(lotLineHandleId))
        {
            return null;
        }

        return lotLines
            .OfType<EdgeWrapperBase>()
            .FirstOrDefault(edge => edge != null &&
                                    string.Equals(edge.HandleId, lotLineHandleId, StringComparison.OrdinalIgnoreCase))
            ?? lotLines
            .OfType<EdgeWrapperBase>()
            .FirstOrDefault(edge => edge != null &&
                                    string.Equals(edge.ObjectId.Handle.ToString(), lotLineHandleId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks on the edge itself first and then, for poly containers, on each sub-edge in order,
    /// returning the first resolved elevation found at the plan point.
    /// </summary>
    private static bool TryGetRoadNodeElevationAtPlan(
        EdgeWrapperBase roadEdge,
        Point3dWrapper planPoint,
        out double elevation)
    {
        elevation = 0;
        if (roadEdge == null || planPoint == null)
        {
            return false;
        }

        var xy = new Point2dWrapper { X = planPoint.X, Y = planPoint.Y };
        var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);

        if (TryReadNodeElevationAtPlan(roadEdge, xy, comparer, out elevation))
        {
            return true;
        }

        if (roadEdge is IPolySubEdgeContainer polyContainer && polyContainer.SubEdgeWrappers != null)
        {
            foreach (var subEdge in polyContainer.SubEdgeWrappers)
            {
                if (TryReadNodeElevationAtPlan(subEdge, xy, comparer, out elevation))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the node list, then StartNode, then EndNode. For each node at the plan point,
    /// OriginalPosition Z is preferred over Elevation, and a matching node with neither resolved
    /// does not stop the search.
    /// </summary>
    private static bool TryReadNodeElevationAtPlan(
        EdgeWrapperBase edge,
        Point2dWrapper xy,
        CustomPoint2dComparer comparer,
        out double elevation)
    {
        elevation = 0;
        if (edge == null)
        {
            return false;
        }

        if (edge.Nodes != null)
        {
            foreach (var node in edge.Nodes.Where(node => node?.Node2D != null && comparer.Equals(node.Node2D, xy)))
            {
                if (node.OriginalPosition != null &&
                    ElevationResolutionPolicy.HasResolvedElevation(node.OriginalPosition.Z))
                {
                    elevation = node.OriginalPosition.Z;
                    return true;
                }

                if (ElevationResolutionPolicy.HasResolvedElevation(node.Elevation))
                {
                    elevation = node.Elevation;
                    return true;
                }
            }
        }

        if (edge.StartNode?.Node2D != null && comparer.Equals(edge.StartNode.Node2D, xy))
        {
            if (edge.StartNode.OriginalPosition != null &&
                ElevationResolutionPolicy.HasResolvedElevation(edge.StartNode.OriginalPosition.Z))
            {
                elevation = edge.StartNode.OriginalPosition.Z;
                return true;
            }

            if (ElevationResolutionPolicy.HasResolvedElevation(edge.StartNode.Elevation))
            {
                elevation = edge.StartNode.Elevation;
                return true;
            }
        }

        if (edge.EndNode?.Node2D != null && comparer.Equals(edge.EndNode.Node2D, xy))
        {
            if (edge.EndNode.OriginalPosition != null &&
                ElevationResolutionPolicy.HasResolvedElevation(edge.EndNode.OriginalPosition.Z))
            {
                elevation = edge.EndNode.OriginalPosition.Z;
                return true;
            }

            if (ElevationResolutionPolicy.HasResolvedElevation(edge.EndNode.Elevation))
            {
                elevation = edge.EndNode.Elevation;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Elevations within 0.001 of each other count as equal: 50.0004 against 50.0010 does not
    /// differ, while 50.000 against 50.002 does.
    /// </summary>
    private static bool ElevationsDiffer(double left, double right)
    {
        return Math.Abs(left - right) > 1e-3;
    }

    /// <summary>
    /// Refuses an unresolved Z, so an unset elevation is not written onto road nodes; otherwise it
    /// updates every road node at the point's plan position.
    /// </summary>
    private static bool TrySyncRoadConnectionPoint(
        EdgeWrapperBase roadEdge,
        Point3dWrapper intersectionPoint)
    {
        if (roadEdge == null || intersectionPoint == null)
        {
            return false;
        }

        if (!ElevationResolutionPolicy.HasResolvedElevation(intersectionPoint.Z))
        {
            return false;
        }

        var xy = new Point2dWrapper { X = intersectionPoint.X, Y = intersectionPoint.Y };
        var comparer = new CustomPoint2dComparer(DocumentManager.GlobalEqualPointTolerance);
        return UpdateRoadNodeElevation(roadEdge, xy, intersectionPoint.Z, comparer);
    }

    /// <summary>
    /// Uses |= rather than a short-circuit, so every sub-edge is updated even after an earlier
    /// match; returns true when any node anywhere matched.
    /// </summary>
    private static bool UpdateRoadNodeElevation(
        EdgeWrapperBase roadEdge,
        Point2dWrapper xy,
        double elevation,
        CustomPoint2dComparer comparer)
    {
        var updated = UpdateNodeElevationOnEdge(roadEdge, xy, elevation, comparer);

        if (roadEdge is IPolySubEdgeContainer polyContainer && polyContainer.SubEdgeWrappers != null)
        {
            foreach (var subEdge in polyContainer.SubEdgeWrappers)
            {
                updated |= UpdateNodeElevationOnEdge(subEdge, xy, elevation, comparer);
            }
        }

        return updated;
    }

    /// <summary>
    /// Writes the elevation into Elevation and, when present, into OriginalPosition.Z of every
    /// matching node, so later reads that prefer OriginalPosition see the new value. A match counts
    /// as an update even when the value was already equal. An edge with a null node list returns
    /// false without checking its start and end nodes.
    /// </summary>
    private static bool UpdateNodeElevationOnEdge(
        EdgeWrapperBase edge,
        Point2dWrapper xy,
        double elevation,
        CustomPoint2dComparer comparer)
    {
        if (edge?.Nodes == null)
        {
            return false;
        }

        var updated = false;

        foreach (var node in edge.Nodes.Where(n => n?.Node2D != null && comparer.Equals(n.Node2D, xy)))
        {
            updated = true;
            node.Elevation = elevation;
            if (node.OriginalPosition != null)
            {
                node.OriginalPosition.Z = elevation;
            }
        }

        if (edge.StartNode?.Node2D != null && comparer.Equals(edge.StartNode.Node2D, xy))
        {
            updated = true;
            edge.StartNode.Elevation = elevation;
            if (edge.StartNode.OriginalPosition != null)
            {
                edge.StartNode.OriginalPosition.Z = elevation;
            }
        }

        if (edge.EndNode?.Node2D != null && comparer.Equals(edge.EndNode.Node2D, xy))
        {
            updated = true;
            edge.EndNode.Elevation = elevation;
            if (edge.EndNode.OriginalPosition != null)
            {
                edge.EndNode.OriginalPosition.Z = elevation;
            }
        }

        return updated;
    }

    /// <summary>
    /// Swaps the first edge matching the old handle, by HandleId and then by ObjectId handle
    /// string, for newEdge at the same index, so list order is kept. When nothing matches, the list
    /// is left unchanged.
    /// </summary>
    private static void ReplaceEdgeInCollection(
        List<GeometryWrapperBase> edges,
        string originalHandleId,
        EdgeWrapperBase newEdge)
    {
        if (edges == null || newEdge == null || string.IsNullOrEmpty(originalHandleId))
        {
            return;
        }

        var index = edges.FindIndex(edge => edge is EdgeWrapperBase existing &&
                                            string.Equals(existing.HandleId, originalHandleId, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            index = edges.FindIndex(edge => edge is EdgeWrapperBase existing &&
                                            string.Equals(existing.ObjectId.Handle.ToString(), originalHandleId, StringComparison.OrdinalIgnoreCase));
        }

        if (index < 0)
        {
            return;
        }

        edges.RemoveAt(index);
        edges.Insert(index, newEdge);
    }

    /// <summary>
    /// Holds a plan position and elevation for each end; the Has flags tell an end that was never
    /// captured apart from a real elevation of 0.
    /// </summary>
    private sealed class RoadEndpointElevationSnapshot
    {
        public Point2dWrapper? StartPlan { get; set; }
        public double StartElevation { get; set; }
        public bool HasStartElevation { get; set; }
        public Point2dWrapper? EndPlan { get; set; }
        public double EndElevation { get; set; }
        public bool HasEndElevation { get; set; }
    }
}
