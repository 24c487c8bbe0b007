using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Pure decision logic: given the rings extracted from the drawing and the active
    /// zone's footprint, decides which rings become breaklines, which go on Hide and
    /// which one is the enclosure. For every ring whose bounds come within
    /// `adjacencyTolerance` of the footprint:
    ///   coverage above 50% and within tolerance -> covering (the smallest by area
    ///                                              becomes the enclosure ring)
    ///   coverage between 0% and 50%             -> overlapping
    ///   coverage 0% but within tolerance        -> alongside
    ///   anything else                           -> dropped
    ///
    /// Empty footprint: every usable ring becomes a breakline, and the first one
    /// additionally goes on Hide.
    /// </summary>
    public static class RoadBorderRingSelector
    {
        /// <summary>Adjacency tolerance (ft) used when the caller passes none.</summary>
        public const double DefaultAdjacencyTolerance = 5.0;

        /// <summary>Coverage fraction above which a ring counts as covering the
        /// footprint.</summary>
        private const double MaxHideOverlapFraction = 0.5;

        /// <summary>"ON the ring" distance tolerance.</summary>
        private const double OnRingTolerance = 0.1;

        /// <summary>Each axis of the sample grid is capped separately, so a long,
        /// narrow footprint gets more cells along its long side.</summary>
        private const int MaxGridPerSide = 24;

        /// <param name="rings">the extracted rings, in output order.</param>
        /// <param name="targetFootprint">the zone's footprint in world XY, or
        /// null/empty when the caller has no footprint at all.</param>
        public static RoadBorderRingSelection Select(
            IReadOnlyList<IReadOnlyList<ZonePoint>> rings,
            IReadOnlyList<ZonePoint> targetFootprint,
            double adjacencyTolerance = DefaultAdjacencyTolerance)
        {
            // Null rings and rings with fewer than two points are discarded up front, so every
            // later index into a ring has at least two vertices to pair.
            var usable = (rings ?? new List<IReadOnlyList<ZonePoint>>())
                .Where(r => r != null && r.Count > 1).ToList();
            if (usable.Count == 0)
                return RoadBorderRingSelection.Empty("no usable rings extracted");

            // No footprint at all — keep everything as breakline, with the FIRST
            // ring extracted additionally staging on Hide.
            if (targetFootprint == null || targetFootprint.Count == 0)
            {
                // With no footprint nothing can be measured, so every ring stays a breakline and
                // the first one is also staged on Hide. The enclosure stays null because there is
                // no area to enclose.
                return new RoadBorderRingSelection(
                    breaklineRings: usable,
                    hideRings: new List<IReadOnlyList<ZonePoint>> { usable[0] },
                    enclosureRing: null,
                    diagnostic: $"no target footprint — all {usable.Count} ring(s) as breaklines, first ring as Hide");
            }

            // If every footprint vertex is null, the box keeps its MaxValue/MinValue seeds and
            // gets a negative width. InteriorSamples then returns no samples.
            Box footprintBox = Bounds(targetFootprint);
            // The samples are computed once and reused for every ring's coverage test.
            List<ZonePoint> samples = InteriorSamples(targetFootprint, footprintBox);

            var coveringAll = new List<IReadOnlyList<ZonePoint>>();   // coverage > MaxHideOverlapFraction
            var overlapping = new List<IReadOnlyList<ZonePoint>>();   // 0 < coverage <= MaxHideOverlapFraction
            var alongside   = new List<IReadOnlyList<ZonePoint>>();   // wholly clear of the footprint, but within range
            int dropped = 0;
            double maxCoverage = 0.0;
            double minRingGap = double.MaxValue;
            foreach (var ring in usable)
            {
                Box ringBox = Bounds(ring);
                // The cheap box test runs first so that far rings never reach the sampling or the
                // segment-pair distance loop.
                if (!BoxesWithin(ringBox, footprintBox, adjacencyTolerance))
                {
                    // Bounding boxes don't even come within `adjacencyTolerance` of
                    // one another: no contact is possible — skip the point sampling
                    // and the distance query outright.
                    dropped++;
                    continue;
                }
                // Point-level coverage, only when the boxes actually overlap.
                double coverage = BoxesWithin(ringBox, footprintBox, 0.0)
                    ? OverlapFraction(samples, ring, targetFootprint)
                    : 0.0;
                if (coverage > maxCoverage) maxCoverage = coverage;

                // The gap is measured even for covering rings, because a covering ring only counts
                // when its edge also lies within tolerance.
                double ringGap = MinDistance2D(ring, targetFootprint);
                if (ringGap < minRingGap) minRingGap = ringGap;
                bool alongsideHere = ringGap <= adjacencyTolerance;

                if (coverage > MaxHideOverlapFraction)
                {
                    // A ring that covers the footprint but keeps its whole edge farther than the
                    // tolerance is dropped. For example, a wide outline enclosing the zone with a
                    // 20 ft margin under the default 5 ft tolerance.
                    if (alongsideHere) coveringAll.Add(ring);
                    else dropped++;
                }
                else if (coverage > 0.0)
                {
                    overlapping.Add(ring);
                }
                else if (alongsideHere)
                {
                    alongside.Add(ring);
                }
                else
                {
                    dropped++;
                }
            }

            // Of the rings that qualify, the smallest by area is taken as the tightest enclosure.
            // This leaves null when none cover.
            IReadOnlyList<ZonePoint> hideRing = coveringAll
                .OrderBy(AbsoluteArea2D)
                .FirstOrDefault();

            // Overlapping rings come before alongside rings, each group keeping extraction order.
            var breaklineRings = overlapping.Concat(alongside).ToList();

            var hides = new List<IReadOnlyList<ZonePoint>>();
            if (hideRing != null) hides.Add(hideRing);
            // The hide list is the enclosure ring, when there is one, followed by every breakline
            // ring, so breaklines are always on Hide as well.
            hides.AddRange(breaklineRings);

            double footprintArea = AbsoluteArea2D(targetFootprint);
            double hideRingArea = hideRing != null ? AbsoluteArea2D(hideRing) : 0.0;
            // The diagnostic reports "n/a" when no ring passed the box test, because minRingGap
            // still holds its MaxValue seed.
            string diag = $"loop {(hideRing != null ? "found" : "none")} (covering={coveringAll.Count}, " +
                $"loop area={hideRingArea:N0} vs target={footprintArea:N0}, " +
                $"loop points={(hideRing != null ? hideRing.Count : 0)}, " +
                $"max coverage={maxCoverage:P0}), " +
                $"nearest ring={(minRingGap == double.MaxValue ? "n/a" : $"{minRingGap:F1} ft")} " +
                $"(tolerance {adjacencyTolerance:F1} ft), overlapping={overlapping.Count}, " +
                $"alongside={alongside.Count}, " +
                $"dropped={dropped} of {usable.Count} extracted, samples={samples.Count}";
            return new RoadBorderRingSelection(breaklineRings, hides, hideRing, diag);
        }

        /// <summary>Fraction of <paramref name="samples"/> strictly inside
        /// <paramref name="ring"/>; with no samples, the fraction of the footprint's
        /// own vertices inside or on the ring.</summary>
        private static double OverlapFraction(IReadOnlyList<ZonePoint> samples, IReadOnlyList<ZonePoint> ring,
            IReadOnlyList<ZonePoint> footprint)
        {
            // A ring with fewer than three points has no interior to cover.
            if (ring.Count < 3) return 0.0;
            if (samples.Count == 0)
            {
                // Tiny/degenerate footprint: no interior samples to measure — count
                // the footprint's OWN VERTICES instead.
                int covered = footprint.Count(p => p != null && IsInsideOrOn(p, ring));
                return footprint.Count == 0 ? 0.0 : (double)covered / footprint.Count;
            }
            // Coverage is the share of grid samples inside the ring. For example, 120 of 300
            // samples gives 0.4, which classifies the ring as overlapping.
            return (double)samples.Count(s => IsInside(s, ring)) / samples.Count;
        }

        /// <summary>Cell-centre grid over the footprint's bounding box, keeping only
        /// the points inside the footprint. Each axis gets cells in proportion to the
        /// box's aspect ratio, between 2 and <see cref="MaxGridPerSide"/>.</summary>
        private static List<ZonePoint> InteriorSamples(IReadOnlyList<ZonePoint> footprint, Box box)
        {
            var samples = new List<ZonePoint>();
            // A footprint with fewer than three points or a zero-width or zero-height box has no
            // area, so it returns no samples and the caller falls back to vertex counting.
            if (footprint.Count < 3 || box.Width <= 0 || box.Height <= 0) return samples;

            double aspect = box.Width / box.Height;                 // x : y span ratio
            // The square root of the aspect ratio splits the cell budget between the axes. For a
            // 400 x 100 box, aspect is 4 and its root is 2, giving cellX = min(24, 48) = 24 and
            // cellY = round(24 / 2) = 12.
            int cellX = Math.Max(2, Math.Min(MaxGridPerSide,
                (int)Math.Round(MaxGridPerSide * Math.Sqrt(aspect))));   // x cells
            int cellY = Math.Max(2, Math.Min(MaxGridPerSide,
                (int)Math.Round(MaxGridPerSide / Math.Sqrt(aspect))));   // y cells

            for (int i = 0; i < cellX; i++)
            {
                // The +0.5 puts each sample at a cell centre, so no sample sits on the box edge,
                // where footprint vertices lie.
                double x = box.MinX + box.Width * (i + 0.5) / cellX;
                for (int j = 0; j < cellY; j++)
                {
                    double y = box.MinY + box.Height * (j + 0.5) / cellY;
                    var point = new ZonePoint(x, y, 0.0);
                    if (IsInside(point, footprint)) samples.Add(point);
                }
            }
            return samples;
        }

        /// <summary>Point-level: within <see cref="OnRingTolerance"/> of ANY segment of
        /// <paramref name="ring"/>, OR strictly inside it.</summary>
        private static bool IsInsideOrOn(ZonePoint point, IReadOnlyList<ZonePoint> ring)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                if (a == null || b == null) continue;
                // The edge check comes before the parity test, because ray casting is unreliable
                // for points lying on the boundary.
                if (DistanceToSegment2D(point, a, b) <= OnRingTolerance) return true;
            }
            return IsInside(point, ring);
        }

        /// <summary>True when <paramref name="point"/> lies inside <paramref name="ring"/>
        /// (a closed 2D polygon); false for null input or fewer than three
        /// vertices.</summary>
        public static bool Contains(IReadOnlyList<ZonePoint> ring, ZonePoint point)
        {
            if (ring == null || point == null || ring.Count < 3) return false;
            return IsInside(point, ring);
        }

        /// <summary>
        /// This is an even-odd ray cast toward +X. Null vertices skip their edge, and the ring may
        /// be open or closed.
        /// </summary>
        private static bool IsInside(ZonePoint point, IReadOnlyList<ZonePoint> ring)
        {
            bool inside = false;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                if (a == null || b == null) continue;
                // The straddle test guarantees a.Y != b.Y, so the division below cannot be by
                // zero. It also counts a vertex shared by two edges only once.
                if ((a.Y > point.Y) != (b.Y > point.Y))
                {
                    double xAtY = a.X + (point.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                    if (point.X < xAtY) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>Absolute area of a 2D polygon (shoelace), Z ignored.</summary>
        public static double AbsoluteArea2D(IReadOnlyList<ZonePoint> ring)
        {
            if (ring == null || ring.Count < 3) return 0.0;
            double sum = 0.0;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                if (a == null || b == null) continue;
                // A null vertex drops both of its edges from the shoelace sum, so such an area is
                // only approximate.
                sum += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(sum) / 2.0;
        }

        /// <summary>Splits a ring at the vertices that aren't within
        /// <paramref name="adjacencyTolerance"/> of <paramref name="targetFootprint"/> —
        /// each returned chain is a maximal run of at least two vertices that are.
        ///
        /// <para>Returns the ring unchanged as a SINGLE chain when every vertex is
        /// within tolerance or when there is no target footprint to measure against,
        /// and an EMPTY list when NO vertex is within tolerance.</para></summary>
        public static List<IReadOnlyList<ZonePoint>> FrontageChains(
            IReadOnlyList<ZonePoint> ring,
            IReadOnlyList<ZonePoint> targetFootprint,
            double adjacencyTolerance = DefaultAdjacencyTolerance)
        {
            var result = new List<IReadOnlyList<ZonePoint>>();
            if (ring == null || ring.Count < 2) return result;
            if (targetFootprint == null || targetFootprint.Count == 0)
            {
                result.Add(ring); // nothing to measure against — keep the ring whole
                return result;
            }

            // A closed ring repeats its first point at the end. The duplicate is removed so the
            // wrap-around walk does not count that vertex twice.
            bool closed = ring.Count > 2 && ring[0] != null && ring[0].Equals(ring[ring.Count - 1]);
            var open = closed ? ring.Take(ring.Count - 1).ToList() : ring.ToList();
            int n = open.Count;
            if (n < 2) return result;

            var isFrontage = new bool[n];
            int frontageCount = 0;
            for (int i = 0; i < n; i++)
            {
                // A vertex is frontage when it lies within tolerance of any footprint edge,
                // including the footprint's closing edge.
                isFrontage[i] = open[i] != null && DistanceToPolyline2D(open[i], targetFootprint) <= adjacencyTolerance;
                if (isFrontage[i]) frontageCount++;
            }

            if (frontageCount == 0) return result;          // no frontage at all
            // The original ring, with any closing duplicate, is returned as is.
            if (frontageCount == n) { result.Add(ring); return result; } // whole ring is frontage

            // Start the walk at a frontage vertex whose predecessor is NOT frontage:
            // that is the start of a run, so a run never gets cut in two by the
            // wrap-around. For an open ring the start is simply vertex 0.
            int startIndex = 0;
            // For a closed ring, a run that crosses the seam is kept whole. With five vertices and
            // pattern F F N F F, the walk starts at 3 and visits 3, 4, 0, 1, giving one chain of
            // four points. The break at vertex 2 closes that chain.
            if (closed)
            {
                for (int i = 0; i < n; i++)
                    if (isFrontage[i] && !isFrontage[(i - 1 + n) % n]) { startIndex = i; break; }
            }

            var current = new List<ZonePoint>();
            for (int step = 0; step < n; step++)
            {
                int i = (startIndex + step) % n;
                if (isFrontage[i])
                {
                    current.Add(open[i]);
                }
                else
                {
                    // A lone frontage vertex between two gaps is not a chain and is discarded.
                    if (current.Count >= 2) result.Add(current);
                    current = new List<ZonePoint>();
                }
            }
            if (current.Count >= 2) result.Add(current);

            return result;
        }

        /// <summary>XY distance from <paramref name="point"/> to the nearest segment of
        /// <paramref name="line"/>, including the closing segment from the last vertex
        /// back to the first.</summary>
        private static double DistanceToPolyline2D(ZonePoint point, IReadOnlyList<ZonePoint> line)
        {
            // MaxValue stands for "no distance"; with the default tolerance it never counts as
            // frontage.
            if (point == null || line == null || line.Count == 0) return double.MaxValue;
            if (line.Count == 1) return Distance2D(point, line[0]);
            double best = double.MaxValue;
            for (int k = 0; k < line.Count; k++)
            {
                var a = line[k]; var b = line[(k + 1) % line.Count];
                if (a == null || b == null) continue;
                double d = DistanceToSegment2D(point, a, b);
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>Minimum XY distance between any segment pair (a, b) of
        /// <paramref name="ring"/> and (c, d) of <paramref name="footprint"/>, both
        /// treated as closed. A proper CROSSING returns exactly 0.0.</summary>
        public static double MinDistance2D(IReadOnlyList<ZonePoint> ring, IReadOnlyList<ZonePoint> footprint)
        {
            double best = double.MaxValue;
            // Null inputs return MaxValue, which is never within any finite tolerance.
            if (ring == null || footprint == null) return best;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                if (a == null || b == null) continue;
                for (int j = 0; j < footprint.Count; j++)
                {
                    var c = footprint[j]; var d = footprint[(j + 1) % footprint.Count];
                    if (c == null || d == null) continue;
                    // Cheap reject BEFORE the segment/segment test: two segments can
                    // only come within `best` of each other if their bounding boxes
                    // are already within `best` of one another on BOTH axes.
                    if (System.Math.Min(a.X, b.X) - best > System.Math.Max(c.X, d.X)) continue;
                    if (System.Math.Min(c.X, d.X) - best > System.Math.Max(a.X, b.X)) continue;
                    if (System.Math.Min(a.Y, b.Y) - best > System.Math.Max(c.Y, d.Y)) continue;
                    if (System.Math.Min(c.Y, d.Y) - best > System.Math.Max(a.Y, b.Y)) continue;
                    double seg = SegmentDistance2D(a, b, c, d);
                    if (seg < best)
                    {
                        best = seg;
                        // Exact zero comes only from a proper crossing or a touching point, and no
                        // closer pair can exist, so the search exits early.
                        if (best <= 0.0) return 0.0; // can't possibly be any lower
                    }
                }
            }
            return best;
        }

        /// <summary>XY distance between segments <paramref name="p1"/>-<paramref name="p2"/>
        /// and <paramref name="p3"/>-<paramref name="p4"/>: exactly 0.0 when they properly
        /// cross, otherwise the minimum of the four endpoint-to-other-segment
        /// distances.</summary>
        private static double SegmentDistance2D(ZonePoint p1, ZonePoint p2, ZonePoint p3, ZonePoint p4)
        {
            // Non-crossing segments are always closest at an endpoint of one of them, so the four
            // endpoint distances cover every case.
            if (SegmentsCross2D(p1, p2, p3, p4)) return 0.0;
            return Math.Min(
                Math.Min(DistanceToSegment2D(p1, p3, p4), DistanceToSegment2D(p2, p3, p4)),
                Math.Min(DistanceToSegment2D(p3, p1, p2), DistanceToSegment2D(p4, p1, p2)));
        }

        /// <summary>True when 2D segments (a, b) and (c, d) properly intersect —
        /// endpoints merely touching, parallel, or exactly collinear overlap all count
        /// as false here (the caller falls through to the endpoint-to-segment minimum,
        /// which those cases need).</summary>
        private static bool SegmentsCross2D(ZonePoint a, ZonePoint b, ZonePoint c, ZonePoint d)
        {
            double d1 = Cross2D(c, d, a);
            double d2 = Cross2D(c, d, b);
            double d3 = Cross2D(a, b, c);
            double d4 = Cross2D(a, b, d);
            // The strict comparisons make a zero cross product (a touching endpoint or a collinear
            // point) fail the crossing test.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                   ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        private static double Cross2D(ZonePoint o, ZonePoint p, ZonePoint q)
        {
            return (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        }

        /// <summary>XY distance from <paramref name="p"/> to the closest point on
        /// segment <paramref name="a"/>-<paramref name="b"/> — projection clamped to
        /// [0, 1].</summary>
        private static double DistanceToSegment2D(ZonePoint p, ZonePoint a, ZonePoint b)
        {
            double abx = b.X - a.X, aby = b.Y - a.Y;
            double lenSq = abx * abx + aby * aby;
            // A zero-length segment is a point, and this return avoids dividing by zero.
            if (lenSq <= 0) return Distance2D(p, a);
            double t = ((p.X - a.X) * abx + (p.Y - a.Y) * aby) / lenSq;
            // Clamping t to [0, 1] measures to an endpoint when the projection falls past either
            // end of the segment.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double cx = a.X + t * abx, cy = a.Y + t * aby;
            double dx = p.X - cx, dy = p.Y - cy;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double Distance2D(ZonePoint p, ZonePoint q)
        {
            double dx = p.X - q.X, dy = p.Y - q.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private struct Box
        {
            public double MinX, MinY, MaxX, MaxY;
            public double Width => MaxX - MinX;
            public double Height => MaxY - MinY;
        }

        private static Box Bounds(IReadOnlyList<ZonePoint> points)
        {
            var b = new Box { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
            foreach (var p in points)
            {
                if (p == null) continue;
                if (p.X < b.MinX) b.MinX = p.X;
                if (p.X > b.MaxX) b.MaxX = p.X;
                if (p.Y < b.MinY) b.MinY = p.Y;
                if (p.Y > b.MaxY) b.MaxY = p.Y;
            }
            return b;
        }

        /// <summary><paramref name="slack"/> expands each box by that distance on
        /// every axis before the standard AABB-overlap test.</summary>
        private static bool BoxesWithin(Box a, Box b, double slack)
        {
            // With slack 0 this is a plain overlap test. Edges that only touch still count as
            // overlapping because of the <=.
            return a.MinX - slack <= b.MaxX && b.MinX - slack <= a.MaxX &&
                   a.MinY - slack <= b.MaxY && b.MinY - slack <= a.MaxY;
        }
    }

    /// <summary>
    /// Output of <see cref="RoadBorderRingSelector.Select"/> — which extracted rings
    /// become breakline vs. hide, plus the enclosure ring.
    /// </summary>
    public sealed class RoadBorderRingSelection
    {
        public IReadOnlyList<IReadOnlyList<ZonePoint>> BreaklineRings { get; }
        public IReadOnlyList<IReadOnlyList<ZonePoint>> HideRings { get; }
        public IReadOnlyList<ZonePoint> EnclosureRing { get; }
        public string Diagnostic { get; }
        /// <summary>
        /// HasAny is computed from the lists as stored, after null lists have been replaced by
        /// empty ones.
        /// </summary>
        public bool HasAny => BreaklineRings.Count > 0 || HideRings.Count > 0;

        public RoadBorderRingSelection(IReadOnlyList<IReadOnlyList<ZonePoint>> breaklineRings,
            IReadOnlyList<IReadOnlyList<ZonePoint>> hideRings, IReadOnlyList<ZonePoint> enclosureRing, string diagnostic)
        {
            // Null lists become empty, so consumers never have to null-check them.
            BreaklineRings = breaklineRings ?? new List<IReadOnlyList<ZonePoint>>();
            HideRings = hideRings ?? new List<IReadOnlyList<ZonePoint>>();
            EnclosureRing = enclosureRing;
            Diagnostic = diagnostic ?? string.Empty;
        }

        public static RoadBorderRingSelection Empty(string diagnostic) =>
            new RoadBorderRingSelection(new List<IReadOnlyList<ZonePoint>>(),
                new List<IReadOnlyList<ZonePoint>>(), null, diagnostic);
    }
}
