/*
 * Measures curves and converts distances along them into plan points. AutoCAD runtime exceptions
 * are caught here, so callers get false or a partial list instead. TryLength and the vertex
 * distances feed SampleDistances, which merges them with caller seeds before CurveSpanMath spaces
 * the samples. On closed curves a span whose end distance is below its start is taken to run past
 * the seam at distance zero, and both PointsAlong and MidDistance honour that wrap.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>Length, and sampling of a curve's planimetric extent.</summary>
    internal static class PreFileCheckCurveSampling
    {
        /// <summary>
        /// Returns false when the measured length is NaN, infinite, zero or negative, so callers
        /// can skip degenerate curves before sampling them.
        /// </summary>
        internal static bool TryLength(Curve curve, out double length)
        {
            length = 0;
            try
            {
                length = curve.GetDistanceAtParameter(curve.EndParam)
                       - curve.GetDistanceAtParameter(curve.StartParam);
                return !double.IsNaN(length) && !double.IsInfinity(length) && length > 0;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>Distances of a polyline's own vertices.</summary>
        internal static List<double> VertexDistances(Curve curve)
        {
            var result = new List<double>();
            if (!(curve is Polyline || curve is Polyline2d || curve is Polyline3d)) return result;
            try
            {
                // Ceiling gives the first whole-number parameter at or after StartParam, and the
                // loop stops before EndParam, so the end is left out: StartParam 0 and EndParam 3
                // yield parameters 0, 1 and 2.
                for (double param = Math.Ceiling(curve.StartParam); param < curve.EndParam; param++)
                    result.Add(curve.GetDistanceAtParameter(param));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
            // If evaluation throws partway through, the distances gathered before the failure are
            // still returned.
            return result;
        }

        internal static List<double> SampleDistances(Curve curve, double length, IEnumerable<double> seeds,
                                                     double spacing, int maxSamples)
        {
            // Candidates are the curve's own vertex distances plus any seeds; null seeds are
            // ignored.
            var candidates = VertexDistances(curve);
            if (seeds != null) candidates.AddRange(seeds);
            return CurveSpanMath.SampleDistances(length, candidates, spacing, maxSamples);
        }

        /// <summary>The 3D point at a distance along a curve, or false when it cannot be evaluated.</summary>
        internal static bool TryPointAt(Curve curve, double distance, double length, out Point3d point)
        {
            point = Point3d.Origin;
            try
            {
                // The distance is clamped to the range 0 to length, so -0.2 becomes 0 and length +
                // 0.1 becomes length.
                point = curve.GetPointAtDist(Math.Max(0, Math.Min(distance, length)));
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The points along a span, for drawing the stretch: its start, the samples inside it and its end,
        /// wrapping across the seam when the span does.
        /// </summary>
        internal static List<Point3d> PointsAlong(Curve curve, CurveSpan span, double length, IReadOnlyList<double> samples)
        {
            var distances = new List<double> { span.StartDistance };
            // An end distance below the start distance marks a span that crosses the seam of a
            // closed curve.
            bool runWrapsSeam = span.EndDistance < span.StartDistance;
            foreach (var distance in samples)
            {
                // A plain span keeps only samples strictly between its ends. A wrapping span first
                // takes the samples past its start, then adds those before its end, so points stay
                // in walking order: on length 10, span 8 to 2 with samples 1, 3 and 9 gives 8, 9,
                // 1, 2.
                if (!runWrapsSeam && distance > span.StartDistance && distance < span.EndDistance) distances.Add(distance);
                else if (runWrapsSeam && distance > span.StartDistance) distances.Add(distance);
            }
            if (runWrapsSeam)
            {
                foreach (var distance in samples)
                    if (distance < span.EndDistance) distances.Add(distance);
            }
            distances.Add(span.EndDistance);

            var points = new List<Point3d>(distances.Count);
            // Distances that cannot be evaluated are dropped, so the list can be shorter than the
            // distances.
            foreach (var distance in distances)
                if (TryPointAt(curve, distance, length, out var point)) points.Add(point);
            return points;
        }

        /// <summary>A distance that lies along a span, for its centre marker.</summary>
        internal static double MidDistance(CurveSpan span, double length)
        {
            var mid = span.StartDistance + CurveSpanMath.WrappedLength(span, length) / 2;
            // A midpoint that runs past the curve's end is folded back across the seam: start 9
            // plus half-length 2 on length 10 gives 11, which becomes 1.
            return mid > length ? mid - length : mid;
        }
    }
}
