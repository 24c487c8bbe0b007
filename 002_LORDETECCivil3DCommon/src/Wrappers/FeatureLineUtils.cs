using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static LORDETEC.Civil3D.Common.FeatureLineBulgeMath;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Reading feature lines: opening them, copying their points, and working out the bulge of
    /// each stored segment from the points Civil 3D samples along it.
    /// </summary>
    public static class FeatureLineUtils
    {
        /// <summary>
        /// Plan tolerance (0.1 mm) for matching stored vertices in the sampled points and for
        /// telling a straight span from an arc.
        /// </summary>
        private const double SpanPlanTolerance = 1e-4;

        /// <summary>
        /// The feature lines of the last completed collection run, by name, with a copy of the
        /// points of those the lot lines refer to (null for the others).
        /// </summary>
        public static List<(string name, ObjectId id, Point3d[] snapshotPoints)> FeatureLinesByName { get; set; }
            = new List<(string name, ObjectId id, Point3d[] snapshotPoints)>();

        /// <summary>
        /// The feature line behind the id, read through the given transaction; null when the id
        /// names something else.
        /// </summary>
        public static FeatureLine GetFeatureLineForRead(Transaction transaction, ObjectId featureLineId)
        {
            return transaction.GetObject(featureLineId, OpenMode.ForRead) as FeatureLine;
        }

        public static FeatureLine GetFeatureLineForWrite(Transaction transaction, ObjectId featureLineId)
        {
            return transaction.GetObject(featureLineId, OpenMode.ForWrite) as FeatureLine;
        }

        /// <summary>
        /// A copy of every point of the feature line, so it can be read after the line changes or
        /// its transaction ends. Null when the points cannot be read; the reason only names the
        /// caller in the log.
        /// </summary>
        public static Point3d[] SnapshotFeatureLinePoints(FeatureLine featureLine, string reason)
        {
            if (featureLine == null)
                return null;

            try
            {
                Point3dCollection points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                return points?.Cast<Point3d>().ToArray();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Loggers.GradingFeatureLinesLogger.Debug($"\nSnapshotFeatureLinePoints ({reason}): {ex.Message}\n");
                return null;
            }
        }

        /// <summary>
        /// For each of the first segmentCount stored segments (vertex i to i+1 of piPoints), finds
        /// the span of sampled points between the two vertices and resolves its bulge without
        /// asking Civil 3D: a span whose inner points lie on the chord is straight (bulge 0); one
        /// whose inner points lie on one circle gets that arc's bulge. Spans with no inner point
        /// (Bare) or whose points fit no circle (refit) are marked NeedsNative, for the caller to
        /// read with GetBulge.
        /// </summary>
        public static SpanBulgeCensus ResolveSpanBulges(FeatureLine featureLine, Point3dCollection piPoints, int segmentCount)
        {
            var stopwatch = Stopwatch.StartNew();
            var census = new SpanBulgeCensus(Math.Max(segmentCount, 0));

            Point3dCollection allPoints = null;
            try
            {
                allPoints = featureLine?.GetPoints(FeatureLinePointType.AllPoints);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                allPoints = null;
            }

            if (allPoints != null)
            {
                census.AllPlan = allPoints.Cast<Point3d>().Select(p => new PlanPoint(p.X, p.Y)).ToArray();
                census.AllPointCount = census.AllPlan.Length;
            }

            PlanPoint[] piPlan = piPoints?.Cast<Point3d>().Select(p => new PlanPoint(p.X, p.Y)).ToArray();
            if (census.AllPlan != null && piPlan != null &&
                MapPiToAll(census.AllPlan, piPlan, SpanPlanTolerance, out int[] piIndexInAll))
            {
                census.PiIndexInAll = piIndexInAll;
                census.Mapped = true;
            }

            for (int seg = 0; seg < census.NeedsNative.Length; seg++)
            {
                if (!census.Mapped || seg + 1 >= census.PiIndexInAll.Length)
                {
                    census.NeedsNative[seg] = true;
                    continue;
                }

                int start = census.PiIndexInAll[seg];
                int end = census.PiIndexInAll[seg + 1];
                switch (ClassifySpan(census.AllPlan, start, end, SpanPlanTolerance, out int mid))
                {
                    case SpanKind.Straight:
                        census.StraightCount++;
                        break;

                    case SpanKind.FittableArc:
                        if (TryFitSpanBulge(census.AllPlan[start], census.AllPlan[mid], census.AllPlan[end],
                                out double bulge, out double centerX, out double centerY, out double radius) &&
                            ValidateOnCircle(census.AllPlan, start, end, centerX, centerY, radius, SpanPlanTolerance))
                        {
                            census.Fitted[seg] = true;
                            census.Bulges[seg] = bulge;
                            census.CenterX[seg] = centerX;
                            census.CenterY[seg] = centerY;
                            census.CounterClockwise[seg] = bulge > 0.0;
                            census.FittedCount++;
                        }
                        else
                        {
                            census.NeedsNative[seg] = true;
                            census.RefitCount++;
                        }
                        break;

                    default:
                        census.NeedsNative[seg] = true;
                        census.BareCount++;
                        break;
                }
            }

            stopwatch.Stop();
            census.TotalMs = stopwatch.ElapsedMilliseconds;
            return census;
        }
    }

    /// <summary>
    /// What ResolveSpanBulges found, one entry a stored segment. PiIndexInAll maps stored
    /// vertices to indices in AllPlan; it is null when the mapping failed, and then every segment
    /// needs a native bulge.
    /// </summary>
    public sealed class SpanBulgeCensus
    {
        public SpanBulgeCensus(int segmentCount)
        {
            NeedsNative = new bool[segmentCount];
            Fitted = new bool[segmentCount];
            Bulges = new double[segmentCount];
            CenterX = new double[segmentCount];
            CenterY = new double[segmentCount];
            CounterClockwise = new bool[segmentCount];
        }

        public PlanPoint[] AllPlan { get; set; }
        public int[] PiIndexInAll { get; set; }
        public bool Mapped { get; set; }
        public int AllPointCount { get; set; }
        public bool[] NeedsNative { get; }
        public bool[] Fitted { get; }
        public double[] Bulges { get; }
        public double[] CenterX { get; }
        public double[] CenterY { get; }
        public bool[] CounterClockwise { get; }
        public int StraightCount { get; set; }
        public int FittedCount { get; set; }
        public int BareCount { get; set; }
        public int RefitCount { get; set; }
        public long TotalMs { get; set; }

        public string Describe(int segmentCount)
        {
            return $"segments={segmentCount} allPoints={AllPointCount} mapped={Mapped} straight={StraightCount} " +
                   $"fitted={FittedCount} bare={BareCount} refit={RefitCount}";
        }
    }
}
