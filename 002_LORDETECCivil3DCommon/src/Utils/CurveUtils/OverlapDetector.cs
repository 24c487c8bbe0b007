using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Utils.CurveUtils
{
    public class OverlapDetector
    {
        // Instrumentation counters for the overlap pass, cleared by ResetInstrumentation().
        internal static long PairsChecked, PairsBoundsRejected, PairsAlreadyRecorded;
        /// <summary>
        /// These counters are static and updated without synchronization, so the totals assume the
        /// overlap pass runs on a single thread.
        /// </summary>
        internal static long FlattenCalls, FlattenTicks;
        internal static long CollinearTicks, JoinTicks, OverlappingPolylineTicks;

        // Optional progress sink: the heavy overlap pass can run for minutes, so a
        // throttled progress mark is written here when a sink is installed.
        internal static System.Action<string> LiveMarkSink;
        /// <summary>
        /// This value is about 250 ms whatever the timer frequency.
        /// </summary>
        static readonly long LiveMarkThrottleTicks = Stopwatch.Frequency / 4; // ~250 ms
        static long _lastLiveMarkTicks;

        /// <summary>
        /// This is an absolute 0.001 drawing units. It is used for the perpendicular offset, the
        /// circle match, the tangent-check distance and the base of the coincidence floor.
        /// </summary>
        private const double OverlapCoincidenceTolerance = 0.001;

        /// <summary>
        /// The numeric order matters, because DetermineCurveGeometryType sorts the pair by these
        /// values.
        /// </summary>
        private enum CurveType
        {
            Line = 1,
            Arc = 2,
            Polyline = 3,
            Circle = 4
        }

        public static OverlapSegmentDto CheckForOverlappingSegments(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null ||
                !Checker.IsCurveUsable(curveA) || !Checker.IsCurveUsable(curveB))
                return null;

            // Cheap axis-aligned bounds pre-screen. Two curves whose geometric extents
            // do not overlap cannot overlap as curves — bail before the expensive
            // polyline flatten when they are visibly disjoint. Inflate the test by
            // 10× tolerance so a barely-separated pair still gets the precise treatment.
            try {
                var extA = curveA.GeometricExtents;
                var extB = curveB.GeometricExtents;
                // Each box is grown by 10 × tolerance before the test. Example: tolerance 0.01
                // lets boxes that are 0.09 apart still go on to the precise check.
                if (!extA.OverlapsWith(extB, tolerance * 10))
                    return null;
            } catch { /* fall through to the precise check on any extent failure */ }

            Polyline polyA = null, polyB = null;
            try
            {
                polyA = Converter.ConvertToPolyline(curveA);
                polyB = Converter.ConvertToPolyline(curveB);

                if (polyA == null || polyB == null)
                    return null;

                // Every result goes through KeepReportableOverlap, so sub-floor overlaps never
                // leave this method.
                return KeepReportableOverlap(CheckPolylineOverlap(polyA, polyB, curveA, curveB, tolerance));
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in polyline conversion: {ex.Message}\n");
                return null;
            }
            finally
            {
                // polyA and polyB come from the conversion and belong to this method. The overlap
                // curve in the returned DTO is built separately, so disposing these leaves the
                // result intact.
                polyA?.Dispose();
                polyB?.Dispose();
            }
        }

        /// <summary>Clears the overlap-pass instrumentation counters.</summary>
        internal static void ResetInstrumentation()
        {
            // Call this method before a pass, or the counts carry over from the previous run.
            PairsChecked = PairsBoundsRejected = PairsAlreadyRecorded = 0L;
            FlattenCalls = FlattenTicks = 0L;
            CollinearTicks = JoinTicks = OverlappingPolylineTicks = 0L;
            _lastLiveMarkTicks = 0L;
        }

        /// <summary>Emits a throttled progress mark through LiveMarkSink.</summary>
        private static void MarkLiveProgress(EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB) {
            if (LiveMarkSink == null) return;
            long now = Stopwatch.GetTimestamp();
            // At most one mark is written every quarter second. Stopwatch.Frequency / 4 ticks is
            // 250 ms at any timer resolution.
            if (now - _lastLiveMarkTicks <= LiveMarkThrottleTicks) return;
            _lastLiveMarkTicks = now;
            // A null wrapper prints as "?" so that the mark is still written.
            LiveMarkSink("OVERLAP progress pairs=" + PairsChecked + " current=" + (edgeWrapperA?.HandleId ?? "?") +
                         "~" + (edgeWrapperB?.HandleId ?? "?"));
        }

        /// <summary>Renders the overlap-pass instrumentation counters.</summary>
        internal static string DescribeInstrumentation() {
            // This converts Stopwatch ticks to milliseconds. Example: with a 10 MHz frequency,
            // 25,000,000 ticks become 2500 ms.
            double ms = 1000.0 / Stopwatch.Frequency;
            return "OVERLAP pairs=" + PairsChecked + " boundsRejected=" + PairsBoundsRejected +
                   " alreadyRecorded=" + PairsAlreadyRecorded + " flattenCalls=" + FlattenCalls +
                   " flattenMs=" + (long)(FlattenTicks * ms) + " collinearMs=" + (long)(CollinearTicks * ms) +
                   " joinMs=" + (long)(JoinTicks * ms) + " overlappingPolylineMs=" + (long)(OverlappingPolylineTicks * ms);
        }

        public static OverlapSegmentDto CheckForOverlappingSegments(EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB, double tolerance)
        {
            if (edgeWrapperA == null || edgeWrapperB == null)
                return null;

            PairsChecked++;
            MarkLiveProgress(edgeWrapperA, edgeWrapperB);

            // Check if we've already found these curves to overlap at the EdgeWrapper level
            if (edgeWrapperA.HasOverlapWith(edgeWrapperB))
            {
                PairsAlreadyRecorded++;
                // Find and return the existing overlap
                return edgeWrapperA.OverlappingSegments.FirstOrDefault(overlap =>
                    overlap.CurrentCurveHandleId == edgeWrapperB.HandleId ||
                    overlap.TestingCurveHandleId == edgeWrapperB.HandleId);
            }

            // Get cached polylines
            var polyA = edgeWrapperA.GetCachedPolyline();
            var polyB = edgeWrapperB.GetCachedPolyline();

            if (polyA == null || polyB == null)
            {
                // Don't construct alternative polylines - always use the cached ones
                // If the cached polylines are null, try to get curves from nodes as a fallback
                var tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                // Without a top transaction the database objects cannot be opened, so the pair is
                // skipped and null is returned.
                if (tr == null)
                    return null;

                try
                {
                    var curveA = tr.GetObject(edgeWrapperA.ObjectId, OpenMode.ForRead) as Curve;
                    var curveB = tr.GetObject(edgeWrapperB.ObjectId, OpenMode.ForRead) as Curve;
                    // This fallback runs the curve-based overload, which flattens and disposes its
                    // own copies. Its result is not stored on the wrappers, unlike the cached
                    // branch below.
                    return CheckForOverlappingSegments(curveA, curveB, tolerance);
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nFailed to get curves for fallback: {ex.Message}\n");
                    return null;
                }
            }
            else
            {
                // Use the cached polylines - they should be complete and accurate
                
                // Quick extent check before detailed processing
                try
                {
                    var extA = polyA.GeometricExtents;
                    var extB = polyB.GeometricExtents;
                    if (!extA.OverlapsWith(extB, tolerance * 10))
                    {
                        PairsBoundsRejected++;
                        return null;
                    }
                }
                catch (System.Exception)
                {
                    // Continue if extent check fails
                }

                
                Curve currentCurve = null;
                Curve testingCurve = null;
                
                try
                {
                    var tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                    if (tr != null)
                    {
                        currentCurve = tr.GetObject(edgeWrapperA.ObjectId, OpenMode.ForRead) as Curve;
                        testingCurve = tr.GetObject(edgeWrapperB.ObjectId, OpenMode.ForRead) as Curve;
                    }
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nFailed to get original curves: {ex.Message}\n");
                    return null;
                }
                
                // The original curves are still needed alongside the cached polylines, for the
                // circle, collinear and arc paths and for the handle IDs.
                if (currentCurve == null || testingCurve == null)
                    return null;
                    
                var overlap = KeepReportableOverlap(CheckPolylineOverlap(polyA, polyB, currentCurve, testingCurve, tolerance));
                
                if (overlap != null)
                {
                    // Store the overlap at the EdgeWrapper level BEFORE returning
                    edgeWrapperA.AddOverlapSegment(overlap);
                    edgeWrapperB.AddOverlapSegment(overlap);
                }
                
                return overlap;
            }
        }


        /// <summary>
        /// Fallback detector for two straight chords that lie on one line in plan
        /// and share a stretch of travel. The overlap is the intersection of both
        /// chords' projections onto the first chord. Only straight chords qualify;
        /// divergent trajectories return null without logging.
        /// </summary>
        private static OverlapSegmentDto TryDetectCollinearOverlap(Curve curveA, Curve curveB, double tolerance)
        {
            try
            {
                if (curveA == null || curveB == null)
                    return null;

                if (!IsStraightChord(curveA) || !IsStraightChord(curveB))
                    return null;

                // Straight parameter range == chord length under the distance
                // parameterization, so both parameters are planar arc lengths.
                var a0 = curveA.StartPoint;
                var a1 = curveA.EndPoint;
                var b0 = curveB.StartPoint;
                var b1 = curveB.EndPoint;

                double dax = a1.X - a0.X, day = a1.Y - a0.Y;
                double dbx = b1.X - b0.X, dby = b1.Y - b0.Y;
                double lenA = Math.Sqrt(dax * dax + day * day);
                double lenB = Math.Sqrt(dbx * dbx + dby * dby);
                // Lengths are measured in plan only, so a chord that changes only in Z has zero
                // length here. Dividing by it would give NaN direction components.
                if (lenA < 1e-9 || lenB < 1e-9)
                    return null; // vertical chords carry zero planar travel: not informative

                double ux = dax / lenA, uy = day / lenA;

                // Overlaps at or below the larger of the point-equality tolerance and the minimum
                // issue length count as a shared vertex and are ignored.
                double coincidence = Math.Max(DocumentManager.GlobalEqualPointTolerance, DocumentManager.MinIssueLengthToFlag);

                // Collinear: both of B's endpoints lie plan-view on A's line
                // (perpendicular distance), and the tangents are parallel.
                // Divergent trajectories fail one test.
                double offA = PlanPerpDistanceToLine(b0.X, b0.Y, a0.X, a0.Y, ux, uy);
                double offB = PlanPerpDistanceToLine(b1.X, b1.Y, a0.X, a0.Y, ux, uy);
                // The perpendicular offset is measured in plan against the fixed 0.001 tolerance.
                // The tolerance argument is not used for this test.
                if (offA > OverlapCoincidenceTolerance || offB > OverlapCoincidenceTolerance)
                    return null;

                // This is the cosine of the angle between the two chords in plan. A value of at
                // least 0.999 allows up to about 2.6 degrees, in either direction. The
                // perpendicular-offset test above catches parallel but offset chords, and this
                // test catches crossing chords whose endpoints both happen to lie near A's line.
                if (Math.Abs((dbx * ux + dby * uy) / lenB) < 0.999)
                    return null;

                // These are signed distances of B's endpoints along A's unit direction, measured
                // from A's start. A runs from 0 to lenA on the same axis, so the overlap is the
                // intersection of [0, lenA] with [min(pb0, pb1), max(pb0, pb1)]. Example: lenA =
                // 10, pb0 = 6 and pb1 = 14 give an overlap from 6 to 10, a length of 4.
                double parameterOffsetB = ((b0.X - a0.X) * ux + (b0.Y - a0.Y) * uy);
                double projectedB1 = ((b1.X - a0.X) * ux + (b1.Y - a0.Y) * uy);

                // Parameter overlap: intersect the two chord projections onto A.
                double pb0 = parameterOffsetB;
                double pb1 = projectedB1;
                // Clamping to [0, lenA] makes the result independent of which way B runs. When the
                // projections are disjoint, oEnd falls below oStart and overlapLen turns negative,
                // and the check below rejects it.
                double oStart = Math.Max(0d, Math.Min(pb0, pb1));
                double oEnd = Math.Min(lenA, Math.Max(pb0, pb1));
                double overlapLen = oEnd - oStart;
                // When the chords only share a vertex, the overlap length is near zero. Example:
                // pb0 = 10 with lenA = 10 gives 0, which is not above the coincidence floor, so
                // the pair is dropped.
                if (overlapLen <= coincidence)
                    return null; // disjoint projections, or a shared vertex only

                // The Z of A's start is used for both points, so the reported endpoints are flat
                // at A's starting elevation.
                var start = new Point3d(a0.X + ux * oStart, a0.Y + uy * oStart, a0.Z);
                var end = new Point3d(a0.X + ux * oEnd, a0.Y + uy * oEnd, a0.Z);

                // FullyEnclosed when the overlap spans the shorter chord end to end.
                double lenShort = Math.Min(lenA, lenB);
                double matchTol = Math.Max(OverlapCoincidenceTolerance, tolerance * 10);
                // FullyEnclosed is chosen when the overlap length matches the shorter chord within
                // matchTol. Example: lenA = 10, lenB = 4, an overlap of 4 and tolerance 0.001 give
                // matchTol = max(0.001, 0.01) = 0.01, so the result is FullyEnclosed.
                OverlapErrorType errorType = Math.Abs(overlapLen - lenShort) <= matchTol
                    ? OverlapErrorType.FullyEnclosed
                    : OverlapErrorType.PartialOverlap;

                // The handles come from the original database objects, which lets the pair be
                // matched back to its edges later.
                string handleIdA = curveA.ObjectId.Handle.ToString();
                string handleIdB = curveB.ObjectId.Handle.ToString();

                // Kind of the carrier, not a literal LineToLine: a polyline or
                // arc member must not be misfiled as a plain line pair.
                OverlapGeometryType collinearGeometryType = DetermineCurveGeometryType(curveA, curveB);

                // Two-vertex polyline from overlap start to overlap end.
                var zeroLengthCurve = new Polyline();
                zeroLengthCurve.AddVertexAt(0, new Point2d(start.X, start.Y), 0.0, 0.0, 0.0);
                zeroLengthCurve.AddVertexAt(1, new Point2d(end.X, end.Y), 0.0, 0.0, 0.0);

                return new OverlapSegmentDto
                {
                    Start = new OverlapPointDistanceError
                    {
                        Point = start.ToPoint3dWrapper(),
                        Distance = 0.0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    End = new OverlapPointDistanceError
                    {
                        Point = end.ToPoint3dWrapper(),
                        Distance = 0.0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    OverlapCurve = zeroLengthCurve,
                    OverlapLength = overlapLen,
                    CurrentCurveHandleId = handleIdA,
                    TestingCurveHandleId = handleIdB,
                    OverlapType = errorType,
                    GeometryType = collinearGeometryType
                };
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in collinear overlap fallback: {ex.Message}\n");
                return null;
            }
            catch (System.ObjectDisposedException ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in collinear overlap fallback: {ex.Message}\n");
                return null;
            }
            catch (System.InvalidOperationException ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in collinear overlap fallback: {ex.Message}\n");
                return null;
            }
            catch (System.ArgumentException ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in collinear overlap fallback: {ex.Message}\n");
                return null;
            }
        }

        /// <summary>
        /// True for a genuine straight chord: curved grading curves also have
        /// StartPoint != EndPoint, so the chord must be straight over its whole
        /// parameter range (arc length equals chord length).
        /// </summary>
        private static bool IsStraightChord(Curve curve)
        {
            if (curve == null)
                return false;
            try
            {
                // IsStraightChord compares arc length with the straight-line distance between the
                // endpoints. An arc of radius 10 spanning 90 degrees has length 15.71 but a chord
                // of 14.14, so it fails. A line has equal values. The 1e-6 band absorbs rounding
                // only, so a polyline with one slight kink fails as well.
                double param = curve.GetDistanceAtParameter(curve.EndParam) -
                               curve.GetDistanceAtParameter(curve.StartParam);
                double chord = curve.StartPoint.DistanceTo(curve.EndPoint);
                // param > 1e-9 rejects zero-length curves. Closed curves have a chord of 0 and so
                // never match.
                return param > 1e-9 && Math.Abs(param - chord) <= 1e-6;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Plan-view distance from (px,py) to the infinite line through
        /// (lx,ly) with unit direction (ux,uy) -- vertical components ignored.
        /// </summary>
        private static double PlanPerpDistanceToLine(double px, double py, double lx, double ly, double ux, double uy)
        {
            double vx = px - lx, vy = py - ly;
            double proj = vx * ux + vy * uy;
            double fx = lx + proj * ux, fy = ly + proj * uy;
            double dx = px - fx, dy = py - fy;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Checks if two polylines overlap at any points
        /// </summary>
        /// <param name="polyA">the polyline</param>
        /// <param name="polyB">the polyline to check against</param>
        /// <param name="originalCurveA">the original curve from which polyA was created. This may be equal to polyA</param>
        /// <param name="originalCurveB">the original curve from which polyB was created. This may be equal to polyB</param>
        ///<param name="tolerance">the tolerance to be used with pointOnCurve</param>
        /// <returns></returns>
        private static OverlapSegmentDto CheckPolylineOverlap(Polyline polyA, Polyline polyB, Curve originalCurveA, Curve originalCurveB, double tolerance)
        {
            OverlapDetectionResult maybeOverlap = null;
            Curve maybeOverlapArc = null;
            try
            {


                // Top-level dispatch: when at least one ORIGINAL curve is a
                // Circle, route to the closed-form path (no polyline
                // approximation). Circle pairs whose centers + radii match
                // within tolerance are reported as full-length circle overlaps;
                // all other pairs involving a circle return null.
                if (originalCurveA is Circle || originalCurveB is Circle)
                {
                    // This check comes first. Any pair that involves a Circle returns here, even
                    // when the other curve is not a circle, because the concentric check returns
                    // null for mixed pairs. Circles therefore never reach the polyline heuristics
                    // below.
                    return TryDetectConcentricCircleOverlap(originalCurveA, originalCurveB);
                }
                
                // Two straight chords on one line: runs BEFORE EndpointsAbut,
                // because the abutment reject below would otherwise discard
                // collinear pairs that share an endpoint.
                var stageStopwatch = Stopwatch.GetTimestamp();
                var collinearOverlap = TryDetectCollinearOverlap(originalCurveA, originalCurveB, tolerance);
                CollinearTicks += Stopwatch.GetTimestamp() - stageStopwatch;
                if (collinearOverlap != null)
                    return collinearOverlap;

                stageStopwatch = Stopwatch.GetTimestamp();
                // If any endpoint of one curve lies within the tolerance of an endpoint of the
                // other, the pair is treated as touching and rejected, even if the curves also run
                // together elsewhere. The collinear straight-chord case has already been handled
                // above, so it is exempt from this rejection.
                bool abutsAtEndpoints = EndpointsAbut(polyA, polyB, Math.Max(tolerance, OverlapCoincidenceTolerance));
                JoinTicks += Stopwatch.GetTimestamp() - stageStopwatch;
                if (abutsAtEndpoints)
                    return null;

                stageStopwatch = Stopwatch.GetTimestamp();
                maybeOverlap = GetOverlappingPolyline(polyA, polyB, tolerance);
                OverlappingPolylineTicks += Stopwatch.GetTimestamp() - stageStopwatch;
                if (maybeOverlap == null || maybeOverlap.OverlapPolyline == null)
                    return null;

                // Reject single-vertex "overlaps" explicitly: a 1-vertex polyline has zero
                // length and produces nonsense downstream (StartPoint == EndPoint, area 0).
                // Zero-length overlaps that DO have 2 vertices (coincident endpoints) pass
                // through unchanged.
                if (maybeOverlap.OverlapPolyline.NumberOfVertices < 2)
                {
                    try { maybeOverlap.OverlapPolyline.Dispose(); } catch { }
                    return null;
                }

                // Calculate the actual length without normalizing the polyline
                double overlapLength = 0;
                try
                {
                    overlapLength = maybeOverlap.OverlapPolyline.Length;
                    
                    // If length is 0, it might be because all points are the same
                    // In this case, we should check if there are actually different points
                    if (overlapLength == 0)
                    {
                        // Check if any two points are different
                        var firstPoint = maybeOverlap.OverlapPolyline.StartPoint;
                        var lastPoint = maybeOverlap.OverlapPolyline.EndPoint;
                        overlapLength = firstPoint.DistanceTo(lastPoint);
                    }
                }
                catch
                {
                    // If Length property fails, calculate it manually
                    var firstPoint = maybeOverlap.OverlapPolyline.StartPoint;
                    var lastPoint = maybeOverlap.OverlapPolyline.EndPoint;
                    overlapLength = firstPoint.DistanceTo(lastPoint);
                }

                // Only validate overlaps of at least ten times the tolerance
                if (!(overlapLength < (tolerance * 10)))
                {
                    try
                    {
                        // The 0.9 dot threshold allows about 25.8 degrees between the overlap and
                        // each source polyline at the overlap's midpoint. The later curve-based
                        // check is stricter.
                        if (!ValidateMedianTangentAndDistanceUsingPolylines(
                            maybeOverlap.OverlapPolyline,
                            polyA,
                            polyB,
                            OverlapCoincidenceTolerance,
                            0.9))
                        {
                            try { maybeOverlap.OverlapPolyline?.Dispose(); } catch { }
                            return null;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\n[ERROR] Error during median tangent/distance validation: {ex.Message}");
                        try { maybeOverlap.OverlapPolyline?.Dispose(); } catch { }
                        return null;
                    }
                }
                
                var overlapStart = maybeOverlap.OverlapPolyline.StartPoint;
                var overlapEnd = maybeOverlap.OverlapPolyline.EndPoint;
                
                // Try to create arc overlap first
                maybeOverlapArc = TryCreateArcOverlap(originalCurveA, overlapStart, overlapEnd) ?? 
                                   TryCreateArcOverlap(originalCurveB, overlapStart, overlapEnd);
                
                Curve curveToValidate = maybeOverlapArc ?? maybeOverlap.OverlapPolyline;

                if (maybeOverlapArc != null)
                {
                    // The arc replaces the polyline, so the polyline is disposed now. Its field is
                    // set to null so the catch block below does not dispose it a second time.
                    maybeOverlap.OverlapPolyline.Dispose();
                    maybeOverlap.OverlapPolyline = null;
                    overlapStart = curveToValidate.StartPoint;
                    overlapEnd = curveToValidate.EndPoint;
                }
                
                if (!ValidateMedianTangentAndDistance(curveToValidate, originalCurveA, originalCurveB, OverlapCoincidenceTolerance))
                {
                    // curveToValidate is either the arc or the polyline. Clearing both references
                    // prevents the outer catch from disposing the same object again.
                    try { curveToValidate?.Dispose(); } catch { }
                    maybeOverlapArc = null;
                    maybeOverlap.OverlapPolyline = null;
                    return null;
                }

                // Calculate actual overlap length
                double actualOverlapLength = 0;
                try
                {
                    // Using the distance between the end parameters gives the true arc length for
                    // an Arc. For a polyline built from intersection points, it is the length of
                    // the path through those points.
                    actualOverlapLength = curveToValidate.GetDistanceAtParameter(curveToValidate.EndParam) - 
                                         curveToValidate.GetDistanceAtParameter(curveToValidate.StartParam);
                    
                    // Fallback to distance between endpoints if parameter calculation fails
                    if (actualOverlapLength == 0)
                    {
                        actualOverlapLength = overlapStart.DistanceTo(overlapEnd);
                    }
                }
                catch
                {
                    actualOverlapLength = overlapStart.DistanceTo(overlapEnd);
                }
                
                // The geometry type comes from the original curve classes, not from the shape of
                // the overlap curve.
                var geometryType = DetermineCurveGeometryType(originalCurveA, originalCurveB);
                
                return new OverlapSegmentDto
                {
                    Start = new OverlapPointDistanceError
                    {
                        Point = overlapStart.ToPoint3dWrapper(),
                        Distance = 0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    End = new OverlapPointDistanceError
                    {
                        Point = overlapEnd.ToPoint3dWrapper(),
                        Distance = 0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    OverlapCurve = curveToValidate,
                    OverlapLength = actualOverlapLength,
                    CurrentCurveHandleId = originalCurveA.ObjectId.Handle.ToString(),
                    TestingCurveHandleId = originalCurveB.ObjectId.Handle.ToString(),
                    OverlapType = maybeOverlap.OverlapType,
                    GeometryType = geometryType
                };
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in polyline overlap check: {ex.Message}\n");

                // Clean up any curves we created
                if (maybeOverlapArc != null)
                    try { maybeOverlapArc?.Dispose(); } catch { }

                // Clean up the polyline if it wasn't successfully transferred to OverlapSegmentDto
                if (maybeOverlap?.OverlapPolyline != null)
                    try { maybeOverlap.OverlapPolyline.Dispose(); } catch { }
                
                return null;
            }
        }

        /// <summary>
        /// Closed-form Circle-vs-Circle overlap: concentric circles of equal radius
        /// (within tolerance) are reported as one full-length overlap.
        /// </summary>
        private static OverlapSegmentDto TryDetectConcentricCircleOverlap(Curve curveA, Curve curveB)
        {
            // Both curves must be circles. If only one is, the pair returns null and is not
            // reported.
            if (!(curveA is Circle circleA) || !(curveB is Circle circleB)) return null;
            if (circleA.Radius <= 0 || circleB.Radius <= 0) return null;

            try
            {
                var centerA = circleA.Center;
                var centerB = circleB.Center;

                // The circles count as the same only when the centres and the radii each agree
                // within 0.001.
                if (centerA.DistanceTo(centerB) > OverlapCoincidenceTolerance) return null;
                if (Math.Abs(circleA.Radius - circleB.Radius) > OverlapCoincidenceTolerance) return null;

                // The overlap curve uses the mean radius. Example: radii 5.0004 and 5.0000 give
                // 5.0002 and a length of 2π × 5.0002, about 31.417.
                double overlapRadius = (circleA.Radius + circleB.Radius) * 0.5;
                // This Circle is a new object and is not in the database. The DTO owns it.
                var representativeArc = new Circle(circleA.Center, circleA.Normal, overlapRadius);
                // A full circle has no natural ends, so its start point is used as both Start and
                // End.
                var startWcs = representativeArc.StartPoint;

                return new OverlapSegmentDto
                {
                    Start = new OverlapPointDistanceError
                    {
                        Point = startWcs.ToPoint3dWrapper(),
                        Distance = 0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    End = new OverlapPointDistanceError
                    {
                        Point = startWcs.ToPoint3dWrapper(),
                        Distance = 0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    OverlapCurve = representativeArc,
                    OverlapLength = 2.0 * Math.PI * overlapRadius,
                    CurrentCurveHandleId = curveA.ObjectId.Handle.ToString(),
                    TestingCurveHandleId = curveB.ObjectId.Handle.ToString(),
                    OverlapType = OverlapErrorType.FullyEnclosed,
                    GeometryType = OverlapGeometryType.CircleToCircle
                };
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
            catch (System.InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Tries to create an arc curve for the overlap if the source curve is an arc
        /// </summary>
        /// <param name="sourceCurve">The original source curve</param>
        /// <param name="overlapStart">Start point of the overlap</param>
        /// <param name="overlapEnd">End point of the overlap</param>
        /// <returns>The arc overlap curve if source is an arc, null otherwise</returns>
        private static Arc TryCreateArcOverlap(Curve sourceCurve, Point3d overlapStart, Point3d overlapEnd)
        {
            if (!(sourceCurve is Arc sourceArc) || sourceArc.Radius <= 0)
                return null;

            try
            {
                // Ask the actual arc where the exact overlap endpoints lie, rather than
                // measuring the chord of the flattened polyline.
                var startPoint = sourceArc.GetClosestPointTo(overlapStart, false);
                var endPoint = sourceArc.GetClosestPointTo(overlapEnd, false);
                double startParameter = sourceArc.GetParameterAtPoint(startPoint);
                double endParameter = sourceArc.GetParameterAtPoint(endPoint);

                // GetParameterAtPoint on an Arc returns angles within its own start-to-end range,
                // so ordering the two values gives a sub-arc that lies inside the source arc. A
                // span of 1e-12 or less means both overlap points projected to the same spot.
                double lowerParameter = Math.Min(startParameter, endParameter);
                double upperParameter = Math.Max(startParameter, endParameter);
                if (upperParameter - lowerParameter <= 1e-12)
                    return null;

                return new Arc(
                    sourceArc.Center,
                    sourceArc.Normal,
                    sourceArc.Radius,
                    lowerParameter,
                    upperParameter);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
            catch (System.ArgumentException) { return null; }
            catch (System.InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Every candidate passes through this boundary before it is retained or
        /// reported: overlaps not longer than the reporting floor are discarded.
        /// </summary>
        private static OverlapSegmentDto KeepReportableOverlap(OverlapSegmentDto overlap)
        {
            if (overlap == null) return null;

            // The reporting floor is the larger of the point-equality tolerance and the minimum
            // issue length. Example: 0.001 and 0.05 give a floor of 0.05, so an overlap of 0.04 is
            // dropped and its curve disposed.
            double floor = Math.Max(DocumentManager.GlobalEqualPointTolerance,
                                    DocumentManager.MinIssueLengthToFlag);
            if (!double.IsNaN(overlap.OverlapLength) && !double.IsInfinity(overlap.OverlapLength) &&
                overlap.OverlapLength > floor)
                return overlap;

            // A rejected overlap still owns a curve created during detection. It is disposed here
            // because nothing else keeps a reference to it.
            try { overlap.OverlapCurve?.Dispose(); } catch { }
            overlap.OverlapCurve = null;
            return null;
        }



        private static OverlapDetectionResult GetOverlappingPolyline(Polyline pl1, Polyline pl2, double tolerance = 1e-6)
        {
            try
            {
                // Use the comprehensive approach for all cases
                var result = GetIntersectionPoints(pl1, pl2, tolerance);
                
                // If geometrical error (crossing lines), return as-is
                if (result.OverlapType == OverlapErrorType.GeomtricalError && result.OverlapPolyline != null)
                    return result;
                
                // If no overlaps found, check for more complex overlapping scenarios
                if (result.OverlapPolyline == null)
                {
                    // Check for more complex overlapping scenarios
                    return GetColinearOverlap(pl1, pl2);
                }
                
                return result;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in GetOverlappingPolyline: {ex.Message}\n");
                return null;
            }
        }

        /// <summary>
        /// Gets intersection points between two polylines using adaptive tolerance
        /// </summary>
        private static OverlapDetectionResult GetIntersectionPoints(Polyline pl1, Polyline pl2, double tolerance)
        {
            var intersectionPoints = new List<Point2d>();
            OverlapErrorType overlapType;

            try
            {
                // Check for very short polylines that might be endpoint noise
                var length1 = pl1.Length;
                var length2 = pl2.Length;
                // This is a noise filter. When the shorter line is under 5 × tolerance and the
                // longer one is more than 20 times its length, no overlap points are produced.
                // Example: tolerance 0.01, lengths 0.04 and 1.0 fall into this case.
                var shorterLength = Math.Min(length1, length2);
                var longerLength = Math.Max(length1, length2);
                
                // If one polyline is extremely short compared to the other,
                // be very conservative about creating overlaps
                if (shorterLength < tolerance * 5 && longerLength > shorterLength * 20)
                {
                    // Return empty overlap for very short vs long segments
                    return new OverlapDetectionResult(null, OverlapErrorType.GeomtricalError, OverlapGeometryType.Unknown);
                }
                
                // The flattened copies are owned here and disposed by the using blocks. Bulges are
                // kept, and Z is dropped so the tests work in plan.
                using (var flatPl1 = FlattenPolylineTo2D(pl1))
                using (var flatPl2 = FlattenPolylineTo2D(pl2))
                {
                    // Add more validation for flattened polylines
                    if (flatPl1.NumberOfVertices < 2 || flatPl2.NumberOfVertices < 2)
                    {
                        return new OverlapDetectionResult(null, OverlapErrorType.GeomtricalError, OverlapGeometryType.Unknown);
                    }
                    
                    // Use endpoint-based detection for all curves (lines and polylines)
                    var closeEndpoints = FindCloseEndpoints(flatPl1, flatPl2, 1.5); // within 1.5 feet
                    
                    // With no nearby endpoints, the shorter line's endpoints are tested against
                    // the longer line. An overlap is accepted only when both endpoints and both
                    // midpoints lie on the other line.
                    if (closeEndpoints.Count == 0)
                    {
                        // Check if one polyline's endpoint lies on the other polyline
                        // Find which polyline is shorter and check its endpoints against the longer one
                        var shorterPoly = pl1.Length < pl2.Length ? pl1 : pl2;
                        var longerPoly = pl1.Length >= pl2.Length ? pl1 : pl2;
                        
                        var perpPoints = new List<Point2d>();
                        var shorterPolyStart2d = new Point2d(shorterPoly.StartPoint.X, shorterPoly.StartPoint.Y);
                        var shorterPolyEnd2d = new Point2d(shorterPoly.EndPoint.X, shorterPoly.EndPoint.Y);
                        
                        if (CheckPerpendicularIntersection(shorterPolyStart2d, shorterPoly, longerPoly, tolerance))
                        {
                            perpPoints.Add(shorterPolyStart2d);
                        }
                        if (CheckPerpendicularIntersection(shorterPolyEnd2d, shorterPoly, longerPoly, tolerance))
                        {
                            perpPoints.Add(shorterPolyEnd2d);
                        }
                        
                        // Two endpoints on the longer line mean the shorter line lies along it.
                        // The midpoint check then rules out a shorter line that leaves the longer
                        // one between its ends.
                        if (perpPoints.Count == 2)
                        {
                            // Additional validation: check that the perpendicular points are actually on both polylines
                            bool perpPoint1OnPoly1 = shorterPoly.GetClosestPointTo(new Point3d(perpPoints[0].X, perpPoints[0].Y, 0), false).DistanceTo(new Point3d(perpPoints[0].X, perpPoints[0].Y, 0)) <= tolerance;
                            bool perpPoint1OnPoly2 = longerPoly.GetClosestPointTo(new Point3d(perpPoints[0].X, perpPoints[0].Y, 0), false).DistanceTo(new Point3d(perpPoints[0].X, perpPoints[0].Y, 0)) <= tolerance;
                            bool perpPoint2OnPoly1 = shorterPoly.GetClosestPointTo(new Point3d(perpPoints[1].X, perpPoints[1].Y, 0), false).DistanceTo(new Point3d(perpPoints[1].X, perpPoints[1].Y, 0)) <= tolerance;
                            bool perpPoint2OnPoly2 = longerPoly.GetClosestPointTo(new Point3d(perpPoints[1].X, perpPoints[1].Y, 0), false).DistanceTo(new Point3d(perpPoints[1].X, perpPoints[1].Y, 0)) <= tolerance;
                            
                            // Also check that each polyline's midpoint lies on the other polyline
                            bool midPointValid = false;
                            try
                            {
                                var midPointParam = shorterPoly.StartParam + (shorterPoly.EndParam - shorterPoly.StartParam) * 0.5;
                                var midPointOnShorterPoly = shorterPoly.GetPointAtParameter(midPointParam);
                                var midPointOnLongerPoly = longerPoly.GetPointAtParameter(longerPoly.StartParam + (longerPoly.EndParam - longerPoly.StartParam) * 0.5);
                                
                                // Check if midpoints are on both polylines
                                bool midOnShorter = longerPoly.GetClosestPointTo(midPointOnShorterPoly, false).DistanceTo(midPointOnShorterPoly) <= tolerance;
                                bool midOnLonger = shorterPoly.GetClosestPointTo(midPointOnLongerPoly, false).DistanceTo(midPointOnLongerPoly) <= tolerance;
                                
                                midPointValid = midOnShorter && midOnLonger;
                            }
                            catch (System.Exception ex)
                            {
                                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error validating midpoints: {ex.Message}");
                                midPointValid = false;
                            }
                            
                            if (perpPoint1OnPoly1 && perpPoint1OnPoly2 && perpPoint2OnPoly1 && perpPoint2OnPoly2 && midPointValid)
                            {
                                foreach (var point in perpPoints)
                                {
                                    if (!intersectionPoints.Any(p => p.GetDistanceTo(point) <= DocumentManager.GlobalEqualPointTolerance))
                                    {
                                        intersectionPoints.Add(point);
                                    }
                                }
                            }
                        }
                        else if (perpPoints.Count == 1)
                        {
                            // Only one perpendicular point - this is likely a tangent point, not a valid overlap
                            // Only add if it's not already present (avoid duplicates from previous logic)
                            if (!intersectionPoints.Any(p => p.GetDistanceTo(perpPoints[0]) <= DocumentManager.GlobalEqualPointTolerance))
                            {
                                intersectionPoints.Add(perpPoints[0]);
                            }
                        }
                    }
                    
                    foreach (var (endPoint1, endPoint2, poly1, poly2) in closeEndpoints)
                    {
                        // Both endpoints of a nearby pair must sit on the other line within 0.1,
                        // measured along the line perpendicular to each endpoint.
                        bool perpendicular1 = CheckPerpendicularIntersection(endPoint1, poly1, poly2, 0.1);
                        bool perpendicular2 = CheckPerpendicularIntersection(endPoint2, poly2, poly1, 0.1);
                        
                        if (perpendicular1 && perpendicular2)
                        {
                            if (!intersectionPoints.Any(p => p.GetDistanceTo(endPoint1) <= DocumentManager.GlobalEqualPointTolerance))
                                intersectionPoints.Add(endPoint1);
                            if (!intersectionPoints.Any(p => p.GetDistanceTo(endPoint2) <= DocumentManager.GlobalEqualPointTolerance))
                                intersectionPoints.Add(endPoint2);
                        }
                    }
                    
                    // Check if we still have intersection points
                    if (intersectionPoints.Count >= 2)
                    {
                        // Validate that we have sufficient overlap with parallel vectors
                        bool hasValidOverlap = ValidateOverlapWithParallelVector(intersectionPoints, flatPl1, flatPl2, tolerance);
                        if (!hasValidOverlap)
                        {
                            intersectionPoints.Clear();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug("\n[ERROR] Error in plane-curve intersection: " + ex.Message);
                GradingFeatureLinesLogger.Debug("\n[ERROR] Stack trace: " + ex.StackTrace);
            }
            
            // Determine overlap type based on intersection points
                overlapType = DetermineOverlapTypeFromIntersectionPoints(intersectionPoints, pl1, pl2, tolerance);
                
                // Create the overlap polyline before returning
                Polyline resultPolyline = null;
                try
                {
                    // A polyline is built only from two or more points. The vertices follow
                    // insertion order, not their order along the curves.
                    if (intersectionPoints.Count >= 2)
                    {
                        resultPolyline = new Polyline();
                        int i = 0;
                        foreach (var pt in intersectionPoints)
                        {
                            resultPolyline.AddVertexAt(i++, pt, 0.0, 0.0, 0.0);
                        }
                    }
                    var result = new OverlapDetectionResult(resultPolyline, overlapType, OverlapGeometryType.Unknown);
                    return result;
                }
                catch
                {
                    // Clean up if creation fails
                    if (resultPolyline != null)
                    {
                        try { resultPolyline.Dispose(); } catch { }
                    }
                    // The half-built polyline is disposed, then the exception is rethrown to
                    // GetOverlappingPolyline, which logs it and returns null.
                    throw;
                }
        }

        /// <summary>
        /// Determines overlap type from intersection points
        /// </summary>
        private static OverlapErrorType DetermineOverlapTypeFromIntersectionPoints(List<Point2d> intersectionPoints, Polyline pl1, Polyline pl2, double tolerance)
        {
            try
            {
                if (intersectionPoints.Count < 2)
                {
                    return OverlapErrorType.GeomtricalError;
                }
                
                // Distance between the first and last intersection points
                double maxDistance = 0;
                
                if (intersectionPoints.Count >= 2)
                {
                    // Just check the first and last points for efficiency
                    maxDistance = intersectionPoints[0].GetDistanceTo(intersectionPoints[intersectionPoints.Count - 1]);
                }
                
                var pl1Length = pl1.Length;
                var pl2Length = pl2.Length;
                var minPolyLength = Math.Min(pl1Length, pl2Length);
                var maxPolyLength = Math.Max(pl1Length, pl2Length);
                
                // If maxDistance is very small compared to polyline lengths, it might be noise
                if (maxDistance / minPolyLength < 0.1 && maxDistance < tolerance * 100)
                {
                    return OverlapErrorType.GeomtricalError;
                }
                
                // Check for fully enclosed overlap
                if (Math.Abs(maxDistance - minPolyLength) <= tolerance * 10)
                {
                    return OverlapErrorType.FullyEnclosed;
                }
                
                // Check if polyline endpoints are actually on the polylines (not just intersection points)
                bool pl1EndpointsOnPolyline = false;
                bool pl2EndpointsOnPolyline = false;
                
                if (intersectionPoints.Count >= 2)
                {
                    var point1 = intersectionPoints[0];
                    var point2 = intersectionPoints[intersectionPoints.Count - 1];
                    
                    // Check if the overlap endpoints are actually on the polyline boundaries
                    bool point1OnPl1Endpoint = point1.GetDistanceTo(new Point2d(pl1.StartPoint.X, pl1.StartPoint.Y)) <= tolerance;
                    bool point1OnPl2Endpoint = point1.GetDistanceTo(new Point2d(pl2.StartPoint.X, pl2.StartPoint.Y)) <= tolerance;
                    pl1EndpointsOnPolyline = point1OnPl1Endpoint && point1OnPl2Endpoint;
                    
                    bool point2OnPl1Endpoint = point2.GetDistanceTo(new Point2d(pl1.EndPoint.X, pl1.EndPoint.Y)) <= tolerance;
                    bool point2OnPl2Endpoint = point2.GetDistanceTo(new Point2d(pl2.EndPoint.X, pl2.EndPoint.Y)) <= tolerance;
                    pl2EndpointsOnPolyline = point2OnPl1Endpoint && point2OnPl2Endpoint;
                }
                
                // If either overlap endpoint is a shared endpoint, this is a geometrical stitch
                if (pl1EndpointsOnPolyline || pl2EndpointsOnPolyline)
                {
                    return OverlapErrorType.GeomtricalError;
                }
                
                // Default to partial overlap for valid overlaps
                return OverlapErrorType.PartialOverlap;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error determining overlap type from intersection points: {ex.Message}");
                return OverlapErrorType.GeomtricalError;
            }
        }

        /// <summary>
        /// Validates overlap by checking if vector from intersection points is parallel to any curve vector
        /// </summary>
        private static bool ValidateOverlapWithParallelVector(List<Point2d> intersectionPoints, Polyline poly1, Polyline poly2, double tolerance = 0.15)
        {
            try
            {
                if (intersectionPoints.Count < 2)
                {
                    return false;
                }
                
                // Use the first two intersection points
                var point1 = intersectionPoints[0];
                // Only the first two points set the direction, even when there are more points.
                var point2 = intersectionPoints[1];
                
                if (point1.GetDistanceTo(point2) <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false; // degenerate vector, no parallel ray to speak of
                }
                
                // Create vector from point1 to point2
                var overlapVector = new Vector2d(point2.X - point1.X, point2.Y - point1.Y);
                if (overlapVector.Length < DocumentManager.GlobalEqualPointTolerance)
                {
                    return false; // degenerate vector, GetNormal would throw
                }
                // The vector is normalized here, after the length check, because a zero vector
                // cannot be normalized.
                overlapVector = overlapVector.GetNormal();
                
                // Check if this overlap vector is parallel to any curve vector in either polyline
                bool isVectorParallelToPoly1 = IsVectorParallelToPolyline(overlapVector, poly1, tolerance);
                bool isVectorParallelToPoly2 = IsVectorParallelToPolyline(overlapVector, poly2, tolerance);
                
                // Valid overlap if vector is parallel to at least one polyline
                return isVectorParallelToPoly1 || isVectorParallelToPoly2;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in parallel vector validation: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks if a vector is parallel to any curve vector in the polyline
        /// </summary>
        private static bool IsVectorParallelToPolyline(Vector2d vector, Polyline polyline, double tolerance)
        {
            try
            {
                // Iterate through each segment of the polyline
                for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
                {
                    var startPoint = polyline.GetPoint2dAt(i);
                    var endPoint = polyline.GetPoint2dAt(i + 1);
                    
                    // Get the direction vector of this segment
                    var segmentVector = new Vector2d(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y);
                    // Segments shorter than the tolerance are skipped, so their noisy directions
                    // cannot count as parallel.
                    if (segmentVector.Length < tolerance) continue; // Skip very short segments
                    
                    // Normalize the segment vector
                    segmentVector = segmentVector.GetNormal();
                    
                    // Check if vectors are parallel (dot product should be close to 1 or -1)
                    var dotProduct = vector.DotProduct(segmentVector);
                    // |dot| must be at least 0.85, because the check is |dot| - 1 ≤ 0.15. That
                    // allows about 31.8 degrees either way. The 0.15 is fixed and does not depend
                    // on the tolerance argument.
                    var angleDifference = Math.Abs(Math.Abs(dotProduct) - 1.0);
                    
                    if (angleDifference <= 0.15)
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error checking vector parallelism: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Polyline-only version of tangent/distance validation to avoid conversion/disposal hazards for converted copies.
        /// </summary>
        /// <param name="overlap">Overlap polyline</param>
        /// <param name="polyA">Original polyline A</param>
        /// <param name="polyB">Original polyline B</param>
        /// <param name="maxDistanceFeet">Max allowed distance (feet)</param>
        /// <returns>True if the overlap median lies near both original polylines and is tangent to both</returns>
        private static bool ValidateMedianTangentAndDistanceUsingPolylines(Polyline overlap, Polyline polyA, Polyline polyB, double maxDistanceFeet = 1.0, double parallelDotTolerance = 0.9)
        {
            try
            {
                if (overlap == null || polyA == null || polyB == null)
                {
                    return false;
                }
                
                // Get overlap length using polyline properties (with fallback)
                double overlapLength = 0;
                double simpleDistance = 0;
                try
                {
                    overlapLength = overlap.Length;
                    simpleDistance = overlap.StartPoint.DistanceTo(overlap.EndPoint);
                }
                catch
                {
                    // Fallback: calculate length from all vertices
                    overlapLength = 0;
                    for (int i = 0; i < overlap.NumberOfVertices - 1; i++)
                    {
                        overlapLength += overlap.GetPoint3dAt(i).DistanceTo(overlap.GetPoint3dAt(i + 1));
                    }
                }

                // An overlap is rejected only when both its path length and its endpoint distance
                // are negligible. If Length throws, simpleDistance stays 0, so the rejection
                // depends on the vertex sum alone.
                if (overlapLength <= DocumentManager.GlobalEqualPointTolerance && simpleDistance <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false;
                }

                // Calculate median point distance
                double medianDistance = overlapLength * 0.5;
                // GetPointAtDist measures from the polyline's start, so half the length gives the
                // midpoint of the path.
                var medianPoint = overlap.GetPointAtDist(medianDistance);

                // Get the tangent vector of the overlap at the median point using GetFirstDerivative
                var overlapTangent = SafeGetTangentAtPoint(overlap, medianPoint);
                if (overlapTangent.Length <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false;
                }
                overlapTangent = overlapTangent.GetNormal();

                // Check tangency and distance to original polyline A
                var closestPointOnA = GetClosestPointAndTangentOnPolyline(polyA, medianPoint);
                var closestPointA = closestPointOnA.Point;
                var distanceA = closestPointOnA.Distance;
                var tangentA = closestPointOnA.Tangent;
                
                if (distanceA > maxDistanceFeet)
                {
                    return false;
                }
                
                if (tangentA.Length <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false;
                }
                
                // Check tangency to original polyline B
                var closestPointOnB = GetClosestPointAndTangentOnPolyline(polyB, medianPoint);
                var closestPointB = closestPointOnB.Point;
                var distanceB = closestPointOnB.Distance;
                var tangentB = closestPointOnB.Tangent;
                
                if (distanceB > maxDistanceFeet)
                {
                    return false;
                }
                
                if (tangentB.Length <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false;
                }
                
                // Calculate dot products between the overlap tangent and each original polyline tangent
                double dotProductA = Math.Abs(overlapTangent.DotProduct(tangentA.GetNormal()));
                double dotProductB = Math.Abs(overlapTangent.DotProduct(tangentB.GetNormal()));

                // BOTH polylines must be parallel (not just one) - exclude shared partial edges
                // parallelDotTolerance is adjustable (default 0.9)
                bool isTangentToA = dotProductA >= parallelDotTolerance;
                bool isTangentToB = dotProductB >= parallelDotTolerance;

                return isTangentToA && isTangentToB;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in ValidateMedianTangentAndDistanceUsingPolylines: {ex.Message}");
                return false;
            }
        }

        private static Vector3d SafeGetTangentAtPoint(Polyline pline, Point3d point)
        {
            try
            {
                var tangent = pline.GetFirstDerivative(point);
                if (tangent.Length > DocumentManager.GlobalEqualPointTolerance)
                {
                    return tangent;
                }
            }
            catch { }

            // Fallback: approximate tangent using direction between nearby vertices
            int closestIndex = 0;
            double minDist = double.MaxValue;
            for (int i = 0; i < pline.NumberOfVertices; i++)
            {
                var v = pline.GetPoint3dAt(i);
                double d = v.DistanceTo(point);
                if (d < minDist)
                {
                    minDist = d;
                    closestIndex = i;
                }
            }

            int nextIdx = Math.Min(closestIndex + 1, pline.NumberOfVertices - 1);
            int prevIdx = Math.Max(closestIndex - 1, 0);
            var dir = pline.GetPoint3dAt(nextIdx) - pline.GetPoint3dAt(prevIdx);
            return new Vector3d(dir.X, dir.Y, dir.Z);
        }

        private static (Point3d Point, double Distance, Vector3d Tangent) GetClosestPointAndTangentOnPolyline(Polyline pline, Point3d point)
        {
            // Project onto each straight segment directly instead of using
            // GetClosestPointTo / GetPointAtDist on the polyline
            var closestVertex = pline.GetPoint3dAt(0);
            double minDist = double.MaxValue;
            var closestTangent = new Vector3d(0, 0, 0);
            
            for (int i = 0; i < pline.NumberOfVertices - 1; i++)
            {
                var v1 = pline.GetPoint3dAt(i);
                var v2 = pline.GetPoint3dAt(i + 1);
                
                // An arc span is measured to its arc, where the tangent is square to the radius,
                // not to its chord.
                double bulge = pline.GetBulgeAt(i);
                if (bulge != 0)
                {
                    var arc = new CircularArc2d(new Point2d(v1.X, v1.Y), new Point2d(v2.X, v2.Y), bulge, false);
                    var onArc = arc.GetClosestPointTo(new Point2d(point.X, point.Y)).Point;
                    var arcPoint = new Point3d(onArc.X, onArc.Y, v1.Z);
                    double arcDistance = arcPoint.DistanceTo(point);
                    if (arcDistance < minDist)
                    {
                        minDist = arcDistance;
                        closestVertex = arcPoint;
                        closestTangent = new Vector3d(arc.Center.Y - onArc.Y, onArc.X - arc.Center.X, 0);
                    }
                    continue;
                }
                
                // Calculate distance to segment
                var segment = new LineSegment3d(v1, v2);
                var closestOnSegment = segment.GetClosestPointTo(point);
                
                // Check if point is within segment bounds
                Point3d validClosest = IsPointBetweenSegmentEndpoints(v1, v2, closestOnSegment.Point) ?
                    closestOnSegment.Point :
                    (point.DistanceTo(v1) < point.DistanceTo(v2) ? v1 : v2);
                
                double dist = validClosest.DistanceTo(point);
                
                if (dist < minDist)
                {
                    minDist = dist;
                    closestVertex = validClosest;
                    var segmentDir = v2 - v1;
                    closestTangent = new Vector3d(segmentDir.X, segmentDir.Y, segmentDir.Z);
                }
            }
            
            return (closestVertex, minDist, closestTangent);
        }

        private static bool IsPointBetweenSegmentEndpoints(Point3d start, Point3d end, Point3d point)
        {
            try
            {
                var segmentVector = end - start;
                double segmentLength = segmentVector.Length;
                if (segmentLength <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false;
                }

                var pointVector = point - start;
                double t = (pointVector.DotProduct(segmentVector)) / (segmentLength * segmentLength);
                // t is the position along the segment, from 0 to 1. The slack is the point
                // tolerance itself, not a distance, so it is relative to the segment length.
                return t >= -DocumentManager.GlobalEqualPointTolerance && t <= 1.0 + DocumentManager.GlobalEqualPointTolerance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The default 0.984807753012208 is cos 10°, so the overlap's tangent at its midpoint must
        /// lie within 10 degrees of both source curves. Absolute values make opposite-running
        /// curves count as parallel.
        /// </summary>
        private static bool ValidateMedianTangentAndDistance(Curve overlap, Curve curveA, Curve curveB, double maxDistanceFeet = 1.0, double parallelDotTolerance = 0.984807753012208)
        {
            if (overlap == null || curveA == null || curveB == null)
            {
                return false;
            }

            try
            {
                // Calculate overlap length and median point
                double overlapLength = Math.Abs(overlap.GetDistanceAtParameter(overlap.EndParam) - overlap.GetDistanceAtParameter(overlap.StartParam));
                if (overlapLength <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false;
                }
                
                // The median is measured from the smaller end distance, so it lies halfway along
                // the overlap curve whatever the value of its start parameter.
                double medianDistance = Math.Min(overlap.GetDistanceAtParameter(overlap.StartParam), overlap.GetDistanceAtParameter(overlap.EndParam)) + overlapLength * 0.5;
                var medianPoint = overlap.GetPointAtDist(medianDistance);
                
                // Get the tangent vector of the overlap at the median point
                var overlapTangent = overlap.GetFirstDerivative(medianPoint);
                if (overlapTangent.Length <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false;
                }
                overlapTangent = overlapTangent.GetNormal();
                
                // Check tangency and distance to curveA
                var closestPointA = curveA.GetClosestPointTo(medianPoint, false);
                // The midpoint must lie within maxDistanceFeet of each source curve. Callers pass
                // 0.001.
                if (closestPointA.DistanceTo(medianPoint) > maxDistanceFeet)
                {
                    return false; // Median point is too far from curveA
                }
                var tangentA = curveA.GetFirstDerivative(closestPointA);
                if (tangentA.Length <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false; // Invalid tangent
                }
                double dotProductA = Math.Abs(overlapTangent.DotProduct(tangentA.GetNormal()));
                
                // Check tangency and distance to curveB
                var closestPointB = curveB.GetClosestPointTo(medianPoint, false);
                if (closestPointB.DistanceTo(medianPoint) > maxDistanceFeet)
                {
                    return false; // Median point is too far from curveB
                }
                var tangentB = curveB.GetFirstDerivative(closestPointB);
                if (tangentB.Length <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return false; // Invalid tangent
                }
                double dotProductB = Math.Abs(overlapTangent.DotProduct(tangentB.GetNormal()));
                
                // BOTH curves must be parallel (not just one)
                // parallelDotTolerance is adjustable (default 0.984807753012208)
                var isTangentToA = dotProductA >= parallelDotTolerance;
                var isTangentToB = dotProductB >= parallelDotTolerance;
                var bothParallel = isTangentToA && isTangentToB;
                
                return bothParallel;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in ValidateMedianTangentAndDistance: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Flattens a polyline to 2D by dropping the vertex Z coordinates
        /// </summary>
        private static Polyline FlattenPolylineTo2D(Polyline pline)
        {
            var stopwatch = Stopwatch.GetTimestamp();
            FlattenCalls++;

            var flattened = new Polyline();
            // Copy vertices while preserving bulge values for arcs
            for (int i = 0; i < pline.NumberOfVertices; i++)
            {
                var p3d = pline.GetPoint3dAt(i);
                var p2d = new Point2d(p3d.X, p3d.Y);
                
                // Preserve bulge values - they're essential for arc curves
                double bulge = pline.GetBulgeAt(i);
                // The bulge is copied for every vertex, so arc segments keep their curvature after
                // flattening.
                flattened.AddVertexAt(i, p2d, bulge, 0.0, 0.0);
            }
            
            
            flattened.Closed = pline.Closed;
            FlattenTicks += Stopwatch.GetTimestamp() - stopwatch;
            return flattened;
        }

        /// <summary>
        /// Finds endpoints from different polylines that are within a close threshold
        /// </summary>
        private static List<(Point2d endPoint1, Point2d endPoint2, Polyline poly1, Polyline poly2)> FindCloseEndpoints(Polyline pl1, Polyline pl2, double threshold = 1.5)
        {
            var closeEndpoints = new List<(Point2d, Point2d, Polyline, Polyline)>();
            
            // Get endpoints of both polylines
            var pl1Endpoints = GetPolylineEndpoints(pl1);
            var pl2Endpoints = GetPolylineEndpoints(pl2);
            
            // Check all combinations of endpoints
            foreach (var endPoint1 in pl1Endpoints)
            {
                foreach (var endPoint2 in pl2Endpoints)
                {
                    var distance = endPoint1.GetDistanceTo(endPoint2);
                    // The distance test is strict. On a closed polyline only the first vertex
                    // counts as an endpoint.
                    if (distance < threshold)
                    {
                        closeEndpoints.Add((endPoint1, endPoint2, pl1, pl2));
                    }
                }
            }
            
            return closeEndpoints;
        }

        /// <summary>
        /// Gets the first and (for open polylines) last vertex of a polyline
        /// </summary>
        private static List<Point2d> GetPolylineEndpoints(Polyline pline)
        {
            var endpoints = new List<Point2d>();
            
            if (pline.NumberOfVertices > 0)
            {
                // Add first vertex
                endpoints.Add(pline.GetPoint2dAt(0));
                
                // Add last vertex (if different from first)
                if (!pline.Closed && pline.NumberOfVertices > 1)
                {
                    endpoints.Add(pline.GetPoint2dAt(pline.NumberOfVertices - 1));
                }
            }
            
            return endpoints;
        }

        /// <summary>
        /// Checks if an endpoint lies perpendicular to another polyline, indicating a potential corner overlap
        /// </summary>
        private static bool CheckPerpendicularIntersection(Point2d endpoint, Polyline sourcePoly, Polyline targetPoly, double threshold)
        {
            try
            {
                // Find which segment of the source polyline contains this endpoint
                var sourceSegmentIndex = FindSegmentContainingEndpoint(sourcePoly, endpoint);
                if (sourceSegmentIndex == -1) return false;
                // An end on an arc span is left to the arc overlaps of GetColinearOverlap: the
                // points found here are joined by a straight line.
                if (sourcePoly.GetBulgeAt(sourceSegmentIndex) != 0) return false;
                
                // Get the tangent vector at the endpoint
                var tangent = GetTangentAtEndpoint(sourcePoly, endpoint, sourceSegmentIndex);
                
                // Create a perpendicular line segment from the endpoint
                var perpendicular = new Vector2d(-tangent.Y, tangent.X); // Rotate 90 degrees
                // The test line runs 10 units to each side of the endpoint, perpendicular to the
                // source's end segment. Neither it nor the target is extended, so a target that
                // only points at the endpoint, ending short of it, is not hit.
                var perpStart = endpoint - perpendicular * 10.0; // 10 feet in each direction
                var perpEnd = endpoint + perpendicular * 10.0;
                
                // Create a temporary 2D polyline for the perpendicular line
                using (var perpendicularLine = new Polyline())
                {
                    perpendicularLine.AddVertexAt(0, perpStart, 0.0, 0.0, 0.0);
                    perpendicularLine.AddVertexAt(1, perpEnd, 0.0, 0.0, 0.0);
                    
                    var intersectionPoints = new Point3dCollection();
                    
                    // Both are polylines, so use explicit Polyline-to-Polyline intersection
                    perpendicularLine.IntersectWith(targetPoly, Intersect.OnBothOperands, intersectionPoints, IntPtr.Zero, IntPtr.Zero);
                    
                    // Check if any intersection is close to our endpoint
                    foreach (Point3d point in intersectionPoints)
                    {
                        var point2d = new Point2d(point.X, point.Y);
                        // A hit counts only if it lies within the threshold of the endpoint,
                        // meaning the target passes through this point.
                        if (endpoint.GetDistanceTo(point2d) <= threshold)
                        {
                            return true;
                        }
                    }
                }
                
                return false;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in perpendicular intersection check: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Finds which segment of a polyline contains the given endpoint
        /// </summary>
        private static int FindSegmentContainingEndpoint(Polyline pline, Point2d endpoint)
        {
            // Only exact endpoint matches at 1e-6 are accepted. Any other point returns -1, and
            // the perpendicular test then fails.
            double tolerance = 1e-6;
            
            // Check first vertex
            if (pline.GetPoint2dAt(0).GetDistanceTo(endpoint) <= tolerance)
            {
                return 0; // First segment
            }
            
            // Check last vertex
            if (!pline.Closed && pline.NumberOfVertices > 1)
            {
                if (pline.GetPoint2dAt(pline.NumberOfVertices - 1).GetDistanceTo(endpoint) <= tolerance)
                {
                    // For the last vertex, the previous vertex sits at this index, so the tangent
                    // runs from it into the endpoint.
                    return pline.NumberOfVertices - 2; // Last valid segment index
                }
            }
            
            return -1;
        }

        /// <summary>
        /// Gets the tangent vector at an endpoint of a polyline segment
        /// </summary>
        private static Vector2d GetTangentAtEndpoint(Polyline pline, Point2d endpoint, int segmentIndex)
        {
            // Segment 0 is also the last segment of a two-vertex polyline, so the first endpoint
            // is told by its position, within the tolerance FindSegmentContainingEndpoint uses.
            if (segmentIndex == 0 && pline.GetPoint2dAt(0).GetDistanceTo(endpoint) <= 1e-6)
            {
                // First endpoint - use direction from the endpoint to the second vertex
                var secondVertex = pline.GetPoint2dAt(1);
                var tangent = new Vector2d(secondVertex.X - endpoint.X, secondVertex.Y - endpoint.Y);
                tangent = tangent.GetNormal();
                return tangent;
            }
            else
            {
                // Second endpoint - use direction from previous vertex to last vertex
                var prevVertex = pline.GetPoint2dAt(segmentIndex);
                var lastVertex = endpoint;
                var tangent = new Vector2d(lastVertex.X - prevVertex.X, lastVertex.Y - prevVertex.Y);
                tangent = tangent.GetNormal();
                return tangent;
            }
        }

        /// <summary>
        /// Finds collinear line overlaps and arc overlaps between two polylines
        /// and joins them into one overlap polyline
        /// </summary>
        private static OverlapDetectionResult GetColinearOverlap(Polyline pl1, Polyline pl2)
        {
            var overlapPolyline = new Polyline();
            int vertexIndex = 0;
            bool hasLineOverlaps = false;
            bool hasArcOverlaps = false;
            // The coincidence value is at least 0.001. Segment A's bounds are grown by that amount
            // before the bounding-box test.
            double coincidence = Math.Max(OverlapCoincidenceTolerance, DocumentManager.GlobalEqualPointTolerance);
            List<Curve> arcOverlaps = null;

            try
            {
                var points1 = new Point2d[pl1.NumberOfVertices];
                for (int i = 0; i < pl1.NumberOfVertices; i++)
                {
                    points1[i] = pl1.GetPoint2dAt(i);
                }

                var points2 = new Point2d[pl2.NumberOfVertices];
                for (int i = 0; i < pl2.NumberOfVertices; i++)
                {
                    points2[i] = pl2.GetPoint2dAt(i);
                }

                // Compare every straight segment pair whose bounds touch. Arc spans (a non-zero
                // bulge) are left to the arc overlaps below, so that their chords are not taken
                // for lines.
                for (int i = 0; i < points1.Length - 1; i++)
                {
                    if (pl1.GetBulgeAt(i) != 0) continue;
                    var startA = points1[i];
                    var endA = points1[i + 1];
                    double minXA = Math.Min(startA.X, endA.X) - coincidence;
                    double maxXA = Math.Max(startA.X, endA.X) + coincidence;
                    double minYA = Math.Min(startA.Y, endA.Y) - coincidence;
                    double maxYA = Math.Max(startA.Y, endA.Y) + coincidence;

                    for (int j = 0; j < points2.Length - 1; j++)
                    {
                        if (pl2.GetBulgeAt(j) != 0) continue;
                        var startB = points2[j];
                        var endB = points2[j + 1];
                        double minXB = Math.Min(startB.X, endB.X);
                        double maxXB = Math.Max(startB.X, endB.X);
                        double minYB = Math.Min(startB.Y, endB.Y);
                        double maxYB = Math.Max(startB.Y, endB.Y);

                        // Only segment pairs whose padded boxes touch go on to the collinearity
                        // test.
                        if (!(maxXB < minXA) && !(minXB > maxXA) && !(maxYB < minYA) && !(minYB > maxYA))
                        {
                            LineSegment2d segmentA = null;
                            LineSegment2d segmentB = null;
                            try
                            {
                                segmentA = new LineSegment2d(startA, endA);
                                segmentB = new LineSegment2d(startB, endB);
                                if (AreColinear(segmentA, segmentB, coincidence))
                                {
                                    var segmentOverlap = GetLineSegmentOverlapWithEndpointAnalysis(segmentA, segmentB, coincidence);
                                    if (segmentOverlap != null)
                                    {
                                        // Each overlapping segment adds a start and an end vertex,
                                        // in the order the pairs are scanned. Separate stretches
                                        // are joined into one polyline without any sorting.
                                        overlapPolyline.AddVertexAt(vertexIndex++, segmentOverlap.StartPoint, 0.0, 0.0, 0.0);
                                        overlapPolyline.AddVertexAt(vertexIndex++, segmentOverlap.EndPoint, 0.0, 0.0, 0.0);
                                        hasLineOverlaps = true;
                                        try { segmentOverlap.Dispose(); } catch { }
                                    }
                                }
                            }
                            finally
                            {
                                try { segmentA?.Dispose(); } catch { }
                                try { segmentB?.Dispose(); } catch { }
                            }
                        }
                    }
                }

                // Add arc overlaps
                arcOverlaps = FindAllArcOverlaps(pl1, pl2, coincidence);
                foreach (var arcOverlap in arcOverlaps)
                {
                    // Arc results are added to the same polyline, and their bulges are kept so the
                    // overlap follows the arc.
                    if (arcOverlap is Polyline arcPolyline)
                    {
                        for (int k = 0; k < arcPolyline.NumberOfVertices; k++)
                        {
                            var vertex = arcPolyline.GetPoint2dAt(k);
                            double bulge = arcPolyline.GetBulgeAt(k);
                            overlapPolyline.AddVertexAt(vertexIndex++, vertex, bulge, 0.0, 0.0);
                            hasArcOverlaps = true;
                        }
                    }
                    else if (arcOverlap is Arc arc)
                    {
                        var arcStart = new Point2d(arc.StartPoint.X, arc.StartPoint.Y);
                        var arcEnd = new Point2d(arc.EndPoint.X, arc.EndPoint.Y);
                        // Bulge is the tangent of a quarter of the included angle. A database arc
                        // runs counter-clockwise from start to end, so the value is positive, and
                        // an arc of more than 180 degrees keeps its long way round. Example: 60
                        // degrees gives tan(15°) = 0.268, and 240 degrees gives tan(60°) = 1.732.
                        double bulge = Math.Tan(arc.TotalAngle / 4);
                        overlapPolyline.AddVertexAt(vertexIndex++, arcStart, bulge, 0.0, 0.0);
                        overlapPolyline.AddVertexAt(vertexIndex++, arcEnd, 0.0, 0.0, 0.0);
                        hasArcOverlaps = true;
                    }
                }

                // Two vertices are needed to make an overlap. Its length is compared with the
                // shorter source, within 10 × coincidence, to set FullyEnclosed.
                if (vertexIndex > 1)
                {
                    double overlapLength = overlapPolyline.Length;
                    double shorterLength = Math.Min(pl1.Length, pl2.Length);
                    var overlapType = OverlapErrorType.PartialOverlap;
                    if (Math.Abs(overlapLength - shorterLength) <= coincidence * 10)
                    {
                        overlapType = OverlapErrorType.FullyEnclosed;
                    }

                    var geometryType = DeterminePolylineGeometryType(pl1, pl2, hasLineOverlaps, hasArcOverlaps);
                    var resultPolyline = overlapPolyline;
                    // Setting the local to null hands the polyline to the result, so the catch
                    // block does not dispose it.
                    overlapPolyline = null;
                    return new OverlapDetectionResult(resultPolyline, overlapType, geometryType);
                }

                if (overlapPolyline != null)
                {
                    try { overlapPolyline.Dispose(); } catch { }
                    overlapPolyline = null;
                }
                return null;
            }
            catch
            {
                if (overlapPolyline != null)
                {
                    try { overlapPolyline.Dispose(); } catch { }
                }
                throw;
            }
            finally
            {
                // The temporary arc curves are always disposed. Their vertices have already been
                // copied into the overlap polyline.
                if (arcOverlaps != null)
                {
                    foreach (var arcOverlap in arcOverlaps)
                    {
                        if (arcOverlap != null)
                        {
                            try { arcOverlap.Dispose(); } catch { }
                        }
                    }
                }
            }
        }

        private static OverlapGeometryType DeterminePolylineGeometryType(Polyline pl1, Polyline pl2, bool hasLineOverlaps, bool hasArcOverlaps)
        {
            bool pl1HasArcs = HasArcSegments(pl1);
            bool pl2HasArcs = HasArcSegments(pl2);
            bool pl1LinesOnly = !pl1HasArcs;
            bool pl2LinesOnly = !pl2HasArcs;

            // The type depends on whether each source polyline has any bulge, not on which stretch
            // actually overlapped.
            if (pl1LinesOnly && pl2LinesOnly)
                return OverlapGeometryType.LineToLine;
            if (pl1LinesOnly && pl2HasArcs)
                return OverlapGeometryType.LineToArc;
            if (pl1HasArcs && pl2LinesOnly)
                return OverlapGeometryType.LineToArc;
            if (pl1HasArcs && pl2HasArcs)
                return OverlapGeometryType.ArcToArc;

            return OverlapGeometryType.Mixed;
        }

        private static bool HasArcSegments(Polyline pline)
        {
            for (int i = 0; i < pline.NumberOfVertices - 1; i++)
            {
                if (pline.GetBulgeAt(i) != 0)
                    return true;
            }
            return false;
        }

        public static OverlapGeometryType DetermineCurveGeometryType(Curve curve1, Curve curve2)
        {
            var type1 = GetCurveType(curve1);
            var type2 = GetCurveType(curve2);

            // Order the pair so each combination is checked once
            if (type1 > type2)
            {
                var swap = type1;
                type1 = type2;
                type2 = swap;
            }

            if (type1 == CurveType.Line && type2 == CurveType.Line)
                return OverlapGeometryType.LineToLine;
            if (type1 == CurveType.Line && type2 == CurveType.Arc)
                return OverlapGeometryType.LineToArc;
            if (type1 == CurveType.Line && type2 == CurveType.Polyline)
                return OverlapGeometryType.LineToPolyline;
            if (type1 == CurveType.Line && type2 == CurveType.Circle)
                return OverlapGeometryType.LineToCircle;
            if (type1 == CurveType.Arc && type2 == CurveType.Arc)
                return OverlapGeometryType.ArcToArc;
            if (type1 == CurveType.Arc && type2 == CurveType.Polyline)
                return OverlapGeometryType.ArcToPolyline;
            if (type1 == CurveType.Arc && type2 == CurveType.Circle)
                return OverlapGeometryType.ArcToCircle;
            if (type1 == CurveType.Polyline && type2 == CurveType.Polyline)
                return OverlapGeometryType.PolylineToPolyline;
            if (type1 == CurveType.Polyline && type2 == CurveType.Circle)
                return OverlapGeometryType.PolylineToCircle;
            if (type1 == CurveType.Circle && type2 == CurveType.Circle)
                return OverlapGeometryType.CircleToCircle;

            return OverlapGeometryType.Mixed;
        }

        private static CurveType GetCurveType(Curve curve)
        {
            if (curve is Line)
                return CurveType.Line;
            if (curve is Arc)
                return CurveType.Arc;
            if (curve is Polyline)
                return CurveType.Polyline;
            if (curve is Circle)
                return CurveType.Circle;

            // Any other curve kind is classified as Line.
            return CurveType.Line;
        }


        /// <summary>
        /// An arc segment of a polyline, detected from a non-zero bulge value
        /// </summary>
        public class ArcSegment
        {
            public CircularArc2d Geometry { get; set; }
            public double StartParam { get; set; }
            public double EndParam { get; set; }
            public Polyline SourcePolyline { get; set; }
            public int SegmentIndex { get; set; }

            public ArcSegment(CircularArc2d geometry, Polyline pline, int index)
            {
                Geometry = geometry;
                SourcePolyline = pline;
                SegmentIndex = index;
                // The segment's parameters are taken from its vertices. A polyline's parameter at
                // vertex i is normally i.
                StartParam = pline.GetParameterAtPoint(pline.GetPoint3dAt(index));
                EndParam = pline.GetParameterAtPoint(pline.GetPoint3dAt(index + 1));
            }
        }

        // Simple comparer for Point2d equality
        private class PointComparer : System.Collections.Generic.IEqualityComparer<Point2d>
        {
            private double _tolerance;

            public PointComparer(double tolerance)
            {
                _tolerance = tolerance;
            }

            public bool Equals(Point2d a, Point2d b)
            {
                return a.GetDistanceTo(b) < _tolerance;
            }

            public int GetHashCode(Point2d obj)
            {
                // A constant hash code makes Distinct compare every point with every other point
                // through Equals. The tolerance equality is not transitive, so the survivors
                // depend on input order.
                return 0; // Force equality comparison for all points
            }
        }

        /// <summary>
        /// Finds all overlapping segments between two polylines containing arcs
        /// </summary>
        /// <param name="pline1">First polyline</param>
        /// <param name="pline2">Second polyline</param>
        /// <param name="tolerance">Coincidence tolerance</param>
        /// <returns>List of overlap curves (arcs and arc-shaped polylines)</returns>
        public static List<Curve> FindAllArcOverlaps(Polyline pline1, Polyline pline2, double tolerance = 0.0001)
        {
            var overlapSegments = new List<Curve>();
            
            // Get arc segments from both polylines
            var arcs1 = GetArcSegmentsFromPolyline(pline1);
            var arcs2 = GetArcSegmentsFromPolyline(pline2);
            
            // Check each pair of arcs for overlaps
            foreach (var arc1 in arcs1)
            {
                foreach (var arc2 in arcs2)
                {
                    var overlaps = GetArcOverlaps(arc1.Geometry, arc2.Geometry, tolerance);
                    overlapSegments.AddRange(overlaps);
                }
            }
            
            return overlapSegments;
        }

        public static List<ArcSegment> GetArcSegmentsFromPolyline(Polyline pline)
        {
            var arcs = new List<ArcSegment>();
            
            for (int i = 0; i < pline.NumberOfVertices - 1; i++)
            {
                double bulge = pline.GetBulgeAt(i);
                if (bulge != 0) // Non-zero bulge indicates an arc segment
                {
                    var startPoint = pline.GetPoint2dAt(i);
                    var endPoint = pline.GetPoint2dAt(i + 1);
                    // A polyline's bulge is tan(sweep / 4), its sign giving the direction (negative:
                    // clockwise), so the constructor's bulge flag is false.
                    var arcGeometry = new CircularArc2d(startPoint, endPoint, bulge, false);
                    
                    arcs.Add(new ArcSegment(arcGeometry, pline, i));
                }
            }
            
            return arcs;
        }

        /// <summary>
        /// Gets all arc overlap segments (identical, partial, or coincident)
        /// </summary>
        public static List<Curve> GetArcOverlaps(
            CircularArc2d arc1, 
            CircularArc2d arc2, 
            double tolerance)
        {
            var overlaps = new List<Curve>();
            
            // First check for identical arcs
            if (ArcsAreIdentical(arc1, arc2, tolerance))
            {
                overlaps.Add(ConvertToDBArc(arc1));
                return overlaps; // No need for further checks
            }
            
            // Get geometric intersections
            var intersections = arc1.IntersectWith(arc2);
            
            // 1. Non-coincident arcs (no intersections)
            if (intersections == null || intersections.Length == 0)
            {
                // Check for tangent overlaps where arcs don't intersect geometrically
                // but might still overlap due to floating-point errors
                overlaps.AddRange(GetPartialArcOverlapsByEndpointCoincidence(arc1, arc2, tolerance));
                return overlaps;
            }
            
            // 2. Tangent arcs (single intersection point): tangency at a point is not an overlap
            if (intersections.Length == 1)
            {
                return overlaps;
            }
            
            // 3. Partially overlapping arcs (multiple intersections)
            overlaps.AddRange(GetPartialArcOverlapsByEndpointCoincidence(arc1, arc2, tolerance));
            return overlaps;
        }

        private static bool ArcsAreIdentical(CircularArc2d arc1, CircularArc2d arc2, double tolerance)
        {
            return arc1.Center.GetDistanceTo(arc2.Center) < tolerance && 
                   Math.Abs(arc1.Radius - arc2.Radius) < tolerance &&
                   arc1.IsClockWise == arc2.IsClockWise &&
                   arc1.StartPoint.GetDistanceTo(arc2.StartPoint) < tolerance &&
                   arc1.EndPoint.GetDistanceTo(arc2.EndPoint) < tolerance;
        }

        private static List<Point2d> GetArcCriticalPoints(
            CircularArc2d arc, 
            Point2d p1, 
            Point2d p2)
        {
            // Get all points that define the overlap boundaries
            var points = new List<Point2d> { 
                arc.StartPoint, 
                arc.EndPoint
            };
            
            // Check if intersection points are actually on the arc
            if (IsPointOnArc(arc, p1, 0.0001)) points.Add(p1);
            if (IsPointOnArc(arc, p2, 0.0001)) points.Add(p2);
            
            // Sort points by angle relative to arc center
            points.Sort((a, b) => {
                double ang1 = GetAngleRelativeToArc(arc, a);
                double ang2 = GetAngleRelativeToArc(arc, b);
                return ang1.CompareTo(ang2);
            });
            
            return points;
        }

        private static List<Tuple<Point2d, Point2d>> FindOverlappingSegments(
            CircularArc2d arc1, 
            CircularArc2d arc2,
            List<Point2d> arc1Points,
            List<Point2d> arc2Points,
            double tolerance)
        {
            var overlaps = new List<Tuple<Point2d, Point2d>>();
            
            // Combine and sort all critical points (with distinct filtering)
            var allPoints = new List<Point2d>();
            allPoints.AddRange(arc1Points);
            allPoints.AddRange(arc2Points);
            allPoints = allPoints
                .Distinct(new PointComparer(tolerance))
                .ToList();
            
            // Sort by angle relative to arc1
            allPoints.Sort((a, b) => {
                double ang1 = GetAngleRelativeToArc(arc1, a);
                double ang2 = GetAngleRelativeToArc(arc1, b);
                return ang1.CompareTo(ang2);
            });
            
            // Check segments between critical points
            for (int i = 0; i < allPoints.Count - 1; i++)
            {
                var start = allPoints[i];
                var end = allPoints[i + 1];
                
                // Check if this segment is overlapping
                var midPoint = GetMidPointOnArc(arc1, start, end);
                if (IsPointOnArc(arc2, midPoint, tolerance))
                {
                    overlaps.Add(new Tuple<Point2d, Point2d>(start, end));
                }
            }
            
            return overlaps;
        }

        private static Point2d GetMidPointOnArc(CircularArc2d arc, Point2d start, Point2d end)
        {
            // Get mid-point by interpolating angles
            double startAngle = GetAngleRelativeToArc(arc, start);
            double endAngle = GetAngleRelativeToArc(arc, end);
            double midAngle = (startAngle + endAngle) / 2.0;
            
            // Calculate the midpoint
            return arc.Center + new Vector2d(
                arc.Radius * Math.Cos(midAngle),
                arc.Radius * Math.Sin(midAngle)
            );
        }

        private static bool IsPointOnArc(
            CircularArc2d arc, 
            Point2d pt, 
            double tolerance = 0.0001)
        {
            // Check distance to center
            if (Math.Abs(pt.GetDistanceTo(arc.Center) - arc.Radius) > tolerance)
                return false;
                
            // Check angular position
            double ptAngle = GetAngleRelativeToArc(arc, pt);
            double startAngle = GetAngleRelativeToArc(arc, arc.StartPoint);
            double endAngle = GetAngleRelativeToArc(arc, arc.EndPoint);
            
            // The angles come from Atan2, in the range -π to π. An arc that crosses the ±π cut
            // has its end and the point unwrapped by a full turn past the start, in the arc's
            // direction. The tolerance here is added to angles in radians.
            if (arc.IsClockWise)
            {
                // For clockwise arcs, we check if the angle is between end and start
                if (endAngle > startAngle) endAngle -= 2 * Math.PI;
                if (ptAngle > startAngle + tolerance) ptAngle -= 2 * Math.PI;
                return ptAngle <= startAngle + tolerance && ptAngle >= endAngle - tolerance;
            }
            else
            {
                // For counter-clockwise arcs, we check if the angle is between start and end
                if (endAngle < startAngle) endAngle += 2 * Math.PI;
                if (ptAngle < startAngle - tolerance) ptAngle += 2 * Math.PI;
                return ptAngle >= startAngle - tolerance && ptAngle <= endAngle + tolerance;
            }
        }

        private static double GetAngleRelativeToArc(CircularArc2d arc, Point2d pt)
        {
            var vec = pt - arc.Center;
            return Math.Atan2(vec.Y, vec.X);
        }

        /// <summary>
        /// Finds partial overlaps between arcs by checking for coincident endpoints
        /// </summary>
        private static List<Curve> GetPartialArcOverlapsByEndpointCoincidence(
            CircularArc2d arc1, 
            CircularArc2d arc2, 
            double tolerance)
        {
            var overlaps = new List<Curve>();
            var overlapPoints = new List<Point2d>();
            
            // Get endpoints of both arcs
            var arc1Points = new Point2d[] { arc1.StartPoint, arc1.EndPoint };
            var arc2Points = new Point2d[] { arc2.StartPoint, arc2.EndPoint };
            
            // Check which endpoints lie on the opposite arc
            foreach (var endpoint in arc1Points)
            {
                if (IsPointOnArc(arc2, endpoint, tolerance))
                {
                    // Also verify that the arcs have the same direction at this point
                    if (AreTangentsParallel(arc1, arc2, endpoint, tolerance))
                    {
                        overlapPoints.Add(endpoint);
                    }
                }
            }
            
            foreach (var endpoint in arc2Points)
            {
                if (IsPointOnArc(arc1, endpoint, tolerance))
                {
                    // Also verify that the arcs have the same direction at this point. An end that
                    // arc1 shares is already in, so an arc run the other way, or one sharing an
                    // end, still gives two points.
                    if (AreTangentsParallel(arc2, arc1, endpoint, tolerance) &&
                        !overlapPoints.Any(p => p.GetDistanceTo(endpoint) <= tolerance))
                    {
                        overlapPoints.Add(endpoint);
                    }
                }
            }
            
            // If we have 2 overlap points, we have a full overlapping region
            if (overlapPoints.Count == 2)
            {
                var p1 = overlapPoints[0];
                var p2 = overlapPoints[1];
                
                // Check if the overlap spans a meaningful distance
                if (p1.GetDistanceTo(p2) > tolerance)
                {
                    // Check if the overlap exists on arc1
                    if (IsPointOnArc(arc1, p1, tolerance) && IsPointOnArc(arc1, p2, tolerance))
                    {
                        // For arc1 overlaps, just add the overlap segment
                        overlaps.Add(CreateArcSegmentCurve(p1, p2, arc1.Center, arc1.Radius));
                    }
                    // Check if the overlap exists on arc2
                    else if (IsPointOnArc(arc2, p1, tolerance) && IsPointOnArc(arc2, p2, tolerance))
                    {
                        // For arc2 overlaps, just add the overlap segment
                        overlaps.Add(CreateArcSegmentCurve(p1, p2, arc2.Center, arc2.Radius));
                    }
                    else
                    {
                        // If we can't determine, default to arc1
                        overlaps.Add(CreateArcSegmentCurve(p1, p2, arc1.Center, arc1.Radius));
                    }
                }
            }
            // If we have 1 overlap point, we have a tangent point but might also have a small overlap
            else if (overlapPoints.Count == 1)
            {
                var p1 = overlapPoints[0];
                var overlapRegion = GetOverlapFromSinglePoint(arc1, arc2, p1, tolerance);
                if (overlapRegion != null)
                {
                    var (start, end) = overlapRegion;
                    if (start.GetDistanceTo(end) > tolerance)
                    {
                        overlaps.Add(CreateArcSegmentCurve(start, end, arc1.Center, arc1.Radius));
                    }
                }
            }
            
            return overlaps;
        }

        private static Tuple<Point2d, Point2d> AnalyzeTangentOverlap(
            CircularArc2d sourceArc,
            CircularArc2d targetArc,
            Point2d coincidingPoint,
            double tolerance)
        {
            // Get the tangent vectors at the coinciding point
            var sourceTangent = GetTangentAtPoint(sourceArc, coincidingPoint);
            var targetTangent = GetTangentAtPoint(targetArc, coincidingPoint);
            
            // Check if the tangents are parallel (considering their direction)
            var dotProduct = sourceTangent.DotProduct(targetTangent);
            
            // If tangents are parallel and in the same direction, we have an overlap
            if (Math.Abs(dotProduct) > 0.9) // Using a threshold close to 1 for parallel vectors
            {
                // Determine the direction of overlap
                bool sameDirection = dotProduct > 0;
                bool oppositeDirection = dotProduct < 0;
                
                // If they're in the same direction, the overlap extends from the tangent point
                if (sameDirection)
                {
                    // Find the point that's slightly along the tangent direction
                    return GetOverlapSegmentInDirection(sourceArc, targetArc, coincidingPoint, sourceTangent, tolerance);
                }
                // If they're in opposite directions, the overlap extends slightly in the opposite direction
                else if (oppositeDirection)
                {
                    return GetOverlapSegmentInDirection(sourceArc, targetArc, coincidingPoint, -sourceTangent, tolerance);
                }
            }
            
            return null;
        }
        
        private static Tuple<Point2d, Point2d> GetOverlapSegmentInDirection(
            CircularArc2d sourceArc,
            CircularArc2d targetArc,
            Point2d coincidingPoint,
            Vector2d direction,
            double tolerance)
        {
            // Walk along the source arc in small steps while the points stay on the target arc,
            // up to a tenth of the larger radius
            double stepDistance = tolerance * 2;
            double maxExtension = Math.Max(sourceArc.Radius, targetArc.Radius) * 0.1;
            
            var currentPoint = coincidingPoint;
            var lastValidPoint = coincidingPoint;
            double travelled = 0;
            
            while (travelled < maxExtension)
            {
                var nextPoint = GetPointAlongArcAtDistance(sourceArc, currentPoint, stepDistance, direction);
                // An unchanged point means the step left the source arc, which ends the walk just
                // as leaving the target arc does.
                if (nextPoint == currentPoint || !IsPointOnArc(targetArc, nextPoint, tolerance))
                {
                    break;
                }
                
                lastValidPoint = nextPoint;
                currentPoint = nextPoint;
                travelled += stepDistance;
            }
            
            // Returns null if not even one step stayed on the target.
            if (lastValidPoint != coincidingPoint)
            {
                return new Tuple<Point2d, Point2d>(coincidingPoint, lastValidPoint);
            }
            
            return null;
        }
        
        private static Vector2d GetTangentAtPoint(CircularArc2d arc, Point2d point)
        {
            // For a circular arc, the tangent is perpendicular to the radius vector
            // times the direction of rotation
            var radiusVector = point - arc.Center;
            
            // Perpendicular vector (tangent to circle at this point)
            var tangent = new Vector2d(-radiusVector.Y, radiusVector.X);
            
            // Normalize the tangent
            tangent = tangent.GetNormal();
            
            // Adjust direction based on arc direction
            if (arc.IsClockWise)
            {
                // Clockwise arcs flip the tangent so that it points in the direction of travel.
                tangent = -tangent; // Reverse direction for clockwise arcs
            }
            
            return tangent;
        }
        
        private static Point2d GetPointAlongArcAtDistance(
            CircularArc2d arc,
            Point2d startPoint,
            double distance,
            Vector2d direction)
        {
            // Calculate how much angle corresponds to the given distance along the arc
            double arcLength = distance;
            double radius = arc.Radius;
            double angleChange = arcLength / radius;
            
            // Get starting angle relative to center
            double startAngle = GetAngleRelativeToArc(arc, startPoint);
            
            // Calculate new angle based on direction
            double newAngle;
            // The step follows the arc's own direction. The direction argument is not used, so
            // both branches of the callers walk the same way.
            if (arc.IsClockWise)
            {
                newAngle = startAngle - angleChange;
            }
            else
            {
                newAngle = startAngle + angleChange;
            }
            
            // Calculate new point position
            var newPoint = arc.Center + new Vector2d(
                radius * Math.Cos(newAngle),
                radius * Math.Sin(newAngle)
            );
            
            // Verify the new point is on the arc
            if (IsPointOnArc(arc, newPoint, distance * 0.1))
            {
                return newPoint;
            }
            else
            {
                // If not on the arc, return the original point
                return startPoint;
            }
        }

        private static LinearEntity2d GetLineSegmentOverlapWithEndpointAnalysis(
            LineSegment2d seg1,
            LineSegment2d seg2,
            double tolerance)
        {
            // First try using the built-in Overlap function with our tolerance
            var overlap = seg1.Overlap(seg2, new Autodesk.AutoCAD.Geometry.Tolerance(tolerance, tolerance));
            
            // If the built-in function found an overlap, return it
            if (overlap != null)
            {
                return overlap;
            }
            
            // If not, perform endpoint analysis for cases where overlap occurs at endpoints
            var overlapSegment = GetLineSegmentOverlapByEndpointCoincidence(seg1, seg2, tolerance);
            return overlapSegment;
        }
        
        private static LineSegment2d GetLineSegmentOverlapByEndpointCoincidence(
            LineSegment2d seg1,
            LineSegment2d seg2,
            double tolerance)
        {
            var overlapPoints = new List<Point2d>();
            
            // Get endpoints of both segments
            var seg1Points = new Point2d[] { seg1.StartPoint, seg1.EndPoint };
            var seg2Points = new Point2d[] { seg2.StartPoint, seg2.EndPoint };
            
            // Check which endpoints lie on the opposite segment
            foreach (var endpoint in seg1Points)
            {
                if (IsPointOnLineSegment(seg2, endpoint, tolerance))
                {
                    // For lines, we need to check if the direction is the same at the intersection
                    if (AreLineTangentsParallel(seg1, seg2, endpoint, tolerance))
                    {
                        overlapPoints.Add(endpoint);
                    }
                }
            }
            
            foreach (var endpoint in seg2Points)
            {
                if (IsPointOnLineSegment(seg1, endpoint, tolerance))
                {
                    // For lines, we need to check if the direction is the same at the intersection
                    if (AreLineTangentsParallel(seg2, seg1, endpoint, tolerance))
                    {
                        overlapPoints.Add(endpoint);
                    }
                }
            }
            
            // If we have 2 overlap points, we have a full overlapping region
            if (overlapPoints.Count == 2)
            {
                var p1 = overlapPoints[0];
                var p2 = overlapPoints[1];
                
                // Check if the overlap spans a meaningful distance
                if (p1.GetDistanceTo(p2) > tolerance)
                {
                    return new LineSegment2d(p1, p2);
                }
            }
            // If we have 1 overlap point, we have a tangent point but might also have a small overlap
            else if (overlapPoints.Count == 1)
            {
                var p1 = overlapPoints[0];
                var overlapRegion = GetLineOverlapFromSinglePoint(seg1, seg2, p1, tolerance);
                if (overlapRegion != null)
                {
                    var (start, end) = overlapRegion;
                    if (start.GetDistanceTo(end) > tolerance)
                    {
                        return new LineSegment2d(start, end);
                    }
                }
            }
            
            return null;
        }

        private static bool IsPointOnLineSegment(LineSegment2d segment, Point2d point, double tolerance)
        {
            // Check if the point is within tolerance distance from the segment
            if (segment.GetDistanceTo(point) <= tolerance)
            {
                // Calculate if the point projects along the segment (not beyond endpoints)
                var segmentVector = segment.EndPoint - segment.StartPoint;
                var pointVector = point - segment.StartPoint;
                
                // Calculate projection factor
                var projection = segmentVector.DotProduct(pointVector);
                var segmentLengthSq = segmentVector.LengthSqrd;
                
                // If segment length is zero, then any point within tolerance is on the segment
                if (segmentLengthSq <= double.Epsilon)
                    return true;
                
                // Calculate normalized projection ratio (0 to 1 if within segment bounds)
                var projectionRatio = projection / segmentLengthSq;
                
                // Calculate tolerance in projection space (scaled by segment length)
                double toleranceInProjectionSpace = tolerance / Math.Sqrt(segmentLengthSq);
                
                // Allow range of -tolerance to 1+tolerance to account for floating point precision
                return projectionRatio >= -toleranceInProjectionSpace && projectionRatio <= 1.0 + toleranceInProjectionSpace;
            }
            
            return false;
        }

        private static bool AreLineTangentsParallel(
            LineSegment2d seg1,
            LineSegment2d seg2,
            Point2d point,
            double tolerance)
        {
            // For lines, the tangent is simply the normalized direction vector
            var direction1 = GetLineTangent(seg1);
            var direction2 = GetLineTangent(seg2);
            
            // Check if directions are parallel (dot product close to 1 or -1)
            var dotProduct = direction1.DotProduct(direction2);
            // The threshold of 0.9 allows about 25.8 degrees either way. The point and tolerance
            // arguments do not affect the result.
            return Math.Abs(dotProduct) > 0.9; // Parallel or anti-parallel
        }
        
        private static Vector2d GetLineTangent(LineSegment2d segment)
        {
            // For a line segment, the tangent is the direction vector
            return (segment.EndPoint - segment.StartPoint).GetNormal();
        }
        
        private static Tuple<Point2d, Point2d> GetLineOverlapFromSinglePoint(
            LineSegment2d seg1,
            LineSegment2d seg2,
            Point2d coincidingPoint,
            double tolerance)
        {
            // Get tangent vectors at the coinciding point (these are line directions)
            var tangent1 = GetLineTangent(seg1);
            var tangent2 = GetLineTangent(seg2);
            
            // Check if the tangents are parallel (considering their direction)
            var dotProduct = tangent1.DotProduct(tangent2);
            
            // If tangents are parallel and in the same direction, we have an overlap
            if (dotProduct > 0.9) // Using a threshold close to 1 for parallel vectors
            {
                return GetLineOverlapSegmentInDirection(seg1, seg2, coincidingPoint, tangent1, tolerance);
            }
            // If they're in opposite directions, check for overlap in the reverse direction
            else if (dotProduct < -0.9)
            {
                return GetLineOverlapSegmentInDirection(seg1, seg2, coincidingPoint, -tangent1, tolerance);
            }
            
            return null;
        }
        
        private static Tuple<Point2d, Point2d> GetLineOverlapSegmentInDirection(
            LineSegment2d seg1,
            LineSegment2d seg2,
            Point2d coincidingPoint,
            Vector2d direction,
            double tolerance)
        {
            // Walk along the direction in small steps while the points stay on seg2,
            // up to a tenth of the longer segment
            double stepDistance = tolerance * 2;
            // The walk is limited to 10% of the longer segment. Example: lengths of 20 and 8 allow
            // at most 2 units.
            double maxExtension = Math.Max(seg1.Length, seg2.Length) * 0.1;
            
            var currentPoint = coincidingPoint;
            var lastValidPoint = coincidingPoint;
            double travelled = 0;
            
            while (travelled < maxExtension)
            {
                var nextPoint = currentPoint + direction * stepDistance;
                if (!IsPointOnLineSegment(seg2, nextPoint, tolerance))
                {
                    break;
                }
                
                lastValidPoint = nextPoint;
                currentPoint = nextPoint;
                travelled += stepDistance;
            }
            
            if (lastValidPoint != coincidingPoint)
            {
                return new Tuple<Point2d, Point2d>(coincidingPoint, lastValidPoint);
            }
            
            return null;
        }

        

        /// <summary>
        /// Checks if the tangents of two arcs at a common point are parallel
        /// </summary>
        /// <param name="arc1">The first arc</param>
        /// <param name="arc2">The second arc</param>
        /// <param name="point">The common point</param>
        /// <param name="tolerance">Tolerance for checking</param>
        /// <returns>True if the tangents are parallel or anti-parallel, false otherwise</returns>
        private static bool AreTangentsParallel(
            CircularArc2d arc1,
            CircularArc2d arc2,
            Point2d point,
            double tolerance)
        {
            // Get the tangent vectors at the common point
            var tangent1 = GetTangentAtPoint(arc1, point);
            var tangent2 = GetTangentAtPoint(arc2, point);
            
            // Check if the tangents are parallel (considering their direction)
            var dotProduct = tangent1.DotProduct(tangent2);
            
            // Tangents are parallel if dot product is close to 1 (same direction) 
            // or -1 (opposite directions), depending on how we define the arcs' orientation
            return Math.Abs(dotProduct) > 0.9; // Using a threshold close to 1 for parallel vectors
        }
        
        private static Tuple<Point2d, Point2d> GetOverlapFromSinglePoint(
            CircularArc2d arc1,
            CircularArc2d arc2,
            Point2d coincidingPoint,
            double tolerance)
        {
            // Get tangent vectors at the coinciding point
            var tangent1 = GetTangentAtPoint(arc1, coincidingPoint);
            var tangent2 = GetTangentAtPoint(arc2, coincidingPoint);
            
            // Check if the tangents are parallel (considering their direction)
            var dotProduct = tangent1.DotProduct(tangent2);
            
            // If tangents are parallel and in the same direction, the overlap extends along the tangent
            if (dotProduct > 0.9) // Using a threshold close to 1 for parallel vectors
            {
                return GetOverlapSegmentInDirection(arc1, arc2, coincidingPoint, tangent1, tolerance);
            }
            // If they're in opposite directions, the overlap extends in the opposite direction
            else if (dotProduct < -0.9)
            {
                return GetOverlapSegmentInDirection(arc1, arc2, coincidingPoint, -tangent1, tolerance);
            }
            
            // If tangents are not parallel, there's no actual overlap, just tangency or crossing
            return null;
        }

        /// <summary>
        /// Creates a valid arc segment curve between two points on an arc
        /// </summary>
        private static Curve CreateArcSegmentCurve(Point2d start, Point2d end, Point2d center, double radius)
        {
            // Calculate the bulge for the arc segment
            var chordLength = start.GetDistanceTo(end);
            // The segment is the minor arc from start to end about the centre, so its bulge is
            // positive (counter-clockwise) when the turn from the start's radius to the end's is,
            // whichever way the source arc runs and whichever point the caller gives first.
            // Example: r = 10 and c = 12 give ±0.333. A chord longer than the diameter makes the
            // square root NaN, and a zero chord divides by zero. Callers pass only points that are
            // more than the tolerance apart.
            var turnsLeft = (start.X - center.X) * (end.Y - center.Y) - (start.Y - center.Y) * (end.X - center.X) > 0;
            var bulge = turnsLeft ?
                (radius - Math.Sqrt(radius * radius - chordLength * chordLength / 4)) * 2 / chordLength :
                (Math.Sqrt(radius * radius - chordLength * chordLength / 4) - radius) * 2 / chordLength;
            
            var track = new Polyline();
            track.AddVertexAt(0, start, bulge, 0.0, 0.0);
            track.AddVertexAt(1, end, 0.0, 0.0, 0.0);
            return track;
        }
        
        /// <summary>
        /// Converts CircularArc2d to DB.Arc
        /// </summary>
        private static Arc ConvertToDBArc(CircularArc2d arc2d)
        {
            // Create Arc edge from overlap arc
            var center3d = new Point3d(arc2d.Center.X, arc2d.Center.Y, 0);
            var normal = Autodesk.AutoCAD.Geometry.Vector3d.ZAxis;
            
            // Calculate start and end angles properly
            double startAngle = Math.Atan2(arc2d.StartPoint.Y - arc2d.Center.Y, arc2d.StartPoint.X - arc2d.Center.X);
            double endAngle = Math.Atan2(arc2d.EndPoint.Y - arc2d.Center.Y, arc2d.EndPoint.X - arc2d.Center.X);
            
            // A database arc runs counter-clockwise from its start angle to its end angle, so a
            // clockwise arc is given with its ends swapped.
            if (arc2d.IsClockWise)
            {
                (startAngle, endAngle) = (endAngle, startAngle);
            }
            
            return new Arc(center3d, normal, arc2d.Radius, startAngle, endAngle);
        }

        private static bool AreColinear(LineSegment2d s1, LineSegment2d s2, double tol)
        {
            var v1 = s1.EndPoint - s1.StartPoint;
            var v2 = s2.EndPoint - s2.StartPoint;
            v1 = v1.GetNormal();
            v2 = v2.GetNormal();
            // The segments count as collinear when their directions are within about 25.8 degrees.
            // The tol argument is not used, and the overlap step afterwards decides whether they
            // coincide.
            return Math.Abs(v1.DotProduct(v2)) >= 0.9;
        }

        private static LineSegment2d GetOverlapSegment(LineSegment2d s1, LineSegment2d s2)
        {
            double x1s = Math.Min(s1.StartPoint.X, s1.EndPoint.X);
            double x1e = Math.Max(s1.StartPoint.X, s1.EndPoint.X);
            double x2s = Math.Min(s2.StartPoint.X, s2.EndPoint.X);
            double x2e = Math.Max(s2.StartPoint.X, s2.EndPoint.X);
            double l = Math.Max(x1s, x2s);
            double r = Math.Min(x1e, x2e);
            if (l >= r)
                return null;
            double ym1 = s1.StartPoint.Y;
            double ym2 = s1.EndPoint.Y;
            double xs1 = s1.StartPoint.X;
            double xs2 = s1.EndPoint.X;
            if (Math.Abs(xs2 - xs1) < 1e-10)
            {
                Point2d ptA = new Point2d(l, ym1);
                Point2d ptB = new Point2d(r, ym1);
                return new LineSegment2d(ptA, ptB);
            }
            // The overlap is clamped in X on both segments, and Y is then read from s1's line at
            // those X values.
            double param1 = (l - xs1) / (xs2 - xs1);
            double param2 = (r - xs1) / (xs2 - xs1);
            double ymL = ym1 + param1 * (ym2 - ym1);
            double ymR = ym1 + param2 * (ym2 - ym1);
            Point2d leftPoint = new Point2d(l, ymL);
            Point2d rightPoint = new Point2d(r, ymR);
            return new LineSegment2d(leftPoint, rightPoint);
        }

        private static OverlapErrorType DetermineOverlapType(
            Curve curveAa, 
            Curve curveBb, 
            Point3d overlapStart, 
            Point3d overlapEnd, 
            double tol)
        {
            try
            {
                // Calculate curve lengths
                double lengthA = curveAa.GetDistanceAtParameter(curveAa.EndParam) - 
                                curveAa.GetDistanceAtParameter(curveAa.StartParam);
                double lengthB = curveBb.GetDistanceAtParameter(curveBb.EndParam) - 
                                curveBb.GetDistanceAtParameter(curveBb.StartParam);
                
                // Calculate overlap length
                double overlapLength = overlapStart.DistanceTo(overlapEnd);
                
                // Check for fully enclosed overlap
                double shorterLength = Math.Min(lengthA, lengthB);
                
                // If overlap length is very close to the length of the shorter curve, it's fully enclosed
                if (Math.Abs(overlapLength - shorterLength) <= tol * 10)
                {
                    return OverlapErrorType.FullyEnclosed;
                }
                
                // Check if overlap endpoints are actually on curves (not just intersection points)
                bool curveAStartOnOverlap = curveAa.StartPoint.DistanceTo(overlapStart) <= tol || 
                                             curveAa.StartPoint.DistanceTo(overlapEnd) <= tol;
                bool curveAEndOnOverlap = curveAa.EndPoint.DistanceTo(overlapStart) <= tol || 
                                           curveAa.EndPoint.DistanceTo(overlapEnd) <= tol;
                bool curveBStartOnOverlap = curveBb.StartPoint.DistanceTo(overlapStart) <= tol || 
                                             curveBb.StartPoint.DistanceTo(overlapEnd) <= tol;
                bool curveBEndOnOverlap = curveBb.EndPoint.DistanceTo(overlapStart) <= tol || 
                                           curveBb.EndPoint.DistanceTo(overlapEnd) <= tol;
                
                // If entire segments are overlapping (from endpoint to endpoint), this is fully enclosed
                if ((curveAStartOnOverlap && curveAEndOnOverlap) || (curveBStartOnOverlap && curveBEndOnOverlap))
                {
                    return OverlapErrorType.FullyEnclosed;
                }
                
                // Apply geometric stitching detection only if it's NOT a fully enclosed overlap
                // Check if overlap is significantly smaller than estimated actual overlap
                if (overlapLength / Math.Min(lengthA, lengthB) < 0.1 && overlapLength < tol * 100)
                {
                    return OverlapErrorType.GeomtricalError;
                }
                
                // Check if overlap endpoints are actually on the curves (not just intersection points)
                bool curveAEndpointsOnOverlap = curveAStartOnOverlap && curveBStartOnOverlap;
                
                bool curveBEndpointsOnOverlap = curveAEndOnOverlap && curveBEndOnOverlap;

  
                // If both overlap endpoints are shared curve endpoints, this is a geometrical stitch
                if (curveAEndpointsOnOverlap || curveBEndpointsOnOverlap)
                {
                    return OverlapErrorType.GeomtricalError;
                }
                
                // Default to partial overlap for valid overlaps
                return OverlapErrorType.PartialOverlap;
            }
            catch (System.Exception)
            {
                return OverlapErrorType.GeomtricalError;
            }
        }

        /// <summary>
        /// True when any endpoint of one polyline coincides with an endpoint of the
        /// other within the tolerance; such pairs only touch and are not reported.
        /// </summary>
        private static bool EndpointsAbut(Polyline polyA, Polyline polyB, double tolerance) {
            if (polyA == null || polyB == null)
                return false;

            try
            {
                var a0 = polyA.StartPoint;
                var a1 = polyA.EndPoint;
                var b0 = polyB.StartPoint;
                var b1 = polyB.EndPoint;
                // All four endpoint pairings are tested, so reversed curves also count as
                // abutting.
                return a0.DistanceTo(b0) <= tolerance || a0.DistanceTo(b1) <= tolerance ||
                       a1.DistanceTo(b0) <= tolerance || a1.DistanceTo(b1) <= tolerance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Simple method to check if two polylines can be joined into one
        /// </summary>
        /// <param name="polyA">First polyline</param>
        /// <param name="polyB">Second polyline</param>
        /// <param name="tolerance">Tolerance for join operation</param>
        /// <returns>True if polylines can be joined, false otherwise</returns>
        public static bool TryJoinPolylines(Polyline polyA, Polyline polyB, double tolerance)
        {
            try
            {
                // Clone the polylines to avoid modifying original curves
                var clonedPolyA = polyA.Clone() as Polyline;
                var clonedPolyB = polyB.Clone() as Polyline;
                
                if (clonedPolyA != null && clonedPolyB != null)
                {
                    try
                    {
                        // Use the generic join helper with clones
                        return Joiner.TryJoinCurves(clonedPolyA, clonedPolyB, tolerance);
                    }
                    finally
                    {
                        // Dispose of the clones after checking
                        clonedPolyA.Dispose();
                        clonedPolyB.Dispose();
                    }
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in polyline join check: {ex.Message}\n");
            }
            
            return false;
        }

        /// <summary>
        /// Simple method to check if two curves (lines, polylines, arcs, circles) can be joined into one
        /// </summary>
        /// <param name="curveA">First curve</param>
        /// <param name="curveB">Second curve</param>
        /// <param name="tolerance">Tolerance for join operation</param>
        /// <returns>True if curves can be joined, false otherwise</returns>
        public static bool TryJoinCurves(Curve curveA, Curve curveB, double tolerance)
        {
            Polyline polyA = null;
            Polyline polyB = null;
            
            try
            {
                // Convert both curves to polylines
                polyA = Converter.ConvertToPolyline(curveA);
                polyB = Converter.ConvertToPolyline(curveB);
                
                if (polyA == null || polyB == null)
                    return false;
                
                // Use polyline join check
                return TryJoinPolylines(polyA, polyB, tolerance);
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in curve join check: {ex.Message}\n");
                return false;
            }
            finally
            {
                // Dispose of the converted polylines
                polyA?.Dispose();
                polyB?.Dispose();
            }
        }

        // ==================== OVERLAP NODE IDENTIFICATION ====================
        
        /// <summary>
        /// Checks if a node is positioned within an overlap segment
        /// </summary>
        /// <param name="node">The node to check</param>
        /// <param name="overlapSegment">The overlap segment to check against</param>
        /// <param name="tolerance">Tolerance for the check</param>
        /// <returns>True if the node is inside the overlap segment</returns>
        public static bool IsNodeInsideOverlap(NodeWrapper node, OverlapSegmentDto overlapSegment, double tolerance = 1e-6)
        {
            if (node == null || overlapSegment == null || overlapSegment.OverlapCurve == null)
                return false;
                
            try
            {
                // Get node position
                var nodePoint = node.OriginalPosition.GetAutocadPoint3d();
                
                // Geometric errors get a more generous tolerance than actual overlaps
                double effectiveTolerance = overlapSegment.OverlapType == OverlapErrorType.GeomtricalError 
                    ? Math.Max(tolerance * 100, 2.0) // More generous for geometric errors
                    : Math.Max(tolerance * 10, 1.0);  // Normal tolerance for actual overlaps (1 foot)
                
                // Check if the node point is exactly on the overlap curve
                var pointOnCurveResult = Checker.IsPointOnCurve(overlapSegment.OverlapCurve, nodePoint, false, effectiveTolerance);
                
                // If point is directly on the curve, return true
                if (pointOnCurveResult != null)
                {
                    return true;
                }
                
                // Additional check: get the closest point on the curve and check distance
                // This catches cases where the curve itself is the overlap but the node isn't in the exact representation
                var closestPoint = overlapSegment.OverlapCurve.GetClosestPointTo(nodePoint, false);
                var distance = nodePoint.DistanceTo(closestPoint);
                
                // If the node is within tolerance of the overlap curve, consider it inside
                if (distance <= effectiveTolerance)
                {
                    return true;
                }
                
                // Check if the node is near any segment of a polyline overlap
                if (overlapSegment.OverlapCurve is Polyline polyline)
                {
                    for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
                    {
                        try
                        {
                            var segment = polyline.GetLineSegment2dAt(i);
                            var nodePoint2d = new Point2d(nodePoint.X, nodePoint.Y);
                            var distanceToSegment = segment.GetDistanceTo(nodePoint2d);
                            
                            if (distanceToSegment <= effectiveTolerance)
                            {
                                return true;
                            }
                        }
                        catch (System.Exception)
                        {
                            // Continue to next segment if this one has issues
                        }
                    }
                }
                
                // Additional check: Also check if node is within overlap start/end bounds (for Line overlaps)
                if (IsNodeBetweenOverlapPoints(nodePoint, overlapSegment, effectiveTolerance))
                {
                    return true;
                }
                
                return false;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError checking if node is inside overlap: {ex.Message}\n");
                return false;
            }
        }
        
        /// <summary>
        /// Checks if a node point is between the overlap start and end points
        /// </summary>
        /// <param name="nodePoint">The node position to check</param>
        /// <param name="overlapSegment">The overlap segment</param>
        /// <param name="tolerance">Tolerance for the check</param>
        /// <returns>True if the node is between the overlap start and end</returns>
        private static bool IsNodeBetweenOverlapPoints(Point3d nodePoint, OverlapSegmentDto overlapSegment, double tolerance)
        {
            try
            {
                if (overlapSegment?.Start.Point == null || overlapSegment?.End.Point == null)
                    return false;
                    
                // Get overlap start and end points
                var overlapStart = overlapSegment.Start.Point.GetAutocadPoint3d();
                var overlapEnd = overlapSegment.End.Point.GetAutocadPoint3d();
                
                // Calculate if the node lies on the line segment between start and end
                var vectorStart = overlapStart - Point3d.Origin;
                var vectorEnd = overlapEnd - Point3d.Origin;
                var vectorNode = nodePoint - Point3d.Origin;
                
                // Calculate the distance from node to the line segment
                var segmentVector = vectorEnd - vectorStart;
                double segmentLength = segmentVector.Length;
                
                // When start and end coincide, as for full circles, the test falls back to the
                // distance from the start point.
                if (segmentLength <= tolerance)
                {
                    // If start and end are very close, check if node is close to the start
                    return overlapStart.DistanceTo(nodePoint) <= tolerance;
                }
                
                // Calculate t parameter for projection of node onto segment
                var nodeVector = vectorNode - vectorStart;
                double t = (nodeVector.DotProduct(segmentVector)) / (segmentLength * segmentLength);
                
                // Check if projection falls within the segment (t between 0 and 1), with the
                // tolerance, a distance, turned into a share of the segment's length
                double slack = tolerance / segmentLength;
                if (t >= -slack && t <= 1.0 + slack)
                {
                    // Calculate the closest point on the segment
                    var closestPoint = overlapStart + segmentVector * t;
                    var distance = nodePoint.DistanceTo(closestPoint);
                    
                    return distance <= tolerance;
                }
                
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Checks if a node is inside any overlap segment of a given edge
        /// </summary>
        /// <param name="node">The node to check</param>
        /// <param name="edge">The edge that may contain overlapping segments</param>
        /// <param name="tolerance">Tolerance for the check</param>
        /// <returns>True if the node is inside any overlap segment</returns>
        public static bool IsNodeInsideAnyOverlap(NodeWrapper node, EdgeWrapperBase edge, double tolerance = 1e-6)
        {
            if (node == null || edge == null || edge.OverlappingSegments == null)
                return false;
                
            // Check against all overlapping segments
            foreach (var overlapSegment in edge.OverlappingSegments)
            {
                if (IsNodeInsideOverlap(node, overlapSegment, tolerance))
                {
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Clears the overlap flags (IsOverlapping, IsMissed) on every node of the given edges
        /// before a new classification pass. Returns the number of nodes cleared.
        /// </summary>
        public static int ClearOverlapFlagsOnNodes(System.Collections.Generic.List<EdgeWrapperBase> edgeWrappers) {
            int cleared = 0;
            if (edgeWrappers == null) return cleared;

            // Nodes shared by several edges are cleared and counted once, because the set keeps
            // out repeats.
            var processed = new System.Collections.Generic.HashSet<NodeWrapper>();
            void ClearNode(NodeWrapper node) {
                if (node == null || !processed.Add(node)) return;
                if (node.IsOverlapping || node.IsMissed) {
                    node.IsOverlapping = false;
                    node.IsMissed = false;
                    cleared++;
                }
            }

            foreach (var edgeWrapper in edgeWrappers) {
                if (edgeWrapper == null) continue;
                ClearNode(edgeWrapper.StartNode);
                ClearNode(edgeWrapper.EndNode);
                if (edgeWrapper.Nodes != null)
                foreach (var node in edgeWrapper.Nodes) ClearNode(node);
            }
            return cleared;
        }

        /// <summary>
        /// Scans through all edge wrappers and their overlap segments to flag nodes that are positioned within those overlaps
        /// </summary>
        /// <param name="edgeWrappers">List of all edge wrappers to process</param>
        /// <param name="tolerance">Tolerance for checking node positions</param>
        /// <returns>A tuple containing the number of nodes successfully flagged and total nodes checked</returns>
        public static (int flaggedCount, int totalNodesChecked) FlagNodesInsideOverlaps(List<EdgeWrapperBase> edgeWrappers, double tolerance = 1e-6, System.Action<string> progressCallback = null)
        {
            try
            {
                if (progressCallback != null) progressCallback("Flagging nodes inside overlaps...");

                // Flags are cleared first so that nodes flagged in an earlier pass are not counted
                // again or left stale.
                ClearOverlapFlagsOnNodes(edgeWrappers);
                int flaggedCount = 0;
                int totalNodesChecked = 0;
                
                // Phase 0: bilateral overlaps → both parents' endpoint nodes.
                int bilateralFlagged = FlagBilateralOverlapNodes(edgeWrappers, tolerance);
                flaggedCount += bilateralFlagged;

                // Phase 1: Flag directly overlapping nodes (endpoints of overlap curves)
                int directlyOverlapping = FlagOverlapNodes(edgeWrappers, tolerance);
                flaggedCount += directlyOverlapping;

                // Phase 2: Flag intermediate vertices within overlap ranges using spatial partitioning
                var flaggedNodes = new System.Collections.Generic.HashSet<NodeWrapper>();
                // Collect partial overlaps that need intermediate node checking. Fully
                // enclosed overlaps must not fan out into intermediate node flags.
                var partialOverlaps = new System.Collections.Generic.List<(EdgeWrapperBase edge, OverlapSegmentDto overlap)>();
                foreach (var edge in edgeWrappers) {
                    if (edge?.OverlappingSegments != null) {
                        foreach (var overlap in edge.OverlappingSegments) {
                            // FullyEnclosed overlaps do not add intermediate node flags, and
                            // phases 0 and 1 skip them as well.
                            if (!IsFullyEnclosedSegment(overlap)) {
                                partialOverlaps.Add((edge, overlap));
                            }
                        }
                    }
                }
                
                // Build spatial index of nodes by coordinates for faster lookup
                var spatialIndex = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<NodeWrapper>>();
                foreach (var edge in edgeWrappers) {
                    if (edge?.Nodes != null) {
                        totalNodesChecked += edge.Nodes.Count;
                        foreach (var node in edge.Nodes) {
                            // flaggedNodes is still empty at this point, so every node goes into
                            // the index. Phase 2 uses it only to avoid checking the same node
                            // twice.
                            if (node == null || flaggedNodes.Contains(node)) continue;
                            var pos = node.OriginalPosition.GetAutocadPoint3d();
                            // Create spatial key based on grid cell (10-foot grid)
                            int gridX = (int)(pos.X / 10.0);
                            int gridY = (int)(pos.Y / 10.0);
                            string key = $"{gridX},{gridY}";
                            
                            if (!spatialIndex.ContainsKey(key))
                                spatialIndex[key] = new System.Collections.Generic.List<NodeWrapper>();
                            spatialIndex[key].Add(node);
                        }
                    }
                }
                
                // Check only nodes that are likely to be within overlap ranges
                foreach (var (edge, overlap) in partialOverlaps) {
                    if (overlap?.OverlapCurve == null) continue;
                    
                    // Get overlap bounding box for spatial filtering
                    try {
                        var extents = overlap.OverlapCurve.GeometricExtents;
                        // The box is widened by one 10-unit cell on each side, so nodes lying
                        // inside the tolerance band just outside the curve's extents are still
                        // checked.
                        int minGridX = (int)(extents.MinPoint.X / 10.0) - 1;
                        int maxGridX = (int)(extents.MaxPoint.X / 10.0) + 1;
                        int minGridY = (int)(extents.MinPoint.Y / 10.0) - 1;
                        int maxGridY = (int)(extents.MaxPoint.Y / 10.0) + 1;
                        
                        // Check nodes in nearby grid cells
                        for (int x = minGridX; x <= maxGridX; x++) {
                            for (int y = minGridY; y <= maxGridY; y++) {
                                string key = $"{x},{y}";
                                if (!spatialIndex.ContainsKey(key)) continue;
                                
                                foreach (var node in spatialIndex[key]) {
                                    if (flaggedNodes.Contains(node)) continue;
                                    if (IsNodeInsideOverlap(node, overlap, tolerance)) {
                                        node.IsOverlapping = true;
                                        node.IsMissed = true;
                                        flaggedCount++;
                                        flaggedNodes.Add(node);
                                    }
                                }
                            }
                        }
                    } catch (System.Exception) {
                        // If spatial filtering fails, fall back to checking all nodes
                        foreach (var cell in spatialIndex) {
                            foreach (var node in cell.Value) {
                                if (flaggedNodes.Contains(node)) continue;
                                if (IsNodeInsideOverlap(node, overlap, tolerance)) {
                                    node.IsOverlapping = true;
                                    node.IsMissed = true;
                                    flaggedCount++;
                                    flaggedNodes.Add(node);
                                }
                            }
                        }
                    }
                }

                // Phase 3: Cross-edge overlap detection - flag nodes on edges that overlap other edges
                int crossEdgeFlagged = FlagCrossEdgeOverlapNodes(edgeWrappers, partialOverlaps, tolerance);
                flaggedCount += crossEdgeFlagged;

                return (flaggedCount, totalNodesChecked);
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError flagging nodes inside overlaps: {ex.Message}\n{ex.StackTrace}");
                GradingFeatureLinesLogger.Instance.LogMessage($"Error flagging nodes inside overlaps: {ex.Message}", LogLevel.Warning);
                return (0, 0);
            }
        }

        /// <summary>
        /// Flags nodes from one edge that lie within an overlap detected on a different edge.
        /// This catches the case where edge A's overlap with edge B has nodes from edge A or B
        /// that aren't directly the overlap endpoints.
        /// </summary>
        private static int FlagCrossEdgeOverlapNodes(
            List<EdgeWrapperBase> edgeWrappers,
            List<(EdgeWrapperBase edge, OverlapSegmentDto overlap)> allOverlaps,
            double tolerance)
        {
            int flagged = 0;
            
            try
            {
                // For each node, check whether it lies within an overlap recorded on another edge
                foreach (var edgeWrapper in edgeWrappers)
                {
                    if (edgeWrapper?.Nodes == null) continue;
                    
                    foreach (var node in edgeWrapper.Nodes)
                    {
                        // Nodes flagged by any earlier phase are skipped. The first matching
                        // overlap on another edge flags a node, then the search for that node
                        // stops.
                        if (node == null || node.IsOverlapping) continue; // Skip already flagged
                        
                        var nodePoint = node.OriginalPosition.GetAutocadPoint3d();
                        
                        // Check against other edges' overlaps
                        foreach (var (otherEdge, overlap) in allOverlaps)
                        {
                            // Skip if this is the same edge (already handled by direct overlap flagging)
                            if (otherEdge == edgeWrapper) continue;
                            
                            if (overlap?.OverlapCurve == null) continue;
                            
                            try
                            {
                                // Get closest point on the overlap curve to this node
                                var closestPoint = overlap.OverlapCurve.GetClosestPointTo(nodePoint, false);
                                var distance = nodePoint.DistanceTo(closestPoint);
                                
                                // Use a more relaxed tolerance for cross-edge checks
                                var relaxedTolerance = overlap.OverlapType == OverlapErrorType.GeomtricalError
                                    ? Math.Max(tolerance * 50, 1.5)
                                    : Math.Max(tolerance * 5, 0.5);
                                
                                if (distance <= relaxedTolerance)
                                {
                                    node.IsOverlapping = true;
                                    node.IsMissed = true;
                                    flagged++;
                                    break; // No need to check other overlaps for this node
                                }
                            }
                            catch (System.Exception)
                            {
                                // Skip if we can't compute distance
                            }
                        }
                    }
                }
                
                return flagged;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in cross-edge overlap detection: {ex.Message}");
                return flagged;
            }
        }

        /// <summary>
        /// Flags the endpoint nodes of both edges involved in each partial overlap
        /// ("wrapping cases"). Each overlap pair is processed once.
        /// </summary>
        /// <param name="edgeWrappers">All edges in the session</param>
        /// <param name="tolerance">Position tolerance for matching</param>
        /// <returns>Count of nodes flagged as overlapping</returns>
        private static int FlagBilateralOverlapNodes(List<EdgeWrapperBase> edgeWrappers, double tolerance)
        {
            int flaggedCount = 0;
            var processedOverlaps = new System.Collections.Generic.HashSet<string>();
            
            try
            {
                // Scan all edges for overlapping segments
                foreach (var edge in edgeWrappers.Where(e => e?.OverlappingSegments != null && e.OverlappingSegments.Count > 0))
                {
                    foreach (var overlap in edge.OverlappingSegments)
                    {
                        if (overlap == null) continue;
                        
                        // The key is built from both handles in ordinal order, so A–B and B–A are
                        // handled once even though the overlap is stored on both edges.
                        string overlapKey = CreateOverlapId(overlap.CurrentCurveHandleId, overlap.TestingCurveHandleId);
                        if (processedOverlaps.Contains(overlapKey)) continue;
                        processedOverlaps.Add(overlapKey);
                        
                        var currentEdge = FindEdgeByHandleId(edgeWrappers, overlap.CurrentCurveHandleId);
                        var testingEdge = FindEdgeByHandleId(edgeWrappers, overlap.TestingCurveHandleId);
                        
                        // Skip fully enclosed overlaps
                        if (!IsFullyEnclosedSegment(overlap) && currentEdge != null && testingEdge != null)
                        {
                            flaggedCount += FlagEdgeNodes(currentEdge, overlap);
                            flaggedCount += FlagEdgeNodes(testingEdge, overlap);
                        }
                    }
                }

                return flaggedCount;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in bilateral overlap node flagging: {ex.Message}");
                return flaggedCount;
            }
        }

        /// <summary>
        /// True when the overlap segment is classified as fully enclosed.
        /// </summary>
        private static bool IsFullyEnclosedSegment(OverlapSegmentDto segment)
        {
            return segment != null && segment.OverlapType == OverlapErrorType.FullyEnclosed;
        }

        /// <summary>
        /// Creates a unique identifier for an overlap using handle IDs.
        /// </summary>
        private static string CreateOverlapId(string handleId1, string handleId2)
        {
            // Always put lower handle ID first for consistency
            if (string.Compare(handleId1, handleId2, System.StringComparison.Ordinal) < 0)
                return $"{handleId1}_{handleId2}";
            else
                return $"{handleId2}_{handleId1}";
        }
        
        /// <summary>
        /// Finds an edge wrapper by its handle ID.
        /// </summary>
        private static EdgeWrapperBase FindEdgeByHandleId(List<EdgeWrapperBase> edgeWrappers, string handleId)
        {
            if (string.IsNullOrEmpty(handleId)) return null;
            
            return edgeWrappers.FirstOrDefault(edge => 
                edge != null && 
                !string.IsNullOrEmpty(edge.HandleId) && 
                edge.HandleId.Equals(handleId, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Flags both endpoint nodes of an edge for a specific overlap.
        /// </summary>
        private static int FlagEdgeNodes(EdgeWrapperBase edge, OverlapSegmentDto overlapSegment)
        {
            int flagged = 0;
            
            try
            {
                // Flag start node
                if (edge?.StartNode != null && !edge.StartNode.IsOverlapping)
                {
                    edge.StartNode.IsOverlapping = true;
                    edge.StartNode.IsMissed = true;
                    flagged++;
                }
                
                // Flag end node
                if (edge?.EndNode != null && !edge.EndNode.IsOverlapping)
                {
                    edge.EndNode.IsOverlapping = true;
                    edge.EndNode.IsMissed = true;
                    flagged++;
                }
                
                return flagged;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError flagging edge nodes for edge {edge?.HandleId}: {ex.Message}");
                return flagged;
            }
        }

        /// <summary>
        /// Flags nodes that lie at the endpoints and intermediate vertices of partial overlap curves,
        /// using a proximity search so nearby overlap endpoints still match their nodes.
        /// </summary>
        private static int FlagOverlapNodes(List<EdgeWrapperBase> edgeWrappers, double tolerance = 1e-6)
        {
            int flaggedCount = 0;
            var processedPositions = new System.Collections.Generic.HashSet<string>();
            
            try
            {
                // Collect all overlap endpoints from all overlaps
                foreach (var edge in edgeWrappers)
                {
                    if (edge?.OverlappingSegments == null) continue;
                    
                    foreach (var overlap in edge.OverlappingSegments)
                    {
                        if (overlap?.OverlapCurve == null || IsFullyEnclosedSegment(overlap)) continue;
                        
                        // Use a more relaxed tolerance for geometric errors
                        var searchTolerance = overlap.OverlapType == OverlapErrorType.GeomtricalError 
                            ? Math.Max(tolerance * 100, 2.0) // More generous for 2-foot geometric errors
                            : Math.Max(tolerance * 10, 1.0);  // Normal tolerance for actual overlaps (1 foot)
                        
                        // Get overlap endpoints using the curve's start and end points
                        var overlapStart = overlap.OverlapCurve.StartPoint;
                        var overlapEnd = overlap.OverlapCurve.EndPoint;
                        
                        // Also include the recorded overlap start and end points
                        var overlapPoints = new System.Collections.Generic.List<Point3d>() { overlapStart, overlapEnd };
                        // The recorded Start and End are added as well, because after the arc
                        // rebuild they can differ from the curve's ends. Repeats fall to the
                        // position key.
                        if (overlap.Start.Point != null)
                        {
                            overlapPoints.Add(overlap.Start.Point.GetAutocadPoint3d());
                        }
                        if (overlap.End.Point != null)
                        {
                            overlapPoints.Add(overlap.End.Point.GetAutocadPoint3d());
                        }
                        
                        
                        // Check and flag nodes at overlap points
                        foreach (var point in overlapPoints)
                        {
                            // Positions are keyed to 0.001, so points within rounding of each
                            // other are handled once. A key is stored only after a node is
                            // flagged, so a position with no free node can be searched again.
                            var pointKey = $"{point.X:F3},{point.Y:F3},{point.Z:F3}";
                            if (processedPositions.Contains(pointKey)) continue;
                            
                            // Check if a node already exists at this position by searching all nodes
                            var existingNode = FindNodeAtPosition(edgeWrappers, point, searchTolerance);
                            
                            if (existingNode != null && !existingNode.IsOverlapping)
                            {
                                // Flag the existing node as overlapping
                                existingNode.IsOverlapping = true;
                                existingNode.IsMissed = true;
                                flaggedCount++;
                                processedPositions.Add(pointKey);
                                
                            }
                        }
                        
                        // Flag intermediate vertices (skip first and last for existing nodes only)
                        if (overlap.OverlapCurve is Polyline overlapPolyline)
                        {
                            // Only inner vertices are walked here. The ends were covered by the
                            // endpoint loop above.
                            for (int i = 1; i < overlapPolyline.NumberOfVertices - 1; i++)
                            {
                                var vertex = overlapPolyline.GetPoint3dAt(i);
                                var vertexKey = $"{vertex.X:F3},{vertex.Y:F3},{vertex.Z:F3}";
                                if (processedPositions.Contains(vertexKey)) continue;
                                
                                // Check if a node exists at this vertex
                                var existingNode = FindNodeAtPosition(edgeWrappers, vertex, searchTolerance);
                                
                                if (existingNode != null && !existingNode.IsOverlapping)
                                {
                                    // Flag the existing node as overlapping
                                    existingNode.IsOverlapping = true;
                                    existingNode.IsMissed = true;
                                    flaggedCount++;
                                    processedPositions.Add(vertexKey);

                                    
                                }
                            }
                        }
                    }
                }
                
                return flaggedCount;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError flagging overlap nodes: {ex.Message}");
                return flaggedCount;
            }
        }
        
        /// <summary>
        /// Finds a node at the specified position within a tolerance
        /// </summary>
        private static NodeWrapper FindNodeAtPosition(List<EdgeWrapperBase> edgeWrappers, Point3d position, double tolerance = 1e-6)
        {
            NodeWrapper closestNode = null;
            double closestDistance = double.MaxValue;
            
            foreach (var edge in edgeWrappers)
            {
                if (edge?.Nodes == null) continue;
                
                foreach (var node in edge.Nodes)
                {
                    if (node?.OriginalPosition == null) continue;
                    
                    var nodePos = node.OriginalPosition.GetAutocadPoint3d();
                    var distance = position.DistanceTo(nodePos);
                    
                    // The nearest node within the tolerance wins. Ties keep the first node found
                    // in edge order.
                    if (distance <= tolerance && distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestNode = node;
                    }
                }
            }
            
            return closestNode;
        }
    }
}
