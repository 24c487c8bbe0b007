/*
 * Finds where a per-distance condition holds along a curve. SampleDistances builds sorted,
 * de-duplicated sample distances. ResolveRuns tests the condition at those distances, groups
 * consecutive hits through Runs, and bisects toward each neighbouring miss to sharpen the run
 * ends. JoinAcrossSeam merges runs touching both ends into one span whose end precedes its start,
 * and WrappedLength measures such spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    public static class CurveSpanMath
    {
        public static List<double> SampleDistances(
            double length,
            IEnumerable<double> seeds,
            double spacing,
            int maxSamples)
        {
            var distances = new List<double>();
            // A NaN, infinite or negative length yields no samples.
            if (double.IsNaN(length) || double.IsInfinity(length) || length < 0) return distances;
            distances.Add(0.0);
            distances.Add(length);
            foreach (double seed in seeds ?? Enumerable.Empty<double>())
                if (!double.IsNaN(seed) && seed > 0 && seed < length) distances.Add(seed);
            if (spacing > 0 && length > spacing)
            {
                // Example: length 10 and spacing 3 give Ceiling(3.33) = 4 intervals of 2.5, adding
                // 2.5, 5 and 7.5. The cap limits only these points; once the ends and seeds reach
                // maxSamples, one interval remains and none are added.
                int intervals = (int)Math.Ceiling(length / spacing);
                int remaining = Math.Max(1, maxSamples - distances.Count);
                if (intervals > remaining) intervals = remaining;
                double step = length / intervals;
                for (int i = 1; i < intervals; i++) distances.Add(step * i);
            }
            // Keeps a sorted value only if it exceeds the last kept one by more than 1e-9.
            return distances.OrderBy(distance => distance).Aggregate(new List<double>(), (distinct, distance) =>
            {
                if (distinct.Count == 0 || distance - distinct[distinct.Count - 1] > 1e-9) distinct.Add(distance);
                return distinct;
            });
        }

        public static List<CurveSpan> Runs(IReadOnlyList<double> distances, IReadOnlyList<bool> matches)
        {
            var runs = new List<CurveSpan>();
            if (distances == null || matches == null) return runs;
            int count = Math.Min(distances.Count, matches.Count), start = -1;
            // The extra pass at i == count treats the position past the end as a miss, which
            // closes a run reaching the last sample; e.g. matches F,T,T,F,T over distances 0..4
            // give runs 1–2 and 4–4.
            for (int i = 0; i <= count; i++)
            {
                bool matched = i < count && matches[i];
                if (matched && start < 0) start = i;
                else if (!matched && start >= 0) { runs.Add(new CurveSpan { StartDistance = distances[start], EndDistance = distances[i - 1] }); start = -1; }
            }
            return runs;
        }

        public static List<CurveSpan> ResolveRuns(
            IReadOnlyList<double> distances,
            Func<double, bool> condition,
            int refineIterations)
        {
            var resolved = new List<CurveSpan>();
            if (distances == null || condition == null || distances.Count == 0) return resolved;
            var matches = distances.Select(condition).ToList();
            foreach (CurveSpan coarse in Runs(distances, matches))
            {
                int first = IndexOf(distances, coarse.StartDistance), last = IndexOf(distances, coarse.EndDistance);
                // A run end at the first or last sample has no outside neighbour and stays at that
                // sample.
                double start = first > 0 ? Boundary(distances[first], distances[first - 1], condition, refineIterations) : coarse.StartDistance;
                double end = last < distances.Count - 1 ? Boundary(distances[last], distances[last + 1], condition, refineIterations) : coarse.EndDistance;
                resolved.Add(new CurveSpan { StartDistance = Math.Min(start, end), EndDistance = Math.Max(start, end) });
            }
            return resolved;
        }

        public static List<CurveSpan> JoinAcrossSeam(List<CurveSpan> spans, double length, double tolerance)
        {
            if (spans == null || spans.Count < 2) return spans ?? new List<CurveSpan>();
            CurveSpan first = spans[0], last = spans[spans.Count - 1];
            if (first.StartDistance > tolerance || length - last.EndDistance > tolerance) return spans;
            var joined = new List<CurveSpan>(spans.Skip(1).Take(spans.Count - 2));
            // The merged span ends before it starts and is appended after the middle spans.
            joined.Add(new CurveSpan { StartDistance = last.StartDistance, EndDistance = first.EndDistance });
            return joined;
        }

        public static double WrappedLength(CurveSpan span, double length)
        {
            // Example: length 100 and a wrapped span from 90 to 5 give 100 - 90 + 5 = 15.
            return span.EndDistance >= span.StartDistance ? span.Length : length - span.StartDistance + span.EndDistance;
        }

        private static double Boundary(
            double inside,
            double outside,
            Func<double, bool> condition,
            int iterations)
        {
            for (int i = 0; i < iterations; i++)
            {
                double middle = (inside + outside) / 2.0;
                // Inside only moves to points that match, so the result never lies on the failing
                // side; zero iterations return the sample itself.
                if (condition(middle)) inside = middle;
                else outside = middle;
            }
            return inside;
        }

        private static int IndexOf(IReadOnlyList<double> distances, double distance)
        {
            for (int i = 0; i < distances.Count; i++) if (distances[i] == distance) return i;
            return -1;
        }
    }
}
