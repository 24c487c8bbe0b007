using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>Where a lot's label goes and what it reads (MText, lines split by "\P").</summary>
    public sealed class LotLabelPlan
    {
        public LotLabelPlan(Point3dDto location, string contents)
        {
            Location = location;
            Contents = contents;
        }

        public Point3dDto Location { get; }
        public string Contents { get; }
    }

    /// <summary>
    /// Pure lot-label rules shared by the placer and the QA expectations: one label per lot at its
    /// centroid (or, without one, the centre of its outline), reading "Lot &lt;id&gt;" and then one
    /// line per option that is on.
    /// </summary>
    public static class LotLabelCore
    {
        public const string LineBreak = "\\P";

        /// <summary>
        /// False for a null lot or when no option is on: the export draws lot labels only when at
        /// least one option is set.
        /// </summary>
        public static bool TryBuildLabel(Lot lot, LotLabelOptions options, out LotLabelPlan label)
        {
            label = null;
            if (lot == null || options == LotLabelOptions.None) return false;

            var lines = new List<string> { $"Lot {Number(lot.Id)}" };
            if (options.HasFlag(LotLabelOptions.ShowType)) lines.Add($"Type: {lot.LotType}");
            if (options.HasFlag(LotLabelOptions.ShowFinishedFloor)) lines.Add($"Finished Floor: {Number(lot.FinishedFloor)}");
            if (options.HasFlag(LotLabelOptions.ShowLotId)) lines.Add($"LotId: {lot.Uuid}");
            if (options.HasFlag(LotLabelOptions.ShowPad)) lines.Add($"Pad: {Number(lot.Pad)}");
            if (options.HasFlag(LotLabelOptions.ShowWallPlaced))
                lines.Add($"WallPlaced: {(lot.Elements?.Wall?.Any(w => w?.Points?.Count > 0) == true ? "Yes" : "No")}");

            label = new LotLabelPlan(Location(lot), string.Join(LineBreak, lines));
            return true;
        }

        /// <summary>
        /// Convex hull in plan (Andrew's monotone chain), counter-clockwise, without repeated or
        /// collinear points; Z of the kept points is kept.
        /// </summary>
        public static List<Point3dDto> ConvexHull(IEnumerable<Point3dDto> points)
        {
            var sorted = (points ?? Enumerable.Empty<Point3dDto>())
                .GroupBy(p => (p.X, p.Y)).Select(g => g.First())
                .OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (sorted.Count < 3) return sorted;

            var hull = new List<Point3dDto>();
            foreach (var pass in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
            {
                int start = hull.Count;
                foreach (var p in pass)
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        private static Point3dDto Location(Lot lot)
        {
            double x = Coordinate(lot.Centroid, "x"), y = Coordinate(lot.Centroid, "y"), z = Coordinate(lot.Centroid, "z");
            if (x != 0 || y != 0) return new Point3dDto(x, y, z);

            // No centroid in the payload: the centre of the lot lines' points.
            var points = (lot.Elements?.LotLinesSide ?? new List<LotLineSide>()).Cast<SegmentModel>()
                .Concat(lot.Elements?.LotLinesCentral ?? new List<SegmentModel>())
                .Where(s => s?.Segment != null)
                .SelectMany(s => s.Segment)
                .Where(p => p != null && p.Count >= 2)
                .ToList();
            return points.Count == 0
                ? new Point3dDto(0, 0, 0)
                : new Point3dDto(points.Average(p => p[0]), points.Average(p => p[1]), 0);
        }

        private static double Coordinate(Dictionary<string, double> centroid, string key) =>
            centroid != null && centroid.TryGetValue(key, out double value) ? value : 0;

        private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        private static double Cross(Point3dDto o, Point3dDto a, Point3dDto b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }
}
