/*
 * Checks an export's drawing against the expectations taken from a payload and returns one verdict
 * per expectation, in input order. Evaluate sends each expectation to a matcher by its check kind.
 * Feature-line points are matched to feature-line vertices, curb, setback, swale and wall points
 * to drawn polyline vertices, lot labels to label text, and every other kind to the surface
 * elevation. Drawing lookups are cached for the length of one Evaluate call. Some failures are
 * then handed to the backend: break points that rounding moved off their line, curb points sent
 * with Z = 0, and surface points explained by a limit-of-grading line or by lying outside the lot
 * set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// The export QA that can run with no AutoCAD/Civil 3D assemblies referenced.
    ///
    /// Everything that touches the drawing reads <see cref="IExportQaDrawing"/>. What the export
    /// draws is compared against the expectations taken from the payload, and every verdict says
    /// whether the plugin or the backend is responsible.
    /// </summary>
    internal static class ExportQaEngine
    {
        /// <summary>How close (WCS feet, XY) a drawn vertex has to be to count as "the same point".</summary>
        internal const double PlanTolerance = 0.05;

        /// <summary>How close (feet) drawn elevations have to be to the payload.</summary>
        internal const double ElevationTolerance = 0.001;

        /// <summary>How close (feet) a surface Z has to be to count as equal.</summary>
        internal const double SurfaceElevationTolerance = 0.01;

        /// <summary>Farthest (feet) the nearest drawn vertex can be before the point counts as missing.</summary>
        internal const double NearbyDistance = 1d;

        /// <summary>Two payload points this close (feet) are treated as lying on the same place.</summary>
        internal const double PayloadOnLineTolerance = 1e-06;

        /// <summary>How far (feet) outside the lot set a point has to be before it counts as outside.</summary>
        internal const double OutsideLotSetTolerance = 1e-06;

        /// <summary>
        /// Farthest (feet) a break point can sit off its payload line for the solver's rounding
        /// alone to explain it.
        /// </summary>
        internal const double RoundingFingerprint = 0.01;

        /// <summary>
        /// Whether this expectation is a break point the backend placed off its lot line by no more
        /// than the solver's rounding can explain.
        /// </summary>
        internal static bool IsOffItsPayloadLine(QaExpectation expected)
        {
            // For example, an offset of 0.004 ft is above 1e-06 and within 0.01, so it counts. An
            // offset of 0.02 ft, an offset of 0, or no offset at all does not count.
            return expected.Check == QaCheck.BreakPoint
                   && expected.PayloadLineOffset is double offset
                   && offset > PayloadOnLineTolerance
                   && offset <= RoundingFingerprint;
        }

        /// <summary>
        /// Produces exactly one result for each expectation, in the same order. The caches below
        /// live only for this call, so each new call reads the drawing again.
        /// </summary>
        internal static List<QaResult> Evaluate(IEnumerable<QaExpectation> expectations, IExportQaDrawing drawing)
        {
            // Keyed by feature-line handle, ignoring case. Break-point checks and limit-of-grading
            // lookups share this cache, so a line used by both is read once. A null answer is
            // cached too, which means a line that is not in the drawing is asked for only once.
            var lineCache = new Dictionary<string, IReadOnlyList<PlanPoint>>(StringComparer.OrdinalIgnoreCase);
            // A null from the drawing is stored as an empty list, so MatchVertex reports that
            // nothing was drawn instead of failing.
            var polylineCache = new Dictionary<(QaCheck Check, string Prefix), IReadOnlyList<PlanPoint>>();
            // Read lazily, only when the first lot-label expectation appears.
            IReadOnlyList<QaLabel> lotLabels = null;

            // Materialised once because the expectations are walked twice: here for the curb
            // subset and below in the main loop.
            var expected = expectations.ToList();
            // Gathered up front so a zero-Z curb point can cite another lot's curb anywhere in the
            // payload, including one later in the list.
            var curbExpectations = expected.Where(e => e.Check == QaCheck.Curb).ToList();
            var results = new List<QaResult>();
            foreach (var item in expected)
            {
                switch (item.Check)
                {
                    case QaCheck.LotLinePoint:
                    case QaCheck.BreakPoint:
                    {
                        if (!lineCache.TryGetValue(item.Source, out var vertices))
                            lineCache[item.Source] = vertices = drawing.FeatureLineVertices(item.Source);
                        var result = vertices == null
                            ? new QaResult(item, QaStatus.Missing, null, null, null,
                                "Feature line " + item.Source + " is not in the drawing, so none of its points could be checked.",
                                QaOrigin.Plugin)
                            : MatchVertex(item, vertices, isFeatureLine: true);
                        // Runs on lot-line points as well, but only BreakPoint results can be
                        // changed, because IsOffItsPayloadLine tests the check kind.
                        results.Add(BlameBackendWhenOffLine(result));
                        break;
                    }
                    case QaCheck.Curb:
                    case QaCheck.Setback:
                    case QaCheck.Swale:
                    case QaCheck.Wall:
                    {
                        var key = (item.Check, item.DrawnLinePrefix);
                        if (!polylineCache.TryGetValue(key, out var vertices))
                            polylineCache[key] = vertices = drawing.DrawnVertices(item.Check, item.DrawnLinePrefix)
                                                            ?? new List<PlanPoint>();
                        var result = MatchVertex(item, vertices, isFeatureLine: false);
                        // Only curb results can be turned into NoElevation verdicts.
                        results.Add(item.Check == QaCheck.Curb
                            ? BlameBackendForNoElevation(result, curbExpectations)
                            : result);
                        break;
                    }
                    case QaCheck.LotLabel:
                        // A null label list is treated as empty, so every lot label then reports
                        // Missing.
                        lotLabels = lotLabels ?? drawing.LotLabels() ?? new List<QaLabel>();
                        results.Add(MatchLabel(item, lotLabels));
                        break;
                    default:
                    {
                        // Every remaining check kind is a surface check. limitOfGrade stays null
                        // when the expectation names no handle.
                        IReadOnlyList<PlanPoint> limitOfGrade = null;
                        if (item.LimitOfGradeHandle != null
                            && !lineCache.TryGetValue(item.LimitOfGradeHandle, out limitOfGrade))
                        {
                            lineCache[item.LimitOfGradeHandle] = limitOfGrade = drawing.FeatureLineVertices(item.LimitOfGradeHandle);
                        }
                        results.Add(MatchSurface(item, drawing, limitOfGrade));
                        break;
                    }
                }
            }
            return results;
        }

        // ------------------------------------------------------------------ geometry

        private static QaResult MatchVertex(QaExpectation expected, IReadOnlyList<PlanPoint> vertices, bool isFeatureLine)
        {
            // The checks run in a fixed order: Missing beyond 1 ft, Moved beyond PlanTolerance,
            // WrongElevation, then Ok. For example, a nearest vertex 0.3 ft away gives Moved. A
            // vertex 0.02 ft away and 0.004 ft high gives WrongElevation when the elevation is
            // checked.
            string kind = Kind(expected.Check);
            if (vertices.Count == 0)
                return new QaResult(expected, QaStatus.Missing, null, null, null,
                    "The export drew no " + kind + ", so this point has nothing to match.", QaOrigin.Plugin);

            // Plan distance only, ignoring Z. OrderBy is stable, so when two vertices are equally
            // close the earlier one wins.
            var nearest = vertices.OrderBy(v => PlanDistance(v, expected.Point)).First();
            double planOffset = PlanDistance(nearest, expected.Point);
            // A positive value means the drawn vertex is higher than the payload.
            double elevationOffset = nearest.Z - expected.Point.Z;

            // 1.0 ft is the same value as NearbyDistance; beyond it, the point counts as absent
            // rather than moved.
            if (planOffset > 1.0)
            {
                // For a feature line, the distance to its segments tells a line that runs past the
                // point without a vertex apart from a line that is elsewhere.
                string detail = isFeatureLine
                    ? MissingOnFeatureLine(expected, nearest, planOffset, DistanceToPolyline(vertices, expected.Point))
                    : "No " + kind + " vertex here. The nearest one is "
                      + Feet(planOffset) + " away at " + At(nearest) + ".";
                return new QaResult(expected, QaStatus.Missing, nearest, planOffset, elevationOffset, detail, QaOrigin.Plugin);
            }
            if (planOffset > PlanTolerance)
            {
                return new QaResult(expected, QaStatus.Moved, nearest, planOffset, elevationOffset,
                    "Found " + Feet(planOffset) + " away at " + At(nearest) + "; it must be within "
                    + Feet(PlanTolerance) + " of the payload position.", QaOrigin.Plugin);
            }
            // Elevation is judged only once the plan position has passed, and only for
            // expectations that ask for it.
            if (expected.ChecksElevation && Math.Abs(elevationOffset) > ElevationTolerance)
            {
                return new QaResult(expected, QaStatus.WrongElevation, nearest, planOffset, elevationOffset,
                    "The vertex is in the right place, but its elevation is " + Elevation(nearest.Z)
                    + " instead of " + Elevation(expected.Point.Z) + " (" + HigherOrLower(elevationOffset)
                    + "). Allowed: ±" + Feet(ElevationTolerance) + ".", QaOrigin.Plugin);
            }
            return new QaResult(expected, QaStatus.Ok, nearest, planOffset, elevationOffset, null, QaOrigin.Plugin);
        }

        /// <summary>
        /// Reclassifies a failed break point whose payload position the solver's rounding moved off
        /// its lot line: the status is kept, but the verdict is pointed at the backend.
        /// </summary>
        private static QaResult BlameBackendWhenOffLine(QaResult result)
        {
            // Results that passed, and anything that is not a slightly off-line break point, are
            // returned unchanged. Otherwise the status, actual point and offsets are kept, and
            // only the detail text and the origin change. The cast below cannot fail because
            // IsOffItsPayloadLine has already proved the offset has a value.
            var exp = result.Expected;
            if (result.Passed || !IsOffItsPayloadLine(exp))
                return result;
            string detail = "Backend issue: the solver's 3-decimal X/Y rounding leaves this break point "
                            + Feet((double)exp.PayloadLineOffset) + " off lot line " + exp.Source
                            + ", so the export added no vertex and its " + Elevation(exp.Point.Z)
                            + " elevation was never applied.";
            return new QaResult(exp, result.Status, result.Actual, result.PlanOffset, result.ElevationOffset,
                                detail, QaOrigin.Backend);
        }

        /// <summary>
        /// Reclassifies a curb point the backend sent with no elevation (payload Z = 0.0) as
        /// <see cref="QaStatus.NoElevation"/> for the backend, citing the same point of another lot
        /// at its real elevation when there is one.
        /// </summary>
        private static QaResult BlameBackendForNoElevation(QaResult result, IReadOnlyList<QaExpectation> curbs)
        {
            // Applies only when the payload Z is within 0.001 of zero and the point matched in
            // plan (Ok or WrongElevation). This means even an Ok curb point becomes NoElevation,
            // while Missing and Moved stay plugin verdicts.
            var exp = result.Expected;
            if (Math.Abs(exp.Point.Z) > ElevationTolerance
                || (result.Status != QaStatus.Ok && result.Status != QaStatus.WrongElevation))
                return result;
            var sentences = new List<string>
            {
                "The backend sent this curb point without an elevation (Z = 0).",
                "It comes from the " + (exp.PayloadLayer ?? "road edge")
                    + " layer, which the backend does not give elevations to.",
            };
            // The first curb expectation, in payload order, that belongs to another lot, sits at
            // the same XY within 1e-06 ft and has a non-zero Z.
            var elevated = curbs.FirstOrDefault(c => c.LotId != exp.LotId
                                                     && Math.Abs(c.Point.Z) > ElevationTolerance
                                                     && PlanDistance(c.Point, exp.Point) <= PayloadOnLineTolerance);
            if (elevated != null)
                sentences.Add("Lot " + elevated.LotId + " has the same point at " + Elevation(elevated.Point.Z) + ".");
            // The Actual point is always set here, because MatchVertex fills it for both Ok and
            // WrongElevation.
            if (result.Actual is PlanPoint curbActual)
                sentences.Add("In the drawing this lot's curb is at " + Elevation(curbActual.Z) + " here.");
            return new QaResult(exp, QaStatus.NoElevation, result.Actual, result.PlanOffset, result.ElevationOffset,
                                string.Join(" ", sentences), QaOrigin.Backend);
        }

        /// <summary>
        /// Tells apart a feature line that passes through the point but has no vertex there from one
        /// that does not pass through it at all.
        /// </summary>
        private static string MissingOnFeatureLine(QaExpectation expected, PlanPoint nearest, double planOffset,
                                                   double distanceToLine)
        {
            // For example, when the nearest vertex is 3 ft away but a segment passes 0.01 ft from
            // the point, the message reports a line with no vertex there. The cut-off is
            // PlanTolerance.
            string line = "Feature line " + expected.Source;
            if (distanceToLine <= PlanTolerance)
            {
                return line + " passes through this point (" + Feet(distanceToLine) + " from it) but has no "
                       + "vertex here, so the elevation " + Elevation(expected.Point.Z) + " was never applied. "
                       + "The nearest vertex is " + Feet(planOffset) + " away at " + At(nearest) + ".";
            }
            return line + " does not pass through this point (it is " + Feet(distanceToLine) + " away). "
                   + "The nearest vertex is " + Feet(planOffset) + " away at " + At(nearest) + ".";
        }

        /// <summary>
        /// Candidates are found by their first line only, and the nearest one is chosen. The full
        /// text is compared next, then the position, so wrong text outranks a wrong position. For
        /// example, expected "LOT 12\P0.5%" becomes "LOT 12\n0.5%". A label reading "LOT 12\n0.4%"
        /// is picked as the candidate and reported as Wrong.
        /// </summary>
        private static QaResult MatchLabel(QaExpectation expected, IReadOnlyList<QaLabel> labels)
        {
            string wanted = NormalizeText(expected.Text);
            string wantedFirstLine = FirstLine(wanted);
            var label = labels.Where(l => FirstLine(NormalizeText(l.Contents)) == wantedFirstLine)
                              .OrderBy(l => PlanDistance(l.Location, expected.Point))
                              .FirstOrDefault();
            if (label == null)
                return new QaResult(expected, QaStatus.Missing, null, null, null,
                    "No label reading \"" + wantedFirstLine + "\" was found.", QaOrigin.Plugin);

            double offset = PlanDistance(label.Location, expected.Point);
            string found = NormalizeText(label.Contents);
            if (found != wanted)
                return new QaResult(expected, QaStatus.Wrong, label.Location, offset, null,
                    "The label reads \"" + OneLine(found) + "\" but should read \"" + OneLine(wanted) + "\".",
                    QaOrigin.Plugin);
            if (offset > PlanTolerance)
                return new QaResult(expected, QaStatus.Moved, label.Location, offset, null,
                    "The label is " + Feet(offset) + " from where the export places it (allowed "
                    + Feet(PlanTolerance) + ").", QaOrigin.Plugin);
            return new QaResult(expected, QaStatus.Ok, label.Location, offset, null, null, QaOrigin.Plugin);
        }

        /// <summary>
        /// Builds a list of cause sentences while deciding the status and the origin. The
        /// limit-of-grading sentence comes first, then the outside-lot-set sentence, then what the
        /// surface reads.
        /// </summary>
        private static QaResult MatchSurface(QaExpectation expected, IExportQaDrawing drawing,
                                             IReadOnlyList<PlanPoint> limitOfGrade)
        {
            // A point outside the lot set the backend sent has no surface to reach; the cause list
            // says so before the verdict.
            bool outsideLotSet = expected.OutsideLotSet is double outsideDistance && outsideDistance > OutsideLotSetTolerance;
            var cause = new List<string>();
            bool driftExcusedByLimitOfGrade = false;
            // Stays true when there is no limit-of-grading handle, so plain elevation failures are
            // reported as WrongElevation.
            bool backendCaused = true;
            if (expected.LimitOfGradeHandle != null)
            {
                var (limitOfGradeCause, excuses, points) = LimitOfGradeCause(expected, limitOfGrade);
                cause.Add(limitOfGradeCause);
                driftExcusedByLimitOfGrade = excuses;
                backendCaused = points;
            }
            // True when a limit-of-grading line exists but agrees with the backend at a vertex.
            // The outside-lot-set sentence is then phrased as the lot-set surface being cut short.
            bool limitOfGradeCausedMissing = expected.LimitOfGradeHandle != null && !driftExcusedByLimitOfGrade;

            if (outsideLotSet)
                cause.Add(limitOfGradeCausedMissing
                    ? "But the lot-set surface is cut " + Feet((double)expected.OutsideLotSet)
                      + " short of it, so it does not reach the point."
                    : "The point is " + Feet((double)expected.OutsideLotSet) + " outside the lot-set boundary "
                      + "the backend sent, so the surface does not reach it.");

            // The verdict goes to the backend when the limit-of-grading line excuses the drift, or
            // when the point lies outside the lot set and no agreeing line is involved. In every
            // other case it goes to the plugin.
            var origin = driftExcusedByLimitOfGrade || (outsideLotSet && !limitOfGradeCausedMissing)
                ? QaOrigin.Backend : QaOrigin.Plugin;

            // Searches around the payload XY for a position where the surface returns an
            // elevation. When it finds none, the result is Missing with the origin already chosen.
            var hit = SurfaceEdgeSnap.Find((x, y) => drawing.SurfaceElevation(x, y).HasValue,
                expected.Point.X, expected.Point.Y);
            if (hit == null)
            {
                cause.Add("There is no surface within " + Feet(0.25)
                          + " of the point, so no drainage marker was drawn.");
                return new QaResult(expected, QaStatus.Missing, null, null, null,
                    string.Join(" ", cause), origin);
            }

            // The surface is queried again at the found position. The cast relies on Find
            // returning only positions where the predicate held.
            double actualZ = (double)drawing.SurfaceElevation(hit.Value.Item1, hit.Value.Item2);
            var actual = new PlanPoint(hit.Value.Item1, hit.Value.Item2, actualZ);
            double offset = PlanDistance(actual, expected.Point);
            double elevationOffset = actualZ - expected.Point.Z;

            // Within 0.01 ft the point passes, unless the limit of grading excuses it. In that
            // case the status is WrongElevation when the line carries a vertex there and
            // BackendNeedsToLook when it does not.
            if (Math.Abs(elevationOffset) <= SurfaceElevationTolerance)
            {
                // Right elevation: only a limit-of-grading excuse keeps the point from passing.
                if (!driftExcusedByLimitOfGrade)
                    return new QaResult(expected, QaStatus.Ok, actual, offset, elevationOffset, null, QaOrigin.Plugin);
                cause.Add("The marker shows " + Elevation(actualZ) + " there.");
                var excusedStatus = backendCaused ? QaStatus.WrongElevation : QaStatus.BackendNeedsToLook;
                return new QaResult(expected, excusedStatus, actual, offset, elevationOffset,
                    string.Join(" ", cause), origin);
            }

            // A positive offset means the marker was moved off the exact payload position. The
            // edge sentence is skipped for points outside the lot set, whose cause has already
            // been given.
            if (offset > 0 && !outsideLotSet)
                cause.Add("The point is exactly on the edge of the surface, where Civil 3D cannot read "
                          + "an elevation.");
            string read = "shows " + Elevation(actualZ) + " instead of " + Elevation(expected.Point.Z)
                          + " (allowed difference: " + Feet(SurfaceElevationTolerance) + ").";
            cause.Add(offset > 0
                ? "So the marker was moved " + Feet(offset) + " onto the surface, where it " + read
                : "The surface at the point " + read);
            // Uses the same rule as the excused case: BackendNeedsToLook only when the
            // limit-of-grading line has no vertex at the point.
            var status = backendCaused ? QaStatus.WrongElevation : QaStatus.BackendNeedsToLook;
            return new QaResult(expected, status, actual, offset, elevationOffset,
                string.Join(" ", cause), origin);
        }

        /// <summary>
        /// What the limit-of-grading line says about the point, whether that excuses a drift, and
        /// whether the line carries a vertex at the point.
        /// </summary>
        private static (string Cause, bool Excuses, bool BackendCanOpenIt) LimitOfGradeCause(
            QaExpectation expected, IReadOnlyList<PlanPoint> limitOfGrade)
        {
            // There are three outcomes. If the line is absent or does not pass within
            // PlanTolerance, the result excuses the drift with the flag false. If the line passes
            // but has no vertex within PlanTolerance, the result is the same. If a vertex is
            // there, the flag is true and the drift is excused only when the line's elevation
            // differs from the payload by more than 0.01 ft; for example, a line at 101.25 against
            // a payload of 101.30 excuses it.
            string line = "limit of grading (line " + expected.LimitOfGradeHandle + ")";
            double? lineZ = limitOfGrade == null ? (double?)null : ElevationAlong(limitOfGrade, expected.Point);
            if (lineZ is not double lineElevation)
                return ("The backend placed this drainage point on the " + line + ", but that line does "
                        + "not pass through it in the drawing.", true, false);
            bool lineOk = Math.Abs(lineElevation - expected.Point.Z) <= SurfaceElevationTolerance;
            string mismatch = "The line is at " + Elevation(lineElevation) + " there, but the backend says "
                              + Elevation(expected.Point.Z) + ".";

            // The vertex test uses plan distance only. Any vertex within PlanTolerance counts,
            // even if it is not the one nearest the point.
            bool vertexCloseBy = limitOfGrade.Any(v => PlanDistance(v, expected.Point) <= PlanTolerance);
            if (!vertexCloseBy)
                return ("The backend placed this drainage point on the " + line + " where it splits the "
                        + "line between lots, not at a real low point. The export never changes that line, "
                        + "so the drawing has no point there." + (lineOk ? string.Empty : " " + mismatch), true, false);

            // The line carries a vertex at the point: a disagreeing vertex excuses the drift, an
            // agreeing one does not.
            string cause = lineOk
                ? "The " + line + " has this point at " + Elevation(lineElevation) + ", as the backend says."
                : "The " + line + " has this point at " + Elevation(lineElevation) + ", but the backend says "
                  + Elevation(expected.Point.Z) + ".";
            return (cause, !lineOk, true);
        }

        /// <summary>
        /// The elevation the drawn line gives at a point on it, interpolated along the nearest drawn
        /// segment; null when no segment comes within <see cref="PlanTolerance"/> of the point.
        /// </summary>
        internal static double? ElevationAlong(IReadOnlyList<PlanPoint> vertices, PlanPoint point)
        {
            // The point is projected onto each segment with the parameter clamped to 0..1, and the
            // Z of the closest projection is interpolated. For example, a segment from (0,0,100)
            // to (10,0,102) and the point (2.5, 0.01) give t = 0.25, a distance of 0.01 and Z =
            // 100.5.
            double best = double.MaxValue;
            double? bestElevation = null;
            for (int i = 0; i < vertices.Count; i++)
            {
                var from = vertices[i];
                // The last vertex is paired with itself, giving a zero-length segment with t = 0,
                // which also covers a line with a single vertex.
                var to = i + 1 < vertices.Count ? vertices[i + 1] : from;
                double dx = to.X - from.X, dy = to.Y - from.Y;
                double segmentSquared = dx * dx + dy * dy;
                double amount = segmentSquared <= 1e-12
                    ? 0
                    : Math.Max(0, Math.Min(1, ((point.X - from.X) * dx + (point.Y - from.Y) * dy) / segmentSquared));
                double distance = PlanDistance(new PlanPoint(from.X + amount * dx, from.Y + amount * dy, 0), point);
                // The comparison is strict, so when distances tie the earlier segment keeps the
                // elevation. An empty list leaves best at MaxValue and returns null.
                if (distance < best)
                {
                    best = distance;
                    bestElevation = from.Z + amount * (to.Z - from.Z);
                }
            }
            return best <= PlanTolerance ? bestElevation : null;
        }

        // ------------------------------------------------------------------ little pieces

        private static string Kind(QaCheck check) => check switch
        {
            QaCheck.Curb => "curb",
            QaCheck.Setback => "setback",
            QaCheck.Swale => "swale",
            QaCheck.Wall => "wall",
            _ => "feature line",
        };

        /// <summary>
        /// Returns the shortest plan distance to any segment. A single vertex is handled apart
        /// because the loop would not run, and an empty list returns double.MaxValue.
        /// </summary>
        internal static double DistanceToPolyline(IReadOnlyList<PlanPoint> vertices, PlanPoint point)
        {
            if (vertices.Count == 1) return PlanDistance(vertices[0], point);
            double best = double.MaxValue;
            for (int i = 0; i < vertices.Count - 1; i++)
            {
                var from = vertices[i];
                var to = vertices[i + 1];
                double dx = to.X - from.X, dy = to.Y - from.Y;
                double segmentSquared = dx * dx + dy * dy;
                double t = segmentSquared <= 1e-12
                    ? 0
                    : Math.Max(0, Math.Min(1, ((point.X - from.X) * dx + (point.Y - from.Y) * dy) / segmentSquared));
                best = Math.Min(best, PlanDistance(new PlanPoint(from.X + t * dx, from.Y + t * dy, 0), point));
            }
            return best;
        }

        /// <summary>
        /// Values between 0 and 0.01 get up to six decimals, so 0.0004 prints as "0.0004 ft" rather
        /// than "0 ft".
        /// </summary>
        internal static string Feet(double value) => value.ToString(
            value > 0 && value < 0.01 ? "0.######" : "0.###", CultureInfo.InvariantCulture) + " ft";

        internal static string Elevation(double value) => value.ToString("0.000", CultureInfo.InvariantCulture) + " ft";

        /// <summary>
        /// A positive offset means the drawn point is above the payload. It is called only when the
        /// difference exceeds 0.001, so a zero offset is never printed as "too low".
        /// </summary>
        private static string HigherOrLower(double offset) => Math.Abs(offset).ToString("0.000", CultureInfo.InvariantCulture)
                                                              + " ft " + (offset > 0 ? "too high" : "too low");

        private static string At(PlanPoint point) => string.Format(CultureInfo.InvariantCulture,
            "({0:0.###}, {1:0.###}, Z {2:0.###})", point.X, point.Y, point.Z);

        /// <summary>
        /// Keeps multi-line label text inside a one-line message.
        /// </summary>
        private static string OneLine(string text) => text.Replace("\n", " | ");

        /// <summary>
        /// Horizontal distance only. Z is ignored by every plan comparison in this class.
        /// </summary>
        private static double PlanDistance(PlanPoint a, PlanPoint b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Label text as AutoCAD stores it: "\P" is a line break.</summary>
        internal static string NormalizeText(string text) => (text ?? string.Empty)
            .Replace("\\P", "\n").Replace("\r\n", "\n").Replace("\r", "\n").Trim();

        /// <summary>
        /// Returns the text before the first line break, trimmed, or the whole text when there is
        /// no break.
        /// </summary>
        private static string FirstLine(string text)
        {
            int end = text.IndexOf('\n');
            return (end < 0 ? text : text.Substring(0, end)).Trim();
        }
    }
}
