/*
 * Turns a block's lot data into a flat list of QaExpectation points that a drawing check can later
 * compare against. Build walks each lot and adds lot-line vertices, break points, curb nodes,
 * setbacks, swales, walls and a label. It then assigns each drainage check point to the lot whose
 * hull contains or nearly touches it, and measures its distance to the lot-set polygon. The
 * AddUnique and Contains helpers suppress repeats by check kind, lot, source and plan position.
 * Because of this, the order in which items are added decides which duplicate is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>Independent Drawing QA expectations derived from shared C# geometry and block intent.</summary>
    internal static class QaExpectationBuilder
    {
        /// <summary>
        /// Plan distance within which two points count as the same location, and within which a
        /// drainage point counts as touching the lot-set polygon.
        /// </summary>
        private const double SamePointTolerance = 1E-06;
        /// <summary>
        /// Distance within which a drainage point counts as lying on a limit-of-grade path.
        /// </summary>
        private const double OnLineTolerance = 0.001;

        internal static List<QaExpectation> Build(BlockLots blockLots, LotLabelOptions labelOptions,
            bool setbacksDrawn, bool wallsDrawn)
        {
            var expectations = new List<QaExpectation>();

            // A null block yields an empty list rather than an exception.
            if (blockLots == null)
            {
                return expectations;
            }

            // Handles are matched ignoring case. A null handle list gives an empty set, so no lot
            // line is treated as limit of grade.
            HashSet<string> limitOfGrade = new HashSet<string>(
                blockLots.LimitOfGradeHandles ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);

            foreach (Lot lot in (blockLots.Lots ?? new List<Lot>()).Where(l => l != null))
            {
                // The lot id is the string form of Id, so a null Id becomes an empty string and
                // lots sharing an id share duplicate suppression.
                string lotId = $"{lot.Id}";
                AddLotLines(expectations, lot, lotId, limitOfGrade);
                AddCurbNodes(expectations, lot, lotId);

                // Setback and wall points are expected only when the caller says those features
                // were drawn; swales and curbs are always expected.
                if (setbacksDrawn)
                {
                    AddSetbacks(expectations, lot, lotId);
                }

                foreach (SwaleSegmentModel swale in lot.Elements?.Swales ?? new List<SwaleSegmentModel>())
                {
                    // Every vertex of every generated swale path becomes a swale expectation;
                    // vertices shared by several paths collapse into one.
                    foreach (var path in SwaleFeatureLinePaths.Generate(swale))
                    {
                        foreach (List<double> point in path)
                        {
                            AddUnique(expectations, QaCheck.Swale, lotId, "swale", ToPoint(point), true);
                        }
                    }
                }

                if (wallsDrawn)
                {
                    foreach (WallSegmentModel wall in lot.Elements?.Wall ?? new List<WallSegmentModel>())
                    {
                        foreach (List<double> point in wall?.Points ?? new List<List<double>>())
                        {
                            // A null wall has no points, so the loop body, including the Location
                            // read, is skipped. A wall without a Location uses the source "wall".
                            AddUnique(expectations, QaCheck.Wall, lotId, wall.Location ?? "wall",
                                ToPoint(point), true);
                        }
                    }
                }

                // The label is added without duplicate suppression and with the elevation check
                // off; its text travels in the expectation for comparison.
                if (LotLabelCore.TryBuildLabel(lot, labelOptions, out LotLabelPlan label))
                {
                    expectations.Add(new QaExpectation(
                        QaCheck.LotLabel, lotId, "lot label",
                        new PlanPoint(label.Location.X, label.Location.Y, label.Location.Z),
                        false, label.Contents));
                }
            }

            // Each lot's outline is the convex hull of its line, curb and setback points. Hulls
            // with fewer than three points are dropped, so such lots can never own a drainage
            // point.
            List<(string LotId, List<Point3dDto> Outline)> outlines = (blockLots.Lots ?? new List<Lot>())
                .Where(l => l != null)
                .Select(l => (LotId: $"{l.Id}", Outline: LotLabelCore.ConvexHull(OutlinePoints(l))))
                .Where(o => o.Outline.Count >= 3)
                .ToList();
            IReadOnlyList<IReadOnlyList<Point2dDto>> rings =
                new JArrayRingSource(blockLots.LotSetPolygon).GetRings();
            // Limit-of-grade lines are kept aside here, because AddLotLines skips them, and are
            // used only to tag drainage points lying on them.
            List<(string Handle, List<List<double>> Path)> limitPaths = LimitOfGradePaths(blockLots, limitOfGrade);

            foreach (ElevationPoint point in blockLots.DrainageCheck ?? new List<ElevationPoint>())
            {
                if (point == null)
                {
                    continue;
                }

                // A null owner means no lot outline lies within 0.05 of the point.
                string owningLotId = OwningLot(outlines, point.X, point.Y);
                var pointExpectation = new PlanPoint(point.X, point.Y, point.Z);
                if (!Contains(expectations, QaCheck.Drainage, owningLotId,
                    "drainage check", pointExpectation))
                {
                    // The expectation carries the distance outside the lot-set polygon and the
                    // handle of the first limit-of-grade path within OnLineTolerance. When none is
                    // near, FirstOrDefault returns a default tuple whose Handle is null.
                    expectations.Add(new QaExpectation(QaCheck.Drainage, owningLotId,
                        "drainage check", pointExpectation, true, null, null,
                        null, null, OutsideRings(rings, point.X, point.Y),
                        limitPaths.FirstOrDefault(p =>
                            DistanceToPath(p.Path, point.X, point.Y) <= OnLineTolerance).Handle));
                }
            }

            return expectations;
        }

        private static void AddCurbNodes(List<QaExpectation> expectations, Lot lot, string lotId)
        {
            // A lot with an empty Uuid gets no feature-line name prefix, so its curb expectations
            // carry a null feature reference.
            string parameterFeature = lot.Uuid == Guid.Empty
                ? null
                : CurbGeometryCore.BuildFeatureLineNamePrefix(lot.Uuid);
            List<(PlanPoint Point, List<string> Layers)> nodes =
                new List<(PlanPoint, List<string>)>();
            // Curb endpoints from all road boundary segments are pooled so a node shared by
            // adjacent curbs becomes a single expectation.
            foreach (CurbSegmentModel curb in lot.Elements?.RoadBoundarySegments ?? new List<CurbSegmentModel>())
            {
                foreach (SetbackNode node in new[] { curb?.StartNode, curb?.EndNode })
                {
                    Position3D position = node?.Position;
                    // Nodes without a finite Z are skipped entirely, since curb expectations
                    // always check elevation. A null curb leaves the node null, so the later read
                    // of curb.LayerName is never reached for it.
                    if (position == null || double.IsNaN(position.Z) || double.IsInfinity(position.Z))
                    {
                        continue;
                    }

                    string layer = string.IsNullOrWhiteSpace(curb.LayerName) ? "road edge" : curb.LayerName;
                    // A node within SamePointTolerance of one already collected is merged. Its
                    // layer is appended if new, with case-sensitive matching, so curbs on layers A
                    // and B that meet end to end give one point labelled "A / B".
                    int existing = nodes.FindIndex(n => FeatureLineGeometry.SamePlan(
                        n.Point.X, n.Point.Y, position.X, position.Y, SamePointTolerance));
                    if (existing < 0)
                    {
                        // The first curb to reach a position supplies its elevation; later
                        // coincident nodes add only their layer.
                        nodes.Add((new PlanPoint(position.X, position.Y, position.Z),
                            new List<string> { layer }));
                    }
                    else if (!nodes[existing].Layers.Contains(layer))
                    {
                        nodes[existing].Layers.Add(layer);
                    }
                }
            }
            foreach (var (point, layers) in nodes)
            {
                expectations.Add(new QaExpectation(QaCheck.Curb, lotId,
                    "road edge", point, true, null, null, parameterFeature, string.Join(" / ", layers)));
            }
        }

        private static List<(string Handle, List<List<double>> Path)> LimitOfGradePaths(
            BlockLots blockLots, HashSet<string> limitOfGrade)
        {
            // Pairs each limit-of-grade handle with every sub-segment path of its lines. When a
            // line has no sub-segments, its whole Segment is used instead; null paths are dropped.
            return (blockLots.Lots ?? new List<Lot>())
                .Where(l => l != null)
                .SelectMany(l => (l.Elements?.LotLinesSide ?? new List<LotLineSide>()).Cast<SegmentModel>()
                    .Concat(l.Elements?.LotLinesCentral ?? new List<SegmentModel>()))
                .Where(line => line != null &&
                    !string.IsNullOrWhiteSpace(line.FeatureLineReferenceHandleId) &&
                    limitOfGrade.Contains(line.FeatureLineReferenceHandleId))
                .SelectMany(line => (line.SubSegments ?? new List<SubSegment>())
                    .Select(sub => sub?.Segment)
                    .DefaultIfEmpty(line.Segment)
                    .Where(path => path != null)
                    .Select(path => (line.FeatureLineReferenceHandleId, path)))
                .ToList();
        }

        private static double DistanceToPath(List<List<double>> path, double x, double y)
        {
            // Vertices with fewer than two coordinates are ignored. An empty path returns MaxValue
            // so it can never pass the tolerance test, and a lone vertex gives point distance.
            List<List<double>> points = (path ?? new List<List<double>>())
                .Where(p => p != null && p.Count >= 2)
                .ToList();
            if (points.Count == 0)
            {
                return double.MaxValue;
            }
            if (points.Count == 1)
            {
                return DistanceToSegment(points[0][0], points[0][1], points[0][0], points[0][1], x, y);
            }

            double distance = double.MaxValue;
            // The result is the minimum distance over consecutive vertex pairs; the path is not
            // closed back to its first vertex.
            for (int i = 1; i < points.Count; i++)
            {
                distance = Math.Min(distance,
                    DistanceToSegment(points[i - 1][0], points[i - 1][1],
                        points[i][0], points[i][1], x, y));
            }
            return distance;
        }

        private static double? OutsideRings(IReadOnlyList<IReadOnlyList<Point2dDto>> rings,
            double x, double y)
        {
            // Without a usable outer ring the distance is unknown and null is returned. The first
            // ring is the boundary and any later rings are holes.
            if (rings == null || rings.Count == 0 || rings[0].Count < 3)
            {
                return null;
            }
            var polygons = rings.Select(r => r.Select(p => new Point3dDto(p.X, p.Y, 0)).ToList()).ToList();
            // Even-odd containment: inside the outer ring and inside no hole.
            bool inside = Contains(polygons[0], x, y) &&
                !polygons.Skip(1).Any(hole => Contains(hole, x, y));
            // Holes count as edges too. With a 0 to 10 square holding a 4 to 6 hole, point (5,5)
            // is in the hole and gets 1, while (12,5) gets 2.
            double distance = polygons.Min(o => DistanceToOutline(o, x, y));
            // Points inside, or within SamePointTolerance of an edge, report 0 so boundary points
            // are not reported as outside.
            return inside || distance <= SamePointTolerance ? 0 : distance;
        }

        private static void AddLotLines(List<QaExpectation> expectations, Lot lot, string lotId,
            HashSet<string> limitOfGrade)
        {
            // Side lines and central lines are treated alike. Lines without a feature-line handle,
            // or whose handle is limit of grade, are excluded.
            List<SegmentModel> featureLines = (lot.Elements?.LotLinesSide ?? new List<LotLineSide>())
                .Cast<SegmentModel>()
                .Concat(lot.Elements?.LotLinesCentral ?? new List<SegmentModel>())
                .Where(line => line != null && !string.IsNullOrWhiteSpace(
                    line.FeatureLineReferenceHandleId)
                    && !limitOfGrade.Contains(line.FeatureLineReferenceHandleId))
                .ToList();

            // All main-segment vertices are added first, across every line, so the sub-segment
            // pass below can skip points that already exist as lot-line points.
            foreach (SegmentModel line in featureLines)
            {
                string parameterFeature = line.FeatureLineReferenceHandleId;
                foreach (List<double> point in line.Segment ?? new List<List<double>>())
                {
                    AddUnique(expectations, QaCheck.LotLinePoint, lotId, parameterFeature,
                        ToPoint(point), true);
                }
            }

            foreach (SegmentModel line in featureLines)
            {
                // Sub-segment vertices not already present as a lot-line point or break point for
                // the same handle become break points.
                foreach (SubSegment sub in line.SubSegments ?? new List<SubSegment>())
                {
                    foreach (List<double> point in sub?.Segment ?? new List<List<double>>())
                    {
                        PlanPoint? candidate = ToPoint(point);
                        if (candidate.HasValue &&
                            !Contains(expectations, QaCheck.LotLinePoint, lotId,
                                line.FeatureLineReferenceHandleId, candidate.Value) &&
                            !Contains(expectations, QaCheck.BreakPoint, lotId,
                                line.FeatureLineReferenceHandleId, candidate.Value))
                        {
                            // The offset recorded is the distance to the first span of the line's
                            // Segment only, or null when that span is missing.
                            expectations.Add(new QaExpectation(QaCheck.BreakPoint, lotId,
                                line.FeatureLineReferenceHandleId,
                                candidate.Value, true, null,
                                DistanceToLine(line.Segment, candidate.Value)));
                        }
                    }
                }
            }
        }

        private static void AddSetbacks(List<QaExpectation> expectations, Lot lot, string lotId)
        {
            List<SetbackSegmentModel> segments = lot.Elements?.SetbackSegments
                ?? new List<SetbackSegmentModel>();

            // Detailed setback segments take precedence. The plain SetbackLines are used only when
            // a lot has no segments at all.
            if (segments.Count > 0)
            {
                foreach (SetbackSegmentModel segment in segments)
                {
                    // Each segment contributes both endpoints under its layer name, or "setback"
                    // when it has none; the lot's Pad elevation overrides the node's own Z.
                    AddNode(expectations, QaCheck.Setback, lotId, segment?.LayerName
                        ?? "setback", segment?.StartNode, lot.Pad);
                    AddNode(expectations, QaCheck.Setback, lotId, segment?.LayerName
                        ?? "setback", segment?.EndNode, lot.Pad);
                }
                return;
            }

            foreach (var line in lot.Elements?.SetbackLines
                ?? new List<List<List<double>>>())
            {
                foreach (List<double> point in line ?? new List<List<double>>())
                {
                    // Fallback points take their elevation from the lot pad and always request an
                    // elevation check.
                    if (point != null && point.Count >= 2)
                    {
                        AddUnique(expectations, QaCheck.Setback, lotId, "setback",
                            new PlanPoint(point[0], point[1], lot.Pad), true);
                    }
                }
            }
        }

        private static void AddNode(List<QaExpectation> expectations, QaCheck check, string lotId,
            string source, SetbackNode node, double? elevation)
        {
            Position3D position = node?.Position;
            if (position == null)
            {
                return;
            }

            // The pad elevation wins when present. If the chosen Z is NaN or infinite, Z is stored
            // as 0 and elevation is not checked.
            double z = elevation ?? position.Z;
            bool checksElevation = !double.IsNaN(z) && !double.IsInfinity(z);
            AddUnique(expectations, check, lotId, source,
                new PlanPoint(position.X, position.Y, checksElevation ? z : 0), checksElevation);
        }

        private static void AddUnique(List<QaExpectation> expectations, QaCheck check, string lotId,
            string source, PlanPoint? point, bool checksElevation)
        {
            // A null point is silently skipped, which is how vertices with fewer than two
            // coordinates drop out.
            if (!point.HasValue || Contains(expectations, check, lotId, source, point.Value))
            {
                return;
            }

            expectations.Add(new QaExpectation(check, lotId, source, point.Value, checksElevation));
        }

        private static bool Contains(List<QaExpectation> expectations, QaCheck check,
            string lotId, string source, PlanPoint point)
        {
            // Duplicates match on check kind, exact lot id, source ignoring case, and plan
            // position within SamePointTolerance; Z plays no part.
            return expectations.Any(e => e.Check == check && e.LotId == lotId &&
                string.Equals(e.Source, source, StringComparison.OrdinalIgnoreCase) &&
                FeatureLineGeometry.SamePlan(e.Point.X, e.Point.Y, point.X, point.Y, SamePointTolerance));
        }

        /// <summary>
        /// Collects every plan position known for a lot, with Z flattened to 0, as input for the
        /// convex hull.
        /// </summary>
        private static List<Point3dDto> OutlinePoints(Lot lot)
        {
            var points = new List<Point3dDto>();
            foreach (SegmentModel line in (lot.Elements?.LotLinesSide ?? new List<LotLineSide>())
                .Cast<SegmentModel>().Concat(lot.Elements?.LotLinesCentral ?? new List<SegmentModel>())
                .Where(line => line != null))
            {
                foreach (List<double> point in (line.Segment ?? new List<List<double>>()).Concat(
                    (line.SubSegments ?? new List<SubSegment>()).SelectMany(
                        sub => sub?.Segment ?? new List<List<double>>())))
                {
                    if (point != null && point.Count >= 2)
                    {
                        points.Add(new Point3dDto(point[0], point[1], 0));
                    }
                }
            }

            foreach (SetbackNode node in (lot.Elements?.RoadBoundarySegments
                ?? new List<CurbSegmentModel>()).SelectMany(
                    s => new[] { s?.StartNode, s?.EndNode })
                .Concat((lot.Elements?.SetbackSegments ?? new List<SetbackSegmentModel>())
                    .SelectMany(s => new[] { s?.StartNode, s?.EndNode })))
            {
                if (node?.Position != null)
                {
                    points.Add(new Point3dDto(node.Position.X, node.Position.Y, 0));
                }
            }
            return points;
        }

        private static string OwningLot(List<(string LotId, List<Point3dDto> Outline)> outlines,
            double x, double y)
        {
            // The nearest outline within 0.05 wins. Inside counts as 0, and ties keep the earlier
            // lot because the comparison is strict, so a point inside two overlapping hulls
            // belongs to the first.
            string owningLotId = null;
            double nearest = double.MaxValue;
            foreach (var outline in outlines)
            {
                double distance = Contains(outline.Outline, x, y) ? 0 :
                    DistanceToOutline(outline.Outline, x, y);
                if (distance <= 0.05 && distance < nearest)
                {
                    owningLotId = outline.LotId;
                    nearest = distance;
                }
            }
            return owningLotId;
        }

        /// <summary>
        /// Ray-casting test that toggles on each edge crossed to the right of the point. Points
        /// exactly on an edge may fall either way, which the distance tolerances absorb.
        /// </summary>
        private static bool Contains(List<Point3dDto> outline, double x, double y)
        {
            bool inside = false;
            int previous = outline.Count - 1;
            for (int i = 0; i < outline.Count; i++)
            {
                Point3dDto a = outline[i];
                Point3dDto b = outline[previous];
                // The straddle test also guarantees b.Y differs from a.Y, so the division never
                // divides by zero.
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) /
                    (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
                previous = i;
            }
            return inside;
        }

        private static double DistanceToOutline(List<Point3dDto> outline, double x, double y)
        {
            double distance = double.MaxValue;
            // Starting from the last vertex closes the outline, so the edge from last to first is
            // measured too.
            int previous = outline.Count - 1;
            for (int i = 0; i < outline.Count; i++)
            {
                distance = Math.Min(distance, DistanceToSegment(outline[previous].X,
                    outline[previous].Y, outline[i].X, outline[i].Y, x, y));
                previous = i;
            }
            return distance;
        }

        private static double DistanceToSegment(double ax, double ay, double bx, double by,
            double x, double y)
        {
            double dx = bx - ax;
            double dy = by - ay;
            double lengthSquared = dx * dx + dy * dy;
            // The projection parameter is clamped to the segment. For a(0,0), b(10,0) and p(15,3),
            // t is 1.5 clamped to 1, giving 5.83. A zero-length segment measures to a.
            double t = lengthSquared <= 0 ? 0 : Math.Max(0, Math.Min(1,
                ((x - ax) * dx + (y - ay) * dy) / lengthSquared));
            double px = ax + t * dx - x;
            double py = ay + t * dy - y;
            return Math.Sqrt(px * px + py * py);
        }

        private static double? DistanceToLine(List<List<double>> segment, PlanPoint point)
        {
            if (segment == null || segment.Count < 2 || segment[0].Count < 2 ||
                segment[1].Count < 2)
            {
                return null;
            }

            double ax = segment[0][0], ay = segment[0][1];
            double bx = segment[1][0], by = segment[1][1];
            double dx = bx - ax, dy = by - ay;
            double lengthSquared = dx * dx + dy * dy;
            // Same clamped projection as DistanceToSegment, with a small length threshold for
            // near-degenerate spans, applied only to the first two vertices.
            double t = lengthSquared <= 1E-12 ? 0 : Math.Max(0,
                Math.Min(1, ((point.X - ax) * dx + (point.Y - ay) * dy) / lengthSquared));
            double px = ax + t * dx - point.X;
            double py = ay + t * dy - point.Y;
            return Math.Sqrt(px * px + py * py);
        }

        private static PlanPoint? ToPoint(List<double> point)
        {
            // Missing Z defaults to 0. Fewer than two coordinates yields null, which callers treat
            // as no point.
            return point == null || point.Count < 2
                ? (PlanPoint?)null
                : new PlanPoint(point[0], point[1], point.Count > 2 ? point[2] : 0);
        }
    }
}
