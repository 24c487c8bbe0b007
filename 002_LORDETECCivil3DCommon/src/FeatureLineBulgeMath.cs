using System;

namespace LORDETEC.Civil3D.Common;

/// <summary>
/// Pure bulge-arc math for the feature-line healer: P[i]–P[i+1] spans, polar sweeps
/// and bulges. Plan XY only; no Civil 3D references so this stays testable without Civil 3D.
/// </summary>
public static class FeatureLineBulgeMath
{
    /// <summary>
    /// Wrap2Pi uses this constant to bring angles into [0, 2π).
    /// </summary>
    private const double TwoPi = System.Math.PI * 2.0;

    public const double BulgeEpsilon = 1e-10;

    /// <summary>Plan XY in drawing units.</summary>
    public struct PlanPoint
    {
        public double X;
        public double Y;

        public PlanPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public enum SpanKind
    {
        /// <summary>Middle sits on the chord — bulge 0.</summary>
        Straight = 0,
        /// <summary>Middle is off the chord — fit.</summary>
        FittableArc = 1,
        /// <summary>No points, span too short or indices out of range — leave the span alone.</summary>
        Bare = 2
    }

    /// <summary>
    /// Ordered subsequence mapping, greedy, distance based.
    /// </summary>
    public static bool MapPiToAll(PlanPoint[] allPoints, PlanPoint[] piPoints, double planTolerance, out int[] piIndexInAll)
    {
        // On failure the out array is null, never partial.
        piIndexInAll = null;
        if (allPoints == null || piPoints == null || allPoints.Length < 2 || piPoints.Length < 2)
        {
            return false;
        }

        var map = new int[piPoints.Length];
        int j = 0;
        for (int i = 0; i < piPoints.Length; i++)
        {
            // Advance to the next all-points vertex matching this PI; each match is used once.
            while (j < allPoints.Length && !PlanClose(allPoints[j], piPoints[i], planTolerance))
            {
                j++;
            }
            if (j >= allPoints.Length)
            {
                return false;
            }
            map[i] = j;
            j++;
        }

        piIndexInAll = map;
        return true;
    }

    /// <summary>
    /// Classify the span start→end in allPoints. Ties take the earliest index.
    /// </summary>
    public static SpanKind ClassifySpan(PlanPoint[] allPoints, int start, int end, double planTolerance, out int midIndex)
    {
        midIndex = -1;
        // A span needs at least one interior point, and end must be a valid index. start is not
        // checked against zero.
        if (allPoints == null || end <= start + 1 || end >= allPoints.Length)
        {
            return SpanKind.Bare;
        }

        var a = allPoints[start];
        var b = allPoints[end];
        double best = 0.0;
        for (int i = start + 1; i < end; i++)
        {
            double d = PlanDistanceToChord(allPoints[i], a, b);
            // The comparison is strict, so equal distances keep the earlier index. If every
            // distance is 0, midIndex stays -1.
            if (d > best)
            {
                best = d;
                midIndex = i;
            }
        }

        // The farthest interior point is within tolerance, so the whole span counts as straight
        // and no middle is reported.
        if (best <= planTolerance)
        {
            midIndex = -1;
            return SpanKind.Straight;
        }

        return SpanKind.FittableArc;
    }

    /// <summary>
    /// Pick the arc sense whose positive sweep reaches the stored middle first.
    /// </summary>
    public static bool TryFitSpanBulge(PlanPoint a, PlanPoint mid, PlanPoint b,
                                       out double bulge, out double centerX, out double centerY, out double radius)
    {
        bulge = 0.0;
        centerX = 0.0;
        centerY = 0.0;
        radius = 0.0;

        // Circumcenter; d is half the standard determinant.
        double d = (mid.X - a.X) * (b.Y - a.Y) - (mid.Y - a.Y) * (b.X - a.X);
        // d near zero means a, mid and b are collinear. The circumcircle would then have infinite
        // radius.
        if (System.Math.Abs(d) < 1e-12)
        {
            return false; // collinear — degenerate, not an arc
        }

        double sA = a.X * a.X + a.Y * a.Y;
        double sM = mid.X * mid.X + mid.Y * mid.Y;
        double sB = b.X * b.X + b.Y * b.Y;

        // Dividing by d, half the usual denominator, gives twice the centre. That is why the next
        // lines halve ux and uy.
        double ux = (sA * (mid.Y - b.Y) + sM * (b.Y - a.Y) + sB * (a.Y - mid.Y)) / d;
        double uy = (sA * (b.X - mid.X) + sM * (a.X - b.X) + sB * (mid.X - a.X)) / d;
        centerX = ux * 0.5;
        centerY = uy * 0.5;
        radius = System.Math.Sqrt((a.X - centerX) * (a.X - centerX) + (a.Y - centerY) * (a.Y - centerY));
        if (radius <= 0.0 || double.IsNaN(radius) || double.IsInfinity(radius))
        {
            return false;
        }

        double ta = System.Math.Atan2(a.Y - centerY, a.X - centerX);
        double tm = System.Math.Atan2(mid.Y - centerY, mid.X - centerX);
        double tb = System.Math.Atan2(b.Y - centerY, b.X - centerX);

        // Sweep on the side that contains the middle.
        double sweep = SignedSweep(ta, tm, tb);

        // The bulge is tan(sweep / 4). A counter-clockwise half circle (sweep π) gives 1, a
        // quarter circle gives about 0.414, and clockwise arcs give a negative value.
        bulge = System.Math.Tan(sweep / 4.0);
        if (double.IsNaN(bulge) || double.IsInfinity(bulge))
        {
            bulge = 0.0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Collinear closes to exact 0; otherwise circumcircle fit.
    /// </summary>
    public static double ThroughPointBulge(PlanPoint a, PlanPoint mid, PlanPoint b, double straightTolerance)
    {
        // The straight check runs first, so a nearly collinear middle returns an exact 0 rather
        // than a huge-radius fit.
        if (PlanDistanceToChord(mid, a, b) <= straightTolerance)
        {
            return 0.0;
        }

        if (!TryFitSpanBulge(a, mid, b, out double bulge, out _, out _, out _))
        {
            return 0.0;
        }

        return bulge;
    }

    /// <summary>
    /// Signed sweep a→b through the middle: positive counter-clockwise, negative clockwise.
    /// </summary>
    private static double SignedSweep(double thetaA, double thetaM, double thetaB)
    {
        // Both angles are measured counter-clockwise from a. If the middle comes before b, the
        // counter-clockwise arc a→b holds the middle. Otherwise the clockwise arc does, and it is
        // returned negative.
        double ccw = Wrap2Pi(thetaM - thetaA);
        double cw = Wrap2Pi(thetaB - thetaA);
        if (ccw < cw)
        {
            return cw;
        }

        return -Wrap2Pi(thetaA - thetaB);
    }

    /// <summary>
    /// Bulges for a contiguous slice allPoints[start..end] sharing one centre/sense.
    /// </summary>
    public static double[] SliceBulges(PlanPoint[] allPoints, int start, int end, double centerX, double centerY, bool counterClockwise)
    {
        if (allPoints == null || end <= start || end >= allPoints.Length)
        {
            return Array.Empty<double>();
        }

        // There is one bulge per segment i→i+1, so the array holds end - start entries, starting
        // at index start.
        var bulges = new double[end - start];
        for (int i = start; i < end; i++)
        {
            double ti = System.Math.Atan2(allPoints[i].Y - centerY, allPoints[i].X - centerX);
            double tj = System.Math.Atan2(allPoints[i + 1].Y - centerY, allPoints[i + 1].X - centerX);
            // Wrapping forces the sweep direction, so each segment is taken the short or long way
            // round in the given sense. A segment whose ends coincide gets bulge 0.
            double sweep = counterClockwise
                        ? Wrap2Pi(tj - ti)
                        : -Wrap2Pi(ti - tj);
            double b = System.Math.Tan(sweep / 4.0);
            bulges[i - start] = double.IsNaN(b) || double.IsInfinity(b) ? 0.0 : b;
        }

        return bulges;
    }

    /// <summary>
    /// Every original distinct point strictly between start and end sits on the circle.
    /// </summary>
    public static bool ValidateOnCircle(PlanPoint[] allPoints, int start, int end,
                                        double centerX, double centerY, double radius, double tolerance)
    {
        // Only the interior points start+1 .. end-1 are tested, and the endpoints are assumed on
        // the circle. If end <= start + 1, the loop is empty and the result is true.
        if (allPoints == null || end >= allPoints.Length)
        {
            return false;
        }

        for (int i = start + 1; i < end; i++)
        {
            double dx = allPoints[i].X - centerX;
            double dy = allPoints[i].Y - centerY;
            double d = System.Math.Sqrt(dx * dx + dy * dy);
            if (System.Math.Abs(d - radius) > tolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Plan distance from p to the line through a and b (to a when a and b coincide).</summary>
    public static double PlanDistanceToChord(PlanPoint p, PlanPoint a, PlanPoint b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lenSq = dx * dx + dy * dy;
        // For a chord that is effectively a point, the result falls back to the distance from a,
        // which avoids dividing by zero.
        if (lenSq < 1e-18)
        {
            return System.Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        }

        // 2D cross of (p - a) with (b - a), divided by chord length.
        return System.Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / System.Math.Sqrt(lenSq);
    }

    /// <summary>
    /// This is a per-axis box test, not a Euclidean one. Points 0.9 tol apart on both X and Y still
    /// pass, even though they are about 1.27 tol apart.
    /// </summary>
    public static bool PlanClose(PlanPoint a, PlanPoint b, double tolerance)
    {
        return System.Math.Abs(a.X - b.X) <= tolerance
            && System.Math.Abs(a.Y - b.Y) <= tolerance;
    }

    /// <summary>Wrap an angle into [0, 2*Pi).</summary>
    private static double Wrap2Pi(double angle)
    {
        // The % operator keeps the sign of the dividend. For example, -π/2 % 2π stays -π/2, and
        // the check below lifts it to 3π/2.
        double wrapped = angle % TwoPi;
        if (wrapped < 0)
        {
            wrapped += TwoPi;
        }
        return wrapped;
    }
}
