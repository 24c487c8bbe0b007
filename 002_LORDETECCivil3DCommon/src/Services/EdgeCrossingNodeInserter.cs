using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services;

/// <summary>
/// Realises resolved crossings by making their nodes concrete inside a shared edge.
///
/// Insertion shapes differ by edge type:
///
///   - A plain edge (its <see cref="EdgeWrapperBase.Nodes"/> chain carries every vertex) simply gains
///     the vertex.
///   - An open sub-edge container keeps its vertices in its sub-edges. This class splits the sub-edge
///     nearest each crossing and reassembles the container through
///     <see cref="IPolySubEdgeContainer.SubEdgeWrappers"/> and
///     <see cref="IPolySubEdgeContainer.AddSubSegments"/>. <see cref="EdgeWrapperBase.InvalidateNodeCache"/>
///     is called AFTER that reassembly.
///   - Closed containers and dense feature-line containers are protected and left untouched.
///
/// Every node this class creates, or finds already sitting on a resolved point, is stamped as a
/// boundary crossing and takes the resolved elevation.
/// </summary>
internal static class EdgeCrossingNodeInserter
{
    /// <summary>
    /// How close a resolved point must lie to a container's sub-edge geometry (line or arc) before
    /// that sub-edge is split there.
    /// </summary>
    private const double OnGeometryTolerance = 0.01;

    /// <summary>
    /// How far a sub-arc's stored endpoints and midpoint may drift off its own circle and still
    /// count as the same arc when its plan geometry is built.
    /// </summary>
    private const double ArcConsistencyTolerance = 0.001;

    /// <summary>
    /// Inserts <paramref name="points"/> into <paramref name="edge"/>.
    ///
    /// <paramref name="cutEndStubs"/> widens the match at the chain's endpoints: when set, a resolved
    /// point within <see cref="DocumentManager.EndpointMatchTolerance"/> of a chain endpoint IS that
    /// endpoint, not a new near-duplicate node.
    /// </summary>
    public static Outcome Insert(EdgeWrapperBase edge, List<Point3dWrapper> points, double tolerance, bool cutEndStubs)
    {
        // An empty request returns an all-zero Outcome and leaves the edge untouched.
        if (edge == null || points == null || points.Count == 0)
        {
            return default;
        }

        // Stamp chain vertices that already sit on a resolved point BEFORE choosing between the two
        // paths below, since neither path stamps a vertex it finds present.
        RestoreExistingCrossingNodes(edge, points, tolerance, cutEndStubs);

        // A container counts only while it has sub-edges. With none, the edge falls back to its
        // plain Nodes chain.
        if (edge is IPolySubEdgeContainer container &&
            container.SubEdgeWrappers is { Count: > 0 })
        {
            // Closed containers and dense feature-line containers are protected: neither is
            // rewritten here, and every point is reported as refused.
            if (edge is PolyEdgeWrapperClosed || container.HasDenseFeatureLineNodes)
            {
                // Nodes already stamped by RestoreExistingCrossingNodes keep that stamp, even
                // though this path still reports every point as refused.
                return new Outcome { RefusedOnProtectedContainer = points.Count };
            }

            return InsertIntoContainer(edge, container, points, tolerance, cutEndStubs);
        }

        return InsertIntoNodeChain(edge, points, tolerance, cutEndStubs);
    }

    /// <summary>
    /// Stamps existing vertices that already lie on a resolved point.
    ///
    /// Both insert paths skip a point whose vertex is already present, so without this such a
    /// vertex would stay an ordinary node even though it sits exactly on the resolved crossing.
    /// </summary>
    private static void RestoreExistingCrossingNodes(
        EdgeWrapperBase edge,
        List<Point3dWrapper> points,
        double tolerance,
        bool cutEndStubs)
    {
        foreach (NodeWrapper node in global::Utils.FeatureLine.PiPointsPopulator.EnumerateAllNodes(edge))
        {
            Point3dWrapper position = node?.OriginalPosition;
            if (position == null)
            {
                continue;
            }

            bool isMouth = ReferenceEquals(node, edge.StartNode) || ReferenceEquals(node, edge.EndNode);
            // Only the edge's own StartNode and EndNode, matched by reference, get the wider
            // endpoint tolerance.
            double allowed = cutEndStubs && isMouth
                ? DocumentManager.EndpointMatchTolerance
                : tolerance;

            // One chain can carry several crossings, so the first point within reach wins.
            Point3dWrapper match = points.FirstOrDefault(point => PlanDistance(position, point) <= allowed);
            if (match != null)
            {
                node.IsBoundaryCrossing = true;
                node.Elevation = match.Z;
                // The stored position's Z is changed in place as well, so the node's position and
                // its Elevation report the same height.
                position.Z = match.Z;
            }
        }
    }

    private static Outcome InsertIntoNodeChain(
        EdgeWrapperBase edge,
        List<Point3dWrapper> points,
        double tolerance,
        bool cutEndStubs)
    {
        var outcome = new Outcome();
        List<NodeWrapper> nodes = edge.Nodes;
        if (nodes is not { Count: >= 2 })
        {
            return outcome;
        }

        // The edit happens on a copy. Edge fields are reassigned only when at least one node was
        // inserted, so a run with no insert leaves them as they were.
        var chain = new List<NodeWrapper>(nodes);

        foreach (Point3dWrapper point in points)
        {
            if (IsAlreadyAChainNode(chain, point, tolerance, cutEndStubs))
            {
                // Idempotent: a second run, or a vertex the chain already carries.
                outcome.AlreadyPresent++;
                continue;
            }

            int segment = FindSegment(chain, point, tolerance);
            if (segment < 0)
            {
                outcome.NotOnEdge++;
                continue;
            }

            // Each insert is added to the working chain straight away, so later points in the same
            // call see it both for duplicate checks and when segments are picked.
            chain.Insert(segment + 1, CreateCrossingNode(point));
            outcome.Inserted++;
        }

        if (outcome.Inserted == 0)
        {
            return outcome;
        }

        // Both the endpoints and the stored end points are re-read from the chain, keeping them in
        // step with it.
        edge.Nodes = chain;
        edge.StartNode = chain[0];
        edge.EndNode = chain[^1];
        edge.StartPoint = edge.StartNode?.OriginalPosition;
        edge.EndPoint = edge.EndNode?.OriginalPosition;
        return outcome;
    }

    private static Outcome InsertIntoContainer(
        EdgeWrapperBase edge,
        IPolySubEdgeContainer container,
        List<Point3dWrapper> points,
        double tolerance,
        bool cutEndStubs)
    {
        var outcome = new Outcome();
        List<EdgeWrapperBase> original = container.SubEdgeWrappers
            .Where(subEdge => subEdge != null)
            .ToList();
        if (original.Count == 0)
        {
            return outcome;
        }

        // Read only to recognise points already on the chain; never assigned to the container.
        List<NodeWrapper> chainOrder = edge.Nodes;

        // Points are grouped per sub-edge and sorted into travel order when that sub-edge is split.
        var arcsBySubEdge = new Dictionary<EdgeWrapperBase, PlanArc>();
        foreach (EdgeWrapperBase subEdge in original)
        {
            if (subEdge is ArcEdgeWrapper subArc && TryCreatePlanArc(subArc, out PlanArc arc))
            {
                arcsBySubEdge[subEdge] = arc;
            }
        }

        var insertsBySubEdge = new Dictionary<EdgeWrapperBase, List<Point3dWrapper>>();
        foreach (Point3dWrapper point in points)
        {
            if (chainOrder != null && IsAlreadyAChainNode(chainOrder, point, tolerance, cutEndStubs))
            {
                outcome.AlreadyPresent++;
                continue;
            }

            EdgeWrapperBase target = NearestSubEdge(original, arcsBySubEdge, point, out double distance);
            // This uses the fixed 0.01 on-geometry tolerance, not the caller's tolerance, to
            // decide whether a point lies on a sub-edge.
            if (target == null || distance > OnGeometryTolerance)
            {
                outcome.NotOnEdge++;
                continue;
            }

            if (!insertsBySubEdge.TryGetValue(target, out List<Point3dWrapper> onThis))
            {
                onThis = new List<Point3dWrapper>();
                insertsBySubEdge[target] = onThis;
            }

            // Only points that resolve to the same sub-edge are compared here. Near-duplicates on
            // neighbouring sub-edges are both kept.
            if (onThis.Any(existing => PlanDistance(existing, point) <= tolerance))
            {
                // Two crossings can resolve to the same vertex. Counting the second one as already
                // present keeps the diagnostic honest; splitting a second time would strand a
                // zero-length sub-edge at the crossing.
                outcome.AlreadyPresent++;
                continue;
            }

            onThis.Add(point);
        }

        if (insertsBySubEdge.Count == 0)
        {
            return outcome;
        }

        // Capacity is an upper bound: each inserted point adds at most one piece.
        var rebuilt = new List<EdgeWrapperBase>(original.Count + points.Count);
        bool any = false;

        foreach (EdgeWrapperBase subEdge in original)
        {
            if (!insertsBySubEdge.TryGetValue(subEdge, out List<Point3dWrapper> onThis))
            {
                rebuilt.Add(subEdge);
                continue;
            }

            List<EdgeWrapperBase> pieces = SplitSubEdge(edge, subEdge, arcsBySubEdge, onThis);
            if (pieces == null)
            {
                // A split that fails keeps the whole sub-edge unchanged, and all of its points are
                // counted as refused.
                outcome.SplitRefusedOnSubEdge += onThis.Count;
                rebuilt.Add(subEdge);
                continue;
            }

            rebuilt.AddRange(pieces);
            outcome.Inserted += onThis.Count;
            if (subEdge is ArcEdgeWrapper)
            {
                outcome.InsertedOnArcSubEdge += onThis.Count;
            }
            any = true;
        }

        if (!any)
        {
            return outcome;
        }

        // Invalidate only AFTER the edit, so the node cache is rebuilt from the reassembled sub-edges.
        container.SubEdgeWrappers = new List<EdgeWrapperBase>();
        // The list is cleared first and then refilled, so AddSubSegments rebuilds the container
        // from the reassembled list alone, not on top of the old sub-edges.
        container.AddSubSegments(rebuilt);
        edge.InvalidateNodeCache();
        return outcome;
    }

    /// <summary>
    /// Splits <paramref name="subEdge"/> at every point in <paramref name="onThis"/> and returns the
    /// replacement pieces in travel order, or null when it cannot do so safely.
    /// </summary>
    private static List<EdgeWrapperBase> SplitSubEdge(
        EdgeWrapperBase edge,
        EdgeWrapperBase subEdge,
        Dictionary<EdgeWrapperBase, PlanArc> arcs,
        List<Point3dWrapper> onThis)
    {
        NodeWrapper start = subEdge.StartNode;
        NodeWrapper end = subEdge.EndNode;
        if (start?.OriginalPosition == null || end?.OriginalPosition == null)
        {
            return null;
        }

        if (subEdge is ArcEdgeWrapper subArc)
        {
            if (!arcs.TryGetValue(subEdge, out PlanArc arc))
            {
                return null;
            }

            // onThis is sorted in place. Arc points are ordered by their fraction of the sweep,
            // because distance from the start is not monotonic along an arc turning through more
            // than 180°.
            onThis.Sort((left, right) =>
                FractionAlong(arc, left).CompareTo(FractionAlong(arc, right)));
        }
        else if (subEdge is LineEdgeWrapper)
        {
            // On a line, plan distance from the start node already gives travel order.
            onThis.Sort((left, right) =>
                PlanDistance(start.OriginalPosition, left)
                    .CompareTo(PlanDistance(start.OriginalPosition, right)));
        }
        else
        {
            return null;
        }

        PlanArc originalArc = default;
        if (subEdge is ArcEdgeWrapper sourceArc)
        {
            originalArc = arcs[subEdge];
        }

        var pieces = new List<EdgeWrapperBase>(onThis.Count + 1);
        NodeWrapper from = start;

        foreach (Point3dWrapper point in onThis)
        {
            NodeWrapper stop = CreateCrossingNode(point);

            EdgeWrapperBase piece = subEdge is ArcEdgeWrapper
                ? CreateSubArc((ArcEdgeWrapper)subEdge, originalArc, from, stop)
                : new LineEdgeWrapper(from, stop, edge.ObjectId, edge.LayerName, edge.JsonLayerName, edge.CodeName);
            // If any one piece fails, the whole split is abandoned. The pieces built so far are
            // discarded and the sub-edge stays whole.
            if (piece is null)
            {
                return null;
            }

            piece.CopyBlockSourceIdentity(edge);
            pieces.Add(piece);
            from = stop;
        }

        EdgeWrapperBase tail = subEdge is ArcEdgeWrapper
            ? CreateSubArc((ArcEdgeWrapper)subEdge, originalArc, from, end)
            : new LineEdgeWrapper(from, end, edge.ObjectId, edge.LayerName, edge.JsonLayerName, edge.CodeName);
        if (tail is null)
        {
            return null;
        }

        tail.CopyBlockSourceIdentity(edge);
        pieces.Add(tail);
        return pieces;
    }

    /// <summary>
    /// How far the point has travelled along the arc from its start, as a fraction of the sweep.
    /// Sorting by this puts the inserted crossings in travel order.
    /// </summary>
    private static double FractionAlong(PlanArc arc, Point3dWrapper point)
    {
        // FractionAt can return null for a point. Such a point is then ordered at the nearer
        // endpoint, 0 or 1, rather than refused.
        double? angular = PlanArcMath.FractionAt(arc, point.X, point.Y);
        if (angular.HasValue)
        {
            return angular.Value;
        }

        // No angular fraction for this point: order it at whichever endpoint it lies nearer
        // rather than refusing to order it.
        PlanArcMath.PointAt(arc, 0, out double startX, out double startY);
        PlanArcMath.PointAt(arc, 1, out double endX, out double endY);

        double toStart = Math.Sqrt(
            (point.X - startX) * (point.X - startX) + (point.Y - startY) * (point.Y - startY));
        double toEnd = Math.Sqrt(
            (point.X - endX) * (point.X - endX) + (point.Y - endY) * (point.Y - endY));

        // A tie is ordered at the start.
        return toStart <= toEnd ? 0.0 : 1.0;
    }

    /// <summary>
    /// Builds the plan geometry of an arc sub-edge from its centre, radius, end nodes and midpoint.
    /// Returns false when either end node has no position or the values do not describe one arc.
    /// </summary>
    internal static bool TryCreatePlanArc(ArcEdgeWrapper arc, out PlanArc planArc)
    {
        planArc = default;
        Point3dWrapper start = arc?.StartNode?.OriginalPosition;
        Point3dWrapper end = arc?.EndNode?.OriginalPosition;
        if (start == null || end == null)
        {
            return false;
        }

        return PlanArcMath.TryCreate(
            arc.Center.X, arc.Center.Y, arc.Radius,
            start.X, start.Y,
            end.X, end.Y,
            arc.ArcMidpoint.X, arc.ArcMidpoint.Y,
            ArcConsistencyTolerance,
            out planArc);
    }

    /// <summary>
    /// Creates the part of <paramref name="source"/> that runs from <paramref name="from"/> to
    /// <paramref name="to"/>, on the circle of <paramref name="sourceArc"/> and in its direction.
    ///
    /// Returns null when the piece has no sweep, turns further than the source arc, or the arc
    /// cannot be constructed.
    /// </summary>
    internal static ArcEdgeWrapper CreateSubArc(ArcEdgeWrapper source, PlanArc sourceArc,
        NodeWrapper from, NodeWrapper to)
    {
        Point3dWrapper fromPosition = from?.OriginalPosition;
        Point3dWrapper toPosition = to?.OriginalPosition;
        if (source == null || fromPosition == null || toPosition == null)
        {
            return null;
        }

        // Angles are measured about the centre of the source arc.
        double fromAngle = PlanArcMath.Angle(sourceArc.CenterX, sourceArc.CenterY,
            fromPosition.X, fromPosition.Y);
        double toAngle = PlanArcMath.Angle(sourceArc.CenterX, sourceArc.CenterY,
            toPosition.X, toPosition.Y);

        // The source fixes the sweep direction: the arc is built counter-clockwise, from this
        // piece's start angle for a counter-clockwise source and from its end angle otherwise.
        bool counterClockwise = sourceArc.IsCounterClockwise;
        // For a clockwise source the angles are swapped, so the constructed arc still runs
        // counter-clockwise. Example: a clockwise piece from 90° to 30° is built counter-clockwise
        // from 30° to 90°, giving a 60° sweep.
        double fromGeom = counterClockwise ? fromAngle : toAngle;
        double toGeom = counterClockwise ? toAngle : fromAngle;
        double sweep = PlanArcMath.Normalize(toGeom - fromGeom);

        // A piece without sweep, or one turning further than the source arc, cannot be part of it.
        if (sweep <= 1e-12 ||
            sweep > Math.Abs(sourceArc.Sweep) + 1e-9)
        {
            return null;
        }

        try
        {
            var arc = new Autodesk.AutoCAD.DatabaseServices.Arc(
                new Autodesk.AutoCAD.Geometry.Point3d(sourceArc.CenterX, sourceArc.CenterY, source.Center.Z),
                Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,
                sourceArc.Radius,
                fromGeom,
                toGeom);

            try
            {
                // The wrapper copies the arc's values into itself, so the Arc can be disposed
                // afterwards.
                var subArc = new ArcEdgeWrapper(arc, false, source.JsonLayerName);
                subArc.SetEdgeWrapperProperties(source, arc);
                subArc.LayerName = source.LayerName;

                if (!counterClockwise)
                {
                    // Invert for a clockwise source: exchange both angles and both parameters,
                    // then flip the winding flag.
                    double a = subArc.StartAngle;
                    subArc.StartAngle = subArc.EndAngle;
                    subArc.EndAngle = a;

                    double p = subArc.StartParam;
                    subArc.StartParam = subArc.EndParam;
                    subArc.EndParam = p;

                    subArc.IsClockwise = !subArc.IsClockwise;
                }

                // Rebound after the value copies above, which carry the source's own endpoints.
                subArc.StartNode = from;
                subArc.EndNode = to;
                subArc.StartPoint = fromPosition;
                subArc.EndPoint = toPosition;

                return subArc;
            }
            finally
            {
                // The Arc is never added to a database; the wrapper carries every value instead.
                arc?.Dispose();
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // A value the arc constructor rejects declines the split rather than aborting: the
            // caller keeps the original sub-edge.
            return null;
        }
    }

    /// <summary>
    /// Retargets an existing <see cref="ArcEdgeWrapper"/> onto the span between
    /// <paramref name="from"/> and <paramref name="to"/> of <paramref name="originalArc"/>, so its
    /// centre, radius, angles, parameters, winding and length all agree with that span.
    /// </summary>
    internal static bool RetargetArc(
        ArcEdgeWrapper arc,
        PlanArc originalArc,
        NodeWrapper from,
        NodeWrapper to)
    {
        // The new span is measured against originalArc, not the arc's current values, so
        // retargeting the same arc more than once does not compound.
        ArcEdgeWrapper subArc = CreateSubArc(arc, originalArc, from, to);
        if (subArc == null)
        {
            return false;
        }

        arc.Center = subArc.Center;
        arc.Radius = subArc.Radius;
        arc.StartAngle = subArc.StartAngle;
        arc.EndAngle = subArc.EndAngle;
        arc.StartParam = subArc.StartParam;
        arc.EndParam = subArc.EndParam;
        arc.IsClockwise = subArc.IsClockwise;
        arc.ArcLength = subArc.ArcLength;
        // The arc's own nodes and end points are not reassigned here; only its geometry is.
        arc.ArcMidpoint = subArc.ArcMidpoint;
        return true;
    }

    private static EdgeWrapperBase NearestSubEdge(
        List<EdgeWrapperBase> subEdges, Dictionary<EdgeWrapperBase, PlanArc> arcs, Point3dWrapper point, out double distance)
    {
        EdgeWrapperBase nearest = null;
        distance = double.MaxValue;

        foreach (EdgeWrapperBase subEdge in subEdges)
        {
            Point3dWrapper from = subEdge.StartNode?.OriginalPosition;
            Point3dWrapper to = subEdge.EndNode?.OriginalPosition;
            if (from == null || to == null)
            {
                continue;
            }

            // An arc sub-edge that had no valid PlanArc is measured as a straight chord between
            // its end nodes.
            double candidate = arcs.TryGetValue(subEdge, out PlanArc arc)
                ? PlanArcMath.DistanceTo(arc, point.X, point.Y)
                : DistanceToSegment(from, to, point);

            // When two sub-edges are equally near, the strict less-than keeps the earlier one, for
            // example at a shared vertex.
            if (candidate < distance)
            {
                distance = candidate;
                nearest = subEdge;
            }
        }

        return nearest;
    }

    private static NodeWrapper CreateCrossingNode(Point3dWrapper point)
    {
        return new NodeWrapper(point)
        {
            Elevation = point.Z,
            IsBoundaryCrossing = true
        };
    }

    /// <summary>
    /// A point that is already part of the chain: re-inserting it would either create a duplicate
    /// or strand a near-zero-length segment.
    ///
    /// With <paramref name="cutEndStubs"/> set, a point within endpoint-match distance of the first
    /// or last chain node IS that endpoint; interior nodes use <paramref name="tolerance"/>.
    /// </summary>
    private static bool IsAlreadyAChainNode(
        IReadOnlyList<NodeWrapper> chain, Point3dWrapper point, double tolerance, bool cutEndStubs)
    {
        for (int i = 0; i < chain.Count; i++)
        {
            Point3dWrapper existing = chain[i]?.OriginalPosition;
            if (existing == null)
            {
                continue;
            }

            // Only the first and last entries of the given list count as endpoints. A null
            // position at either end does not pass the endpoint role to the next node.
            bool isEndpoint = i == 0 || i == chain.Count - 1;
            double allowed = cutEndStubs && isEndpoint
                ? DocumentManager.EndpointMatchTolerance
                : tolerance;

            if (PlanDistance(existing, point) <= allowed)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The segment between consecutive nodes whose plan distance to the point is smallest. Returns -1
    /// when that distance exceeds both the tolerance and the segment's own length.
    /// </summary>
    private static int FindSegment(IReadOnlyList<NodeWrapper> nodes, Point3dWrapper point, double tolerance)
    {
        int best = -1;
        double bestDistance = double.MaxValue;

        for (int i = 0; i + 1 < nodes.Count; i++)
        {
            Point3dWrapper from = nodes[i]?.OriginalPosition;
            Point3dWrapper to = nodes[i + 1]?.OriginalPosition;
            if (from == null || to == null)
            {
                continue;
            }

            double distance = DistanceToSegment(from, to, point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        // The cut-off is the larger of the tolerance and the best segment's own length. Example: a
        // point 3 units off a segment 5 units long is accepted even with a tolerance of 0.01.
        return bestDistance > Math.Max(tolerance, SegmentSpan(nodes, best)) ? -1 : best;
    }

    private static double SegmentSpan(IReadOnlyList<NodeWrapper> nodes, int index)
    {
        if (index < 0 || index + 1 >= nodes.Count)
        {
            return 0;
        }

        Point3dWrapper from = nodes[index]?.OriginalPosition;
        Point3dWrapper to = nodes[index + 1]?.OriginalPosition;
        return from == null || to == null ? 0 : PlanDistance(from, to);
    }

    private static double DistanceToSegment(Point3dWrapper from, Point3dWrapper to, Point3dWrapper point)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double lengthSquared = dx * dx + dy * dy;
        // A zero-length segment is measured as the distance to that single point.
        if (lengthSquared <= 0)
        {
            return PlanDistance(from, point);
        }

        double fraction = ((point.X - from.X) * dx + (point.Y - from.Y) * dy) / lengthSquared;
        // The projection is clamped to the segment, so a point lying beyond either end is measured
        // to that endpoint.
        fraction = Math.Max(0, Math.Min(1, fraction));

        double x = from.X + fraction * dx;
        double y = from.Y + fraction * dy;
        double ex = point.X - x;
        double ey = point.Y - y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    private static double PlanDistance(Point3dWrapper from, Point3dWrapper to)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>What happened to each crossing, so the caller's diagnostic is honest.</summary>
    public struct Outcome
    {
        /// <summary>Genuinely new nodes, inserted into a chain or by splitting a sub-edge.</summary>
        public int Inserted;

        /// <summary>New nodes that were inserted by splitting an ARC sub-edge.</summary>
        public int InsertedOnArcSubEdge;

        /// <summary>
        /// Points skipped as duplicates: already a chain node, or within tolerance of another point
        /// queued for the same sub-edge.
        /// </summary>
        public int AlreadyPresent;

        /// <summary>Refused because the edge is a protected container: closed, or carrying dense feature-line nodes.</summary>
        public int RefusedOnProtectedContainer;

        /// <summary>On an open container's sub-edge, but that sub-edge could not be split.</summary>
        public int SplitRefusedOnSubEdge;

        /// <summary>
        /// No segment or sub-edge lay within reach, or the node chain had fewer than two nodes.
        /// </summary>
        public int NotOnEdge;
    }
}
